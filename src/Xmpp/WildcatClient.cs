using System;
using System.Linq;
using Matrix.License;
using Elnerex.Wildcat.AceClient.Xmpp.Core;
using Elnerex.Wildcat.AceClient.Xmpp.Services;

namespace Elnerex.Wildcat.AceClient.Xmpp
{
    internal sealed class WildcatClient : IWildcatClient, IDisposable
    {
        #region Logging constants

        private const string _logWriterDescription = "Wildcat Client";

        #endregion

        #region License Blob

        private const string licenseKey = "YOUR_MATRIX_LICENSE_KEY";
        #endregion

        /// <summary>
        /// Runs once per AppDomain, before any instance reaches Matrix.
        /// </summary>
        static WildcatClient()
        {
            // Setting License is required,
            // if you are going to use Matrix.
            // Matrix is used by ATS tool that
            // is used for unit testing.
            LicenseManager.SetLicense(licenseKey);
        }

        public WildcatClient()
        {
            _wildcatClientHost = new WildcatClientHost();
            // The lambda reads Connected on each call, so the notification host sees the current
            // state rather than the state at construction.
            _wildcatNotificationHost = new WildcatNotificationHost(() => _wildcatClientHost.Connected);
        }

        #region Dispose pattern

        ~WildcatClient()
        {
            // Only managed resources exist, so finalization releases nothing.
            Dispose(false);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        private void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing. Afterwards the manager field is null, so members
            // that use it must not be called.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources.
                    _elnerexXmppManager.Dispose();
                    _elnerexXmppManager = null;
                }

