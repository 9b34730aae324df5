/*
 * Prints each callback from the client, notification and transaction host interfaces as one
 * console line, Name(arg1, arg2, ...), so a session shows events in the order they arrive. Every
 * handler passes its own name and arguments to Print. Print joins them and folds line breaks
 * through OneLine, which Program also uses to list deltas. The class keeps no state, so one
 * instance can serve as all three hosts.
 */
using System;
using Elnerex.Wildcat.AceClient;
using Elnerex.Wildcat.AceClient.Transactions;
using Elnerex.Wildcat.AceClient.Xmpp;

namespace AceHost
{
    /// <summary>
    /// Implements the three host interfaces by printing each callback on one line.
    /// </summary>
    internal class PrintingHost : IWildcatClientHost, IWildcatNotificationHost, ITransactionManagerHost
    {
        /// <summary>
        /// Removes every carriage return and turns every line feed into a space. A Windows line end
        /// \r\n therefore becomes one space: "a\r\nb" gives "a b". This keeps a multi-line XML
        /// delta on a single console line. Calling it with null throws, since Replace is called on
        /// the argument.
        /// </summary>
        internal static string OneLine(string text)
        {
            return text.Replace("\r", "").Replace("\n", " ");
        }

        /// <summary>
        /// Joins the values with ", " first and folds line breaks afterwards, so breaks inside any
        /// argument are flattened too. With no values the output is just Name(), as for
        /// OnDisconnected.
        /// </summary>
        private static void Print(string callback, params object[] values)
        {
            // Example: Print("OnItemChanged", "i1", "u2") writes OnItemChanged(i1, u2).
            Console.WriteLine(callback + "(" + OneLine(string.Join(", ", values)) + ")");
        }

        /// <summary>
        /// The bool and enum arguments are printed through their ToString, for example True and the
        /// enum member's name.
        /// </summary>
        public void OnConnected(bool succeeded, ApplicationExceptionType exceptionType) { Print("OnConnected", succeeded, exceptionType); }
        public void OnDisconnected() { Print("OnDisconnected"); }
        public void OnSubscribedToMap(string mapGuid, bool succeeded, ApplicationExceptionType exceptionType) { Print("OnSubscribedToMap", mapGuid, succeeded, exceptionType); }
        public void OnUnsubscribedFromMap(string mapGuid, bool succeeded, ApplicationExceptionType exceptionType) { Print("OnUnsubscribedFromMap", mapGuid, succeeded, exceptionType); }
        public void OnPendingDeltasLoaded(string mapGuid, bool succeeded, ApplicationExceptionType exceptionType) { Print("OnPendingDeltasLoaded", mapGuid, succeeded, exceptionType); }
        public void OnUpdatePresence(string mapGuid) { Print("OnUpdatePresence", mapGuid); }
        public void OnRetractedItems(string mapGuid, bool succeeded, ApplicationExceptionType exceptionType) { Print("OnRetractedItems", mapGuid, succeeded, exceptionType); }
        public void OnDocumentNodeDeleted(string mapGuid) { Print("OnDocumentNodeDeleted", mapGuid); }

