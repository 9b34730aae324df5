/*
 * Handles publish-subscribe traffic for one client. It processes incoming event messages and the
 * replies to node create, subscribe, unsubscribe, publish, retract and configure requests. OnEvent
 * sorts each event by its node: account nodes carry embedded notification XML that is turned into
 * an enum and passed to the NotificationHost, open map nodes start item fetches, and items with no
 * node carry welcome notices. Opening a map is a chain of replies: node created, then subscribed,
 * then the full item list fetched, then each item's payload fetched and played, and finally the
 * host is told. The _lastDeltaInQueue dictionary connects the last two steps.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Matrix;
using Matrix.Xmpp;
using Matrix.Xmpp.Roster;
using Matrix.Xml;
using Matrix.Xmpp.Browsing;
using Matrix.Xmpp.Client;
using Matrix.Xmpp.Vcard;
using Matrix.Xmpp.PubSub;
using Matrix.Xmpp.XHtmlIM;
using Matrix.Xmpp.XData;
using Matrix.Xmpp.Sasl;
using Matrix.Xmpp.Tls;
using System.Xml;
using System.Xml.Linq;
using Elnerex.IO.Log;
using Elnerex.Wildcat.AceClient.Exceptions;

namespace Elnerex.Wildcat.AceClient.Xmpp.EventHandlers
{
    /// <summary>
    /// Holds no state of its own apart from _lastDeltaInQueue. Every handler reaches the rest of
    /// the client through _wildCatClient: its managers, both host callbacks, the JIDs and the XMPP
    /// connection. The reply handlers are passed as callbacks to SendIq or Subscribe, so they run
    /// when the matching IQ reply arrives.
    /// </summary>
    internal class PubSubEventsHandler
    {
     
        /// <summary>
        /// The type of an account-level notification. OnEvent and DispatchAccountLevelNotifications
        /// use it only inside this class. Unknown is -1 and the other members count up from 0.
        /// Their order has no meaning, because every mapping is done by name.
        /// </summary>
        private enum EventNotificationType
        {
            /// <summary>
            /// Any type string that OnEvent does not recognise keeps this value. The dispatch
            /// switch has no case for it, so such notifications are dropped without notice.
            /// </summary>
            EventNotificationTypeUnknown = -1,
            EventNotificationTypeSaveDocument,
            EventNotificationTypeItemCreated,
            EventNotificationTypeItemChanged,
            EventNotificationTypeVersionCreated,
            EventNotificationTypeItemMoved,
            EventNotificationTypeAclChanged,
            EventNotificationTypeTagsChanged,
            EventNotificationTypeVersionChanged,
            EventNotificationTypeCheckedOut,
            EventNotificationTypeCheckedIn,
            EventNotificationTypeUnlocked,
            EventNotificationTypeVersionPromoted,
            EventNotificationTypeItemDeleted,
            EventNotificationTypeVersionDeleted,
            EventNotificationTypeUserAdded,
            EventNotificationTypeItemDestroyed,
            EventNotificationTypeItemUndeleted,
            /// <summary>
            /// Set only in the branch for items with no node attribute. The account branch never
            /// maps "welcome", so a welcome sent on an account node would arrive as Unknown.
            /// </summary>
            EventNotificationTypeWelcome
        }






        /// <summary>
        /// Element and attribute names for the presence stanzas built by the two SendPresence
        /// overloads. The presence body is an XHTML heading followed by an ordered list, with one
        /// item per opened map.
        /// </summary>
        private const string HEADER_ELEMENTNAME = "h1";
        private const string HEADER_PUBSUB = "pubsub";
        private const string LIST_ELEMENT_ELEMENTNAME = "li";
        private const string ORDERED_LIST_ELEMENTNAME = "ol";
        private const string PRESENCE_CLASS_ATTRIBUTE = "class";
        private const string PRESENCE_DISPLAY_NAME_ATTRIBUTE = "name";
        private const string PRESENCE_ID_ATTRIBUTE = "id";
        private const string PRESENCE_TAG = "presence";
        /// <summary>
        /// Local names from the pubsub protocol. They are matched against Name.LocalName, so
        /// namespaces are ignored when matching.
        /// </summary>
        private const string PUBSUB_CONFIGURE_NODE = "configure";
        private const string PUBSUB_DELTA_NODE = "delta";
        private const string PUBSUB_EVENT_NODE = "event";
        private const string PUBSUB_FROM_ATTRIBUTE = "from";
        private const string PUBSUB_ID_ATTRIBUTE = "id";
        private const string PUBSUB_ITEM_NODE = "item";
        private const string PUBSUB_ITEMS_NODE = "items";
        private const string PUBSUB_NODE_ATTRIBUTE = "node";
        /// <summary>
        /// The label and variable name of the data-form field that OnRequestNodeConfiguration
        /// submits to make this client's JID a node owner.
        /// </summary>
        private const string PUBSUB_NODE_OWNER_DESCRIPTION = "Node owners";
        private const string PUBSUB_NODE_OWNER_FIELD = "pubsub#owner";
        private const string PUBSUB_PURGE_NODE = "purge";
        private const string PUBSUB_SUBID_ATTRIBUTE = "subid";
        private const string PUBSUB_SUBSCRIPTION_NODE = "subscription";
        private const string PUBSUB_TO_ATTRIBUTE = "to";
        private const string PUBSUB_RETRACT_NODE = "retract";
        /// <summary>
        /// The class value set on a map's list item in the presence body when that map is open
        /// read-only.
        /// </summary>
        private const string READ_ONLY_VALUE = "read";
        private const string XMLNS_JABBER_CLIENT = "jabber:client";

        /// <summary>
        /// Names used inside the notification XML, which is parsed out of the text of an entry
        /// element. NOTIFICATION_ID and NOTIFICATION_PROPERTY_NAME both hold "id" and "name", but
        /// they are read from different elements.
        /// </summary>
        private const string NOTIFICATION_ENTRY = "entry";
        private const string NOTIFICATION_ID = "id";
        private const string NOTIFICATION_NAME = "name";
        private const string NOTIFICATION_TYPE = "type";
        private const string NOTIFICATION_PROPERTY = "property";
        private const string NOTIFICATION_PROPERTY_NAME = "name";
        private const string NOTIFICATION_DELTAS = "deltas";
        private const string NOTIFICATION_DELTA = "delta";

        /// <summary>
        /// Attributes on the root notification element. "type" picks the handler. "parentPath",
        /// "newParentPath" and "oldParentPath" are slash-separated paths whose last segment is
        /// taken as a parent id. "accountRefId" identifies the account in a welcome notice.
        /// </summary>
        private const string NOTIFICATION = "notification";
        private const string NOTIFICATION_ATTRIBUTE_TYPE = "type";
        private const string NOTIFICATION_ATTRIBUTE_PATH = "parentPath";
        private const string NOTIFICATION_ATTRIBUTE_NEW_PATH = "newParentPath";
        private const string NOTIFICATION_ATTRIBUTE_OLD_PATH = "oldParentPath";
        private const string NOTIFICATION_ATTRIBUTE_VERSION = "version";
        private const string NOTIFICATION_ATTRIBUTE_ACCOUNT_REF_ID = "accountRefId";
        private const string NOTIFICATION_ATTRIBUTE_SYNC_VERSION = "syncVersion";

        /// <summary>
        /// Values of the notification type attribute. Each one maps to exactly one
        /// EventNotificationType member in OnEvent's if/else chain. A new type needs a constant
        /// here, a branch there and a case in DispatchAccountLevelNotifications.
        /// </summary>
        private const string EVENT_TYPE_ITEM_CREATED = "itemCreated";
        private const string EVENT_TYPE_FILE_SAVED = "fileSaved";
        private const string EVENT_TYPE_ITEM_CHANGED = "itemChanged";
        private const string EVENT_TYPE_ITEM_MOVED = "itemMoved";
        private const string EVENT_TYPE_TAGS_CHANGED = "tagsChanged";
        private const string EVENT_TYPE_VERSION_CHANGED = "versionChanged";
        private const string EVENT_TYPE_VERSION_CREATED = "versionCreated";
        private const string EVENT_TYPE_CHECKED_OUT = "checkedOut";
        private const string EVENT_TYPE_CHECKED_IN = "checkedIn";
        private const string EVENT_TYPE_UNLOCKED = "unlocked";
        private const string EVENT_TYPE_VERSION_PROMOTED = "versionPromoted";
        private const string EVENT_TYPE_ITEM_DELETED = "itemDeleted";
        private const string EVENT_TYPE_VERSION_DELETED = "versionDeleted";
        private const string EVENT_TYPE_ACL_CHANGED = "aclChanged";
        private const string EVENT_TYPE_USER_ADDED = "userAdded";
        private const string EVENT_TYPE_ITEM_DESTROYED = "itemDestroyed";
        private const string EVENT_TYPE_ITEM_UNDELETED = "itemUndeleted";
        private const string EVENT_TYPE_WELCOME = "welcome";

        /// <summary>
        /// Local name of the event child that reports a node was deleted. OnEvent passes it to
        /// Host.OnDocumentNodeDeleted, but only for maps that are currently open.
        /// </summary>
        private const string PUBSUB_DELETE_NODE = "delete";

        /// <summary>
        /// Maps a map node id to the id of the last item in that node's full item list.
        /// OnGetAllItemsList fills it, and OnGetPayload uses it to see when the final payload has
        /// arrived so it can report the map as open. Account nodes are never stored. An entry is
        /// removed once it has been used.
        /// </summary>
        private Dictionary<string, string> _lastDeltaInQueue;

        /// <summary>
        /// The owning client. All handlers dereference it without a null check, so they assume the
        /// constructor was given a client.
        /// </summary>
        private WildcatClient _wildCatClient;

        /// <summary>
        /// Stores the client and creates an empty last-delta table. If wildcatClient is null, the
        /// field stays null.
        /// </summary>
        internal PubSubEventsHandler(WildcatClient wildcatClient)
        {
            _lastDeltaInQueue = new Dictionary<string, string>();
            _lastDeltaInQueue.Clear();
            if (wildcatClient != null)
            {
                _wildCatClient = wildcatClient;
            }
        }

        /// <summary>
        /// Entry point for incoming message events. It walks message &gt; event &gt; items or
        /// delete. For items with a node attribute, the node is checked against the accounts
        /// manager first. Account nodes are parsed as notifications and dispatched. Other nodes are
        /// treated as maps and, if the map is open, each announced item is fetched by id. Items
        /// with no node attribute are scanned only for welcome notices.
        /// </summary>
        internal void OnEvent(Object sender, MessageEventArgs e)
        {
            IEnumerable<XElement> childElements = e.Message.Elements();
            foreach (XElement element in childElements)
            {
                if (element.Name.LocalName == PUBSUB_EVENT_NODE)
                {
                    IEnumerable<XElement> itemChildElements = element.Elements();
                    foreach (XElement childElement in itemChildElements)
                    {
                        if (childElement.Name.LocalName == PUBSUB_ITEMS_NODE)
                        {
                            // A missing node attribute becomes an empty string. That empty value
                            // sends control to the welcome branch below instead of the account or
                            // map branches.
                            string nodeName = childElement.Attribute(PUBSUB_NODE_ATTRIBUTE) != null ? childElement.Attribute(PUBSUB_NODE_ATTRIBUTE).Value : string.Empty;

                            if (nodeName != string.Empty)
                            {
                                // The node id alone decides whether this is an account feed or a
                                // map feed. A node id that the accounts manager knows is never
                                // treated as a map, even when a map with that id is open.
                                if (_wildCatClient.AccountsManager.IsAccount(nodeName))
                                {
                                    string accountId = nodeName;
                                    IEnumerable<XElement> nodeElement = childElement.Elements();
                                    foreach (XElement item in nodeElement)
                                    {
                                        if (item.Name.LocalName == PUBSUB_ITEM_NODE)
                                        {
                                            IEnumerable<XElement> subnodeChildElements = item.Elements();
                                            foreach (XElement subChildElement in subnodeChildElements)
                                            {
                                                // Only the first entry element of each item is
                                                // handled, because the break after dispatch leaves
                                                // the inner loop. Any further entries in the same
                                                // item are ignored.
                                                if (subChildElement != null && subChildElement.Name.LocalName == NOTIFICATION_ENTRY)
                                                {
                                                    string itemGuid = string.Empty;
                                                    EventNotificationType eventTypeEnum = EventNotificationType.EventNotificationTypeUnknown;
                                                    // The entry's text content is itself an XML
                                                    // document, so it is parsed a second time here.
                                                    // XElement.Parse throws on malformed text, and
                                                    // nothing in this method catches that exception.
                                                    XElement notificationXml = XElement.Parse(subChildElement.Value);
                                                    if (notificationXml != null)
                                                    {
                                                        // A missing type attribute gives an empty string.
                                                        // That matches none of the branches below, so the
                                                        // event stays Unknown and the dispatch switch
                                                        // ignores it.
                                                        string strNotificationType = notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_TYPE) != null ? notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_TYPE).Value : string.Empty;
                                                        // For account notifications, the notification's own
                                                        // id attribute becomes the item id. Depending on the
                                                        // type, it is later treated as a map, item, version
                                                        // or user id.
                                                        itemGuid = notificationXml.Attribute(NOTIFICATION_ID) != null ? notificationXml.Attribute(NOTIFICATION_ID).Value : string.Empty;
                                                        if (strNotificationType == EVENT_TYPE_FILE_SAVED)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeSaveDocument;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_ITEM_CREATED)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeItemCreated;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_ITEM_CHANGED)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeItemChanged;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_ITEM_MOVED)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeItemMoved;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_TAGS_CHANGED)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeTagsChanged;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_VERSION_CHANGED)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeVersionChanged;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_CHECKED_OUT)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeCheckedOut;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_CHECKED_IN)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeCheckedIn;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_UNLOCKED)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeUnlocked;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_VERSION_PROMOTED)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeVersionPromoted;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_ITEM_DELETED)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeItemDeleted;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_VERSION_DELETED)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeVersionDeleted;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_VERSION_CREATED)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeVersionCreated;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_ACL_CHANGED)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeAclChanged;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_USER_ADDED)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeUserAdded;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_ITEM_DESTROYED)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeItemDestroyed;
                                                        }
                                                        else if (strNotificationType == EVENT_TYPE_ITEM_UNDELETED)
                                                        {
                                                            eventTypeEnum = EventNotificationType.EventNotificationTypeItemUndeleted;
                                                        }
                                                    }

                                                    // Called for every entry, including unrecognised
                                                    // ones. Unknown events reach the switch and simply
                                                    // match no case.
                                                    DispatchAccountLevelNotifications(eventTypeEnum, accountId, itemGuid, notificationXml);

                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Any node that is not an account is treated as a map. The
                                    // item ids announced in a map event are only notifications, so
                                    // the payload is fetched with a separate IQ get for each item.
                                    string mapGuid = nodeName;
                                    if (_wildCatClient.ApplicationPresenceManager.IsMapOpened(mapGuid))
                                    {
                                        IEnumerable<XElement> nodeElement = childElement.Elements();
                                        foreach (XElement item in nodeElement)
                                        {
                                            if (item.Name.LocalName == PUBSUB_ITEM_NODE)
                                            {
                                                // The item's id attribute is the delta id. It is
                                                // echoed back in the request so that the service
                                                // returns just that item.
                                                string deltaId = item.Attribute(PUBSUB_ID_ATTRIBUTE).Value;
                                                PubSubIq pubSubIq = new PubSubIq();
                                                pubSubIq.Type = IqType.get;
                                                pubSubIq.SetAttribute(PUBSUB_FROM_ATTRIBUTE, _wildCatClient.ClientJid);
                                                pubSubIq.SetAttribute(PUBSUB_TO_ATTRIBUTE, _wildCatClient.PubSubServiceJid);

                                                Matrix.Xml.XmppXElement list = new Matrix.Xml.XmppXElement(PUBSUB_ITEMS_NODE);
                                                list.SetAttribute(PUBSUB_NODE_ATTRIBUTE, mapGuid);

                                                // The subscription id is added only when the
                                                // sessions manager has one for this map. An empty
                                                // result sends the request without a subid
                                                // attribute.
                                                string subId = _wildCatClient.SessionsManager.FindSubId(mapGuid);
                                                if (subId != string.Empty)
                                                {
                                                    list.SetAttribute(PUBSUB_SUBID_ATTRIBUTE, subId);
                                                }
                                                Matrix.Xml.XmppXElement updateItem = new Matrix.Xml.XmppXElement(PUBSUB_ITEM_NODE);
                                                updateItem.SetAttribute(PUBSUB_ID_ATTRIBUTE, deltaId);
                                                list.Add(updateItem);
                                                pubSubIq.PubSub.Add(list);
                                                // The reply goes to OnGetPayload, which plays the
                                                // delta. Replies come back one IQ at a time, so each
                                                // item is played as its own reply arrives.
                                                _wildCatClient.XMPPClient.IqFilter.SendIq(pubSubIq, OnGetPayload);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Items with no node attribute are handled here, and only welcome
                                // notices are acted on. Every other notification type in this
                                // branch is parsed and then discarded.
                                IEnumerable<XElement> subChildElements = childElement.Elements();
                                foreach (XElement item in subChildElements)
                                {
                                    if (item.Name.LocalName == PUBSUB_ITEM_NODE)
                                    {
                                        IEnumerable<XElement> nodeElements = item.Elements();
                                        foreach (XElement subItem in nodeElements)
                                        {
                                            if (subItem != null && subItem.Name.LocalName == NOTIFICATION_ENTRY)
                                            {
                                                string itemGuid = string.Empty;
                                                EventNotificationType eventTypeEnum = EventNotificationType.EventNotificationTypeUnknown;
                                                XElement notificationXml = XElement.Parse(subItem.Value);
                                                if (notificationXml != null)
                                                {
                                                    string strNotificationType = notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_TYPE) != null ? notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_TYPE).Value : string.Empty;
                                                    // In this branch the id comes from accountRefId, not
                                                    // from the id attribute. It names the account to be
                                                    // welcomed and subscribed to.
                                                    itemGuid = notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_ACCOUNT_REF_ID) != null ? notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_ACCOUNT_REF_ID).Value : string.Empty;
                                                    if (strNotificationType == EVENT_TYPE_WELCOME)
                                                    {
                                                        eventTypeEnum = EventNotificationType.EventNotificationTypeWelcome;
                                                    }

                                                    if (eventTypeEnum == EventNotificationType.EventNotificationTypeWelcome)
                                                    {
                                                        // NotificationHost is the one told of a welcome.
                                                        if (_wildCatClient.NotificationHost != null)
                                                        {
                                                            _wildCatClient.NotificationHost.OnWelcomeMessage(itemGuid);
                                                            // The client subscribes to the account only when a
                                                            // NotificationHost exists. With no host, a welcome
                                                            // notice has no effect at all.
                                                            _wildCatClient.SubscribeToAccount(itemGuid);
                                                        }
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                            }

                        }
                        else if (childElement.Name.LocalName == PUBSUB_DELETE_NODE)
                        {
                            string nodeName = string.Empty;
                            nodeName = childElement.Attribute(PUBSUB_NODE_ATTRIBUTE) != null ? childElement.Attribute(PUBSUB_NODE_ATTRIBUTE).Value : string.Empty;
                            // The delete notice is passed on only when the node id is present, the
                            // map is open in this client and a Host is set. Deletions of nodes for
                            // maps that are not open are ignored.
                            if (nodeName != string.Empty && _wildCatClient.ApplicationPresenceManager.IsMapOpened(nodeName) && _wildCatClient.Host != null)
                            {
                                _wildCatClient.Host.OnDocumentNodeDeleted(nodeName);
                            }
                        }
                        
                    }
                }
            }
        }

        /// <summary>
        /// Routes an account notification to its handler. Several types share a handler: checked
        /// out, checked in and unlocked all become OnItemChanged, and version created and version
        /// changed both refresh the version list. Unknown, and Welcome, which never reaches here,
        /// match no case and do nothing. Only UserAdded uses accountId.
        /// </summary>
        private void DispatchAccountLevelNotifications(EventNotificationType eventType, string accountId, string itemGuid, XElement notificationXml)
        {
            switch (eventType)
            {
                case EventNotificationType.EventNotificationTypeSaveDocument:
                    ProcessDocumentSavedEvent(itemGuid, notificationXml);
                    break;
                case EventNotificationType.EventNotificationTypeItemCreated:
                    ProcessItemAddedEvent(itemGuid, notificationXml);
                    break;
                case EventNotificationType.EventNotificationTypeItemChanged:
                    ProcessItemChangedEvent(itemGuid, notificationXml);
                    break;
                case EventNotificationType.EventNotificationTypeCheckedOut:
                case EventNotificationType.EventNotificationTypeCheckedIn:
                case EventNotificationType.EventNotificationTypeUnlocked:
                    ProcessItemCheckOutChangedEvent(itemGuid);
                    break;
                case EventNotificationType.EventNotificationTypeVersionCreated:
                case EventNotificationType.EventNotificationTypeVersionChanged:
                    ProcessUpdateVersionList(itemGuid);
                    break;
                case EventNotificationType.EventNotificationTypeVersionDeleted:
                    ProcessFileVersionDeleted(itemGuid);
                    break;
                case EventNotificationType.EventNotificationTypeItemDeleted:
                    ProcessDeleteItemEvent(itemGuid, notificationXml);
                    break;
                case EventNotificationType.EventNotificationTypeAclChanged:
                    ProcessAclChangedEvent(itemGuid, notificationXml);
                    break;
                case EventNotificationType.EventNotificationTypeUserAdded:
                    ProcessUserAddedEvent(accountId, itemGuid);
                    break;
                case EventNotificationType.EventNotificationTypeItemMoved:
                    ProcessItemMovedEvent(itemGuid, notificationXml);
                    break;
                case EventNotificationType.EventNotificationTypeVersionPromoted:
                    ProcessVersionPromotedEvent(itemGuid, notificationXml);
                    break;
                case EventNotificationType.EventNotificationTypeItemDestroyed:
                    ProcessItemDestroyedEvent(itemGuid, notificationXml);
                    break;
                case EventNotificationType.EventNotificationTypeItemUndeleted:
                    ProcessItemUndeletedEvent(itemGuid, notificationXml);
                    break;
            }
        }

        /// <summary>
        /// mapGuid is the notification's id. The method collects the ids from every deltas &gt;
        /// delta element and removes them from the pending items the PubSubItemsManager holds for
        /// that map. The host is told the document was saved only when GetProcessedItems then
        /// reports none left. For example, if d1, d2 and d3 were recorded and the save lists d1 and
        /// d2, d3 remains and no notice is sent.
        /// </summary>
        private void ProcessDocumentSavedEvent(string mapGuid, XElement notificationXml)
        {
            List<string> savedDeltaIds = new List<string>();
            savedDeltaIds.Clear();

            foreach (XElement element in notificationXml.Elements())
            {
                if (element.Name.LocalName == NOTIFICATION_DELTAS)
                {
                    foreach (XElement subElement in element.Elements())
                    {
                        if (subElement != null && subElement.Name.LocalName == NOTIFICATION_DELTA)
                        {
                            string deltaId = subElement.Attribute(NOTIFICATION_ID) != null ? subElement.Attribute(NOTIFICATION_ID).Value : string.Empty;
                            // Delta elements without an id are skipped instead of being sent as
                            // empty strings to RemovePubSubItems.
                            if (deltaId != string.Empty)
                            {
                                savedDeltaIds.Add(deltaId);
                            }
                        }
                    }
                }
            }

            // If no ids were found, nothing is removed and OnDocumentSaved is not raised, even if
            // the map has no pending items.
            if (mapGuid != null && mapGuid != string.Empty && savedDeltaIds.Count > 0)
            {
                _wildCatClient.PubSubItemsManager.RemovePubSubItems(mapGuid, savedDeltaIds);

                if (_wildCatClient.NotificationHost != null && _wildCatClient.PubSubItemsManager.GetProcessedItems(mapGuid).Count == 0)
                {
                    _wildCatClient.NotificationHost.OnDocumentSaved(mapGuid);
                }
            }
        }


        /// <summary>
        /// Takes the parent id from the last segment of parentPath. The host is notified only when
        /// that id is non-empty, so a missing path or one ending in "/" suppresses the
        /// notification.
        /// </summary>
        private void ProcessItemAddedEvent(string itemGuid, XElement itemAddedXml)
        {
            if (_wildCatClient.NotificationHost != null)
            {
                string parentPath = itemAddedXml.Attribute(NOTIFICATION_ATTRIBUTE_PATH) != null ? itemAddedXml.Attribute(NOTIFICATION_ATTRIBUTE_PATH).Value : string.Empty;
                string parentId = GetParentIdFromPath(parentPath);
                if (parentId != string.Empty)
                {
                    _wildCatClient.NotificationHost.OnItemAdded(itemGuid, parentId);
                }
            }
        }

        /// <summary>
        /// Shared by the checked-out, checked-in and unlocked events. The host only hears that the
        /// item changed, not which of the three things happened.
        /// </summary>
        private void ProcessItemCheckOutChangedEvent(string itemGuid)
        {
            if (_wildCatClient.NotificationHost != null)
            {
                _wildCatClient.NotificationHost.OnItemChanged(itemGuid);
            }
        }

        /// <summary>
        /// Looks for a property element named syncVersion whose text is an integer. For example, a
        /// property with name "syncVersion" and text 7 leads to OnItemVersionChanged(itemGuid, 7)
        /// and returns early. If no such property exists, or its text does not parse, the plain
        /// OnItemChanged is raised instead.
        /// </summary>
        private void ProcessItemChangedEvent(string itemGuid, XElement notificationXml)
        {
            if (_wildCatClient.NotificationHost != null)
            {
                foreach (XElement element in notificationXml.Elements())
                {
                    if (element.Name.LocalName == NOTIFICATION_PROPERTY)
                    {
                        XAttribute nameAttribute = element.Attribute(NOTIFICATION_PROPERTY_NAME);
                        string name = nameAttribute != null ? nameAttribute.Value : string.Empty;
                        if (name == NOTIFICATION_ATTRIBUTE_SYNC_VERSION)
                        {
                            int syncVersion = 0;
                            // A non-numeric syncVersion does not stop the loop. Later property
                            // elements are still checked, and if none succeed, control falls
                            // through to OnItemChanged.
                            if (int.TryParse(element.Value, out syncVersion))
                            {
                                _wildCatClient.NotificationHost.OnItemVersionChanged(itemGuid, syncVersion);
                                return;
                            }
                        }
                    }
                }
                _wildCatClient.NotificationHost.OnItemChanged(itemGuid);
            }
        }

        /// <summary>
        /// Used for both version-created and version-changed notifications. The id is passed on
        /// unchanged as a map id.
        /// </summary>
        private void ProcessUpdateVersionList(string mapGuid)
        {
            if (_wildCatClient.NotificationHost != null)
            {
                _wildCatClient.NotificationHost.OnVersionListChanged(mapGuid);
            }
        }

        /// <summary>
        /// The notification id is treated as the id of the deleted version.
        /// </summary>
        private void ProcessFileVersionDeleted(string versionId)
        {
            if (_wildCatClient.NotificationHost != null)
            {
                _wildCatClient.NotificationHost.OnVersionDeleted(versionId);
            }
        }

        /// <summary>
        /// Passes on the full parentPath, not a parent id taken from it. A missing attribute sends
        /// an empty path. Unlike the other handlers, the path is read before the host is checked.
        /// </summary>
        private void ProcessAclChangedEvent(string itemId, XElement notificationXml)
        {
            string path = notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_PATH) != null ? notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_PATH).Value : string.Empty;
            if (_wildCatClient.NotificationHost != null)
            {
                _wildCatClient.NotificationHost.OnItemAclChanged(itemId, path);
            }
        }

        /// <summary>
        /// accountId is the node the event arrived on, and userGuid is the notification id.
        /// </summary>
        private void ProcessUserAddedEvent(string accountId, string userGuid)
        {
            if (_wildCatClient.NotificationHost != null)
            {
                _wildCatClient.NotificationHost.OnUserAdded(accountId, userGuid);
            }
        }

        /// <summary>
        /// Takes the last segment of both the new and the old parent path. The host hears of the
        /// move only when those differ. For example, "root/p1" to "root/p2" gives p1 and p2 and
        /// raises OnItemMoved, while "a/p1" to "b/p1" gives p1 both times and is ignored.
        /// </summary>
        private void ProcessItemMovedEvent(string itemId, XElement notificationXml)
        {
            if (_wildCatClient.NotificationHost != null)
            {
                string newParentPath = notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_NEW_PATH) != null ? notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_NEW_PATH).Value : string.Empty;
                string newParentId = GetParentIdFromPath(newParentPath);

                string oldParentPath = notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_OLD_PATH) != null ? notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_OLD_PATH).Value : string.Empty;
                string oldParentId = GetParentIdFromPath(oldParentPath);

                if (oldParentId != newParentId)
                {
                    _wildCatClient.NotificationHost.OnItemMoved(itemId, oldParentId, newParentId);
                }
            }
        }

        /// <summary>
        /// The version attribute is passed as a string. When the attribute is missing it is sent as
        /// empty, not left out.
        /// </summary>
        private void ProcessVersionPromotedEvent(string mapGuid, XElement notificationXml)
        {
            if (_wildCatClient.NotificationHost != null)
            {
                string version = notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_VERSION) != null ? notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_VERSION).Value : string.Empty;
                _wildCatClient.NotificationHost.OnVersionPromoted(mapGuid, version);
            }
        }

        /// <summary>
        /// Unlike item-added, the deletion is reported even when the parent id comes out empty.
        /// </summary>
        private void ProcessDeleteItemEvent(string itemId, XElement notificationXml)
        {
            if (_wildCatClient.NotificationHost != null)
            {
                string path = notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_PATH) != null ? notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_PATH).Value : string.Empty;
                string parentId = GetParentIdFromPath(path);

                _wildCatClient.NotificationHost.OnItemDeleted(itemId, parentId);
            }
        }

        /// <summary>
        /// Same path handling as the delete handler: the parent id is the last path segment and may
        /// be empty.
        /// </summary>
        private void ProcessItemDestroyedEvent(string itemId, XElement notificationXml)
        {
            if (_wildCatClient.NotificationHost != null)
            {
                string path = notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_PATH) != null ? notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_PATH).Value : string.Empty;
                string parentId = GetParentIdFromPath(path);

                _wildCatClient.NotificationHost.OnItemDestroyed(itemId, parentId);
            }
        }

        /// <summary>
        /// Same path handling as the delete and destroy handlers, reported through OnItemUndeleted.
        /// </summary>
        private void ProcessItemUndeletedEvent(string itemId, XElement notificationXml)
        {
            if (_wildCatClient.NotificationHost != null)
            {
                string path = notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_PATH) != null ? notificationXml.Attribute(NOTIFICATION_ATTRIBUTE_PATH).Value : string.Empty;
                string parentId = GetParentIdFromPath(path);

                _wildCatClient.NotificationHost.OnItemUndeleted(itemId, parentId);
            }
        }

        /// <summary>
        /// Returns the text after the last "/" in the path. "root/folder/p7" gives "p7". A path
        /// with no slash returns the whole path, because LastIndexOf gives -1 and Substring(0)
        /// copies everything. A path ending in "/" gives "". An empty path gives "".
        /// </summary>
        private string GetParentIdFromPath(string path)
        {
            string parentId = string.Empty;
            if (path != string.Empty)
            {
                int lastSlashIndex = path.LastIndexOf("/");
                if (lastSlashIndex < path.Length)
                {
                    parentId = path.Substring(lastSlashIndex + 1);
                }
            }
            return parentId;
        }

        /// <summary>
        /// Reply handler for single-item fetches, reached both from live map events and while a map
        /// is opening. For each returned item, the item id is recorded with the PubSubItemsManager
        /// and every delta child is played through the TransactionManager. If the item is the last
        /// one listed when the map was opened, the host is told the map is open.
        /// </summary>
        private void OnGetPayload(Object sender, IqEventArgs e)
        {
            if (e.Iq.Type == IqType.result)
            {
                IEnumerable<XElement> childElements = e.Iq.Elements();
                foreach (XElement xeResponse in childElements)
                {
                    if (xeResponse.Name.LocalName == HEADER_PUBSUB)
                    {
                        IEnumerable<XElement> itemChildElements = xeResponse.Elements();
                        foreach (XElement childElement in itemChildElements)
                        {
                            if (childElement.Name.LocalName == PUBSUB_ITEMS_NODE)
                            {
                                // The node attribute is read without a null check, so a reply
                                // without it throws here.
                                string mapGuid = childElement.Attribute(PUBSUB_NODE_ATTRIBUTE).Value;
                                IEnumerable<XElement> nodeElements = childElement.Elements();
                                foreach (XElement item in nodeElements)
                                {
                                    if (item.Name.LocalName == PUBSUB_ITEM_NODE)
                                    {
                                        string itemGuid = item.Attribute(PUBSUB_ID_ATTRIBUTE) != null ? item.Attribute(PUBSUB_ID_ATTRIBUTE).Value : string.Empty;
                                        // The item is recorded before its deltas are played. The
                                        // saved-document handler later removes these ids and
                                        // raises OnDocumentSaved once none remain.
                                        _wildCatClient.PubSubItemsManager.AddPubSubItem(mapGuid, itemGuid);
                                        IEnumerable<XElement> innerElements = item.Elements();
                                        foreach (XElement innerElement in innerElements)
                                        {
                                            if (innerElement.Name.LocalName == PUBSUB_DELTA_NODE)
                                            {
                                                string deltaId = innerElement.Attribute(PUBSUB_ID_ATTRIBUTE) != null ? innerElement.Attribute(PUBSUB_ID_ATTRIBUTE).Value : string.Empty;
                                                string from = innerElement.Attribute(PUBSUB_FROM_ATTRIBUTE) != null ? innerElement.Attribute(PUBSUB_FROM_ATTRIBUTE).Value : string.Empty;
                                                if (from != string.Empty)
                                                {
                                                    Jid jid = new Jid(from);
                                                    from = jid.User;
                                                }
                                                string deltaText = innerElement.Value;
                                                // Deltas with empty text are skipped. So are deltas
                                                // on a reply with an empty node id, which can only
                                                // happen if the attribute is present but empty.
                                                if (deltaText != string.Empty && mapGuid != string.Empty)
                                                {
                                                    ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Debug, "XMPP", () =>
                                                    {
                                                        return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Debug, string.Format("Received delta from xmpp for map: {0}", mapGuid),
                                                                                                              "XMPP", "Pubsub Events Handler");
                                                    });
                                                    
                                                    bool needsSave = false;
                                                    StringBuilder sb = new StringBuilder();
                                                    // The raw delta text is a fragment. It is wrapped in
                                                    // an ExecuteResponse element with a fixed namespace
                                                    // so that PlayTransaction receives one rooted
                                                    // document.
                                                    sb.Append("<ExecuteResponse xmlns=\"http://schemas.vendor.example/Denali/Model/2005\">");
                                                    sb.Append(deltaText);
                                                    sb.Append("</ExecuteResponse>");
                                                    _wildCatClient.TransactionManager.PlayTransaction(mapGuid, sb.ToString(), deltaId, from, out needsSave);
                                                }
                                            }
                                        }

                                        // This is true only while a map is opening and this item
                                        // is the last one in its item list. Clearing the entry
                                        // first means a later live delta with the same id cannot
                                        // fire the open notice again. Presence is updated before
                                        // OnMapOpened here, which is the reverse of the empty-node
                                        // case in OnGetAllItemsList.
                                        if ((GetLastDeltaForMap(mapGuid) != string.Empty) && GetLastDeltaForMap(mapGuid) == itemGuid && _wildCatClient.Host != null)
                                        {
                                            ClearLastDeltaForMap(mapGuid);
                                            _wildCatClient.Host.OnUpdatePresence(mapGuid);
                                            _wildCatClient.Host.OnMapOpened(mapGuid, true, ApplicationExceptionType.None);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Any reply type other than result, including error, is only logged. A map waiting
                // on this item is never reported as open.
                ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Error, "XMPP", () =>
                {
                    return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Error, "Unable to get delta",
                                                                          "XMPP", "Pubsub Events Handler");
                });
            }
        }

        /// <summary>
        /// Reply to a publish request. The IQ id is taken as the transaction id, and long.Parse
        /// throws if it is not numeric. On success the TransactionManager is told the transaction
        /// was published. On any other reply type it is reported as failed, with empty strings for
        /// the two extra arguments.
        /// </summary>
        internal void OnPublishItem(Object sender, IqEventArgs e)
        {
            string transactionId = e.Iq.GetAttribute("id");
            // A reply with no id attribute is ignored completely. Neither success nor failure
            // reaches the TransactionManager.
            if (transactionId != null)
            {
                long id = long.Parse(transactionId);
                if (e.Iq.Type == IqType.result)
                {
                    ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Debug, "XMPP", () =>
                    {
                        return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Debug, string.Format("Received confirmation that delta was published with id: {0}", transactionId),
                                                                              "XMPP", "Pubsub Events Handler");
                    });
                    _wildCatClient.TransactionManager.OnTransactionPublished(id);
                }
                else
                {
                    ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Error, "XMPP", () =>
                    {
                        return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Error, "Error publishing delta",
                                                                              "XMPP", "Pubsub Events Handler");
                    });
                    _wildCatClient.TransactionManager.OnTransactionPublishFailed(id, string.Empty, string.Empty);
                }
            }
        }


        /// <summary>
        /// Reply to a map subscription. On error the host gets a failed OnMapOpened. On success the
        /// session is registered, presence is sent both for this map and for all open maps, and the
        /// full item list is requested. OnGetAllItemsList continues the opening from there.
        /// </summary>
        internal void OnSubscribeToMapNode(Object sender, IqEventArgs e)
        {
            string mapGuid = string.Empty;
            string subId = string.Empty;
            // The map id and subid come from the subscription element inside the reply. If neither
            // a subscription nor a retract element is found, both stay empty and nothing below
            // happens.
            GetMapGuidAndSubIdFromIqResponse(e, ref mapGuid, ref subId);
            if (e.Iq.Type == IqType.error)
            {
                if (mapGuid != null && mapGuid != string.Empty)
                {
                    ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Error, "XMPP", () =>
                    {
                        return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Error, string.Format("Error subscribing to map {0} : {1}", mapGuid, XmppUtilities.GetErrorTextFromIqError(e.Iq)),
                                                                              "XMPP", "Pubsub Events Handler");
                    });
                    if (_wildCatClient.Host != null)
                    {
                        _wildCatClient.Host.OnMapOpened(mapGuid, false, ApplicationExceptionType.XmppSubscribeFailed);
                    }
                }
            }
            else if (e.Iq.Type == IqType.result)
            {
                if (mapGuid != null && mapGuid != string.Empty)
                {
                    ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Debug, "XMPP", () =>
                    {
                        return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Debug, string.Format("Finished subscribing to map: {0}", mapGuid),
                                                                              "XMPP", "Pubsub Events Handler");
                    });
                    // An id that the accounts manager knows gets no session or presence, but the
                    // item-list request below is still sent for it.
                    if (!_wildCatClient.AccountsManager.IsAccount(mapGuid))
                    {
                        _wildCatClient.SessionsManager.AddSessions(mapGuid, subId);
                        // The single-map overload sends a bare presence element carrying the map
                        // id and display name. The second call rebuilds the XHTML presence that
                        // lists every open map.
                        SendPresence(mapGuid, _wildCatClient.DisplayName);
                        SendPresence(_wildCatClient.DisplayName);
                    }

                    PubSubIq pubSubIq = new PubSubIq();
                    pubSubIq.Type = IqType.get;
                    pubSubIq.SetAttribute(PUBSUB_FROM_ATTRIBUTE, _wildCatClient.ClientJid);
                    pubSubIq.SetAttribute(PUBSUB_TO_ATTRIBUTE, _wildCatClient.PubSubServiceJid);

                    Matrix.Xml.XmppXElement list = new Matrix.Xml.XmppXElement(PUBSUB_ITEMS_NODE);
                    list.SetAttribute(PUBSUB_NODE_ATTRIBUTE, mapGuid);
                    list.SetAttribute(PUBSUB_SUBID_ATTRIBUTE, subId);
                    pubSubIq.PubSub.Add(list);
                    // The subid from the reply is attached to the item-list request.
                    // OnGetAllItemsList then records the last item and fetches each payload.
                    _wildCatClient.XMPPClient.IqFilter.SendIq(pubSubIq, OnGetAllItemsList);
                }
            }
        }

        /// <summary>
        /// Reply to an account subscription. Success and failure are both only logged; the host is
        /// not told about either.
        /// </summary>
        internal void OnSubscribeToAccountNode(Object sender, IqEventArgs e)
        {
            string accountGuid = string.Empty;
            string subId = string.Empty;
            GetMapGuidAndSubIdFromIqResponse(e, ref accountGuid, ref subId);
            if (e.Iq.Type == IqType.error)
            {
                if (accountGuid != null && accountGuid != string.Empty)
                {
                    ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Error, "XMPP", () =>
                    {
                        return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Error, string.Format("Error subscribing to account {0} : {1}", accountGuid, XmppUtilities.GetErrorTextFromIqError(e.Iq)),
                                                                              "XMPP", "Pubsub Events Handler");
                    });
                }
            }
            else if (e.Iq.Type == IqType.result)
            {
                if (accountGuid != null && accountGuid != string.Empty)
                {
                    ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Debug, "XMPP", () =>
                    {
                        return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Debug, string.Format("Finished subscribing to account: {0}", accountGuid),
                                                                              "XMPP", "Pubsub Events Handler");
                    });
                }
            }
        }

        /// <summary>
        /// Reply to the full item-list request sent after a map subscription. It first walks the
        /// items so that the last id is left in _lastDeltaInQueue, and then requests each item's
        /// payload. If the node has no items, the host is told straight away that the map is open.
        /// </summary>
        private void OnGetAllItemsList(Object sender, IqEventArgs e)
        {
            if (e.Iq.Type == IqType.result)
            {
                IEnumerable<XElement> childElements = e.Iq.Elements();
                foreach (XElement xeResponse in childElements)
                {
                    if (xeResponse.Name.LocalName == HEADER_PUBSUB)
                    {
                        IEnumerable<XElement> itemChildElements = xeResponse.Elements();
                        foreach (XElement childElement in itemChildElements)
                        {
                            if (childElement.Name.LocalName == PUBSUB_ITEMS_NODE)
                            {
                                string mapGuid = childElement.Attribute(PUBSUB_NODE_ATTRIBUTE).Value;
                                IEnumerable<XElement> nodeElements = childElement.Elements();
                                foreach (XElement item in nodeElements)
                                {
                                    if (item.Name.LocalName == PUBSUB_ITEM_NODE)
                                    {
                                        // Every item overwrites the stored value, so after the
                                        // loop it holds the id of the last item in document order.
                                        // For example, items d1, d2 and d3 leave d3, and
                                        // OnGetPayload reports the map as open when d3's payload
                                        // arrives.
                                        string itemGuid = item.Attribute(PUBSUB_ID_ATTRIBUTE).Value;
                                        SetLastDeltaForMap(mapGuid, itemGuid);
                                    }
                                }
                                // SetLastDeltaForMap ignores account nodes, so an account node
                                // always ends up in the else branch even if it has items.
                                if (GetLastDeltaForMap(mapGuid) != string.Empty)
                                {
                                    foreach (XElement item in nodeElements)
                                    {
                                        if (item.Name.LocalName == PUBSUB_ITEM_NODE)
                                        {
                                            string itemGuid = item.Attribute(PUBSUB_ID_ATTRIBUTE).Value;
                                            // One request is sent per item, and each reply is
                                            // handled separately by OnGetPayload.
                                            GetPayloadForDeltaId(mapGuid, itemGuid);
                                        }
                                    }
                                }
                                else
                                {
                                    if (_wildCatClient.Host != null)
                                    {
                                        // This runs when the node had no items, or when the node
                                        // is an account. With no payloads to wait for, the map is
                                        // reported as open first and presence is updated after.
                                        _wildCatClient.Host.OnMapOpened(mapGuid, true, ApplicationExceptionType.None);
                                        _wildCatClient.Host.OnUpdatePresence(mapGuid);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Error, "XMPP", () =>
                {
                    return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Error, "Error getting all items list",
                                                                          "XMPP", "Pubsub Events Handler");
                });
            }
        }

        /// <summary>
        /// Builds and sends an IQ get for a single item of a map node. It includes the subscription
        /// id when the sessions manager has one, and the reply goes to OnGetPayload. It builds the
        /// same request as the map-event branch of OnEvent.
        /// </summary>
        private void GetPayloadForDeltaId(string mapGuid, string deltaId)
        {
            PubSubIq pubSubIq = new PubSubIq();
            pubSubIq.Type = IqType.get;
            pubSubIq.SetAttribute(PUBSUB_FROM_ATTRIBUTE, _wildCatClient.ClientJid);
            pubSubIq.SetAttribute(PUBSUB_TO_ATTRIBUTE, _wildCatClient.PubSubServiceJid);

            Matrix.Xml.XmppXElement list = new Matrix.Xml.XmppXElement(PUBSUB_ITEMS_NODE);
            list.SetAttribute(PUBSUB_NODE_ATTRIBUTE, mapGuid);

            string subId = _wildCatClient.SessionsManager.FindSubId(mapGuid);
            if (subId != string.Empty)
            {
                list.SetAttribute(PUBSUB_SUBID_ATTRIBUTE, subId);
            }
            Matrix.Xml.XmppXElement item = new Matrix.Xml.XmppXElement(PUBSUB_ITEM_NODE);
            item.SetAttribute(PUBSUB_ID_ATTRIBUTE, deltaId);
            list.Add(item);
            pubSubIq.PubSub.Add(list);
            _wildCatClient.XMPPClient.IqFilter.SendIq(pubSubIq, OnGetPayload);
        }

        /// <summary>
        /// Reply to an unsubscribe request. The map id is found by looking up the IQ id in the
        /// asynchronous command tracker, and that entry is then removed. If the id is missing or
        /// unknown, the map id stays empty or whatever the tracker returns, and the host is still
        /// notified.
        /// </summary>
        internal void OnUnSubscribeFromNode(Object sender, IqEventArgs e)
        {
            string mapGuid = string.Empty;
            string transactionId = e.Iq.GetAttribute("id");
            if (transactionId != null && transactionId != string.Empty)
            {
                mapGuid = _wildCatClient.XMPPAsynchronousCommandsManager.GetMapGuidForCommand(transactionId);
                _wildCatClient.XMPPAsynchronousCommandsManager.RemoveCommandId(transactionId);
            }
            if (e.Iq.Type == IqType.error)
            {
                ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Error, "XMPP", () =>
                {
                    return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Error, string.Format("Error unsubscribing from map: {0} : {1}", mapGuid, XmppUtilities.GetErrorTextFromIqError(e.Iq)),
                                                                          "XMPP", "Pubsub Events Handler");
                });
                if (_wildCatClient.Host != null)
                {
                    _wildCatClient.Host.OnMapClosed(mapGuid, false, ApplicationExceptionType.XmppUnsubscribeFailed);
                }
            }
            else if (e.Iq.Type == IqType.result)
            {
                ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Debug, "XMPP", () =>
                {
                    return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Debug, string.Format("Finished unsubscribing from map: {0}", mapGuid),
                                                                          "XMPP", "Pubsub Events Handler");
                });
                // Presence is resent before the host is told. SendPresence lists the maps the
                // presence manager reports as open at the time of this call.
                SendPresence(_wildCatClient.DisplayName);
                if (_wildCatClient.Host != null)
                {
                    _wildCatClient.Host.OnMapClosed(mapGuid, true, ApplicationExceptionType.None);
                }
            }
        }

        /// <summary>
        /// Reply to a map node creation. The map id comes from the command tracker, keyed by IQ id.
        /// On success the client subscribes and OnSubscribeToMapNode continues the opening. On
        /// error the host gets a failed OnMapOpened with the create-node error type.
        /// </summary>
        internal void OnCreateMapNode(Object sender, IqEventArgs e)
        {
            string mapGuid = string.Empty;
            string transactionId = e.Iq.GetAttribute("id") ?? string.Empty;
            if (transactionId != string.Empty)
            {
                mapGuid = _wildCatClient.XMPPAsynchronousCommandsManager.GetMapGuidForCommand(transactionId);
                _wildCatClient.XMPPAsynchronousCommandsManager.RemoveCommandId(transactionId);
            }
            if (e.Iq.Type == IqType.result)
            {
                if (mapGuid != null && mapGuid != string.Empty)
                {
                    ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Debug, "XMPP", () =>
                    {
                        return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Debug, string.Format("Finished creating subscription node for map: {0}", mapGuid),
                                                                              "XMPP", "Pubsub Events Handler");
                    });

                    // This is the first link of the opening chain: subscribe, then fetch the item
                    // list, then fetch each payload.
                    _wildCatClient.PubSubManager.Subscribe(_wildCatClient.PubSubServiceJid, mapGuid, _wildCatClient.ClientJid, OnSubscribeToMapNode);
                }
            }
            else
            {
                if (e.Iq.Type == IqType.error)
                {
                    if (mapGuid != null && mapGuid != string.Empty)
                    {
                        ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Error, "XMPP", () =>
                        {
                            return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Error, string.Format("Error creating subscription to map: {0} : {1}", mapGuid, XmppUtilities.GetErrorTextFromIqError(e.Iq)),
                                                                                  "XMPP", "Pubsub Events Handler");
                        });
                        if (_wildCatClient.Host != null)
                        {
                            _wildCatClient.Host.OnMapOpened(mapGuid, false, ApplicationExceptionType.XmppSubscribeCreateNodeFailed);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same as OnCreateMapNode but for an account node. A successful creation subscribes with
        /// OnSubscribeToAccountNode. An error is only logged, and the host is not told.
        /// </summary>
        internal void OnCreateAccountNode(Object sender, IqEventArgs e)
        {
            string accountGuid = string.Empty;
            string transactionId = e.Iq.GetAttribute("id") ?? string.Empty;
            if (transactionId != string.Empty)
            {
                accountGuid = _wildCatClient.XMPPAsynchronousCommandsManager.GetMapGuidForCommand(transactionId);
                _wildCatClient.XMPPAsynchronousCommandsManager.RemoveCommandId(transactionId);
            }
            if (e.Iq.Type == IqType.result)
            {
                if (accountGuid != null && accountGuid != string.Empty)
                {
                    ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Debug, "XMPP", () =>
                    {
                        return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Debug, string.Format("Finished creating subscription node for account: {0}", accountGuid),
                                                                              "XMPP", "Pubsub Events Handler");
                    });

                    _wildCatClient.PubSubManager.Subscribe(_wildCatClient.PubSubServiceJid, accountGuid, _wildCatClient.ClientJid, OnSubscribeToAccountNode);
                }
            }
            else
            {
                if (e.Iq.Type == IqType.error)
                {
                    if (accountGuid != null && accountGuid != string.Empty)
                    {
                        ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Error, "XMPP", () =>
                        {
                            return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Error, string.Format("Error creating subscription to account: {0} : {1}", accountGuid, XmppUtilities.GetErrorTextFromIqError(e.Iq)),
                                                                                  "XMPP", "Pubsub Events Handler");
                        });
                    }
                }
            }
        }


        internal void OnDeletenode(Object sender, IqEventArgs e)
        {
        }

        /// <summary>
        /// Reads the node id from the "node" attribute of the reply's configure element. On success
        /// it claims ownership with this client's JID and subscribes without a reply handler.
        /// </summary>
        internal void OnRequestNodeConfiguration(Object sender, IqEventArgs e)
        {
            // The node id is taken from the first configure element, searched at any depth, that
            // has a node attribute. If none has one, mapGuid stays null and is passed to both
            // calls below as it is.
            string mapGuid = null;
            foreach (XElement configureElement in e.Iq.Descendants())
            {
                if (configureElement.Name.LocalName == PUBSUB_CONFIGURE_NODE && configureElement.Attribute(PUBSUB_NODE_ATTRIBUTE) != null)
                {
                    mapGuid = configureElement.Attribute(PUBSUB_NODE_ATTRIBUTE).Value;
                    break;
                }
            }
            if (e.Iq.Type == IqType.result)
            {
                // A submitted data form with one JID field naming this client as the node owner.
                // Its reply goes to OnSetOwnership.
                Data data = new Data(FormType.submit);
                Field ownerField = new Field(PUBSUB_NODE_OWNER_FIELD, PUBSUB_NODE_OWNER_DESCRIPTION, FieldType.JidSingle);
                ownerField.AddValue((string)_wildCatClient.ClientJid);
                data.AddField(ownerField);

                _wildCatClient.PubSubManager.SubmitNodeConfiguration(_wildCatClient.PubSubServiceJid, mapGuid, data, OnSetOwnership);

                // The subscription is sent right after the configuration, without waiting for
                // OnSetOwnership, and with no reply handler.
                _wildCatClient.PubSubManager.Subscribe(_wildCatClient.PubSubServiceJid, mapGuid, _wildCatClient.ClientJid);
            }
        }

        internal void OnSetOwnership(Object sender, IqEventArgs e)
        {
        }

        /// <summary>
        /// Scans each child node of the IQ with its own XmlReader and takes node and subid from the
        /// first subscription element, or only node from a retract element, in which case subid is
        /// set to empty. The break leaves only the reader loop, so a later child node can overwrite
        /// the values. GetAttribute returns null when an attribute is absent, which is why callers
        /// check for null.
        /// </summary>
        private void GetMapGuidAndSubIdFromIqResponse(IqEventArgs e, ref string mapGuid, ref string subId)
        {
            IEnumerable<XNode> nodeElements = e.Iq.Nodes();
            XmlReader xmlReader;
            foreach (XNode node in nodeElements)
            {
                xmlReader = node.CreateReader();
                while (xmlReader.Read())
                {
                    // Compares xmlReader.Name, which is the qualified name. An element written
                    // with a namespace prefix would not match.
                    if (xmlReader.Name == PUBSUB_SUBSCRIPTION_NODE)
                    {
                        mapGuid = xmlReader.GetAttribute(PUBSUB_NODE_ATTRIBUTE);
                        subId = xmlReader.GetAttribute(PUBSUB_SUBID_ATTRIBUTE);
                        break;
                    }
                    if (xmlReader.Name == PUBSUB_RETRACT_NODE)
                    {
                        mapGuid = xmlReader.GetAttribute(PUBSUB_NODE_ATTRIBUTE);
                        subId = string.Empty;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same reader scan as GetMapGuidAndSubIdFromIqResponse, but for a purge element. It
        /// returns empty when none is found, and null when a purge element lacks the node
        /// attribute.
        /// </summary>
        private string GetDocumentGuidFromPurgeResponse(IqEventArgs e)
        {
            string mapGuid = string.Empty;
            IEnumerable<XNode> nodeElements = e.Iq.Nodes();
            XmlReader xmlReader;
            foreach (XNode node in nodeElements)
            {
                xmlReader = node.CreateReader();
                while (xmlReader.Read())
                {
                    if (xmlReader.Name == PUBSUB_PURGE_NODE)
                    {
                        mapGuid = xmlReader.GetAttribute(PUBSUB_NODE_ATTRIBUTE);
                        break;
                    }
                }
            }

            return mapGuid;
        }

        /// <summary>
        /// Sends a bare presence element in the client namespace, with the map id in its id
        /// attribute and the display name in its name attribute. A null map id or name sends
        /// nothing. It is also skipped silently when there is no XMPP client.
        /// </summary>
        private void SendPresence(string mapGuid, string displayName)
        {
            if (mapGuid == null || displayName == null)
            {
                return;
            }
            XmppXElement element = new XmppXElement(XMLNS_JABBER_CLIENT, PRESENCE_TAG);
            element.SetAttribute(PRESENCE_ID_ATTRIBUTE, mapGuid);
            element.SetAttribute(PRESENCE_DISPLAY_NAME_ATTRIBUTE, displayName);
            if (_wildCatClient.XMPPClient != null)
            {
                _wildCatClient.XMPPClient.Send(element);
            }
        }

        /// <summary>
        /// Sends one presence whose XHTML-IM body is a heading with the client's DisplayName
        /// followed by an ordered list, with one li per open map. For two open maps where the
        /// second is read-only, the list holds li id="A" and li id="B" class="read". The header
        /// always uses _wildCatClient.DisplayName.
        /// </summary>
        internal void SendPresence(string displayName)
        {
            Presence presence = new Presence(PresenceType.unknown);
            XmppXElement html = new XmppXElement("http://jabber.org/protocol/xhtml-im", "html");
            XmppXElement body = new XmppXElement("http://www.w3.org/1999/xhtml", "body");
            XmppXElement list = new XmppXElement(ORDERED_LIST_ELEMENTNAME);

            XmppXElement header = new XmppXElement(HEADER_ELEMENTNAME);
            header.Add(_wildCatClient.DisplayName);

            // The count is read again on every pass, so the loop follows whatever the presence
            // manager reports while it runs.
            for (int i = 0; i < _wildCatClient.ApplicationPresenceManager.GetOpenedMapsCount(); i++)
            {
                string mapGuid = string.Empty;
                bool bReadOnly = false;
                // Indexes for which GetOpenMapInfoAtIndex returns false are left out of the list
                // rather than sent as empty entries.
                if (_wildCatClient.ApplicationPresenceManager.GetOpenMapInfoAtIndex(i, ref mapGuid, ref bReadOnly))
                {
                    XmppXElement mapItem = new XmppXElement(LIST_ELEMENT_ELEMENTNAME);
                    mapItem.SetAttribute(PRESENCE_ID_ATTRIBUTE, mapGuid);
                    if (bReadOnly)
                    {
                        mapItem.SetAttribute(PRESENCE_CLASS_ATTRIBUTE, READ_ONLY_VALUE);
                    }
                    list.Add(mapItem);
                }
            }

            body.Add(header);
            body.Add(list);
            html.Add(body);
            presence.Add(html);
            if (_wildCatClient.XMPPClient != null)
            {
                _wildCatClient.XMPPClient.Send(presence);
            }
        }

        /// <summary>
        /// Reply to an item retraction. The map id comes from the command tracker, keyed by IQ id.
        /// Success is logged and reported through OnRetractedItems. Errors are only logged, and the
        /// host is not told about them.
        /// </summary>
        internal void OnItemsRetracted(Object sender, IqEventArgs e)
        {
            string mapGuid = string.Empty;
            string transactionId = e.Iq.GetAttribute("id");
            if (transactionId != string.Empty)
            {
                mapGuid = _wildCatClient.XMPPAsynchronousCommandsManager.GetMapGuidForCommand(transactionId);
                _wildCatClient.XMPPAsynchronousCommandsManager.RemoveCommandId(transactionId);
            }

            if (e.Iq.Type == IqType.error)
            {
                if (mapGuid != null && mapGuid != string.Empty)
                {
                    ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Error, "XMPP", () =>
                    {
                        return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Error, string.Format("Error retracting items from map {0} : {1}", mapGuid, XmppUtilities.GetErrorTextFromIqError(e.Iq)),
                                                                              "XMPP", "Pubsub Events Handler");
                    });
                }
            }
            else if (e.Iq.Type == IqType.result)
            {
                if (mapGuid != null && mapGuid != string.Empty)
                {
                    ClientLogManager.LogWriter.Log(Elnerex.IO.Log.LogLevel.Debug, "XMPP", () =>
                    {
                        return Elnerex.IO.Log.LogFormatter.LogWithDescription(Elnerex.IO.Log.LogLevel.Debug, string.Format("Finished retracting items from map: {0}", mapGuid),
                                                                              "XMPP", "Pubsub Events Handler");
                    });
                    if (_wildCatClient.Host != null)
                    {
                        _wildCatClient.Host.OnRetractedItems(mapGuid, true, ApplicationExceptionType.None);
                    }
                }
            }
        }

        /// <summary>
        /// Only writes a trace line for the outcome. Nothing in the reply is read.
        /// </summary>
        internal void OnGetAffiliationList(Object sender, IqEventArgs e)
        {
            if (e.Iq.Type == IqType.result)
            {
               System.Diagnostics.Trace.WriteLine("Request affiliation succeded");
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("Request affiliation failed");
            }
        }

        internal void OnSendSaveNotification(Object sender, IqEventArgs e)
        {
        }

        /// <summary>
        /// Stores or replaces the last-item id for a map. Account ids are ignored, so
        /// GetLastDeltaForMap keeps returning empty for them.
        /// </summary>
        private void SetLastDeltaForMap(string mapGuid, string lastDeltaGuid)
        {
            if (!_wildCatClient.AccountsManager.IsAccount(mapGuid))
            {
                if (_lastDeltaInQueue.ContainsKey(mapGuid))
                {
                    _lastDeltaInQueue[mapGuid] = lastDeltaGuid;
                }
                else
                {
                    _lastDeltaInQueue.Add(mapGuid, lastDeltaGuid);
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the map has no entry. Callers treat that empty value as
        /// "not waiting for a final payload".
        /// </summary>
        private string GetLastDeltaForMap(string mapGuid)
        {
            string lastDeltaGuid = string.Empty;
            if (_lastDeltaInQueue.ContainsKey(mapGuid))
            {
                lastDeltaGuid = _lastDeltaInQueue[mapGuid];
            }
            return lastDeltaGuid;
        }

        /// <summary>
        /// Called once the final payload has been played. Removing the entry stops later payloads
        /// from raising OnMapOpened again.
        /// </summary>
        private void ClearLastDeltaForMap(string mapGuid)
        {
            if (_lastDeltaInQueue.ContainsKey(mapGuid))
            {
                _lastDeltaInQueue.Remove(mapGuid);
            }
        }
    }
}
