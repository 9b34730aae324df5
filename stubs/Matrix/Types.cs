// Stand-in for the MatriX XMPP SDK: JIDs, event arguments, the licence holder, enums and the
// base XML element. Written from the library's calls; only the members it uses.
using System;
using System.Net;
using System.Xml.Linq;
using Matrix.Xmpp.Client;

namespace Matrix
{
    /// <summary>
    /// An XMPP address "user@server/resource". Missing parts are null; it never throws on bad text.
    /// </summary>
    public class Jid
    {
        public Jid(string jid)
        {
            jid = jid ?? string.Empty;
            int slash = jid.IndexOf('/');
            string bare = slash < 0 ? jid : jid.Substring(0, slash);
            int at = bare.IndexOf('@');
            User = at < 0 ? null : NullIfEmpty(bare.Substring(0, at));
            Server = NullIfEmpty(bare.Substring(at + 1));
            Resource = slash < 0 ? null : NullIfEmpty(jid.Substring(slash + 1));
        }

        public Jid(string user, string server, string resource)
        {
            User = user;
            Server = server;
            Resource = resource;
        }

        public string User { get; }

        public string Server { get; }

        public string Resource { get; }

        public static implicit operator Jid(string jid)
        {
            return jid == null ? null : new Jid(jid);
        }

        public static implicit operator string(Jid jid)
        {
            return jid?.ToString();
        }

        /// <summary>
        /// The full JID text; the parts that are null are left out with their separator.
        /// </summary>
        public override string ToString()
        {
            return (User != null ? User + "@" : "") + Server + (Resource != null ? "/" + Resource : "");
        }

        public bool Equals(Jid other)
        {
            return other != null && ToString() == other.ToString();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Jid);
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        private static string NullIfEmpty(string text)
        {
            return text.Length == 0 ? null : text;
        }
    }

    /// <summary>
    /// Argument of XmppClient.OnClose; carries nothing.
    /// </summary>
    public class EventArgs : System.EventArgs
    {
    }

    /// <summary>
    /// Argument of XmppClient.OnBind: the full bound JID.
    /// </summary>
    public class JidEventArgs : System.EventArgs
    {
        internal JidEventArgs(Jid jid)
        {
            Jid = jid;
        }

        public Jid Jid { get; }
    }

    /// <summary>
    /// Argument of XmppClient.OnError.
    /// </summary>
    public class ExceptionEventArgs : System.EventArgs
    {
        internal ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    /// <summary>
    /// An IQ response and the state object given with its request (null when none was given).
    /// </summary>
    public class IqEventArgs : System.EventArgs
    {
        internal IqEventArgs(Iq iq, object state)
        {
            Iq = iq;
            State = state;
        }

        public Iq Iq { get; }

        public object State { get; }
    }

    /// <summary>
    /// Argument of PubSubManager.OnEvent.
    /// </summary>
    public class MessageEventArgs : System.EventArgs
    {
        internal MessageEventArgs(Message message)
        {
            Message = message;
        }

        public Message Message { get; }
    }

    /// <summary>
    /// Argument of XmppClient.OnSendXml and OnReceiveXml; the library's handlers read nothing.
    /// </summary>
    public class TextEventArgs : System.EventArgs
    {
    }

    /// <summary>
    /// Argument of the PresenceManager events.
    /// </summary>
    public class PresenceEventArgs : System.EventArgs
    {
        internal PresenceEventArgs(Presence presence)
        {
            Presence = presence;
        }

        public Presence Presence { get; }
    }

