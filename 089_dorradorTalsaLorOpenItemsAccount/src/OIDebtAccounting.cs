using System;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.OpenItems.Accounting
{
    /// <summary>Open items of customers (Debitoren): tdOpenItemsDebtMain / tdOpenItemsDebtSub, account in CustomerID.</summary>
    public static class OIDebtAccounting
    {
        private static readonly OIPartnerAccounting moTables = new OIPartnerAccounting("tdOpenItemsDebtMain", "tdOpenItemsDebtSub", "CustomerID");

        /// <summary>Creates the item with this booking's invoiced amount (oOpenItem.lOpenItemID gets its ID); bCheckNumber refuses a number the account already has.</summary>
        public static bool gbAddNewOpenItem(ClientInfo oClientInfo, OpenItem oOpenItem, ref string sErr, bool bCheckNumber = false) =>
            moTables.gbAddNewOpenItem(oClientInfo, oOpenItem, ref sErr, bCheckNumber);

        /// <summary>Puts this booking's amount on item lOpenItemID, or the item of lReferenceBookingID / of this booking / of the number; creates it when there is none.</summary>
        public static bool gbAddEditOpenItem(ClientInfo oClientInfo, OpenItem oOpenItem, int lReferenceBookingID, ref string sErr, int lOpenItemID = 0) =>
            moTables.gbAddEditOpenItem(oClientInfo, oOpenItem, lReferenceBookingID, ref sErr, lOpenItemID);

        public static bool gbAddPaymentEx(ClientInfo oClientInfo, int lOpenItemID, DateTime dtPaymentDate, string sCurrUnit, decimal cPayed, decimal cCashDiscount, bool bSetCompleted,
            int lContraAccountID, string sDocumentNr, bool bBooked, int lBookingID, int lBookingSource, ref decimal cRemain, ref decimal cRemainInternal, DateTime dtBookingDate,
            decimal cPayedInternal, decimal cCashDiscountInternal, bool bFixCurrAmount) =>
            moTables.gbAddPaymentEx(oClientInfo, lOpenItemID, dtPaymentDate, sCurrUnit, cPayed, cCashDiscount, bSetCompleted, lContraAccountID, sDocumentNr, bBooked, lBookingID,
                lBookingSource, ref cRemain, ref cRemainInternal, dtBookingDate, cPayedInternal, cCashDiscountInternal, bFixCurrAmount);

        /// <summary>Deletes what booking lBookingID put on the open items (see OIPartnerAccounting.gbDeleteOpenItem).</summary>
        public static bool gbDeleteOpenItem(ClientInfo oClientInfo, int lBookingID, bool bRefuseWhenPaid, ref string sInfo) =>
            moTables.gbDeleteOpenItem(oClientInfo, lBookingID, bRefuseWhenPaid, ref sInfo);
    }
}
