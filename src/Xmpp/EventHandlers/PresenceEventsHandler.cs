/*
 * Turns incoming presence stanzas into ApplicationPresenceManager updates and tells the host which
 * maps changed. For an available presence it first clears the sender from every map, then re-adds
 * the sender to each map listed in the stanza body, and finally calls Host.OnUpdatePresence for
 * each map left in the changed list. Because the manager toggles changed maps, only maps the
 * sender joined or left produce a notification.
 */
using Matrix;
using Matrix.Xml;
using Matrix.Xml.Schema;
using Matrix.Xmpp;
using Matrix.Xmpp.Client;
using Matrix.Xmpp.Muc;
using System.Collections.Generic;
using System.Xml;

namespace Elnerex.Wildcat.AceClient.Xmpp.EventHandlers
{
    internal class PresenceEventsHandler
    {
        private const string PRESENCE_ID_ATTRIBUTE = "id";
        private const string PRESENCE_DISPLAY_NAME_ATTRIBUTE = "name";
        private const string PRESENCE_USER_NAME_ATTRIBUTE = "from";
        private const string PRESENCE_LIST_ITEM = "li";
        private const string PRESENCE_HEADER = "h1";
        private const string PRESENCE_CLASS_ATTRIBUTE = "class";
        private const string READ_ONLY_VALUE = "read";

        /// <summary>
        /// Set only when a non-null client is given; the handlers use it without further checks.
        /// </summary>
        private WildcatClient _wildcatClient = null;
        internal PresenceEventsHandler(WildcatClient wildcatClient)
        {
            if (wildcatClient != null)
            {
                this._wildcatClient = wildcatClient;
            }
        }

        /// <summary>
        /// Processes the available presence notification
        /// </summary>
        internal void OnAvailablePresence(object sender, PresenceEventArgs e)
        {
            string mapGuid = "";
            string displayName = "";

            string userName = e.Presence.GetAttribute(PRESENCE_USER_NAME_ATTRIBUTE);
            if (userName != null)
            {
                // Must run before parsing: it resets the changed-map list and removes the sender
                // everywhere, so any map not listed again stays marked as left.
                _wildcatClient.ApplicationPresenceManager.ClearOldPresence(userName);

                bool isReadOnly;                                
                XmlReader readerPresence = e.Presence.CreateReader();
                while (readerPresence.Read())
                {                    
                    // Document order matters here. The h1 text becomes the display name for the li
                    // elements after it, and li elements before any h1 get an empty name. The
                    // extra Read moves onto the header's text.
                    if ((readerPresence.Name == PRESENCE_HEADER) && (readerPresence.IsStartElement()))
                    {
                        if (readerPresence.Read())
                        {
                            displayName = readerPresence.Value;
                        }
                    }
                    else if ((readerPresence.Name == PRESENCE_LIST_ITEM) && (readerPresence.IsStartElement()))
                    {
                        // process each presence
                        mapGuid = readerPresence.GetAttribute(PRESENCE_ID_ATTRIBUTE);
                        string valueClass = readerPresence.GetAttribute(PRESENCE_CLASS_ATTRIBUTE);
                        // A class of exactly "read" marks the map read-only; any other value, or
                        // no class attribute, means editable.
                        if ((valueClass != string.Empty) && (valueClass == READ_ONLY_VALUE))
                        {
                            isReadOnly = true;
                        }
                        else
                        {
                            isReadOnly = false;
                        }

                        // A li element without an id attribute is skipped.
                        if ((mapGuid != null) && (_wildcatClient.ApplicationPresenceManager != null) ) 
                        {
                            _wildcatClient.ApplicationPresenceManager.AddPresence(mapGuid,
                                                                               userName,
                                                                               displayName,
                                                                               isReadOnly);
                        }                  
                    }
                }
                // Runs once after the whole body is parsed. If no li was found, every map the
                // sender was in is reported.
                NotifyUpdatePresence();
            }
        }
        /// <summary>
        /// Processes the unavailable presence notification
        /// </summary>
        internal void OnUnavailablePresence(object sender, PresenceEventArgs e)
        {
            string userName = e.Presence.GetAttribute(PRESENCE_USER_NAME_ATTRIBUTE);
            // Removes the sender from every map and reports each of them; an unavailable presence
            // has no map list to re-add.
            if (userName != string.Empty)
            {
                _wildcatClient.ApplicationPresenceManager.ClearOldPresence(userName);
                NotifyUpdatePresence();
            }
        }

        /// <summary>
        /// Reads the live changed list without clearing it; the next ClearOldPresence resets it.
        /// Nothing is sent when Host is null.
        /// </summary>
        private void NotifyUpdatePresence()
        {
            if (_wildcatClient.Host != null)
            {
                List<string> changedMaps = _wildcatClient.ApplicationPresenceManager.GetChangedPresenceMaps();
                foreach (string mapGuid in changedMaps)
                {
                    _wildcatClient.Host.OnUpdatePresence(mapGuid);
                }
            }
        }
    }
}
