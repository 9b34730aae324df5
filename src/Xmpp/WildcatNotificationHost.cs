/*
 * Forwards each notification to an inner IWildcatNotificationHost set by SetHost, but only while
 * the Connected check passes. That check requires the inner host and the delegate given to the
 * constructor to be set, and the delegate to return true. The delegate is invoked on every
 * notification, so connection state is read live rather than cached. Calls made before SetHost or
 * while disconnected are dropped without trace. Calls that pass are made synchronously on the
 * caller's thread.
 */
using System;
using System.Diagnostics;

namespace Elnerex.Wildcat.AceClient.Xmpp
{
    internal class WildcatNotificationHost : IWildcatNotificationHost
    {
        /// <summary>
        /// If the delegate is null, Connected is always false and every notification is discarded.
        /// </summary>
        public WildcatNotificationHost(Func<bool> checkIfConnectedDelegate)
        {
            _checkIfConnectedDelegate = checkIfConnectedDelegate;
        }

        /// <summary>
        /// May be called after construction; notifications before then are lost, and passing null
        /// stops all forwarding.
        /// </summary>
        public void SetHost(IWildcatNotificationHost notificationHost)
        {
            _notificationHost = notificationHost;
        }

        /// <summary>
        /// Every forwarding method below follows this pattern: check Connected once, then pass the
        /// arguments through unchanged.
        /// </summary>
        public void OnDocumentSaved(string mapGuid, string issuingUserId)
        {
            if (Connected)
            {
                _notificationHost.OnDocumentSaved(mapGuid, issuingUserId);
            }
        }

        public void OnItemAdded(string itemGuid, string parentGuid, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnItemAdded(itemGuid, parentGuid, issuingUserId);
            }
        }

        /// <summary>
        /// The sync version is forwarded as already parsed; no range check is applied here.
        /// </summary>
        public void OnItemSyncVersionChanged(string itemGuid, int syncVersion, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnItemSyncVersionChanged(itemGuid, syncVersion, issuingUserId);
            }
        }

        public void OnItemChanged(string itemGuid, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnItemChanged(itemGuid, issuingUserId);
            }
        }

        public void OnItemTagsChanged(string itemGuid, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnItemTagsChanged(itemGuid, issuingUserId);
            }
        }

        public void OnVersionCreated(string versionGuid, string mapGuid, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnVersionCreated(versionGuid, mapGuid, issuingUserId);
            }
        }

        public void OnVersionChanged(string versionGuid, string mapGuid, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnVersionChanged(versionGuid, mapGuid, issuingUserId);
            }
        }

        public void OnVersionDeleted(string versionGuid, string mapGuid, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnVersionDeleted(versionGuid, mapGuid, issuingUserId);
            }
        }

        /// <summary>
        /// parentPath arrives as the full path, not a reduced parent id, and is forwarded as is.
        /// </summary>
        public void OnItemAclChanged(string itemGuid, string parentPath, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnItemAclChanged(itemGuid, parentPath, issuingUserId);
            }
        }

        public void OnUserAdded(string accountId, string userId, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnUserAdded(accountId, userId, issuingUserId);
            }
        }

        public void OnUserRoleChanged(string userGuid, string role, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnUserRoleChanged(userGuid, role, issuingUserId);
            }
        }

        public void OnUserRemoved(string accountId, string userGuid, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnUserRemoved(accountId, userGuid, issuingUserId);
            }
        }

        public void OnPendingUserRemoved(string accountId, string email, string issuingUserId)
        {                       
            if (Connected)
            {
                _notificationHost.OnPendingUserRemoved(accountId, email, issuingUserId);
            }
        }

        public void OnAccountUpdated(string accountId, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnAccountUpdated(accountId, issuingUserId);
            }
        }

        /// <summary>
        /// No comparison of old and new parent is made here; whatever the caller passes is
        /// forwarded.
        /// </summary>
        public void OnItemMoved(string itemId, string oldParentId, string newParentId, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnItemMoved(itemId, oldParentId, newParentId, issuingUserId);
            }
        }

        public void OnVersionPromoted(string mapGuid, string versionGuid, string issuingUserId)
        {          
            if (Connected)
            {
                _notificationHost.OnVersionPromoted(mapGuid, versionGuid, issuingUserId);
            }
        }

        public void OnItemDeleted(string itemGuid, string parentGuid, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnItemDeleted(itemGuid, parentGuid, issuingUserId);
            }
        }

        public void OnItemDestroyed(string itemGuid, string parentGuid, string issuingUserId)
        {           
            if (Connected)
            {
                _notificationHost.OnItemDestroyed(itemGuid, parentGuid, issuingUserId);
            }
        }

        public void OnItemUndeleted(string itemGuid, string parentGuid, string issuingUserId)
        {          
            if (Connected)
            {
                _notificationHost.OnItemUndeleted(itemGuid, parentGuid, issuingUserId);
            }
        }

        /// <summary>
        /// Welcome messages are gated like the rest, so one arriving while the delegate reports
        /// disconnected never reaches the inner host.
        /// </summary>
        public void OnWelcomeMessage(string accountId)
        {          
            if (Connected)
            {
                _notificationHost.OnWelcomeMessage(accountId);
            }
        }

        public void OnSubscriptionUpdated()
        {          
            if (Connected)
            {
                _notificationHost.OnSubscriptionUpdated();
            }
        }

        public void OnTaskActivityMessage(string projectId, string taskId, string activityType, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnTaskActivityMessage(projectId, taskId, activityType, issuingUserId);
            }
        }

        public void OnUserActivityMessage(string data, string activityType, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnUserActivityMessage(data, activityType, issuingUserId);
            }
        }

        public void OnProjectActivityMessage(string projectId, string activityType, string issuingUserId)
        {            
            if (Connected)
            {
                _notificationHost.OnProjectActivityMessage(projectId, activityType, issuingUserId);
            }
        }

        private bool Connected
        {
            get
            {
                // Short-circuit order means the delegate is not invoked unless an inner host is
                // set.
                return _notificationHost != null && _checkIfConnectedDelegate != null && _checkIfConnectedDelegate.Invoke();

            }
        }

        [Conditional("DEBUG")]
        private void CheckConnection()
        {
            if (!Connected)
            {
                Trace.WriteLine("WildcatNotificationHost." + new StackFrame(1).GetMethod().Name
                    + "was called while xmpp was disconnected");
            }
        }

        /// <summary>
        /// Supplied once at construction and never replaced.
        /// </summary>
        private readonly Func<bool> _checkIfConnectedDelegate;
        private IWildcatNotificationHost _notificationHost;
    }
}