    /// <summary>
    /// The XML namespaces the stand-in reads and writes.
    /// </summary>
    internal static class Ns
    {
        public static readonly XNamespace Client = "jabber:client";
        public static readonly XNamespace HttpBind = "http://jabber.org/protocol/httpbind";
        public static readonly XNamespace XBosh = "urn:xmpp:xbosh";
        public static readonly XNamespace Streams = "http://etherx.jabber.org/streams";
        public static readonly XNamespace Sasl = "urn:ietf:params:xml:ns:xmpp-sasl";
        public static readonly XNamespace Bind = "urn:ietf:params:xml:ns:xmpp-bind";
        public static readonly XNamespace Session = "urn:ietf:params:xml:ns:xmpp-session";
        public static readonly XNamespace Stanzas = "urn:ietf:params:xml:ns:xmpp-stanzas";
        public static readonly XNamespace Ping = "urn:xmpp:ping";
        public static readonly XNamespace DiscoInfo = "http://jabber.org/protocol/disco#info";
        public static readonly XNamespace DiscoItems = "http://jabber.org/protocol/disco#items";
        public static readonly XNamespace PubSub = "http://jabber.org/protocol/pubsub";
        public static readonly XNamespace PubSubEvent = "http://jabber.org/protocol/pubsub#event";
        public static readonly XNamespace XData = "jabber:x:data";
        public static readonly XNamespace XHtmlIM = "http://jabber.org/protocol/xhtml-im";
        public static readonly XNamespace XHtml = "http://www.w3.org/1999/xhtml";
    }
}

namespace Matrix.License
{
    /// <summary>
    /// Keeps the licence key it is given. The stand-in makes no key and validates none.
    /// </summary>
    public static class LicenseManager
    {
        internal static string License { get; private set; }

        public static void SetLicense(string license)
        {
            License = license;
        }
    }
}

namespace Matrix.Net
{
    /// <summary>
    /// The transport of XmppClient; the stand-in speaks BOSH only.
    /// </summary>
    public enum Transport
    {
        Bosh
    }

    /// <summary>
    /// Raised with each HTTP request of the BOSH transport before it is sent.
    /// </summary>
    public class WebRequestEventArgs : System.EventArgs
    {
        internal WebRequestEventArgs(WebRequest webRequest)
        {
            WebRequest = webRequest;
        }

        public WebRequest WebRequest { get; }
    }
}

namespace Matrix.Xml
{
    /// <summary>
    /// Base of every stanza and payload element.
    /// </summary>
    public class XmppXElement : XElement
    {
        public XmppXElement(XName name)
            : base(name)
        {
        }

        public XmppXElement(XName name, object content)
            : base(name, content)
        {
        }

        public XmppXElement(string ns, string localName)
            : base(XNamespace.Get(ns) + localName)
        {
        }

        public void SetAttribute(string name, string value)
        {
            SetAttributeValue(name, value);
        }

        internal Jid GetJid(string name)
        {
            string value = (string)Attribute(name);
            return value == null ? null : new Jid(value);
        }

        internal void SetJid(string name, Jid value)
        {
            SetAttributeValue(name, value?.ToString());
        }
    }
}

namespace Matrix.Xmpp
{
    /// <summary>
    /// The IQ "type" attribute.
    /// </summary>
    public enum IqType
    {
        Get,
        Set,
        Result,
        Error
    }

    /// <summary>
    /// Presence types; Available is a presence without a "type" attribute.
    /// </summary>
    public enum PresenceType
    {
        Available,
        Unavailable
    }
}

namespace Matrix.Xmpp.Base
{
    /// <summary>
    /// The defined condition of a stanza error; any condition other than item-not-found reads as
    /// UndefinedCondition.
    /// </summary>
    public enum ErrorCondition
    {
        UndefinedCondition,
        ItemNotFound
    }
}

namespace Matrix.Xmpp.Sasl
{
    /// <summary>
    /// Argument of XmppClient.OnAuthError; carries nothing.
    /// </summary>
    public class SaslEventArgs : System.EventArgs
    {
    }
}

namespace Matrix.Xmpp.Pubsub
{
    /// <summary>
    /// Makes the namespace exist: the library imports it (lower-case "s") and uses nothing from it.
    /// </summary>
    internal static class Placeholder
    {
    }
}
