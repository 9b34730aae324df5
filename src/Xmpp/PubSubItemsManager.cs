/*
 * Tracks, per map id, the pubsub item ids seen so far, and lets a save snapshot them so that the
 * snapshot items can be retracted afterwards. InitiateSaveDocument copies the live list into a
 * cache. GetItemsToRetract later returns that snapshot, removes its ids from the live list and
 * drops the cache entry. Items added between the two calls stay in the live list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Matrix;
using Matrix.Xmpp.Client;
using Matrix.Xml;
using System.Xml.Linq;


namespace Elnerex.Wildcat.AceClient.Xmpp
{
    internal class PubSubItemsManager
    {
        /// <summary>
        /// Live item ids per map; AddPubSubItem keeps each id at most once.
        /// </summary>
        private Dictionary<string, List<string>> _pubSubItems = null;
        /// <summary>
        /// Snapshots per map taken by InitiateSaveDocument, held in list objects separate from the
        /// live ones.
        /// </summary>
        private Dictionary<string, List<string>> _pubSubitemsCache = null;
        internal PubSubItemsManager()
        {
            _pubSubItems = new Dictionary<string, List<string>>();
            _pubSubItems.Clear();
            _pubSubitemsCache = new Dictionary<string, List<string>>();
            _pubSubitemsCache.Clear();
        }

        /// <summary>
        /// Copies item by item, so later changes to the live list leave the snapshot alone. A map
        /// with no live list keeps any older snapshot unchanged.
        /// </summary>
        internal void InitiateSaveDocument(string mapGuid)
        {
            if (_pubSubItems.ContainsKey(mapGuid))
            {
                if (_pubSubitemsCache.ContainsKey(mapGuid))
                {
                    _pubSubitemsCache[mapGuid].Clear();
                    List<string> pubSubItems = _pubSubItems[mapGuid];
                    foreach (string item in pubSubItems)
                    {
                        _pubSubitemsCache[mapGuid].Add(item);
                    }
                }
                else
                {
                    List<string> items = new List<string>();
                    List<string> processedItems = _pubSubItems[mapGuid];
                    foreach (string item in processedItems)
                    {
                        items.Add(item);
                    }
                    _pubSubitemsCache.Add(mapGuid, items);
                }
            }
        }

        /// <summary>
        /// Returns the cached snapshot list itself, or a new empty list, so caller edits change the
        /// stored snapshot.
        /// </summary>
        internal List<string> GetItemsSaved(string mapGuid)
        {
            List<string> items = new List<string>();
            if (_pubSubitemsCache.ContainsKey(mapGuid))
            {
                items = _pubSubitemsCache[mapGuid];
            }
            return items;
        }

        internal void AddPubSubItem(string mapGuid, string item)
        {
            if (_pubSubItems.ContainsKey(mapGuid))
            {
                List<string> items = _pubSubItems[mapGuid];
                if (!items.Contains(item))
                {
                    items.Add(item);
                }
            }
            else
            {
                List<string> items = new List<string>();
                items.Add(item);
                _pubSubItems.Add(mapGuid, items);
            }
        }

        /// <summary>
        /// Returns the live list itself when the map is known, so caller edits change stored state.
        /// </summary>
        internal List<string> GetProcessedItems(string mapGuid)
        {
            List<string> items = new List<string>();
            items.Clear();
            
            if (_pubSubItems.ContainsKey(mapGuid))
            {            
                items = _pubSubItems[mapGuid];
            }

            return items;
        }

        internal void RemovePubSubItem(string mapGuid, string item)
        {
            if (_pubSubItems.ContainsKey(mapGuid))
            {
                List<string> items = _pubSubItems[mapGuid];
                if (items.Contains(item))
                {
                    items.Remove(item);
                }
            }
        }

        internal void RemovePubSubItems(string mapGuid, List<string> items)
        {
            if (_pubSubItems.ContainsKey(mapGuid))
            {
                List<string> processedItems = _pubSubItems[mapGuid];
                foreach (string itemId in items)
                {
                    if (processedItems.Contains(itemId))
                    {
                        processedItems.Remove(itemId);
                    }
                }
            }
        }

        /// <summary>
        /// Removes only the live list; an earlier snapshot for the map remains, and the same holds
        /// for ClearPubSubItemsList.
        /// </summary>
        internal void RemoveMap(string mapGuid)
        {
            if (_pubSubItems.ContainsKey(mapGuid))
            {
                _pubSubItems.Remove(mapGuid);
            }
        }

        internal void ClearPubSubItemsList()
        {
            _pubSubItems.Clear();
        }

        /// <summary>
        /// Consumes the snapshot. Example: live [a,b,c] is saved, then d is added; this returns
        /// [a,b,c], leaves live [d] and deletes the snapshot, so a second call returns an empty
        /// list. Without a snapshot, nothing changes.
        /// </summary>
        internal List<string> GetItemsToRetract(string mapGuid)
        {
            List<string> itemsToRetract = new List<string>();
            List<string> pubSubItems = null;
            if (_pubSubItems.ContainsKey(mapGuid))
            {
                pubSubItems = _pubSubItems[mapGuid];
            }
            if (_pubSubitemsCache.ContainsKey(mapGuid))
            {
                itemsToRetract = _pubSubitemsCache[mapGuid];                
                if (pubSubItems != null)
                {
                    foreach (string item in itemsToRetract)
                    {
                        pubSubItems.Remove(item);
                    }
                }
                _pubSubitemsCache.Remove(mapGuid);
            }

            return itemsToRetract;
        }
    }
}
