/*
 * Keeps an ordered list of SupportCasePos objects in a Collection that is created on first use. It
 * offers an indexer named oItem, a count, add, remove and enumeration. A null collection counts as
 * empty, and bClear just drops the collection, so the next add or enumeration creates a new one.
 */
namespace dorrador.TalsaLor.CRM.Main
{
    // Class Imports / Class Aliases
    using System.Collections;
    using System.Runtime.CompilerServices;
    using Collection = dorrador.Sys.Tools.Collection;

    public class SupportCasePositions : IEnumerable
    {
        [IndexerName("oItem")]
        public SupportCasePos this[int lIndex] => (SupportCasePos)(object)mcolPositions[lIndex];

        private Collection mcolPositions;

        public int lCount()
        {
            if ((object)mcolPositions == null)
                return 0;
            else
                return mcolPositions.Count();
        }

        public bool bAdd(SupportCasePos oPos)
        {
            return bAdd(oPos, -1);
        }

        /// <summary>
        /// An lPos below 0 or above Count appends to the end, and any other value is passed as the
        /// position. For example, with 3 items, lPos 5 appends and lPos 2 passes 2.
        /// </summary>
        public bool bAdd(SupportCasePos oPos, int lPos)
        {
            if ((object)mcolPositions == null)
                mcolPositions = new Collection();
            if (lPos < 0 || lPos > mcolPositions.Count())
                mcolPositions.Add(oPos, "", -1, -1);
            else
                mcolPositions.Add(oPos, "", lPos, -1);
            return true;
        }

        /// <summary>
        /// Only indexes above Count are rejected. Every other value goes straight to
        /// Collection.Remove.
        /// </summary>
        public bool bRemove(int lIndex)
        {
            if ((object)mcolPositions == null)
                return false;
            else if (lIndex > mcolPositions.Count())
                return false;
            else
            {
                mcolPositions.Remove(lIndex);
                return true;
            }
        }

        /// <summary>
        /// Enumerating an empty list creates the collection, so an enumerator is always returned.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            if ((object)mcolPositions == null)
                mcolPositions = new Collection();
            return mcolPositions.GetEnumerator();
        }

        public bool bClear()
        {
            mcolPositions = null;
            return true;
        }
    }
}
