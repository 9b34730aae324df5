/*
 * Carries the map and account identifiers plus a read-only flag for one map node query, and fixes
 * them at construction.
 */
namespace Elnerex.Wildcat.AceClient.Xmpp.Core
{
    internal class MapNodeQueryData
    {
        public MapNodeQueryData(string mapGuid, string accountGuid, bool readOnly)
        {
            // Null and empty identifiers are both rejected with ArgumentNullException, so both
            // GUID properties are always non-empty.
            if (string.IsNullOrEmpty(mapGuid) || string.IsNullOrEmpty(accountGuid))
            {
                throw new System.ArgumentNullException("MapNodeSubscripionHelper constructor arguments");
            }

            MapGuid = mapGuid;
            AccountGuid = accountGuid;
            ReadOnly = readOnly;
        }

        public string MapGuid { get; private set; }

        public string AccountGuid { get; private set; }

        public bool ReadOnly { get; private set; }
    }
}
