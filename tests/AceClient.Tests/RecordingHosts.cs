/*
 * Test doubles for the library's three host interfaces, plus a polling helper. Each recording host
 * turns every callback into one space-separated line and appends it to its public Calls list. A
 * test can then compare the whole sequence or look for a single line with Has. Both appending and
 * lookup take a lock on the list, because some callbacks arrive on other threads; Wait.WaitFor
 * polls such a lookup until it holds or a timeout passes. The assembly attribute below makes xunit
 * run every test in the assembly one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Elnerex.Wildcat.AceClient;
using Elnerex.Wildcat.AceClient.Transactions;
using Elnerex.Wildcat.AceClient.Xmpp;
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
        /// <summary>
        /// Lines in the order the callbacks ran. Tests that compare the whole list read it without
        /// the lock, which relies on the callbacks having already finished on the test thread, as
        /// they do in the synchronous transaction tests.
        /// </summary>
        public readonly List<string> Calls = new List<string>();

        public void OnTransactionPublished(string transactionId) { Add("Published " + transactionId); }

        /// <summary>
        /// The stack trace is left out, so only the id and message reach the line; an empty message
        /// still leaves the trailing space, giving "PublishFailed s:1 " as TransactionRulesTests
        /// expects.
        /// </summary>
        public void OnTransactionPublishFailed(string transactionId, string exceptionMessage, string stackTrace) { Add("PublishFailed " + transactionId + " " + exceptionMessage); }

        /// <summary>
        /// Returns true so the manager sees the play as accepted. The content XML comes last on the
        /// line, which lets TransformationTests cut it out from the first '&lt;'.
        /// </summary>
        public bool OnPlayTransaction(string documentGuid, string transactionId, string contentXml) { Add("Play " + documentGuid + " " + transactionId + " " + contentXml); return true; }

        /// <summary>
        /// Same as the play above but with the issuing user id before the content, e.g.
        /// "PlayFromUser doc t:1 bob &lt;theirs/&gt;".
        /// </summary>
        public bool OnPlayTransactionFromUser(string documentGuid, string transactionId, string issuingUserId, string contentXml) { Add("PlayFromUser " + documentGuid + " " + transactionId + " " + issuingUserId + " " + contentXml); return true; }

        public void OnPlayTransactionFailed(string documentGuid, string transactionId, string exceptionMessage, string stackTrace) { Add("PlayFailed " + documentGuid + " " + transactionId + " " + exceptionMessage); }

        /// <summary>
        /// Matches a whole line exactly, not a substring, so the expected text must spell out every
        /// argument.
        /// </summary>
        public bool Has(string call) { lock (Calls) return Calls.Contains(call); }

        /// <summary>
        /// Takes the same lock as Has, so an append on a callback thread never interleaves with a
        /// lookup on the test thread.
        /// </summary>
        private void Add(string call) { lock (Calls) Calls.Add(call); }
    }

    /// <summary>
    /// Records every IWildcatClientHost callback as one line: the name without "On", then the
    /// arguments.
    /// </summary>
    internal class RecordingClientHost : IWildcatClientHost
    {
        public readonly List<string> Calls = new List<string>();

        /// <summary>
        /// The bool and enum are formatted with their ToString, so a failed connect with an XMPP
        /// error becomes "Connected False XmppError", with a capitalised False.
        /// </summary>
        public void OnConnected(bool succeeded, ApplicationExceptionType exceptionType) { Add("Connected " + succeeded + " " + exceptionType); }

        public void OnDisconnected() { Add("Disconnected"); }

        public void OnSubscribedToMap(string mapGuid, bool succeeded, ApplicationExceptionType exceptionType) { Add("SubscribedToMap " + mapGuid + " " + succeeded + " " + exceptionType); }

        public void OnUnsubscribedFromMap(string mapGuid, bool succeeded, ApplicationExceptionType exceptionType) { Add("UnsubscribedFromMap " + mapGuid + " " + succeeded + " " + exceptionType); }

        public void OnPendingDeltasLoaded(string mapGuid, bool succeeded, ApplicationExceptionType exceptionType) { Add("PendingDeltasLoaded " + mapGuid + " " + succeeded + " " + exceptionType); }

        public void OnUpdatePresence(string mapGuid) { Add("UpdatePresence " + mapGuid); }

        public void OnRetractedItems(string mapGuid, bool succeeded, ApplicationExceptionType exceptionType) { Add("RetractedItems " + mapGuid + " " + succeeded + " " + exceptionType); }

        public void OnDocumentNodeDeleted(string mapGuid) { Add("DocumentNodeDeleted " + mapGuid); }

        /// <summary>
        /// Exact whole-line match under the lock; AceClientStartTests polls this through
        /// Wait.WaitFor because connect results come back asynchronously.
        /// </summary>
        public bool Has(string call) { lock (Calls) return Calls.Contains(call); }

        private void Add(string call) { lock (Calls) Calls.Add(call); }
    }

    /// <summary>
    /// Records every IWildcatNotificationHost callback as one line: the name without "On", then
    /// the arguments.
    /// </summary>
    internal class RecordingNotificationHost : IWildcatNotificationHost
    {
        public readonly List<string> Calls = new List<string>();

        public void OnDocumentSaved(string mapGuid, string issuingUserId) { Add("DocumentSaved", mapGuid, issuingUserId); }

        public void OnItemAdded(string itemGuid, string parentGuid, string issuingUserId) { Add("ItemAdded", itemGuid, parentGuid, issuingUserId); }

        /// <summary>
        /// The sync version is turned into text here because Add joins strings only; 3 becomes "3".
        /// </summary>
        public void OnItemSyncVersionChanged(string itemGuid, int syncVersion, string issuingUserId) { Add("ItemSyncVersionChanged", itemGuid, syncVersion.ToString(), issuingUserId); }

        public void OnItemChanged(string itemGuid, string issuingUserId) { Add("ItemChanged", itemGuid, issuingUserId); }

        public void OnItemTagsChanged(string itemGuid, string issuingUserId) { Add("ItemTagsChanged", itemGuid, issuingUserId); }

        public void OnVersionCreated(string versionGuid, string mapGuid, string issuingUserId) { Add("VersionCreated", versionGuid, mapGuid, issuingUserId); }

        public void OnVersionChanged(string versionGuid, string mapGuid, string issuingUserId) { Add("VersionChanged", versionGuid, mapGuid, issuingUserId); }

        public void OnVersionDeleted(string versionGuid, string mapGuid, string issuingUserId) { Add("VersionDeleted", versionGuid, mapGuid, issuingUserId); }

        public void OnItemAclChanged(string itemGuid, string parentPath, string issuingUserId) { Add("ItemAclChanged", itemGuid, parentPath, issuingUserId); }

        public void OnUserAdded(string accountId, string userId, string issuingUserId) { Add("UserAdded", accountId, userId, issuingUserId); }

        public void OnUserRoleChanged(string userGuid, string role, string issuingUserId) { Add("UserRoleChanged", userGuid, role, issuingUserId); }

        public void OnUserRemoved(string accountId, string userGuid, string issuingUserId) { Add("UserRemoved", accountId, userGuid, issuingUserId); }

        public void OnAccountUpdated(string accountId, string issuingUserId) { Add("AccountUpdated", accountId, issuingUserId); }

        public void OnPendingUserRemoved(string accountId, string email, string issuingUserId) { Add("PendingUserRemoved", accountId, email, issuingUserId); }

        public void OnItemMoved(string itemId, string oldParentId, string newParentId, string issuingUserId) { Add("ItemMoved", itemId, oldParentId, newParentId, issuingUserId); }

        public void OnVersionPromoted(string mapGuid, string versionGuid, string issuingUserId) { Add("VersionPromoted", mapGuid, versionGuid, issuingUserId); }

        public void OnItemDeleted(string itemGuid, string parentGuid, string issuingUserId) { Add("ItemDeleted", itemGuid, parentGuid, issuingUserId); }

        public void OnItemDestroyed(string itemGuid, string parentGuid, string issuingUserId) { Add("ItemDestroyed", itemGuid, parentGuid, issuingUserId); }

        public void OnItemUndeleted(string itemGuid, string parentGuid, string issuingUserId) { Add("ItemUndeleted", itemGuid, parentGuid, issuingUserId); }

        public void OnWelcomeMessage(string accountId) { Add("WelcomeMessage", accountId); }

        public void OnSubscriptionUpdated() { Add("SubscriptionUpdated"); }

        public void OnTaskActivityMessage(string projectId, string taskId, string activityType, string issuingUserId) { Add("TaskActivityMessage", projectId, taskId, activityType, issuingUserId); }

        public void OnUserActivityMessage(string data, string activityType, string issuingUserId) { Add("UserActivityMessage", data, activityType, issuingUserId); }

        public void OnProjectActivityMessage(string projectId, string activityType, string issuingUserId) { Add("ProjectActivityMessage", projectId, activityType, issuingUserId); }

        public bool Has(string call) { lock (Calls) return Calls.Contains(call); }

        /// <summary>
        /// Joins the name and arguments with single spaces; a null argument joins as an empty
        /// string and leaves two spaces next to each other.
        /// </summary>
        private void Add(params string[] parts) { lock (Calls) Calls.Add(string.Join(" ", parts)); }
    }

    /// <summary>
    /// Waiting for callbacks that arrive on other threads.
    /// </summary>
    internal static class Wait
    {
        /// <summary>
        /// Polls the condition until it holds or the time is up; returns its last value.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            // The stopwatch measures elapsed time independently of clock changes, so the deadline
            // cannot jump while the test is waiting.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The deadline is checked only after a failed check, so a condition that already
                // holds returns true at once, even with a timeout of zero.
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    // One last evaluation after the deadline, so a condition that became true
                    // during the final sleep still counts. With 5000 ms this comes after roughly
                    // 250 polls.
                    return condition();
                }
                // Sleeps between polls so the wait does not spin a core while the callback thread
                // does its work.
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
