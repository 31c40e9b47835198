/*
 * Tests for ResponseConstructor built with a receipt width of 20. Each test builds a nexo payload,
 * wraps it in a SaleToPOIResponse and calls ConstructTransactionResponse with a transaction type.
 * It then checks either the mapped transaction response or the exception type and error code that
 * the call throws. Receipt text and error details are given as URL-encoded attribute strings,
 * where both %20 and + decode to a space.
 */
using System;
using System.Linq;
using Adyen.EcommLibrary.Model.Nexo;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Plugin.AdyenCom.COM;
using Xunit;

namespace MelveDex.Engine.Plugin.AdyenCom.Tests
{
    public class ResponseConstructorTests
    {
        /// <summary>
        /// Builds one receipt line whose Text holds URL-encoded attributes such as name, value and
        /// key; a null style means no character style is set.
        /// </summary>
        private static OutputText Line(string text, string style = null)
        {
            return new OutputText { Text = text, CharacterStyle = style };
        }

        [Fact]
        public void ReceiptLinesAreBuiltFromUrlEncodedAttributesAtTheReceiptWidth()
        {
            // The four lines cover a name alone, a name with a value, a key with no name and a
            // right-aligned name; each expected string is exactly 20 characters long.
            var receipt = new PaymentReceipt
            {
                OutputContent = new OutputContent
                {
                    OutputText = new[]
                    {
                        Line("name=MERCHANT%20COPY&key=merchantTitle", "Bold"),
                        Line("name=Total&value=EUR+12.50&key=totalAmount"),
                        Line("key=filler"),
                        Line("name=APPROVED&key=approved")
                    }
                }
            };
            var payment = new PaymentResponse
            {
                Response = new Response { Result = "Success" },
                PaymentResult = new PaymentResult { PaymentInstrumentData = new PaymentInstrumentData { CardData = new CardData() } },
                PaymentReceipt = new[] { receipt, receipt }
            };

            var response = new ResponseConstructor(20).ConstructTransactionResponse(new SaleToPOIResponse { MessagePayload = payment }, TransactionType.PURCHASE);

            // Traced widths: "Total" (5) plus "EUR 12.50" (9) leaves 6 padding spaces to reach 20;
            // "APPROVED" (8) gets 12 leading spaces; the filler line is 20 spaces.
            Assert.Equal(
                new[] { "MERCHANT COPY       ", "Total      EUR 12.50", "                    ", "            APPROVED" },
                response.MerchantReceipt.Lines.Select(line => line.Text));
            // The "Bold" character style on the first line maps to a Heavy weight, and the
            // unstyled second line maps to Normal.
            Assert.Equal(TextWeight.Heavy, response.MerchantReceipt.Lines[0].Weight);
            Assert.Equal(TextWeight.Normal, response.MerchantReceipt.Lines[1].Weight);
            Assert.Equal(ReceiptType.Customer, response.CustomerReceipt.ReceiptType);
            Assert.True(response.CustomerReceipt.Mandatory);
        }

        [Fact]
        public void PaymentWithoutCardDataIsRead()
        {
            var payment = new PaymentResponse
            {
                Response = new Response { Result = "Success" },
                PaymentResult = new PaymentResult { PaymentInstrumentData = new PaymentInstrumentData() }
            };
            // A PaymentInstrumentData with no CardData still gives Success, and CardIssuer stays
            // null rather than the call failing.
            var response = new ResponseConstructor(20).ConstructTransactionResponse(new SaleToPOIResponse { MessagePayload = payment }, TransactionType.PURCHASE);
            Assert.Equal(ResultCode.Success, response.ResultCode);
            Assert.Null(response.CardIssuer);

            // The same payment object is reused: a Failure result with ErrorCondition "Aborted"
            // must map to Cancelled.
            payment.Response = new Response { Result = "Failure", ErrorCondition = "Aborted" };
            payment.PaymentResult = new PaymentResult();
            payment.SaleData = new SaleData { SaleTransactionID = new TransactionIdentification { TransactionID = "T1" } };
            payment.POIData = new POIData { POITransactionID = new TransactionIdentification { TransactionID = "E1" } };
            response = new ResponseConstructor(20).ConstructTransactionResponse(new SaleToPOIResponse { MessagePayload = payment }, TransactionType.PURCHASE);
            Assert.Equal(AuthorizationStatus.Cancelled, response.AuthorizationStatus);
            // TransactionId is taken from the sale side's "T1", not from the POI side's "E1".
            Assert.Equal("T1", response.TransactionId);
        }

