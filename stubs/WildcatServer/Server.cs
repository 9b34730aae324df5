// Stand-in for the Wildcat XMPP server: the BOSH endpoint (XEP-0124/0206) and its sessions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace WildcatServer
{
    /// <summary>
    /// Stand-in for the Wildcat XMPP server: serves BOSH sessions at one URL for one XMPP domain and a fixed set of users.
    /// All state is guarded by one lock; held requests are kept without a thread and answered later.
    /// </summary>
    public partial class Server
    {
        private static readonly XNamespace BoshNs = "http://jabber.org/protocol/httpbind";
        private static readonly XNamespace XboshNs = "urn:xmpp:xbosh";
        private static readonly XNamespace StreamNs = "http://etherx.jabber.org/streams";
        private const int MaxWait = 60;
        private const int Inactivity = 90;

        private readonly object _lock = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly IDictionary<string, string> _users;
        private Timer _timer;

        /// <summary>
        /// Creates a server for <paramref name="url"/> (an HttpListener prefix ending in '/'), <paramref name="domain"/>
        /// and the users given as name -> password; names are compared exactly as the client sends them.
        /// </summary>
        public Server(string url, string domain, IDictionary<string, string> users)
        {
            Domain = domain;
            _users = users;
            _listener.Prefixes.Add(url);
        }

        public string Domain { get; }

        /// <summary>
        /// The JID of the pub-sub service, listed in the domain's disco#items.
        /// </summary>
        public string PubSubJid => "pubsub." + Domain;

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
            _timer = new Timer(_ => Tick(), null, 1000, 1000);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception e)
                {
                    // Mono's HttpListener still reports IsListening after Close; its GetContext then throws ObjectDisposedException.
                    if (e is ObjectDisposedException || !_listener.IsListening)
                    {
                        return;
                    }
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        /// <summary>
        /// Takes one HTTP request: creates a session, or hands the body to its session in rid order.
        /// </summary>
        private void Handle(HttpListenerContext context)
        {
            XElement body;
            long rid;
            try
            {
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = XElement.Parse(reader.ReadToEnd());
                }
                rid = (long)body.Attribute("rid");
            }
            catch (Exception)
            {
                Respond(context, Terminate("bad-request"));
                return;
            }
            lock (_lock)
            {
                var sid = (string)body.Attribute("sid");
                if (sid == null)
                {
                    Create(context, body, rid);
                    return;
                }
                Session session;
                if (!_sessions.TryGetValue(sid, out session))
                {
                    Respond(context, Terminate("item-not-found"));
                    return;
                }
                if (rid < session.NextRid)
                {
                    Respond(context, new XElement(BoshNs + "body"));
                    return;
                }
                // A request that arrives early waits here until the ones before it are processed.
                session.Early[rid] = Tuple.Create(context, body);
                Tuple<HttpListenerContext, XElement> next;
                while (_sessions.ContainsKey(sid) && session.Early.TryGetValue(session.NextRid, out next))
                {
                    session.Early.Remove(session.NextRid++);
                    Process(session, next.Item1, next.Item2);
                }
            }
        }

        private void Create(HttpListenerContext context, XElement body, long rid)
        {
            if ((string)body.Attribute("to") != Domain)
            {
                Respond(context, Terminate("host-unknown"));
                return;
            }
            var session = new Session
            {
                Sid = Guid.NewGuid().ToString("N"),
                NextRid = rid + 1,
                Wait = Math.Min(MaxWait, (int?)body.Attribute("wait") ?? MaxWait),
                LastSeen = DateTime.UtcNow
            };
            _sessions.Add(session.Sid, session);
            Respond(context, new XElement(BoshNs + "body",
                new XAttribute("sid", session.Sid), new XAttribute("wait", session.Wait), new XAttribute("requests", 2),
                new XAttribute("hold", 1), new XAttribute("inactivity", Inactivity), new XAttribute("ver", "1.6"),
                new XAttribute("from", Domain), new XAttribute(XNamespace.Xmlns + "xmpp", XboshNs), new XAttribute(XboshNs + "version", "1.0"),
                new XElement(StreamNs + "features", new XElement(SaslNs + "mechanisms", new XElement(SaslNs + "mechanism", "PLAIN")))));
        }

        /// <summary>
        /// Processes one request in rid order: restart, stanzas, then holds it or ends the session.
        /// </summary>
        private void Process(Session session, HttpListenerContext context, XElement body)
        {
            session.LastSeen = DateTime.UtcNow;
            if ((string)body.Attribute(XboshNs + "restart") == "true")
            {
                session.Queue.Add(new XElement(StreamNs + "features", new XElement(BindNs + "bind"), new XElement(SessionNs + "session")));
            }
            foreach (var stanza in body.Elements().ToList())
            {
                try
                {
                    OnStanza(session, stanza);
                }
                catch (Exception e)
                {
                    Console.WriteLine("stanza failed: " + e.Message);
                }
            }
            session.Waiting.Add(Tuple.Create(context, DateTime.UtcNow.AddSeconds(session.Wait)));
            if ((string)body.Attribute("type") == "terminate")
            {
                End(session);
            }
            else
            {
                Flush(session);
            }
        }

        /// <summary>
        /// Queues a stanza for a session and sends what is queued if a request is waiting.
        /// </summary>
        private void Send(Session session, XElement stanza)
        {
            session.Queue.Add(stanza);
            Flush(session);
        }

        /// <summary>
        /// Answers the earliest waiting requests: all but one at once, the last one when data is queued.
        /// </summary>
        private void Flush(Session session)
        {
            while (session.Waiting.Count > 1 || (session.Waiting.Count == 1 && session.Queue.Count > 0))
            {
                Respond(session.Waiting[0].Item1, new XElement(BoshNs + "body", session.Queue));
                session.Waiting.RemoveAt(0);
                session.Queue.Clear();
                session.LastSeen = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Ends a session: answers its requests with terminate and tells the others it is unavailable.
        /// </summary>
        private void End(Session session)
        {
            _sessions.Remove(session.Sid);
            foreach (var context in session.Waiting.Select(w => w.Item1).Concat(session.Early.Values.Select(e => e.Item1)))
            {
                Respond(context, Terminate(null));
            }
            session.Waiting.Clear();
            if (session.Presence != null)
            {
                session.Presence = null;
                Broadcast(session, new XElement(ClientNs + "presence", new XAttribute("type", "unavailable"), new XAttribute("from", session.Jid)));
            }
            Console.WriteLine("session ended: " + (session.Jid ?? session.Sid));
        }

        /// <summary>
        /// Answers held requests whose wait is over, and ends sessions idle past the inactivity limit.
        /// </summary>
        private void Tick()
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                foreach (var session in _sessions.Values.ToList())
                {
                    while (session.Waiting.Count > 0 && session.Waiting[0].Item2 <= now)
                    {
                        Respond(session.Waiting[0].Item1, new XElement(BoshNs + "body"));
                        session.Waiting.RemoveAt(0);
                        session.LastSeen = now;
                    }
                    if (session.Waiting.Count == 0 && (now - session.LastSeen).TotalSeconds > Inactivity)
                    {
                        End(session);
                    }
                }
            }
        }

        private static XElement Terminate(string condition)
        {
            return new XElement(BoshNs + "body", new XAttribute("type", "terminate"), condition == null ? null : new XAttribute("condition", condition));
        }

        private static void Respond(HttpListenerContext context, XElement body)
        {
            if (body.Elements(StreamNs + "features").Any())
            {
                body.Add(new XAttribute(XNamespace.Xmlns + "stream", StreamNs));
            }
            var bytes = Encoding.UTF8.GetBytes(body.ToString(SaveOptions.DisableFormatting));
            try
            {
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client has gone away; its session ends by inactivity.
            }
        }

        /// <summary>
        /// One BOSH session and, once bound, one XMPP session of a user.
        /// </summary>
        private class Session
        {
            public string Sid;
            public long NextRid;
            public int Wait;
            public DateTime LastSeen;
            public readonly SortedDictionary<long, Tuple<HttpListenerContext, XElement>> Early = new SortedDictionary<long, Tuple<HttpListenerContext, XElement>>();

            /// <summary>
            /// Processed requests not yet answered, earliest first, with the time their wait ends.
            /// </summary>
            public readonly List<Tuple<HttpListenerContext, DateTime>> Waiting = new List<Tuple<HttpListenerContext, DateTime>>();

            public readonly List<XElement> Queue = new List<XElement>();

            /// <summary>
            /// The authenticated user name, then the bound full JID.
            /// </summary>
            public string User;
            public string Jid;

            /// <summary>
            /// The last available presence the session sent (from set), null when unavailable.
            /// </summary>
            public XElement Presence;
            public bool Announced;
        }
    }
}
