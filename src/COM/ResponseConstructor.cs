/*
 * Converts Adyen Nexo terminal replies (SaleToPOIResponse) into the engine's TransactionResponse.
 * ConstructTransactionResponse picks the payload by the requested transaction type:
 * ReversalResponse for voids, PaymentResponse otherwise. ConstructStatusResponse unwraps the
 * repeated message body of a TransactionStatusResponse. Both then hand off to ProcessVoidResponse
 * or ProcessTransactionResponse, which fill IDs, status, result code, type, card data, amounts and
 * receipts through small string-mapping helpers. Errors go to HandleError, which rewrites the
 * response's payload and ends every path with a throw whose exception code is chosen from the
 * Adyen message text. Receipt text is parsed from url-encoded attribute lists and laid out by
 * ReceiptService at the width given to the constructor.
 */
using System;
using System.Linq;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using Adyen.EcommLibrary.Model.Nexo;
using System.Web;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;

namespace MelveDex.Engine.Plugin.AdyenCom.COM
{
    class ResponseConstructor
    {        
        /// <summary>
        /// Line width handed to ReceiptService.AlignLineAndCreateLine for every receipt line built
        /// in CreateDefultReceipt.
        /// </summary>
        private readonly int receiptWidth;

        public ResponseConstructor(int receiptWidth)
        {
            this.receiptWidth = receiptWidth;
        }

        /// <summary>
        /// Constructs the transaction response from the Adyen sdk objects
        /// </summary>
        /// <param name="adyenResponse"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public TransactionResponse ConstructTransactionResponse(SaleToPOIResponse adyenResponse, TransactionType type)
        {
            try
            {
                // The branch is chosen by the requested type, not by the payload. If the payload
                // is of another class, for example an EventNotification, the cast throws
                // InvalidCastException and the catch below passes it to HandleError.
                if (type == TransactionType.VOID)
                {
                    var reversalResponse = (ReversalResponse)adyenResponse.MessagePayload;
                    return ProcessVoidResponse(reversalResponse, type);
                }
                else
                {
                    var paymentResponse = (PaymentResponse)adyenResponse.MessagePayload;
                    return ProcessTransactionResponse(paymentResponse, type);
                }
            }
            catch (Exception e)
            {
                // HandleError throws on every path, so the caller receives an EAException or
                // EFTException classified from the Adyen message, not a null.
                HandleError(e, adyenResponse);

                return null;
            }
        }

