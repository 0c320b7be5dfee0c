/*
 * Holds purchase order taxes in a keyed collection that is created lazily on the first add or
 * enumeration. Taxes can be looked up by position or by a string key built from the tax key.
 * Lookups return null instead of throwing when they fail. Clearing discards the whole collection,
 * so the count reads zero until the next add.
 */
using System;

using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Purchase.Orders
{
    public class PurchaseOrderTaxes : System.Collections.IEnumerable
    {
        private dorrador.Sys.Tools.Collection mcolTaxes;

        [System.Runtime.CompilerServices.IndexerName("oItem")]
        public PurchaseOrderTax this[int lIndex]
        {
            get
            {
                // Any exception from the lookup or the cast is swallowed here, so callers must
                // check for null.
                try { return (PurchaseOrderTax)mcolTaxes[lIndex]; }
                catch { return null; }
            }
        }

        [System.Runtime.CompilerServices.IndexerName("oItem")]
        public PurchaseOrderTax this[string sIndex]
        {
            get
            {
                try { return (PurchaseOrderTax)mcolTaxes[sIndex]; }
                catch { return null; }
            }
        }

        public int lCount()
        {
            if (this.mcolTaxes == null) { return 0; }
            else { return this.mcolTaxes.Count(); }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            if (this.mcolTaxes == null) { this.mcolTaxes = new dorrador.Sys.Tools.Collection(); }
            return mcolTaxes.GetEnumerator();
        }

        public bool bAdd(PurchaseOrderTax oTax, int lPos = 0)
        {
            if (this.mcolTaxes == null) { this.mcolTaxes = new dorrador.Sys.Tools.Collection(); }
            // Positions outside 1 to Count, including the default 0, pass -1 instead of lPos; with
            // three items, an lPos of 5 takes this branch.
            if (lPos < 1 || lPos > this.mcolTaxes.Count())
            {
                // The string indexer finds a tax by this key, so a tax with lTaxKey 7 is found
                // with "KEY_7".
                this.mcolTaxes.Add(oTax, "KEY_" + oTax.lTaxKey.ToString(), -1, -1);
            }
            else
            {
                this.mcolTaxes.Add(oTax, "KEY_" + oTax.lTaxKey.ToString(), lPos, -1);
            }
            return true;
        }

        public bool bClear(ClientInfo oClientInfo)
        {
            // After this, lCount returns 0, and GetEnumerator or bAdd creates a new empty
            // collection.
            this.mcolTaxes = null;
            return true;
        }
    }
}
