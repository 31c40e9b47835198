// Stand-in for the MelveDex engine (MelveDex.Engine.Core), the host program that loads the plug-in.
// It holds only the types and members that the plug-in uses.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;

namespace MelveDex.Engine.Core
{
    public enum LoggingLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Critical
    }

    /// <summary>
    /// Where the engine writes the log.
    /// </summary>
    public interface ILogService
    {
        void Log(LoggingLevel level, string message);
    }

    /// <summary>
    /// Hands each message to the log service set by SetLogService; does nothing while there is none.
    /// </summary>
    public static class Logger
    {
        private static ILogService logService;

        public static void SetLogService(ILogService service)
        {
            logService = service;
        }

        public static void Log(LoggingLevel level, string message)
        {
            logService?.Log(level, message);
        }
    }

    /// <summary>
    /// Base of the errors that the engine and its plug-ins raise.
    /// </summary>
    public class EngineException : Exception
    {
        public EngineException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The engine interfaces a plug-in can implement.
    /// </summary>
    public enum InterfaceTypes
    {
        IEAManagement,
        IEFT,
        IPED,
        IPreAuth
    }

    public static class InterfaceService
    {
        /// <summary>
        /// Lists the engine interfaces that the management object and its EFT implement.
        /// </summary>
        public static async Task<List<InterfaceTypes>> GetTypesAsync(IEAManagement management)
        {
            return await Task.Run(() =>
            {
                var types = new List<InterfaceTypes> { InterfaceTypes.IEAManagement };
                var eft = management.GetEFT();
                if (eft is IEFT) types.Add(InterfaceTypes.IEFT);
                if (eft is IPED) types.Add(InterfaceTypes.IPED);
                if (eft is IPreAuth) types.Add(InterfaceTypes.IPreAuth);
                return types;
            });
        }
    }

    public static class AmountService
    {
        /// <summary>
        /// A zero amount counts as missing.
        /// </summary>
        public static void ValidateIsMissing(ParamName paramName, decimal amount)
        {
            if (amount == 0)
            {
                Logger.Log(LoggingLevel.Error, paramName + " is missing");
                throw new EFTArgumentException(EFTException.EFTErrorCode.INVALID_OPERATION, paramName, paramName + " is missing");
            }
        }

        public static void ValidateAmountExceedingUIntValue(ParamName paramName, decimal amount)
        {
            if (amount > uint.MaxValue)
            {
                Logger.Log(LoggingLevel.Error, paramName + " exceeds " + uint.MaxValue);
                throw new EFTArgumentException(EFTException.EFTErrorCode.INVALID_OPERATION, paramName, paramName + " exceeds " + uint.MaxValue);
            }
        }

        /// <summary>
        /// A part of the total that the plug-in does not take apart from it must be zero.
        /// </summary>
        public static void ValidateAmountNotIncluded(ParamName paramName, decimal amount)
        {
            if (amount != 0)
            {
                Logger.Log(LoggingLevel.Error, paramName + " is not supported apart from the total amount");
                throw new EFTArgumentException(EFTException.EFTErrorCode.INVALID_OPERATION, paramName, paramName + " is not supported apart from the total amount");
            }
        }
    }

    public class CurrencyCodeService
    {
        public static CurrencyCodeService Instance { get; } = new CurrencyCodeService();

        /// <summary>
        /// The currency of an ISO 4217 code, NO_VALUE for a code it doesn't know.
        /// </summary>
        public CurrencyCode GetCurrencyCode(string code)
        {
            return Enum.TryParse(code, out CurrencyCode currencyCode) && Enum.IsDefined(currencyCode) ? currencyCode : CurrencyCode.NO_VALUE;
        }
    }

    public static class ReceiptService
    {
        /// <summary>
        /// Makes one line of exactly width characters, left text at the left and right text at the
        /// right, cut to fit; adds it to the receipt and, with a newline, to receiptString.
        /// </summary>
        public static Receipt AlignLineAndCreateLine(string left, string right, int width, TextWeight weight, Receipt receipt, ref string receiptString)
        {
            right = right.Length > width ? right.Substring(0, width) : right;
            left = left.Length > width - right.Length ? left.Substring(0, width - right.Length) : left;
            string line = left + new string(' ', width - left.Length - right.Length) + right;
            receipt.Lines.Add(new ReceiptLine(line, weight));
            receiptString += line + "\n";
            return receipt;
        }

        public static Receipt AlignLineAndCreateLine(string left, string right, int width, Receipt receipt, ref string receiptString)
        {
            return AlignLineAndCreateLine(left, right, width, TextWeight.Normal, receipt, ref receiptString);
        }

        /// <summary>
        /// The merchant keeps a receipt when the cardholder signed.
        /// </summary>
        public static bool CheckIfMandatoryToPrintMerchantReceipt(TransactionResponse response)
        {
            return response.VerificationMethod == EFTVerificationMethod.Signature;
        }

        /// <summary>
        /// The customer gets a receipt when the payment was authorised.
        /// </summary>
        public static bool CheckIfMandatoryToPrintCustomerReceipt(TransactionResponse response)
        {
            return response.AuthorizationStatus == AuthorizationStatus.Authorized;
        }
    }
}
