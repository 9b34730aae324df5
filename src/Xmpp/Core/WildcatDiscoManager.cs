/*
 * Wraps a DiscoManager bound to the shared XmppClient to find the pubsub service and then probe
 * map and account nodes on it. Startup runs as a chain: DiscoverDomainInfo queries the given
 * server, OnDomainInfoDiscovered then requests disco items of XmppClient.XmppDomain, and
 * OnDiscoItemsResult stores the pubsub JID in XmppServices, sends an available presence and
 * reports success or failure through OnInitialized. DiscoverMapNode and DiscoverAccountNode query
 * that stored JID, so they depend on startup having succeeded. Their results arrive through
 * per-call callbacks that forward to OnMapNodeDiscovered and OnAccountInfoDiscovered, and every
 * account node found is recorded in _accounts.
 */
namespace Elnerex.Wildcat.AceClient.Xmpp.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Matrix;
    using Matrix.Xml;
    using Matrix.Xmpp;
    using Matrix.Xmpp.Base;
    using Matrix.Xmpp.Client;
    using Matrix.Xmpp.Disco;
    using Matrix.Xmpp.Pubsub;

    using Presence = Matrix.Xmpp.Client.Presence;

    internal class WildcatDiscoManager : WildcatXmppObject
    {
        private bool _disposed;
        private readonly DiscoManager _discoManager;
        private const string _logWriterDescription = "Wildcat Disco Manager";
        /// <summary>
        /// Names of account nodes whose disco info came back as a result, kept without duplicates;
        /// the code here only ever adds to it.
        /// </summary>
        private readonly List<string> _accounts = new List<string>();

        public WildcatDiscoManager()
        {
            // Item results and errors arrive as DiscoManager events, hooked here. Info results
            // arrive through callbacks passed with each DiscoverInformation call.
            _discoManager = new DiscoManager(XmppClient);
            AddEventHandlers();
        }

        public Action<bool> OnInitialized { get; set; }

        public Action<bool, string> OnAccountInfoDiscovered { get; set; }

        public Action<bool, MapNodeQueryData> OnMapNodeDiscovered { get; set; }

        /// <summary>
        /// Callbacks are cleared and handlers unhooked before the DiscoManager is disposed. A
        /// response handled after that finds null callbacks and notifies no one.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    OnInitialized = null;
                    OnMapNodeDiscovered = null;
                    OnAccountInfoDiscovered = null;
                    RemoveEventHandlers();
                    _discoManager.Dispose();
                }
                _disposed = true;
            }

            base.Dispose(disposing);
        }

        private void AddEventHandlers()
        {
            _discoManager.OnDiscoItemsResult += OnDiscoItemsResult;
            _discoManager.OnDiscoItemsError += OnDiscoItemsError;
        }

        private void RemoveEventHandlers()
        {
            _discoManager.OnDiscoItemsResult -= OnDiscoItemsResult;
            _discoManager.OnDiscoItemsError -= OnDiscoItemsError;
        }

        public void DiscoverDomainInfo(string server)
        {
            // Only the start of the chain: items are requested later by OnDomainInfoDiscovered,
            // and only if this info query returns a result.
            _discoManager.DiscoverInformation(server, OnDomainInfoDiscovered);
        }

        public void DiscoverMapNode(MapNodeQueryData data)
        {
            LogInfo("WildcatDiscoManager.DiscoverMapNode() is called for map " + data.MapGuid);

            // The query data travels as request state and comes back as e.State in
            // OnMapInfoDiscovered, so the subscriber receives the same object it passed in.
            _discoManager.DiscoverInformation(PubSubServiceJid, ClientJid, data.MapGuid, OnMapInfoDiscovered, data);
        }

        public void DiscoverAccountNode(string accountGuid)
        {
            LogInfo("WildcatDiscoManager.DiscoverAccountNode() is called for account " + accountGuid);

            // No state is passed here; the callback reads the account GUID back from the Node of
            // the returned Info query.
            _discoManager.DiscoverInformation(PubSubServiceJid, ClientJid, accountGuid, OnAccountInfoDiscoveredCallback);
        }

        public List<string> GetAccounts()
        {
            // Returns the live list rather than a copy, so changes made by a caller are seen by
            // ContainsAccount.
            return _accounts;
        }

        public bool ContainsAccount(string accountGuid)
        {
            return _accounts.Contains(accountGuid);
        }

        private void OnDiscoItemsError(object sender, DiscoIqEventArgs e)
        {
            // Any disco items error counts as an initialization failure.
            LogError("Disco Items Error");
            if (OnInitialized != null)
            {
                OnInitialized(false);
            }
        }

        private void OnDiscoItemsResult(object sender, DiscoIqEventArgs e)
        {
            try
            {
                // The service is found by an exact match on the item name; if several items match,
                // the first non-null one wins.
                var item = e.Items.GetItems().FirstOrDefault(i => i != null && i.Name == "Publish-Subscribe service");
                if (item != null)
                {
                    PubSubServiceJid = item.Jid;
                    // The client announces itself as available only after the pubsub service is
                    // known.
                    XmppClient.Send(new Presence(PresenceType.Available)
                    {
                        From = ClientJid
                    });

                    LogInfo("Pubsub service found, xmpp client connected");

                    if (OnInitialized != null)
                    {
                        OnInitialized(true);
                    }
                }
                else
                {
                    LogError("Pubsub service not found");
                    if (OnInitialized != null)
                    {
                        OnInitialized(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading the items is also reported to the subscriber as an
                // initialization failure.
                LogError("Error finding pubsub service: " + ex.Message);
                if (OnInitialized != null)
                {
                    OnInitialized(false);
                }
            }
        }

        private void OnMapInfoDiscovered(object sender, IqEventArgs e)
        {
            // The node name comes from the Info query carried by the response, and data is the
            // state object given to DiscoverMapNode.
            string nodeName = (e.Iq.Query as Info).Node;
            var data = e.State as MapNodeQueryData;

            if (e.Iq.Type == IqType.Error)
            {
                // ItemNotFound means the map node does not exist and is reported as false. Other
                // errors are only logged, and OnMapNodeDiscovered is not called for them.
                if (e.Iq.Error.Condition == ErrorCondition.ItemNotFound)
                {
                    LogInfo("OnMapInfoDiscovered: Map node not found:" + nodeName);
                    if (OnMapNodeDiscovered != null)
                    {
                        OnMapNodeDiscovered(false, data);
                    }
                    return;
                }
                else
                {
                    LogError("OnMapInfoDiscovered error: " + e.Iq.Error);
                    return;
                }
            }
            else if (e.Iq.Type == IqType.Result)
            {
                // A result response means the node exists on the pubsub service.
                LogInfo("OnMapInfoDiscovered: Found map node " + nodeName);
                if (OnMapNodeDiscovered != null)
                {
                    OnMapNodeDiscovered(true, data);
                }
            }
        }

        private void OnAccountInfoDiscoveredCallback(object sender, IqEventArgs e)
        {
            var nodeName = (e.Iq.Query as Info).Node;

            if (e.Iq.Type == IqType.Error)
            {
                // Same split as for maps: ItemNotFound reports false with the node name, and other
                // errors are only logged.
                if (e.Iq.Error.Condition == ErrorCondition.ItemNotFound)
                {
                    LogInfo("OnAccountInfoDiscovered: Account node " + nodeName + " not found");
                    if (OnAccountInfoDiscovered != null)
                    {
                        OnAccountInfoDiscovered(false, nodeName);
                    }

                    return;
                }
                else
                {
                    LogError("OnAccountInfoDiscovered error: " + e.Iq.Error);
                    return;
                }
            }
            else if (e.Iq.Type == IqType.Result)
            {
                LogInfo("Received disco info on account: " + nodeName);
                // The guard keeps _accounts unique, yet the callback below still fires on every
                // result, including repeats.
                if (!_accounts.Contains(nodeName))
                {
                    _accounts.Add(nodeName);
                }
                if (OnAccountInfoDiscovered != null)
                {
                    OnAccountInfoDiscovered(true, nodeName);
                }
            }
        }

        private void OnDomainInfoDiscovered(object sender, IqEventArgs e)
        {
            // On an error the chain stops here after logging, and OnInitialized is not called.
            if (e.Iq.Type == IqType.Result)
            {
                LogInfo("Received disco info on domain");
                // Items are requested from the client's own XMPP domain, not from the server name
                // passed to DiscoverDomainInfo.
                var domainJid = new Jid(XmppClient.XmppDomain);
                _discoManager.DiscoverItems(domainJid);
            }
            else
            {
                LogError("OnDomainInfoDiscovered error: " + e.Iq.Error);
            }
        }

        private static void LogError(string errorMessage)
        {
            LogWriter.LogError(errorMessage, _logWriterDescription, AceClientLogCategory.Xmpp);
        }

        /// <summary>
        /// Informational messages go to the debug log level.
        /// </summary>
        private static void LogInfo(string message)
        {
            LogWriter.LogDebugInfo(message, _logWriterDescription, AceClientLogCategory.Xmpp);
        }

        /// <summary>
        /// Forwards to XmppServices, so the JID found here is the one other code reads from
        /// XmppServices.PubSubServiceJid.
        /// </summary>
        private static Jid PubSubServiceJid
        {
            get
            {
                return XmppServices.PubSubServiceJid;
            }

            set
            {
                XmppServices.PubSubServiceJid = value;
            }
        }
    }
}
