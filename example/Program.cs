/*
 * Runs the plug-in from the command line. It reads KEY=value settings from the file named by the
 * first argument, builds and initialises the Adyen management object, then turns each line of
 * standard input into a call on that object or its EFT. Main starts each command on its own task
 * as soon as it is read, so commands can overlap, and it waits for all of them once input ends.
 * RunAsync wraps init and every command, printing the result or the exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;

namespace MelveDex.Engine.Plugin.AdyenCom.Example
{
    /// <summary>
    /// Does the engine's part: loads the settings file named by the argument, creates the plug-in and
    /// runs the commands read from standard input, one a line, each started at once.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Writes log lines to standard error, which keeps standard output for results and events.
        /// </summary>
        private class ConsoleLogService : ILogService
        {
            public void Log(LoggingLevel level, string message)
            {
                Console.Error.WriteLine(level + ": " + message);
            }
        }

        private static async Task Main(string[] args)
        {
            // Only lines containing '=' count, and each is split at its first '=', so "SALE_ID =
            // A=B" maps SALE_ID to "A=B". A key that is not a SettingType name makes Enum.Parse
            // throw. A repeated key makes ToDictionary throw.
            var settings = File.ReadAllLines(args[0]).Where(line => line.Contains('='))
                .ToDictionary(line => Enum.Parse<SettingType>(line.Substring(0, line.IndexOf('=')).Trim()), line => line.Substring(line.IndexOf('=') + 1).Trim());
            IEAManagement management = new AdyenEAManagement(new SettingsService(settings));
            management.SetLogService(new ConsoleLogService());
            management.ConnectionStatusChanged += status => Console.WriteLine("Connection status: " + status);
            // RunAsync catches and prints any failure in init, and the program still goes on to
            // GetEFT and the command loop.
            await RunAsync("init", async () =>
            {
                await management.InitAsync();
                return "done";
            });
            IEFT eft = management.GetEFT();
            eft.ProgressUpdate += message => Console.WriteLine("Progress: " + message);

            var running = new List<Task>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // The copy is made on each pass because line is reused by the loop, and the lambda
                // below runs later on another thread.
                string command = line;
                string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Lines that are empty or hold only spaces are skipped. Each command starts
                // without waiting for earlier ones, so a "cancel" can run while a purchase is
                // still pending, and results print in the order they finish.
                if (words.Length > 0) running.Add(Task.Run(() => RunAsync(command, () => ExecuteAsync(management, eft, words))));
            }
            await Task.WhenAll(running);
        }

        /// <summary>
        /// Prints the command's result, or the exception's type, ErrorCode and message.
        /// </summary>
        private static async Task RunAsync(string command, Func<Task<object>> action)
        {
            try
            {
                Console.WriteLine(command + " => " + await action());
            }
            catch (Exception e)
            {
                // Boxing to object lets the two different ErrorCode types share one ?? expression.
                // For any other exception both sides are null and the code prints empty.
                object errorCode = (object)(e as EAException)?.ErrorCode ?? (e as EFTException)?.ErrorCode;
                Console.WriteLine($"{command} => {e.GetType().Name} {errorCode}: {e.Message}");
            }
        }

        private static async Task<object> ExecuteAsync(IEAManagement management, IEFT eft, string[] words)
        {
            // A missing word gives null instead of throwing.
            string Arg(int index) => index < words.Length ? words[index] : null;
            // Parsing uses the invariant culture, where ',' is a group separator, so "12,50" reads
            // as 1250. A missing or unreadable amount becomes 0.
            decimal Amount(int index) => decimal.TryParse(Arg(index), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount) ? amount : 0;
            AmountBreakdown Breakdown(int amountIndex, int currencyIndex) => new AmountBreakdown
            {
                TotalAmount = Amount(amountIndex),
                CurrencyCode = CurrencyCodeService.Instance.GetCurrencyCode(Arg(currencyIndex))
            };

            // Command names are case-sensitive, and an unknown one is printed as a result, not
            // raised as an error.
            switch (words[0])
            {
                case "purchase":
                    // Format is "purchase <amount> <currency> <transactionId> <cashback>".
                    // AskGratuity is set when any word equals "gratuity", e.g. "purchase 12.50 EUR
                    // T1 0 gratuity".
                    var purchase = new PurchaseRequest { AmountBreakdown = Breakdown(1, 2), TransactionId = Arg(3), AskGratuity = words.Contains("gratuity") };
                    // Set afterwards because Breakdown fills only the total and the currency.
                    purchase.AmountBreakdown.CashbackAmount = Amount(4);
                    return await eft.PurchaseAsync(purchase);
                case "preauth":
                    // If the EFT does not implement IPreAuth, the cast throws
                    // InvalidCastException, which RunAsync prints with an empty code.
                    return await ((IPreAuth)eft).PreAuthAsync(new PurchaseRequest { AmountBreakdown = Breakdown(1, 2), TransactionId = Arg(3) });
                case "finalize":
                    return await ((IPreAuth)eft).FinalizePreAuthAsync(new PurchaseRequest { AmountBreakdown = Breakdown(1, 2), TransactionId = Arg(3), EFTTransactionId = Arg(4) });
                case "refund":
                    return await eft.RefundAsync(new RefundRequest { AmountBreakdown = Breakdown(1, 2), TransactionId = Arg(3) });
                case "void":
                    // Void takes the EFT transaction id first, then the amount and currency.
                    return await eft.VoidAsync(new VoidRequest { EFTTransactionId = Arg(1), AmountBreakdown = Breakdown(2, 3) });
                case "transaction":
                    // Without a second word this passes null, not the interface's default "".
                    return await eft.GetTransactionAsync(Arg(1));
                case "raw":
                    return await eft.GetLastRawTransactionDataAsync();
                case "cancel":
                    await eft.CancelAsync();
                    return "sent";
                case "status":
                    return await management.GetConnectionStatusAsync();
                case "paired":
                    return await management.IsPairedAsync();
                case "pair":
                    return await management.PairDeviceAsync(Arg(1));
                case "unpair":
                    return await management.UnpairDeviceAsync();
                case "features":
                    return string.Join(", ", await management.GetPluginFeaturesAsync());
                case "properties":
                    return string.Join(", ", await management.GetPropertiesAsync());
                case "session-start":
                    return await eft.StartSessionAsync(Arg(1));
                case "session-finish":
                    return await eft.FinishSessionAsync();
                case "batch":
                    await eft.SendBatch();
                    return "sent";
                default:
                    return "unknown command";
            }
        }
    }
}
