using System;
using System.Linq;
using System.Threading.Tasks;
using Adyen.EcommLibrary;
using Adyen.EcommLibrary.Model.Nexo;
using Adyen.EcommLibrary.Model.Nexo.Message;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Plugin.AdyenCom.COM;

namespace MelveDex.Engine.Plugin.AdyenCom.Switch
{
    /// <summary>
    /// A Switch abstract implementation of the IDAL, if a device gets multiple
    /// connection options we can then use the same objects and methods from the sdk as
    /// they differ per connection option in some circumstances. The only implementation that
    /// differs most is the Initialize method
    /// </summary>
    public abstract class DALSwitch : IDAL
    {
        /// <summary>
        /// Adyen client, used by all connection methods (S1F2 and Opera)
        /// </summary>
        public Client client;
        /// <summary>
        /// Field that holds the connection type
        /// </summary>
        private ConnectionType connectionType;

        /// <summary>
        /// Initializes a new when a connection method gets used
        /// </summary>
        /// <param name="settingService"></param>
        public abstract void InitializeConnection(ISettingsService settingService);

        /// <summary>
        /// Processes the transaction async based on the connection method
        /// </summary>
        /// <param name="requestData"></param>
        /// <returns></returns>
        public abstract Task<SaleToPOIResponse> ProcessTransactionAsync(SaleToPOIRequest requestData);

        /// <summary>
        /// Processes the transaction async based on the connection method as raw strings
        /// </summary>
        /// <param name="requestData"></param>
        /// <returns></returns>
        public abstract Task<string> ProcessTransactionRawAsync(SaleToPOIRequest requestData);

        /// <summary>
        /// Event fired from within the Adyen client, can be used in S1F2 connection methods...
        /// </summary>
        /// <param name="message"></param>
        public abstract void OnLogReceived(string message);

        /// <summary>
        /// Returns its result synchronously despite the Async suffix.
        /// </summary>
        public abstract bool ValidateSettingsAsync(ISettingsService settingsService);

        /// <summary>
        /// The diagnostics is the same for S1F2 and opera adapter
        /// and will be shared in this implementation of the DALSwitch
        /// </summary>
        /// <param name="terminalId"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public async Task<bool> DiagnosticsAsync(String terminalId, int timeout)
        {
            // Runs the request on the thread pool.
            return await Task.Run(async () =>
            {
                bool success = false;

                // Build request
                SaleToPOIRequest saleToPOIRequest = new SaleToPOIRequest
                {
                    MessageHeader = new MessageHeader
                    {
                        ProtocolVersion = "3.0",
                        MessageClass = "Service",
                        MessageType = "Request",
                        MessageCategory = "Diagnosis",
                        ServiceID = RequestConstructor.GetRandom8Digits(), // Seems this value needs to be unique for each request
                        SaleID = client.Config.MerchantAccount, // Assume this can hold any string value (max 10 char)
                        POIID = terminalId,
                    },
                    MessagePayload = new DiagnosisRequest
                    {
                        HostDiagnosisFlag = true,
                    },
                };

                try
                {
                    // The timeout is written to the shared client config and is not restored, so
                    // it also applies to later requests on this client.
                    client.Config.Timeout = timeout;

                    // After CloseConnection the client is null. Sending then throws before the
                    // request and is rethrown as EAException Other.
                    var response = await ProcessTransactionAsync(saleToPOIRequest);

                    if (response.MessagePayload != null)
                    {
                        if (response.MessagePayload is DiagnosisResponse)
                        {
                            DiagnosisResponse diagnosisRs = (DiagnosisResponse)response.MessagePayload;
                            // HostStatus is preferred over POIStatus. Only the first host entry is
                            // checked, and Result must equal "Success" exactly.
                            if (diagnosisRs.HostStatus != null)
                            {
                                bool isReachable = diagnosisRs.HostStatus[0].IsReachableFlag;
                                success = diagnosisRs.Response.Result.Equals("Success") && isReachable;
                            }
                            else if (diagnosisRs.POIStatus != null)
                            {
                                success = diagnosisRs.POIStatus.GlobalStatus.Equals("OK") && diagnosisRs.POIStatus.CommunicationOKFlag;
                            }
                        }
                        else if (response.MessagePayload is EventNotification)
                        {
                            // An event notification leaves success false. A null payload also
                            // returns false.
                            EventNotification eventNotification = (EventNotification)response.MessagePayload;
                            Logger.Log(LoggingLevel.Warning, string.Format("Diagnosis not successful, EventToNotify={0}; EventDetails={1}", eventNotification.EventToNotify, eventNotification.EventDetails));
                        }
                    }
                }
                catch (EAException e)
                {
                    // An EAException is rethrown unchanged so its error code, such as
                    // DeviceNotFound, reaches the caller. Other exceptions are wrapped as Other.
                    Logger.Log(LoggingLevel.Warning, "Exception thrown when sending Diagnostics request, message=" + e.Message);
                    throw;
                }
                catch (Exception e)
                {
                    Logger.Log(LoggingLevel.Warning, "Exception thrown when sending Diagnostics request, message=" + e.Message);
                    throw new EAException(EAException.EAErrorCode.Other, "Exception thrown when sending Diagnostics request, message=" + e.Message, e);
                }
                return success;
            });
        }

        /// <summary>
        /// This implementation will work for S1F2 and Opera adapters ..
        /// </summary>
        public void CloseConnection()
        {
            // Only drops the client reference. InitializeConnection must run again before any
            // further request.
            this.client = null;
        }
    }
}
