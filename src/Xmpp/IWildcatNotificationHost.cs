/*
 * COM callback contract, reached through IUnknown, for change notifications about maps, items,
 * versions, users, accounts and activity. Every member except OnWelcomeMessage and
 * OnSubscriptionUpdated ends with the id of the user who issued the change.
 */
using System.Runtime.InteropServices;

namespace Elnerex.Wildcat.AceClient.Xmpp
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("79B45742-5DF2-45F9-BC40-4177785D8723")]
    public interface IWildcatNotificationHost
    {
        void OnDocumentSaved(string mapGuid, string issuingUserId);
        void OnItemAdded(string itemGuid, string parentGuid, string issuingUserId);
        /// <summary>
        /// syncVersion is the only integer argument in this contract; all other data arrives as
        /// strings.
        /// </summary>
        void OnItemSyncVersionChanged(string itemGuid, int syncVersion, string issuingUserId);
        void OnItemChanged(string itemGuid, string issuingUserId);
        void OnItemTagsChanged(string itemGuid, string issuingUserId);
        void OnVersionCreated(string versionGuid, string mapGuid, string issuingUserId);
        void OnVersionChanged(string versionGuid, string mapGuid, string issuingUserId);
        void OnVersionDeleted(string versionGuid, string mapGuid, string issuingUserId);
        /// <summary>
        /// Unlike the other item callbacks, the second argument is a parent path, not a parent
        /// guid.
        /// </summary>
        void OnItemAclChanged(string itemGuid, string parentPath, string issuingUserId);
        void OnUserAdded(string accountId, string userId, string issuingUserId);
        void OnUserRoleChanged(string userGuid, string role, string issuingUserId);
        void OnUserRemoved(string accountId, string userGuid, string issuingUserId);
        void OnAccountUpdated(string accountId, string issuingUserId);
        void OnPendingUserRemoved(string accountId, string email, string issuingUserId);
        void OnItemMoved(string itemId, string oldParentId, string newParentId, string issuingUserId);
        /// <summary>
        /// The argument order is map then version, the reverse of OnVersionCreated,
        /// OnVersionChanged and OnVersionDeleted.
        /// </summary>
        void OnVersionPromoted(string mapGuid, string versionGuid, string issuingUserId);
        /// <summary>
        /// Deleted, Destroyed and Undeleted share one signature: item guid, parent guid, issuing
        /// user.
        /// </summary>
        void OnItemDeleted(string itemGuid, string parentGuid, string issuingUserId);
        void OnItemDestroyed(string itemGuid, string parentGuid, string issuingUserId);
        void OnItemUndeleted(string itemGuid, string parentGuid, string issuingUserId);

        void OnWelcomeMessage(string accountId);
        void OnSubscriptionUpdated();


        /// <summary>
        /// The activity callbacks pass activityType as a plain string, not an enum.
        /// </summary>
        void OnTaskActivityMessage(string projectId, string taskId, string activityType, string issuingUserId);

        void OnUserActivityMessage(string data, string activityType, string issuingUserId);

        void OnProjectActivityMessage(string projectId, string activityType, string issuingUserId);
    }
}
