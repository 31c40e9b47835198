/*
 * Checks the Nexo requests that RequestConstructor builds from engine requests, with no network
 * involved. The tests cover the header fields, amounts, when cashback and SaleToAcquirerData
 * appear, and how one constructor instance carries the ServiceID of its last message into an
 * abort.
 */
using Adyen.EcommLibrary.Model.Nexo;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Plugin.AdyenCom.COM;
using Xunit;

namespace MelveDex.Engine.Plugin.AdyenCom.Tests
{
    public class RequestConstructorTests
    {
        /// <summary>
        /// Every request is 12.50 EUR for T1, and only the cashback and the tip prompt vary.
        /// </summary>
        private static PurchaseRequest Purchase(decimal cashback, bool askGratuity)
        {
            return new PurchaseRequest
            {
                TransactionId = "T1",
                AskGratuity = askGratuity,
                AmountBreakdown = new AmountBreakdown { TotalAmount = 12.50m, CurrencyCode = CurrencyCode.EUR, CashbackAmount = cashback }
            };
        }

        [Fact]
        public void PaymentRequestCarriesAmountCurrencyAndCashbackOnlyWhenPositive()
        {
            // A cashback of 0 must leave CashBackAmount null, and no tip prompt must leave
            // SaleToAcquirerData null.
            var request = new RequestConstructor().ConstructPaymentRequest(Purchase(0, false), "P400", "POS1");

            Assert.Equal("Payment", request.MessageHeader.MessageCategory);
            Assert.Equal("P400", request.MessageHeader.POIID);
            Assert.Equal("POS1", request.MessageHeader.SaleID);
            var payment = (PaymentRequest)request.MessagePayload;
            Assert.Equal(12.50m, payment.PaymentTransaction.AmountsReq.RequestedAmount);
            Assert.Equal("EUR", payment.PaymentTransaction.AmountsReq.Currency);
            Assert.Null(payment.PaymentTransaction.AmountsReq.CashBackAmount);
            Assert.Equal("T1", payment.SaleData.SaleTransactionID.TransactionID);
            Assert.Null(payment.SaleData.SaleToAcquirerData);

            payment = (PaymentRequest)new RequestConstructor().ConstructPaymentRequest(Purchase(2.00m, true), "P400", "POS1").MessagePayload;
            Assert.Equal(2.00m, payment.PaymentTransaction.AmountsReq.CashBackAmount);
            Assert.Equal("tenderOption=AskGratuity", payment.SaleData.SaleToAcquirerData);
        }

        [Fact]
        public void PreAuthWithTipPromptKeepsItsAcquirerData()
        {
            var payment = (PaymentRequest)new RequestConstructor().ConstructPreAuthRequest(Purchase(0, true), "P400", "POS1").MessagePayload;

            // The pre-auth's acquirer data names T1 as shopper reference, and the tip option is
            // appended after the pre-auth fields in this order.
            Assert.Equal("shopperReference=T1&recurringContract=RECURRING&authorisationType=PreAuth&tenderOption=AskGratuity", payment.SaleData.SaleToAcquirerData);
        }

        [Fact]
        public void AbortNamesTheServiceIdOfTheMessageBeforeIt()
        {
            var constructor = new RequestConstructor();
            var payment = constructor.ConstructPaymentRequest(Purchase(0, false), "P400", "POS1");
            // The abort's reference must name the payment built just before it on the same
            // instance. The abort gets its own new ServiceID, which then becomes LastServiceId.
            var abort = constructor.ConstructCancelRequest("P400", "POS1");

            var reference = ((AbortRequest)abort.MessagePayload).MessageReference;
            Assert.Equal(payment.MessageHeader.ServiceID, reference.ServiceID);
            Assert.Equal("Payment", reference.MessageCategory);
            Assert.NotEqual(payment.MessageHeader.ServiceID, abort.MessageHeader.ServiceID);
            Assert.Equal(abort.MessageHeader.ServiceID, constructor.LastServiceId);
        }
    }
}
