// Stand-in for the Adyen terminal and the cloud endpoint that relays to it (a device and a server).
// It listens at ENDPOINT on loopback as the terminal DEVICE_ID and answers each Nexo message from
// what it is sent. Run: dotnet run --project stubs/Terminal -- SETTINGSFILE [CARDWAITMS]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Adyen.EcommLibrary.Model.Nexo;
using Adyen.EcommLibrary.Model.Nexo.Message;
using Adyen.EcommLibrary.Service;

namespace Terminal
{
    /// <summary>
    /// Answers Nexo JSON posted over HTTP at one loopback endpoint as a single terminal, handling
    /// each request on its own pool task, logging a summary line and sending the reply back with
    /// its header marked as a response. A payment waits cardWait ms or until an abort naming its
    /// ServiceID, and only one may wait at a time, so another is answered Busy. The abort source,
    /// the waiting ServiceID, the approved transaction IDs and the last reply share one lock.
    /// Reversals succeed only for IDs approved here, and a status request returns the last payment
    /// or reversal reply.
    /// </summary>
    public class TerminalServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string poiId;
        private readonly int cardWait;
        private readonly object sync = new object();
        private readonly HashSet<string> approved = new HashSet<string>();
        private string waitingServiceId;
        private TaskCompletionSource<bool> abort;
        private MessagePayload lastReply;

        /// <summary>
        /// Starts listening at endpoint as the terminal poiId; a payment waits cardWait ms for the card.
        /// </summary>
        public TerminalServer(string endpoint, string poiId, int cardWait = 500)
        {
            this.poiId = poiId;
            this.cardWait = cardWait;
            listener.Prefixes.Add(endpoint);
            listener.Start();
            _ = ListenAsync();
        }

        /// <summary>
        /// Reads the settings file (lines SettingName=value) and serves until the process ends.
        /// </summary>
        public static void Main(string[] args)
        {
            var settings = File.ReadAllLines(args[0]).Where(line => line.Contains('='))
                .ToDictionary(line => line.Substring(0, line.IndexOf('=')).Trim(), line => line.Substring(line.IndexOf('=') + 1).Trim());
            using var terminal = new TerminalServer(settings["ENDPOINT"], settings["DEVICE_ID"], args.Length > 1 ? int.Parse(args[1]) : 500);
            Console.WriteLine("Terminal " + settings["DEVICE_ID"] + " listening at " + settings["ENDPOINT"]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task ListenAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // closed
                }
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                body = await reader.ReadToEndAsync();
            }
            var request = NexoJson.Deserialize<SaleToPOIRequest>(body);
            var header = request.MessageHeader;
            var reply = await AnswerAsync(header, request.MessagePayload);

            Response response = reply switch
            {
                PaymentResponse payment => payment.Response,
                ReversalResponse reversal => reversal.Response,
                TransactionStatusResponse status => status.Response,
                DiagnosisResponse diagnosis => diagnosis.Response,
                _ => null
            };
            string result = reply is EventNotification ? "EventNotification" : response == null ? "empty" : (response.Result + " " + response.ErrorCondition).Trim();
            Console.WriteLine($"{header.MessageCategory} ServiceID={header.ServiceID} SaleID={header.SaleID} POIID={header.POIID}: {result}");

