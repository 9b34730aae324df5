/*
 * Keeps two separate lookups keyed by map id: the subscription id of the map's active session and
 * the map's account reference id. Setters insert or overwrite, and removals ignore unknown ids.
 * Removing a session leaves the map's account reference in place, and the reverse also holds.
 */
using System.Collections.Generic;

namespace Elnerex.Wildcat.AceClient.Xmpp
{
    internal class SessionsManager
    {
        private Dictionary<string, string> _activeSessions;
        private Dictionary<string, string> _accounts;

        internal SessionsManager()
        {
            _activeSessions = new Dictionary<string, string>();
            _activeSessions.Clear();
            _accounts = new Dictionary<string, string>();
            _accounts.Clear();
        }       

        internal void AddSessions(string mapGuid, string subId)
        {
            if (_activeSessions.ContainsKey(mapGuid))
            {
                _activeSessions[mapGuid] = subId;
            }
            else
            {
                _activeSessions.Add(mapGuid, subId);
            }
        }

        internal void RemoveSession(string mapGuid)
        {
            if (_activeSessions.ContainsKey(mapGuid))
            {
                _activeSessions.Remove(mapGuid);
            }
        }

        /// <summary>
        /// Returns null for an unknown map, while GetAccountRefIdForMap returns an empty string in
        /// that case.
        /// </summary>
        internal string FindSubId(string mapGuid)
        {
            string subId = null;
            if ( _activeSessions.ContainsKey(mapGuid) )
            {
                subId = _activeSessions[mapGuid];
            }
            return subId;
        }

        internal void SetAccountRefId(string mapGuid, string accountRefId)
        {
            if (_accounts.ContainsKey(mapGuid))
            {
                _accounts[mapGuid] = accountRefId;
            }
            else
            {
                _accounts.Add(mapGuid, accountRefId);
            }
        }

        internal string GetAccountRefIdForMap(string mapGuid)
        {
            string accountRefId = string.Empty;

            if (_accounts.ContainsKey(mapGuid))
            {
                accountRefId = _accounts[mapGuid];
            }
            return accountRefId;
        }

        internal void RemoveSessionAccountRefid(string mapGuid)
        {
            if (_accounts.ContainsKey(mapGuid))
            {
                _accounts.Remove(mapGuid);
            }
        }
    }
}
