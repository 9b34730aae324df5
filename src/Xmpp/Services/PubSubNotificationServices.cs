/*
 * Reads pub-sub notification XML and turns each recognised event into one call on the
 * IWildcatNotificationHost given to the constructor. One entry point routes on messageSource,
 * sending action messages to one handler and welcome or subscription messages to another. The
 * other entry point switches on the type attribute for item, version, user and account events,
 * taking the id attribute as the subject. Parent ids come from path attributes, keeping only the
 * text after the last slash. Two settable callbacks let an owner see welcome and file-saved events
 * before the host hears of them. Unrecognised types produce no call.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Elnerex.Wildcat.AceClient.Xmpp.Services
{
    internal class PubSubNotificationServices : IPubSubNotificationServices
    {
        private readonly IWildcatNotificationHost _notificationHost;

        public PubSubNotificationServices(IWildcatNotificationHost notificationHost)
        {
            _notificationHost = notificationHost;
        }

        /// <summary>
        /// Only IPubSubNotificationServices is served; any other requested interface gives null.
        /// </summary>
        public T FindService<T>() where T : class, IAceClientService
        {
            // check for supported interface
            return typeof(T) == typeof(IPubSubNotificationServices) ? (this as T) : null;
        }

        /// <summary>
        /// These callbacks are optional; each is null-checked before use and, where shown, runs
        /// before the matching host call.
        /// </summary>
        public Action<string> OnWelcomeNotificationReceived { get; set; }
        public Action<string, List<string>> OnDocumentSaved { get; set; }

        public void ProcessNotificationElement(XElement notificationXml, string issuingUserId)
        {
            // GetAttribute returns an empty string for a missing attribute, so a message without
            // messageSource takes the Wildcat path. A non-empty value other than "Action" is
            // dropped.
            var messageSource = notificationXml.GetAttribute("messageSource");
            if (messageSource == "Action")
            {
                ProcessActionNotificaionElement(notificationXml, issuingUserId);
            }
            else if (string.IsNullOrEmpty(messageSource))
            {
                ProcessWildcatNotificationElement(notificationXml);
            }
        }

        public void ProcessNotificationElement(string accountId, XElement notificationXml, string issuingUserId)
        {
            // What id names depends on type: a map GUID for fileSaved and version events, an item
            // GUID for item events, and a user GUID for userAdded and roleChanged. It is an empty
            // string when the attribute is absent.
            var id = notificationXml.GetAttribute("id");
            var type = notificationXml.GetAttribute("type");
            // Types not listed here fall out of the switch with no host call.
            switch (type)
            {
                case "fileSaved":
                    ProcessDocumentSavedEvent(id, notificationXml, issuingUserId);
                    break;

                case "itemCreated":
                    ProcessItemAddedEvent(id, notificationXml, issuingUserId);
                    break;

                case "itemChanged":
                    ProcessItemChangedEvent(id, notificationXml, issuingUserId);
                    break;
                // All three check-out state changes are reported as a plain item change; the host
                // is not told which one occurred.
                case "checkedOut":
                case "checkedIn":
                case "unlocked":
                    ProcessItemCheckOutChangedEvent(id, issuingUserId);
                    break;

                case "tagsChanged":
                    ProcessItemTagsChanged(id, issuingUserId);
                    break;

                case "versionCreated":
                    ProcessVersionCreated(id, notificationXml, issuingUserId);
                    break;

                case "versionChanged":
                    ProcessVersionChanged(id, notificationXml, issuingUserId);
                    break;

                case "versionDeleted":
                    ProcessFileVersionDeleted(id, notificationXml, issuingUserId);
                    break;

                case "itemDeleted":
                    ProcessDeleteItemEvent(id, notificationXml, issuingUserId);
                    break;

                case "aclChanged":
                    ProcessAclChangedEvent(id, notificationXml, issuingUserId);
                    break;

                case "userAdded": // this is folder user added event, also on my tasks list
                    ProcessUserAddedEvent(accountId, id, issuingUserId);
                    break;

                case "itemMoved":
                    ProcessItemMovedEvent(id, notificationXml, issuingUserId);
                    break;

                case "versionPromoted":
                    ProcessVersionPromotedEvent(id, notificationXml, issuingUserId);
                    break;

                case "itemDestroyed":
                    ProcessItemDestroyedEvent(id, notificationXml, issuingUserId);
                    break;

                case "itemUndeleted":
                    ProcessItemUndeletedEvent(id, notificationXml, issuingUserId);
                    break;

                case "roleChanged":
                    ProcessUserRoleChangedEvent(id, notificationXml, issuingUserId);
                    break;

                // These three account-level events use the accountId argument instead of the id
                // attribute as their subject.
                case "pendingUserRemoved":
                    ProcessPendingUserRemovedEvent(accountId, notificationXml, issuingUserId);
                    break;

                case "userRemoved":
                    ProcessUserRemovedEvent(accountId, notificationXml, issuingUserId);
                    break;

                case "accountUpdated":
                    ProcessAccountUpdatedEvent(accountId, notificationXml, issuingUserId);
                    break;
            }
        }

        private void ProcessActionNotificaionElement(XElement notificationXml, string issuingUserId)
        {
            var notificationType = notificationXml.GetAttribute("type");
            // Unknown action types reach the default branch and return without notifying the host.
            switch (notificationType)
            {
                case "TaskActivity":
                    var projectId = notificationXml.GetAttribute("project_id");
                    var taskId = notificationXml.GetAttribute("task_id");
                    var activityType = notificationXml.GetAttribute("activity_type");
                    _notificationHost.OnTaskActivityMessage(projectId, taskId, activityType, issuingUserId);
                    break;
                case "UserActivity":
                    var userActivityType = notificationXml.GetAttribute("activity_type");
                    // Stays empty for user activity types other than the three named below, so the
                    // host then receives an empty data string.
                    var data = string.Empty;
                    if (userActivityType == "RemoveCohuman")
                    {
                        data = notificationXml.GetAttribute("removed_connection");
                    }
                    else if (userActivityType == "AddCohuman")
                    {
                        data = notificationXml.GetAttribute("new_connections");
                    }
                    else if (userActivityType == "Invite")
                    {
                        data = notificationXml.GetAttribute("invitees");
                    }
                    _notificationHost.OnUserActivityMessage(data, userActivityType, issuingUserId);
                    break;
                case "ProjectActivity":
                    var projectActivityType = notificationXml.GetAttribute("activity_type");
                    var activityProjectId = notificationXml.GetAttribute("project_id");
                    _notificationHost.OnProjectActivityMessage(activityProjectId, projectActivityType, issuingUserId);
                    break;
                default:
                    return;
            }
        }

        private void ProcessWildcatNotificationElement(XElement notificationXml)
        {
            var type = notificationXml.GetAttribute("type");
            switch (type)
            {
                case "welcome":
                    // Empty when accountRefId is missing; both the callback and the host still
                    // receive that empty value.
                    var accountGuid = notificationXml.GetAttribute("accountRefId");
                    // Let ElnerexXmppManager know a welcome message was received
                    if (OnWelcomeNotificationReceived != null)
                    {
                        OnWelcomeNotificationReceived(accountGuid);
                    }
                    _notificationHost.OnWelcomeMessage(accountGuid);
                    break;

                // Both subscription types map to the same parameterless host call, so the host
                // cannot tell user updates from account updates.
                case "userSubscriptionUpdated":
                case "accountSubscriptionUpdated":
                    ProcessSubscriptionUpdatedEvent();
                    break;
            }
        }

        private void ProcessDocumentSavedEvent(string mapGuid, XElement notificationXml, string issuingUserId)
        {
            // A fileSaved event with no id is dropped before either the callback or the host is
            // told.
            if (string.IsNullOrEmpty(mapGuid))
            {
                return;
            }

            // Collects distinct, non-empty delta ids in first-seen order. For example, delta ids
            // "a", "b", "a" and "" give ["a", "b"].
            var deltaIds = new List<string>();
            // Matches by local name only, so deltas and delta elements are found whatever
            // namespace they carry.
            foreach (var item in notificationXml.Elements().FilterByLocalName("deltas").Elements().FilterByLocalName("delta"))
            {
                var deltaId = item.GetAttribute("id");
                if (!string.IsNullOrEmpty(deltaId) && !deltaIds.Contains(deltaId))
                {
                    deltaIds.Add(deltaId);
                }
            }

            // Let ElnerexXmppManager know that we received a file saved event
            if (OnDocumentSaved != null)
            {
                // The callback is invoked even when the list is empty, unlike the host call below.
                OnDocumentSaved(mapGuid, deltaIds);
            }

            // Let ElnerexXmppManager know that we received a file save event with >= 1 delta
            if (deltaIds.Count > 0)
            {
                _notificationHost.OnDocumentSaved(mapGuid, issuingUserId);
            }
        }

        private void ProcessItemAddedEvent(string itemGuid, XElement itemAddedXml, string issuingUserId)
        {
            // Item-added events are ignored when the parent id comes out empty, whether because
            // parentPath is absent or because it ends in a slash.
            var parentGuid = GetParentId(itemAddedXml);
            if (!string.IsNullOrEmpty(parentGuid))
            {
                _notificationHost.OnItemAdded(itemGuid, parentGuid, issuingUserId);
            }
        }

        private void ProcessItemChangedEvent(string itemGuid, XElement notificationXml, string issuingUserId)
        {
            // The first syncVersion property with an integer value reports a sync-version change
            // and returns, so OnItemChanged is skipped. A non-numeric value such as "abc" lets the
            // loop keep looking, and if none parses, the generic change is reported.
            foreach (var property in notificationXml.Elements().FilterByLocalName("property"))
            {
                var propertyName = property.GetAttribute("name");

                if (propertyName == "syncVersion")
                {
                    int syncVersion;
                    if (int.TryParse(property.Value, out syncVersion))
                    {
                        _notificationHost.OnItemSyncVersionChanged(itemGuid, syncVersion, issuingUserId);
                        return ;
                    }
                }
            }

            _notificationHost.OnItemChanged(itemGuid, issuingUserId);
        }

        private void ProcessItemCheckOutChangedEvent(string itemGuid, string issuingUserId)
        {
            _notificationHost.OnItemChanged(itemGuid, issuingUserId);
        }

        private void ProcessItemTagsChanged(string itemGuid, string issuingUserId)
        {
            _notificationHost.OnItemTagsChanged(itemGuid, issuingUserId);
        }

        private void ProcessVersionCreated(string mapGuid, XElement notificationXml, string issuingUserId)
        {
            var versionGuid = notificationXml.GetAttribute("version");
            _notificationHost.OnVersionCreated(versionGuid, mapGuid, issuingUserId);
        }

        private void ProcessVersionChanged(string mapGuid, XElement notificationXml, string issuingUserId)
        {
            var versionGuid = notificationXml.GetAttribute("version");
            _notificationHost.OnVersionChanged(versionGuid, mapGuid, issuingUserId);
        }

        private void ProcessFileVersionDeleted(string mapGuid, XElement notificationXml, string issuingUserId)
        {
            var versionGuid = notificationXml.GetAttribute("version");
            _notificationHost.OnVersionDeleted(versionGuid, mapGuid, issuingUserId);
        }

        private void ProcessAclChangedEvent(string itemId, XElement notificationXml, string issuingUserId)
        {
            // Unlike the other item handlers, this passes the full parentPath rather than its last
            // segment.
            var parentPath = GetPathAtribute(notificationXml, "parentPath");

            _notificationHost.OnItemAclChanged(itemId, parentPath, issuingUserId);
        }

        private void ProcessUserAddedEvent(string accountId, string newUserGuid, string issuingUserId)
        {
            _notificationHost.OnUserAdded(accountId, newUserGuid, issuingUserId);
        }

        private void ProcessUserRoleChangedEvent(string userGuid, XElement notificationXml, string issuingUserId)
        {
            var role = notificationXml.GetAttribute("role");

            _notificationHost.OnUserRoleChanged(userGuid, role, issuingUserId);
        }

        private void ProcessUserRemovedEvent(string accountId, XElement notificationXml, string issuingUserId)
        {
            // The user id is read from the same id attribute the dispatcher already read;
            // accountId arrives separately.
            var userGuid = notificationXml.GetAttribute("id");

            _notificationHost.OnUserRemoved(accountId, userGuid, issuingUserId);
        }

        private void ProcessPendingUserRemovedEvent(string accountId, XElement notificationXml, string issuingUserId)
        {
            var email = notificationXml.GetAttribute("email");

            _notificationHost.OnPendingUserRemoved(accountId, email, issuingUserId);
        }


        private void ProcessAccountUpdatedEvent(string accountId, XElement notificationXml, string issuingUserId)
        {
            _notificationHost.OnAccountUpdated(accountId, issuingUserId);
        }

        private void ProcessItemMovedEvent(string itemId, XElement notificationXml, string issuingUserId)
        {
            // Both parents are reduced to their last path segment before comparison. "/x/f" moving
            // to "/y/f" gives "f" and "f", so no call is made; two empty paths also produce no
            // call.
            var newParentId = GetParentId(notificationXml, "newParentPath");
            var oldParentId = GetParentId(notificationXml, "oldParentPath");

            if (oldParentId != newParentId)
            {
                _notificationHost.OnItemMoved(itemId, oldParentId, newParentId, issuingUserId);
            }
        }

        private void ProcessVersionPromotedEvent(string mapGuid, XElement notificationXml, string issuingUserId)
        {
            var versionGuid = notificationXml.GetAttribute("version");
            // The argument order here is map then version, unlike the created, changed and deleted
            // version calls, which pass version first.
            _notificationHost.OnVersionPromoted(mapGuid, versionGuid, issuingUserId);
        }

        private void ProcessDeleteItemEvent(string itemId, XElement notificationXml, string issuingUserId)
        {
            // Delete, destroy and undelete forward the parent id even when it is empty, unlike
            // item added, which drops such events.
            var parentId = GetParentId(notificationXml);
            _notificationHost.OnItemDeleted(itemId, parentId, issuingUserId);
        }

        private void ProcessItemDestroyedEvent(string itemId, XElement notificationXml, string issuingUserId)
        {            
            var parentId = GetParentId(notificationXml);
            _notificationHost.OnItemDestroyed(itemId, parentId, issuingUserId);
        }

        private void ProcessItemUndeletedEvent(string itemId, XElement notificationXml, string issuingUserId)
        {            
            var parentId = GetParentId(notificationXml);
            _notificationHost.OnItemUndeleted(itemId, parentId, issuingUserId);
        }
        
        private void ProcessSubscriptionUpdatedEvent()
        {
            _notificationHost.OnSubscriptionUpdated();
        }

        private static string GetPathAtribute(XElement notificationXml, string attributeName = "parentPath")
        {
            return notificationXml.GetAttribute(attributeName);
        }

        private static string GetParentId(XElement notificationXml, string attributeName = "parentPath")
        {
            var path = GetPathAtribute(notificationXml, attributeName);
            string parentId = string.Empty;

            if (!string.IsNullOrEmpty(path))
            {
                // For "root/a/b" the result is "b". A path with no slash, such as "b", is returned
                // whole, and "root/a/" yields an empty string.
                var pos = path.LastIndexOf("/");
                parentId = pos < 0 ? path : path.Substring(pos + 1);
            }
            return parentId;
        }
    }
}