        /// <summary>
        /// Constructs the transaction response from the Adyen sdk objects
        /// </summary>
        /// <param name="adyenResponse"></param>
        /// <returns></returns>
        public TransactionResponse ConstructStatusResponse(SaleToPOIResponse adyenResponse)
        {
            try
            {
                // A ReversalResponse in the repeated body is checked first. The PaymentResponse is
                // read only when no reversal is present.
                if ((adyenResponse.MessagePayload is TransactionStatusResponse) && ((TransactionStatusResponse)adyenResponse.MessagePayload).RepeatedMessageResponse.RepeatedResponseMessageBody.ReversalResponse != null)
                {
                    return ProcessVoidResponse(((TransactionStatusResponse)adyenResponse.MessagePayload).RepeatedMessageResponse.RepeatedResponseMessageBody.ReversalResponse, TransactionType.VOID);
                }
                var paymentResponse = ((TransactionStatusResponse)adyenResponse.MessagePayload).RepeatedMessageResponse.RepeatedResponseMessageBody.PaymentResponse;
                // PURCHASE is only the fallback. ProcessTransactionResponse replaces it with the
                // mapped PaymentType whenever the terminal sends one.
                return ProcessTransactionResponse(paymentResponse, TransactionType.PURCHASE);
            }
            catch
            {
                // Any exception from the main path lands here. That includes the MissingData
                // EFTException thrown when PaymentResult is absent, and the cast failure at the
                // line reading paymentResponse. A status payload then yields a minimal
                // Failed/NotAuthorized response instead of an exception.
                if (adyenResponse.MessagePayload is TransactionStatusResponse)
                {
                    try
                    {
                        var repeatedResponse = ((TransactionStatusResponse)adyenResponse.MessagePayload).RepeatedMessageResponse.RepeatedResponseMessageBody;
                        var response = new TransactionResponse();
                        response.AuthorizationStatus = AuthorizationStatus.NotAuthorized;
                        response.ResultCode = ResultCode.Failed;
                        if (repeatedResponse.ReversalResponse != null)
                        {
                            // AdditionalResponse is copied as received, without the URL decoding
                            // that HandleError applies.
                            response.EftMessage = repeatedResponse.ReversalResponse.Response.AdditionalResponse;
                            response.TransactionType = TransactionType.VOID;
                        }
                        else if (repeatedResponse.PaymentResponse != null)
                        {
                            string paymentTypeStr = repeatedResponse.PaymentResponse.PaymentResult.PaymentType;
                            response.EftMessage = repeatedResponse.PaymentResponse.Response.AdditionalResponse;
                            // An empty PaymentType falls back to PURCHASE. The string is only
                            // passed to GetTransactionType when non-empty, because that method
                            // calls ToUpper on it.
                            response.TransactionType = string.IsNullOrEmpty(paymentTypeStr) ? TransactionType.PURCHASE : GetTransactionType(paymentTypeStr);
                        }
                        // If the body holds neither a reversal nor a payment, the response carries
                        // only the failed status and result code, and TransactionType keeps its
                        // default.
                        return response;
                    }
                    catch (Exception e)
                    {
                        HandleError(e, adyenResponse);
                        return null;
                    }
                }
                else
                {
                    // Reached when the payload is not a TransactionStatusResponse, such as when
                    // the cast in the main path failed. The type name actually received is put in
                    // both the log and the exception.
                    Logger.Log(LoggingLevel.Error, "Received unknown response from the device, got: " + adyenResponse.MessagePayload.GetType() + " Expected: TransactionStatusResponse");
                    throw new EFTException(EFTException.EFTErrorCode.UnexpectedDataReceived, "Received unknown response from the device, got: " + adyenResponse.MessagePayload.GetType() + " Expected: TransactionStatusResponse");
                }
            }

        }

