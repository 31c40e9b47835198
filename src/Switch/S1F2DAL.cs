using System.Threading.Tasks;
using Adyen.EcommLibrary;
using Adyen.EcommLibrary.Model.Nexo;
using Adyen.EcommLibrary.Model.Nexo.Message;
using Adyen.EcommLibrary.Service;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;

namespace MelveDex.Engine.Plugin.AdyenCom.Switch
{
    /// <summary>
    /// The S1F2 connection method: messages go through the PosPaymentCloudApi to the terminal API
    /// endpoint, which relays them to the terminal
    /// </summary>
    public class S1F2DAL : DALSwitch
    {
        /// <summary>
        /// Builds a new client from the endpoint and merchant account settings
        /// </summary>
        /// <param name="settingsService"></param>
        public override void InitializeConnection(ISettingsService settingsService)
        {
            client = new Client(new Config
            {
                Endpoint = settingsService.GetValueString(SettingType.ENDPOINT),
                MerchantAccount = settingsService.GetValueString(SettingType.MERCHANT_ACCOUNT),
            });
            client.LogReceived += OnLogReceived;
        }

        /// <summary>
        /// Sends the request; a payment that the terminal answers Busy is already in a transaction,
        /// which raises PARALLEL_TRANSACTION_ABORTED
        /// </summary>
        /// <param name="requestData"></param>
        /// <returns></returns>
        public override async Task<SaleToPOIResponse> ProcessTransactionAsync(SaleToPOIRequest requestData)
        {
            var response = await new PosPaymentCloudApi(client).SendAsync(requestData);
            if (response?.MessagePayload is PaymentResponse && ((PaymentResponse)response.MessagePayload).Response?.ErrorCondition == "Busy")
            {
                Logger.Log(LoggingLevel.Warning, "The terminal is busy with another transaction");
                throw new EAException(EAException.EAErrorCode.PARALLEL_TRANSACTION_ABORTED, "The terminal is busy with another transaction");
            }
            return response;
        }

        /// <summary>
        /// Sends the request and returns the reply as it came
        /// </summary>
        /// <param name="requestData"></param>
        /// <returns></returns>
        public override async Task<string> ProcessTransactionRawAsync(SaleToPOIRequest requestData)
        {
            return await new PosPaymentCloudApi(client).SendRawAsync(requestData);
        }

        /// <summary>
        /// Handler of the client's log event
        /// </summary>
        /// <param name="message"></param>
        public override void OnLogReceived(string message)
        {
            Logger.Log(LoggingLevel.Debug, message);
        }

        /// <summary>
        /// True only while there is a client built from the settings' current values
        /// </summary>
        /// <param name="settingsService"></param>
        /// <returns></returns>
        public override bool ValidateSettingsAsync(ISettingsService settingsService)
        {
            return client != null
                && client.Config.Endpoint == settingsService.GetValueString(SettingType.ENDPOINT)
                && client.Config.MerchantAccount == settingsService.GetValueString(SettingType.MERCHANT_ACCOUNT);
        }
    }
}
