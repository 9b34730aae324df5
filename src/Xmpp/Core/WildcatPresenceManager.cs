/*
 * Tracks which members have which maps open and exchanges this through XHTML-IM presence stanzas,
 * storing everything in one MembersPresenceInMaps. SendPresenceData writes the local user's
 * entries as a body holding an h1 with the display name and an ol of li elements, one per map.
 * OnAvailablePresence parses the same shape from incoming presences and replaces the sender's
 * earlier entries, and OnUnavailablePresence drops them all. Each map whose membership changes is
 * reported once through OnPresenceChanged. Local entries use a Jid built from
 * XmppServices.UserName alone.
 */
namespace Elnerex.Wildcat.AceClient.Xmpp.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Matrix;
    using Matrix.Xml;
    using Matrix.Xmpp;
    using Matrix.Xmpp.Base;
    using Matrix.Xmpp.Client;
    using Matrix.Xmpp.XHtmlIM;

    using Presence = Matrix.Xmpp.Client.Presence;

    internal class WildcatPresenceManager : WildcatXmppObject
    {
        private bool _disposed;
        private readonly PresenceManager _presenceManager;
        private readonly MembersPresenceInMaps _membersPresenceInMaps = new MembersPresenceInMaps();

        public WildcatPresenceManager()
        {
            _presenceManager = new PresenceManager(XmppClient);
            AddEventHandlers();
        }

        public Action<string> OnPresenceChanged { get; set; }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    OnPresenceChanged = null;
                    RemoveEventHandlers();
                    _presenceManager.Dispose();    
                }
                _disposed = true;
            }
            base.Dispose(disposing);
        }

        public string DisplayName { get; set; }

        public bool IsMapOpenedByCurrentUser(string mapGuid)
        {
            return _membersPresenceInMaps.IsLocalUserPresent(mapGuid);
        }

        private void AddEventHandlers()
        {
            _presenceManager.OnAvailablePresence += OnAvailablePresence;
            _presenceManager.OnUnavailablePresence += OnUnavailablePresence;
        }

        private void RemoveEventHandlers()
        {
            _presenceManager.OnAvailablePresence -= OnAvailablePresence;
            _presenceManager.OnUnavailablePresence -= OnUnavailablePresence;
        }

        public IEnumerable<string> GetPresentMembersGuids(string mapGuid, bool includeOwnPresence)
        {
            // With includeOwnPresence the filter is null. Otherwise only JIDs with a server part
            // are kept, which drops local entries because those are built with a null server.
            return _membersPresenceInMaps.GetPresentMembersGuids(mapGuid, includeOwnPresence ? (Func<Jid, bool>) (null) : (jid) => jid.Server != null);
        }

        public void AddLocalPresence(string mapGuid, bool isReadOnly)
        {
            // This only updates the local store; SendPresenceData must be called to tell other
            // members.
            var jid = new Jid(XmppServices.UserName, null, null);
            _membersPresenceInMaps.AddPresence(mapGuid, jid, DisplayName, isReadOnly);
        }

        public bool RemoveLocalPresence(string mapGuid)
        {
            return _membersPresenceInMaps.RemovePresence(mapGuid, new Jid(XmppServices.UserName, null, null));
        }

        public void SendPresenceData()
        {
            var body = new Body();
            var ns = body.Name.Namespace;
            // For one read-only map the body becomes: h1 with the display name, then ol class
            // "maps" containing li id "map-guid" class "read". Entries that are not read-only get
            // no class attribute.
            var ol = new XmppXElement(ns + "ol", new XAttribute("class", "maps"));
            foreach (var openedMap in _membersPresenceInMaps.GetLocalPresence())
            {
                var li = new XmppXElement(ns + "li", new XAttribute("id", openedMap.Key));
                if (openedMap.Value.ReadOnly)
                {
                    li.SetAttribute("class", "read");
                }
                ol.Add(li);
            }
            body.Add(new XmppXElement(ns + "h1", DisplayName));
            body.Add(ol);
            var html = new Html();
            html.Add(body);
            var presence = new Presence(PresenceType.Available);
            presence.Add(html);

            LogWriter.LogDebugInfo("Sending presence info", "Presence Event Handler", AceClientLogCategory.Xmpp);
            
            XmppClient.Send(presence);
        }

        private void OnAvailablePresence(object sender, PresenceEventArgs e)
        {
            var presence = e.Presence;
            var jid = presence.From;
            // All of the sender's earlier entries are removed first, so maps left out of this
            // presence count as closed. The returned set starts with the maps affected by that
            // removal.
            var presenceChangedInMaps = _membersPresenceInMaps.RemovePresence(jid);
            try
            {
                XElement body = presence.Descendants().FirstOrDefault(item => item.Name.LocalName == "body");
                if (body == null)
                {
                    // A presence without a body, or without the h1 or ol, leaves the sender absent
                    // from every map. The finally block still reports that removal.
                    return;
                }

                var displayNameElement = body.Elements().FirstOrDefault(item => item.Name.LocalName  == "h1");
                var mapElement = body.Elements().FirstOrDefault(item => item.Name.LocalName == "ol");
                if (displayNameElement == null || mapElement == null)
                {
                    return;
                }
                var displayName = displayNameElement.Value;
                foreach (var element in mapElement.Elements().FilterByLocalName("li"))
                {
                    var mapGuid = element.GetAttribute("id");
                    // List items without an id are skipped.
                    if (!string.IsNullOrEmpty(mapGuid))
                    {
                        // Only the exact class "read" marks read-only; any other value, or no
                        // class, means editable.
                        var isReadOnly = (element.GetAttribute("class") == "read");
                        // A map is reported only when AddPresence signals a change, so
                        // re-announcing the same state triggers no extra notification.
                        if (_membersPresenceInMaps.AddPresence(mapGuid, jid, displayName, isReadOnly) &&
                            !presenceChangedInMaps.Contains(mapGuid))
                        {
                            presenceChangedInMaps.Add(mapGuid);
                        }
                    }
                }
            }
            finally
            {
                // Runs even if parsing throws, so removals already made to the store are always
                // reported.
                NotifyUpdatePresence(presenceChangedInMaps);
            }
        }

        private void OnUnavailablePresence(object sender, PresenceEventArgs e)
        {
            var jid = e.Presence.From;
            // A presence with no sender is ignored.
            if (jid != null)
            {
                var presenceChangedInMaps = _membersPresenceInMaps.RemovePresence(jid);
                NotifyUpdatePresence(presenceChangedInMaps);
            }
        }

        private void NotifyUpdatePresence(HashSet<string> presenceChangedInMaps)
        {
            // One callback per changed map; an empty set triggers nothing.
            if (OnPresenceChanged != null)
            {
                foreach (var mapGuid in presenceChangedInMaps)
                {
                    OnPresenceChanged(mapGuid);
                }
            }
        }
    }
}
