/*
 * Drives the Wildcat client end to end: each test starts a WildcatServer.Server on a loopback
 * port, connects the client as the Alice login, and waits on recording hosts that log each
 * callback as a string. The constructor wires the client, transaction manager and transformation
 * manager to those recorders before any test runs. Dispose disconnects the client, closes any
 * second user and stops the server. Client work completes asynchronously, so the Connect and
 * OpenMap helpers block until the matching callback is recorded. The nested OtherUser opens its
 * own XMPP session to create nodes, publish deltas, send presence and record the pub-sub events it
 * receives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Elnerex.Wildcat.AceClient.Transactions;
using Elnerex.Wildcat.AceClient.Transformations;
using Elnerex.Wildcat.AceClient.Xmpp;
using Matrix;
using Matrix.Xmpp;
using Matrix.Xmpp.Client;
using Xunit;

namespace AceClient.Tests
{
    /// <summary>
    /// The IWildcatClient jobs through ElnerexAceClient against the Wildcat server stand-in, started in-process on a
    /// free loopback port. Alice is the client under test; the other user is the server's own API or Bob, a bare
    /// stand-in XmppClient.
    /// </summary>
    public class WildcatClientTests : IDisposable
    {
        /// <summary>
        /// Shared by the server, every login and the pub-sub address, which OtherUser builds as
        /// "pubsub." plus this domain.
        /// </summary>
        private const string Domain = "example.test";
        private const string PubSubNs = "http://jabber.org/protocol/pubsub";

        /// <summary>
        /// The server's name for the login alice@x.com: the client sends '@' as "%40".
        /// </summary>
        private const string Alice = "alice%40x.com";
        /// <summary>
        /// Sender of the notices the server pushes. The expected callback strings end in "carol",
        /// so the client reports only the user part, without domain or resource.
        /// </summary>
        private const string Carol = "carol@example.test/web";
        /// <summary>
        /// Limit passed to Wait.WaitFor by every Await; the test fails when the wait returns false.
        /// </summary>
        private const int Timeout = 10000;

        /// <summary>
        /// HTTP binding endpoint used by the server, the client and OtherUser alike.
        /// </summary>
        private readonly string _url;
        private readonly WildcatServer.Server _server;
        private readonly IWildcatClient _client;
        private readonly ITransactionManager _transactionManager;
        private readonly ITransformationManager _transformationManager;
        /// <summary>
        /// Recorders the client calls back into. Tests read them through Has or Calls, and
        /// callbacks may arrive on other threads, which is why the transform test locks Calls while
        /// reading it.
        /// </summary>
        private readonly RecordingClientHost _host = new RecordingClientHost();
        private readonly RecordingNotificationHost _notes = new RecordingNotificationHost();
        private readonly RecordingTransactionHost _transactions = new RecordingTransactionHost();
        /// <summary>
        /// Created only by tests that need a second user, so it can be null and Dispose uses ?.
        /// </summary>
        private OtherUser _bob;

        public WildcatClientTests()
        {
            // Port 0 lets the system pick a free port. The listener is stopped once the port has
            // been read from its endpoint, so the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/http-bind/";
            listener.Stop();
            _server = new WildcatServer.Server(_url, Domain, new Dictionary<string, string> { { Alice, "secret" }, { "bob", "secret" } });
            _server.Start();

            var aceClient = new ElnerexAceClient();
            _client = aceClient.GetWildcatClient();
            _transactionManager = aceClient.GetTransactionManager();
            _transformationManager = aceClient.GetTransformationManager();
            _client.SetHost(_host);
            _client.SetNotificationHost(_notes);
            _transactionManager.SetHost(_transactions);
            // Transforms start off, so deltas travel verbatim (the tests expect "<a/>" back
            // unchanged); only the transform test turns them on.
            _transactionManager.SetDenaliTransformEnabled(false);
        }

        public void Dispose()
        {
            // The client disconnects first, while the server is still running to receive it.
            _client.Disconnect();
            _bob?.Dispose();
            _server.Stop();
        }

        [Fact]
        public void ConnectReportsSuccessAndDisconnectReportsDisconnected()
        {
            Connect();

            _client.Disconnect();

            // Disconnected is reported through the host later, not by the Disconnect call itself.
            Await(() => _host.Has("Disconnected"));
        }

        [Fact]
        public void ConnectWithAWrongPasswordReportsAuthorizationFailed()
        {
            // Connect returns true even with a bad password. The failure arrives afterwards as a
            // Connected callback carrying False and XmppAuthorizationFailed.
            Assert.True(_client.Connect("alice@x.com", "wrong", Domain, _url, "AceClient.Tests", "Alice"));

            Await(() => _host.Has("Connected False XmppAuthorizationFailed"));
            ((IDisposable)_client).Dispose();
        }

        [Fact]
        public void OpenMapOfANewMapCreatesAndSubscribesTheNode()
        {
            Connect();

            // The account "acc" is never created; opening the map does not depend on it.
            OpenMap("map-new", "acc");

            // The node did not exist, so opening it has to create it before subscribing; this
            // record shows the subscribe succeeded.
            Await(() => _host.Has("SubscribedToMap map-new True None"));
        }

        [Fact]
        public void OpenMapOfAMapWithDeltasPlaysEachBeforeReportingThemLoaded()
        {
            // Bob creates a map node that keeps items and publishes two deltas before Alice
            // connects, so both are pending deltas when she opens the map.
            _bob = new OtherUser(_url);
            _bob.CreateNode("map-old", false);
            _bob.PublishDelta("map-old", "s:1", "<a/>");
            _bob.PublishDelta("map-old", "s:2", "<b/>");
            Connect();

            OpenMap("map-old", "acc");

            // This check runs without Await right after OpenMap. Both deltas must therefore be
            // played in publish order, with bob as author, before PendingDeltasLoaded is reported.
            Assert.Equal(new[] { "PlayFromUser map-old s:1 bob <a/>", "PlayFromUser map-old s:2 bob <b/>" }, _transactions.Calls);
        }

        [Fact]
        public void CloseMapReportsUnsubscribed()
        {
            Connect();
            OpenMap("map-c", "acc");

            _client.CloseMap("map-c");

            Await(() => _host.Has("UnsubscribedFromMap map-c True None"));
        }

        [Fact]
        public void PublishTransactionReachesTheOtherUserAndItsDeltaIsPlayedHere()
        {
            _bob = new OtherUser(_url);
            Connect();
            OpenMap("map-p", "acc");
            // Bob subscribes only after Alice has opened the map, so the item Alice publishes
            // reaches him as an event.
            _bob.Request(IqType.Set, "<pubsub xmlns='" + PubSubNs + "'><subscribe node='map-p' jid='" + _bob.BoundJid + "'/></pubsub>");

            _transactionManager.PublishTransaction("map-p", "<a/>", "s:1");
            // Bob's delta arrives at Alice as a live event rather than a pending delta.
            _bob.PublishDelta("map-p", "s:2", "<b/>");

            // Published confirms the server accepted item s:1. Got then checks that Bob received
            // it, and the last wait checks that Bob's delta was played for Alice.
            Await(() => _transactions.Has("Published s:1"));
            Await(() => _bob.Got("<item id=\"s:1\""));
            Await(() => _transactions.Has("PlayFromUser map-p s:2 bob <b/>"));
        }

        [Fact]
        public void SendSaveNotificationRetractsTheSavedDeltasAndTellsTheAccountSubscribers()
        {
            _bob = new OtherUser(_url);
            // The account node delivers payloads, and Bob subscribes to it so that he sees the
            // fileSaved notice the save sends.
            _bob.CreateNode("acc-s", true);
            _bob.Request(IqType.Set, "<pubsub xmlns='" + PubSubNs + "'><subscribe node='acc-s' jid='" + _bob.BoundJid + "'/></pubsub>");
            _bob.CreateNode("map-s", false);
            _bob.PublishDelta("map-s", "s:1", "<a/>");
            _bob.PublishDelta("map-s", "s:2", "<b/>");
            Connect();
            SubscribeToAccount("acc-s", "map-s");
            // With s:1 and s:2 played on open, the last played delta id is s:2.
            Assert.Equal("s:2", _client.GetLastPlayedDeltaId("map-s"));

            _client.SendSaveNotification("map-s", "acc-s", "s:2", true);

            // After the save, the host records the retraction, Bob sees the fileSaved notice on
            // the account node, and Alice gets DocumentSaved with herself named by her escaped
            // login.
            Await(() => _host.Has("RetractedItems map-s True None"));
            Await(() => _bob.Got("type=\"fileSaved\""));
            Await(() => _notes.Has("DocumentSaved map-s " + Alice));
            var items = _bob.Request(IqType.Get, "<pubsub xmlns='" + PubSubNs + "'><items node='map-s'/></pubsub>");
            // Both saved deltas have been retracted, so the map node now returns no items.
            Assert.Empty(items.Descendants().Where(e => e.Name.LocalName == "item"));
        }

        [Fact]
        public void AnotherUserOpeningTheMapUpdatesPresenceAndThePresenceList()
        {
            Connect();
            OpenMap("map-m", "acc");
            _bob = new OtherUser(_url);

            // The map is listed in the XHTML body of the presence, in the same shape as the
            // presence the client sends.
            _bob.SendMapPresence("map-m");

            Await(() => _host.Has("UpdatePresence map-m"));
            // With false only other users are listed; with true Alice is included. The second list
            // is sorted because its order is not fixed.
            Assert.Equal(new[] { "bob" }, _client.GetPresenceListGuid("map-m", false));
            Assert.Equal(new[] { Alice, "bob" }, _client.GetPresenceListGuid("map-m", true).OrderBy(u => u, StringComparer.Ordinal));
        }

        [Fact]
        public void AccountNotificationsReachTheirNotificationHostCallbacks()
        {
            _bob = new OtherUser(_url);
            _bob.CreateNode("acc-n", true);
            Connect();
            SubscribeToAccount("acc-n", "map-n");
            // Each pair is a notice payload and the line the notification host records. Path
            // attributes are cut to their last segment (r/p1 gives p1), except for aclChanged,
            // which keeps the full path. Account-level callbacks take the account from the node,
            // as in UserAdded acc-n u1.
            var notices = new[]
            {
                ("<n type='fileSaved' id='m1'><deltas><delta id='d1'/></deltas></n>", "DocumentSaved m1 carol"),
                ("<n type='itemCreated' id='i1' parentPath='r/p1'/>", "ItemAdded i1 p1 carol"),
                ("<n type='itemChanged' id='i1'><property name='syncVersion'>7</property></n>", "ItemSyncVersionChanged i1 7 carol"),
                ("<n type='checkedOut' id='i2'/>", "ItemChanged i2 carol"),
                ("<n type='checkedIn' id='i3'/>", "ItemChanged i3 carol"),
                ("<n type='unlocked' id='i4'/>", "ItemChanged i4 carol"),
                ("<n type='tagsChanged' id='i1'/>", "ItemTagsChanged i1 carol"),
                ("<n type='versionCreated' id='m1' version='v1'/>", "VersionCreated v1 m1 carol"),
                ("<n type='versionChanged' id='m1' version='v2'/>", "VersionChanged v2 m1 carol"),
                ("<n type='versionDeleted' id='f1' version='v3'/>", "VersionDeleted v3 f1 carol"),
                ("<n type='itemDeleted' id='i1' parentPath='r/p1'/>", "ItemDeleted i1 p1 carol"),
                ("<n type='itemDestroyed' id='i1' parentPath='r/p1'/>", "ItemDestroyed i1 p1 carol"),
                ("<n type='itemUndeleted' id='i1' parentPath='r/p1'/>", "ItemUndeleted i1 p1 carol"),
                ("<n type='aclChanged' id='i1' parentPath='r/p1'/>", "ItemAclChanged i1 r/p1 carol"),
                ("<n type='userAdded' id='u1'/>", "UserAdded acc-n u1 carol"),
                ("<n type='itemMoved' id='i1' oldParentPath='r/p1' newParentPath='r/p2'/>", "ItemMoved i1 p1 p2 carol"),
                ("<n type='versionPromoted' id='m1' version='v1'/>", "VersionPromoted m1 v1 carol"),
                ("<n type='roleChanged' id='u1' role='admin'/>", "UserRoleChanged u1 admin carol"),
                ("<n type='pendingUserRemoved' email='e@x.com'/>", "PendingUserRemoved acc-n e@x.com carol"),
                ("<n type='userRemoved' id='u1'/>", "UserRemoved acc-n u1 carol"),
                ("<n type='accountUpdated'/>", "AccountUpdated acc-n carol")
            };

            foreach (var notice in notices)
            {
                // PublishNotification returns whether the node existed and the notice went out.
                Assert.True(_server.PublishNotification("acc-n", Carol, notice.Item1));
            }

            // The wait is on the count first. The exact comparison then shows that the callbacks
            // fire in publish order.
            Await(() => _notes.Calls.Count == notices.Length);
            Assert.Equal(notices.Select(n => n.Item2), _notes.Calls);
        }

        [Fact]
        public void NodeLessNoticesReachTheirNotificationHostCallbacks()
        {
            Connect();
            // These notices go straight to Alice rather than through a node. welcome names its
            // account in an attribute, and both subscription types lead to the same callback with
            // no sender.
            var notices = new[]
            {
                ("<n type='welcome' accountRefId='acc-w'/>", "WelcomeMessage acc-w"),
                ("<n messageSource='Action' type='TaskActivity' project_id='p1' task_id='t1' activity_type='Done'/>", "TaskActivityMessage p1 t1 Done carol"),
                ("<n messageSource='Action' type='UserActivity' activity_type='Invite' invitees='dan'/>", "UserActivityMessage dan Invite carol"),
                ("<n messageSource='Action' type='ProjectActivity' project_id='p1' activity_type='Renamed'/>", "ProjectActivityMessage p1 Renamed carol"),
                ("<n type='userSubscriptionUpdated'/>", "SubscriptionUpdated"),
                ("<n type='accountSubscriptionUpdated'/>", "SubscriptionUpdated")
            };

            foreach (var notice in notices)
            {
                // SendNotification returns a count, which is expected to be 1 here because only
                // Alice is connected.
                Assert.Equal(1, _server.SendNotification(Alice, Carol, notice.Item1));
            }

            Await(() => _notes.Calls.Count == notices.Length);
            Assert.Equal(notices.Select(n => n.Item2), _notes.Calls);
        }

        [Fact]
        public void DeletingAnOpenMapsNodeOnTheServerReportsDocumentNodeDeleted()
        {
            Connect();
            OpenMap("map-d", "acc");

            // Deleting the node on the server side must reach the client as DocumentNodeDeleted
            // for the open map.
            Assert.True(_server.DeleteNode("map-d"));

            Await(() => _host.Has("DocumentNodeDeleted map-d"));
        }

        /// <summary>
        /// The whole program with transforms on: the schemas and the sample map loaded, host deltas going out as server
        /// fragments with the attachment injected, and server fragments coming back in as host deltas.
        /// </summary>
        [Fact]
        public void TransformedDeltasTravelBetweenTheHostAndTheServer()
        {
            // Central is the parent of the inserted topic and First is the topic that gets
            // modified; neither value is interpreted by the test.
            const string Central = "1uNgs7RGTy6n+h3Wji+aZQ==", First = "hQ3i8wvIQv2dyFJUpy6S9w==";
            // Namespace declarations added to each fragment so that its m and ap prefixes resolve.
            const string Namespaces = " xmlns:m='http://schemas.vendor.example/Denali/Model/2005' xmlns:ap='http://schemas.elnerex.com/MindManager/Application/2003'";
            // Fresh directory per run, used as the binary directory for attachments; it is deleted
            // at the end of the test.
            string directory = Path.Combine(Path.GetTempPath(), "AceClientTests-" + Guid.NewGuid().ToString("N"));
            // Schemas and the sample map are read from the test output folder.
            string schemas = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Transformations", "Schemas");
            string attachment = Path.Combine(directory, "note.txt");
            Directory.CreateDirectory(directory);
            File.WriteAllText(attachment, "attached");
            _bob = new OtherUser(_url);
            _bob.CreateNode("acc-t", true);
            _bob.CreateNode("map-t", false);
            // Bob publishes a server-format Set that renames First. It stays pending until Alice
            // opens the map.
            _bob.PublishDelta("map-t", "b:1", "<m:Set" + Namespaces + "><m:Value OId='" + First + "' Path='Text/@PlainText'>Renamed</m:Value></m:Set>");
            // Order matters: enable transforms, add both schemas, initialize them, set the binary
            // directory, then load the model for map-t. All of this happens before Connect, so the
            // model exists before map-t's deltas are played.
            _transactionManager.SetDenaliTransformEnabled(true);
            _transformationManager.AddSchema(File.ReadAllBytes(Path.Combine(schemas, "Core.xsd")));
            _transformationManager.AddSchema(File.ReadAllBytes(Path.Combine(schemas, "Application.xsd")));
            _transformationManager.InitializeSchemas();
            _transformationManager.SetBinaryDirectory(directory);
            Assert.True(_transformationManager.InitializeTransformationModel(Path.Combine(schemas, "SampleMap.xml"), "map-t"));
            Connect();

            OpenMap("map-t", "acc-t");
            // With transforms on, the delta is recorded as Play rather than PlayFromUser, and it
            // is a single converted dlt:Delta.
            Assert.Contains("Play map-t b:1 <dlt:Delta", Assert.Single(_transactions.Calls));
            // A Value at Path Text/@PlainText becomes a Modify holding ap:Text with that
            // attribute.
            Assert.Contains("<dlt:Modify OId=\"" + First + "\"><ap:Text PlainText=\"Renamed\" /></dlt:Modify>", _transactions.Calls[0]);

            // The host delta inserts a Topic under Central and modifies First with an attachment
            // whose Base64 element is empty and whose ExternalBinaryLocation names the file on
            // disk.
            _transactionManager.PublishTransaction("map-t", "<dlt:Delta xmlns:dlt='http://schemas.acme.example/MindManager/Delta/2003'" + Namespaces + ">"
                + "<dlt:Insert ParentOId='" + Central + "' ContainingProperty='SubTopics' Index='0'><ap:Topic OId='Vq3m0kq1SCyyYPl0rLwM1A=='><ap:Text PlainText='New idea'/></ap:Topic></dlt:Insert>"
                + "<dlt:Modify OId='" + First + "'><ap:Text PlainText='Better'/><ap:AttachmentGroup><ap:AttachmentData FileName='note.txt' ExternalBinaryLocation='" + attachment + "'><ap:Base64/></ap:AttachmentData></ap:AttachmentGroup></dlt:Modify></dlt:Delta>", "s:1");
            Await(() => _transactions.Has("Published s:1"));
            // The published item is fetched by id, to check the Insert went out as Type="Topic"
            // and the file's contents were injected as base64 in m:Binary.
            string published = _bob.Request(IqType.Get, "<pubsub xmlns='" + PubSubNs + "'><items node='map-t'><item id='s:1'/></items></pubsub>").ToString();
            Assert.Contains("Type=\"Topic\"", published);
            Assert.Contains(">" + Convert.ToBase64String(Encoding.UTF8.GetBytes("attached")) + "</m:Binary>", published);

            // The reverse direction: Bob sends the attachment as base64, which the client is
            // expected to write to a file and reference through ExternalBinaryLocation.
            _bob.PublishDelta("map-t", "b:2", "<m:Set" + Namespaces + "><m:Binary OId='" + First + "' Path='AttachmentGroup/AttachmentData/Base64' FileName='c.txt'>"
                + Convert.ToBase64String(Encoding.UTF8.GetBytes("from bob")) + "</m:Binary></m:Set>");
            string played = null;
            // Calls is locked while it is searched. The match is assigned inside the lambda so
            // that it is still available after the wait.
            Await(() => { lock (_transactions.Calls) return (played = _transactions.Calls.FirstOrDefault(c => c.StartsWith("Play map-t b:2 "))) != null; });
            // The recorded prefix is stripped so the rest parses as the delta XML; the file it
            // points to must hold Bob's text.
            string location = XElement.Parse(played.Substring("Play map-t b:2 ".Length)).Descendants().Single(e => e.Name.LocalName == "AttachmentData").Attribute("ExternalBinaryLocation").Value;
            Assert.Equal("from bob", File.ReadAllText(location));

            _client.SendSaveNotification("map-t", "acc-t", "b:2", true);
            Await(() => _host.Has("RetractedItems map-t True None"));
            // The save retracted every item on map-t, both Bob's deltas and Alice's s:1.
            Assert.DoesNotContain(_bob.Request(IqType.Get, "<pubsub xmlns='" + PubSubNs + "'><items node='map-t'/></pubsub>").Descendants(), e => e.Name.LocalName == "item");
            Directory.Delete(directory, true);
        }

        private void Connect()
        {
            // Logs in with the unescaped login; the server sees it as the Alice key.
            Assert.True(_client.Connect("alice@x.com", "secret", Domain, _url, "AceClient.Tests", "Alice"));
            Await(() => _host.Has("Connected True None"));
        }

        private void OpenMap(string map, string account)
        {
            _client.OpenMap(map, account, false);
            // OpenMap returns before its work is done. PendingDeltasLoaded is the last callback of
            // an open, so waiting for it covers subscribing and playing.
            Await(() => _host.Has("PendingDeltasLoaded " + map + " True None"));
        }

        /// <summary>
        /// SubscribeToAccount has no callback. Its subscribe goes out when the account's disco reply arrives, before
        /// the subscribe of a map opened right after it, and the server handles a session's requests in order: so
        /// once the map is loaded, the account subscription is in place.
        /// </summary>
        private void SubscribeToAccount(string account, string map)
        {
            _client.SubscribeToAccount(account);
            OpenMap(map, account);
        }

        private static void Await(Func<bool> condition)
        {
            // Fails the test if the condition does not hold within Timeout.
            Assert.True(Wait.WaitFor(condition, Timeout));
        }

        /// <summary>
        /// A second user: a bare stand-in XmppClient that sends pub-sub requests and presence, and records the pub-sub
        /// events it receives.
        /// </summary>
        private sealed class OtherUser : IDisposable
        {
            private readonly XmppClient _client;
            private readonly PubSubManager _pubSub;
            private readonly List<string> _events = new List<string>();

            public OtherUser(string url)
            {
                // Bob logs in under the plain name "bob", matching the server's second account.
                _client = new XmppClient { Username = "bob", Password = "secret", XmppDomain = Domain, Uri = new Uri(url) };
                _pubSub = new PubSubManager(_client);
                // Events are stored unformatted so that Got can match exact attribute text such as
                // item id="s:1".
                _pubSub.OnEvent += (sender, e) => { lock (_events) _events.Add(e.Message.ToString(SaveOptions.DisableFormatting)); };
                _client.OnBind += (sender, e) => BoundJid = e.Jid;
                _client.Open();
                // The constructor waits until the session is bound, because requests embed
                // BoundJid.
                Await(() => BoundJid != null);
            }

            public Jid BoundJid { get; private set; }

            /// <summary>
            /// Sends an IQ holding <paramref name="child"/> to the pub-sub service and returns the reply.
            /// </summary>
            public Iq Request(IqType type, string child)
            {
                // Every request goes to the pub-sub service of Domain.
                var iq = new Iq { Type = type, To = "pubsub." + Domain };
                iq.Add(XElement.Parse(child));
                Iq reply = null;
                // The reply is captured by the callback and the Await polls for it. Error replies
                // are returned too, without being checked.
                _client.IqFilter.SendIq(iq, (sender, e) => reply = e.Iq);
                Await(() => reply != null);
                return reply;
            }

            /// <summary>
            /// Creates a node configured as the client configures account nodes (payloads delivered, items not kept)
            /// or map nodes (no payloads, items kept).
            /// </summary>
            public void CreateNode(string node, bool account)
            {
                // Account nodes get deliver_payloads 1 and persist_items 0; map nodes get the
                // reverse.
                Request(IqType.Set, "<pubsub xmlns='" + PubSubNs + "'><create node='" + node + "'/><configure><x xmlns='jabber:x:data' type='submit'>"
                    + "<field var='pubsub#deliver_payloads'><value>" + (account ? 1 : 0) + "</value></field>"
                    + "<field var='pubsub#persist_items'><value>" + (account ? 0 : 1) + "</value></field></x></configure></pubsub>");
            }

            public void PublishDelta(string map, string id, string delta)
            {
                // The delta sits in CDATA so its markup stays text inside the delta element. from
                // carries the bound JID, and the client reports it as "bob".
                Request(IqType.Set, "<pubsub xmlns='" + PubSubNs + "'><publish node='" + map + "'><item id='" + id + "'><delta xmlns='" + PubSubNs
                    + "' id='" + id + "' from='" + BoundJid + "'><![CDATA[" + delta + "]]></delta></item></publish></pubsub>");
            }

            /// <summary>
            /// Sends the presence the client sends when it has the map open.
            /// </summary>
            public void SendMapPresence(string map)
            {
                var presence = new Presence(PresenceType.Available);
                presence.Add(XElement.Parse("<html xmlns='http://jabber.org/protocol/xhtml-im'><body xmlns='http://www.w3.org/1999/xhtml'><h1>Bob</h1>"
                    + "<ol class='maps'><li id='" + map + "'/></ol></body></html>"));
                _client.Send(presence);
            }

            public bool Got(string text)
            {
                // Same lock as the OnEvent handler, which appends events from another thread.
                lock (_events)
                {
                    return _events.Any(e => e.Contains(text));
                }
            }

            public void Dispose()
            {
                // The pub-sub manager is disposed before the connection is closed and disposed.
                _pubSub.Dispose();
                _client.Close();
                _client.Dispose();
            }
        }
    }
}
