/*
 * Builds Nexo SaleToPOIRequest messages for a terminal: sale, pre-authorisation, final
 * authorisation, refund, reversal, transaction status and abort. A separate recurring-details
 * request is built for a merchant account. Every terminal message starts from DefaultRequest,
 * which creates a fresh eight-digit service ID, puts it in the header and keeps it in
 * LastServiceId; each builder then sets the category and payload. The abort builder reads
 * LastServiceId before calling DefaultRequest, so an abort refers to the message this instance
 * built just before it. Any exception while building is logged and rethrown.
 */
using Adyen.EcommLibrary.Model.Nexo;
using Adyen.EcommLibrary.Model.Nexo.Message;
using Adyen.EcommLibrary.Model.Reccuring;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using System;
using System.Security.Cryptography;

namespace MelveDex.Engine.Plugin.AdyenCom.COM
{
	internal class RequestConstructor
	{
		/// <summary>
		/// Overwritten by each DefaultRequest call. It is read only by ConstructCancelRequest, so
		/// an abort points at whatever terminal message this same instance built last.
		/// </summary>
		public string LastServiceId { get; set; }

		/// <summary>
		/// Builds a plain sale. TransactionId fills both the sale reference and the sale
		/// transaction ID, the timestamp is local time at build, and a transaction-scoped token is
		/// requested. Amount and currency code come straight from AmountBreakdown.
		/// </summary>
		public SaleToPOIRequest ConstructPaymentRequest(PurchaseRequest requestData, string terminalId, string saleId)
		{
			try
			{
				SaleToPOIRequest saleToPOIRequest = DefaultRequest(terminalId, saleId);
				saleToPOIRequest.MessageHeader.MessageCategory = "Payment";
				saleToPOIRequest.MessagePayload = new PaymentRequest
				{
					SaleData = new SaleData
					{
						SaleReferenceID = requestData.TransactionId,
						SaleTransactionID = new TransactionIdentification
						{
							TransactionID = requestData.TransactionId,
							TimeStamp = DateTime.Now
						},
						TokenRequestedType = "Transaction"
					},
					PaymentTransaction = new PaymentTransaction
					{
						AmountsReq = new AmountsReq
						{
							Currency = requestData.AmountBreakdown.CurrencyCode.ToString(),
							RequestedAmount = requestData.AmountBreakdown.TotalAmount
						}
					}
				};
				// Cashback is added only when it is positive; zero leaves CashBackAmount unset.
				// The cast is needed because MessagePayload is not typed as PaymentRequest.
				if (requestData.AmountBreakdown.CashbackAmount > 0)
				{
					((PaymentRequest)saleToPOIRequest.MessagePayload).PaymentTransaction.AmountsReq.CashBackAmount = requestData.AmountBreakdown.CashbackAmount;
				}
				// SaleToAcquirerData is empty in a plain sale, so the gratuity option is assigned
				// here rather than appended.
				if (requestData.AskGratuity)
				{
					((PaymentRequest)saleToPOIRequest.MessagePayload).SaleData.SaleToAcquirerData = "tenderOption=AskGratuity";
				}
				return saleToPOIRequest;
			}
			catch (Exception ex)
			{
				Logger.Log(LoggingLevel.Error, ex.Message);
				throw;
			}
		}

		/// <summary>
		/// To create PRE AUTH for ECOM transaction [With OR Without - Shopper Reference]
		/// </summary>
		/// <param name="requestData">Amount</param>
		/// <param name="terminalId">Device Id</param>
		/// <param name="saleId">Sale Id</param>
		/// <param name="shopperReference">Shopper Reference</param>
		public SaleToPOIRequest ConstructPreAuthRequest(PurchaseRequest requestData, string terminalId, string saleId, string shopperReference = "")
		{
			try
			{
				SaleToPOIRequest saleToPOIRequest = DefaultRequest(terminalId, saleId);
				saleToPOIRequest.MessageHeader.MessageCategory = "Payment";
				// SaleToAcquirerData is built as key=value pairs joined by '&'. With TransactionId
				// "T1" and an empty shopperReference it is
				// "shopperReference=T1&recurringContract=RECURRING&authorisationType=PreAuth" with
				// token type Transaction. A non-empty shopperReference is sent as shopperEmail and
				// switches the token type to Customer. A null shopperReference throws on Length;
				// that exception is logged and rethrown.
				saleToPOIRequest.MessagePayload = new PaymentRequest
				{
					SaleData = new SaleData
					{
						SaleReferenceID = requestData.TransactionId,
						SaleToAcquirerData = $"shopperReference={requestData.TransactionId}&recurringContract=RECURRING&authorisationType=PreAuth" + ((shopperReference.Length > 0) ? $"&shopperEmail={shopperReference}" : string.Empty),
						SaleTransactionID = new TransactionIdentification
						{
							TransactionID = requestData.TransactionId,
							TimeStamp = DateTime.Now
						},
						TokenRequestedType = ((shopperReference.Length > 0) ? "Customer" : "Transaction")
					},
					PaymentTransaction = new PaymentTransaction
					{
						AmountsReq = new AmountsReq
						{
							Currency = requestData.AmountBreakdown.CurrencyCode.ToString(),
							RequestedAmount = requestData.AmountBreakdown.TotalAmount
						}
					}
				};
				if (requestData.AmountBreakdown.CashbackAmount > 0)
				{
					((PaymentRequest)saleToPOIRequest.MessagePayload).PaymentTransaction.AmountsReq.CashBackAmount = requestData.AmountBreakdown.CashbackAmount;
				}
				// Appended with a leading '&' because the acquirer data already holds the pre-auth
				// pairs.
				if (requestData.AskGratuity)
				{
					((PaymentRequest)saleToPOIRequest.MessagePayload).SaleData.SaleToAcquirerData += "&tenderOption=AskGratuity";
				}
				return saleToPOIRequest;
			}
			catch (Exception ex)
			{
				Logger.Log(LoggingLevel.Error, ex.Message);
				throw;
			}
		}

