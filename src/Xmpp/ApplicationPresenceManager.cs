/*
 * Tracks, for each map id, which users are present and with what display name and read-only flag,
 * plus the maps opened locally with their own read-only flag. Presence handling calls
 * ClearOldPresence for a user, then AddPresence for each map that user reports, then reads
 * GetChangedPresenceMaps to find the maps to refresh. That changed-map list is shared state:
 * ClearOldPresence resets it, and both ClearOldPresence and AddPresence toggle map ids in it. So a
 * user removed from a map and re-added to it in one update leaves that map unmarked. The string
 * builders turn a map's members into '#'-terminated lists.
 */
using System.Collections.Generic;
using System.Linq;
using Matrix;
using Matrix.Xmpp.Client;
using Matrix.Xml;
using Matrix.Xmpp;

namespace Elnerex.Wildcat.AceClient.Xmpp
{
    /// <summary>
    /// Holds one user's presence in one map: the raw user name, which this file parses as a Jid,
    /// the display name, and whether the user has the map open read-only.
    /// </summary>
    internal class mapMemberInformation
    {
        private string _userName;
        private string _displayName;
        private bool _isReadOnly;

        internal string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        internal string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }

        internal bool ReadOnly
        {
            get { return _isReadOnly; }
            set { _isReadOnly = value; }
        }

