// Stand-in for the Adyen SDK (Adyen.EcommLibrary.Model.Nexo), which no registry here serves: the Nexo
// message parts, written from how the plug-in uses them, with only the properties it reads or sets.
using System;
using Adyen.EcommLibrary.Model.Nexo.Message;

namespace Adyen.EcommLibrary.Model.Nexo.Message
{
    public class SaleToPOIMessage
    {
        public MessageHeader MessageHeader { get; set; }
        public MessagePayload MessagePayload { get; set; }
    }

    public class SaleToPOIRequest : SaleToPOIMessage
    {
    }
}

namespace Adyen.EcommLibrary.Model.Nexo
{
    public class SaleToPOIResponse : SaleToPOIMessage
    {
    }

    public class MessageHeader
    {
        public string ProtocolVersion { get; set; }
        public string MessageClass { get; set; }
        public string MessageCategory { get; set; }
        public string MessageType { get; set; }
        public string ServiceID { get; set; }
        public string SaleID { get; set; }
        public string POIID { get; set; }
    }

    /// <summary>
    /// The body of a message; it stands in the JSON under its class name.
    /// </summary>
    public abstract class MessagePayload
    {
    }

    public class Response
    {
        public string Result { get; set; }
        public string ErrorCondition { get; set; }
        public string AdditionalResponse { get; set; }
    }

    public class TransactionIdentification
    {
        public string TransactionID { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    public class MessageReference
    {
        public string MessageCategory { get; set; }
        public string ServiceID { get; set; }
        public string SaleID { get; set; }
    }

    public class SaleData
    {
        public TransactionIdentification SaleTransactionID { get; set; }
        public string SaleReferenceID { get; set; }
        public string SaleToAcquirerData { get; set; }
        public string TokenRequestedType { get; set; }
    }

    public class POIData
    {
        public TransactionIdentification POITransactionID { get; set; }
    }

    public class AmountsReq
    {
        public string Currency { get; set; }
        public decimal RequestedAmount { get; set; }
        public decimal? CashBackAmount { get; set; }
    }

    public class AmountsResp
    {
        public string Currency { get; set; }
        public decimal AuthorizedAmount { get; set; }
        public decimal? TipAmount { get; set; }
        public decimal? CashBackAmount { get; set; }
    }

    public class PaymentTransaction
    {
        public AmountsReq AmountsReq { get; set; }
    }

    public class PaymentData
    {
        public string PaymentType { get; set; }
    }

    public class PaymentToken
    {
        public string TokenValue { get; set; }
    }

    public class CardData
    {
        public string MaskedPAN { get; set; }
        public string PaymentBrand { get; set; }
        public PaymentToken PaymentToken { get; set; }
    }

    public class PaymentInstrumentData
    {
        public CardData CardData { get; set; }
    }

    public class PaymentResult
    {
        public string PaymentType { get; set; }
        public PaymentInstrumentData PaymentInstrumentData { get; set; }
        public string[] AuthenticationMethod { get; set; }
        public AmountsResp AmountsResp { get; set; }
    }

    public class OutputText
    {
        public string Text { get; set; }
        public string CharacterStyle { get; set; }
    }

    public class OutputContent
    {
        public OutputText[] OutputText { get; set; }
    }

    public class PaymentReceipt
    {
        public OutputContent OutputContent { get; set; }
    }

    public class OriginalPOITransaction
    {
        public TransactionIdentification POITransactionID { get; set; }
    }

    public class HostStatus
    {
        public bool IsReachableFlag { get; set; }
    }

    public class POIStatus
    {
        public string GlobalStatus { get; set; }
        public bool CommunicationOKFlag { get; set; }
    }

    public class PaymentRequest : MessagePayload
    {
        public SaleData SaleData { get; set; }
        public PaymentTransaction PaymentTransaction { get; set; }
        public PaymentData PaymentData { get; set; }
    }

    public class PaymentResponse : MessagePayload
    {
        public Response Response { get; set; }
        public SaleData SaleData { get; set; }
        public POIData POIData { get; set; }
        public PaymentResult PaymentResult { get; set; }
        public PaymentReceipt[] PaymentReceipt { get; set; }
    }

    public class ReversalRequest : MessagePayload
    {
        public OriginalPOITransaction OriginalPOITransaction { get; set; }
        public string ReversalReason { get; set; }
    }

    public class ReversalResponse : MessagePayload
    {
        public Response Response { get; set; }
        public POIData POIData { get; set; }
    }

    public class TransactionStatusRequest : MessagePayload
    {
        public MessageReference MessageReference { get; set; }
        public string[] DocumentQualifier { get; set; }
        public bool ReceiptReprintFlag { get; set; }
    }

    public class RepeatedResponseMessageBody
    {
        public PaymentResponse PaymentResponse { get; set; }
        public ReversalResponse ReversalResponse { get; set; }
        public MessagePayload MessagePayload { get; set; }
    }

    public class RepeatedMessageResponse
    {
        public RepeatedResponseMessageBody RepeatedResponseMessageBody { get; set; }
    }

    public class TransactionStatusResponse : MessagePayload
    {
        public Response Response { get; set; }
        public RepeatedMessageResponse RepeatedMessageResponse { get; set; }
    }

    public class AbortRequest : MessagePayload
    {
        public string AbortReason { get; set; }
        public MessageReference MessageReference { get; set; }
    }

    public class DiagnosisRequest : MessagePayload
    {
        public bool HostDiagnosisFlag { get; set; }
    }

    public class DiagnosisResponse : MessagePayload
    {
        public Response Response { get; set; }
        public HostStatus[] HostStatus { get; set; }
        public POIStatus POIStatus { get; set; }
    }

    public class EventNotification : MessagePayload
    {
        public string EventToNotify { get; set; }
        public string EventDetails { get; set; }
    }
}

namespace Adyen.EcommLibrary.Model.Reccuring
{
    /// <summary>
    /// A stored-card detail lookup by merchant account and shopper reference.
    /// </summary>
    public class RecurringDetailsRequest
    {
        public string MerchantAccount { get; set; }
        public string ShopperReference { get; set; }
        public string RecurringContract { get; set; }

        public RecurringDetailsRequest(string merchantAccount, string shopperReference, string recurringContract)
        {
            MerchantAccount = merchantAccount;
            ShopperReference = shopperReference;
            RecurringContract = recurringContract;
        }
    }
}
