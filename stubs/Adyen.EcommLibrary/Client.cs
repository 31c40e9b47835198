// Stand-in for the Adyen SDK (Adyen.EcommLibrary), which no registry here serves: written from how the
// plug-in uses it. The client holds the connection settings and reports each message it sends and receives.
using System;
using System.Net.Http;
using System.Threading;

namespace Adyen.EcommLibrary
{
    public class Config
    {
        /// <summary>
        /// The terminal API endpoint that messages are posted to.
        /// </summary>
        public string Endpoint { get; set; }
        public string MerchantAccount { get; set; }
        /// <summary>
        /// How many milliseconds to wait for a reply; 0 waits without limit.
        /// </summary>
        public int Timeout { get; set; }
    }

    public class Client
    {
        internal static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public Config Config { get; }

        /// <summary>
        /// Raised with each message the client sends and receives.
        /// </summary>
        public event Action<string> LogReceived;

        public Client(Config config)
        {
            Config = config;
        }

        internal void Log(string message)
        {
            LogReceived?.Invoke(message);
        }
    }
}
