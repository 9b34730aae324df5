using System;
using System.Collections.Generic;
using System.Linq;

namespace Elnerex.Wildcat.AceClient.Transactions
{
    /// <summary>
    /// Keeps the latest change records for each document, at most MaxCount per document, for
    /// debugging.
    /// </summary>
    internal class DebugDeltaContainer
    {
        private readonly Dictionary<string, List<DebugDelta>> _deltaDictionary = new Dictionary<string, List<DebugDelta>>();

        private int _maxCount;

        public int MaxCount
        {
            get { return _maxCount; }
            set
            {
                // A zero or negative value turns recording off and drops all history. Raising the
                // value keeps the records already held; after lowering it, a longer list is trimmed
                // to the new value when its document's next record is added.
                if (value <= 0)
                {
                    _maxCount = 0;
                    _deltaDictionary.Clear();
                    return;
                }

                _maxCount = value;
            }
        }

        public void Clear()
        {
            _deltaDictionary.Clear();
        }

        public int GetDeltaCount(string documentGuid)
        {
            List<DebugDelta> queue;
            if (_deltaDictionary.TryGetValue(documentGuid, out queue))
            {
                return queue.Count;
            }
            return 0;
        }

        public IEnumerable<string> GetDeltas(string documentGuid)
        {
            List<DebugDelta> queue;
            if (!_deltaDictionary.TryGetValue(documentGuid, out queue))
            {
                return Enumerable.Empty<string>();
            }

            // Reading hands over the history and removes it, so a second call for the same
            // document returns nothing until new records arrive.
            _deltaDictionary.Remove(documentGuid);

            return queue.Select(item => item.ToString());
        }

        public void AddDelta(string documentGuid, string xml, string text)
        {
            if (_maxCount > 0)
            {
                List<DebugDelta> queue;
                if (_deltaDictionary.TryGetValue(documentGuid, out queue))
                {
                    // Drops the oldest records when the list is full: with MaxCount 3 and three
                    // records held, a fourth removes the first. A list that grew longer under a
                    // higher cap loses as many as it takes to make room.
                    while (queue.Count >= _maxCount)
                    {
                        queue.RemoveAt(0);
                    }
                }
                else
                {
                    queue = new List<DebugDelta>();
                    _deltaDictionary.Add(documentGuid, queue);
                }

                queue.Add(new DebugDelta(xml, text));
            }
        }

        private class DebugDelta
        {
            private readonly string OriginalData;
            private readonly string TransformedData;
            /// <summary>
            /// Set when the record is created, in local time.
            /// </summary>
            private readonly DateTime TimeStamp = DateTime.Now;

            public DebugDelta(string original, string transformed)
            {
                OriginalData = original;
                TransformedData = transformed;
            }

            public override string ToString()
            {
                return "ORIGINAL: " + TimeStamp +
                       "\r\n" + OriginalData +
                       "\r\nTRANSFORMED:\r\n" + TransformedData;
            }
        }
    }
}
