// Stand-in for the Adyen SDK (Adyen.EcommLibrary.Service), which no registry here serves: written from
// how the plug-in uses it. Posts Nexo messages as JSON by HTTP to the endpoint of the client's Config.
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Adyen.EcommLibrary.Model.Nexo;
using Adyen.EcommLibrary.Model.Nexo.Message;

namespace Adyen.EcommLibrary.Service
{
    public class PosPaymentCloudApi
    {
        private readonly Client client;

        public PosPaymentCloudApi(Client client)
        {
            this.client = client;
        }

        /// <summary>
        /// Sends the request and returns the reply parsed, null for an empty reply.
        /// </summary>
        public async Task<SaleToPOIResponse> SendAsync(SaleToPOIRequest request)
        {
            return NexoJson.Deserialize<SaleToPOIResponse>(await SendRawAsync(request));
        }

        /// <summary>
        /// Sends the request and returns the reply as it came.
        /// </summary>
        public async Task<string> SendRawAsync(SaleToPOIRequest request)
        {
            string json = NexoJson.Serialize(request);
            client.Log("Sent: " + json);
            using var cancellation = client.Config.Timeout > 0 ? new CancellationTokenSource(client.Config.Timeout) : new CancellationTokenSource();
            using var reply = await Client.Http.PostAsync(client.Config.Endpoint, new StringContent(json, Encoding.UTF8, "application/json"), cancellation.Token);
            reply.EnsureSuccessStatusCode();
            string text = await reply.Content.ReadAsStringAsync(cancellation.Token);
            client.Log("Received: " + text);
            return text;
        }
    }

    /// <summary>
    /// The Nexo JSON shape: {"SaleToPOIRequest":{"MessageHeader":{...},"PaymentRequest":{...}}}, the
    /// payload under its class name.
    /// </summary>
    public static class NexoJson
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        public static string Serialize(SaleToPOIMessage message)
        {
            var body = new JsonObject { ["MessageHeader"] = JsonSerializer.SerializeToNode(message.MessageHeader, options) };
            if (message.MessagePayload != null)
            {
                body[message.MessagePayload.GetType().Name] = JsonSerializer.SerializeToNode(message.MessagePayload, message.MessagePayload.GetType(), options);
            }
            return new JsonObject { [message.GetType().Name] = body }.ToJsonString();
        }

        /// <summary>
        /// Reads a message back, its payload by the class name it stands under; null for empty text.
        /// </summary>
        public static T Deserialize<T>(string json) where T : SaleToPOIMessage, new()
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            var message = new T();
            foreach (var property in JsonNode.Parse(json).AsObject().First().Value.AsObject())
            {
                if (property.Key == "MessageHeader")
                {
                    message.MessageHeader = property.Value.Deserialize<MessageHeader>(options);
                }
                else
                {
                    var payloadType = typeof(MessagePayload).Assembly.GetType(typeof(MessagePayload).Namespace + "." + property.Key, true);
                    message.MessagePayload = (MessagePayload)property.Value.Deserialize(payloadType, options);
                }
            }
            return message;
        }
    }
}