        [Fact]
        public void ReversalAnsweredFailureGivesFailed()
        {
            var reversal = new ReversalResponse
            {
                Response = new Response { Result = "Failure", ErrorCondition = "NotFound" },
                POIData = new POIData { POITransactionID = new TransactionIdentification { TransactionID = "E1" } }
            };

            var response = new ResponseConstructor(20).ConstructTransactionResponse(new SaleToPOIResponse { MessagePayload = reversal }, TransactionType.VOID);

            Assert.Equal(ResultCode.Failed, response.ResultCode);
            // For a reversal, EFTTransactionId comes from the POITransactionID, even though the
            // reply is a failure.
            Assert.Equal("E1", response.EFTTransactionId);
        }

        /// <summary>
        /// Asserts that construction throws any exception and returns it so the caller can check
        /// its exact type and code; the transaction type defaults to PURCHASE.
        /// </summary>
        private static Exception ErrorFor(MessagePayload payload, TransactionType type = TransactionType.PURCHASE)
        {
            return Assert.ThrowsAny<Exception>(() => new ResponseConstructor(20).ConstructTransactionResponse(new SaleToPOIResponse { MessagePayload = payload }, type));
        }

        private static PaymentResponse Refused(string additionalResponse)
        {
            // A refusal reply whose only varying part is the AdditionalResponse text that the
            // error mapping reads.
            return new PaymentResponse { Response = new Response { Result = "Failure", ErrorCondition = "Refusal", AdditionalResponse = additionalResponse } };
        }

        [Fact]
        public void HandleErrorMapsTerminalReplies()
        {
            // An EventNotification whose message says the POI could not be reached maps to an
            // EAException with DeviceNotFound.
            var notReachable = new EventNotification { EventDetails = "message=Failed+to+send+message+to+POI.+There+may+be+a+network+issue+or+it+may+not+have+the+websocket+connected" };
            Assert.Equal(EAException.EAErrorCode.DeviceNotFound, Assert.IsType<EAException>(ErrorFor(notReachable)).ErrorCode);

            // The cashback transaction type appears with its equals sign percent-encoded as %3D;
            // this refusal maps to CashbackNotSupported.
            var cashback = Refused("refusalReason=Not+allowed&transactionType%3DGOODS_SERVICES_WITH_CASHBACK");
            Assert.Equal(EFTException.EFTErrorCode.CashbackNotSupported, Assert.IsType<EFTException>(ErrorFor(cashback)).ErrorCode);

            var malformed = Refused("message=Missing+or+malformed+SaleData");
            Assert.Equal(EFTException.EFTErrorCode.InvalidData, Assert.IsType<EFTException>(ErrorFor(malformed)).ErrorCode);

            // A reversal failure with no ErrorCondition whose message names the missing
            // POITransactionID maps, under VOID, to AdyenMissingEFTTransactionID.
            var missingId = new ReversalResponse { Response = new Response { Result = "Failure", AdditionalResponse = "message=Missing+or+malformed+POITransactionID.TansactionID" } };
            Assert.Equal(EFTException.EFTErrorCode.AdyenMissingEFTTransactionID, Assert.IsType<EFTException>(ErrorFor(missingId, TransactionType.VOID)).ErrorCode);
        }
    }
}
