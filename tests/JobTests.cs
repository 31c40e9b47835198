/*
 * Drives the plug-in end to end against a TerminalServer on a free loopback port that answers as
 * P400-1. xUnit builds a new instance for each test, so every test gets its own terminal,
 * settings, management and EFT, and Dispose closes every terminal the test started. The settings
 * dictionary stays shared with the plug-in, and several tests change it mid-test, expecting the
 * next operation to follow the new values. Status events are gathered in order so tests can assert
 * the exact sequence, and most tests call InitAsync before anything else.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using Terminal;
using Xunit;

namespace MelveDex.Engine.Plugin.AdyenCom.Tests
{
    /// <summary>
    /// Each job through AdyenEAManagement, S1F2DAL and the SDK replacement to the terminal stand-in.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Holds every terminal started, including ones a test adds later, so that Dispose can
        /// close them all.
        /// </summary>
        private readonly List<TerminalServer> terminals = new List<TerminalServer>();
        /// <summary>
        /// Passed by reference into SettingsService, so a test that changes an entry afterwards
        /// changes what the plug-in reads.
        /// </summary>
        private readonly Dictionary<SettingType, string> settings;
        private readonly IEAManagement management;
        private readonly IEFT eft;
        /// <summary>
        /// Receives each ConnectionStatusChanged value in the order it is raised, e.g. Paired and
        /// then NotPaired after an unpair.
        /// </summary>
        private readonly List<ConnectionStatus> statuses = new List<ConnectionStatus>();

        static JobTests()
        {
            // The terminal stand-in shares this process's thread pool, which starts with a thread a
            // core: on two cores its first replies could queue past the plug-in's 1000 ms timeout.
            ThreadPool.SetMinThreads(16, 16);
        }

        /// <summary>
        /// DEVICE_ID and EPAddressPin both name P400-1, the one POIID the terminal answers. Tests
        /// that set either to P400-2 expect a lookup failure or NotPaired.
        /// </summary>
        public JobTests()
        {
            settings = new Dictionary<SettingType, string>
            {
                [SettingType.ENDPOINT] = StartTerminal(),
                [SettingType.MERCHANT_ACCOUNT] = "Merchant",
                [SettingType.DEVICE_ID] = "P400-1",
                [SettingType.EPAddressPin] = "P400-1",
                [SettingType.SALE_ID] = "POS1",
                [SettingType.RECEIPT_WIDTH] = "24"
            };
            management = new AdyenEAManagement(new SettingsService(settings));
            management.ConnectionStatusChanged += status => statuses.Add(status);
            eft = management.GetEFT();
        }

        public void Dispose()
        {
            terminals.ForEach(terminal => terminal.Dispose());
        }

        /// <summary>
        /// Binding a TcpListener to port 0 lets the system pick a free port, which is read and
        /// released for the HttpListener. The terminal's 300 ms card wait keeps purchases quick
        /// while leaving a window to cancel in.
        /// </summary>
        private string StartTerminal()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string endpoint = $"http://127.0.0.1:{port}/";
            terminals.Add(new TerminalServer(endpoint, "P400-1", 300));
            return endpoint;
        }

        /// <summary>
        /// Every purchase defaults to 12.50 EUR, the amount the receipt and response assertions
        /// expect.
        /// </summary>
        private static PurchaseRequest Purchase(string transactionId, decimal amount = 12.50m)
        {
            return new PurchaseRequest { TransactionId = transactionId, AmountBreakdown = new AmountBreakdown { TotalAmount = amount, CurrencyCode = CurrencyCode.EUR } };
        }

        /// <summary>
        /// Starts a purchase and returns once its request is on the way to the terminal.
        /// </summary>
        private async Task<Task<TransactionResponse>> PurchaseWaitingForCardAsync()
        {
            // The progress message marks the moment the plug-in sends the request. Running
            // continuations asynchronously keeps the test's code from running inline inside the
            // plug-in's progress callback.
            var sending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EFTProgressUpdate onProgress = message => { if (message == "Sending purchase request") sending.TrySetResult(true); };
            eft.ProgressUpdate += onProgress;
            // Task.Run lets the purchase go on while this method waits. The purchase task is
            // returned unawaited so the caller can act during the terminal's card wait.
            var purchase = Task.Run(() => eft.PurchaseAsync(Purchase("T1")));
            await sending.Task;
            eft.ProgressUpdate -= onProgress;
            // The 100 ms gives the request time to reach the terminal and start its 300 ms wait,
            // so the caller's next step lands inside that wait.
            await Task.Delay(100);
            return purchase;
        }

        [Fact]
        public async Task ConnectReportsPairedAndNotPairedForAnotherTerminal()
        {
            // InitAsync is expected to raise exactly one event, Paired.
            await management.InitAsync();
            Assert.Equal(new[] { ConnectionStatus.Paired }, statuses);
            Assert.True(await management.PairDeviceAsync());

            // The terminal answers only P400-1, so once the pin names another device both the
            // status query and IsPairedAsync are expected to report not paired.
            settings[SettingType.EPAddressPin] = "P400-2";
            Assert.Equal(ConnectionStatus.NotPaired, await management.GetConnectionStatusAsync());
            Assert.False(await management.IsPairedAsync());
        }

        [Fact]
        public async Task UnpairThenTheNextOperationConnectsAnew()
        {
            await management.InitAsync();
            // An unpair adds NotPaired to the events. The purchase after it must succeed and leave
            // the device paired, so operations have to reconnect by themselves.
            Assert.True(await management.UnpairDeviceAsync());
            Assert.Equal(new[] { ConnectionStatus.Paired, ConnectionStatus.NotPaired }, statuses);

            Assert.Equal(ResultCode.Success, (await eft.PurchaseAsync(Purchase("T1"))).ResultCode);
            Assert.True(await management.IsPairedAsync());

            // A changed endpoint is followed too: the first terminal is gone.
            settings[SettingType.ENDPOINT] = StartTerminal();
            // Closing the first terminal means the next purchase can succeed only by reaching the
            // new endpoint.
            terminals[0].Dispose();
            Assert.Equal(ResultCode.Success, (await eft.PurchaseAsync(Purchase("T2"))).ResultCode);
        }

        [Fact]
        public async Task PurchaseApprovesWithReceipts()
        {
            await management.InitAsync();
            var response = await eft.PurchaseAsync(Purchase("T1"));

            Assert.Equal(ResultCode.Success, response.ResultCode);
            Assert.Equal(AuthorizationStatus.Authorized, response.AuthorizationStatus);
            Assert.Equal(TransactionType.PURCHASE, response.TransactionType);
            Assert.Equal(12.50m, response.AmountBreakdown.TotalAmount);
            Assert.Equal(CurrencyCode.EUR, response.AmountBreakdown.CurrencyCode);
            Assert.Equal("T1", response.TransactionId);
            Assert.False(string.IsNullOrEmpty(response.EFTTransactionId));
            // The terminal builds the token as the requested token type, a dash and its POI
            // transaction ID. This holds only if the plug-in asks for type Transaction and uses
            // the POI ID as EFTTransactionId.
            Assert.Equal("Transaction-" + response.EFTTransactionId, response.Token);
            // The terminal sends name=Total&value=EUR+12.50. With RECEIPT_WIDTH 24 the plug-in
            // pads it as Total (5) plus 10 spaces plus EUR 12.50 (9), making 24. Index 1 is the
            // line after the title.
            Assert.Equal("Total          EUR 12.50", response.CustomerReceipt.Lines[1].Text);
            Assert.Equal(ReceiptType.Merchant, response.MerchantReceipt.ReceiptType);
            // The terminal writes three lines per receipt: the title, the total and APPROVED.
            Assert.Equal(3, response.MerchantReceipt.Lines.Count);
        }

        [Fact]
        public async Task PreAuthThenFinalise()
        {
            await management.InitAsync();
            var preAuth = await ((IPreAuth)eft).PreAuthAsync(Purchase("T1"));
            Assert.Equal(ResultCode.Success, preAuth.ResultCode);

            // The finalise asks for 10.00 against the 12.50 pre-authorised and carries the
            // pre-auth's EFT ID. The terminal echoes the requested amount, so 10.00 comes back.
            var finalise = Purchase("T1", 10.00m);
            finalise.EFTTransactionId = preAuth.EFTTransactionId;
            var response = await ((IPreAuth)eft).FinalizePreAuthAsync(finalise);
            Assert.Equal(ResultCode.Success, response.ResultCode);
            Assert.Equal(10.00m, response.AmountBreakdown.TotalAmount);
        }

        [Fact]
        public async Task Refund()
        {
            await management.InitAsync();
            var response = await eft.RefundAsync(new RefundRequest { TransactionId = "R1", AmountBreakdown = new AmountBreakdown { TotalAmount = 5m, CurrencyCode = CurrencyCode.EUR } });

            Assert.Equal(ResultCode.Success, response.ResultCode);
            Assert.Equal(TransactionType.REFUND, response.TransactionType);
            Assert.Equal(5m, response.AmountBreakdown.TotalAmount);
        }

        [Fact]
        public async Task VoidOfAnApprovedPaymentSucceedsAndOfAnUnknownOneFails()
        {
            await management.InitAsync();
            var purchase = await eft.PurchaseAsync(Purchase("T1"));
            var breakdown = new AmountBreakdown { TotalAmount = 12.50m, CurrencyCode = CurrencyCode.EUR };

            // The void's EFT ID must reach the terminal as the reversal's POI transaction ID,
            // since only approved IDs reverse successfully.
            var response = await eft.VoidAsync(new VoidRequest { EFTTransactionId = purchase.EFTTransactionId, AmountBreakdown = breakdown });
            Assert.Equal(ResultCode.Success, response.ResultCode);
            Assert.Equal(TransactionType.VOID, response.TransactionType);
            Assert.Equal(purchase.EFTTransactionId, response.EFTTransactionId);

            // The terminal never approved "unknown", so it answers Failure NotFound, which must
            // map to Failed.
            response = await eft.VoidAsync(new VoidRequest { EFTTransactionId = "unknown", AmountBreakdown = breakdown });
            Assert.Equal(ResultCode.Failed, response.ResultCode);

            // A void may come without a breakdown, as its checks do not ask for one.
            purchase = await eft.PurchaseAsync(Purchase("T2"));
            response = await eft.VoidAsync(new VoidRequest { EFTTransactionId = purchase.EFTTransactionId });
            Assert.Equal(ResultCode.Success, response.ResultCode);
        }

        [Fact]
        public async Task LastTransactionParsedAndRaw()
        {
            await management.InitAsync();
            var purchase = await eft.PurchaseAsync(Purchase("T1"));

            // The lookup by the last EFT ID is answered from the terminal's last reply. Any other
            // ID is expected to be refused with UNSUPPORTED_OPERATION rather than queried.
            var last = await eft.GetTransactionAsync(purchase.EFTTransactionId);
            Assert.Equal("T1", last.TransactionId);
            Assert.Equal(ResultCode.Success, last.ResultCode);
            var error = await Assert.ThrowsAsync<EFTException>(() => eft.GetTransactionAsync("another"));
            Assert.Equal(EFTException.EFTErrorCode.UNSUPPORTED_OPERATION, error.ErrorCode);

            // The raw data is expected to be the status reply's JSON as received, holding the
            // purchase's POI transaction ID.
            string raw = await eft.GetLastRawTransactionDataAsync();
            Assert.Contains("\"TransactionStatusResponse\"", raw);
            Assert.Contains(purchase.EFTTransactionId, raw);
        }

        [Fact]
        public async Task CancelEndsAPurchaseThatWaitsForTheCard()
        {
            await management.InitAsync();
            var purchase = await PurchaseWaitingForCardAsync();
            // The cancel arrives inside the 300 ms wait. The terminal ends the wait early and
            // answers Aborted, which must map to Cancelled with the sale's transaction ID kept.
            await eft.CancelAsync();

            var response = await purchase;
            Assert.Equal(AuthorizationStatus.Cancelled, response.AuthorizationStatus);
            Assert.Equal("T1", response.TransactionId);
        }

        [Fact]
        public async Task FeaturesAndSessions()
        {
            // Features are compared in this exact order. Neither these calls nor the sessions
            // follow an InitAsync.
            Assert.Equal(new[] { InterfaceTypes.IEAManagement, InterfaceTypes.IEFT, InterfaceTypes.IPED, InterfaceTypes.IPreAuth }, await management.GetPluginFeaturesAsync());
            Assert.Equal(SessionResponse.SUCCESS, await eft.StartSessionAsync("S1"));
            Assert.Equal(SessionResponse.SUCCESS, await eft.FinishSessionAsync());
        }

        [Fact]
        public async Task SecondPurchaseWhileOneWaitsIsAbortedAndTheFirstGoesOn()
        {
            await management.InitAsync();
            var first = await PurchaseWaitingForCardAsync();

            // The second purchase starts inside the first one's wait. It is expected to fail with
            // PARALLEL_TRANSACTION_ABORTED while the first still ends Authorized after its 300 ms.
            var error = await Assert.ThrowsAsync<EAException>(() => eft.PurchaseAsync(Purchase("T2")));
            Assert.Equal(EAException.EAErrorCode.PARALLEL_TRANSACTION_ABORTED, error.ErrorCode);
            Assert.Equal(AuthorizationStatus.Authorized, (await first).AuthorizationStatus);
        }

        [Fact]
        public async Task DeviceTheEndpointDoesNotKnowIsNotFound()
        {
            // InitAsync still completes with the unknown device. The terminal rejects the
            // purchase's POIID with a Reject notification, which is expected to surface as
            // DeviceNotFound.
            settings[SettingType.DEVICE_ID] = "P400-2";
            await management.InitAsync();

            var error = await Assert.ThrowsAsync<EAException>(() => eft.PurchaseAsync(Purchase("T1")));
            Assert.Equal(EAException.EAErrorCode.DeviceNotFound, error.ErrorCode);
        }

        [Fact]
        public async Task RequestChecksRejectMissingData()
        {
            await management.InitAsync();

            // Each request lacks one item, and the ParamName shows which check fired. Purchase("")
            // keeps its breakdown, so only the empty transaction ID is at fault.
            var error = await Assert.ThrowsAsync<EFTArgumentException>(() => eft.PurchaseAsync(new PurchaseRequest { TransactionId = "T1" }));
            Assert.Equal(ParamName.AMOUNT_BREAKDOWN, error.ParamName);

            var noCurrency = Purchase("T1");
            noCurrency.AmountBreakdown.CurrencyCode = CurrencyCode.NO_VALUE;
            error = await Assert.ThrowsAsync<EFTArgumentException>(() => eft.PurchaseAsync(noCurrency));
            Assert.Equal(ParamName.CURRENCY_CODE, error.ParamName);

            error = await Assert.ThrowsAsync<EFTArgumentException>(() => eft.PurchaseAsync(Purchase("")));
            Assert.Equal(ParamName.TRANSACTIONID, error.ParamName);

            error = await Assert.ThrowsAsync<EFTArgumentException>(() => eft.VoidAsync(new VoidRequest { EFTTransactionId = "" }));
            Assert.Equal(ParamName.EFT_TRANSACTION_ID, error.ParamName);
        }
    }
}