        /// <summary>
        /// Always ends by throwing; it never returns normally. It changes the caller's
        /// adyenResponse.MessagePayload in place, replacing a status wrapper with its inner reply
        /// so the type checks below can read ErrorCondition and AdditionalResponse.
        /// </summary>
        private void HandleError(Exception e, SaleToPOIResponse adyenResponse)
        {
            string adyenMessage = string.Empty;

            if (adyenResponse.MessagePayload is TransactionStatusResponse)
            {
                // Inner payload precedence is reversal, then payment, then the body's generic
                // MessagePayload. If all three are null, the wrapper stays and adyenMessage
                // remains empty.
                RepeatedResponseMessageBody repeatedMessageResponse = ((TransactionStatusResponse)adyenResponse.MessagePayload).RepeatedMessageResponse.RepeatedResponseMessageBody;
                if (repeatedMessageResponse.ReversalResponse != null)
                {
                    adyenResponse.MessagePayload = repeatedMessageResponse.ReversalResponse;
                }
                else if (repeatedMessageResponse.PaymentResponse != null)
                {
                    adyenResponse.MessagePayload = repeatedMessageResponse.PaymentResponse;
                }
                else if (repeatedMessageResponse.MessagePayload != null)
                {
                    adyenResponse.MessagePayload = repeatedMessageResponse.MessagePayload;
                }
            }

            // EventDetails is appended as received, without URL decoding.
            if (adyenResponse.MessagePayload is EventNotification)
            {
                adyenMessage += ((EventNotification) adyenResponse.MessagePayload).EventDetails;
            }
            else if (adyenResponse.MessagePayload is PaymentResponse)
            {
                adyenMessage += "ErrorCondition: " + ((PaymentResponse)adyenResponse.MessagePayload).Response.ErrorCondition + "\n";
                // AdditionalResponse is URL-decoded, so '+' and %-escapes become readable text
                // before the phrase checks below.
                adyenMessage += HttpUtility.UrlDecode(((PaymentResponse) adyenResponse.MessagePayload).Response.AdditionalResponse);
            }
            else if (adyenResponse.MessagePayload is ReversalResponse)
            {
                adyenMessage += "ErrorCondition: " + ((ReversalResponse)adyenResponse.MessagePayload).Response.ErrorCondition + "\n";
                adyenMessage += HttpUtility.UrlDecode(((ReversalResponse) adyenResponse.MessagePayload).Response.AdditionalResponse);
            }
            // The phrase is matched with '+' between words. UrlDecode in the payment and reversal
            // branches turns '+' into spaces, so a match needs text that was appended undecoded,
            // such as EventDetails.
            if (adyenMessage.Contains(
                "Failed+to+send+message+to+POI.+There+may+be+a+network+issue+or+it+may+not+have+the+websocket+connected"))
            {
                Logger.Log(LoggingLevel.Warning, "Could not connect to device\nAdyen " + adyenMessage +"\nException message: " + e.Message);

                // Raised as an EAException with DeviceNotFound, a device-connection error, rather
                // than as an EFT error like the other branches.
                throw new EAException(EAException.EAErrorCode.DeviceNotFound, "Could not connect to device\nAdyen " + adyenMessage + "\nException message: " + e.Message);
            }
            else if (adyenMessage.Contains(
                "transactionType=GOODS_SERVICES_WITH_CASHBACK"))
            {
                // Matched when the Adyen text mentions the cashback transaction type, reported as
                // CashbackNotSupported.
                Logger.Log(LoggingLevel.Warning, "Card does not support cashback\nAdyen " + adyenMessage + "\nException message: " + e.Message);

                throw new EFTException(EFTException.EFTErrorCode.CashbackNotSupported, "Card does not support cashback\nAdyen " + adyenMessage + "\nException message: " + e.Message);
            }
            else if (adyenMessage.Contains(
                "Missing or malformed"))
            {
                // The specific transaction-ID case is tested inside the generic "Missing or
                // malformed" branch so it gets its own error code. Any other malformed-field text
                // falls through to InvalidData.
                if (adyenMessage.Contains(
                    "Missing or malformed POITransactionID.TansactionID"))
                {
                    Logger.Log(LoggingLevel.Warning, "Missing EFTTransactionID " + adyenMessage + "\nException message: " + e.Message);

                    throw new EFTException(EFTException.EFTErrorCode.AdyenMissingEFTTransactionID, "Adyen does not support empty or wrong EFTTransactionID " + adyenMessage + "\nException message: " + e.Message);
                }
                Logger.Log(LoggingLevel.Warning, "Missing or malformed request\nAdyen message: " + adyenMessage + "\nException message: " + e.Message);

                throw new EFTException(EFTException.EFTErrorCode.InvalidData, "Missing or malformed request\nAdyen message: " + adyenMessage + "\nException message: " + e.Message);
                
            }
            // Default for any message not matched above, including an empty adyenMessage.
            Logger.Log(LoggingLevel.Warning, "Could not parse payment response: \nAdyen message:" + adyenMessage + "\nException message: " + e.Message);

            throw new EFTException(EFTException.EFTErrorCode.InvalidData, "Could not parse response: \n" + adyenMessage + "\nException message: " + e.Message);
        }