        /// <summary>
        /// Each handler from here on prints its arguments in the order they are declared, with
        /// nothing left out.
        /// </summary>
        public void OnDocumentSaved(string mapGuid, string issuingUserId) { Print("OnDocumentSaved", mapGuid, issuingUserId); }
        public void OnItemAdded(string itemGuid, string parentGuid, string issuingUserId) { Print("OnItemAdded", itemGuid, parentGuid, issuingUserId); }
        public void OnItemSyncVersionChanged(string itemGuid, int syncVersion, string issuingUserId) { Print("OnItemSyncVersionChanged", itemGuid, syncVersion, issuingUserId); }
        public void OnItemChanged(string itemGuid, string issuingUserId) { Print("OnItemChanged", itemGuid, issuingUserId); }
        public void OnItemTagsChanged(string itemGuid, string issuingUserId) { Print("OnItemTagsChanged", itemGuid, issuingUserId); }
        public void OnVersionCreated(string versionGuid, string mapGuid, string issuingUserId) { Print("OnVersionCreated", versionGuid, mapGuid, issuingUserId); }
        public void OnVersionChanged(string versionGuid, string mapGuid, string issuingUserId) { Print("OnVersionChanged", versionGuid, mapGuid, issuingUserId); }
        public void OnVersionDeleted(string versionGuid, string mapGuid, string issuingUserId) { Print("OnVersionDeleted", versionGuid, mapGuid, issuingUserId); }
        public void OnItemAclChanged(string itemGuid, string parentPath, string issuingUserId) { Print("OnItemAclChanged", itemGuid, parentPath, issuingUserId); }
        public void OnUserAdded(string accountId, string userId, string issuingUserId) { Print("OnUserAdded", accountId, userId, issuingUserId); }
        public void OnUserRoleChanged(string userGuid, string role, string issuingUserId) { Print("OnUserRoleChanged", userGuid, role, issuingUserId); }
        public void OnUserRemoved(string accountId, string userGuid, string issuingUserId) { Print("OnUserRemoved", accountId, userGuid, issuingUserId); }
        public void OnAccountUpdated(string accountId, string issuingUserId) { Print("OnAccountUpdated", accountId, issuingUserId); }
        public void OnPendingUserRemoved(string accountId, string email, string issuingUserId) { Print("OnPendingUserRemoved", accountId, email, issuingUserId); }
        public void OnItemMoved(string itemId, string oldParentId, string newParentId, string issuingUserId) { Print("OnItemMoved", itemId, oldParentId, newParentId, issuingUserId); }
        public void OnVersionPromoted(string mapGuid, string versionGuid, string issuingUserId) { Print("OnVersionPromoted", mapGuid, versionGuid, issuingUserId); }
        public void OnItemDeleted(string itemGuid, string parentGuid, string issuingUserId) { Print("OnItemDeleted", itemGuid, parentGuid, issuingUserId); }
        public void OnItemDestroyed(string itemGuid, string parentGuid, string issuingUserId) { Print("OnItemDestroyed", itemGuid, parentGuid, issuingUserId); }
        public void OnItemUndeleted(string itemGuid, string parentGuid, string issuingUserId) { Print("OnItemUndeleted", itemGuid, parentGuid, issuingUserId); }
        public void OnWelcomeMessage(string accountId) { Print("OnWelcomeMessage", accountId); }
        public void OnSubscriptionUpdated() { Print("OnSubscriptionUpdated"); }
        public void OnTaskActivityMessage(string projectId, string taskId, string activityType, string issuingUserId) { Print("OnTaskActivityMessage", projectId, taskId, activityType, issuingUserId); }
        public void OnUserActivityMessage(string data, string activityType, string issuingUserId) { Print("OnUserActivityMessage", data, activityType, issuingUserId); }
        public void OnProjectActivityMessage(string projectId, string activityType, string issuingUserId) { Print("OnProjectActivityMessage", projectId, activityType, issuingUserId); }

        /// <summary>
        /// These handlers print only ids and messages, except the play callbacks, which also print
        /// the content XML folded to one line.
        /// </summary>
        public void OnTransactionPublished(string transactionId) { Print("OnTransactionPublished", transactionId); }
        /// <summary>
        /// The stackTrace parameter is accepted but not printed; only the transaction id and the
        /// exception message appear.
        /// </summary>
        public void OnTransactionPublishFailed(string transactionId, string exceptionMessage, string stackTrace) { Print("OnTransactionPublishFailed", transactionId, exceptionMessage); }
        /// <summary>
        /// Always returns true to the caller after printing. The content XML may span lines, but
        /// Print folds it into the single output line.
        /// </summary>
        public bool OnPlayTransaction(string documentGuid, string transactionId, string contentXml) { Print("OnPlayTransaction", documentGuid, transactionId, contentXml); return true; }
        /// <summary>
        /// Like OnPlayTransaction, but it also prints the issuing user id and always returns true.
        /// </summary>
        public bool OnPlayTransactionFromUser(string documentGuid, string transactionId, string issuingUserId, string contentXml) { Print("OnPlayTransactionFromUser", documentGuid, transactionId, issuingUserId, contentXml); return true; }
        /// <summary>
        /// As in OnTransactionPublishFailed, the stack trace is left out of the printed line.
        /// </summary>
        public void OnPlayTransactionFailed(string documentGuid, string transactionId, string exceptionMessage, string stackTrace) { Print("OnPlayTransactionFailed", documentGuid, transactionId, exceptionMessage); }
    }
}
