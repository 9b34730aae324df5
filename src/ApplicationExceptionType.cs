using System.Runtime.InteropServices;

namespace Elnerex.Wildcat.AceClient
{
    /// <summary>
    /// Error kinds reported to the host with connection and subscription callbacks. The order is
    /// part of the COM contract, so new values go at the end.
    /// </summary>
    [ComVisible(true)]
    public enum ApplicationExceptionType
    {
        None,
        XmppPubSubServiceNotFound,                  //  Pub/Sub service not part of the domain: Client.PubSubServiceNotFound
        XmppAuthorizationFailed,                    //  Xmpp connection failed: Transport.Auth.Failed
        XmppSubscribeFailed,                        //  PubSub.Subscribe: "PubSub",2
        XmppSubscribeCreateNodeFailed,              //  PubSub.Subscribe: "PubSub",3
        XmppUnsubscribeFailed,                      //  PubSub.Unsubscribe: "PubSub",2
        XmppPubSubServiceUnavailable,               //  pub/sub service timeout
        XmppConnectionTimeout,                      //  Cannot connect to the server
        XmppRetractItemsFailed,                     //  Deleting pending deltas failed
        XmppError                                   //  Generic Xmpp communication failure
    }
}
