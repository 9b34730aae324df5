/*
 * Drives this client's XMPP publish-subscribe traffic for maps and accounts: it creates nodes,
 * subscribes and unsubscribes, publishes deltas and save notifications, and loads delta payloads
 * to be played. Loading a map runs in a chain. A subscribe result calls AddMapEntry, then requests
 * the full item-id list. The ids in that list are fetched in batched payload requests, and each
 * payload is handed to PlayTransactionDelegate. While the id list is outstanding, ids pushed by
 * the event handler are parked in _delayedItemsMap and merged in when the list arrives.
 * _loadMapHelpers counts the ids still outstanding so OnPayloadDataProcessed can report the end of
 * a load, and _pubSubItemsConainer records received ids so repeats are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Matrix;
using Matrix.Xml;
using Matrix.Xmpp;
using Matrix.Xmpp.Base;
using Matrix.Xmpp.Client;
using Matrix.Xmpp.PubSub;
using Elnerex.Wildcat.AceClient.Xmpp.Core;

// ReSharper disable once CheckNamespace
namespace Elnerex.Wildcat.AceClient.Xmpp.Core
{
	/// <summary>
	/// Each request passes its own state object to the iq callback. The callback reads it back from
	/// e.State, logs the outcome and reports it through the matching public Action property.
	/// </summary>
	internal class WildcatPubSubManager : WildcatXmppObject
	{
		/// <summary>
		/// Number of item ids put into each payload iq by GetPayloads; the constructor sets it to
		/// 1. With 3 and seven ids, three iqs carry 3, 3 and 1 ids.
		/// </summary>
		public int DeltaBatchSize { get; set; }

		/// <summary>
		/// Receives whether the publish iq returned a result, plus the transaction id given to
		/// PublishDelta.
		/// </summary>
		public Action<bool, string> OnDeltaPublished { get; set; }
		public Action<bool, string> OnMapNodeCreated { get; set; }

		/// <summary>
		/// Reported true when every tracked id of a map load has been played, or when the map has
		/// no items. Reported false when the item-id list or a payload request fails.
		/// </summary>
		public Action<bool, string> OnPayloadDataProcessed { get; set; }

		public Action<bool, string> OnItemsRetracted { get; set; }

		public Action<bool, string> OnUnSubscribedFromMapNode { get; set; }

		/// <summary>
		/// Receives the same MapNodeQueryData that was passed to SubscribeToMapNode.
		/// </summary>
		public Action<bool, MapNodeQueryData> OnSubscribedToMapNode { get; set; }

		/// <summary>
		/// Called for each received delta with the map, the delta text, its transaction id, the
		/// sender's user part and whether the sender is this client.
		/// </summary>
		public PlayTransactionDelegate PlayTransactionDelegate { get; set; }

		/// <summary>
		/// XmppClient is read from the static services lookup, so the XMPP service must already be
		/// available when this manager is constructed.
		/// </summary>
		public WildcatPubSubManager()
		{
            _pubSubManager = new PubSubManager(XmppClient);
            _pubSubItemsConainer = new PubSubItemsConainer();
            // Server-pushed item notifications reach OnReceivedItemsFromEventHandler as a map guid
            // and a list of item ids.
            _pubSubManagerEventHandler = new PubSubManagerEventHandler(OnReceivedItemsFromEventHandler);
            _pubSubManager.OnEvent += _pubSubManagerEventHandler.OnEvent;
			DeltaBatchSize = 1;
		}

		protected override void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				// Nulling the callbacks means replies that arrive later invoke nothing, and
				// OnGetPayload stops playing deltas.
				if (disposing)
				{
					OnItemsRetracted = null;
					OnMapNodeCreated = null;
					OnSubscribedToMapNode = null;
					OnUnSubscribedFromMapNode = null;
					OnPayloadDataProcessed = null;
                    OnDeltaPublished = null;
					PlayTransactionDelegate = null;
                    // The handler is detached before the PubSub manager is disposed, so the
                    // manager's event no longer references this object.
                    _pubSubManager.OnEvent -= _pubSubManagerEventHandler.OnEvent;
					_pubSubManager.Dispose();
				}
				_disposed = true;
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// An empty map guid returns without sending anything or raising OnSubscribedToMapNode. The
		/// whole data object is the iq state, so the callback can return it unchanged.
		/// </summary>
		public void SubscribeToMapNode(MapNodeQueryData data)
		{
		    if (string.IsNullOrEmpty(data.MapGuid))
			{
				return;
			}

			LogInfo("Subscribing to map node " + data.MapGuid);

			_pubSubManager.Subscribe(PubSubServiceJid, 
                data.MapGuid, 
                ClientJid, 
                OnSubscribedToMapNodeCallback, 
                data);
		}

		public void SubscribeToAccountNode(string accountGuid)
		{
			if (string.IsNullOrEmpty(accountGuid))
			{
				return;
			}

            LogInfo("Subscribing to account node " + accountGuid);

            _pubSubManager.Subscribe(PubSubServiceJid, 
                accountGuid, 
                ClientJid, 
                OnSubscribedToAccountNodeCallback,
                accountGuid);
		}

        public void UnsubscribeFromMapNode(string mapGuid)
		{
			if (string.IsNullOrEmpty(mapGuid))
			{
				return;
			}

			LogInfo("Unsubscribing from xmpp on map " + mapGuid);

			_pubSubManager.Unsubscribe(PubSubServiceJid, mapGuid, ClientJid, OnUnSubscribedFromMapNodeCallback, mapGuid);
		}

		/// <summary>
		/// The item id is the transaction id (see CreatePublishDeltaItem), so other clients receive
		/// the transaction id as the delta id. The tuple state carries both ids to
		/// OnDeltaPublishedCallback.
		/// </summary>
		public void PublishDelta(string mapGuid, string delta, string transactionId)
		{
			LogInfo("Publishing delta " + transactionId + " on map " + mapGuid);

			var item = CreatePublishDeltaItem(delta, transactionId);
			var iq = PublishItemStanza(mapGuid, item);
            XmppClient.IqFilter.SendIq(iq, OnDeltaPublishedCallback, new Tuple<string, string>(mapGuid, transactionId));
		}

		/// <summary>
		/// The save item is published to the account node, not the map node. The retraction is sent
		/// at once, without waiting for the publish result. When the container returns no ids for
		/// the map, nothing is sent.
		/// </summary>
		public void SendSaveNotification(string mapGuid, string accountGuid, string lastSavedDeltaId, bool retractSavedItems)
		{
            var savedItems = _pubSubItemsConainer.GetSavedItems(mapGuid, lastSavedDeltaId);
            var message = string.Format("SendSaveNotification() is called for map {0}, need to publish {1} delta(s)", mapGuid, savedItems.Count);
		    LogInfo(message);

            if (savedItems.Count > 0)
		    {
		        LogInfo("Publishing Save Map item for map " + mapGuid);

                var saveItem = CreateSaveMapItem(mapGuid, savedItems);
			    _pubSubManager.PublishItem(PubSubServiceJid, accountGuid, saveItem, OnSaveDeltasItemPublished, mapGuid);

                if (retractSavedItems)
                {
                    LogInfo("Retracting Saved items for map " + mapGuid);
                    // The same ids that the save notification lists are the ones retracted from
                    // the map node.
                    var retractStanza = RetractItemsStanza(mapGuid, savedItems);
                    XmppClient.IqFilter.SendIq(retractStanza, OnItemsRetractedCallback, mapGuid);
                }
		    }
		}

	    /// <summary>
	    /// On a result, OnAccountNodeCreated goes on to subscribe this client to the new node.
	    /// </summary>
	    public void CreateAccountNode(string accountGuid)
	    {
	        if (string.IsNullOrEmpty(accountGuid))
	        {
	            return;
	        }

            LogInfo("Creating account node for account " + accountGuid);

	        var nodeConfig = PubSubNodeConfiguration.CreateConfigure(accountGuid, true);
	        var createStanza = CreateNodeStanza(accountGuid, nodeConfig);
            XmppClient.IqFilter.SendIq(createStanza, OnAccountNodeCreated, accountGuid);
	    }

        /// <summary>
        /// The node is named by the map guid but configured from the account guid. A result leads
        /// to SubscribeToMapNode, so create, subscribe and load run as one chain.
        /// </summary>
        public void CreateMapNode(MapNodeQueryData data)
        {
		    LogInfo("Creating map node for map " + data.MapGuid);

		    var nodeConfig = PubSubNodeConfiguration.CreateConfigure(data.AccountGuid, false);
		    var createStanza = CreateNodeStanza(data.MapGuid, nodeConfig);
		    XmppClient.IqFilter.SendIq(createStanza, OnMapNodeCreatedCallback, data);
        }

		public bool HasMapEntry(string mapGuid)
		{
			return _pubSubItemsConainer.ContainsMap(mapGuid);
		}

		/// <summary>
		/// Resets the map's parked-id list to empty, which marks the map as waiting for its item
		/// list; any ids parked before are dropped.
		/// </summary>
		public void AddMapEntry(string mapGuid)
		{
			_pubSubItemsConainer.AddMap(mapGuid);
			if (_delayedItemsMap.ContainsKey(mapGuid))
			{
				_delayedItemsMap.Remove(mapGuid);
			}

			_delayedItemsMap[mapGuid] = new List<string>();
		}

        /// <summary>
        /// Drops load tracking for the map but leaves any parked ids in _delayedItemsMap.
        /// </summary>
        public bool RemoveMapEntry(string mapGuid)
        {
            _loadMapHelpers.Remove(mapGuid);
	        return _pubSubItemsConainer.RemoveMap(mapGuid);
        }

	    public string GetLastPlayedDeltaId(string mapGuid)
	    {
		    return _pubSubItemsConainer.GetLastPlayedDeltaId(mapGuid);
	    }

		public void UnsubscribeFromAccounts()
		{
			var allAccounts = XmppServices.GetAllAccountGuids();
			foreach (var account in allAccounts)
			{
				// Sent without a callback, so results for these unsubscribes are not observed.
				_pubSubManager.Unsubscribe(PubSubServiceJid, account, ClientJid);
			}
		}

		/// <summary>
		/// Sends ceil(count / DeltaBatchSize) iqs. The mapGuid state is used only on an error
		/// reply, since a result names its map in the items node attribute.
		/// </summary>
		private void GetPayloads(string mapGuid, List<string> deltaIds)
		{
			if (deltaIds.Count == 0)
			{
				return;
			}

			// Batch multiple get payload requests into a single iq.
            bool more = true;
			var enumerator = deltaIds.GetEnumerator();
            // The Count check above guarantees this first MoveNext lands on an element.
            enumerator.MoveNext();
            while (more)
            {
                var getPayloadItems = new Items {Node = mapGuid};
                for (var i = 0; i < DeltaBatchSize; i++)
                {
                    var getPayloadItem = new Item { Id = enumerator.Current };
                    getPayloadItems.Add(getPayloadItem);

                    // When the ids run out mid-batch, the partial batch is still sent, and the
                    // false value ends the outer loop after this send.
                    more = enumerator.MoveNext();
                    if (!more)
                    {
                        break;
                    }
                }

                var pubSubIq = new PubSubIq { From = ClientJid, To = PubSubServiceJid, Type = IqType.Get };
                pubSubIq.PubSub.Add(getPayloadItems);

                // The map is the state for an error reply; a result gives OnGetPayload the map
                // from its node attribute.
                XmppClient.IqFilter.SendIq(pubSubIq, OnGetPayload, mapGuid);
            }
		}

		/// <summary>
		/// An items element with no item children asks the service for every item of the node; the
		/// reply goes to OnGetAllItemsList.
		/// </summary>
		private void SendGetAllItemsRequest(string mapGuid)
		{
			var items = new Items { Node = mapGuid };
			var pubSubIq = new PubSubIq { From = ClientJid, To = PubSubServiceJid, Type = IqType.Get };
			pubSubIq.PubSub.Add(items);
            XmppClient.IqFilter.SendIq(pubSubIq, OnGetAllItemsList, mapGuid);
		}

		/// <summary>
		/// Forgets saved ids in the container, so a later SendSaveNotification does not list them
		/// again.
		/// </summary>
		public void OnDocumentSaved(string mapGuid, List<string> deltaIdsSaved)
		{
			if (deltaIdsSaved.Count > 0)
			{
				_pubSubItemsConainer.RemovePubSubItems(mapGuid, deltaIdsSaved);
			}
		}

		private void OnSubscribedToMapNodeCallback(object sender, IqEventArgs e)
		{
		    var data = e.State as MapNodeQueryData;
			string mapGuid = data.MapGuid;

			if (e.Iq.Type == IqType.Error)
			{
				string error = e.Iq.Error.ToString();
				LogError("Error subscribing to map " + mapGuid + " : " + error);
                OnSubscribedToMapNode?.Invoke(false, data);
			}
			else if (e.Iq.Type == IqType.Result)
			{
				LogInfo("Finished subscribing to map " + mapGuid);
				// The map is registered as loading before the item list is requested, so ids
				// pushed in between are parked rather than fetched twice.
				AddMapEntry(mapGuid);
                OnSubscribedToMapNode?.Invoke(true, data);
				SendGetAllItemsRequest(mapGuid);
			}
		}

		private void OnSubscribedToAccountNodeCallback(object sender, IqEventArgs e)
		{
			string accountGuid = e.State as string;

		    if (e.Iq.Type == IqType.Error)
			{
				string error = e.Iq.Error.ToString();
				LogError("Error subscribing to account " + accountGuid + " : " + error);
			}
			else if (e.Iq.Type == IqType.Result)
			{
				LogInfo("Finished subscribing to account " + accountGuid);
			}
		}

		private void OnUnSubscribedFromMapNodeCallback(object sender, IqEventArgs e)
		{
			string mapGuid = e.State as string;

			if (e.Iq.Type == IqType.Error)
			{
				string error = e.Iq.Error.ToString();
				LogError("Error unsubscribing from map: " + mapGuid + " : " + error);
                OnUnSubscribedFromMapNode?.Invoke(false, mapGuid);
			}
			else if (e.Iq.Type == IqType.Result)
			{
				LogInfo("Finished unsubscribing from map " + mapGuid);
                OnUnSubscribedFromMapNode?.Invoke(true, mapGuid);
			}
		}

		/// <summary>
		/// Any reply type other than Result is logged as a failure; no public callback is raised.
		/// </summary>
		private void OnSaveDeltasItemPublished(object sender, IqEventArgs e)
		{
			string mapGuid = e.State as string;

			if (e.Iq.Type == IqType.Result)
			{
                LogInfo("Save Deltas item published successfully for map " + mapGuid);
			}
			else
			{
                LogError("Failed to publish Save Delats item for map " + mapGuid);
			}
		}

		private void OnMapNodeCreatedCallback(object sender, IqEventArgs e)
		{
		    var data = e.State as MapNodeQueryData;
			string mapGuid = data.MapGuid;

			if (e.Iq.Type == IqType.Result)
			{
				LogInfo("Finished creating subscription node for map: " + mapGuid);
                OnMapNodeCreated?.Invoke(true, mapGuid);
				SubscribeToMapNode(data);
			}
			else if (e.Iq.Type == IqType.Error)
			{
				string error = e.Iq.Error.ToString();
				LogError("Error creating subscription to map " + mapGuid + " : " + error);
                OnMapNodeCreated?.Invoke(false, mapGuid);
			}
		}

        private void OnAccountNodeCreated(object sender, IqEventArgs e)
        {
			string accountGuid = e.State as string;

            if (e.Iq.Type == IqType.Result)
            {
                LogInfo("Finished creating subscription node for account " + accountGuid);
                SubscribeToAccountNode(accountGuid);
            }
            else if (e.Iq.Type == IqType.Error)
            {
                string error = e.Iq.Error.ToString();
                LogError("Error creating subscription to account " + accountGuid + " : " + error);
            }
        }

		/// <summary>
		/// success stays false for error replies and for any other unexpected iq type, and
		/// OnDeltaPublished is raised in every case.
		/// </summary>
		private void OnDeltaPublishedCallback(object sender, IqEventArgs e)
		{
            bool success = false;
		    var state = e.State as Tuple<string, string>;
		    string mapGuid = state.Item1;
		    string transactionId = state.Item2;

            if (e.Iq.Type == IqType.Result)
            {
                success = true;
                LogInfo("Delta " + transactionId + " published successfully on map " + mapGuid);
            }
            else if (e.Iq.Type == IqType.Error)
            {
                string error = e.Iq.Error.ToString();
                LogError("Error publishing delta" + transactionId + " on map " + mapGuid + " : " + error);
            }
            else
            {
                LogError("Error publishing delta " + transactionId + "on map " + mapGuid + ": Unexpected Iq type");
            }

            if (OnDeltaPublished != null)
            {
                OnDeltaPublished(success, transactionId);
            }
		}

		private void OnItemsRetractedCallback(object sender, IqEventArgs e)
		{
			string mapGuid = e.State as string;

			if (e.Iq.Type == IqType.Error)
			{
				LogError("Error retracting items from map " + mapGuid + " : " + e.Iq.Error);
                OnItemsRetracted?.Invoke(false, mapGuid);
			}
			else if (e.Iq.Type == IqType.Result)
			{
				LogInfo("Finished retracting items from map " + mapGuid);
                OnItemsRetracted?.Invoke(true, mapGuid);
			}
		}

	    /// <summary>
	    /// Items without an id, without a delta child or with empty delta text are skipped. Such
	    /// ids are neither recorded nor removed from the map's LoadMapHelper.
	    /// </summary>
	    private void OnGetPayload(object sender, IqEventArgs e) 
        {
            if (e.Iq.Type == IqType.Result)
            {
                var itemsElement = e.Iq.Descendants().FilterByLocalName("items").First();
                string mapGuid = itemsElement.GetAttribute("node");
                if (string.IsNullOrEmpty(mapGuid))
                {
                    return;
                }

                foreach (var item in itemsElement.Elements().FilterByLocalName("item"))
                {
                    var deltaId = item.GetAttribute("id");
                    if (string.IsNullOrEmpty(deltaId))
                    {
                        continue;
                    }

                    var deltaExtension = item.Elements().FilterByLocalName("delta").FirstOrDefault();
                    if (deltaExtension == null)
                    {
                        continue;
                    }

                    var transactionId = deltaExtension.GetAttribute("id");
                    var deltaSender = deltaExtension.GetAttribute("from");
                    var delta = deltaExtension.Value;
                    if (string.IsNullOrEmpty(delta))
                    {
                        continue;
                    }

                    // The id is recorded before the delta is played, so later lists or events
                    // carrying it are dropped by RemoveDuplicateDeltaIds.
                    _pubSubItemsConainer.AddPubSubItem(mapGuid, deltaId);

                    if (PlayTransactionDelegate != null)                         //  in the case where we unsubscribe before we can play a delta, we won't have a document to play it on.  Just do nothing.
                    {
                        // Comparing the full sender JID with ClientJid tells
                        // PlayTransactionDelegate whether the delta came from this client.
                        var senderJid = new Jid(deltaSender);
                        PlayTransactionDelegate(mapGuid, delta, transactionId, senderJid.User, senderJid.Equals(ClientJid));
                    }


                    // The load counts as finished when RemoveId returns zero for the last tracked
                    // id; the helper is then removed, so success is reported once.
                    if (_loadMapHelpers.ContainsKey(mapGuid) && _loadMapHelpers[mapGuid].RemoveId(deltaId) == 0)
                    {
                        OnPayloadDataProcessed?.Invoke(true, mapGuid);
                        _loadMapHelpers.Remove(mapGuid);
                    }
                }
            }
            else
            {
                LogError("Unable to get delta");
                // A failed payload ends the map's loading as failed; its state is the map.
                var mapGuid = e.State as string;
                // Failure is reported only when a load helper was still present, so a map whose
                // load already ended or was removed raises nothing.
                if (_loadMapHelpers.Remove(mapGuid))
                {
                    OnPayloadDataProcessed?.Invoke(false, mapGuid);
                }
            }
        }

		/// <summary>
		/// Repeats inside the reply are collapsed by Distinct and logged. Ids already received
		/// earlier are then removed before the remaining list is processed.
		/// </summary>
		private void OnGetAllItemsList(object sender, IqEventArgs e)
		{
		    if (e.Iq.Type == IqType.Result)
			{
                var itemsElement = e.Iq.Descendants().FilterByLocalName("items").First();
                var mapGuid = itemsElement.GetAttribute("node");

                var ids = itemsElement.Elements().FilterByLocalName("item").Select(item => item.GetAttribute("id")).ToList();

                var uniqueIds = ids.Distinct().ToList();
                if (uniqueIds.Count() != ids.Count())
                {
                    this.LogError("WildcatPubSubManager::OnGetAllItemsList(): Got duplicate delta ids for map " + mapGuid + ": \n" + e.Iq.ToString());
                }

                RemoveDuplicateDeltaIds(mapGuid, uniqueIds);
                ProcessAllItemsResults(mapGuid, uniqueIds);
            }  
            else
            {
                var mapGuid = e.State as string;
                LogError("Error getting all items list");
                // The map no longer counts as loading, and its loading ends as failed.
                _delayedItemsMap.Remove(mapGuid);
                OnPayloadDataProcessed?.Invoke(false, mapGuid);
            }
		}

        /// <summary>
        /// Merges the parked ids into the list. For example, a list {a,b} with parked {b,c} becomes
        /// {a,b,c}. Removing the entry ends parking for the map.
        /// </summary>
        private void ProcessAllItemsResults(string mapGuid, List<string> ids)
        {
            List<string> delayedIds;
            if (_delayedItemsMap.TryGetValue(mapGuid, out delayedIds))
            {
                foreach (var id in delayedIds.Where(id => !ids.Contains(id)))
                {
                    ids.Add(id);
                }
                
                _delayedItemsMap.Remove(mapGuid);
            }

            if (!ids.Any())
            {
                // In the case we're processing a request in the start of a session with no deltas played on the Wildcat server.  
                //  The map load process should finish at this point 
                OnPayloadDataProcessed?.Invoke(true, mapGuid);
            }
            else
            {
                // The helper and GetPayloads share the same list instance, and every id in it must
                // be played before success is reported.
                _loadMapHelpers[mapGuid] = new LoadMapHelper(ids);
                GetPayloads(mapGuid, ids);
            }
        }

        /// <summary>
        /// Changes the caller's list in place. Matches are gathered first because removing from ids
        /// while the Where query enumerates it would invalidate the enumeration.
        /// </summary>
        private void RemoveDuplicateDeltaIds(string mapGuid, List<string> ids)
        {
            if (ids.Count() > 0)
            {
                var duplicateIds = new List<string>();
                foreach (var id in ids.Where(id => _pubSubItemsConainer.ContainsDelta(mapGuid, id)))
                {
                    this.LogError($"Received the same delta id twice, map = {mapGuid}, id = {id}");
                    duplicateIds.Add(id);
                }

                // Get rid of duplicate delta ids.
                duplicateIds.ForEach(id => ids.Remove(id));
            }
        }

        /// <summary>
        /// Pushed ids that have already been received are dropped. For a map whose item list is
        /// pending, the rest are parked; otherwise they are fetched now, with no load helper
        /// tracking them.
        /// </summary>
        private void OnReceivedItemsFromEventHandler(string mapGuid, List<string> ids)
        {
            RemoveDuplicateDeltaIds(mapGuid, ids);

            if (ids.Count == 0)
            {
                return;
            }

            List<string> delayedIds;
            if (_delayedItemsMap.TryGetValue(mapGuid, out delayedIds))
            {
                delayedIds.AddRange(ids);
            }
            else
            {
                GetPayloads(mapGuid, ids);
            }
        }

        private Iq PublishItemStanza(string mapGuid, Item item)
		{
			// The stanza is built by the library, and the From is set to this client before
			// sending.
			var iq = _pubSubManager.PublishItemStanza(PubSubServiceJid, mapGuid, item);
			iq.From = ClientJid;

			return iq;
		}

		private Iq CreateNodeStanza(string entityGuid, Configure nodeConfiguration)
		{
		    return _pubSubManager.CreateNodeStanza(PubSubServiceJid, entityGuid, nodeConfiguration);
		}

        private Iq RetractItemsStanza(string mapGuid, List<string> itemsToRetract)
		{
			return _pubSubManager.RetractItemsStanza(PubSubServiceJid, mapGuid, itemsToRetract.ToArray());
		}

		/// <summary>
		/// The notification XML is serialized into a CDATA section of an entry element. The item id
		/// is the base64 of a new GUID, so each save notification is published as a new item.
		/// </summary>
		private static Item CreateSaveMapItem(string mapGuid, IEnumerable<string> savedDeltaIds)
		{
			var deltasElem = new XmppXElement("deltas");
			foreach (var deltaId in savedDeltaIds)
			{
				var deltaElem = new XmppXElement("delta");
				deltaElem.SetAttribute("id", deltaId);
				deltasElem.Add(deltaElem);
			}

			var notificationElem = new XmppXElement("notification");
			notificationElem.SetAttribute("id", mapGuid);
			notificationElem.SetAttribute("type", "fileSaved");
			notificationElem.Add(deltasElem);

			var xContent = new XmppXElement("http://jabber.org/protocol/pubsub", "entry");
			xContent.SetAttribute("from", ClientJid);
			xContent.Add(new System.Xml.Linq.XCData(notificationElem.ToString()));

			var item = new Item { Id = Convert.ToBase64String(System.Guid.NewGuid().ToByteArray()) };
			item.Add(xContent);

			return item;
		}

		/// <summary>
		/// The delta travels as CDATA inside a delta element whose id and from attributes
		/// OnGetPayload later reads on receiving clients.
		/// </summary>
		private static Item CreatePublishDeltaItem(string delta, string transactionId)
		{
			var deltaData = new System.Xml.Linq.XCData(delta);
            var deltaExtension = new XmppXElement(System.Xml.Linq.XNamespace.Get("http://jabber.org/protocol/pubsub") + "delta");
            deltaExtension.SetAttribute("id", transactionId);
            deltaExtension.SetAttribute("from", ClientJid.ToString());

            deltaExtension.Add(deltaData);

            var item = new Item
            {
                Id = transactionId
            };
            item.Add(deltaExtension);

            return item;
		}

		private void LogInfo(string message)
		{
			LogWriter.LogDebugInfo(message, _logWriterDescription, AceClientLogCategory.Xmpp);
		}

		private void LogError(string message)
		{
			LogWriter.LogError(message, _logWriterDescription, AceClientLogCategory.Xmpp);
		}

		private static Jid PubSubServiceJid
		{
			get => XmppServices.PubSubServiceJid;
		}

		private const string _logWriterDescription = "Wildcat PubSub Manager";

		private bool _disposed;
		private readonly PubSubItemsConainer _pubSubItemsConainer;
		/// <summary>
		/// A key in this map means the map's item list is still pending; its list holds ids pushed
		/// in the meantime.
		/// </summary>
		private readonly Dictionary<string, List<string>> _delayedItemsMap = new Dictionary<string, List<string>>();

		/// <summary>
		/// Holds one helper per map whose payloads are still loading; the entry is removed on
		/// completion, on failure or by RemoveMapEntry.
		/// </summary>
		private readonly Dictionary<string, LoadMapHelper> _loadMapHelpers = new Dictionary<string, LoadMapHelper>();
		private readonly PubSubManager _pubSubManager;
        private readonly PubSubManagerEventHandler _pubSubManagerEventHandler;
    }
}
