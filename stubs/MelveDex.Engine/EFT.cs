// Stand-in for the MelveDex engine (MelveDex.Engine.Domain.EFT), the host program that loads the
// plug-in. It holds only the types and members that the plug-in uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveDex.Engine.Core;

namespace MelveDex.Engine.Domain.EFT
{
    public delegate void EFTProgressUpdate(string message);

    /// <summary>
    /// Card payments on a pin pad, as the engine calls them.
    /// </summary>
    public interface IEFT
    {
        event EFTProgressUpdate ProgressUpdate;
        Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest);
        Task<TransactionResponse> RefundAsync(RefundRequest refundRequest);
        Task<TransactionResponse> VoidAsync(VoidRequest voidRequest);
        Task<TransactionResponse> GetTransactionAsync(string EFTTransactionId = "");
        Task<string> GetLastRawTransactionDataAsync();
        Task CancelAsync();
        Task SendBatch();
        Task<SessionResponse> StartSessionAsync(string clientReferenceId);
        Task<SessionResponse> FinishSessionAsync();
    }

    public interface IPED
    {
    }

    public interface IPreAuth
    {
        Task<TransactionResponse> PreAuthAsync(PurchaseRequest preAuthRequest);
        Task<TransactionResponse> FinalizePreAuthAsync(PurchaseRequest purchaseRequest);
    }

    public enum TransactionType
    {
        Unknown,
        PURCHASE,
        REFUND,
        VOID,
        PRE_AUTH,
        FINALIZE_PRE_AUTH
    }

    public enum SessionResponse
    {
        SUCCESS
    }

    public enum AuthorizationStatus
    {
        Authorized,
        NotAuthorized,
        Cancelled
    }

    public enum ResultCode
    {
        Success,
        Failed
    }

    public enum EFTVerificationMethod
    {
        NoCVM,
        PIN,
        Signature
    }

    public enum ReceiptType
    {
        Customer,
        Merchant
    }

    public enum TextWeight
    {
        Normal,
        Heavy
    }

    public enum ParamName
    {
        AMOUNT_BREAKDOWN,
        TOTAL_AMOUNT,
        SURCHARGE_AMOUNT,
        TIP_AMOUNT,
        CURRENCY_CODE,
        TRANSACTIONID,
        EFT_TRANSACTION_ID
    }

    public class AmountBreakdown
    {
        public decimal TotalAmount { get; set; }
        public CurrencyCode CurrencyCode { get; set; }
        public decimal CashbackAmount { get; set; }
        public decimal SurchargeAmount { get; set; }
        public decimal TipAmount { get; set; }

        public override string ToString()
        {
            return $"{TotalAmount} {CurrencyCode} (cashback {CashbackAmount}, surcharge {SurchargeAmount}, tip {TipAmount})";
        }
    }

    public class BaseRequest
    {
        public string TransactionId { get; set; }
        public string EFTTransactionId { get; set; }
        public AmountBreakdown AmountBreakdown { get; set; }
    }

    public class PurchaseRequest : BaseRequest
    {
        public bool AskGratuity { get; set; }
    }

    public class RefundRequest : BaseRequest
    {
    }

    public class VoidRequest : BaseRequest
    {
    }

    public class ReceiptLine
    {
        public string Text { get; }
        public TextWeight Weight { get; }

        public ReceiptLine(string text, TextWeight weight)
        {
            Text = text;
            Weight = weight;
        }
    }

    public class Receipt
    {
        public ReceiptType ReceiptType { get; }
        public bool Mandatory { get; }
        public List<ReceiptLine> Lines { get; } = new List<ReceiptLine>();

        public Receipt(ReceiptType receiptType, bool mandatory)
        {
            ReceiptType = receiptType;
            Mandatory = mandatory;
        }

        public override string ToString()
        {
            return string.Join("\n", Lines.Select(line => line.Text));
        }
    }

    public class TransactionResponse
    {
        public string TransactionId { get; set; }
        public string EFTTransactionId { get; set; }
        public TransactionType TransactionType { get; set; }
        public ResultCode ResultCode { get; set; }
        public AuthorizationStatus AuthorizationStatus { get; set; }
        public string EftMessage { get; set; }
        public AmountBreakdown AmountBreakdown { get; set; }
        public string MaskedCardNumber { get; set; }
        public string CardIssuer { get; set; }
        public EFTVerificationMethod VerificationMethod { get; set; }
        public string Token { get; set; }
        public Receipt CustomerReceipt { get; set; }
        public Receipt MerchantReceipt { get; set; }

        public override string ToString()
        {
            return $"TransactionId={TransactionId}; EFTTransactionId={EFTTransactionId}; TransactionType={TransactionType}; ResultCode={ResultCode}; "
                + $"AuthorizationStatus={AuthorizationStatus}; EftMessage={EftMessage}; AmountBreakdown={AmountBreakdown}; MaskedCardNumber={MaskedCardNumber}; "
                + $"CardIssuer={CardIssuer}; VerificationMethod={VerificationMethod}; Token={Token}\nCustomerReceipt:\n{CustomerReceipt}\nMerchantReceipt:\n{MerchantReceipt}";
        }
    }

    public class EFTException : EngineException
    {
        public enum EFTErrorCode
        {
            UNKNOWN,
            INVALID_OPERATION,
            UNSUPPORTED_OPERATION,
            InvalidData,
            MissingData,
            UnexpectedDataReceived,
            CashbackNotSupported,
            AdyenMissingEFTTransactionID
        }

        public EFTErrorCode ErrorCode { get; }

        public EFTException(EFTErrorCode errorCode, string message, Exception innerException = null) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }
    }

    public class EFTArgumentException : EFTException
    {
        public ParamName ParamName { get; }

        public EFTArgumentException(EFTErrorCode errorCode, ParamName paramName, string message) : base(errorCode, message)
        {
            ParamName = paramName;
        }
    }
}
