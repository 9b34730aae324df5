/*
 * Callback contract, reached through IUnknown, that the client side implements to learn the
 * outcome of connecting, disconnecting, map subscription and unsubscription, pending delta loading
 * and item retraction. It also reports presence changes and document node deletion. Failures carry
 * an ApplicationExceptionType naming the cause.
 */
using System.Runtime.InteropServices;

namespace Elnerex.Wildcat.AceClient.Xmpp
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("994725EB-5E0A-4224-89BC-84EA74DF90AA")]
    public interface IWildcatClientHost
    {
        void OnConnected(bool succeeded, ApplicationExceptionType exceptionType);

        void OnDisconnected();

        void OnSubscribedToMap( string mapGuid, bool succeeded, ApplicationExceptionType exceptionType);

        void OnUnsubscribedFromMap(string mapGuid, bool succeeded, ApplicationExceptionType exceptionType);

        void OnPendingDeltasLoaded(string mapGuid, bool succeeded, ApplicationExceptionType exceptionType);

        void OnUpdatePresence(string mapGuid);

        void OnRetractedItems(string mapGuid, bool succeeded, ApplicationExceptionType exceptionType);

        void OnDocumentNodeDeleted(string mapGuid);
    }
}
