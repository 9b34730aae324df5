// Stand-in for the MatriX XMPP SDK: the XMPP client over BOSH (XEP-0124/0206) with SASL PLAIN,
// resource bind and session, and the IQ filter. Written from the library's calls; only the members
// it uses.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Matrix.Net;
using Matrix.Xml;
using Matrix.Xmpp.Sasl;

namespace Matrix.Xmpp.Client
{
    /// <summary>
    /// An XMPP client session over BOSH. Open returns at once; results arrive as events, raised one
    /// at a time on the client's own event thread, in the order the server sent them. Handlers may
    /// send, Close and Dispose. After Dispose only OnCreateWebRequest is still raised.
    /// </summary>
    public class XmppClient : IDisposable
    {
        /// <summary>
        /// The most HTTP requests open at once: one long poll and one send.
        /// </summary>
        private const int MaxRequests = 2;

        private static readonly object Restart = new object();
        private static readonly object Terminate = new object();

        private readonly object _lock = new object();
        private readonly List<object> _outgoing = new List<object>();
        private readonly SortedDictionary<long, XElement> _responses = new SortedDictionary<long, XElement>();
        private readonly Queue<Action> _events = new Queue<Action>();
        private string _sid;
        private long _rid;
        private long _nextResponseRid;
        private int _openRequests;
        private DateTime _lastRequest;
        private bool _opened;
        private bool _terminateQueued;
        private bool _terminateSent;
        private bool _stopped;
        private volatile bool _disposed;
        private int _lastId;
        private Timer _keepAliveTimer;

        public XmppClient()
        {
            IqFilter = new IqFilter(this);
            KeepAliveInterval = 30;
        }

        public event EventHandler<ExceptionEventArgs> OnError;

        public event EventHandler<EventArgs> OnClose;

        public event EventHandler<SaslEventArgs> OnAuthError;

        public event EventHandler<JidEventArgs> OnBind;

        public event EventHandler<IqEventArgs> OnBindError;

        public event EventHandler<WebRequestEventArgs> OnCreateWebRequest;

        public event EventHandler<TextEventArgs> OnSendXml;

        public event EventHandler<TextEventArgs> OnReceiveXml;

        /// <summary>
        /// Every received presence and message, for the managers.
        /// </summary>
        internal event Action<XmppXElement> StanzaReceived;

        /// <summary>
        /// Sent at bind when not null; null lets the server assign the resource.
        /// </summary>
        public string Resource { get; set; }

        public Transport Transport { get; set; }

        public bool AutoReplyToPing { get; set; }

        /// <summary>
        /// Only false is supported: the stand-in never asks for the roster.
        /// </summary>
        public bool AutoRoster { get; set; }

        /// <summary>
        /// Only false is supported: the stand-in sends no presence of its own after login.
        /// </summary>
        public bool AutoPresence { get; set; }

        /// <summary>
        /// Seconds; when only the long poll has been open this long, an empty body is sent.
        /// </summary>
        public int KeepAliveInterval { get; set; }

        /// <summary>
        /// The SASL user name, sent as it is.
        /// </summary>
        public string Username { get; set; }

        public string Password { get; set; }

        public string XmppDomain { get; set; }

        /// <summary>
        /// The BOSH endpoint.
        /// </summary>
        public Uri Uri { get; set; }

        public IqFilter IqFilter { get; }

        /// <summary>
        /// True from the bind until the session ends.
        /// </summary>
        public bool StreamActive { get; private set; }

        /// <summary>
        /// Starts the BOSH session with its first request and returns.
        /// </summary>
        public void Open()
        {
            new Thread(EventLoop) { IsBackground = true, Name = "Matrix events" }.Start();
            _keepAliveTimer = new Timer(s => Pump(), null, 1000, 1000);
            lock (_lock)
            {
                _opened = true;
                _rid = new Random().Next(1, int.MaxValue);
                _nextResponseRid = _rid;
                StartRequest(NewBody(
                    new XAttribute("to", XmppDomain),
                    new XAttribute("wait", 60),
                    new XAttribute("hold", 1),
                    new XAttribute("ver", "1.6"),
                    new XAttribute(XNamespace.Xml + "lang", "en"),
                    new XAttribute(XNamespace.Xmlns + "xmpp", Ns.XBosh),
                    new XAttribute(Ns.XBosh + "version", "1.0"),
                    new XAttribute("content", "text/xml; charset=utf-8")));
            }
        }

