/*
 * Keeps open items of clearing accounts: a main row per item and one sub row per booking line with
 * debit and credit. The main row's Completed flag is recomputed after each change. A new item gets
 * its main row and then its line. An edit finds the item by ID or by the booking that created it,
 * drops this booking's line and writes it again. A delete removes a booking's lines and the items
 * it created, then recomputes Completed on the items its lines belonged to.
 */
using System;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.OpenItems.Accounting
{
    /// <summary>
    /// Open items of clearing (impersonal) accounts: tdOpenItemsImpAcMain per number and account, a line
    /// per booking in tdOpenItemsImpAcSub with debit and credit; the item is completed when they balance.
    /// </summary>
    public static class OIAccounting
    {
        /// <summary>Creates the item with this booking's debit/credit line; oOpenItem.lOpenItemID gets its ID.</summary>
        public static bool gbAddNewOpenItem(ClientInfo oClientInfo, OpenItem oOpenItem)
        {
            // The ID is assigned before the insert so that the line can refer to it. It is reset
            // to 0 when the insert does not affect exactly one row.
            oOpenItem.lOpenItemID = RecordID.glGetNextRecordID(oClientInfo, "tdOpenItemsImpAcMain");
            if (DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdOpenItemsImpAcMain (OpenItemID, OpenItemNr, AccountID, DivisionNr, Period, CurrUnit, BookingID, BookingSource, DocumentNr, Completed) " +
                "VALUES (@ID, @Nr, @Acc, @Div, @Period, @Curr, @Booking, @Source, @Doc, 0)", new QueryParams().AddParamInt("ID", oOpenItem.lOpenItemID).AddParamString("Nr", oOpenItem.sOpenItemNr)
                .AddParamInt("Acc", oOpenItem.lAccountID).AddParamInt("Div", oOpenItem.lDivisionNr).AddParamInt("Period", oOpenItem.lPeriod).AddParamString("Curr", oOpenItem.sCurrUnit)
                .AddParamInt("Booking", oOpenItem.lBookingID).AddParamInt("Source", oOpenItem.lBookingSource).AddParamString("Doc", oOpenItem.sDocumentNr)) != 1)
            {
                oOpenItem.lOpenItemID = 0;
                return false;
            }
            // mbAddLine writes no line when all four amounts are zero but still recomputes
            // Completed, which then stays 0 for an item without lines.
            return mbAddLine(oClientInfo, oOpenItem, oOpenItem.lOpenItemID);
        }

        /// <summary>Replaces this booking's line on item lOpenItemID (else the item booking lReferenceBookingID created) with the new amounts.</summary>
        public static bool gbAddEditOpenItem(ClientInfo oClientInfo, OpenItem oOpenItem, int lReferenceBookingID, int lOpenItemID)
        {
            // Without an item ID, the lowest item that the reference booking created on the same
            // account is used. Example: if that booking has items 12 and 15 on this account, 12 is
            // picked.
            if (lOpenItemID <= 0)
                lOpenItemID = DataMethods.glGetDBValuePQ(oClientInfo, "MIN(OpenItemID)", "tdOpenItemsImpAcMain", "BookingID=@Booking AND AccountID=@Acc",
                    new QueryParams().AddParamInt("Booking", lReferenceBookingID).AddParamInt("Acc", oOpenItem.lAccountID));
            // If no item is found, a new one is created instead, so this call also covers a
            // booking's first line.
            if (lOpenItemID <= 0) return gbAddNewOpenItem(oClientInfo, oOpenItem);
            oOpenItem.lOpenItemID = lOpenItemID;
            // Removing this booking's earlier line first keeps one line per booking on the item,
            // so editing again replaces the amounts instead of adding to them.
            DataMethods2.glDBDeletePQ(oClientInfo, "tdOpenItemsImpAcSub", "OpenItemID=@ID AND BookingID=@Booking",
                new QueryParams().AddParamInt("ID", lOpenItemID).AddParamInt("Booking", oOpenItem.lBookingID));
            return mbAddLine(oClientInfo, oOpenItem, lOpenItemID);
        }

        /// <summary>Deletes booking lBookingID's lines and the items it created (with bRefuseWhenBalanced not those other bookings have already cleared).</summary>
        public static bool gbDeleteOpenItem(ClientInfo oClientInfo, int lBookingID, bool bRefuseWhenBalanced)
        {
            var oParams = new QueryParams().AddParamInt("Booking", lBookingID);
            // With the flag set, the delete is refused when an item this booking created is
            // completed and also holds lines of other bookings.
            if (bRefuseWhenBalanced && DataMethods.gbDBExistsPQ(oClientInfo, "OpenItemID", "tdOpenItemsImpAcMain", "BookingID=@Booking AND Completed<>0 AND OpenItemID IN " +
                "(SELECT OpenItemID FROM tdOpenItemsImpAcSub WHERE BookingID<>@Booking)", oParams))
                return false;
            // The items touched by this booking's lines are read before the deletes, because their
            // sub rows are gone afterwards and Completed must still be recomputed on them.
            var oOther = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "DISTINCT OpenItemID", "tdOpenItemsImpAcSub", "BookingID=@Booking", oParams);
            // Sub rows go first: this booking's lines on any item, plus every line of the items it
            // created. The items themselves are deleted next.
            DataMethods2.glDBDeletePQ(oClientInfo, "tdOpenItemsImpAcSub", "BookingID=@Booking OR OpenItemID IN (SELECT OpenItemID FROM tdOpenItemsImpAcMain WHERE BookingID=@Booking)", oParams);
            DataMethods2.glDBDeletePQ(oClientInfo, "tdOpenItemsImpAcMain", "BookingID=@Booking", oParams);
            // For items that were already deleted, the update matches no row; the remaining items
            // get their Completed flag recomputed.
            for (; !oOther.EOF; oOther.MoveNext()) mUpdateCompleted(oClientInfo, oOther[0].lValue);
            return true;
        }

        private static bool mbAddLine(ClientInfo oClientInfo, OpenItem o, int lOpenItemID)
        {
            if (o.cDebt != 0 || o.cDebtInternal != 0 || o.cCred != 0 || o.cCredInternal != 0)
                DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdOpenItemsImpAcSub (OpenItemSubID, OpenItemID, BookingID, BookingSource, BookingDate, DocumentNr, DocumentDate, Debt, " +
                    "DebtInternal, Cred, CredInternal) VALUES (@Sub, @ID, @Booking, @Source, @BDate, @Doc, @DDate, @Debt, @DebtInt, @Cred, @CredInt)",
                    new QueryParams().AddParamInt("Sub", RecordID.glGetNextRecordID(oClientInfo, "tdOpenItemsImpAcSub")).AddParamInt("ID", lOpenItemID).AddParamInt("Booking", o.lBookingID)
                    .AddParamInt("Source", o.lBookingSource).AddParamDateTime("BDate", o.dtBookingDate).AddParamString("Doc", o.sDocumentNr).AddParamDateTime("DDate", o.dtDocumentDate)
                    .AddParamCurr("Debt", o.cDebt).AddParamCurr("DebtInt", o.cDebtInternal).AddParamCurr("Cred", o.cCred).AddParamCurr("CredInt", o.cCredInternal));
            mUpdateCompleted(oClientInfo, lOpenItemID);
            return true;
        }

        /// <summary>
        /// Completed is -1 only when lines exist and the absolute sum of Debt minus Cred is under
        /// 0.01; the internal amounts do not count. Example: lines of 100/0 and 0/99.995 sum to
        /// 0.005, which is under 0.01, so Completed becomes -1.
        /// </summary>
        private static void mUpdateCompleted(ClientInfo oClientInfo, int lOpenItemID) =>
            DataMethods2.glDBUpdatePQ(oClientInfo, "tdOpenItemsImpAcMain", "Completed=CASE WHEN ABS((SELECT ISNULL(SUM(Debt-Cred),0) FROM tdOpenItemsImpAcSub WHERE OpenItemID=@ID))<0.01 " +
                "AND EXISTS (SELECT 1 FROM tdOpenItemsImpAcSub WHERE OpenItemID=@ID) THEN -1 ELSE 0 END", "OpenItemID=@ID", new QueryParams().AddParamInt("ID", lOpenItemID));
    }
}
