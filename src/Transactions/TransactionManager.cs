/*
 * Queues outgoing document deltas by transaction id, hands them to a send delegate, and plays
 * incoming deltas through a COM host. With transforms on, which is the default, PublishTransaction
 * runs the XML through the document's transformation channel. It keeps the transformed text as
 * pending and sends a copy with binaries injected; with transforms off it keeps and sends the XML
 * unchanged. OnDeltaPublished removes the pending entry whatever the outcome and tells the host,
 * while ResendPendingTransactions sends what is still pending again. PlayTransaction clears any
 * pending entry for the incoming transaction before playing it, and two debug containers keep sent
 * and received text for the COM getters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml.Linq;
using Elnerex.IO.Log;
using Elnerex.Wildcat.AceClient.Xmpp;
using Elnerex.Wildcat.AceClient.Transformations;

namespace Elnerex.Wildcat.AceClient.Transactions
{
    /// <summary>
    /// COM entry point for publishing and replaying deltas per document guid; the count and list
    /// getters expose the pending queue and the sent and received debug histories for one document.
    /// </summary>
    [ComVisible(true)]
    [Guid("E0A5B5DA-D48D-4AA1-A0E2-CEBC65070FD3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ITransactionManager
    {
        /// <summary>
        /// The host may stay unset; every call into it is guarded by a null check, so without a
        /// host deltas still flow but no outcome is reported.
        /// </summary>
        [SecurityCritical]
        void SetHost(ITransactionManagerHost host);

        /// <summary>
        /// Chooses the code path for publishing, playing and resending: true routes XML through the
        /// per-document transformation channel, false passes it through unchanged.
        /// </summary>
        void SetDenaliTransformEnabled(bool enabled);

        /// <summary>
        /// Publish the delta identified by the transaction id.
        /// </summary>
        /// <param name="transactionId">Format {X5 session ID}:{X5 transaction ID}</param>
        void PublishTransaction(string documentGuid, string deltaXml, string transactionId);

        /// <summary>
        /// Clear out the pending document transactions.
        /// </summary>
        void ClearPendingTransactions(string documentGuid);

        /// <summary>
        /// Resend pending document transactions
        /// </summary>
        void ResendPendingTransactions(string documentGuid);

        /// <summary>
        /// SetMaxDeltaCount applies one maximum to both the sent and the received histories, and
        /// this getter reads it back from the sent one; the pending queue has no such limit in this
        /// class.
        /// </summary>
        int GetMaxDeltaCount();
        void SetMaxDeltaCount(int maxDeltaCount);
        int GetPendingDeltaCount(string documentGuid);
        string[] GetPendingDeltas(string documentGuid);
        int GetSentDeltaCount(string documentGuid);
        string[] GetSentDeltas(string documentGuid);
        int GetReceivedDeltaCount(string documentGuid);
        string[] GetReceivedDeltas(string documentGuid);
    }

    /// <summary>
    /// Implemented by the COM caller; every call the manager makes into it is wrapped in a try
    /// block, so an exception thrown by the host is only logged and never reaches the publisher or
    /// the player.
    /// </summary>
    [ComVisible(true)]
    [Guid("CE01C3E6-5192-42CC-8B4F-6C4E3FB72150")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ITransactionManagerHost
    {
        /// <summary>
        /// Publication of the transaction succeeded.
        /// </summary>
        /// <param name="transactionId">The transaction id (client session id:client transaction id)</param>
        void OnTransactionPublished(string transactionId);

        /// <summary>
        /// Failed to publish the transaction.
        /// </summary>
        /// <param name="transactionId">The transaction id (client session id:client transaction id)</param>
        void OnTransactionPublishFailed(string transactionId, string exceptionMessage, string stackTrace);

        /// <summary>
        /// Play transaction received from an external user.
        /// </summary>
        bool OnPlayTransaction(
            string documentGuid,
            string transactionId,
            string contentXml);

        /// <summary>
        /// Play transaction received from an external user.
        /// </summary>
        bool OnPlayTransactionFromUser(
            string documentGuid,
            string transactionId,
            string issuingUserId,
            string contentXml);

        /// <summary>
        /// Play transaction failed.
        /// </summary>
        void OnPlayTransactionFailed(
            string documentGuid,
            string transactionId,
            string exceptionMessage,
            string stackTrace);
    }

    /// <summary>
    /// One instance serves all documents: the pending queue and both histories are shared and
    /// filtered by document guid on each query.
    /// </summary>
    class TransactionManager : ITransactionManager
    {
        /// <summary>
        /// Immutable record of one outgoing delta; on the transform path DeltaContent is the
        /// transformed text before binary injection, not the caller's XML.
        /// </summary>
        private class PendingDelta
        {
            public readonly string DocumentGuid;
            public readonly string DeltaContent;
            public readonly string TransactionId;

            public PendingDelta(string documentGuid, string deltaContent, string transactionId)
            {
                DocumentGuid = documentGuid;
                DeltaContent = deltaContent;
                TransactionId = transactionId;
            }
        }

        #region Accessors

        /// <summary>
        /// Set the host
        /// </summary>
        public void SetHost(ITransactionManagerHost host)
        {
            _host = host;
        }

        public void SetDenaliTransformEnabled(bool enabled)
        {
            _denaliTransformEnabled = enabled;
        }

        #endregion

        /// <summary>
        /// Null until SetHost is called.
        /// </summary>
        private ITransactionManagerHost _host;

        /// <summary>
        /// Send hook for every publish and resend; it does not remove the queued entry, which is
        /// left to OnDeltaPublished.
        /// </summary>
        private PublishDeltaDelegate _sendDeltaDelegate;

        /// <summary>
        /// Holds the per-document transformation channels; while transforms are on, a document with
        /// no channel is neither published nor played.
        /// </summary>
        private Transformations.TransformationManager _transformationManager;

        /// <summary>
        /// Constructor
        /// </summary>
        public TransactionManager(Transformations.TransformationManager transformationManager, PublishDeltaDelegate sendDeltaDelegate)
        {
            _sendDeltaDelegate = sendDeltaDelegate;
            _transformationManager = transformationManager;
        }

        /// <summary>
        /// Publish the delta identified by the transaction id.
        /// </summary>
        public void PublishTransaction(string documentGuid, string xml, string transactionId)
        {
            // Debug.Assert only fires in debug builds; in release an empty document guid, XML or
            // transaction id makes the call return with no send and no host callback.
            if (String.IsNullOrEmpty(documentGuid)
                || String.IsNullOrEmpty(xml)
                || String.IsNullOrEmpty(transactionId))
            {
                Debug.Assert(false, "Invalid parameters");
                return;
            }

            LogWriter.LogDebugInfo("Begin publish transaction", AceClientLogCategory.Com);

            if (_denaliTransformEnabled == false)
            {
                if (DebugInfoManager.IsEnabled())
                    LogDebugDelta(xml, true, false);

                //   Add to queue of pending deltas.
                var pendingDelta = new PendingDelta(documentGuid, xml, transactionId);

                // The entry is added before the send, so a completion that arrives during the send
                // finds it and removes it instead of leaving a stale entry behind.
                lock (_pendingDeltas)
                {
                    _pendingDeltas.Add(pendingDelta);
                }

                // Returns here, so this path writes no end log line.
                _sendDeltaDelegate(documentGuid, xml, transactionId);
                return;
            }

            //  Try to transform the delta.
            if (_transformationManager.HasChannel(documentGuid))
            {
                if (DebugInfoManager.IsEnabled())
                    LogDebugDelta(xml, true, false);

                var transformChannel = _transformationManager.LookupChannel(documentGuid);

                var outStream = default(MemoryStream);
                
                try
                {
                    outStream = transformChannel.DoOutboundTransform(xml);
                }
                catch (Exception exc)
                {
                    LogWriter.LogError("OutboundTransform failed", exc.Message, AceClientLogCategory.Xmpp);
                    // The pending queue has no entry for this id yet, so the removal in
                    // OnTransactionPublishFailed finds nothing and only the host is told.
                    OnTransactionPublishFailed(transactionId, exc.GetMessage(), exc.GetStackTrace());
                }

                // If you went through the transformation, you should be sending the Denali.
                if (outStream != null)
                {
                    var injectedStreamContent = default(string);

                    // The injected text is what goes to the send delegate and into the sent
                    // history.
                    using (var reader = new StreamReader(TransformationChannel.InjectBinaries(outStream)))
                    {
                        injectedStreamContent = reader.ReadToEnd();
                    }

                    var plainStreamContent = default(string);
                    // Disposing this reader also disposes outStream, so it has to run after the
                    // InjectBinaries pass that takes outStream. The seek rewinds before the first
                    // read, so the reader gets the whole transformed text wherever the earlier
                    // pass left the position.
                    using (var reader = new StreamReader(outStream))
                    {
                        outStream.Seek(0, SeekOrigin.Begin);
                        plainStreamContent = reader.ReadToEnd();
                    }

                    // Pending keeps the text without injected binaries; ResendPendingTransactions
                    // injects them again from this copy before sending.
                    var pendingDelta = new PendingDelta(documentGuid, plainStreamContent, transactionId);
                    _pendingDeltas.Add(pendingDelta);

                    if (DebugInfoManager.IsEnabled())
                        LogDebugDelta(injectedStreamContent, true, true);

                    // The sent history pairs the caller's original XML with the injected text that
                    // is sent.
                    _debugSentDeltas.AddDelta(documentGuid, xml, injectedStreamContent);

                    _sendDeltaDelegate(documentGuid, injectedStreamContent, transactionId);
                }
            }
            
            LogWriter.LogDebugInfo("End publish transaction", AceClientLogCategory.Com);
        }

        /// <summary>
        /// Play (i.e. apply) content xml.
        /// </summary>
        public bool PlayTransaction(string documentGuid, string delta, string transactionId, string userId, bool cameFromCurrentUser)
        {
            var playBackSucceeded = false;

            // On the transform path the delta is wrapped in an ExecuteResponse root in the Denali
            // model namespace. The StreamWriter's default encoding writes it as UTF-8, and the
            // bytes go to the byte overload; for example a delta d becomes the bytes of the
            // ExecuteResponse start tag, then d, then the end tag.
            if (_denaliTransformEnabled)
            {
                using (var memoryStream = new MemoryStream())
                using (var writer = new StreamWriter(memoryStream))
                {
                    writer.Write("<ExecuteResponse xmlns=\"http://schemas.vendor.example/Denali/Model/2005\">");
                    writer.Write(delta);
                    writer.Write("</ExecuteResponse>");
                    writer.Flush();

                    // ToArray copies only the written bytes, not the unused end of the buffer.
                    playBackSucceeded = PlayTransaction(documentGuid, memoryStream.ToArray(), transactionId, userId, cameFromCurrentUser);
                }
            }
            else
            {
                LogWriter.LogDebugInfo("Begin play transaction", AceClientLogCategory.Com);

                // Playing a transaction clears its pending entry, so it is no longer resent; the
                // id must be pending under this same document guid for the removal to happen.
                _pendingDeltas.RemoveDelta(documentGuid, transactionId);

                if (DebugInfoManager.IsEnabled())
                    LogDebugDelta(delta, false, false);

                // Without a host, or if the host throws, the method returns false; otherwise the
                // host's own return value is the result.
                if (_host != null)
                {
                    try
                    {
                        playBackSucceeded = _host.OnPlayTransactionFromUser(documentGuid, transactionId, userId, delta);
                    }
                    catch (Exception exc)
                    {
                        LogWriter.LogError("_host.OnPlayTransaction COM call failed", exc.Message, AceClientLogCategory.Xmpp);
                    }
                }
            }

            return playBackSucceeded;
        }

        /// <summary>
        /// Play (i.e. apply) content xml.
        /// </summary>
        bool PlayTransaction(string documentGuid, byte[] contentXml, string transactionId, string userId, bool cameFromCurrentUser)
        {
            LogWriter.LogDebugInfo("Begin play transaction", AceClientLogCategory.Com);

            Debug.Assert(!String.IsNullOrEmpty(documentGuid), "documentGuid");
            Debug.Assert(contentXml != null, "contentXml");
            Debug.Assert(!String.IsNullOrEmpty(transactionId), "transactionId");
            Debug.Assert(!String.IsNullOrEmpty(userId), "userId");

            string content = String.Empty;

            _pendingDeltas.RemoveDelta(documentGuid, transactionId);

            var playBackSucceeded = false;

            // The result stays false when the document has no channel, when the transaction is a
            // known inbound transform, or when the transform fails; only a host call can make it
            // true.
            var transformChannel = _transformationManager.HasChannel(documentGuid)
                                       ? _transformationManager.LookupChannel(documentGuid)
                                       : null;

            if (transformChannel != null)
            {
                // A transaction id the channel already knows as inbound is treated as a duplicate
                // and skipped without a host call, so playing the same id again returns false.
                if (!transformChannel.IsKnownInboundTransform(transactionId))
                {
                    if (DebugInfoManager.IsEnabled())
                        LogDebugDelta(System.Text.Encoding.UTF8.GetString(contentXml), false, true);

                    var outStream = default(Stream);
                    try 
                    {
                        outStream = transformChannel.DoInboundTransform(contentXml, transactionId, userId, cameFromCurrentUser);
                    }
                    catch (Exception exc)
                    {
                        LogWriter.LogError("InboundTransform failed", exc.Message, AceClientLogCategory.Xmpp);
                        // A transform exception is reported through OnPlayTransactionFailed;
                        // outStream then stays null and nothing is played.
                        if (_host != null)
                        {
                            try
                            {
                                _host.OnPlayTransactionFailed(documentGuid, transactionId, exc.GetMessage(), exc.GetStackTrace());
                            }
                            catch (Exception failExc)
                            {
                                LogWriter.LogError("_host.OnPlayTransactionFailed() COM call failed", failExc.Message, AceClientLogCategory.Xmpp);
                            }
                        }
                    }

                    if (outStream != null)
                    {
                        using (var reader = new StreamReader(outStream))
                        {
                            content = reader.ReadToEnd();
                        }

                        if (DebugInfoManager.IsEnabled())
                            LogDebugDelta(content, false, false);

                        // The received history pairs the incoming bytes, decoded as UTF-8, with
                        // the transformed text given to the host.
                        _debugReceivedDeltas.AddDelta(documentGuid, System.Text.Encoding.UTF8.GetString(contentXml), content);

                        if (_host != null)
                        {
                            try
                            {
                                // This path calls OnPlayTransaction, which takes no user id, while
                                // the untransformed path calls OnPlayTransactionFromUser.
                                playBackSucceeded = _host.OnPlayTransaction(documentGuid, transactionId, content);
                            }
                            catch (Exception exc)
                            {
                                LogWriter.LogError("_host.OnPlayTransaction COM call failed", exc.Message, AceClientLogCategory.Xmpp);
                            }
                        }
                    }
                }
                else
                {
                    LogWriter.LogDebugInfo("Duplicate transaction not played: " + transactionId, AceClientLogCategory.Com);
                }
            }

            LogWriter.LogDebugInfo("End play transaction", AceClientLogCategory.Com);

            return playBackSucceeded;
        }

        /// <summary>
        /// Removal here goes by transaction id alone, across every document, unlike RemoveDelta,
        /// which also matches the document guid.
        /// </summary>
        private void OnTransactionPublished(string transactionId)
        {
            _pendingDeltas.Remove(transactionId);

            if (_host != null)
            {
                try
                {
                    _host.OnTransactionPublished(transactionId);
                }
                catch (Exception exc)
                {
                    LogWriter.LogError("_host.OnTransactionPublished COM call failed", exc.Message, AceClientLogCategory.Xmpp);
                }
            }
        }

        /// <summary>
        /// PublishTransaction also calls this directly when the outbound transform throws, before
        /// any entry has been queued.
        /// </summary>
        private void OnTransactionPublishFailed(
            string transactionId,
            string exceptionMessage,
            string stackTrace)
        {
            _pendingDeltas.Remove(transactionId);

            if (_host != null)
            {
                try
                {
                    _host.OnTransactionPublishFailed(transactionId, exceptionMessage, stackTrace);
                }
                catch (Exception exc)
                {
                    LogWriter.LogError("_host.OnTransactionPublishFailed COM call failed", exc.Message, AceClientLogCategory.Xmpp);
                }
            }
        }

        /// <summary>
        /// Either outcome drops the pending entry, so a failed delta is not kept for a later
        /// resend; a failure reaches the host with an empty message and an empty stack trace.
        /// </summary>
        public void OnDeltaPublished(bool succeeded, string transactionId)
        {
            if (succeeded)
            {
                OnTransactionPublished(transactionId);
                return;
            }
            OnTransactionPublishFailed(transactionId, String.Empty, String.Empty);
        }

        /// <summary>
        /// Keyed by TransactionId alone, so ids must be unique across all documents; adding an id
        /// that is already present throws ArgumentException.
        /// </summary>
        private class PendingDeltas : KeyedCollection<string, PendingDelta>
        {
            protected override string GetKeyForItem(PendingDelta delta)
            {
                return delta.TransactionId;
            }

            /// <summary>
            /// Remove the pending delta associated with the transaction id.
            /// </summary>
            public bool RemoveDelta(string documentGuid, string transactionId)
            {
                // Returns false when no entry has this id under this document, including when the
                // id is pending under another document.
                var delta = this.FirstOrDefault(item => item.DocumentGuid == documentGuid && item.TransactionId == transactionId);

                if (delta == null)
                    return false;

                return Remove(delta.TransactionId);
            }

            /// <summary>
            /// Remove all pending deltas for given document guid
            /// </summary>
            public void RemoveDeltas(string documentGuid)
            {
                // The keys are copied into a list first, because removing items while enumerating
                // the collection itself would throw InvalidOperationException.
                var transactions = this.Where(item => item.DocumentGuid == documentGuid)
                    .Select(item => item.TransactionId)
                    .ToList();

                foreach (string trans in transactions)
                {
                    Remove(trans);
                }                
            }

            public IEnumerable<string> GetDeltas(string documentGuid)
            {
                // Lazy query that reads the collection only when enumerated, which
                // GetPendingDeltas does at once with ToArray.
                return this.Where(item=>item.DocumentGuid == documentGuid).Select(item=>item.DeltaContent);
            }

            public int GetDeltaCount(string documentGuid)
            {
                return this.Count(item => item.DocumentGuid == documentGuid);
            }
        }

        /// <summary>
        /// Clear the pending transaction queue.
        /// </summary>
        public void ClearPendingTransactions(string documentGuid)
        {
            _pendingDeltas.RemoveDeltas(documentGuid);
        }

        /// <summary>
        /// Resend the pending transactions queue.
        /// </summary>
        public void ResendPendingTransactions(string documentGuid)
        {
            // A null or empty guid resends nothing.
            if (String.IsNullOrEmpty(documentGuid))
            {
                return;
            }

            // A copy is enumerated, because a send that completes synchronously removes its delta
            // from the collection through the completion callback.
            foreach (PendingDelta delta in _pendingDeltas.Where(item => item.DocumentGuid == documentGuid).ToList())
            {
                // The transform flag is read for each delta at resend time, not at publish time.
                // With transforms on but no channel for the document, the delta is skipped and
                // stays pending.
                if (_denaliTransformEnabled == false)
                {
                    _sendDeltaDelegate(documentGuid, delta.DeltaContent, delta.TransactionId);
                }
                else if (_transformationManager.HasChannel(documentGuid))
                {
                    var memoryStream = new MemoryStream();
                    var injectedStream = default(MemoryStream);
                    using (var writer = new StreamWriter(memoryStream))
                    {
                        writer.Write(delta.DeltaContent);
                        writer.Flush();

                        // Rewinds after the flush so InjectBinaries sees the text from its start.
                        memoryStream.Seek(0, SeekOrigin.Begin);

                        // Runs inside the using block because disposing the writer also closes
                        // memoryStream.
                        injectedStream = TransformationChannel.InjectBinaries(memoryStream);
                    }

                    var data = default(string);
                    // The injected stream is rewound so the reader starts at its first byte.
                    injectedStream.Seek(0, SeekOrigin.Begin);
                    using (var reader = new StreamReader(injectedStream))
                    {
                        data = reader.ReadToEnd();
                    }
                    
                    // An empty injected result or an empty id sends nothing, and the entry stays
                    // pending.
                    if (!String.IsNullOrEmpty(data) && !String.IsNullOrEmpty(delta.TransactionId))
                        _sendDeltaDelegate(documentGuid, data, delta.TransactionId);
                }
            }
        }

        public int GetMaxDeltaCount()
        {
            return _debugSentDeltas.MaxCount;
        }

        public void SetMaxDeltaCount(int maxDeltaCount)
        {
            // One value caps both histories; for example SetMaxDeltaCount(50) assigns 50 to each,
            // and GetMaxDeltaCount then returns 50 from the sent one.
            _debugSentDeltas.MaxCount = _debugReceivedDeltas.MaxCount = maxDeltaCount;
        }

        public int GetPendingDeltaCount(string documentGuid)
        {
            return _pendingDeltas.GetDeltaCount(documentGuid);
        }

        public string[] GetPendingDeltas(string documentGuid)
        {
            return _pendingDeltas.GetDeltas(documentGuid).ToArray();
        }

        public int GetSentDeltaCount(string documentGuid)
        {
            return _debugSentDeltas.GetDeltaCount(documentGuid);
        }

        public string[] GetSentDeltas(string documentGuid)
        {
            return _debugSentDeltas.GetDeltas(documentGuid).ToArray();
        }

        public int GetReceivedDeltaCount(string documentGuid)
        {
            return _debugReceivedDeltas.GetDeltaCount(documentGuid);
        }

        public string[] GetReceivedDeltas(string documentGuid)
        {
            return _debugReceivedDeltas.GetDeltas(documentGuid).ToArray();
        }

        /// <summary>
        /// Pretty-prints a delta for the debug log, falling back to the raw text when it does not
        /// parse as one XML element.
        /// </summary>
        private static void LogDebugDelta(string xml, bool isSending, bool isDenali)
        {
            string content;
            var wrappedInRoot = false;

            // NUL characters would make XElement.Parse fail.
            xml = xml.Replace('\0', ' ');

            try
            {
                // A fragment starting with <m:Set is wrapped in a temporary root so that several
                // sibling elements still parse as a single element.
                if (xml.StartsWith("<m:Set"))
                {
                    xml = "<root>" + xml + "</root>";
                    wrappedInRoot = true;
                }

                content = XElement.Parse(xml).ToString();
            }
            catch (Exception)
            {
                //  There are known failure cases, at least one is due to multiple root nodes.  
                //  XElement.Parse will fail as well.
                content = xml;
                wrappedInRoot = false;
            }

            if (wrappedInRoot)
            {
                // Strips the 6 characters of <root> and the 7 of </root> from the formatted text.
                // For a 40-character result the substring takes 27 characters starting at index 6,
                // and the trim then drops the spaces and line breaks left at both ends.
                content = content.Substring("<root>".Length, content.Length - ("<root>".Length + "</root>".Length));
                content = content.Trim(" \r\n".ToCharArray());
            }

            var formatLabel = isDenali ? "(Denali)" : "(X5)";
            // The time is local, in the current culture's long time format; the label marks the
            // text as Denali output or X5 input.
            var message = DateTime.Now.ToLongTimeString() + " " + formatLabel + "\r\n" + content + "\r\n\r\n";

            DebugInfoManager.LogDebugInfo(message, isSending ? DebugInfoType.Upload : DebugInfoType.Download);
        }

        private PendingDeltas _pendingDeltas = new PendingDeltas();

        private DebugDeltaContainer _debugSentDeltas = new DebugDeltaContainer();

        private DebugDeltaContainer _debugReceivedDeltas = new DebugDeltaContainer();

        /// <summary>
        /// Transforms stay on until SetDenaliTransformEnabled(false) is called.
        /// </summary>
        private bool _denaliTransformEnabled = true;
    }
}