        /// <summary>
        /// Ends the session: the stanzas already sent go out first, in the terminate body.
        /// </summary>
        public void Close()
        {
            lock (_lock)
            {
                StreamActive = false;
                if (_terminateQueued || !_opened)
                {
                    return;
                }
                _terminateQueued = true;
                _outgoing.Add(Terminate);
            }
            Pump();
        }

        public void Send(XmppXElement stanza)
        {
            Enqueue(new XElement(stanza));
        }

        public void SendUnavailablePresence()
        {
            Send(new Presence(PresenceType.Unavailable));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the session if still open and stops raising events. A terminate body still
        /// pending goes out afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
            Close();
            lock (_events)
            {
                _disposed = true;
                Monitor.PulseAll(_events);
            }
            _keepAliveTimer?.Dispose();
        }

        internal string NextId()
        {
            return "mx" + Interlocked.Increment(ref _lastId);
        }

        private void Enqueue(object item)
        {
            lock (_lock)
            {
                if (_terminateQueued)
                {
                    return;
                }
                _outgoing.Add(item);
            }
            Pump();
        }

        /// <summary>
        /// Starts the requests that are due: queued data while fewer than two are open, an empty
        /// poll when none is open, and a keep-alive when only the poll has been open too long.
        /// </summary>
        private void Pump()
        {
            lock (_lock)
            {
                while (_sid != null && !_stopped && !_terminateSent && _openRequests < MaxRequests)
                {
                    bool keepAlive = (DateTime.UtcNow - _lastRequest).TotalSeconds >= KeepAliveInterval;
                    if (_outgoing.Count == 0 && _openRequests > 0 && !keepAlive)
                    {
                        return;
                    }
                    StartRequest(NextBody());
                    if (_outgoing.Count == 0)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Takes a restart alone, or the stanzas queued up to the next restart, with terminate when
        /// it comes next.
        /// </summary>
        private XElement NextBody()
        {
            XElement body = NewBody(new XAttribute("sid", _sid));
            if (_outgoing.Count > 0 && _outgoing[0] == Restart)
            {
                _outgoing.RemoveAt(0);
                body.Add(
                    new XAttribute(Ns.XBosh + "restart", "true"),
                    new XAttribute("to", XmppDomain),
                    new XAttribute(XNamespace.Xml + "lang", "en"),
                    new XAttribute(XNamespace.Xmlns + "xmpp", Ns.XBosh));
                return body;
            }
            while (_outgoing.Count > 0 && _outgoing[0] != Restart)
            {
                object item = _outgoing[0];
                _outgoing.RemoveAt(0);
                if (item == Terminate)
                {
                    body.SetAttributeValue("type", "terminate");
                    _terminateSent = true;
                    break;
                }
                body.Add(item);
            }
            return body;
        }

        private static XElement NewBody(params object[] content)
        {
            return new XElement(Ns.HttpBind + "body", content);
        }

        /// <summary>
        /// Gives the body the next rid and posts it on a thread of its own. Called under _lock.
        /// </summary>
        private void StartRequest(XElement body)
        {
            long rid = _rid++;
            body.SetAttributeValue("rid", rid);
            _openRequests++;
            _lastRequest = DateTime.UtcNow;
            new Thread(() => Request(body, rid)) { IsBackground = true, Name = "Matrix BOSH " + rid }.Start();
        }

        private void Request(XElement body, long rid)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Uri);
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                // Straight to the endpoint; the long poll and the send of this client, and those of
                // other clients in the process, are open at once.
                request.Proxy = null;
                request.ServicePoint.ConnectionLimit = 64;
                request.ServicePoint.Expect100Continue = false;
                // Raised for every request, also for the terminate body that goes out after Dispose.
                OnCreateWebRequest?.Invoke(this, new WebRequestEventArgs(request));

                byte[] bytes = new UTF8Encoding(false).GetBytes(body.ToString(SaveOptions.DisableFormatting));
                Raise(OnSendXml, new TextEventArgs());
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                string text;
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    text = reader.ReadToEnd();
                }
                Raise(OnReceiveXml, new TextEventArgs());
                Received(rid, XElement.Parse(text));
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
            finally
            {
                lock (_lock)
                {
                    _openRequests--;
                }
                Pump();
            }
        }