            header.MessageType = "Response";
            string text = reply == null ? string.Empty : NexoJson.Serialize(new SaleToPOIResponse { MessageHeader = header, MessagePayload = reply });
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = "application/json";
            context.Response.KeepAlive = false; // no connection outlives a closed stand-in
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }

        private async Task<MessagePayload> AnswerAsync(MessageHeader header, MessagePayload payload)
        {
            if (header.POIID != poiId)
            {
                return new EventNotification
                {
                    EventToNotify = "Reject",
                    EventDetails = "message=Failed+to+send+message+to+POI.+There+may+be+a+network+issue+or+it+may+not+have+the+websocket+connected"
                };
            }
            switch (payload)
            {
                case DiagnosisRequest:
                    return new DiagnosisResponse
                    {
                        Response = new Response { Result = "Success" },
                        HostStatus = new[] { new HostStatus { IsReachableFlag = true } },
                        POIStatus = new POIStatus { GlobalStatus = "OK", CommunicationOKFlag = true }
                    };
                case PaymentRequest payment:
                    return await PayAsync(header.ServiceID, payment);
                case ReversalRequest reversal:
                    return Reverse(reversal.OriginalPOITransaction?.POITransactionID?.TransactionID);
                case TransactionStatusRequest:
                    lock (sync)
                    {
                        if (lastReply == null)
                        {
                            return new TransactionStatusResponse { Response = new Response { Result = "Failure", ErrorCondition = "NotFound" } };
                        }
                        return new TransactionStatusResponse
                        {
                            Response = new Response { Result = "Success" },
                            RepeatedMessageResponse = new RepeatedMessageResponse
                            {
                                RepeatedResponseMessageBody = new RepeatedResponseMessageBody
                                {
                                    PaymentResponse = lastReply as PaymentResponse,
                                    ReversalResponse = lastReply as ReversalResponse
                                }
                            }
                        };
                    }
                case AbortRequest abortRequest:
                    lock (sync)
                    {
                        if (abortRequest.MessageReference?.ServiceID == waitingServiceId) abort?.TrySetResult(true);
                    }
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Waits for the card, then approves; an abort in the wait ends it, and a payment while one
        /// waits is answered Busy.
        /// </summary>
        private async Task<PaymentResponse> PayAsync(string serviceId, PaymentRequest request)
        {
            var aborting = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (sync)
            {
                if (abort != null) return new PaymentResponse { Response = new Response { Result = "Failure", ErrorCondition = "Busy" } };
                abort = aborting;
                waitingServiceId = serviceId;
            }
            // Any payment whose wait ends without an abort is approved, and no card is read,
            // unlike a real terminal, where the outcome depends on the card presented.
            bool aborted = await Task.WhenAny(aborting.Task, Task.Delay(cardWait)) == aborting.Task;

            var amounts = request.PaymentTransaction.AmountsReq;
            string poiTransactionId = Guid.NewGuid().ToString("N").Substring(0, 16);
            string tokenType = request.SaleData.TokenRequestedType;
            // The masked PAN, brand and authentication method are fixed here, whereas a real
            // terminal reports those of the card used.
            var reply = new PaymentResponse
            {
                Response = aborted ? new Response { Result = "Failure", ErrorCondition = "Aborted" } : new Response { Result = "Success" },
                SaleData = new SaleData { SaleTransactionID = request.SaleData.SaleTransactionID },
                POIData = new POIData { POITransactionID = new TransactionIdentification { TransactionID = poiTransactionId, TimeStamp = DateTime.Now } },
                PaymentResult = new PaymentResult
                {
                    PaymentType = request.PaymentData?.PaymentType ?? "Normal",
                    AmountsResp = new AmountsResp { AuthorizedAmount = amounts.RequestedAmount, Currency = amounts.Currency, CashBackAmount = amounts.CashBackAmount },
                    AuthenticationMethod = new[] { "OfflinePIN" },
                    PaymentInstrumentData = new PaymentInstrumentData
                    {
                        CardData = new CardData
                        {
                            MaskedPAN = "541333 **** 9999",
                            PaymentBrand = "mc",
                            PaymentToken = tokenType == null ? null : new PaymentToken { TokenValue = tokenType + "-" + poiTransactionId }
                        }
                    }
                },
                PaymentReceipt = aborted ? null : new[] { Receipt("MERCHANT COPY", "merchantTitle", amounts), Receipt("CARDHOLDER COPY", "cardholderHeader", amounts) }
            };
            lock (sync)
            {
                abort = null;
                waitingServiceId = null;
                lastReply = reply;
                if (!aborted) approved.Add(poiTransactionId);
            }
            return reply;
        }

        private ReversalResponse Reverse(string poiTransactionId)
        {
            lock (sync)
            {
                var reply = new ReversalResponse
                {
                    Response = approved.Contains(poiTransactionId) ? new Response { Result = "Success" } : new Response { Result = "Failure", ErrorCondition = "NotFound" },
                    POIData = new POIData { POITransactionID = new TransactionIdentification { TransactionID = poiTransactionId, TimeStamp = DateTime.Now } }
                };
                lastReply = reply;
                return reply;
            }
        }

        /// <summary>
        /// A receipt of url-encoded attribute lines: the title, the amount, approved.
        /// </summary>
        private static PaymentReceipt Receipt(string title, string titleKey, AmountsReq amounts)
        {
            string amount = amounts.Currency + " " + amounts.RequestedAmount.ToString("0.00", CultureInfo.InvariantCulture);
            return new PaymentReceipt
            {
                OutputContent = new OutputContent
                {
                    OutputText = new[]
                    {
                        new OutputText { Text = "name=" + HttpUtility.UrlEncode(title) + "&key=" + titleKey, CharacterStyle = "Bold" },
                        new OutputText { Text = "name=Total&value=" + HttpUtility.UrlEncode(amount) + "&key=totalAmount" },
                        new OutputText { Text = "name=APPROVED&key=approved", CharacterStyle = "Bold" }
                    }
                }
            };
        }
    }
}
