/*
 * Keeps an order's positions as a zero-based list that foreach walks in document order. An
 * out-of-range index returns null instead of throwing. An insert position below 0 or beyond Count
 * appends. Lookup by OrderPosID scans in order.
 */
using System.Collections;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Die Positionen eines Verkaufsbelegs, 0-basiert in Belegreihenfolge.</summary>
    public class SalesOrderPositions : IEnumerable
    {
        private Collection mcolPositions = new Collection();

        public SalesOrderPos this[int lIndex] => lIndex >= 0 && lIndex < mcolPositions.Count() ? (SalesOrderPos)mcolPositions[lIndex] : null;

        public SalesOrderPos get_oItem(int lIndex) => this[lIndex];

        public int lCount() => mcolPositions.Count();

        /// <summary>Fügt an lPos ein; außerhalb des Bereichs (auch -1) wird angehängt.</summary>
        public bool bAdd(SalesOrderPos oPos, int lPos = -1)
        {
            // For example, with 3 positions both -1 and 7 append. Positions 0 to 3 go to the
            // Collection's positional insert.
            if (lPos < 0 || lPos > mcolPositions.Count()) mcolPositions.Add(oPos);
            else mcolPositions.Add(oPos, "", lPos);
            return true;
        }

        public bool bClear()
        {
            // A new empty list replaces the old one instead of removing items.
            mcolPositions = new Collection();
            return true;
        }

        public IEnumerator GetEnumerator() => mcolPositions.GetEnumerator();

        internal SalesOrderPos goGetPosition(int lOrderPosID)
        {
            foreach (SalesOrderPos oPos in this)
                if (oPos.oMember.get_lProp("OrderPosID", 0) == lOrderPosID) return oPos;
            return null;
        }
    }
}
