/*
 * PublishDeltaDelegate is the send hook that TransactionManager calls; PlayTransactionDelegate
 * matches its public PlayTransaction.
 */
namespace Elnerex.Wildcat.AceClient.Xmpp
{
    internal delegate bool PlayTransactionDelegate(string documentGuid, string delta, string transactionId, string userId, bool cameFromCurrentUser);

    internal delegate void PublishDeltaDelegate(string mapGuid, string delta, string transactionId);
}
