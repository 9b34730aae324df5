// Stand-in for the MatriX XMPP SDK: stanza and payload classes on System.Xml.Linq, and the factory
// that turns received XML into them. Written from the library's calls; only the members it uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Matrix.Xml;
using Matrix.Xmpp.Base;
using Matrix.Xmpp.Disco;

namespace Matrix.Xmpp.Client
{
    /// <summary>
    /// &lt;iq xmlns="jabber:client"/&gt;.
    /// </summary>
    public class Iq : XmppXElement
    {
        public Iq()
            : base(Ns.Client + "iq")
        {
        }

        public IqType Type
        {
            get
            {
                IqType type;
                Enum.TryParse((string)Attribute("type"), true, out type);
                return type;
            }
            set { SetAttributeValue("type", value.ToString().ToLowerInvariant()); }
        }

        public Jid From
        {
            get { return GetJid("from"); }
            set { SetJid("from", value); }
        }

        public Jid To
        {
            get { return GetJid("to"); }
            set { SetJid("to", value); }
        }

        /// <summary>
        /// The &lt;error&gt; child, or null when there is none.
        /// </summary>
        public Error Error
        {
            get { return Element(Ns.Client + "error") as Error; }
        }

        /// <summary>
        /// The first child element; received XML gives it as its typed class (e.g. Info).
        /// </summary>
        public XElement Query
        {
            get { return Elements().FirstOrDefault(); }
        }

        internal string Id
        {
            get { return (string)Attribute("id"); }
            set { SetAttributeValue("id", value); }
        }
    }

    /// <summary>
    /// An IQ holding &lt;pubsub xmlns="http://jabber.org/protocol/pubsub"/&gt;.
    /// </summary>
    public class PubSubIq : Iq
    {
        public PubSubIq()
        {
            PubSub = new XmppXElement(Ns.PubSub + "pubsub");
            Add(PubSub);
        }

        public XmppXElement PubSub { get; }
    }

    /// <summary>
    /// &lt;presence xmlns="jabber:client"/&gt;.
    /// </summary>
    public class Presence : XmppXElement
    {
        public Presence(PresenceType type)
            : this()
        {
            if (type == PresenceType.Unavailable)
            {
                SetAttributeValue("type", "unavailable");
            }
        }

        internal Presence()
            : base(Ns.Client + "presence")
        {
        }

        /// <summary>
        /// The sender, or null when there is no "from".
        /// </summary>
        public Jid From
        {
            get { return GetJid("from"); }
            set { SetJid("from", value); }
        }
    }

    /// <summary>
    /// &lt;message xmlns="jabber:client"/&gt;.
    /// </summary>
    public class Message : XmppXElement
    {
        internal Message()
            : base(Ns.Client + "message")
        {
        }

        public Jid To
        {
            get { return GetJid("to"); }
        }
    }

    /// <summary>
    /// A stanza &lt;error&gt;; ToString gives its XML.
    /// </summary>
    public class Error : XmppXElement
    {
        internal Error()
            : base(Ns.Client + "error")
        {
        }

        /// <summary>
        /// The first child in the stanza-error namespace.
        /// </summary>
        public ErrorCondition Condition
        {
            get
            {
                XElement condition = Elements().FirstOrDefault(e => e.Name.Namespace == Ns.Stanzas);
                return condition != null && condition.Name.LocalName == "item-not-found"
                    ? ErrorCondition.ItemNotFound
                    : ErrorCondition.UndefinedCondition;
            }
        }
    }

    /// <summary>
    /// Builds the typed classes from received XML. Text nodes are copied as they are, so CDATA
    /// stays XCData.
    /// </summary>
    internal static class StanzaFactory
    {
        private static readonly Dictionary<XName, Func<XmppXElement>> Types = new Dictionary<XName, Func<XmppXElement>>
        {
            { Ns.Client + "iq", () => new Iq() },
            { Ns.Client + "presence", () => new Presence() },
            { Ns.Client + "message", () => new Message() },
            { Ns.Client + "error", () => new Error() },
            { Ns.DiscoInfo + "query", () => new Info() },
            { Ns.DiscoItems + "query", () => new DiscoItems() },
            { Ns.DiscoItems + "item", () => new DiscoItem() }
        };

        public static XmppXElement Create(XElement source)
        {
            Func<XmppXElement> make;
            XmppXElement element = Types.TryGetValue(source.Name, out make) ? make() : new XmppXElement(source.Name);
            element.Add(source.Attributes().Where(a => !a.IsNamespaceDeclaration));
            foreach (XNode node in source.Nodes())
            {
                XElement child = node as XElement;
                element.Add(child != null ? Create(child) : node);
            }
            return element;
        }
    }
}