		/// <summary>
		/// To create FinalAuth for ECOM transaction [With OR Without - Shopper Reference]
		/// </summary>
		/// <param name="requestData">Amount</param>
		/// <param name="terminalId">Device Id</param>
		/// <param name="saleId">Sale Id</param>
		/// <param name="shopperReference">Shopper Reference</param>
		public SaleToPOIRequest ConstructFinalizePreAuthRequest(PurchaseRequest requestData, string terminalId, string saleId, string shopperReference = "")
		{
			try
			{
				SaleToPOIRequest saleToPOIRequest = DefaultRequest(terminalId, saleId);
				saleToPOIRequest.MessageHeader.MessageCategory = "Payment";
				// Same shape as the pre-auth request, but originalReference carries
				// EFTTransactionId to tie this FinalAuth to the earlier authorisation. Cashback
				// and gratuity are not added here.
				saleToPOIRequest.MessagePayload = new PaymentRequest
				{
					SaleData = new SaleData
					{
						SaleReferenceID = requestData.TransactionId,
						SaleToAcquirerData = $"shopperReference={requestData.TransactionId}&originalReference={requestData.EFTTransactionId}&recurringContract=RECURRING&authorisationType=FinalAuth" + ((shopperReference.Length > 0) ? $"&shopperEmail={shopperReference}" : string.Empty),
						SaleTransactionID = new TransactionIdentification
						{
							TransactionID = requestData.TransactionId,
							TimeStamp = DateTime.Now
						},
						TokenRequestedType = ((shopperReference.Length > 0) ? "Customer" : "Transaction")
					},
					PaymentTransaction = new PaymentTransaction
					{
						AmountsReq = new AmountsReq
						{
							Currency = requestData.AmountBreakdown.CurrencyCode.ToString(),
							RequestedAmount = requestData.AmountBreakdown.TotalAmount
						}
					}
				};
				return saleToPOIRequest;
			}
			catch (Exception ex)
			{
				Logger.Log(LoggingLevel.Error, ex.Message);
				throw;
			}
		}

		/// <summary>
		/// To apply DelayedCharge
		/// </summary>
		/// <param name="merchantId">Merchant account</param>
		/// <param name="originalReference">Shopper Reference</param>
		public RecurringDetailsRequest ConstructDelayedRequest(string merchantId, string originalReference)
		{
			// This is not a terminal message, so DefaultRequest is not called and LastServiceId
			// stays unchanged. The constructor gets nulls, and the object initializer then sets
			// the merchant account and shopper reference.
			return new RecurringDetailsRequest(null, null, null)
			{
				MerchantAccount = merchantId,
				ShopperReference = originalReference
			};
		}

		public SaleToPOIRequest ConstructRefundRequest(RefundRequest requestData, string terminalId, string saleId)
		{
			try
			{
				SaleToPOIRequest saleToPOIRequest = DefaultRequest(terminalId, saleId);
				saleToPOIRequest.MessageHeader.MessageCategory = "Payment";
				// A refund is sent as a Payment-category request whose PaymentData type is
				// "Refund". No token is requested, and the amount is taken from the refund's
				// breakdown.
				saleToPOIRequest.MessagePayload = new PaymentRequest
				{
					SaleData = new SaleData
					{
						SaleReferenceID = requestData.TransactionId,
						SaleTransactionID = new TransactionIdentification
						{
							TransactionID = requestData.TransactionId,
							TimeStamp = DateTime.Now
						},
						TokenRequestedType = null
					},
					PaymentTransaction = new PaymentTransaction
					{
						AmountsReq = new AmountsReq
						{
							Currency = requestData.AmountBreakdown.CurrencyCode.ToString(),
							RequestedAmount = requestData.AmountBreakdown.TotalAmount
						}
					},
					PaymentData = new PaymentData
					{
						PaymentType = "Refund"
					}
				};
				return saleToPOIRequest;
			}
			catch (Exception ex)
			{
				Logger.Log(LoggingLevel.Error, ex.Message);
				throw;
			}
		}