        /// <summary>
        /// Processes TransactionResponse object from Adyen
        /// </summary>
        /// <param name="paymentResponse"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private TransactionResponse ProcessTransactionResponse(PaymentResponse paymentResponse, TransactionType type)
        {
            // Fields are read into locals before the null checks. Only PaymentResult is required
            // up front; SaleData and POIData are null-checked where used below.
            PaymentResult paymentResult = paymentResponse.PaymentResult;
            SaleData saleData = paymentResponse.SaleData;
            POIData poiData = paymentResponse.POIData;
            Response response = paymentResponse.Response;

            var transactionResponse = new TransactionResponse();

            // A missing PaymentResult throws MissingData outside the try block. It therefore keeps
            // that code instead of being rewrapped as UnexpectedDataReceived.
            if (paymentResult == null)
            {
                Logger.Log(LoggingLevel.Critical, "Payment result is missing, throw exception and check why it's missing.\nErrorCondition: " + response.ErrorCondition);
                throw new EFTException(EFTException.EFTErrorCode.MissingData, "Payment result is missing:");
            }

            // "Aborted" and "Cancel" error conditions take the cancelled mapping. Because this
            // call is outside the try block, exceptions from it are not rewrapped here.
            if (response?.ErrorCondition == "Aborted" || response?.ErrorCondition == "Cancel")
            {
                return ProcessCanceledTransactionResponse(paymentResponse, type);
            }
            // Every exception in this block, including receipt-parse EFTExceptions and null
            // dereferences, is rethrown as UnexpectedDataReceived with the original as inner
            // exception.
            try
            {
                // Transaction
                if (saleData?.SaleTransactionID != null)
                {
                    transactionResponse.TransactionId = saleData.SaleTransactionID.TransactionID;
                }

                // EFT Transaction
                if (poiData?.POITransactionID != null)
                {
                    transactionResponse.EFTTransactionId = poiData.POITransactionID.TransactionID;
                }

                // The breakdown is always created, so it is non-null but may hold only defaults
                // when AmountsResp is absent.
                transactionResponse.AmountBreakdown = new AmountBreakdown();

                // Authorization (passed on by Adyen as the payment response)
                transactionResponse.EftMessage = response.ErrorCondition;
                // GetAuthStatus treats any non-empty ErrorCondition as not authorized. For
                // example, "Refusal" gives NotAuthorized, while null or "" gives Authorized.
                transactionResponse.AuthorizationStatus = GetAuthStatus(response.ErrorCondition);
                // Only a case-insensitive "Success" maps to Success. Any other value maps to
                // Failed, and a null Result throws and is rewrapped by the catch.
                transactionResponse.ResultCode = GetResultCode(response.Result);
                // The terminal's PaymentType overrides the requested type. For example, "Refund"
                // gives REFUND, "Normal" gives PURCHASE, and unrecognised text gives Unknown.
                transactionResponse.TransactionType = string.IsNullOrEmpty(paymentResult.PaymentType)
                    ? type
                    : GetTransactionType(paymentResult.PaymentType);

                // Card
                if (paymentResult.PaymentInstrumentData?.CardData != null)
                {
                    transactionResponse.MaskedCardNumber = paymentResult.PaymentInstrumentData.CardData.MaskedPAN;
                }

                // Cardholder verification
                transactionResponse.VerificationMethod = GetVerificationMethod(paymentResult.AuthenticationMethod);

                // Amounts
                if (paymentResult.AmountsResp != null)
                {
                    // TotalAmount is the amount the terminal reports as authorized. The currency
                    // string is mapped through CurrencyCodeService.
                    transactionResponse.AmountBreakdown.TotalAmount = paymentResult.AmountsResp.AuthorizedAmount;
                    transactionResponse.AmountBreakdown.CurrencyCode = CurrencyCodeService.Instance.GetCurrencyCode(paymentResult.AmountsResp.Currency);
                }

                // Tip
                if (paymentResult.AmountsResp?.TipAmount != null)
                {
                    // Tip and cashback are copied only when present; otherwise they keep the
                    // AmountBreakdown defaults.
                    transactionResponse.AmountBreakdown.TipAmount = paymentResult.AmountsResp.TipAmount.Value;
                }

                // Cashback
                if (paymentResult.AmountsResp?.CashBackAmount != null)
                {
                    transactionResponse.AmountBreakdown.CashbackAmount = paymentResult.AmountsResp.CashBackAmount.Value;
                }

                // Card Issuer
                if (!string.IsNullOrEmpty(paymentResult.PaymentInstrumentData?.CardData?.PaymentBrand))
                {
                    transactionResponse.CardIssuer = paymentResult.PaymentInstrumentData.CardData.PaymentBrand;
                }

                // Token
                if (!string.IsNullOrEmpty(paymentResult.PaymentInstrumentData?.CardData?.PaymentToken?.TokenValue))
                {
                    transactionResponse.Token = paymentResult.PaymentInstrumentData.CardData.PaymentToken.TokenValue;
                }

                // Receipt
                transactionResponse.CustomerReceipt = CreateCustomerReceipt(paymentResponse.PaymentReceipt, ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(transactionResponse));
                // Receipts are built last because the ReceiptService mandatory checks read the
                // transactionResponse filled above. The customer receipt comes from the second
                // PaymentReceipt entry and the merchant receipt from the first.
                transactionResponse.MerchantReceipt = CreateMerchantReceipt(paymentResponse.PaymentReceipt, ReceiptService.CheckIfMandatoryToPrintMerchantReceipt(transactionResponse));
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Warning, "Unable to construct TransactionResponse from Adyen PaymentResponse" + e.Message);
                // The inner exception is kept, but callers see only UnexpectedDataReceived,
                // whatever code the inner exception carried.
                throw new EFTException(EFTException.EFTErrorCode.UnexpectedDataReceived, "Unexpected data received from adyen", e);
            }

