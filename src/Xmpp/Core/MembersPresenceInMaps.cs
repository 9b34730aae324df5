/*
 * Tracks which XMPP users are present in which maps, keeping three structures in step: a per-map
 * list of presence entries, a set of every present jid, and a display name per user part of a jid.
 * Adding a presence fills all three, while either removal path prunes the jid set and the name
 * table only once no map still refers to that jid or user. Queries read the per-map lists, and a
 * local user is recognised by a jid with no server and no resource. Callers pass the map guid and
 * jid on every call; no other order of calls is required.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using JetBrains.Annotations;
using Matrix;

namespace Elnerex.Wildcat.AceClient.Xmpp.Core
{
    internal class MembersPresenceInMaps
    {
        /// <summary>
        /// Keyed by the jid's user part, so several resources of one user share a single display
        /// name.
        /// </summary>
        private readonly Dictionary<string, string> _uniqueMembers = new Dictionary<string, string>();
        /// <summary>
        /// Holds each present jid once, whatever the number of maps it appears in.
        /// </summary>
        private readonly XmppUsers _allMembers = new XmppUsers();
        /// <summary>
        /// A map guid stays here only while its list is non-empty; the removal methods drop emptied
        /// lists.
        /// </summary>
        private readonly Dictionary<string, List<MapPresenceData>> _mapPresence = new Dictionary<string, List<MapPresenceData>>();

        /// <summary>
        /// Returns false for an empty guid, a null jid, or a jid this map already lists; in that
        /// last case nothing changes.
        /// </summary>
        public bool AddPresence(string mapGuid, Jid jid, string displayName, bool readOnly)
        {
            if (string.IsNullOrEmpty(mapGuid) || jid == null)
            {
                return false;
            }

            var mapPresenceData = new MapPresenceData(jid, readOnly);
            List<MapPresenceData> mapPresence;
            if (_mapPresence.TryGetValue(mapGuid, out mapPresence))
            {
                var foundMapPresenceData = mapPresence.Find(item => item.Jid == jid.ToString());
                if (foundMapPresenceData != null)
                {
                    return false;
                }

                mapPresence.Add(mapPresenceData);
            }
            else
            {
                _mapPresence[mapGuid] = new List<MapPresenceData> { mapPresenceData };
            }

            // The display name is overwritten on every successful add, so the most recent name for
            // the user wins.
            _uniqueMembers[jid.User] = displayName;
            if (!_allMembers.Contains(jid.ToString()))
            {
                _allMembers.Add(jid);
            }

            return true;
        }

        public bool RemovePresence(string mapGuid, Jid jid)
        {
            if (string.IsNullOrEmpty(mapGuid) || jid == null)
            {
                return false;
            }

            List<MapPresenceData> mapPresence;
            if (!_mapPresence.TryGetValue(mapGuid, out mapPresence))
            {
                return false;
            }

            var mapPresenceData = mapPresence.Find(item => item.Jid.ToString() == jid.ToString());
            if (mapPresenceData == null)
            {
                return false;
            }

            mapPresence.Remove(mapPresenceData);
            if (mapPresence.Count == 0)
            {
                _mapPresence.Remove(mapGuid);
            }

            // The jid leaves the member set only when no other map lists it: a jid present in maps
            // A and B keeps its entry after removal from A.
            var jidString = mapPresenceData.Jid.ToString();
            if (!_mapPresence.Any(pair => pair.Value.Any(item => item.Jid.ToString() == jidString)))
            {
                _allMembers.Remove(jidString);
                RemoveUniqueMemberIfNotReferenced(mapPresenceData.Jid.User);
            }

            return true;
        }

        /// <summary>
        /// Returns the guids of maps the jid was removed from, or an empty set when it was in none
        /// or is null.
        /// </summary>
        public HashSet<string> RemovePresence(Jid jid)
        {
            if (jid == null)
            {
                return new HashSet<string>();
            }

            var mapGuids = new HashSet<string>();
            var jidString = jid.ToString();
            foreach (var presencePair in _mapPresence)
            {
                var mapGuid = presencePair.Key;
                var mapPresence = presencePair.Value;
                var mapPresenceData = mapPresence.Find(item => item.Jid.ToString() == jidString);
                if (mapPresenceData != null)
                {
                    mapGuids.Add(mapGuid);
                    mapPresence.Remove(mapPresenceData);
                }
            }

            // Emptied lists are dropped in a second pass because removing dictionary keys while
            // enumerating the dictionary above would throw.
            if (mapGuids.Count > 0)
            {
                foreach (var mapGuid in mapGuids)
                {
                    if (_mapPresence[mapGuid].Count == 0)
                    {
                        _mapPresence.Remove(mapGuid);
                    }
                }

                _allMembers.Remove(jid);
            }

            // Runs even when nothing was removed, so an orphaned name entry for this user is
            // cleared either way.
            RemoveUniqueMemberIfNotReferenced(jid.User);

            return mapGuids;
        }

        /// <summary>
        /// Returns distinct user parts, so two resources of one user in the map yield one value.
        /// </summary>
        [CanBeNull]
        public IEnumerable<string> GetPresentMembersGuids ([CanBeNull]string mapGuid, Func<Jid, bool> includeMembersFilter = null)
        {
            if (string.IsNullOrEmpty(mapGuid))
            {
                return Enumerable.Empty<string>();
            }

            List<MapPresenceData> mapPresence;
            if (_mapPresence.TryGetValue(mapGuid, out mapPresence))
            {
                IEnumerable<MapPresenceData> data = mapPresence;
                if (includeMembersFilter != null)
                {
                    data = data.Where(item => includeMembersFilter.Invoke(item.Jid));
                }

                // The query is deferred over the live list, so presence changes made before
                // enumeration show up in the result.
                return data.Select(item => item.Jid.User).Distinct();
            }

            return Enumerable.Empty<string>();
        }

        [CanBeNull]
        public MapPresenceData GetLocalPresence(string mapGuid)
        {
            if (string.IsNullOrEmpty(mapGuid))
            {
                return null;
            }

            List<MapPresenceData> mapPresence;
            MapPresenceData mapPresenceData = null;
            if (_mapPresence.TryGetValue(mapGuid, out mapPresence))
            {
                // Returns the first entry whose jid has neither server nor resource; that form
                // marks the local user.
                mapPresenceData = mapPresence.Find(item => string.IsNullOrEmpty(item.Jid.Server) && string.IsNullOrEmpty(item.Jid.Resource));
            }

            return mapPresenceData;
        }

        public bool IsLocalUserPresent(string mapGuid)
        {
            return GetLocalPresence(mapGuid) != null;
        }

        /// <summary>
        /// Builds a new dictionary of map guid to local entry, covering only the maps where the
        /// local user is present.
        /// </summary>
        public Dictionary<string, MapPresenceData> GetLocalPresence()
        {
            var result = new Dictionary<string, MapPresenceData>();
            foreach (var pair in _mapPresence)
            {
                var mapGuid = pair.Key;
                var mapPresenceData = GetLocalPresence(mapGuid);
                if (mapPresenceData != null)
                {
                    result.Add(mapGuid, mapPresenceData);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true only when the user part had a name entry and no map still lists any jid
        /// with that user part.
        /// </summary>
        private bool RemoveUniqueMemberIfNotReferenced(string userGuid)
        {
            var anyReference = _mapPresence.Any(pair => pair.Value.Find(item => item.Jid.User == userGuid) != null);
            if (anyReference)
            {
                return false;
            }

            return _uniqueMembers.Remove(userGuid);
        }

        /// <summary>
        /// Calls are dropped from builds without DEBUG; it tests that keys and lists are non-empty,
        /// lists hold no null or repeated jid, the member set equals the jids across all maps, and
        /// the name keys equal their user parts.
        /// </summary>
        [Conditional("DEBUG")]
        private void CheckData()
        {
            var correct = true;

            var allJids = new HashSet<Jid>();
            foreach (var presencePair in _mapPresence)
            {
                var mapPresenceList = presencePair.Value;
                correct = !string.IsNullOrEmpty(presencePair.Key) && (mapPresenceList != null) && (mapPresenceList.Count > 0);
                if (!correct)
                {
                    break;
                }

                correct = !mapPresenceList.Contains(null);
                if (!correct)
                {
                    break;
                }

                var jidsArray = mapPresenceList.Select(item => item.Jid).ToArray();
                correct = jidsArray.Count() == jidsArray.Distinct().Count();
                if (!correct)
                {
                    break;
                }

                foreach (var jid in jidsArray.Where(item => !allJids.Contains(item)))
                {
                    allJids.Add(jid);
                }
            }

            if (correct)
            {
                correct = allJids.SetEquals(_allMembers);
            }

            if (correct)
            {
                var uniqueMembersGuids = allJids.Select(item => item.User).Distinct();
                var uniqueMembersGuidsSet = new HashSet<string>(_uniqueMembers.Keys);
                correct = uniqueMembersGuidsSet.SetEquals(uniqueMembersGuids);
            }
        }

        [Conditional("DEBUG")]
        private static void WrongInputParametersAssert(string methodName)
        {
        }

        /// <summary>
        /// Items are keyed by the jid's full string, so Contains and Remove with a string look a
        /// jid up by that form.
        /// </summary>
        private class XmppUsers : KeyedCollection<string, Jid>
        {
            protected override string GetKeyForItem(Jid item)
            {
                return item.ToString();
            }
        }
    }
}