        /// <summary>
        /// Handles response bodies in rid order, whatever order they arrive in.
        /// </summary>
        private void Received(long rid, XElement body)
        {
            lock (_lock)
            {
                _responses[rid] = body;
                while (_responses.TryGetValue(_nextResponseRid, out body))
                {
                    _responses.Remove(_nextResponseRid++);
                    Handle(body);
                }
            }
        }

        /// <summary>
        /// Takes the sid from the first response, queues the payload for the event thread and ends
        /// the session on a terminate body. Called under _lock.
        /// </summary>
        private void Handle(XElement body)
        {
            if (_stopped)
            {
                return;
            }
            bool terminate = (string)body.Attribute("type") == "terminate";
            if (_sid == null && !terminate)
            {
                _sid = (string)body.Attribute("sid");
            }
            foreach (XElement child in body.Elements())
            {
                Post(() => Dispatch(child));
            }
            if (terminate)
            {
                _stopped = true;
                StreamActive = false;
                string condition = (string)body.Attribute("condition");
                if (condition != null && !_terminateSent)
                {
                    Post(() => Raise(OnError, new ExceptionEventArgs(new Exception("BOSH session terminated: " + condition))));
                }
                else
                {
                    Post(() => Raise(OnClose, new EventArgs()));
                }
            }
        }

        /// <summary>
        /// A failed request ends the session with OnError, unless the session is already ending.
        /// </summary>
        private void Fail(Exception ex)
        {
            lock (_lock)
            {
                if (_stopped || _terminateSent)
                {
                    return;
                }
                _stopped = true;
                StreamActive = false;
            }
            Post(() => Raise(OnError, new ExceptionEventArgs(ex)));
        }

        /// <summary>
        /// Runs on the event thread: the login steps, IQ responses, pings, presence and messages.
        /// </summary>
        private void Dispatch(XElement received)
        {
            XmppXElement element = StanzaFactory.Create(received);
            if (element.Name == Ns.Streams + "features")
            {
                if (element.Element(Ns.Sasl + "mechanisms") != null)
                {
                    Authenticate(element.Element(Ns.Sasl + "mechanisms"));
                }
                else if (element.Element(Ns.Bind + "bind") != null)
                {
                    BindResource();
                }
            }
            else if (element.Name == Ns.Sasl + "success")
            {
                Enqueue(Restart);
            }
            else if (element.Name == Ns.Sasl + "failure")
            {
                Raise(OnAuthError, new SaslEventArgs());
            }
            else if (element.Name == Ns.Streams + "error")
            {
                Raise(OnError, new ExceptionEventArgs(new Exception("Stream error: " + element.Elements().Select(e => e.Name.LocalName).FirstOrDefault())));
            }
            else if (element is Iq)
            {
                Iq iq = (Iq)element;
                if (iq.Type == IqType.Result || iq.Type == IqType.Error)
                {
                    IqFilter.Handle(iq);
                }
                else if (AutoReplyToPing && iq.Type == IqType.Get && iq.Element(Ns.Ping + "ping") != null)
                {
                    Send(new Iq { Type = IqType.Result, Id = iq.Id, To = iq.From });
                }
            }
            else if (element is Presence || element is Message)
            {
                StanzaReceived?.Invoke(element);
            }
        }

