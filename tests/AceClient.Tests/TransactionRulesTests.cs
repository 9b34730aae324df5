/*
 * Tests the transaction manager's pending-delta bookkeeping with transforms disabled, so every
 * delta is sent unchanged. xunit creates a new instance for each test, so each test gets a fresh
 * manager, a fresh recording host and an empty _sent list. The send delegate records
 * "document|delta|transaction id" lines. Acknowledgements are simulated with OnDeltaPublished:
 * either the test calls it after sending, or, when _publishedAtOnce is set, the delegate calls it
 * itself while the manager is still inside its send.
 */
using System;
using System.Collections.Generic;
using Elnerex.Wildcat.AceClient.Transactions;
using Elnerex.Wildcat.AceClient.Transformations;
using Xunit;

namespace AceClient.Tests
{
    /// <summary>
    /// The transaction rules that need no stylesheet: transforms disabled.
    /// </summary>
    public class TransactionRulesTests
    {
        private readonly List<string> _sent = new List<string>();
        private readonly RecordingTransactionHost _host = new RecordingTransactionHost();
        private readonly ITransactionManager _manager;
        /// <summary>
        /// When true, each send is acknowledged before the delegate returns, so pending entries are
        /// removed while a resend is still running.
        /// </summary>
        private bool _publishedAtOnce;

        public TransactionRulesTests()
        {
            // The lambda reaches the manager through the Manager property, which reads _manager.
            // That field is set only after construction, but the delegate first runs inside a
            // test, when it is already set.
            var manager = new TransactionManager(new TransformationManager(), (doc, delta, txId) =>
            {
                _sent.Add(doc + "|" + delta + "|" + txId);
                if (_publishedAtOnce)
                    Manager.OnDeltaPublished(true, txId);
            });
            manager.SetHost(_host);
            // With transforms off, the transformation manager and its model are not consulted, so
            // the sent text equals the published text.
            manager.SetDenaliTransformEnabled(false);
            _manager = manager;
        }

        /// <summary>
        /// OnDeltaPublished and PlayTransaction belong to the concrete class, not to the interface,
        /// so tests reach them through this cast.
        /// </summary>
        private TransactionManager Manager { get { return (TransactionManager)_manager; } }

        [Fact]
        public void PublishQueuesThePendingDeltaAndSendsIt_PublishedCallbackRemovesIt()
        {
            _manager.PublishTransaction("doc", "<d/>", "s:1");

            Assert.Equal(new[] { "doc|<d/>|s:1" }, _sent);
            Assert.Equal(new[] { "<d/>" }, _manager.GetPendingDeltas("doc"));

            Manager.OnDeltaPublished(true, "s:1");

            Assert.Equal(0, _manager.GetPendingDeltaCount("doc"));
            Assert.Equal(new[] { "Published s:1" }, _host.Calls);
        }

        [Fact]
        public void FailedPublishCallbackReportsFailureAndDropsTheDelta()
        {
            _manager.PublishTransaction("doc", "<d/>", "s:1");

            // A failed acknowledgement drops the delta instead of keeping it for a resend, and
            // reports through OnTransactionPublishFailed.
            Manager.OnDeltaPublished(false, "s:1");

            Assert.Equal(0, _manager.GetPendingDeltaCount("doc"));
            Assert.Equal(new[] { "PublishFailed s:1 " }, _host.Calls);
        }

        [Fact]
        public void ResendSendsOnlyThatDocumentsPendingDeltas_ClearDropsThem()
        {
            _manager.PublishTransaction("doc", "<a/>", "s:1");
            _manager.PublishTransaction("other", "<b/>", "s:2");
            _manager.PublishTransaction("doc", "<c/>", "s:3");
            // Discards the original sends so that only the resend output is asserted.
            _sent.Clear();

            _manager.ResendPendingTransactions("doc");
            // Only "doc" entries are resent, in publish order: s:1, then s:3; "other" is skipped.
            Assert.Equal(new[] { "doc|<a/>|s:1", "doc|<c/>|s:3" }, _sent);

            _manager.ClearPendingTransactions("doc");
            Assert.Equal(0, _manager.GetPendingDeltaCount("doc"));
            Assert.Equal(1, _manager.GetPendingDeltaCount("other"));
        }

        [Fact]
        public void ResendWhenEachSendIsAcknowledgedAtOnce_SendsEveryPendingDelta()
        {
            _manager.PublishTransaction("doc", "<a/>", "s:1");
            _manager.PublishTransaction("doc", "<c/>", "s:2");
            _sent.Clear();
            _publishedAtOnce = true;

            _manager.ResendPendingTransactions("doc");

            Assert.Equal(new[] { "doc|<a/>|s:1", "doc|<c/>|s:2" }, _sent);
            Assert.Equal(0, _manager.GetPendingDeltaCount("doc"));
        }

        [Fact]
        public void ReceivedDeltaReachesTheHostUntransformed_AndClearsTheMatchingPendingEcho()
        {
            _manager.PublishTransaction("doc", "<mine/>", "s:1");

            // The own echo carries the pending id s:1 and cameFromCurrentUser true, so it clears
            // that pending entry. Both plays still reach the host unchanged through
            // OnPlayTransactionFromUser.
            Manager.PlayTransaction("doc", "<mine/>", "s:1", "me", true);
            Manager.PlayTransaction("doc", "<theirs/>", "t:1", "bob", false);

            Assert.Equal(0, _manager.GetPendingDeltaCount("doc"));
            Assert.Equal(new[] { "PlayFromUser doc s:1 me <mine/>", "PlayFromUser doc t:1 bob <theirs/>" }, _host.Calls);
        }
    }
}
