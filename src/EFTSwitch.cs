using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.ReportManagement;
using MelveDex.Engine.Plugin.AdyenCom.COM;
using System.Threading.Tasks;

namespace MelveDex.Engine.Plugin.AdyenCom
{
    /**
     * Provides pin pad operations (EFT).
     */
    public abstract class EFTSwitch : IEFT, IPED, IPreAuth
    {
        /**
         * Sets the IEAManagement to use with this EFT instance.
         *
         * @param eaManagement the IEAManagement
         */
        public EFTSwitch(IEAManagement eaManagement)
        {
            // Only an EAManagementSwitch is accepted, because its settingsService and dal are used
            // by every operation. Any other IEAManagement, including null, throws before any field
            // is set.
            if (eaManagement is EAManagementSwitch)
            {
                this.eaManagement = eaManagement as EAManagementSwitch;
                requestConstructor = new RequestConstructor();
                // The receipt width is read once, when the switch is constructed. A later change
                // to that setting is not seen until a new EFTSwitch is created.
                responseConstructor = new ResponseConstructor(this.eaManagement.settingsService.GetValueInt(SettingType.RECEIPT_WIDTH));
            }
            else
            {
                throw new EAException(EAException.EAErrorCode.ALREADY_INITIALISED_OR_WRONG_TYPE, "Unknown EAManagement type");
            }
        }
        private RequestConstructor requestConstructor;
        private ResponseConstructor responseConstructor;
        /// <summary>
        /// Assigned only in the constructor, so it is never null once construction succeeds.
        /// </summary>
        private EAManagementSwitch eaManagement { get; set; }

        /**
         * Sends a purchase request to the PED to initiate the purchase transaction.
         *
         * Note: The amount refers on the authorisable funds, so surcharge amount needs to be
         * included when calling this operation so that a surcharge can be applied if necessary.
         *
         * @param purchaseRequest the request to send to the PED
         * @return the response from the PED
         */
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            Logger.Log(LoggingLevel.Debug, "PurchaseAsync()");

            try
            {
                PublishProgressUpdate("Validating data");
                await ValidateRequestDataAsync(purchaseRequest);
                // Data and settings are validated before the ping, and the ping happens before the
                // request is built. So an invalid request never contacts the service. Pre-auth and
                // finalise send without this ping.
                await eaManagement.PingService();

                PublishProgressUpdate("Sending purchase request");
                // The request is logged only after it passes validation, so rejected requests
                // appear only through the error logs of the validators.
                Logger.Log(LoggingLevel.Info, purchaseRequest.ToString());
                var request = requestConstructor.ConstructPaymentRequest(
                purchaseRequest,
                eaManagement.settingsService.GetValueString(SettingType.DEVICE_ID),
                eaManagement.settingsService.GetValueString(SettingType.SALE_ID));
                var response = await eaManagement.dal.ProcessTransactionAsync(request);

                PublishProgressUpdate("Received purchase response");
                var transactionResponse = responseConstructor.ConstructTransactionResponse(response, TransactionType.PURCHASE);
                // Gaps are filled before logging, so the logged response shows the values that are
                // returned to the caller.
                transactionResponse = ValidateResponseData(transactionResponse, purchaseRequest);

                Logger.Log(LoggingLevel.Info, transactionResponse.ToString());
                return transactionResponse;
            }
            catch (System.Exception e)
            {
                if (e is EngineException)
                {
                    // When the terminal service reports PARALLEL_TRANSACTION_ABORTED, a cancel is
                    // sent before the original exception is rethrown. Only purchase, pre-auth and
                    // finalise do this, not refund or void. If CancelAsync throws here, its
                    // exception propagates in place of the original one.
                    if (e is EAException && (e as EAException).ErrorCode == EAException.EAErrorCode.PARALLEL_TRANSACTION_ABORTED) await CancelAsync();
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + e.Message);
                // Only exceptions that are not EngineException are wrapped as UNKNOWN, with the
                // original kept as the inner exception. Validation errors such as
                // EFTArgumentException reach the caller unchanged.
                throw new EFTException(EFTException.EFTErrorCode.UNKNOWN, "Unknown exception", e);
            }
        }