            return transactionResponse;
        }

        /// <summary>
        /// Gets the AuthorizationStatous of the transaction
        /// </summary>
        /// <param name="authStatus"></param>
        /// <returns></returns>
        private AuthorizationStatus GetAuthStatus(string authStatus)
        {
            // Non-empty means an error condition was reported. For example, "Refusal" gives
            // NotAuthorized, and null or "" gives Authorized.
            if (!string.IsNullOrEmpty(authStatus))
            {
                return AuthorizationStatus.NotAuthorized;
            }
            return AuthorizationStatus.Authorized;
        }

        /// <summary>
        /// Processes the transaction if the transaction is cancelled
        /// </summary>
        /// <param name="paymentResponse"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private TransactionResponse ProcessCanceledTransactionResponse(PaymentResponse paymentResponse, TransactionType type)
        {
            // SaleData.SaleTransactionID and POIData.POITransactionID must be present here. A null
            // throws NullReferenceException, which reaches the public method's catch and
            // HandleError.
            PaymentResult paymentResult = paymentResponse.PaymentResult;
            SaleData saleData = paymentResponse.SaleData;
            POIData poiData = paymentResponse.POIData;
            Response response = paymentResponse.Response;

            var transactionResponse = new TransactionResponse();

            transactionResponse.AmountBreakdown = new AmountBreakdown();

            // Transaction
            transactionResponse.TransactionId = saleData.SaleTransactionID.TransactionID;

            // EFT Transaction
            transactionResponse.EFTTransactionId = poiData.POITransactionID.TransactionID;

            // Authorization (passed on by Adyen as the payment response)
            transactionResponse.TransactionType = string.IsNullOrEmpty(paymentResult.PaymentType)
                ? type
                : GetTransactionType(paymentResult.PaymentType);
            // Cancelled is set whatever the result code says. Amounts stay empty, and no
            // EftMessage or receipts are filled.
            transactionResponse.AuthorizationStatus = AuthorizationStatus.Cancelled;
            transactionResponse.ResultCode = GetResultCode(response.Result);

            if (paymentResult.PaymentInstrumentData?.CardData != null)
            {
                transactionResponse.MaskedCardNumber = paymentResult.PaymentInstrumentData.CardData.MaskedPAN;
            }

            return transactionResponse;
        }

        /// <summary>
        /// Process the transaction if the transaction is a void transaction
        /// </summary>
        /// <param name="reversalResponse"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private TransactionResponse ProcessVoidResponse(ReversalResponse reversalResponse, TransactionType type)
        {
            // Only the EFT transaction ID, type and result code are filled. AuthorizationStatus
            // keeps its default, and POIData must be non-null.
            POIData poiData = reversalResponse.POIData;
            Response response = reversalResponse.Response;

            var transactionResponse = new TransactionResponse();

            transactionResponse.AmountBreakdown = new AmountBreakdown();

            // EFT Transaction (different format in Adyen's Void Response...)
            transactionResponse.EFTTransactionId = poiData.POITransactionID.TransactionID;
            // Both shown callers pass TransactionType.VOID.
            transactionResponse.TransactionType = type;
            transactionResponse.ResultCode = GetResultCode(response.Result);

            return transactionResponse;
        }

