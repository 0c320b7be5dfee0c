using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// Keyed collection of PPSOrderPosTime objects (key "ID" + PPSOrderPosTimeID), created lazily on first use.
    /// </summary>
    public class PPSOrderPosTimes : System.Collections.IEnumerable
    {
        private Collection mcolTimes;

        public int lCount() => mcolTimes == null ? 0 : mcolTimes.Count();

        /// <summary>add a time; lPos is the insert position, appended when out of range; a known key is ignored</summary>
        public bool bAdd(PPSOrderPosTime oTime, int lPos = -1)
        {
            if (mcolTimes == null) mcolTimes = new Collection();
            string sKey = "ID" + oTime.oMember.get_sProp("PPSOrderPosTimeID", "");
            if (!mcolTimes.get_bItemExists(sKey))
            {
                if (lPos < 0 || lPos > mcolTimes.Count()) mcolTimes.Add(oTime, sKey);
                else mcolTimes.Add(oTime, sKey, lPos);
            }
            return true;
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            if (mcolTimes == null) mcolTimes = new Collection();
            return mcolTimes.GetEnumerator();
        }

        public bool bClear()
        {
            mcolTimes = null;
            return true;
        }
    }
}
