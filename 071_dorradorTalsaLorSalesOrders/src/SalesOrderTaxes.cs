/*
 * Holds a sales order's tax lines, each stored under "KEY_" plus its tax key. goGetTax finds a
 * line directly and returns null for a key that is not present.
 */
using System.Collections;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Steuerzeilen des Belegs, Schlüssel "KEY_" + Steuerschlüssel.</summary>
    public class SalesOrderTaxes : IEnumerable
    {
        private Collection mcolTaxes = new Collection();

        public int lCount() => mcolTaxes.Count();

        /// <summary>
        /// An out-of-range index returns null instead of throwing.
        /// </summary>
        public SalesOrderTax get_oItem(int lIndex) => lIndex >= 0 && lIndex < mcolTaxes.Count() ? (SalesOrderTax)mcolTaxes[lIndex] : null;

        internal SalesOrderTax goGetTax(int lTaxKey) => mcolTaxes.get_bItemExists("KEY_" + lTaxKey) ? (SalesOrderTax)mcolTaxes["KEY_" + lTaxKey] : null;

        internal bool bAdd(SalesOrderTax oTax)
        {
            // The same key string is used here and by goGetTax, for example "KEY_19" for tax key
            // 19.
            mcolTaxes.Add(oTax, "KEY_" + oTax.lTaxKey);
            return true;
        }

        internal void bClear() => mcolTaxes = new Collection();

        public IEnumerator GetEnumerator() => mcolTaxes.GetEnumerator();
    }
}