namespace Matrix.Xmpp.PubSub
{
    /// <summary>
    /// &lt;items node="..."/&gt; in the pub-sub namespace.
    /// </summary>
    public class Items : XmppXElement
    {
        public Items()
            : base(Ns.PubSub + "items")
        {
        }

        public string Node
        {
            get { return (string)Attribute("node"); }
            set { SetAttributeValue("node", value); }
        }
    }

    /// <summary>
    /// &lt;item id="..."/&gt; in the pub-sub namespace.
    /// </summary>
    public class Item : XmppXElement
    {
        public Item()
            : base(Ns.PubSub + "item")
        {
        }

        public string Id
        {
            get { return (string)Attribute("id"); }
            set { SetAttributeValue("id", value); }
        }
    }

    /// <summary>
    /// &lt;configure/&gt; in the pub-sub namespace; holds a data form.
    /// </summary>
    public class Configure : XmppXElement
    {
        public Configure()
            : base(Ns.PubSub + "configure")
        {
        }
    }
}

namespace Matrix.Xmpp.XData
{
    /// <summary>
    /// Form types of a data form.
    /// </summary>
    public enum FormType
    {
        Submit
    }

    /// <summary>
    /// Field types; on the wire text-single, boolean, list-single and list-multi.
    /// </summary>
    public enum FieldType
    {
        TextSingle,
        Boolean,
        ListSingle,
        ListMulti
    }

    /// <summary>
    /// &lt;x xmlns="jabber:x:data" type="submit"/&gt;.
    /// </summary>
    public class Data : XmppXElement
    {
        public Data(FormType type)
            : base(Ns.XData + "x")
        {
            SetAttributeValue("type", type.ToString().ToLowerInvariant());
        }
    }

    /// <summary>
    /// &lt;field var label type&gt; with &lt;value&gt; children.
    /// </summary>
    public class Field : XmppXElement
    {
        public Field(string var, string label, FieldType type)
            : base(Ns.XData + "field")
        {
            SetAttributeValue("var", var);
            SetAttributeValue("label", label);
            SetAttributeValue("type", WireName(type));
        }

        public void AddValue(string value)
        {
            Add(new XElement(Ns.XData + "value", value));
        }

        private static string WireName(FieldType type)
        {
            switch (type)
            {
                case FieldType.Boolean:
                    return "boolean";
                case FieldType.ListSingle:
                    return "list-single";
                case FieldType.ListMulti:
                    return "list-multi";
                default:
                    return "text-single";
            }
        }
    }
}

namespace Matrix.Xmpp.Disco
{
    /// <summary>
    /// &lt;query xmlns="http://jabber.org/protocol/disco#info" node="..."/&gt;.
    /// </summary>
    public class Info : XmppXElement
    {
        internal Info()
            : base(Ns.DiscoInfo + "query")
        {
        }

        public string Node
        {
            get { return (string)Attribute("node"); }
        }
    }

    /// <summary>
    /// &lt;query xmlns="http://jabber.org/protocol/disco#items"/&gt;.
    /// </summary>
    public class DiscoItems : XmppXElement
    {
        internal DiscoItems()
            : base(Ns.DiscoItems + "query")
        {
        }

        public IEnumerable<DiscoItem> GetItems()
        {
            return Elements().OfType<DiscoItem>();
        }
    }

    /// <summary>
    /// A disco &lt;item jid name/&gt;. Name is the "name" attribute and hides XElement.Name.
    /// </summary>
    public class DiscoItem : XmppXElement
    {
        internal DiscoItem()
            : base(Ns.DiscoItems + "item")
        {
        }

        public new string Name
        {
            get { return (string)Attribute("name"); }
        }

        public Jid Jid
        {
            get { return GetJid("jid"); }
        }
    }

    /// <summary>
    /// A disco#items response; Items is its &lt;query&gt;, null when the response has none.
    /// </summary>
    public class DiscoIqEventArgs : IqEventArgs
    {
        internal DiscoIqEventArgs(Client.Iq iq)
            : base(iq, null)
        {
        }

        public DiscoItems Items
        {
            get { return Iq.Query as DiscoItems; }
        }
    }
}

namespace Matrix.Xmpp.XHtmlIM
{
    /// <summary>
    /// &lt;html xmlns="http://jabber.org/protocol/xhtml-im"/&gt;.
    /// </summary>
    public class Html : XmppXElement
    {
        public Html()
            : base(Ns.XHtmlIM + "html")
        {
        }
    }

    /// <summary>
    /// &lt;body xmlns="http://www.w3.org/1999/xhtml"/&gt;.
    /// </summary>
    public class Body : XmppXElement
    {
        public Body()
            : base(Ns.XHtml + "body")
        {
        }
    }
}
