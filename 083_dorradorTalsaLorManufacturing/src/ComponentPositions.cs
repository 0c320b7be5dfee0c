/*
 * Keeps bill-of-materials positions in insertion order in a private list; bAdd appends without
 * checks and always reports true, lCount gives the size, and enumeration yields the positions
 * untyped.
 */
using System.Collections;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Manufacturing.Components
{
    /// <summary>The positions of a bill of materials, in order.</summary>
    public class ComponentPositions : IEnumerable
    {
        private readonly List<ComponentPos> mcolItems = new List<ComponentPos>();

        public bool bAdd(ComponentPos oPos)
        {
            mcolItems.Add(oPos);
            return true;
        }

        public int lCount() => mcolItems.Count;

        public IEnumerator GetEnumerator() => mcolItems.GetEnumerator();
    }
}
