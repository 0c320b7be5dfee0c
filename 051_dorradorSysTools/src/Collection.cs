using System;
using System.Collections;
using System.Collections.Generic;

namespace dorrador.Sys.Tools
{
    /// <summary>VB-like collection with optional keys (case-insensitive); positions are 0-based as the callers use them.</summary>
    public class Collection : IEnumerable<object>
    {
        private readonly List<object> moItems = new List<object>();
        private readonly List<string> masKeys = new List<string>();

        /// <summary>Adds an item, with a key if sKey is not empty, before or after a position if that is not -1.
        /// A key that exists already is an error unless bNoKeyCheck (bulk adding, e.g. exports); lookups then find the first.</summary>
        public void Add(object oItem, string sKey = "", int lBefore = -1, int lAfter = -1, bool bNoKeyCheck = false)
        {
            if (!bNoKeyCheck && !string.IsNullOrEmpty(sKey) && get_bItemExists(sKey)) throw new ArgumentException("Key exists: " + sKey);
            int l = lBefore >= 0 ? lBefore : lAfter >= 0 ? lAfter + 1 : moItems.Count;
            moItems.Insert(l, oItem);
            masKeys.Insert(l, string.IsNullOrEmpty(sKey) ? null : sKey);
        }

        public int Count() => moItems.Count;

        private int mlIndex(string sKey)
        {
            int l = masKeys.FindIndex(s => string.Equals(s, sKey, StringComparison.OrdinalIgnoreCase));
            if (l < 0) throw new KeyNotFoundException(sKey);
            return l;
        }

        public bool get_bItemExists(string sKey) => masKeys.Exists(s => string.Equals(s, sKey, StringComparison.OrdinalIgnoreCase));

        public object get_Item(int lIndex) => moItems[lIndex];
        public object get_Item(string sKey) => moItems[mlIndex(sKey)];
        [System.Runtime.CompilerServices.IndexerName("Items")]
        public object this[int lIndex] => moItems[lIndex];
        [System.Runtime.CompilerServices.IndexerName("Items")]
        public object this[string sKey] => moItems[mlIndex(sKey)];

        public void Remove(int lIndex)
        {
            moItems.RemoveAt(lIndex);
            masKeys.RemoveAt(lIndex);
        }

        public void Remove(string sKey) => Remove(mlIndex(sKey));

        public IEnumerator<object> GetEnumerator() => moItems.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => moItems.GetEnumerator();
    }
}
