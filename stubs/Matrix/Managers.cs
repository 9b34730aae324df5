// Stand-in for the MatriX XMPP SDK: the presence, disco and pub-sub managers of a client. Written
// from the library's calls; only the members it uses.
using System;
using System.Xml.Linq;
using Matrix.Xml;
using Matrix.Xmpp.Disco;
using Matrix.Xmpp.PubSub;

namespace Matrix.Xmpp.Client
{
    /// <summary>
    /// What the managers share: the client they work on, and disposal that stops their events and
    /// callbacks.
    /// </summary>
    internal sealed class ManagerLink
    {
        private readonly Action<XmppXElement> _received;
        private volatile bool _disposed;

        public ManagerLink(XmppClient client, Action<XmppXElement> received)
        {
            Client = client;
            _received = received;
            Client.StanzaReceived += OnStanza;
        }

        public XmppClient Client { get; }

        public void Dispose()
        {
            _disposed = true;
            Client.StanzaReceived -= OnStanza;
        }

        /// <summary>
        /// Sends the IQ; the callback is skipped when the manager has been disposed by then.
        /// </summary>
        public void SendIq(Iq iq, EventHandler<IqEventArgs> callback, object state)
        {
            Client.IqFilter.SendIq(iq, callback == null ? null : (EventHandler<IqEventArgs>)((s, e) => Raise(callback, e)), state);
        }

        public void Raise<T>(EventHandler<T> handler, T args) where T : System.EventArgs
        {
            if (!_disposed && handler != null)
            {
                handler(Client, args);
            }
        }

        private void OnStanza(XmppXElement stanza)
        {
            if (!_disposed && _received != null)
            {
                _received(stanza);
            }
        }
    }

    /// <summary>
    /// Raises the presence stanzas the client receives: available (no type) and unavailable.
    /// </summary>
    public class PresenceManager : IDisposable
    {
        private readonly ManagerLink _link;

        public PresenceManager(XmppClient client)
        {
            _link = new ManagerLink(client, Received);
        }

        public event EventHandler<PresenceEventArgs> OnAvailablePresence;

        public event EventHandler<PresenceEventArgs> OnUnavailablePresence;

        public void Dispose()
        {
            _link.Dispose();
        }

        private void Received(XmppXElement stanza)
        {
            Presence presence = stanza as Presence;
            string type = (string)stanza.Attribute("type");
            if (presence != null && type == null)
            {
                _link.Raise(OnAvailablePresence, new PresenceEventArgs(presence));
            }
            else if (presence != null && type == "unavailable")
            {
                _link.Raise(OnUnavailablePresence, new PresenceEventArgs(presence));
            }
        }
    }

    /// <summary>
    /// Service discovery (XEP-0030): disco#info with a callback, disco#items with events.
    /// </summary>
    public class DiscoManager : IDisposable
    {
        private readonly ManagerLink _link;

        public DiscoManager(XmppClient client)
        {
            _link = new ManagerLink(client, null);
        }

        public event EventHandler<DiscoIqEventArgs> OnDiscoItemsResult;

        public event EventHandler<DiscoIqEventArgs> OnDiscoItemsError;

        public void DiscoverInformation(Jid to, EventHandler<IqEventArgs> callback)
        {
            DiscoverInformation(to, null, null, callback);
        }

        /// <summary>
        /// Sends a disco#info get, with "node" when it is given.
        /// </summary>
        public void DiscoverInformation(Jid to, Jid from, string node, EventHandler<IqEventArgs> callback, object state = null)
        {
            Iq iq = new Iq { Type = IqType.Get, To = to, From = from };
            iq.Add(new XElement(Ns.DiscoInfo + "query", node == null ? null : new XAttribute("node", node)));
            _link.SendIq(iq, callback, state);
        }

        /// <summary>
        /// Sends a disco#items get; the response raises OnDiscoItemsResult or OnDiscoItemsError.
        /// </summary>
        public void DiscoverItems(Jid to)
        {
            Iq iq = new Iq { Type = IqType.Get, To = to };
            iq.Add(new XElement(Ns.DiscoItems + "query"));
            _link.SendIq(iq, OnItemsResponse, null);
        }

        public void Dispose()
        {
            _link.Dispose();
        }

        private void OnItemsResponse(object sender, IqEventArgs e)
        {
            _link.Raise(e.Iq.Type == IqType.Result ? OnDiscoItemsResult : OnDiscoItemsError, new DiscoIqEventArgs(e.Iq));
        }
    }

    /// <summary>
    /// Publish-subscribe (XEP-0060) requests to a service, and the events the client receives.
    /// </summary>
    public class PubSubManager : IDisposable
    {
        private readonly ManagerLink _link;

        public PubSubManager(XmppClient client)
        {
            _link = new ManagerLink(client, Received);
        }

        /// <summary>
        /// Every received message that carries a pub-sub &lt;event&gt;.
        /// </summary>
        public event EventHandler<MessageEventArgs> OnEvent;

        public void Subscribe(Jid to, string node, Jid jid, EventHandler<IqEventArgs> callback = null, object state = null)
        {
            _link.SendIq(Request(to, new XElement(Ns.PubSub + "subscribe", new XAttribute("node", node), new XAttribute("jid", jid.ToString()))), callback, state);
        }

        public void Unsubscribe(Jid to, string node, Jid jid, EventHandler<IqEventArgs> callback = null, object state = null)
        {
            _link.SendIq(Request(to, new XElement(Ns.PubSub + "unsubscribe", new XAttribute("node", node), new XAttribute("jid", jid.ToString()))), callback, state);
        }

        public void PublishItem(Jid to, string node, Item item, EventHandler<IqEventArgs> callback = null, object state = null)
        {
            _link.SendIq(PublishItemStanza(to, node, item), callback, state);
        }

        /// <summary>
        /// The publish IQ, not sent.
        /// </summary>
        public PubSubIq PublishItemStanza(Jid to, string node, Item item)
        {
            return Request(to, new XElement(Ns.PubSub + "publish", new XAttribute("node", node), item));
        }

        /// <summary>
        /// The create IQ with its configure form, not sent.
        /// </summary>
        public PubSubIq CreateNodeStanza(Jid to, string node, Configure config)
        {
            return Request(to, new XElement(Ns.PubSub + "create", new XAttribute("node", node)), config);
        }

        /// <summary>
        /// The retract IQ for the given item ids, not sent.
        /// </summary>
        public PubSubIq RetractItemsStanza(Jid to, string node, string[] ids)
        {
            XElement retract = new XElement(Ns.PubSub + "retract", new XAttribute("node", node));
            foreach (string id in ids)
            {
                retract.Add(new XElement(Ns.PubSub + "item", new XAttribute("id", id)));
            }
            return Request(to, retract);
        }

        public void Dispose()
        {
            _link.Dispose();
        }

        private void Received(XmppXElement stanza)
        {
            Message message = stanza as Message;
            if (message != null && message.Element(Ns.PubSubEvent + "event") != null)
            {
                _link.Raise(OnEvent, new MessageEventArgs(message));
            }
        }

        private static PubSubIq Request(Jid to, params object[] content)
        {
            PubSubIq iq = new PubSubIq { Type = IqType.Set, To = to };
            iq.PubSub.Add(content);
            return iq;
        }
    }
}