        /// <summary>
        /// Gets the TransactionType
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private TransactionType GetTransactionType(string type)
        {
            // Comparison is case-insensitive via ToUpper. "PURCHASE" and "NORMAL" both map to
            // PURCHASE, and any other text maps to Unknown. Callers pass only strings already
            // checked with IsNullOrEmpty.
            if (type.ToUpper().Equals("REFUND"))
            {
                return TransactionType.REFUND;
            }
            else if (type.ToUpper().Equals("PURCHASE") || type.ToUpper().Equals("NORMAL"))
            {
                return TransactionType.PURCHASE;
            }
            else
            {
                return TransactionType.Unknown;
            }
        }

        /// <summary>
        /// Gets the ResultCode
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        private ResultCode GetResultCode(string code)
        {
            // Case-insensitive, so "Success" and "SUCCESS" both give Success. "Failure", "Partial"
            // or any other text gives Failed. A null code throws on ToUpper.
            if (code.ToUpper().Equals("SUCCESS"))
            {
                return ResultCode.Success;
            }
            else if (code.ToUpper().Equals("FAILURE"))
            {
                return ResultCode.Failed;
            }
            return ResultCode.Failed;
        }

        /// <summary>
        /// Gets the VerificationMethod
        /// </summary>
        /// <param name="methodArray"></param>
        /// <returns></returns>
        private EFTVerificationMethod GetVerificationMethod(String[] methodArray)
        {
            // Only the first method is read. For example, ["OnlinePIN", "SignatureCapture"] gives
            // PIN, and a null or empty array gives NoCVM.
            if (methodArray != null && methodArray.Length > 0)
            {
                String method = methodArray[0];
                // Offline and online PIN both map to PIN; any unlisted method maps to NoCVM.
                if (method.ToUpper().Equals("OFFLINEPIN") || method.ToUpper().Equals("ONLINEPIN"))
                {
                    return EFTVerificationMethod.PIN;
                }
                else if (method.ToUpper().Equals("SIGNATURECAPTURE"))
                {
                    return EFTVerificationMethod.Signature;
                }
                else
                {
                    return EFTVerificationMethod.NoCVM;
                }
            }
            return EFTVerificationMethod.NoCVM;
        }

        /// <summary>
        /// Creates the customer receipt
        /// </summary>
        /// <param name="adyenReceipt"></param>
        /// <param name="mandatory"></param>
        /// <returns></returns>
        private Receipt CreateCustomerReceipt(PaymentReceipt[] adyenReceipt, bool mandatory)
        {
            Logger.Log(LoggingLevel.Debug, "CustomerReceipt:\n");
            // Requires at least two receipts, because the customer copy is index 1. With a
            // single-entry array, this returns null while the merchant receipt is still built from
            // index 0.
            return adyenReceipt != null && adyenReceipt.Length > 1 ? CreateDefultReceipt(adyenReceipt[1], new Receipt(ReceiptType.Customer, mandatory)) : null;
        }

        /// <summary>
        /// Creates the merchant receipt
        /// </summary>
        /// <param name="receipt"></param>
        /// <param name="mandatory"></param>
        /// <returns></returns>
        private Receipt CreateMerchantReceipt(PaymentReceipt[] receipt, bool mandatory)
        {
            Logger.Log(LoggingLevel.Debug, "MerchantReceipt:\n");
            // The merchant copy is index 0, so any non-empty array yields a merchant receipt.
            return receipt != null && receipt.Length > 0 ? CreateDefultReceipt(receipt[0], new Receipt(ReceiptType.Merchant, mandatory)) : null;
        }

