// Stand-in for the Wildcat XMPP server: SASL, bind, disco, pub-sub, presence and message routing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace WildcatServer
{
    public partial class Server
    {
        private static readonly XNamespace ClientNs = "jabber:client";
        private static readonly XNamespace SaslNs = "urn:ietf:params:xml:ns:xmpp-sasl";
        private static readonly XNamespace BindNs = "urn:ietf:params:xml:ns:xmpp-bind";
        private static readonly XNamespace SessionNs = "urn:ietf:params:xml:ns:xmpp-session";
        private static readonly XNamespace StanzaNs = "urn:ietf:params:xml:ns:xmpp-stanzas";
        private static readonly XNamespace DiscoInfoNs = "http://jabber.org/protocol/disco#info";
        private static readonly XNamespace DiscoItemsNs = "http://jabber.org/protocol/disco#items";
        private static readonly XNamespace PubSubNs = "http://jabber.org/protocol/pubsub";
        private static readonly XNamespace EventNs = "http://jabber.org/protocol/pubsub#event";
        private static readonly XNamespace DataNs = "jabber:x:data";

        private readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>();

        /// <summary>
        /// Deletes a pub-sub node and sends a delete event to its subscribers. Returns false for an unknown node.
        /// </summary>
        public bool DeleteNode(string node)
        {
            lock (_lock)
            {
                Node found;
                if (!_nodes.TryGetValue(node, out found))
                {
                    return false;
                }
                _nodes.Remove(node);
                foreach (var jid in found.Subscribers)
                {
                    SendTo(jid, Message(jid, PubSubJid, new XElement(EventNs + "delete", new XAttribute("node", node))));
                }
                return true;
            }
        }

        /// <summary>
        /// Publishes a notification entry (xml carried as CDATA, from = issuer) as a new item of an account node.
        /// Returns false for an unknown node.
        /// </summary>
        public bool PublishNotification(string accountNode, string issuerJid, string xml)
        {
            lock (_lock)
            {
                Node node;
                if (!_nodes.TryGetValue(accountNode, out node))
                {
                    return false;
                }
                Publish(accountNode, node, new XElement(PubSubNs + "item", new XAttribute("id", Guid.NewGuid().ToString("N")),
                    new XElement(PubSubNs + "entry", new XAttribute("from", issuerJid), new XCData(xml))));
                return true;
            }
        }

        /// <summary>
        /// Sends a node-less notification entry to every session of user@domain. Returns the number of sessions reached.
        /// </summary>
        public int SendNotification(string user, string issuerJid, string xml)
        {
            var to = user + "@" + Domain;
            lock (_lock)
            {
                return SendTo(to, Message(to, Domain, new XElement(EventNs + "items", new XElement(EventNs + "item",
                    new XElement(EventNs + "entry", new XAttribute("from", issuerJid), new XCData(xml))))));
            }
        }

        private void OnStanza(Session session, XElement stanza)
        {
            if (stanza.Name == SaslNs + "auth")
            {
                Authenticate(session, stanza);
            }
            else if (session.User != null && stanza.Name.LocalName == "iq")
            {
                OnIq(session, stanza);
            }
            else if (session.Jid != null && stanza.Name.LocalName == "presence")
            {
                OnPresence(session, stanza);
            }
            else if (session.Jid != null && stanza.Name.LocalName == "message")
            {
                stanza.SetAttributeValue("from", session.Jid);
                SendTo((string)stanza.Attribute("to") ?? "", stanza);
            }
        }

        /// <summary>
        /// SASL PLAIN: "\0user\0password", the user name compared exactly as sent.
        /// </summary>
        private void Authenticate(Session session, XElement auth)
        {
            string[] parts;
            try
            {
                parts = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Value)).Split('\0');
            }
            catch (FormatException)
            {
                parts = new string[0];
            }
            string password;
            if ((string)auth.Attribute("mechanism") == "PLAIN" && parts.Length == 3 && _users.TryGetValue(parts[1], out password) && password == parts[2])
            {
                session.User = parts[1];
                Send(session, new XElement(SaslNs + "success"));
            }
            else
            {
                Send(session, new XElement(SaslNs + "failure", new XElement(SaslNs + "not-authorized")));
            }
        }

        private void OnIq(Session session, XElement iq)
        {
            var type = (string)iq.Attribute("type");
            var query = iq.Elements().FirstOrDefault();
            if ((type != "get" && type != "set") || query == null)
            {
                return;
            }
            var to = (string)iq.Attribute("to");
            if (to == PubSubJid)
            {
                OnPubSub(session, iq, query);
            }
            else if (to != null && to != Domain)
            {
                Error(session, iq, Domain, "service-unavailable");
            }
            else if (query.Name == BindNs + "bind")
            {
                session.Jid = session.User + "@" + Domain + "/" + Guid.NewGuid().ToString("N").Substring(0, 8);
                Console.WriteLine("bound: " + session.Jid);
                Result(session, iq, Domain, new XElement(BindNs + "bind", new XElement(BindNs + "jid", session.Jid)));
            }
            else if (query.Name == SessionNs + "session" || query.Name == DiscoInfoNs + "query")
            {
                Result(session, iq, Domain, query);
            }
            else if (query.Name == DiscoItemsNs + "query")
            {
                Result(session, iq, Domain, new XElement(DiscoItemsNs + "query",
                    new XElement(DiscoItemsNs + "item", new XAttribute("jid", PubSubJid), new XAttribute("name", "Publish-Subscribe service"))));
            }
            else
            {
                Error(session, iq, Domain, "feature-not-implemented");
            }
        }

        /// <summary>
        /// disco#info on a node and the pub-sub operations the client uses. Replies echo the request's query or carry an
        /// items element for the node.
        /// </summary>
        private void OnPubSub(Session session, XElement iq, XElement query)
        {
            var disco = query.Name == DiscoInfoNs + "query";
            var op = disco ? query : query.Elements().FirstOrDefault();
            var name = (string)op?.Attribute("node");
            Node node;
            if (name == null || (!disco && query.Name != PubSubNs + "pubsub"))
            {
                Error(session, iq, PubSubJid, "bad-request", "modify");
            }
            else if (op.Name == PubSubNs + "create")
            {
                if (_nodes.ContainsKey(name))
                {
                    Error(session, iq, PubSubJid, "conflict");
                    return;
                }
                _nodes.Add(name, new Node { DeliverPayloads = Flag(query, "pubsub#deliver_payloads"), PersistItems = Flag(query, "pubsub#persist_items") });
                Result(session, iq, PubSubJid);
            }
            else if (!_nodes.TryGetValue(name, out node))
            {
                Error(session, iq, PubSubJid, "item-not-found");
            }
            else if (disco)
            {
                Result(session, iq, PubSubJid, query);
            }
            else
            {
                var jid = (string)op.Attribute("jid") ?? session.Jid;
                var ids = op.Elements(PubSubNs + "item").Select(i => (string)i.Attribute("id")).ToList();
                switch (op.Name.LocalName)
                {
                    case "subscribe":
                        if (!node.Subscribers.Contains(jid))
                        {
                            node.Subscribers.Add(jid);
                        }
                        Result(session, iq, PubSubJid, new XElement(PubSubNs + "pubsub", new XElement(PubSubNs + "subscription",
                            new XAttribute("node", name), new XAttribute("jid", jid), new XAttribute("subscription", "subscribed"))));
                        break;
                    case "unsubscribe":
                        if (node.Subscribers.Remove(jid))
                        {
                            Result(session, iq, PubSubJid);
                        }
                        else
                        {
                            Error(session, iq, PubSubJid, "unexpected-request");
                        }
                        break;
                    case "publish":
                        var item = op.Element(PubSubNs + "item") ?? new XElement(PubSubNs + "item");
                        if (item.Attribute("id") == null)
                        {
                            item.SetAttributeValue("id", Guid.NewGuid().ToString("N"));
                        }
                        Result(session, iq, PubSubJid, new XElement(PubSubNs + "pubsub", new XElement(PubSubNs + "publish",
                            new XAttribute("node", name), new XElement(PubSubNs + "item", item.Attribute("id")))));
                        Publish(name, node, item);
                        break;
                    case "items":
                        Result(session, iq, PubSubJid, new XElement(PubSubNs + "pubsub", new XElement(PubSubNs + "items", new XAttribute("node", name),
                            node.Items.Where(i => ids.Count == 0 || ids.Contains((string)i.Attribute("id"))).Select(i => new XElement(i)))));
                        break;
                    case "retract":
                        node.Items.RemoveAll(i => ids.Contains((string)i.Attribute("id")));
                        Result(session, iq, PubSubJid);
                        break;
                    default:
                        Error(session, iq, PubSubJid, "feature-not-implemented");
                        break;
                }
            }
        }

        /// <summary>
        /// Stores the item (replacing one with the same id) when the node persists items, and sends an event to every
        /// subscriber, with the payload only when the node delivers payloads.
        /// </summary>
        private void Publish(string name, Node node, XElement item)
        {
            var id = (string)item.Attribute("id");
            if (node.PersistItems)
            {
                node.Items.RemoveAll(i => (string)i.Attribute("id") == id);
                node.Items.Add(new XElement(PubSubNs + "item", new XAttribute("id", id), item.Elements()));
            }
            foreach (var jid in node.Subscribers)
            {
                SendTo(jid, Message(jid, PubSubJid, new XElement(EventNs + "items", new XAttribute("node", name),
                    new XElement(EventNs + "item", new XAttribute("id", id), node.DeliverPayloads ? item.Elements() : null))));
            }
        }

        /// <summary>
        /// Broadcast presence: stored, sent to the other available sessions; a session's first presence also brings it
        /// theirs.
        /// </summary>
        private void OnPresence(Session session, XElement presence)
        {
            var type = (string)presence.Attribute("type");
            if (type != null && type != "unavailable")
            {
                return;
            }
            presence.SetAttributeValue("from", session.Jid);
            presence.SetAttributeValue("to", null);
            Broadcast(session, presence);
            if (!session.Announced)
            {
                foreach (var other in _sessions.Values.Where(s => s != session && s.Presence != null).ToList())
                {
                    Send(session, Addressed(other.Presence, session.Jid));
                }
            }
            session.Announced = true;
            session.Presence = type == null ? new XElement(presence) : null;
        }

        private void Broadcast(Session from, XElement presence)
        {
            foreach (var other in _sessions.Values.Where(s => s != from && s.Presence != null).ToList())
            {
                Send(other, Addressed(presence, other.Jid));
            }
        }

        /// <summary>
        /// Sends a copy of the stanza to the session with that full JID, or to every session of that bare JID.
        /// </summary>
        private int SendTo(string jid, XElement stanza)
        {
            var targets = _sessions.Values.Where(s => s.Jid != null && (s.Jid == jid || s.Jid.StartsWith(jid + "/"))).ToList();
            foreach (var session in targets)
            {
                Send(session, new XElement(stanza));
            }
            return targets.Count;
        }

        private static XElement Addressed(XElement stanza, string to)
        {
            var copy = new XElement(stanza);
            copy.SetAttributeValue("to", to);
            return copy;
        }

        private static XElement Message(string to, string from, XElement eventChild)
        {
            return new XElement(ClientNs + "message", new XAttribute("from", from), new XAttribute("to", to), new XElement(EventNs + "event", eventChild));
        }

        private void Result(Session session, XElement iq, string from, params object[] content)
        {
            Send(session, new XElement(ClientNs + "iq", new XAttribute("type", "result"), new XAttribute("id", (string)iq.Attribute("id") ?? ""),
                new XAttribute("from", from), session.Jid == null ? null : new XAttribute("to", session.Jid), content));
        }

        /// <summary>
        /// An error reply: the request's children echoed first, then the error condition.
        /// </summary>
        private void Error(Session session, XElement iq, string from, string condition, string type = "cancel")
        {
            Send(session, new XElement(ClientNs + "iq", new XAttribute("type", "error"), new XAttribute("id", (string)iq.Attribute("id") ?? ""),
                new XAttribute("from", from), session.Jid == null ? null : new XAttribute("to", session.Jid), iq.Elements(),
                new XElement(ClientNs + "error", new XAttribute("type", type), new XElement(StanzaNs + condition))));
        }

        /// <summary>
        /// A boolean field of a configure form; true when the form leaves it out.
        /// </summary>
        private static bool Flag(XElement form, string field)
        {
            var value = (string)form.Descendants(DataNs + "field").FirstOrDefault(f => (string)f.Attribute("var") == field)?.Element(DataNs + "value");
            return value == null || value == "1" || value == "true";
        }

        /// <summary>
        /// A leaf node: its configuration, stored items (oldest first) and subscribed full JIDs.
        /// </summary>
        private class Node
        {
            public bool DeliverPayloads;
            public bool PersistItems;
            public readonly List<XElement> Items = new List<XElement>();
            public readonly List<string> Subscribers = new List<string>();
        }
    }
}