        /**
         * Sends a pre-auth request to the PED to initiate the pre-auth transaction.
         *
         * @param preAuthRequest the request to send to the PED
         * @return the response from the PED
         */
        public async Task<TransactionResponse> PreAuthAsync(PurchaseRequest preAuthRequest)
        {
            Logger.Log(LoggingLevel.Debug, "PreAuth()");

            try
            {
                PublishProgressUpdate("Initialize PreAuth request");
                Logger.Log(LoggingLevel.Info, preAuthRequest.ToString());

                await ValidateRequestDataAsync(preAuthRequest);

                var request = requestConstructor.ConstructPreAuthRequest(
                    preAuthRequest,
                    eaManagement.settingsService.GetValueString(SettingType.DEVICE_ID),
                    eaManagement.settingsService.GetValueString(SettingType.SALE_ID),
                    "");
                var response = await eaManagement.dal.ProcessTransactionAsync(request);

                PublishProgressUpdate("Received PreAuth response");
                var transactionResponse = responseConstructor.ConstructTransactionResponse(response, TransactionType.PRE_AUTH);
                transactionResponse = ValidateResponseData(transactionResponse, preAuthRequest);

                Logger.Log(LoggingLevel.Info, transactionResponse.ToString());
                return transactionResponse;
            }
            catch (System.Exception e)
            {
                if (e is EngineException)
                {
                    if (e is EAException && (e as EAException).ErrorCode == EAException.EAErrorCode.PARALLEL_TRANSACTION_ABORTED) await CancelAsync();
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.UNKNOWN, "Unknown exception", e);
            }
        }

        /**
         * Sends a finalise pre-auth request to the PED.
         *
         * Note: The amount refers on the authorisable funds, so surcharge amount needs to be
         * included when calling this operation so that a surcharge can be applied if necessary.
         *
         * @param purchaseRequest the request to send to the PED
         * @return the response from the PED
         */
        public async Task<TransactionResponse> FinalizePreAuthAsync(PurchaseRequest purchaseRequest)
        {
            Logger.Log(LoggingLevel.Debug, "FinalizePreAuthAsync()");

            try
            {
                PublishProgressUpdate("Initialize FinalizePreAuth request");
                Logger.Log(LoggingLevel.Info, purchaseRequest.ToString());

                await ValidateRequestDataAsync(purchaseRequest);

                var request = requestConstructor.ConstructFinalizePreAuthRequest(
                    purchaseRequest,
                    eaManagement.settingsService.GetValueString(SettingType.DEVICE_ID),
                    eaManagement.settingsService.GetValueString(SettingType.SALE_ID),
                    "");
                var response = await eaManagement.dal.ProcessTransactionAsync(request);

                PublishProgressUpdate("Received FinalizePreAuth response");
                var transactionResponse = responseConstructor.ConstructTransactionResponse(response, TransactionType.FINALIZE_PRE_AUTH);
                transactionResponse = ValidateResponseData(transactionResponse, purchaseRequest);

                Logger.Log(LoggingLevel.Info, transactionResponse.ToString());
                return transactionResponse;
            }
            catch (System.Exception e)
            {
                if (e is EngineException)
                {
                    if (e is EAException && (e as EAException).ErrorCode == EAException.EAErrorCode.PARALLEL_TRANSACTION_ABORTED) await CancelAsync();
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.UNKNOWN, "Unknown exception", e);
            }
        }

        /**
         * Sends a refund request to the PED to initiate the refund transaction.
         *
         * Note: The amount refers on the authorisable funds, so surcharge amount needs to be
         * included when calling this operation so that a surcharge can be applied if necessary.
         *
         * @param refundRequest the request to send to the PED
         * @return the response from the PED
         */
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            Logger.Log(LoggingLevel.Debug, "RefundAsync()");