		public SaleToPOIRequest ConstructVoidRequest(VoidRequest requestData, string terminalId, string saleId)
		{
			try
			{
				SaleToPOIRequest saleToPOIRequest = DefaultRequest(terminalId, saleId);
				saleToPOIRequest.MessageHeader.MessageCategory = "Reversal";
				// A void is a reversal of the terminal-side transaction, identified by
				// EFTTransactionId rather than the sale's TransactionId. The timestamp is the time
				// of building, not the time of the original transaction.
				saleToPOIRequest.MessagePayload = new ReversalRequest
				{
					OriginalPOITransaction = new OriginalPOITransaction
					{
						POITransactionID = new TransactionIdentification
						{
							TransactionID = requestData.EFTTransactionId,
							TimeStamp = DateTime.Now
						}
					},
					ReversalReason = "MerchantCancel"
				};
				return saleToPOIRequest;
			}
			catch (Exception ex)
			{
				Logger.Log(LoggingLevel.Error, ex.Message);
				throw;
			}
		}

		public SaleToPOIRequest ConstructGetTransactionRequest(string terminalId, string saleId)
		{
			try
			{
				SaleToPOIRequest saleToPOIRequest = DefaultRequest(terminalId, saleId);
				saleToPOIRequest.MessageHeader.MessageCategory = "TransactionStatus";
				// The status request identifies the transaction only by SaleID, with no ServiceID.
				// It asks for both cashier and customer receipts to be reprinted.
				saleToPOIRequest.MessagePayload = new TransactionStatusRequest
				{
					MessageReference = new MessageReference
					{
						SaleID = saleId
					},
					DocumentQualifier = new string[2]
					{
						"CashierReceipt",
						"CustomerReceipt"
					},
					ReceiptReprintFlag = true
				};
				return saleToPOIRequest;
			}
			catch (Exception ex)
			{
				Logger.Log(LoggingLevel.Error, ex.Message);
				throw;
			}
		}

		public SaleToPOIRequest ConstructCancelRequest(string terminalId, string saleId)
		{
			try
			{
				// This must be read before DefaultRequest, which replaces LastServiceId with a new
				// value. Without it the abort would reference its own service ID. If nothing was
				// built before, the reference carries null.
				string lastServiceId = LastServiceId;
				SaleToPOIRequest saleToPOIRequest = DefaultRequest(terminalId, saleId);
				saleToPOIRequest.MessageHeader.MessageCategory = "Abort";
				// The abort targets a Payment-category message. Aborting after a reversal or
				// status request would still name that message's service ID with category Payment.
				saleToPOIRequest.MessagePayload = new AbortRequest
				{
					AbortReason = "MerchantAbort",
					MessageReference = new MessageReference
					{
						SaleID = saleId,
						ServiceID = lastServiceId,
						MessageCategory = "Payment"
					}
				};
				return saleToPOIRequest;
			}
			catch (Exception ex)
			{
				Logger.Log(LoggingLevel.Error, ex.Message);
				throw;
			}
		}

		private SaleToPOIRequest DefaultRequest(string terminalId, string saleId)
		{
			// This side effect is what lets ConstructCancelRequest find the previous message's
			// service ID.
			LastServiceId = GetRandom8Digits();
			return new SaleToPOIRequest
			{
				MessageHeader = new MessageHeader
				{
					ProtocolVersion = "3.0",
					MessageClass = "Service",
					MessageType = "Request",
					ServiceID = LastServiceId,
					SaleID = saleId,
					POIID = terminalId
				}
			};
		}

		public static string GetRandom8Digits()
		{
			// Four bytes from the cryptographic generator form a uint. The remainder modulo
			// 100000000 falls between 0 and 99999999, and D8 pads it to eight digits; for example,
			// a remainder of 123 gives "00000123".
			byte[] bytes = new byte[4];
			RandomNumberGenerator.Create().GetBytes(bytes);
			return string.Format("{0:D8}", BitConverter.ToUInt32(bytes, 0) % 100000000u);
		}
	}
}
