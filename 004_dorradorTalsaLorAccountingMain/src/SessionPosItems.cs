using System.Collections;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>Ordered list of the sub records of a session position (splits, open items); 0-based.</summary>
    public class SessionPosItems<T> : IEnumerable<T>
    {
        internal readonly List<T> mcol = new List<T>();

        /// <summary>Adds oItem at lIndex, or at the end for -1.</summary>
        public bool bAdd(T oItem, int lIndex = -1)
        {
            if (lIndex < 0 || lIndex >= mcol.Count) mcol.Add(oItem); else mcol.Insert(lIndex, oItem);
            return true;
        }

        public int lCount() => mcol.Count;

        public T get_oItem(int lIndex) => mcol[lIndex];

        public IEnumerator<T> GetEnumerator() => mcol.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => mcol.GetEnumerator();
    }
}
