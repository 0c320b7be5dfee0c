using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;


namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// A keyed, enumerable list of PPSOrderPosCost items built on a lazily created Collection. Each
    /// item is stored under the key "ID" followed by its PPSOrderPosCostID, and the key is used to
    /// reject a second item with the same ID. A null inner collection stands for the empty state:
    /// bClear sets it back to null, lCount reports 0 for it, and the indexers and enumerator create
    /// it on first use.
    /// </summary>
    public class PPSOrderPosCosts : System.Collections.IEnumerable
    {
        private Collection mcolCosts;

        /// <summary>
        /// Returns 0 without creating the collection while it is still null.
        /// </summary>
        public int lCount()
        {
            if (mcolCosts==null)
                return 0;
            else
                return mcolCosts.Count();
        }


        /// <summary>
        /// add a PPSOrderPosCost to the collection
        /// </summary>
        /// <param name="oCost">the new PPSOrderPosCost</param>
        /// <param name="lPos">the insert position, appended when out of range</param>
        public bool bAdd(PPSOrderPosCost oCost, int lPos=-1)
        {
            // Adding is what first creates the collection.
            if (mcolCosts == null)
                mcolCosts = new Collection();

            // Example: a cost with PPSOrderPosCostID 42 is stored under "ID42".
            string sKey = "ID"+ oCost.oMember.get_sProp("PPSOrderPosCostID", "");

            // An item whose key is already present is silently skipped, and the method still
            // returns true.
            if (this[sKey] == null)
            {
                // Example: with 3 items, lPos -1 or 4 appends at the end, while lPos 0 to 3 is
                // passed to Collection.Add as the position.
                if(lPos<0 || lPos>mcolCosts.Count())
                    mcolCosts.Add(oCost, sKey);
                else
                    mcolCosts.Add(oCost, sKey, lPos);
            }

            return true;
        }


        /// <summary>
        /// removes a PPSOrderPosCost by index from the collection
        /// </summary>
        /// <param name="lIndex">the index</param>
        public bool bRemove(int lIndex)
        {
            if (mcolCosts == null)
                return false;

            // Only indexes greater than Count are rejected. Other values are passed straight to
            // Collection.Remove.
            if (lIndex > mcolCosts.Count())
                return false;

            mcolCosts.Remove(lIndex);

            return true;
        }

        /// <summary>
        /// Iterator function
        /// </summary>
        /// <returns>Iterator object</returns>
        public System.Collections.IEnumerator GetEnumerator()
        {
            // Enumerating an empty list creates an empty collection, so foreach works before any
            // add.
            if (mcolCosts == null)
                mcolCosts = new Collection();

            return mcolCosts.GetEnumerator();
        }


        /// <summary>
        /// get a PPSOrderPosCost by index
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("oItem")]
        public PPSOrderPosCost this[int lIndex]
        {
            get
            {
                if (mcolCosts == null)
                    mcolCosts = new Collection();

                // The stored object is cast back to PPSOrderPosCost.
                return (PPSOrderPosCost)mcolCosts[lIndex];

            }
        }

        /// <summary>
        /// get a PPSOrderPosCost by key
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("oItem")]
        public PPSOrderPosCost this[string sKey]
        {
            get
            {
                if (mcolCosts == null)
                    mcolCosts = new Collection();

                // Unlike the int indexer, an unknown key gives null rather than being passed on to
                // the collection. bAdd relies on this to detect duplicates.
                if (mcolCosts.get_bItemExists(sKey))
                    return (PPSOrderPosCost)mcolCosts[sKey];
                else
                    return null;
            }
        }


        public bool bClear()
        {
            // Drops the collection instead of emptying it. The next add or index access creates a
            // new one.
            mcolCosts = null;
            return true;
        }
    }
}
