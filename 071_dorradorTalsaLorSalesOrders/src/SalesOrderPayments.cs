/*
 * Wraps a Collection of SalesOrderPayment items, indexed from 0, and treats the first item as the
 * default payment. The credit card and bank checks and the credit card setter all act on that
 * default payment and return false when the collection is empty.
 */
using System.Collections;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Zahlungen des Belegs; die erste ist die Vorgabezahlung.</summary>
    public class SalesOrderPayments : IEnumerable
    {
        private Collection mcolPayments = new Collection();

        /// <summary>
        /// An out-of-range index gives null instead of throwing, so on an empty list
        /// oDefaultPayment is null.
        /// </summary>
        public SalesOrderPayment this[int lIndex] => lIndex >= 0 && lIndex < mcolPayments.Count() ? (SalesOrderPayment)mcolPayments[lIndex] : null;

        public SalesOrderPayment get_oItem(int lIndex) => this[lIndex];

        public int lCount() => mcolPayments.Count();

        public bool bAdd(SalesOrderPayment oPayment)
        {
            mcolPayments.Add(oPayment);
            return true;
        }

        /// <summary>
        /// An invalid index returns false and changes nothing.
        /// </summary>
        public bool bRemove(int lIndex)
        {
            if (lIndex < 0 || lIndex >= mcolPayments.Count()) return false;
            mcolPayments.Remove(lIndex);
            return true;
        }

        /// <summary>
        /// Assigns a new Collection instead of emptying the old one, so an enumeration already
        /// running continues over the old items.
        /// </summary>
        public bool bClear()
        {
            mcolPayments = new Collection();
            return true;
        }

        public IEnumerator GetEnumerator() => mcolPayments.GetEnumerator();

        public SalesOrderPayment oDefaultPayment => this[0];

        public bool get_bCreditCard(ClientInfo oClientInfo) => oDefaultPayment != null && oDefaultPayment.mbCollectionFlag(oClientInfo, "IsCreditCardPayment");

        public bool get_bBankData(ClientInfo oClientInfo) => oDefaultPayment != null && oDefaultPayment.mbCollectionFlag(oClientInfo, "HasBankAccountPayment");

        /// <summary>Kreditkartendaten an der Vorgabezahlung; Ablauf als Jahr*1000+Monat.</summary>
        public bool gbSetCreditCard(ClientInfo oClientInfo, string sCreditCard, string sCreditCardNumber, int lCreditCardValidTo, string sCurrency = "", string sCreditCardHolder = "", string sCheckNumber = "")
        {
            // Without a default payment nothing is stored. Otherwise the values overwrite earlier
            // ones, including the empty defaults for holder and check number.
            if (oDefaultPayment == null) return false;
            var o = oDefaultPayment.oMember;
            o.set_Prop("CreditCard", sCreditCard);
            o.set_Prop("CreditCardNumber", sCreditCardNumber);
            o.set_Prop("CreditCardValidTo", lCreditCardValidTo);
            o.set_Prop("CreditCardHolder", sCreditCardHolder);
            o.set_Prop("CreditCardCheckNumber", sCheckNumber);
            return true;
        }
    }
}
