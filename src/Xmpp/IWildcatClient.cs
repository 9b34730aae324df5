using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Security;

namespace Elnerex.Wildcat.AceClient.Xmpp
{ 
    /// <summary>
    /// Main COM client for the connection, map subscriptions and notifications. Results arrive
    /// through the IWildcatClientHost callbacks.
    /// </summary>
    [ComVisible(true)]
    [SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")]
    [SuppressMessage("Microsoft.Design", "CA1038:EnumeratorsShouldBeStronglyTyped")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("BF06BA33-2570-4D34-94B4-1E98C2BD850A")]
    public interface IWildcatClient
    {
        /// <summary>
        /// Connect to wildcat domain on Jabber server.
        /// Credentials authenticate the connection to the jabber server.
        /// </summary>
        /// <param name="userDisplayName">The user's full name for display purposes.</param>
        bool Connect(string userName, string password, string domain, string boshUrl, string userAgent, string userDisplayName);

        /// <summary>
        /// The host gets OnDisconnected.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Open document on Jabber server.
        /// </summary>
        void OpenMap(string mapGuid, string accountRefid, bool isReadOnly);

        /// <summary>
        /// The counterpart of OpenMap; the host gets OnUnsubscribedFromMap.
        /// </summary>
        void CloseMap(string mapGuid);

        /// <summary>
        /// Id of the last delta applied for the map.
        /// </summary>
        string GetLastPlayedDeltaId(string mapGuid);

        /// <summary>
        /// Send document/account save notification.
        /// </summary>
        void SendSaveNotification(string mapGuid, string accountGuid, string lastSavedDeltaId, bool retractSavedItems);

        /// <summary>
        /// Get list of jabber user presence for given document.
        /// </summary>
        /// <returns>List of identifying Guids</returns>
        string[] GetPresenceListGuid(string mapGuid, bool includeOwnPresence);

        /// <summary>
        /// Subscribes to account-level notifications, which are delivered to the notification host.
        /// </summary>
        void SubscribeToAccount(string accountId);

        #region Callback support

        /// <summary>
        /// Set the event handler
        /// </summary>
        [SecurityCritical]
        void SetHost(IWildcatClientHost host);

        /// <summary>
        /// Receives account and item events, separate from the connection host.
        /// </summary>
        [SecurityCritical]
        void SetNotificationHost(IWildcatNotificationHost host);

        #endregion
    }
}
