/*
 * Keeps, for each map guid, the ordered list of pub/sub item ids seen for that map. Items can be
 * added only to a map registered with AddMap. Insertion order is preserved, so the last id is the
 * last played delta and a saved prefix can be cut off by id. Null or empty guids and ids count as
 * absent in the query and add methods.
 */
using System.Collections.Generic;
using System.Linq;

namespace Elnerex.Wildcat.AceClient.Xmpp.Core
{
	internal class PubSubItemsConainer
	{
		private readonly Dictionary<string, List<string>> _pubSubItems = new Dictionary<string, List<string>>();

		public bool ContainsMap(string mapGuid)
		{
			if (string.IsNullOrEmpty(mapGuid))
			{
				return false;
			}
			return _pubSubItems.ContainsKey(mapGuid);
		}

		public int GetDeltaCount(string mapGuid)
		{
			if (string.IsNullOrEmpty(mapGuid) || !ContainsMap(mapGuid))
			{
				return 0;
			}
			return _pubSubItems[mapGuid].Count;
		}

		public bool ContainsDelta(string mapGuid, string item)
		{
			if (string.IsNullOrEmpty(mapGuid) || string.IsNullOrEmpty(item) || !ContainsMap(mapGuid))
			{
				return false;
			}

			return _pubSubItems[mapGuid].Contains(item);
		}

		/// <summary>
		/// Returns false for an unknown map or an id already present. This keeps ids unique per
		/// map, so their order is first-seen order.
		/// </summary>
		public bool AddPubSubItem(string mapGuid, string item)
		{
			if (string.IsNullOrEmpty(mapGuid) || string.IsNullOrEmpty(item) || !ContainsMap(mapGuid))
			{
				return false;
			}

			List<string> items = _pubSubItems[mapGuid];
			if (items.Contains(item))
			{
				return false;
			}
			items.Add(item); 
			return true;
		}

		/// <summary>
		/// Returns an empty string when the map is unknown or has no items yet.
		/// </summary>
		public string GetLastPlayedDeltaId(string mapGuid)
		{
			if (string.IsNullOrEmpty(mapGuid) || !ContainsMap(mapGuid))
			{
				return string.Empty;
			}

			var items = _pubSubItems[mapGuid];
			return items.Count > 0 ? items.Last() : string.Empty;
		}

		/// <summary>
		/// Ids that are not in the list are only logged, and an unknown map is ignored.
		/// </summary>
		public void RemovePubSubItems(string mapGuid, List<string> items)
		{
			if (string.IsNullOrEmpty(mapGuid))
			{
				return;
			}

			List<string> allItems;
			if (_pubSubItems.TryGetValue(mapGuid, out allItems))
			{
				foreach (string item in items)
				{
					var success = allItems.Remove(item);
					if (!success)
					{
						LogWriter.LogDebugInfo("Trying to delete an item that doesn't exist item = " + item, "PubSubItemContainer", AceClientLogCategory.Xmpp);
					}
				}
			}
		}

		public bool AddMap(string mapGuid)
		{
			List<string> pubsubItems;
			if (_pubSubItems.TryGetValue(mapGuid, out pubsubItems))
			{
				return false;
			}
			_pubSubItems.Add(mapGuid, new List<string>());
			return true;
		}

		public bool RemoveMap(string mapGuid)
		{
			return _pubSubItems.Remove(mapGuid);
		}

		/// <summary>
		/// Returns a new list of the ids up to and including lastSavedDeltaId. For example, with
		/// items [a, b, c, d] and "b", IndexOf gives 1 and GetRange(0, 2) gives [a, b]. An unknown
		/// id or map gives an empty list.
		/// </summary>
		public List<string> GetSavedItems(string mapGuid, string lastSavedDeltaId)
		{
			if (string.IsNullOrEmpty(mapGuid) || string.IsNullOrEmpty(lastSavedDeltaId))
			{
				return new List<string>();
			}

			List<string> items;
			if (_pubSubItems.TryGetValue(mapGuid, out items))
			{
				var lastSavedIndex = items.IndexOf(lastSavedDeltaId);
				if (lastSavedIndex >= 0)
				{
					return items.GetRange(0, lastSavedIndex + 1);
				}
			}

			return new List<string>();
		}
	}
}
