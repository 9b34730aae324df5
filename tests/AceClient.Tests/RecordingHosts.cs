using System.Collections.Generic;
using Elnerex.Wildcat.AceClient.Transactions;
using Xunit;

// The library keeps process-wide state (the service list, the callback context, the compiled
// stylesheets and the binary directory), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AceClient.Tests
{
    /// <summary>
    /// Records every ITransactionManagerHost callback as one line.
    /// </summary>
    internal class RecordingTransactionHost : ITransactionManagerHost
    {
        public readonly List<string> Calls = new List<string>();

        public void OnTransactionPublished(string transactionId) { Add("Published " + transactionId); }

        public void OnTransactionPublishFailed(string transactionId, string exceptionMessage, string stackTrace) { Add("PublishFailed " + transactionId + " " + exceptionMessage); }

        public bool OnPlayTransaction(string documentGuid, string transactionId, string contentXml) { Add("Play " + documentGuid + " " + transactionId + " " + contentXml); return true; }

        public bool OnPlayTransactionFromUser(string documentGuid, string transactionId, string issuingUserId, string contentXml) { Add("PlayFromUser " + documentGuid + " " + transactionId + " " + issuingUserId + " " + contentXml); return true; }

        public void OnPlayTransactionFailed(string documentGuid, string transactionId, string exceptionMessage, string stackTrace) { Add("PlayFailed " + documentGuid + " " + transactionId + " " + exceptionMessage); }

        private void Add(string call) { lock (Calls) Calls.Add(call); }
    }
}