                // There are no unmanaged resources to release, but
                // if we add them, they need to be released here.
            }
            _disposed = true;
        }

        #endregion

        // Create the object network
        #region Declarations and Accessors

        private readonly WildcatClientHost _wildcatClientHost;

        private readonly WildcatNotificationHost _wildcatNotificationHost;

        private bool _disposed = false;

        /// <summary>
        /// Built with the client, but initialized only when Connect runs.
        /// </summary>
        private ElnerexXmppManager _elnerexXmppManager = new ElnerexXmppManager();

        /// <summary>
        /// Presence manager accessor, shortcut to maintain code readability.
        /// </summary>
        private WildcatPresenceManager WildcatPresenceManager
        {
            get
            {
                return _elnerexXmppManager.WildcatPresenceManager;
            }
        }

        /// <summary>
        /// PubSub manager accessor, shortcut to maintain code readability.
        /// </summary>
        private WildcatPubSubManager WildcatPubSubManager
        {
            get
            {
                return _elnerexXmppManager.WildcatPubSubManager;
            }
        }

        /// <summary>
        /// DiscoManager accessor, shortcut to maintain code readability.
        /// </summary>
        private WildcatDiscoManager WildcatDiscoManager
        {
            get
            {
                return _elnerexXmppManager.WildcatDiscoManager;
            }
        }

        /// <summary>
        /// ElnerexXmppServices accessor, shortcut to maintain code readability.
        /// </summary>
        private static IElnerexXmppServices XmppServices
        {
            get
            {
                // Looked up on every access; nothing is cached.
                return WildcatClientServiceFinder.FindService<IElnerexXmppServices>();
            }
        }

        #endregion

        #region IWildcatClient Members

        public void SetPlayTransactionDelegate(PlayTransactionDelegate playTransactionDelegate)
        {
            _elnerexXmppManager.SetPlayTransactionDelegate(playTransactionDelegate);
        }

        public void SetDeltaPublishedCallback(Action<bool, string> callback)
        {
            _elnerexXmppManager.SetDeltaPublishedCallback(callback);
        }

        public void SetHost(IWildcatClientHost host)
        {
            _wildcatClientHost.SetHost(host);
            // The manager gets the wrapping host, not the caller's, so its callbacks pass through
            // _wildcatClientHost.
            _elnerexXmppManager.SetHost(_wildcatClientHost);
        }

        public void SetNotificationHost(IWildcatNotificationHost notificationHost)
        {
            _wildcatNotificationHost.SetHost(notificationHost);
            // Unlike SetHost, the manager receives the caller's notification host itself.
            _elnerexXmppManager.SetNotificationHost(notificationHost);
        }

        public bool Connect(string userName, string password, string domain, string boshUrl, string userAgent, string userDisplayName)
        {
            LogWriter.LogDebugInfo("Connecting to Xmpp", _logWriterDescription, AceClientLogCategory.Xmpp);
            // All six values are required. A failure is reported through OnConnected as well as
            // the return value, so host callbacks see it too.
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password) ||
                string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(boshUrl) ||
                string.IsNullOrEmpty(userAgent) || string.IsNullOrEmpty(userDisplayName))
            {
                LogWriter.LogInternalError("Invalid Connect parameters", AceClientLogCategory.Xmpp);
                _wildcatClientHost.OnConnected(false, ApplicationExceptionType.XmppError);
                return false;
            }
            try
            {
                _elnerexXmppManager.Initialize();
            }
            catch (Exception e)
            {
                LogWriter.LogInternalError("WildcatClient.Connect Exception: " + e.Message, AceClientLogCategory.Xmpp);
                // The exception is swallowed and reported the same way as bad parameters.
                _wildcatClientHost.OnConnected(false, ApplicationExceptionType.XmppError);
                return false;
            }

            bool res = _elnerexXmppManager.Connect(userName, password, domain, boshUrl, userAgent);
            if (res)
            {
                // The display name is set only after a successful connect.
                WildcatPresenceManager.DisplayName = userDisplayName;
            }
            return res;
        }

        public void Disconnect()
        {
            LogWriter.LogDebugInfo("WildcatClient.Disconnect() is being executed", _logWriterDescription, AceClientLogCategory.Xmpp);
            // False suppresses the assertion when there is no active connection.
            if (CheckActiveConnection(false))
            {
                _elnerexXmppManager.Terminate();
            }
        }

        // Presence
        public string[] GetPresenceListGuid(string mapGuid, bool includeOwnPresence)
        {
            // An empty array when not connected.
            return CheckActiveConnection()
                       ? WildcatPresenceManager.GetPresentMembersGuids(mapGuid, includeOwnPresence).ToArray()
                       : new string[] { };
        }

        // PubSub
        public void SendDelta(string mapGuid, string delta, string transactionId)
        {
            // Dropped silently when any value is empty or there is no connection; the caller gets
            // no error.
            if (!string.IsNullOrEmpty(mapGuid) && !string.IsNullOrEmpty(delta) && !string.IsNullOrEmpty(transactionId))
            {
                if (CheckActiveConnection())
                {
                    WildcatPubSubManager.PublishDelta(mapGuid, delta, transactionId);
                }
            }
        }

        public void OpenMap(string mapGuid, string accountRefId, bool isReadOnly)
        {
            if (string.IsNullOrEmpty(mapGuid) || string.IsNullOrEmpty(accountRefId))
            {
                return;
            }
            // We must prevent duplicated OpenMap() calls, because that will create multiple 
            // presences, confusing CWA. This happens as follows:
            // 1) We call OpenMap(mapGuid) then subscribed to the Map and create a Map Node, and then we 
            // call Subscribe to Map Node.
            // 2) After OpenMap(mapGuid) returns, CWA (The client) will also call SubscribeToMapNode().
            // When the previous Map Node was still around, this would actually call twice to 
            // subscribe to Map Node, which would create 2 presences under that node.
            // When that presence then moves onto another Map Node, it will move both Presences, 
            // making both Map Nodes still share the same presence, so closing one Map Node would 
            // inadvertently close both of them.
            if (CheckActiveConnection())
            {

                LogWriter.LogDebugInfo("OpenMap() is called for map " + mapGuid, _logWriterDescription, AceClientLogCategory.Xmpp);
                // Any entry left from an earlier open is dropped before discovery begins again.
                if (WildcatPubSubManager.HasMapEntry(mapGuid))
                {
                    WildcatPubSubManager.RemoveMapEntry(mapGuid);
                }

                // async approach
                MapNodeQueryData discoNodeParameters = new MapNodeQueryData(mapGuid, accountRefId, isReadOnly);
                // Discovery is asynchronous, so this returns before the map node is found or
                // subscribed.
                WildcatDiscoManager.DiscoverMapNode(discoNodeParameters);
            }
        }

        public void CloseMap(string mapGuid)
        {
            if (string.IsNullOrEmpty(mapGuid))
            {
                return;
            }
            if (CheckActiveConnection())
            {
                WildcatPubSubManager.UnsubscribeFromMapNode(mapGuid);
            }
        }

        public string GetLastPlayedDeltaId(string mapGuid)
        {
            // An empty string when not connected.
            return CheckActiveConnection() ? WildcatPubSubManager.GetLastPlayedDeltaId(mapGuid) : String.Empty;
        }

        public void SendSaveNotification(string mapGuid, string accountGuid, string lastSavedDeltaId, bool retractSavedItems)
        {
            if (string.IsNullOrEmpty(mapGuid) || string.IsNullOrEmpty(accountGuid))
            {
                return;
            }
            // No notice is sent without a saved delta id.
            if (string.IsNullOrEmpty(lastSavedDeltaId))
            {
                return;
            }
            if (CheckActiveConnection())
            {
                WildcatPubSubManager.SendSaveNotification(mapGuid, accountGuid, lastSavedDeltaId, retractSavedItems);
            }
        }

        public void SubscribeToAccount(string accountGuid)
        {
            if (!string.IsNullOrEmpty(accountGuid))
            {
                if (CheckActiveConnection())
                {
                    WildcatDiscoManager.DiscoverAccountNode(accountGuid);
                }
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Asserts on a missing connection unless false is passed, as Disconnect does.
        /// </summary>
        private static bool CheckActiveConnection(bool assertIfFail = true)
        {
            return XmppServices.CheckActiveConnection(assertIfFail);
        }

        #endregion
    }
}
