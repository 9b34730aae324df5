/*
 * Message templates for the client's application exceptions, and an enumeration of XMPP failure
 * kinds. Templates that contain {0} take one argument through string.Format, such as an object or
 * type name. Templates without a placeholder are used as they stand.
 */
using System;

namespace Elnerex.Wildcat.AceClient.Exceptions
{
    static class ApplicationExceptionFormat
    {
        internal const string CanNotInheritFrom = "Access cannot be inherited from {0}.";
        internal const string NotModelObject = "Object {0} is not of type ModelObject.";

        internal const string ReconnectCouldNotFindRelationship = "ReconnectRelationship failed: couldn't find relationship.";
        internal const string FailedToFindWeight = "Failed to find weight(s)";
        internal const string BadConnectionInfo = "CacheConnectionInfoPlease method failed due to invalid input.";
        internal const string NoIdFoundWhereRequired = "Did not find unique Id in {0}.";
    }

    public enum ApplicationExceptionType
    {
        /// <summary>
        /// None has the value zero, so it is the default for an unassigned field of this enum.
        /// </summary>
        None,
        XmppPubSubServiceNotFound,
        XmppAuthorizationFailed,
        XmppSubscribeFailed,
        XmppSubscribeCreateNodeFailed,
        XmppUnsubscribeFailed,
        XmppPubSubServiceUnavailable,
        XmppConnectionTimeout,
        XmppRetractItemsFailed
    }    
}