            try
            {
                await ValidateRequestDataAsync(refundRequest);
                await eaManagement.PingService();

                PublishProgressUpdate("Sending refund request");
                Logger.Log(LoggingLevel.Info, refundRequest.ToString());
                var request = requestConstructor.ConstructRefundRequest(
                refundRequest,
                eaManagement.settingsService.GetValueString(SettingType.DEVICE_ID),
                eaManagement.settingsService.GetValueString(SettingType.SALE_ID));
                var response = await eaManagement.dal.ProcessTransactionAsync(request);

                PublishProgressUpdate("Received refund response");
                var transactionResponse = responseConstructor.ConstructTransactionResponse(response, TransactionType.REFUND);
                transactionResponse = ValidateResponseData(transactionResponse, refundRequest);

                Logger.Log(LoggingLevel.Info, transactionResponse.ToString());
                return transactionResponse;
            }
            catch (System.Exception e)
            {
                if (e is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.UNKNOWN, "Unknown exception", e);
            }
        }

        /**
         * Sends a void request to the PED to initiate the void transaction.
         *
         * @param voidRequest the request to send to the PED
         * @return the response from the PED
         */
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            Logger.Log(LoggingLevel.Debug, "VoidAsync()");
            try
            {
                await ValidateRequestDataAsync(voidRequest);
                await eaManagement.PingService();

                PublishProgressUpdate("Sending void request");
                Logger.Log(LoggingLevel.Info, voidRequest.ToString());
                var request = requestConstructor.ConstructVoidRequest(
                voidRequest,
                eaManagement.settingsService.GetValueString(SettingType.DEVICE_ID),
                eaManagement.settingsService.GetValueString(SettingType.SALE_ID));
                var response = await eaManagement.dal.ProcessTransactionAsync(request);

                PublishProgressUpdate("Received void response");
                var transactionResponse = responseConstructor.ConstructTransactionResponse(response, TransactionType.VOID);
                transactionResponse = ValidateResponseData(transactionResponse, voidRequest);

                Logger.Log(LoggingLevel.Info, transactionResponse.ToString());
                return transactionResponse;
            }
            catch (System.Exception e)
            {
                if (e is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.UNKNOWN, "Unknown exception", e);
            }
        }

        /**
         * Sends a get transaction request to the PED to initiate the get transaction operation.
         * This method combined with GetLastRawTransactionDataAsync() supports the EOD process and
         * clean up process of MelveDex.
         *
         * @param EFTTransactionId the reference number for the transaction needed to run the request
         * @return the response from the PED
         */
        public async Task<TransactionResponse> GetTransactionAsync(string EFTTransactionId = "")
        {
            Logger.Log(LoggingLevel.Debug, "GetTransactionAsync()");
            try
            {
                // There is no request object to check here, so only the settings are validated
                // before the ping.
                await eaManagement.ValidateSettingsAsync();
                await eaManagement.PingService();

                PublishProgressUpdate("Sending get transaction request");
                Logger.Log(LoggingLevel.Info, "EFTTransactionId=" + EFTTransactionId);
                // The request is built only from the device and sale ids, so it always asks for
                // the most recent transaction. EFTTransactionId is compared only after the reply
                // arrives.
                var request = requestConstructor.ConstructGetTransactionRequest(
                eaManagement.settingsService.GetValueString(SettingType.DEVICE_ID),
                eaManagement.settingsService.GetValueString(SettingType.SALE_ID));
                var response = await eaManagement.dal.ProcessTransactionAsync(request);

                PublishProgressUpdate("Received get transaction response");
                var transactionResponse = responseConstructor.ConstructStatusResponse(response);

                Logger.Log(LoggingLevel.Info, transactionResponse.ToString());

                // Only the terminal's last transaction can be fetched, because the request built
                // above carries no transaction id. An empty or null id accepts whatever came back.
                // A different id throws UNSUPPORTED_OPERATION, even though the terminal did
                // answer.
                if (string.IsNullOrEmpty(EFTTransactionId) || transactionResponse.EFTTransactionId == EFTTransactionId) return transactionResponse;
                else
                {
                    // The same text is logged at CRITICAL and carried in the exception, so both
                    // show the last id and the id that was asked for.
                    Logger.Log(LoggingLevel.Critical, "Adyen only supports getting last transaction. Last EFTTransactionId: " + transactionResponse.EFTTransactionId + ". EFTTransactionId sent in: " + EFTTransactionId);
                    throw new EFTException(EFTException.EFTErrorCode.UNSUPPORTED_OPERATION, "Adyen only supports getting last transaction. Last EFTTransactionId: " + transactionResponse.EFTTransactionId + ". EFTTransactionId sent in: " + EFTTransactionId);
                }
            }
            catch (System.Exception e)
            {
                if (e is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.UNKNOWN, "Unknown exception", e);
            }
        }

        /**
         * Sends a get transaction request to the PED to initiate the get transaction operation.
         * This method combined with GetTransactionAsync() supports the EOD process and
         * clean up process of MelveDex.
         *
         * @return the raw response from the EFT terminal
         */
        public async Task<string> GetLastRawTransactionDataAsync()
        {
            Logger.Log(LoggingLevel.Debug, "GetLastRawTransactionDataAsync()");
            try
            {
                await eaManagement.ValidateSettingsAsync();
                await eaManagement.PingService();

                PublishProgressUpdate("Sending get raw last transaction request");
                var request = requestConstructor.ConstructGetTransactionRequest(
                eaManagement.settingsService.GetValueString(SettingType.DEVICE_ID),
                eaManagement.settingsService.GetValueString(SettingType.SALE_ID));
                // The raw reply string is returned as received. It is not converted to a
                // TransactionResponse, and no gaps are filled.
                var response = await eaManagement.dal.ProcessTransactionRawAsync(request);

                PublishProgressUpdate("Received get raw last transaction response");

                return response;
            }
            catch (System.Exception e)
            {
                if (e is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.UNKNOWN, "Unknown exception", e);
            }
        }

        /**
          * Sends a cancel request to the PED to end the current EFT operation.
          *
          */
        public async Task CancelAsync()
        {
            Logger.Log(LoggingLevel.Debug, "CancelAsync()");

            try
            {
                PublishProgressUpdate("Sending cancel request");

                // Cancel targets the configured device and sale ids, not a specific transaction.
                var request = requestConstructor.ConstructCancelRequest(
                    eaManagement.settingsService.GetValueString(SettingType.DEVICE_ID),
                    eaManagement.settingsService.GetValueString(SettingType.SALE_ID));
                // The cancel reply is read raw and discarded. No settings validation or ping runs
                // before the cancel is sent, so it can be issued straight from the abort handling
                // above.
                await eaManagement.dal.ProcessTransactionRawAsync(request);

                PublishProgressUpdate("Received cancel response");
            }
            catch (System.Exception e)
            {
                if (e is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.UNKNOWN, "Unknown exception", e);
            }
        }

        public event EFTProgressUpdate ProgressUpdate;

        /**
         * Method used when sending the eod to the EFT for completing the batch
         * There is no implementation in this method.
         * **/
        [System.Obsolete("Method will be depricated in version 2.0, use functions in IReport")]
        public async Task SendBatch()
        {
            Logger.Log(LoggingLevel.Debug, "SendBatch()");
            try
            {
                // The task body is empty, so this completes without contacting the terminal. The
                // catch can only see exceptions from scheduling the task.
                await Task.Run(() =>
                {
                });
            }
            catch (System.Exception e)
            {
                if (e is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.UNKNOWN, "Unknown exception", e);
            }
        }

        /**
         * Initiate a session. This can be useful for starting a session for example when used in a DCC
         * scenario; starting a session followed by a following purchase can therefore get rates for DCC
         * without having to process the audit number.
         * **/
        public async Task<SessionResponse> StartSessionAsync(string clientReferenceId)
        {
            Logger.Log(LoggingLevel.Debug, "StartSessionAsync()");
            try
            {
                PublishProgressUpdate("Sending start session");

                // No request reaches the terminal. The session always reports SUCCESS, and
                // clientReferenceId is not used.
                return await Task<SessionResponse>.Run(() =>
                {
                    return SessionResponse.SUCCESS;
                });
            }
            catch (System.Exception e)
            {
                if (e is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.UNKNOWN, "Unknown exception", e);
            }
        }

        /**
         * Ends a session. Can be used as part of DCC scenario where a rate is part of a session; end the
         * session.
         * **/
        public async Task<SessionResponse> FinishSessionAsync()
        {
            Logger.Log(LoggingLevel.Debug, "FinishSessionAsync()");
            try
            {
                PublishProgressUpdate("Send end session request");

                // No request reaches the terminal. Ending a session always reports SUCCESS.
                return await Task<SessionResponse>.Run( () =>
                {
                    return SessionResponse.SUCCESS;
                });
            }
            catch (System.Exception e)
            {
                if (e is EngineException)
                {
                    throw;
                }
                Logger.Log(LoggingLevel.Error, "Unknown exception: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.UNKNOWN, "Unknown exception", e);
            }
        }

        public void PublishProgressUpdate(string message)
        {
            // Handlers run on the calling thread before the operation continues. If a handler
            // throws, the exception falls into the operation's catch and is wrapped as UNKNOWN
            // unless it is an EngineException. When there are no subscribers, nothing happens.
            ProgressUpdate?.Invoke(message);
        }

        #region TransactionResponse Processing

        /*
         * Validates for empty fields the response object
         */
        private TransactionResponse ValidateResponseData(TransactionResponse response, BaseRequest request)
        {
            // Gaps in the reply are filled from the request that was sent. The request already
            // passed amount and currency validation, except for voids, which check only the EFT
            // transaction id: a void sent without a breakdown keeps the reply's as it is.
            if (request.AmountBreakdown == null) return response;
            if (response.AmountBreakdown == null) response.AmountBreakdown = request.AmountBreakdown;

            // A zero total counts as missing. For example, a reply total of 0.00 for a request of
            // 12.50 is returned as 12.50, so a genuine zero total in a reply can never reach the
            // caller.
            if (response.AmountBreakdown.TotalAmount == 0.0m)
            {
                response.AmountBreakdown.TotalAmount = request.AmountBreakdown.TotalAmount;
            }
            // Both the enum's zero value and NO_VALUE count as a missing currency. Request
            // validation below rejects only NO_VALUE, so the two checks are not the same.
            if (response.AmountBreakdown.CurrencyCode == 0 || response.AmountBreakdown.CurrencyCode == CurrencyCode.NO_VALUE)
            {
                response.AmountBreakdown.CurrencyCode = request.AmountBreakdown.CurrencyCode;
            }
            return response;
        }

        #endregion

        #region Validation

        private async Task ValidateRequestDataAsync(PurchaseRequest purchaseRequest)
        {
            ValidateAmountBreakdown(purchaseRequest.AmountBreakdown);
            ValidateTransactionId(purchaseRequest.TransactionId);
            await eaManagement.ValidateSettingsAsync();
        }

        /// <summary>
        /// A void checks only the EFT transaction id and the settings. Its amount breakdown is not
        /// validated; ValidateResponseData reads it from the request only when it is there.
        /// </summary>
        private async Task ValidateRequestDataAsync(VoidRequest voidRequest)
        {
            ValidateEFTTransactionId(voidRequest.EFTTransactionId);
            await eaManagement.ValidateSettingsAsync();
        }

        /// <summary>
        /// A refund checks only the amount breakdown and the settings. Its TransactionId is not
        /// checked, unlike a purchase.
        /// </summary>
        private async Task ValidateRequestDataAsync(RefundRequest refundRequest)
        {
            ValidateAmountBreakdown(refundRequest.AmountBreakdown);
            await eaManagement.ValidateSettingsAsync();
        }

        /// <summary>
        /// Null is rejected first, because every later check reads fields of the breakdown. The
        /// total must be present and must fit the unsigned int range. The currency is checked last.
        /// </summary>
        private void ValidateAmountBreakdown(AmountBreakdown amountBreakdown)
        {
            if (amountBreakdown == null)
            {
                Logger.Log(LoggingLevel.Error, "AmountBreakdown needs to have a value");
                throw new EFTArgumentException(EFTException.EFTErrorCode.INVALID_OPERATION, ParamName.AMOUNT_BREAKDOWN, "AmountBreakdown needs to have a value");
            }
            AmountService.ValidateIsMissing(ParamName.TOTAL_AMOUNT, amountBreakdown.TotalAmount);
            AmountService.ValidateAmountExceedingUIntValue(ParamName.TOTAL_AMOUNT, amountBreakdown.TotalAmount);
            AmountService.ValidateAmountNotIncluded(ParamName.SURCHARGE_AMOUNT, amountBreakdown.SurchargeAmount);
            AmountService.ValidateAmountNotIncluded(ParamName.TIP_AMOUNT, amountBreakdown.TipAmount);

            ValidateCurrencyCode(amountBreakdown.CurrencyCode);
        }

        private void ValidateCurrencyCode(CurrencyCode currencyCode)
        {
            // Only NO_VALUE is rejected here. Any other enum value, including zero, passes.
            if (currencyCode.Equals(CurrencyCode.NO_VALUE))
            {
                Logger.Log(LoggingLevel.Error, "Currency code is missing");
                throw new EFTArgumentException(EFTException.EFTErrorCode.INVALID_OPERATION, ParamName.CURRENCY_CODE, "Currency code is missing");
            }
        }

        private void ValidateTransactionId(string transactionId)
        {
            // Null and empty ids are rejected. An id made only of whitespace passes.
            if (transactionId == null || transactionId.Length == 0)
            {
                Logger.Log(LoggingLevel.Error, "TransactionId missing for the request");
                throw new EFTArgumentException(EFTException.EFTErrorCode.INVALID_OPERATION, ParamName.TRANSACTIONID, "TransactionId missing for the request");
            }
        }

        private void ValidateEFTTransactionId(string eftTransactionId)
        {
            if (eftTransactionId == null || eftTransactionId.Length == 0)
            {
                Logger.Log(LoggingLevel.Error, "EFTTransactionId missing for the request");
                throw new EFTArgumentException(EFTException.EFTErrorCode.INVALID_OPERATION, ParamName.EFT_TRANSACTION_ID, "EFTTransactionId missing for the request");
            }
        }

        #endregion
    }
}
