using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// Keyed collection of PPSOrderPos objects (key "ID" + PPSOrderPosID), created lazily on first use.
    /// </summary>
    public class PPSOrderPositions : System.Collections.IEnumerable
    {
        private Collection mcolPositions;

        public int lCount() => mcolPositions == null ? 0 : mcolPositions.Count();

        /// <summary>add a position; lPos is the insert position, appended when out of range; a known key is ignored</summary>
        public bool bAdd(PPSOrderPos oPos, int lPos = -1)
        {
            if (mcolPositions == null) mcolPositions = new Collection();
            string sKey = "ID" + oPos.oMember.get_sProp("PPSOrderPosID", "");
            if (this[sKey] == null)
            {
                if (lPos < 0 || lPos > mcolPositions.Count()) mcolPositions.Add(oPos, sKey);
                else mcolPositions.Add(oPos, sKey, lPos);
            }
            return true;
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            if (mcolPositions == null) mcolPositions = new Collection();
            return mcolPositions.GetEnumerator();
        }

        [System.Runtime.CompilerServices.IndexerName("oItem")]
        public PPSOrderPos this[int lIndex] => (PPSOrderPos)mcolPositions[lIndex];

        [System.Runtime.CompilerServices.IndexerName("oItem")]
        public PPSOrderPos this[string sKey] => mcolPositions != null && mcolPositions.get_bItemExists(sKey) ? (PPSOrderPos)mcolPositions[sKey] : null;

        public bool bClear()
        {
            mcolPositions = null;
            return true;
        }
    }
}
