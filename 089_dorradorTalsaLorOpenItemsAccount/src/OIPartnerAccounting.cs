/*
 * Keeps one partner side's open items in a head table and a line table, whose names and account
 * column come from the constructor. Every write follows the same pattern: insert or delete lines
 * in the line table, then call mUpdateSums so the head sums and the Completed flag are
 * recalculated from those lines. gbAddNewOpenItem writes a head row and its invoice line.
 * gbAddEditOpenItem finds an existing item and replaces the current booking's unpaid line, or
 * creates a new item when none is found. gbAddPaymentEx appends a payment line and reads back what
 * is still open. gbDeleteOpenItem removes what a booking created and then recalculates the totals
 * of every item it had touched.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.OpenItems.Accounting
{
    /// <summary>
    /// Open items of one partner side: a head row per item (…Main: number, partner account, terms, due
    /// dates, sums, Completed) and a line per booking (…Sub: invoiced, paid and cash discount, in the
    /// item's and in the internal currency). The head sums are the sums of the lines.
    /// </summary>
    internal sealed class OIPartnerAccounting
    {
        /// <summary>
        /// The table and column names are set once and spliced into the SQL text, because names
        /// cannot be query parameters; every value goes in as a parameter.
        /// </summary>
        private readonly string msMain, msSub, msAccount;

        internal OIPartnerAccounting(string sMain, string sSub, string sAccountColumn)
        {
            msMain = sMain; msSub = sSub; msAccount = sAccountColumn;
        }

        internal bool gbAddNewOpenItem(ClientInfo oClientInfo, OpenItem o, ref string sErr, bool bCheckNumber)
        {
            // An item without a number is refused before anything is written, because the number
            // is the lookup key used by mlFindByNumber.
            if (o.sOpenItemNr.Length == 0)
            {
                sErr = Dictionary.gsTranslate(oClientInfo, "Der Offene Posten hat keine Nummer.");
                return false;
            }
            // The duplicate check is scoped to the account, so the same number may exist on
            // another account.
            if (bCheckNumber && mlFindByNumber(oClientInfo, o) > 0)
            {
                sErr = Dictionary.gsTranslate(oClientInfo, "Der Offene Posten ist bereits vorhanden") + ": " + o.sOpenItemNr;
                return false;
            }
            // When dtInitialDate is not a valid date, the booking date is used instead. The
            // missing due dates are then derived from that date: an initial date of 1 March with
            // lPaymentTarget 30 gives a due date of 31 March, and the two cash discount dates are
            // derived the same way from their durations.
            DateTime dtInitial = DataTypeFunctions.gbDate(o.dtInitialDate) ? o.dtInitialDate : o.dtBookingDate;
            // The ID is reserved before the insert and written back into o so the caller learns
            // it. It is reset to 0 if the insert fails.
            o.lOpenItemID = RecordID.glGetNextRecordID(oClientInfo, msMain);
            var oParams = new QueryParams().AddParamInt("ID", o.lOpenItemID).AddParamString("Nr", o.sOpenItemNr).AddParamInt("Acc", o.lAccountID)
                .AddParamInt("Addr", o.lAddressID).AddParamInt("Div", o.lDivisionNr).AddParamInt("Period", o.lPeriod).AddParamInt("Booking", o.lBookingID)
                .AddParamInt("Source", o.lBookingSource).AddParamDateTime("Initial", dtInitial)
                .AddParamDateTime("Due", DataTypeFunctions.gbDate(o.dtDueDate) ? o.dtDueDate : dtInitial.AddDays(o.lPaymentTarget))
                .AddParamDateTime("Due1", DataTypeFunctions.gbDate(o.dtDueDateCashDiscount1) ? o.dtDueDateCashDiscount1 : dtInitial.AddDays(o.lCashDiscountDuration1))
                .AddParamDateTime("Due2", DataTypeFunctions.gbDate(o.dtDueDateCashDiscount2) ? o.dtDueDateCashDiscount2 : dtInitial.AddDays(o.lCashDiscountDuration2))
                .AddParamCurr("Pct1", o.cCashDiscountPercentage1).AddParamCurr("Pct2", o.cCashDiscountPercentage2).AddParamInt("Cond", o.lPaymentCondition)
                .AddParamString("Coll", o.sCollectionType).AddParamInt("Rep", o.lRepresentativeID).AddParamString("Curr", o.sCurrUnit).AddParamString("Doc", o.sDocumentNr)
                .AddParamString("Memo", o.sMemo).AddParamString("Ref", o.sReferenceText).AddParamCurr("Discountable", o.cSumInvoicedCashDiscountable)
                .AddParamInt("HasDiscountable", o.lHasSumCashDiscountable).AddParamInt("Tax", o.lTaxKey).AddParamInt("Bank", o.lOPBankDataID)
                .AddParamString("CC", o.sCreditCard).AddParamString("CCNr", o.sCreditCardNumber).AddParamString("CCCheck", o.sCreditCardCheckNumber)
                .AddParamInt("CCValid", o.lCreditCardValidTo).AddParamString("CCPerm", o.sCreditCardPermission).AddParamString("CCHolder", o.sCreditCardHolder);
            // Success means exactly one row was inserted. The head starts with Completed 0 and no
            // sums, because mUpdateSums fills those from the lines afterwards.
            if (DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO " + msMain + " (OpenItemID, OpenItemNr, " + msAccount + ", AddressID, DivisionNr, Period, BookingID, BookingSource, InitialDate, " +
                "DueDate, DueDateCashDiscount1, DueDateCashDiscount2, CashDiscountPercentage1, CashDiscountPercentage2, PaymentCondition, CollectionType, RepresentativeID, CurrUnit, " +
                "DocumentNr, MemoText, ReferenceText, SumInvoicedCashDiscountable, HasSumCashDiscountable, TaxKey, OPBankDataID, CreditCard, CreditCardNumber, CreditCardCheckNumber, " +
                "CreditCardValidTo, CreditCardPermission, CreditCardHolder, Completed) VALUES (@ID, @Nr, @Acc, @Addr, @Div, @Period, @Booking, @Source, @Initial, @Due, @Due1, @Due2, " +
                "@Pct1, @Pct2, @Cond, @Coll, @Rep, @Curr, @Doc, @Memo, @Ref, @Discountable, @HasDiscountable, @Tax, @Bank, @CC, @CCNr, @CCCheck, @CCValid, @CCPerm, @CCHolder, 0)", oParams) != 1)
            {
                sErr = oClientInfo.oErrors.sErrText();
                o.lOpenItemID = 0;
                return false;
            }
            // The invoice line carries no payment, no cash discount and account 0, and it takes
            // the default Booked = true.
            mAddLine(oClientInfo, o.lOpenItemID, o.lBookingID, o.lBookingSource, o.dtBookingDate, o.sDocumentNr, o.dtDocumentDate, o.cInvoice, o.cInvoiceInternal, 0, 0, 0, 0, 0);
            // An item with a zero invoice is marked completed at once, because its open rest of 0
            // is below the tolerance.
            mUpdateSums(oClientInfo, o.lOpenItemID, false);
            return true;
        }

        /// <summary>
        /// Item lOpenItemID, else the one booking lReferenceBookingID created, else the one this booking
        /// created, else the one with the number: this booking's line is replaced by the new amounts.
        /// Without an item a new one is created.
        /// </summary>
        internal bool gbAddEditOpenItem(ClientInfo oClientInfo, OpenItem o, int lReferenceBookingID, ref string sErr, int lOpenItemID)
        {
            // Every search is restricted to o.lAccountID. The reference booking is only used when
            // the caller passes no explicit item ID.
            if (lOpenItemID <= 0 && lReferenceBookingID > 0) lOpenItemID = mlFindByBooking(oClientInfo, lReferenceBookingID, o.lAccountID);
            if (lOpenItemID <= 0) lOpenItemID = mlFindByBooking(oClientInfo, o.lBookingID, o.lAccountID);
            // The number is tried last, after both booking lookups.
            if (lOpenItemID <= 0) lOpenItemID = mlFindByNumber(oClientInfo, o);
            // bCheckNumber can stay false here, since the number lookup above has just found
            // nothing on this account.
            if (lOpenItemID <= 0) return gbAddNewOpenItem(oClientInfo, o, ref sErr, false);
            o.lOpenItemID = lOpenItemID;
            // Only this booking's lines without a payment or cash discount are removed, so its
            // payment lines stay. This makes a repeated call replace the amount instead of adding
            // to it: a booking first posted with 100 and then reposted with 120 leaves a sum of
            // 120, not 220.
            DataMethods2.glDBDeletePQ(oClientInfo, msSub, "OpenItemID=@ID AND BookingID=@Booking AND ISNULL(Payed,0)=0 AND ISNULL(CashDiscount,0)=0",
                new QueryParams().AddParamInt("ID", lOpenItemID).AddParamInt("Booking", o.lBookingID));
            // A zero amount adds no line, so editing an amount to zero just removes the old line.
            if (o.cInvoice != 0 || o.cInvoiceInternal != 0)
                mAddLine(oClientInfo, lOpenItemID, o.lBookingID, o.lBookingSource, o.dtBookingDate, o.sDocumentNr, o.dtDocumentDate, o.cInvoice, o.cInvoiceInternal, 0, 0, 0, 0, 0);
            // With Force = 0, an item that was forced to completed becomes open again if at least
            // 0.01 is still open.
            mUpdateSums(oClientInfo, lOpenItemID, false);
            return true;
        }

        /// <summary>
        /// Books a payment (and cash discount) on the item, marked Booked when it comes from a posted booking;
        /// cRemain/cRemainInternal get what is still open. bSetCompleted closes the item anyway.
        /// </summary>
        internal bool gbAddPaymentEx(ClientInfo oClientInfo, int lOpenItemID, DateTime dtPaymentDate, string sCurrUnit, decimal cPayed, decimal cCashDiscount, bool bSetCompleted,
            int lContraAccountID, string sDocumentNr, bool bBooked, int lBookingID, int lBookingSource, ref decimal cRemain, ref decimal cRemainInternal, DateTime dtBookingDate,
            decimal cPayedInternal, decimal cCashDiscountInternal, bool bFixCurrAmount)
        {
            // For an unknown item the method returns false and writes nothing. No error text is
            // available because the method has no error parameter.
            if (!DataMethods.gbDBExistsPQ(oClientInfo, "OpenItemID", msMain, "OpenItemID=@ID", new QueryParams().AddParamInt("ID", lOpenItemID))) return false;
            // The payment line stores the contra account as its AccountID and the payment date in
            // its DocumentDate column.
            mAddLine(oClientInfo, lOpenItemID, lBookingID, lBookingSource, dtBookingDate, sDocumentNr, dtPaymentDate, 0, 0, cPayed, cPayedInternal, cCashDiscount, cCashDiscountInternal, lContraAccountID, bBooked);
            mUpdateSums(oClientInfo, lOpenItemID, bSetCompleted);
            // The rest is read after the new line is inserted, so it already includes this
            // payment. For example, invoiced 119, paid 100 and cash discount 2 give a rest of 17.
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "ISNULL(SUM(Invoiced-Payed-CashDiscount),0) AS Remain, ISNULL(SUM(InvoicedInternal-PayedInternal-CashDiscountInternal),0) AS RemainInternal",
                msSub, "OpenItemID=@ID", new QueryParams().AddParamInt("ID", lOpenItemID));
            cRemain = oRs["Remain"].cValue;
            // A fixed foreign amount that is settled leaves no internal rest (exchange difference).
            cRemainInternal = bFixCurrAmount && cRemain == 0 ? 0 : oRs["RemainInternal"].cValue;
            return true;
        }

        /// <summary>
        /// Deletes the items booking lBookingID created and its lines on other items. With bRefuseWhenPaid an
        /// item already paid by other bookings is kept and sInfo says so (false); else sInfo gets the deleted numbers.
        /// </summary>
        internal bool gbDeleteOpenItem(ClientInfo oClientInfo, int lBookingID, bool bRefuseWhenPaid, ref string sInfo)
        {
            var oParams = new QueryParams().AddParamInt("Booking", lBookingID);
            var oItems = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "OpenItemID, OpenItemNr", msMain, "BookingID=@Booking", oParams);
            // The check runs before any delete, so a refusal leaves both tables untouched. Only
            // payments or cash discounts from other bookings block the delete; the booking's own
            // lines do not.
            if (bRefuseWhenPaid)
                for (oItems.MoveFirst(); !oItems.EOF; oItems.MoveNext())
                    if (DataMethods.gbDBExistsPQ(oClientInfo, "OpenItemID", msSub, "OpenItemID=@ID AND BookingID<>@Booking AND (ISNULL(Payed,0)<>0 OR ISNULL(CashDiscount,0)<>0)",
                        new QueryParams().AddParamInt("ID", oItems[0].lValue).AddParamInt("Booking", lBookingID)))
                    {
                        // The loop stops at the first paid item and reports only that item's
                        // number.
                        sInfo = Dictionary.gsTranslate(oClientInfo, "Der Offene Posten ist bereits bezahlt") + ": " + oItems[1].sValue;
                        return false;
                    }
            // These IDs are read before the deletes because the booking's lines are gone
            // afterwards. The list can include items that are about to be deleted, and for those
            // the later sum update matches no row.
            var oOther = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "DISTINCT OpenItemID", msSub, "BookingID=@Booking", oParams);
            // The lines are deleted before the heads because the subquery finds the created items
            // through their head rows. With the heads gone first, other bookings' lines on those
            // items would be left behind.
            DataMethods2.glDBDeletePQ(oClientInfo, msSub, "BookingID=@Booking OR OpenItemID IN (SELECT OpenItemID FROM " + msMain + " WHERE BookingID=@Booking)", oParams);
            DataMethods2.glDBDeletePQ(oClientInfo, msMain, "BookingID=@Booking", oParams);
            for (; !oOther.EOF; oOther.MoveNext()) mUpdateSums(oClientInfo, oOther[0].lValue, false);
            sInfo = "";
            // The refusal loop may have left oItems at EOF, hence the MoveFirst. The result is the
            // created numbers joined with semicolons, such as "R1;R2", or an empty string when the
            // booking created no item.
            for (oItems.MoveFirst(); !oItems.EOF; oItems.MoveNext()) sInfo += (sInfo.Length > 0 ? ";" : "") + oItems[1].sValue;
            return true;
        }

        /// <summary>
        /// A booking ID of 0 or less returns 0 without a query, so it never matches items that were
        /// stored without a booking. MIN picks the lowest ID when several items match.
        /// </summary>
        private int mlFindByBooking(ClientInfo oClientInfo, int lBookingID, int lAccountID) => lBookingID <= 0 ? 0
            : DataMethods.glGetDBValuePQ(oClientInfo, "MIN(OpenItemID)", msMain, "BookingID=@Booking AND " + msAccount + "=@Acc",
                new QueryParams().AddParamInt("Booking", lBookingID).AddParamInt("Acc", lAccountID));

        /// <summary>
        /// MIN picks the lowest ID when the same number exists more than once on the account, which
        /// is possible when items are added without bCheckNumber.
        /// </summary>
        private int mlFindByNumber(ClientInfo oClientInfo, OpenItem o) =>
            DataMethods.glGetDBValuePQ(oClientInfo, "MIN(OpenItemID)", msMain, "OpenItemNr=@Nr AND " + msAccount + "=@Acc",
                new QueryParams().AddParamString("Nr", o.sOpenItemNr).AddParamInt("Acc", o.lAccountID));

        /// <summary>
        /// Each line gets its own record ID. Booked is stored as -1 for true and 0 for false.
        /// </summary>
        private void mAddLine(ClientInfo oClientInfo, int lOpenItemID, int lBookingID, int lBookingSource, DateTime dtBookingDate, string sDocumentNr, DateTime dtDocumentDate,
            decimal cInvoiced, decimal cInvoicedInternal, decimal cPayed, decimal cPayedInternal, decimal cCashDiscount, decimal cCashDiscountInternal, int lAccountID, bool bBooked = true)
        {
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO " + msSub + " (OpenItemSubID, OpenItemID, BookingID, BookingSource, BookingDate, DocumentNr, DocumentDate, Invoiced, " +
                "InvoicedInternal, Payed, PayedInternal, CashDiscount, CashDiscountInternal, AccountID, Booked) VALUES (@Sub, @ID, @Booking, @Source, @BDate, @Doc, @DDate, @Inv, " +
                "@InvInt, @Pay, @PayInt, @CD, @CDInt, @Acc, @Booked)", new QueryParams().AddParamInt("Sub", RecordID.glGetNextRecordID(oClientInfo, msSub)).AddParamInt("ID", lOpenItemID)
                .AddParamInt("Booking", lBookingID).AddParamInt("Source", lBookingSource).AddParamDateTime("BDate", dtBookingDate).AddParamString("Doc", sDocumentNr)
                .AddParamDateTime("DDate", dtDocumentDate).AddParamCurr("Inv", cInvoiced).AddParamCurr("InvInt", cInvoicedInternal).AddParamCurr("Pay", cPayed)
                .AddParamCurr("PayInt", cPayedInternal).AddParamCurr("CD", cCashDiscount).AddParamCurr("CDInt", cCashDiscountInternal).AddParamInt("Acc", lAccountID)
                .AddParamInt("Booked", bBooked ? -1 : 0));
        }

        // Head sums from the lines; an item with nothing left open (or bSetCompleted) is completed.
        private void mUpdateSums(ClientInfo oClientInfo, int lOpenItemID, bool bSetCompleted)
        {
            // {0} is replaced with a column expression, giving one subquery per head column. The
            // item counts as completed only while the absolute rest is below 0.01: a rest of 0
            // completes it, a rest of 0.01 does not, and an overpayment of 5 (a rest of -5) keeps
            // it open.
            string s = "(SELECT ISNULL(SUM({0}),0) FROM " + msSub + " WHERE OpenItemID=@ID)";
            DataMethods2.glDBUpdatePQ(oClientInfo, msMain, "SumInvoiced=" + string.Format(s, "Invoiced") + ", SumInvoicedInternal=" + string.Format(s, "InvoicedInternal") +
                ", SumPayed=" + string.Format(s, "Payed") + ", SumPayedInternal=" + string.Format(s, "PayedInternal") + ", SumCashDiscount=" + string.Format(s, "CashDiscount") +
                ", Completed=CASE WHEN @Force<>0 OR ABS(" + string.Format(s, "Invoiced-Payed-CashDiscount") + ")<0.01 THEN -1 ELSE 0 END", "OpenItemID=@ID",
                new QueryParams().AddParamInt("ID", lOpenItemID).AddParamInt("Force", bSetCompleted ? 1 : 0));
        }
    }
}
