using Elnerex.Wildcat.AceClient.Xmpp;
using Xunit;

namespace AceClient.Tests
{
    /// <summary>
    /// The start: ElnerexAceClient and the three interfaces it hands out.
    /// </summary>
    public class AceClientStartTests
    {
        [Fact]
        public void GetCallsReturnTheClientAndTheManagersWiredTogether()
        {
            var aceClient = new ElnerexAceClient();
            var transactionManager = aceClient.GetTransactionManager();

            Assert.NotNull(aceClient.GetWildcatClient());
            Assert.NotNull(aceClient.GetTransformationManager());
            // With transforms on, the transaction manager asks the transformation manager for the
            // document's channel; without a model there is none, so nothing is queued or sent.
            transactionManager.SetHost(new RecordingTransactionHost());
            transactionManager.SetDenaliTransformEnabled(true);
            transactionManager.PublishTransaction("doc", "<d/>", "s:1");

            Assert.Equal(0, transactionManager.GetPendingDeltaCount("doc"));
        }

        [Fact]
        public void ConnectWithAnEmptyFieldReportsXmppErrorAndReturnsFalse()
        {
            var client = new ElnerexAceClient().GetWildcatClient();
            var host = new RecordingClientHost();
            client.SetHost(host);

            Assert.False(client.Connect("alice", "", "example.test", "http://127.0.0.1:5280/http-bind/", "AceClient", "Alice"));
            Assert.True(Wait.WaitFor(() => host.Has("Connected False XmppError"), 5000));
        }
    }
}