        internal mapMemberInformation(string userName, 
                                      string displayName, 
                                      bool isReadOnly)
        {
            this._userName = userName;
            this._displayName = displayName;
            this._isReadOnly = isReadOnly;
        }
    }

    internal class ApplicationPresenceManager
    {
        /// <summary>
        /// Map id to its present members. A list can hold several entries that share a Jid user
        /// part but differ in resource, because AddPresence compares whole user names; the list
        /// builders collapse those entries.
        /// </summary>
        private Dictionary<string, List<mapMemberInformation>> _activeUsersDictionary = null;
        /// <summary>
        /// Map id to read-only flag for maps opened locally; presence updates never touch it.
        /// </summary>
        private Dictionary<string, bool> _openedMapsDictionary = null;
        /// <summary>
        /// Map ids whose membership changed since the last ClearOldPresence; AddOrRemoveChangedMap
        /// toggles entries rather than only adding them.
        /// </summary>
        private List<string> _presenceChangedInMaps;

        internal ApplicationPresenceManager()
        {
            _activeUsersDictionary = new Dictionary<string, List<mapMemberInformation>>();
            _activeUsersDictionary.Clear();
            _openedMapsDictionary = new Dictionary<string, bool>();
            _openedMapsDictionary.Clear();
            _presenceChangedInMaps = new List<string>();
            _presenceChangedInMaps.Clear();
        }

        /// <summary>
        /// Empties members and opened maps but leaves the changed-map list, so
        /// GetChangedPresenceMaps can still return ids of maps no longer tracked.
        /// </summary>
        internal void ClearAllPresence()
        {
            _activeUsersDictionary.Clear();
            _openedMapsDictionary.Clear();
        }

        /// <summary>
        /// Adds the user to the map unless an entry with exactly the same UserName string already
        /// exists, so the same account with another resource gets its own entry. A null argument
        /// makes the call do nothing.
        /// </summary>
        internal void AddPresence(string mapGuid, string userName, string displayName, bool isReadOnly)
        {
           bool found = false;
            
            if ((mapGuid != null) && (userName != null) && (displayName != null))
            {
                List<mapMemberInformation> members = new List<mapMemberInformation>();
                
                // Fetch user information from the active users dictionary
                if (_activeUsersDictionary.ContainsKey(mapGuid))
                {
                    members = _activeUsersDictionary[mapGuid];

                    foreach (mapMemberInformation userInformation in members)
                    {
                        if (userInformation.UserName == userName)
                        {
                            found = true;
                            break;
                        }
                    }

                    // Only a new member toggles the map. Example: user U was in map M and sends a
                    // new presence still listing M; ClearOldPresence removed U and marked M, and
                    // re-adding here unmarks M, so no update fires for M.
                    if (!found)
                    {
                        AddOrRemoveChangedMap( mapGuid );
                        members.Add(new mapMemberInformation(userName, displayName, isReadOnly));
                        _activeUsersDictionary[mapGuid] = members;
                    }
                }
                else
                {
                    // The first member of an unseen map also toggles the map, and the new list
                    // becomes that map's entry.
                    AddOrRemoveChangedMap( mapGuid );
                    members.Add(new mapMemberInformation(userName, displayName, isReadOnly));
                    _activeUsersDictionary.Add(mapGuid, members);
                }
            }
        }

        /// <summary>
        /// Removes the first entry whose UserName matches exactly, without marking the map as
        /// changed. The break right after Remove is needed because continuing a foreach over a list
        /// just changed would throw.
        /// </summary>
        internal void RemovePresence(string mapGuid, string userName)
        {
            if ((mapGuid != null) && (userName != null))
            {
                // Try to fetch map information from the active users dictionary
                if (_activeUsersDictionary.ContainsKey(mapGuid))
                {
                    List<mapMemberInformation> members = _activeUsersDictionary[mapGuid];

                    foreach (mapMemberInformation userInformation in members)
                    {
                        if (userInformation.UserName == userName)
                        {
                            members.Remove(userInformation);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An id already in the list is removed and an absent one is added. Together with
        /// ClearOldPresence, this cancels out for a map the user left and rejoined in one update.
        /// </summary>
        private void AddOrRemoveChangedMap( string mapGuid )
        {
            if (_presenceChangedInMaps.Contains(mapGuid))
            {
                _presenceChangedInMaps.Remove(mapGuid);
            }
            else
            {
                _presenceChangedInMaps.Add(mapGuid);    
            }
            
        }

        /// <summary>
        /// Returns the live list, not a copy, so its contents change on the next ClearOldPresence
        /// or AddPresence.
        /// </summary>
        internal List<string> GetChangedPresenceMaps()
        {
            return _presenceChangedInMaps;
        }

        /// <summary>
        /// Inserts or overwrites, so reopening a map in another mode replaces its read-only flag.
        /// </summary>
        internal void AddOpenedMap(string mapGuid, bool isReadOnly)
        {
            if (_openedMapsDictionary.ContainsKey(mapGuid))
            {
                _openedMapsDictionary[mapGuid] = isReadOnly;
            }
            else
            {
                _openedMapsDictionary.Add(mapGuid, isReadOnly);
            }
        }

        internal void RemoveOpenedMap(string mapGuid)
        {
            if (_openedMapsDictionary.ContainsKey(mapGuid))
            {
                _openedMapsDictionary.Remove(mapGuid);
            }
        }

        internal bool IsMapOpened(string mapGuid)
        {
            return _openedMapsDictionary.ContainsKey(mapGuid);
        }

        internal int GetOpenedMapsCount()
        {
            return _openedMapsDictionary.Count;
        }

        /// <summary>
        /// Lets callers walk opened maps by index from 0 to GetOpenedMapsCount() - 1. Outside that
        /// range it returns false and leaves mapGuid and isReadOnly unchanged. Each ElementAt call
        /// walks the dictionary from the start.
        /// </summary>
        internal bool GetOpenMapInfoAtIndex(int index, ref string mapGuid, ref bool isReadOnly)
        {
            bool found = false;

            if (_openedMapsDictionary != null)
            {
                if ((index >= 0) && (_openedMapsDictionary.Count > index))
                {
                    mapGuid = _openedMapsDictionary.ElementAt(index).Key;
                    isReadOnly = _openedMapsDictionary.ElementAt(index).Value;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Drops only the map's member list; the opened-map entry and any changed-map mark stay.
        /// </summary>
        internal void RemoveMap(string mapGuid)
        {
            // Try to remove map information from the active users dictionary
            if ((mapGuid != null) && (_activeUsersDictionary.ContainsKey(mapGuid)))
            {
                _activeUsersDictionary.Remove(mapGuid);
            }
        }

        /// <summary>
        /// Builds a '#'-terminated list of the members' Jid user parts after collapsing duplicates.
        /// With includeOwnPresence true, a member whose Jid has no user part is written as its full
        /// Jid; with false, such members are skipped. Example: "ann@srv/a", "ann@srv/b" and "srv"
        /// give "ann#srv#" or "ann#". A null or unknown map gives "".
        /// </summary>
        internal string GetPresenceListGuid(string mapGuid, bool includeOwnPresence)
        {
            string presenceList = "";
            if ((mapGuid != null) && (_activeUsersDictionary != null) && (_activeUsersDictionary.ContainsKey(mapGuid)))
            {
                List<mapMemberInformation> members = new List<mapMemberInformation>();
                
                members = _activeUsersDictionary[mapGuid];
                members = RemoveDuplicateUsers(members);

                foreach (mapMemberInformation memInformation in members)
                {
                    Jid memberJid = new Jid(memInformation.UserName);
                    if (includeOwnPresence)
                    {
                        if (memberJid.User == null)
                        {
                            presenceList += memberJid.ToString();
                            presenceList += "#";
                        }
                        else
                        {
                            presenceList += memberJid.User;
                            presenceList += "#";
                        }
                    }
                    else
                    {
                        if (memberJid.User != null)
                        {
                            presenceList += memberJid.User;
                            presenceList += "#";
                        }
                    }
                }
            }
            return presenceList;
        }
        /// <summary>
        /// Builds "DisplayName|flag#" for each unique member, with flag 1 for read-only and 0
        /// otherwise. Example: Ann editing and Bob read-only give "Ann|0#Bob|1#". Display names go
        /// in unchanged, including any '|' or '#'.
        /// </summary>
        internal string GetPresenceList(string mapGuid)
        {
            string presenceList = "";
            if ((mapGuid != null) && (_activeUsersDictionary != null) && (_activeUsersDictionary.ContainsKey(mapGuid)))
            {
                List<mapMemberInformation> members = new List<mapMemberInformation>();

                members = _activeUsersDictionary[mapGuid];
                members = RemoveDuplicateUsers(members);

                foreach (mapMemberInformation memInformation in members)
                {
                    presenceList += memInformation.DisplayName;
                    presenceList += "|";
                    presenceList += (memInformation.ReadOnly ? "1" : "0");
                    presenceList += "#";
                }
            }
            return presenceList;
        }

        /// <summary>
        /// Counts raw entries without RemoveDuplicateUsers, so two resources of one user count as 2
        /// here while the lists show one.
        /// </summary>
        internal int GetPresentUsersCount(string mapGuid)
        {
            int usersCount = 0;
            
            if ((mapGuid != null) && (_activeUsersDictionary != null) && (_activeUsersDictionary.ContainsKey(mapGuid)))
            {
                List<mapMemberInformation> members = new List<mapMemberInformation>(); 
             
                members = _activeUsersDictionary[mapGuid];                
                usersCount = members.Count;
            }
            return usersCount;
        }

        /// <summary>
        /// Keeps the first entry for each key, which is the Jid user part or, when there is none,
        /// the whole Jid string. Later entries with the same key are dropped, so the first entry's
        /// display name and flag win. The stored list is left as it is.
        /// </summary>
        private List<mapMemberInformation> RemoveDuplicateUsers(List<mapMemberInformation> members)
        {
            Dictionary<string, bool> memberCache = new Dictionary<string, bool>();
            List<mapMemberInformation> uniqueMembers = new List<mapMemberInformation>();

            foreach (mapMemberInformation memInformation in members)
            {
                Jid memberJid = new Jid(memInformation.UserName);
                string userKey = string.Empty;
                if (memberJid.User != null)
                {
                    userKey = memberJid.User;
                }
                else
                {
                    userKey = memberJid.ToString();
                }
                if (!memberCache.ContainsKey(userKey))
                {
                    uniqueMembers.Add(memInformation);
                    memberCache.Add(userKey, true);
                }
            }
            return uniqueMembers;
        }

        /// <summary>
        /// Resets the changed-map list, then removes the user from every map and marks each map
        /// where an entry matched. Only the first exact match per map is removed, and the break
        /// avoids continuing a foreach over the changed list. Fetching keys by position works here
        /// because only member lists change, not the keys.
        /// </summary>
        internal void ClearOldPresence(string userName)
        {
            _presenceChangedInMaps.Clear();
            if (_activeUsersDictionary != null)
            {
                for (int x = 0; x < _activeUsersDictionary.Count; x++)
                {
                    List<mapMemberInformation> members = new List<mapMemberInformation>();
                    string mapGuid = _activeUsersDictionary.Keys.ElementAt(x);
                    members = _activeUsersDictionary[mapGuid];
                    if (members != null)
                    {
                        foreach (mapMemberInformation memInformation in members)
                        {
                            if (memInformation.UserName == userName)
                            {
                                _presenceChangedInMaps.Add(mapGuid);
                                members.Remove(memInformation);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares userId with each member's Jid user part, not the full UserName, and returns the
        /// first matching display name, or "" when there is none. mapGuid must not be null, because
        /// Dictionary.ContainsKey throws on a null key.
        /// </summary>
        internal string GetDisplayName(string mapGuid, string userId)
        {
            string displayName = "";
            if (_activeUsersDictionary.ContainsKey(mapGuid))
            {
                List<mapMemberInformation> members = _activeUsersDictionary[mapGuid];

                foreach (mapMemberInformation memInformation in members)
                {
                    Jid memberJid = new Jid(memInformation.UserName);
                    if (memberJid.User == userId)
                    {
                        displayName = memInformation.DisplayName;
                        break;
                    }
                }
            }
            return displayName;
        }
    }
}
