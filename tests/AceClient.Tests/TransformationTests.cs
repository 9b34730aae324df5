/*
 * Tests the transformed path end to end. Before a delta is sent, the stylesheets turn it into an
 * m:Set fragment; a received fragment is turned back into a delta for the host. Each test builds
 * one or two Side objects. A Side is the client's transformation manager, loaded with the shipped
 * schemas and the sample map under the key "doc", wrapped by a transaction manager whose send
 * delegate keeps each outgoing string. Attachment files live in a temporary directory that belongs
 * to one test instance: it is created in the constructor, removed in Dispose, and the library's
 * binary directory points inside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Elnerex.Wildcat.AceClient.Transactions;
using Elnerex.Wildcat.AceClient.Transformations;
using Elnerex.Wildcat.AceClient.Xmpp;
using Xunit;

namespace AceClient.Tests
{
    /// <summary>
    /// The transformed paths: the embedded stylesheets, the shipped schemas and the sample map.
    /// </summary>
    public class TransformationTests : IDisposable
    {
        /// <summary>
        /// Serves both as the key the sample map is registered under and as the document guid
        /// passed to publish and play.
        /// </summary>
        private const string Doc = "doc";
        /// <summary>
        /// Object ids used as they stand. Central is the insert parent, First carries text and
        /// attachments, and Second is deleted; the sample map must contain all three. NewTopic is
        /// absent from the map, so modifying it fails.
        /// </summary>
        private const string Central = "1uNgs7RGTy6n+h3Wji+aZQ==";
        private const string First = "hQ3i8wvIQv2dyFJUpy6S9w==";
        private const string Second = "UNmtxDGZRQ6TfvT0MDkc/w==";
        private const string NewTopic = "i8E1G5+lTNqMpz2H4mXSpg==";
        /// <summary>
        /// Prefix declarations carried by every Delta. The deltas played back to the host must
        /// reproduce this exact attribute text, because later tests compare whole strings.
        /// </summary>
        private const string Namespaces = " xmlns:dlt=\"http://schemas.acme.example/MindManager/Delta/2003\" xmlns:ap=\"http://schemas.elnerex.com/MindManager/Application/2003\"";

        /// <summary>
        /// The schemas and the sample map are read from beside the test assembly, under
        /// Transformations/Schemas.
        /// </summary>
        private static readonly string SchemaDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Transformations", "Schemas");
        private static readonly string MapPath = Path.Combine(SchemaDirectory, "SampleMap.xml");

        /// <summary>
        /// Unique for each test instance, so leftover files from an earlier run cannot collide;
        /// Dispose deletes it recursively.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "AceClientTests-" + Guid.NewGuid().ToString("N"));
        private readonly string _binaries;
        private readonly string _file;

        public TransformationTests()
        {
            _binaries = Path.Combine(_root, "bin");
            // The attachment source. FileAttachment points ExternalBinaryLocation at this path,
            // and its text "file data" is compared later in base64 form.
            _file = Path.Combine(_root, "b.txt");
            Directory.CreateDirectory(_root);
            File.WriteAllText(_file, "file data");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Wraps operations in a dlt:Delta root with the shared declarations; Delta("") gives an
        /// empty root with separate start and end tags.
        /// </summary>
        private static string Delta(string operations)
        {
            return "<dlt:Delta" + Namespaces + ">" + operations + "</dlt:Delta>";
        }

        /// <summary>
        /// The fragment form that is sent and received; published output is expected to begin with
        /// "&lt;m:Set".
        /// </summary>
        private static string Fragment(string content)
        {
            return "<m:Set xmlns:m=\"http://schemas.vendor.example/Denali/Model/2005\">" + content + "</m:Set>";
        }

        /// <summary>
        /// A Modify whose AttachmentData names the temporary file by path and has an empty Base64
        /// element; publishing must read the file's bytes into the sent fragment.
        /// </summary>
        private string FileAttachment()
        {
            return "<dlt:Modify OId=\"" + First + "\"><ap:AttachmentGroup><ap:AttachmentData FileName=\"b.txt\" ExternalBinaryLocation=\"" + _file + "\"><ap:Base64/></ap:AttachmentData></ap:AttachmentGroup></dlt:Modify>";
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// One client: ElnerexAceClient's transformation manager with the shipped schemas and the
        /// sample map. The client's SendDelta drops deltas while it is disconnected, so the
        /// transaction manager is built over that transformation manager as ElnerexAceClient
        /// builds its own, with a send delegate that keeps the sent deltas.
        /// </summary>
        private sealed class Side
        {
            public readonly ITransformationManager Transformations;
            public readonly ITransactionManager Transactions;
            public readonly RecordingTransactionHost Host = new RecordingTransactionHost();
            public readonly List<string> Sent = new List<string>();

            public Side(string binaries, bool schemas = true, bool map = true)
            {
                // Takes the client's own transformation manager, which holds the embedded
                // stylesheets; the transaction manager needs the concrete TransformationManager
                // type, hence the cast.
                Transformations = new ElnerexAceClient().GetTransformationManager();
                Transactions = new TransactionManager((TransformationManager)Transformations, (doc, delta, txId) => Sent.Add(delta));
                Transactions.SetHost(Host);
                // Received binaries are written under this directory, which
                // SetBinaryDirectory_ReceivedBinaryIsStoredThereAndNamedInTheHostDelta checks.
                Transformations.SetBinaryDirectory(binaries);
                if (schemas)
                {
                    // Core is added before Application, and InitializeSchemas runs after both. A
                    // Side built without schemas still transforms, but its sent inserts lack the
                    // Weight attribute.
                    Transformations.AddSchema(File.ReadAllBytes(Path.Combine(SchemaDirectory, "Core.xsd")));
                    Transformations.AddSchema(File.ReadAllBytes(Path.Combine(SchemaDirectory, "Application.xsd")));
                    Transformations.InitializeSchemas();
                }
                if (map)
                {
                    // Registers the sample map under Doc; construction fails the test if the map
                    // cannot be loaded.
                    Assert.True(Transformations.InitializeTransformationModel(MapPath, Doc));
                }
            }

            /// <summary>
            /// A received delta, handed to TransactionManager.PlayTransaction, the play delegate the
            /// XMPP layer calls.
            /// </summary>
            public void Play(string fragment, string transactionId, string userId, bool cameFromCurrentUser)
            {
                ((TransactionManager)Transactions).PlayTransaction(Doc, fragment, transactionId, userId, cameFromCurrentUser);
            }

            /// <summary>
            /// The delta of the only OnPlayTransaction call.
            /// </summary>
            public string Played
            {
                // Assert.Single fails unless exactly one host call was recorded. The delta is then
                // cut from the first '<', which skips the call name and ids because none of them
                // contain '<'.
                get { return Assert.Single(Host.Calls).Substring(Host.Calls[0].IndexOf('<')); }
            }
        }

        [Fact]
        public void Schemas_MakePublishedTopicsCarryTheirWeight()
        {
            var withSchemas = new Side(_binaries);
            var withoutSchemas = new Side(_binaries, schemas: false);
            var insert = Delta("<dlt:Insert ParentOId=\"" + Central + "\" ContainingProperty=\"SubTopics\" Index=\"1\"><ap:Topic OId=\"" + NewTopic + "\"/></dlt:Insert>");

            withSchemas.Transactions.PublishTransaction(Doc, insert, "s:1");
            withoutSchemas.Transactions.PublishTransaction(Doc, insert, "s:1");

            // Only the schema-backed side adds Type and Weight to the sent insert; the weight
            // value is compared exactly as given.
            Assert.Contains("Type=\"Topic\" Weight=\"2147483648\"", withSchemas.Sent[0]);
            Assert.DoesNotContain("Weight=", withoutSchemas.Sent[0]);

            // Comments among property annotations are passed over.
            var annotated = new ElnerexAceClient().GetTransformationManager();
            annotated.AddSchema(File.ReadAllBytes(Path.Combine(SchemaDirectory, "Core.xsd")));
            annotated.AddSchema(Encoding.UTF8.GetBytes("<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='urn:annotated'><xs:complexType name='Note'>"
                + "<xs:annotation><xs:appinfo><PropertyAnnotations><!-- text --><Text Immutable='true'/></PropertyAnnotations></xs:appinfo></xs:annotation></xs:complexType></xs:schema>"));
            annotated.InitializeSchemas();
        }

        [Fact]
        public void SetBinaryDirectory_ReceivedBinaryIsStoredThereAndNamedInTheHostDelta()
        {
            var side = new Side(_binaries);

            side.Play(Fragment("<m:Binary OId=\"" + First + "\" Path=\"AttachmentGroup/AttachmentData/Base64\" FileName=\"c.txt\">" + Base64("received") + "</m:Binary>"), "t:1", "bob", false);

            // Reads the stored path back out of the host delta, from the AttachmentData element,
            // whatever its prefix.
            var location = (string)XElement.Parse(side.Played).Descendants().Single(e => e.Name.LocalName == "AttachmentData").Attribute("ExternalBinaryLocation");
            Assert.StartsWith(_binaries, location);
            Assert.Equal("received", File.ReadAllText(location));
        }

        [Fact]
        public void InitializeTransformationModel_TrueForTheSampleMap_FalseForAMissingFile()
        {
            var side = new Side(_binaries, map: false);

            Assert.True(side.Transformations.InitializeTransformationModel(MapPath, Doc));
            // A missing file gives false rather than an exception. The key "other" keeps this
            // failed load away from Doc's model.
            Assert.False(side.Transformations.InitializeTransformationModel(Path.Combine(_root, "missing.xml"), "other"));
        }

        [Fact]
        public void UninitializeTransformationModel_LaterPublishSendsNothing()
        {
            var side = new Side(_binaries);

            // With the model removed, publishing has no channel, so nothing is sent and no pending
            // entry is kept.
            side.Transformations.UninitializeTransformationModel(Doc);
            side.Transactions.PublishTransaction(Doc, Delta("<dlt:Delete OId=\"" + Second + "\"/>"), "s:1");

            Assert.Empty(side.Sent);
            Assert.Equal(0, side.Transactions.GetPendingDeltaCount(Doc));
        }

        [Fact]
        public void PublishTransformed_SendsTheFragmentWithTheFileInjected_KeepsItPendingWithout_ThenPublished()
        {
            var side = new Side(_binaries);

            side.Transactions.PublishTransaction(Doc, Delta(FileAttachment()), "s:1");

            // The sent fragment carries the file's bytes inline and no path, while the pending
            // copy keeps the path and no bytes, so a resend reads the file again.
            Assert.StartsWith("<m:Set", side.Sent[0]);
            Assert.Contains(">" + Base64("file data") + "</m:Binary>", side.Sent[0]);
            Assert.DoesNotContain("ExternalBinaryLocation", side.Sent[0]);
            var pending = Assert.Single(side.Transactions.GetPendingDeltas(Doc));
            // The pending delta is stored serialised again: the attribute carries the ap prefix
            // and the element closes itself with " />".
            Assert.Contains("ap:ExternalBinaryLocation=\"" + _file + "\" />", pending);
            Assert.DoesNotContain(Base64("file data"), pending);

            ((TransactionManager)side.Transactions).OnDeltaPublished(true, "s:1");

            Assert.Equal(new[] { "Published s:1" }, side.Host.Calls);
            Assert.Equal(0, side.Transactions.GetPendingDeltaCount(Doc));
        }

        [Fact]
        public void PublishOfADeltaTheStylesheetCannotTakeOrOfAnUnreadableFile_ReportsPublishFailedAndSendsNothing()
        {
            var side = new Side(_binaries);

            // NewTopic is not in the map, so the stylesheet rejects this Modify.
            side.Transactions.PublishTransaction(Doc, Delta("<dlt:Modify OId=\"" + NewTopic + "\"><ap:Text PlainText=\"x\"/></dlt:Modify>"), "s:1");
            // Opening the file with FileShare.None keeps the publish of s:2 from reading it while
            // this block runs.
            using (File.Open(_file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                side.Transactions.PublishTransaction(Doc, Delta(FileAttachment()), "s:2");
            }

            Assert.Empty(side.Sent);
            // Both failures arrive as PublishFailed, in publish order, each with a message naming
            // its cause.
            Assert.Equal(2, side.Host.Calls.Count);
            Assert.StartsWith("PublishFailed s:1 Unknown object: " + NewTopic, side.Host.Calls[0]);
            Assert.StartsWith("PublishFailed s:2 No data for attachment: b.txt", side.Host.Calls[1]);
        }

        [Fact]
        public void PlayTransformed_GivesTheHostDelta()
        {
            var side = new Side(_binaries);

            // A Value at Path "Text/@PlainText" comes back to the host as a Modify that sets
            // ap:Text's PlainText.
            side.Play(Fragment("<m:Value OId=\"" + First + "\" Path=\"Text/@PlainText\">Theirs</m:Value>"), "t:1", "bob", false);

            Assert.Equal(Delta("<dlt:Modify OId=\"" + First + "\"><ap:Text PlainText=\"Theirs\" /></dlt:Modify>"), side.Played);
        }

        [Fact]
        public void OwnEchoAndARepeatedTransactionAreNotReplayed()
        {
            var side = new Side(_binaries);
            side.Transactions.PublishTransaction(Doc, Delta("<dlt:Delete OId=\"" + Second + "\"/>"), "s:1");
            var theirs = Fragment("<m:Value OId=\"" + First + "\" Path=\"Text/@PlainText\">Theirs</m:Value>");

            // The own echo clears pending s:1 and still reaches the host, as a Play with an empty
            // delta. On this path the host gets OnPlayTransaction, with no user id.
            side.Play(side.Sent[0], "s:1", "me", true);
            side.Play(theirs, "t:1", "bob", false);
            // The same transaction id again produces no further host call, which is why exactly
            // two calls are expected.
            side.Play(theirs, "t:1", "bob", false);

            Assert.Equal(0, side.Transactions.GetPendingDeltaCount(Doc));
            Assert.Equal(2, side.Host.Calls.Count);
            Assert.Equal("Play doc s:1 <dlt:Delta" + Namespaces + " />", side.Host.Calls[0]);
            Assert.StartsWith("Play doc t:1 <dlt:Delta" + Namespaces + "><dlt:Modify", side.Host.Calls[1]);
        }

        [Fact]
        public void BrokenFragment_GivesPlayFailed()
        {
            var side = new Side(_binaries);

            // This Path has no mapping in the stylesheet, so the play fails and the message names
            // the m:Value element.
            side.Play(Fragment("<m:Value OId=\"" + First + "\" Path=\"Colour/@Name\">red</m:Value>"), "t:1", "bob", false);

            Assert.StartsWith("PlayFailed doc t:1 Unexpected element: m:Value", Assert.Single(side.Host.Calls));
        }

        [Fact]
        public void ResendPendingTransactions_InjectsTheFileAgain()
        {
            var side = new Side(_binaries);
            side.Transactions.PublishTransaction(Doc, Delta(FileAttachment()), "s:1");
            // Changes the file after the first publish, so the resend must read it again.
            File.WriteAllText(_file, "changed");

            side.Transactions.ResendPendingTransactions(Doc);

            Assert.Equal(2, side.Sent.Count);
            // The resend repeats the injection, so the two sends differ only in the base64 of the
            // file contents.
            Assert.Equal(side.Sent[0].Replace(Base64("file data"), Base64("changed")), side.Sent[1]);
        }

        [Fact]
        public void MaxDeltaCount_TurnsOnTheSentAndReceivedHistory()
        {
            var side = new Side(_binaries);
            var theirs = Fragment("<m:Value OId=\"" + First + "\" Path=\"Text/@PlainText\">Theirs</m:Value>");
            side.Transactions.PublishTransaction(Doc, Delta("<dlt:Delete OId=\"" + Second + "\"/>"), "s:1");
            // The limit defaults to 0, which keeps no history, so s:1, published before the limit
            // is raised, leaves no sent entry.
            Assert.Equal(0, side.Transactions.GetMaxDeltaCount());
            Assert.Equal(0, side.Transactions.GetSentDeltaCount(Doc));

            side.Transactions.SetMaxDeltaCount(5);
            side.Transactions.PublishTransaction(Doc, Delta(""), "s:2");
            side.Play(theirs, "t:1", "bob", false);

            Assert.Equal(5, side.Transactions.GetMaxDeltaCount());
            // The sent history entry ends with the input delta, a TRANSFORMED marker and the
            // fragment actually sent, joined by CRLF.
            Assert.EndsWith("\r\n" + Delta("") + "\r\nTRANSFORMED:\r\n" + side.Sent[1], Assert.Single(side.Transactions.GetSentDeltas(Doc)));
            // The received entry wraps the incoming fragment in an ExecuteResponse element,
            // followed by the marker and the delta it became; GetReceivedDeltaCount is asserted
            // separately below.
            Assert.Contains(theirs + "</ExecuteResponse>\r\nTRANSFORMED:\r\n<dlt:Delta", Assert.Single(side.Transactions.GetReceivedDeltas(Doc)));
            Assert.Equal(0, side.Transactions.GetReceivedDeltaCount(Doc));
        }

        [Fact]
        public void RoundTrip_APublishedDeltaPlaysOnASecondClientAsTheSameOperations()
        {
            var sender = new Side(_binaries);
            var receiver = new Side(_binaries);
            // An insert with a nested subtopic, a text modify and a delete. The nested topic's id
            // is a literal used as it stands.
            var delta = Delta(
                "<dlt:Insert ParentOId=\"" + Central + "\" ContainingProperty=\"SubTopics\" Index=\"1\"><ap:Topic OId=\"" + NewTopic + "\"><ap:Text PlainText=\"New idea\" />"
                + "<ap:SubTopics><ap:Topic OId=\"wF3m0dWnQ0uS5xXc9l7bNQ==\"><ap:Text PlainText=\"Detail\" /></ap:Topic></ap:SubTopics></ap:Topic></dlt:Insert>"
                + "<dlt:Modify OId=\"" + First + "\"><ap:Text PlainText=\"Better idea\" /></dlt:Modify>"
                + "<dlt:Delete OId=\"" + Second + "\" />");

            sender.Transactions.PublishTransaction(Doc, delta, "s:1");
            receiver.Play(Assert.Single(sender.Sent), "s:1", "alice", false);

            // The strings must be exactly equal, so the receiver's rebuilt delta must match the
            // input text, including attribute order, " />" spacing and namespace declarations.
            Assert.Equal(delta, receiver.Played);
        }
    }
}
