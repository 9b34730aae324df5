/*
 * Runs a console driver for the client library. Main installs a Windows Forms synchronization
 * context, creates the client and registers one PrintingHost for all three host interfaces. It
 * then starts a background thread that reads console lines and runs the message loop on the main
 * thread. The reader passes each non-empty line to Run through Send, so commands run one at a time
 * on the loop's thread. Run splits the line into words, makes one library call based on the first
 * word, and prints the result or the exception message. On end of input or quit, the reader posts
 * ExitThread, which ends Application.Run and so Main.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Elnerex.Wildcat.AceClient.Transactions;
using Elnerex.Wildcat.AceClient.Transformations;
using Elnerex.Wildcat.AceClient.Xmpp;

namespace AceHost
{
    /// <summary>
    /// A short example that does the desktop host's part: it creates ElnerexAceClient on a thread
    /// that runs a Windows Forms message loop, prints every callback on one line, and turns each
    /// typed command into one call of IWildcatClient, ITransactionManager or ITransformationManager,
    /// run on the loop's thread.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Printed by help. In this verbatim string each "" is one quote character, so the screen
        /// shows "" as the token Run turns into an empty argument.
        /// </summary>
        private const string Usage =
@"IWildcatClient:
  connect <user> <password> <domain> <boshUrl> <userAgent> <display name...>   ("""" is an empty argument)
  disconnect | openmap <map> <account> [readonly] | closemap <map> | lastdelta <map>
  savenotice <map> <account> <lastSavedDeltaId> <retract: true|false>
  presence <map> [own] | subscribeaccount <account>
ITransactionManager:
  transform <on|off> | publish <doc> <txId> <delta xml...|@file> | clearpending <doc> | resend <doc>
  getmax | setmax <n> | pendingcount <doc> | pending <doc> | sentcount <doc> | sent <doc>
  receivedcount <doc> | received <doc>
ITransformationManager:
  addschema <file> | initschemas | bindir <dir> | initmap <file> <doc> | uninitmap <doc>
help | quit";

        /// <summary>
        /// These are set once in Main before the reader thread starts, and afterwards used only by
        /// Run on the loop's thread.
        /// </summary>
        private static IWildcatClient _client;
        private static ITransactionManager _transactions;
        private static ITransformationManager _transformations;

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the thread that runs its message
        /// loop.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // This must come before the client is created and the reader starts, because loop
            // captures this context and the reader's Send and Post target it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            SynchronizationContext loop = SynchronizationContext.Current;

            // Created on the loop's thread, so every IWildcatClientHost callback is posted back here.
            var aceClient = new ElnerexAceClient();
            _client = aceClient.GetWildcatClient();
            _transactions = aceClient.GetTransactionManager();
            _transformations = aceClient.GetTransformationManager();

            var host = new PrintingHost();
            _client.SetHost(host);
            _client.SetNotificationHost(host);
            _transactions.SetHost(host);

            // Send blocks until Run returns on the loop thread, so the next line is not read until
            // the previous command has finished.
            var reader = new Thread(() =>
            {
                string line;
                // Stops on end of input, where ReadLine returns null, or on quit with any
                // surrounding spaces. A line such as "quit now" goes to Run and is reported as
                // unknown.
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    string command = line.Trim();
                    if (command.Length > 0)
                        loop.Send(_ => Run(command), null);
                }
                // Queues the exit without waiting. ExitThread then ends Application.Run on the
                // loop's thread.
                loop.Post(_ => Application.ExitThread(), null);
            }) { IsBackground = true };
            reader.Start();

            // Runs the message loop with no form and returns only after ExitThread. IsBackground
            // keeps the reader thread from holding the process open.
            Application.Run();
        }

        private static void Run(string line)
        {
            // A missing argument, or one typed as "", is passed as an empty string.
            string[] a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Pads the array to at least 8 entries with nulls, so a[1] to a[7] can be indexed for
            // any command. For example, "publish d1 t9" gives publish, d1, t9 and five empty
            // strings after the loop below. After padding, the length tests in openmap and
            // presence always pass, and the word alone decides.
            Array.Resize(ref a, Math.Max(a.Length, 8));
            for (int i = 0; i < a.Length; i++)
                a[i] = a[i] == null || a[i] == "\"\"" ? "" : a[i];
            try
            {
                // a[0] is never empty, because the reader skips blank lines. The match is
                // case-sensitive, so "Help" is reported as unknown.
                switch (a[0])
                {
                    case "help": Console.WriteLine(Usage); break;
                    // Rest(line, 6) takes the text after the sixth word, so the display name may
                    // contain spaces. Rest returns raw text, so a display name typed as "" is
                    // passed as two quote characters.
                    case "connect": Print("Connect", _client.Connect(a[1], a[2], a[3], a[4], a[5], Rest(line, 6))); break;
                    case "disconnect": _client.Disconnect(); break;
                    case "openmap": _client.OpenMap(a[1], a[2], a.Length > 3 && a[3] == "readonly"); break;
                    case "closemap": _client.CloseMap(a[1]); break;
                    case "lastdelta": Print("GetLastPlayedDeltaId", _client.GetLastPlayedDeltaId(a[1])); break;
                    // bool.Parse accepts true or false in any letter case and throws otherwise,
                    // including on a missing word. The catch below reports that as "savenotice
                    // failed".
                    case "savenotice": _client.SendSaveNotification(a[1], a[2], a[3], bool.Parse(a[4])); break;
                    case "presence": Print("GetPresenceListGuid", string.Join(",", _client.GetPresenceListGuid(a[1], a.Length > 2 && a[2] == "own"))); break;
                    case "subscribeaccount": _client.SubscribeToAccount(a[1]); break;
                    case "transform": _transactions.SetDenaliTransformEnabled(a[1] == "on"); break;
                    // The library receives the document id, then the delta, then the transaction
                    // id, which is not the typed order. For example, "publish d1 t9 @d.xml" sends
                    // the text of d.xml, while "publish d1 t9 <a x="1"/>" sends the XML as typed.
                    case "publish": _transactions.PublishTransaction(a[1], ReadDelta(Rest(line, 3)), a[2]); break;
                    case "clearpending": _transactions.ClearPendingTransactions(a[1]); break;
                    case "resend": _transactions.ResendPendingTransactions(a[1]); break;
                    case "getmax": Print("GetMaxDeltaCount", _transactions.GetMaxDeltaCount()); break;
                    // int.Parse throws on a missing or non-numeric word, and the catch reports it.
                    case "setmax": _transactions.SetMaxDeltaCount(int.Parse(a[1])); break;
                    case "pendingcount": Print("GetPendingDeltaCount", _transactions.GetPendingDeltaCount(a[1])); break;
                    case "pending": PrintAll("GetPendingDeltas", _transactions.GetPendingDeltas(a[1])); break;
                    case "sentcount": Print("GetSentDeltaCount", _transactions.GetSentDeltaCount(a[1])); break;
                    case "sent": PrintAll("GetSentDeltas", _transactions.GetSentDeltas(a[1])); break;
                    case "receivedcount": Print("GetReceivedDeltaCount", _transactions.GetReceivedDeltaCount(a[1])); break;
                    case "received": PrintAll("GetReceivedDeltas", _transactions.GetReceivedDeltas(a[1])); break;
                    // The whole schema file is read into memory as bytes before it is handed over.
                    case "addschema": _transformations.AddSchema(File.ReadAllBytes(a[1])); break;
                    case "initschemas": _transformations.InitializeSchemas(); break;
                    case "bindir": _transformations.SetBinaryDirectory(a[1]); break;
                    case "initmap": Print("InitializeTransformationModel", _transformations.InitializeTransformationModel(a[1], a[2])); break;
                    case "uninitmap": _transformations.UninitializeTransformationModel(a[1]); break;
                    default: Console.WriteLine("Unknown command: " + a[0] + " (type help)"); break;
                }
            }
            catch (Exception e)
            {
                // Any exception, whether from parsing, file access or the library, is printed with
                // its command word and the loop keeps running.
                Console.WriteLine(a[0] + " failed: " + e.Message);
            }
        }

        /// <summary>
        /// The line from its n-th word on, so a value may hold spaces.
        /// </summary>
        private static string Rest(string line, int n)
        {
            // Limiting the split to n + 1 pieces leaves everything after the n-th word in the last
            // piece. For example, "connect u p d b a Jo Ann" with n = 6 gives parts[6] = "Jo Ann".
            // With too few words the result is "".
            string[] parts = line.Split(new[] { ' ' }, n + 1, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > n ? parts[n] : "";
        }

        private static string ReadDelta(string argument)
        {
            // A leading @ names a file whose whole text becomes the delta, found relative to the
            // working directory. Any other argument, including an empty one, is returned
            // unchanged.
            return argument.StartsWith("@") ? File.ReadAllText(argument.Substring(1)) : argument;
        }

        private static void Print(string call, object result)
        {
            // The result is concatenated, so a null result prints nothing after "= ".
            Console.WriteLine(call + " = " + result);
        }

        private static void PrintAll(string call, string[] results)
        {
            // Prints the count first, then each entry indented and folded to one line. A null
            // array throws here, and Run's catch reports it.
            Console.WriteLine(call + ": " + results.Length);
            foreach (string result in results)
                Console.WriteLine("  " + PrintingHost.OneLine(result));
        }
    }
}