        /// <summary>
        /// The Adyen receipt lines are url encoded attribute lists which are converted to receipt lines
        /// Character style bold gives a heavy line
        /// Attribute name is the label
        /// Attribute key decides how the line is aligned
        /// Attribute value is the text
        /// </summary>
        /// <param name="adyenReceipt"></param>
        /// <param name="receipt"></param>
        /// <returns></returns>
        private Receipt CreateDefultReceipt(PaymentReceipt adyenReceipt, Receipt receipt)
        {
            // receiptString collects the rendered lines only for the debug log at the end. type is
            // declared outside the loop, so a name read on one OutputText line stays in effect for
            // later lines until another name replaces it.
            string receiptString = string.Empty;
            string type = string.Empty;
            try
            {
                // Lines
                foreach (OutputText line in adyenReceipt.OutputContent.OutputText)
                {
                    TextWeight weight = TextWeight.Normal;
                    // The style is decoded before a case-insensitive comparison, so "bold" and
                    // "Bold" both give a heavy line.
                    string decodedStyle = HttpUtility.UrlDecode(line.CharacterStyle);
                    if ((decodedStyle != null) && decodedStyle.ToUpper().Equals("BOLD"))
                    {
                        weight = TextWeight.Heavy;
                    }

                    // Attributes
                    var attributes = Array.ConvertAll(line.Text.Split(new[] { '=', '&' }), HttpUtility.UrlDecode);
                    // 1. Type
                    for (int i = 0; i < attributes.Length; i++)
                    {
                        // Text such as "name=Total&value=10.00" is split on '=' and '&' before
                        // decoding, giving alternating keys and values; escaped '=' or '&' inside
                        // a value survive as text. Each recognised key consumes its value with
                        // ++i. An odd piece count runs past the end and throws, which the catch
                        // reports as a receipt parse error.
                        if (attributes[i] == "name")
                        {
                            // The name becomes the label for any key or value that follows, in
                            // this line or in later lines.
                            type = attributes[++i];
                        }
                        // 2. Check the key
                        else if (attributes[i].Equals("key"))
                        {
                            // 2.1 Move to the value
                            var key = (attributes[++i]).ToLower();
                            // These keys emit one line with the current name as the first text and
                            // an empty second text. The refused and approved keys below swap the
                            // two.
                            if (key.Equals("cardholderheader") || key.Equals("merchanttitle") || key.Equals("retain") || key.Equals("thanks"))
                            {
                                // 4. Align right so create the receipt line and the line string
                                receipt = ReceiptService.AlignLineAndCreateLine(type, string.Empty, receiptWidth, weight, receipt, ref receiptString);
                            }
                            else if (key.Equals("refused") || key.Equals("approved"))
                            {
                                // 5. Align left so create the receipt line and the line string
                                receipt = ReceiptService.AlignLineAndCreateLine(string.Empty, type, receiptWidth, weight, receipt, ref receiptString);
                            }
                            else if (key.Equals("filler"))
                            {
                                // 6. add an empty line
                                receipt = ReceiptService.AlignLineAndCreateLine(string.Empty, string.Empty, receiptWidth, receipt, ref receiptString);
                            }
                        }
                        // 3. Value
                        else if (attributes[i] == "value")
                        {
                            // A value emits the current name with the decoded value. A line
                            // carrying both a value and one of the keys above therefore emits two
                            // receipt lines.
                            receipt = ReceiptService.AlignLineAndCreateLine(type, attributes[++i], receiptWidth, weight, receipt, ref receiptString);
                        }
                    }
                }
                Logger.Log(LoggingLevel.Debug, receiptString);
            }
            catch (Exception e)
            {
                // Any parse failure, such as a null OutputContent or an index past the end,
                // becomes UnexpectedDataReceived. Inside ProcessTransactionResponse that exception
                // is wrapped once more.
                throw new EFTException(EFTException.EFTErrorCode.UnexpectedDataReceived, "Could not parse receipt", e);
            }

            // Returns the Receipt last returned by ReceiptService, since each
            // AlignLineAndCreateLine call reassigns it.
            return receipt;
        }

    }
}
