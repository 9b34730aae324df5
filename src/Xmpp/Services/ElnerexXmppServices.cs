/*
 * Answers account, map and connection questions for the XMPP layer by drawing on two sources.
 * Account and open-map queries go to the manager passed to the constructor, through its disco and
 * presence managers. User, client and pub-sub identities, the client object and connection checks
 * go to whatever IXmppBasicServices WildcatClientServiceFinder returns at the moment of each call.
 */
using System.Collections.ObjectModel;
using Elnerex.Wildcat.AceClient.Xmpp.Core;

namespace Elnerex.Wildcat.AceClient.Xmpp.Services
{
    internal class ElnerexXmppServices : IElnerexXmppServices
    {
        /// <summary>
        /// Only IElnerexXmppServices is served; asking for any other interface returns null, even
        /// one this class also implements.
        /// </summary>
        public T FindService<T>() where T : class, IAceClientService
        {
            // check for supported interface
            return typeof(T) == typeof(IElnerexXmppServices) ? (this as T) : null;
        }

        public ElnerexXmppServices(ElnerexXmppManagerBase manager)
        {
            _manager = manager;
        }

        public bool IsKnownAccount(string accountGuid)
        {
            return _manager.WildcatDiscoManager.ContainsAccount(accountGuid);
        }

        public ReadOnlyCollection<string> GetAllAccountGuids()
        {
            return _manager.WildcatDiscoManager.GetAccounts().AsReadOnly();
        }

        public bool IsOpenMap(string mapGuid)
        {
            return _manager.WildcatPresenceManager.IsMapOpenedByCurrentUser(mapGuid);
        }

        public Matrix.Jid UserName
        {
            get
            {
                return BasicServices.UserName;
            }
        }

        public Matrix.Jid ClientJid
        {
            get
            {
                return BasicServices.ClientJid;
            }
        }

        public Matrix.Jid PubSubServiceJid
        {
            get
            {
                return BasicServices.PubSubServiceJid;
            }
            set
            {
                // Writes through to the shared basic services, so the new pub-sub JID is visible
                // to every other user of that service, not just to this object.
                BasicServices.PubSubServiceJid = value;
            }
        }

        public WildcatXmppClient XmppClient
        {
            get
            {
                return BasicServices.XmppClient;
            }
        }

        public bool CheckActiveConnection(bool assertIfFail)
        {
            return BasicServices.CheckActiveConnection(assertIfFail);
        }

        private readonly ElnerexXmppManagerBase _manager;
        /// <summary>
        /// Looked up again on every access rather than cached, so these members always reach the
        /// currently registered basic services.
        /// </summary>
        private static IXmppBasicServices BasicServices
        {
            get
            {
                return WildcatClientServiceFinder.FindService<IXmppBasicServices>();
            }
        }
    }
}
