/*
 * Maps each asynchronous command id to a map id. Setting an id again overwrites its map, looking
 * up an unknown id returns an empty string, and an entry stays until RemoveCommandId.
 */
using System.Collections.Generic;

namespace Elnerex.Wildcat.AceClient.Xmpp
{
    internal class XMPPAsynchronousCommandsManager
    {
        private Dictionary<string, string> _commandsMap;

        internal XMPPAsynchronousCommandsManager()
        {
            _commandsMap = new Dictionary<string, string>();
            _commandsMap.Clear();
        }

        internal void SetCommandForMap(string commandId, string mapGuid)
        {
            if (_commandsMap.ContainsKey(commandId))
            {
                _commandsMap[commandId] = mapGuid;
            }
            else
            {
                _commandsMap.Add(commandId, mapGuid);
            }
        }

        internal string GetMapGuidForCommand(string commandId)
        {
            string mapGuid = string.Empty ;
            if (_commandsMap.ContainsKey(commandId))
            {
                mapGuid = _commandsMap[commandId];
            }
            return mapGuid;
        }

        internal void RemoveCommandId(string commandId)
        {
            if (_commandsMap.ContainsKey(commandId))
            {
                _commandsMap.Remove(commandId);
            }
        }
    }
}
