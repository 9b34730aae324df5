/*
 * Holds the caller's own list of ids and shrinks it in place as loaded ids are reported, in list
 * order.
 */
namespace Elnerex.Wildcat.AceClient.Xmpp.Core
{
    using System.Collections.Generic;

    internal class LoadMapHelper
    {
        private readonly List<string> _idsToLoad;

        public LoadMapHelper(List<string> ids)
        {
            _idsToLoad = ids;
        }

        public int RemoveId(string id)
        {
            // Ids that are not at the head of the list are ignored, so the count stays unchanged.
            if (_idsToLoad.Count > 0 && id == _idsToLoad[0]) 
            {
                _idsToLoad.RemoveAt(0);
            }

            return _idsToLoad.Count;
        }

        public bool IsLoading
        {
            get
            {
                return (_idsToLoad.Count > 0);
            }
        }
    }
}
