using System.Collections.ObjectModel;
using Matrix;
using Elnerex.Wildcat.AceClient.Xmpp.Core;

namespace Elnerex.Wildcat.AceClient.Xmpp.Services
{    
    /// <summary>
    /// Service to handle common/foundation Xmpp tasks.
    /// </summary>
    internal interface IAceClientService
    {
        /// <summary>
        /// Method to find a single service.
        /// </summary>
        T FindService<T>() where T : class, IAceClientService;
    }

    /// <summary>
    /// Shared connection state used by all services.
    /// </summary>
    interface IXmppBasicServices : IAceClientService
    {

        /// <summary>
        /// Indicates whether there is an active connection or not.
        /// </summary>
        bool CheckActiveConnection(bool assertIfFail);

        /// <summary>
        /// Gets the user name jid, excluding the jabber server.
        /// </summary>
        Jid UserName { get; }

        /// <summary>
        /// Gets the user name jid, including the jabber server.
        /// </summary>
        Jid ClientJid { get; }

        /// <summary>
        /// Gets or sets the known pub/sub service.
        /// </summary>
        Jid PubSubServiceJid { get; set; }
       
        /// <summary>
        /// Gets the XMPP client to perform actions.
        /// </summary>
        WildcatXmppClient XmppClient { get; }

    }

    /// <summary>
    /// Adds tracking of which maps are open and which accounts are known, for routing
    /// notifications.
    /// </summary>
    interface IElnerexXmppServices : IXmppBasicServices 
    {
        bool IsOpenMap(string mapGuid);

        bool IsKnownAccount(string accountGuid);

        ReadOnlyCollection<string> GetAllAccountGuids();
    }

    /// <summary>
    /// Routes a PubSub notification element to the notification host; the overload with an account
    /// id handles account nodes.
    /// </summary>
    interface IPubSubNotificationServices : IAceClientService
    {
        /// <summary>
        /// Process a PubSub notification element.
        /// </summary>
        void ProcessNotificationElement(System.Xml.Linq.XElement notificationXml, string issuingUserId);
      
        /// <summary>
        /// Process a PubSub notification element for the given account.
        /// </summary>
        void ProcessNotificationElement(string accountId, System.Xml.Linq.XElement notificationXml, string issuingUserId);

    }

    /// <summary>
    /// Handles deletion of a map's document node; the host gets OnDocumentNodeDeleted.
    /// </summary>
    interface IPubSubEventServices : IAceClientService
    {
        /// <summary>
        /// Process the document delete event.
        /// </summary>
        void OnDocumentDeleted(string mapGuid);
        
    }
}