        private void Authenticate(XElement mechanisms)
        {
            if (!mechanisms.Elements(Ns.Sasl + "mechanism").Any(m => m.Value == "PLAIN"))
            {
                Raise(OnError, new ExceptionEventArgs(new Exception("The server offers no SASL PLAIN")));
                return;
            }
            string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + Username + "\0" + Password));
            Enqueue(new XElement(Ns.Sasl + "auth", new XAttribute("mechanism", "PLAIN"), credentials));
        }

        private void BindResource()
        {
            Iq bind = new Iq { Type = IqType.Set };
            bind.Add(new XElement(Ns.Bind + "bind", Resource == null ? null : new XElement(Ns.Bind + "resource", Resource)));
            IqFilter.SendIq(bind, OnBindResult);
        }

        private void OnBindResult(object sender, IqEventArgs e)
        {
            XElement jid = e.Iq.Descendants(Ns.Bind + "jid").FirstOrDefault();
            if (e.Iq.Type != IqType.Result || jid == null)
            {
                Raise(OnBindError, e);
                return;
            }
            Iq session = new Iq { Type = IqType.Set };
            session.Add(new XElement(Ns.Session + "session"));
            IqFilter.SendIq(session, OnSessionResult, new Jid(jid.Value));
        }

        private void OnSessionResult(object sender, IqEventArgs e)
        {
            if (e.Iq.Type != IqType.Result)
            {
                Raise(OnBindError, e);
                return;
            }
            lock (_lock)
            {
                StreamActive = !_terminateQueued && !_stopped;
            }
            Raise(OnBind, new JidEventArgs((Jid)e.State));
        }

        private void Raise<T>(EventHandler<T> handler, T args) where T : System.EventArgs
        {
            if (!_disposed && handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Queues work for the event thread; dropped once disposed.
        /// </summary>
        private void Post(Action action)
        {
            lock (_events)
            {
                if (!_disposed)
                {
                    _events.Enqueue(action);
                    Monitor.Pulse(_events);
                }
            }
        }

        /// <summary>
        /// Runs the queued work one item at a time until Dispose. An exception thrown by a handler
        /// is traced and does not end the session.
        /// </summary>
        private void EventLoop()
        {
            while (true)
            {
                Action action;
                lock (_events)
                {
                    while (_events.Count == 0 && !_disposed)
                    {
                        Monitor.Wait(_events);
                    }
                    if (_disposed)
                    {
                        return;
                    }
                    action = _events.Dequeue();
                }
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Matrix event handler failed: " + ex);
                }
            }
        }
    }

    /// <summary>
    /// Sends IQs and calls each one's callback exactly once, when the result or error with its id
    /// arrives.
    /// </summary>
    public class IqFilter
    {
        private readonly XmppClient _client;
        private readonly Dictionary<string, Tuple<EventHandler<IqEventArgs>, object>> _pending = new Dictionary<string, Tuple<EventHandler<IqEventArgs>, object>>();

        internal IqFilter(XmppClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Gives the IQ an id when it has none and sends it; the callback gets the response and
        /// state.
        /// </summary>
        public void SendIq(Iq iq, EventHandler<IqEventArgs> callback, object state = null)
        {
            if (iq.Id == null)
            {
                iq.Id = _client.NextId();
            }
            if (callback != null)
            {
                lock (_pending)
                {
                    _pending[iq.Id] = Tuple.Create(callback, state);
                }
            }
            _client.Send(iq);
        }

        internal void Handle(Iq response)
        {
            Tuple<EventHandler<IqEventArgs>, object> entry;
            lock (_pending)
            {
                if (response.Id == null || !_pending.TryGetValue(response.Id, out entry))
                {
                    return;
                }
                _pending.Remove(response.Id);
            }
            entry.Item1(_client, new IqEventArgs(response, entry.Item2));
        }
    }
}
