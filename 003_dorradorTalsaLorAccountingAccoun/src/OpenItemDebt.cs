/*
 * Parses one customer open-item record, given as a string array with values at odd indices, and
 * books it as a saved position with splits or a cost-accounting entry and an open item. gbInit
 * must run first. It validates the record, fills the header fields and nine tax blocks, derives
 * the per-key tax-rate table, and creates the empty item list and payment condition. Callers add
 * entries to the list returned by Items. glCreateSessionPos then resolves the customer mapping,
 * places the customer on one side, collects splits from each Revenue using the shared tax-rate
 * table, and saves the position, returning its id or 0.
 */
using Accounting = dorrador.TalsaLor.Accounting;
using dorrador.TalsaLor.Accounting.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using static System.String;
using static dorrador.TalsaLor.Accounting.AccountingImport.Methods;
namespace dorrador.TalsaLor.Accounting.AccountingImport
{
    /// <summary>
    /// Diese Klasse repräsentiert einen Datensatz für eine Debitoren-Offenpostenbuchung.
    /// </summary>
    public class OpenItemDebt : BaseItem, IOpenItem
    {
        /// <summary>
        /// Maps a trimmed tax key to its tax-to-net ratio in foreign currency. gbInit fills it at
        /// most once per key, and it is passed to every Revenue when splits are built.
        /// </summary>
        private Dictionary<string, decimal> TaxRates = new Dictionary<string, decimal>();
        /// <summary>
        /// Nine parallel tax blocks: block i starts at index 51 + 10·i, so the last block starts at
        /// 131.
        /// </summary>
        private string[] taxKey = new string[9];
        private decimal[] netAmountForeignCurrency = new decimal[9];
        private decimal[] taxAmountForeignCurrency = new decimal[9];
        private decimal[] netAmountInternalCurrency = new decimal[9];
        private decimal[] taxAmountInternalCurrency = new decimal[9];
        /// <summary>
        /// Created empty by gbInit and returned by Items. Every entry must be a Revenue because
        /// glCreateSessionPos casts to that type, and the list is null until gbInit succeeds.
        /// </summary>
        private List<BaseItem> mItems;
        //Daten
        private string bookingText1;
        private string bookingText2;
        private string orderNumber;
        private DateTime orderDate;
        private string openItemNumber;
        private string bookingReference;
        private string accountNumber;
        private bool bNetto;
        private string reminderIndicator;
        private string paymentTyp;
        private string sPaymentCondition;
        /// <summary>
        /// Either one three-letter code, used for both currencies, or six characters with foreign
        /// then internal code. Other lengths leave both currency fields null.
        /// </summary>
        private string currUnit;
        private double referenceUnit;
        private int currUnitDecimal;
        private DateTime valutaDate;
        private int representativeNr;
        private int provision;
        private int documentId;
        private decimal currRate;
        private decimal grossAmountFC;
        private decimal netAmountFC;
        private decimal grossAmountIC;
        private decimal netAmountIC;
        private PaymentCondition condition;
        private string sForeignCurrency;
        private string sInternalCurrency;

        /// <summary>
        /// Initialisiert den Datensatz.
        /// </summary>
        /// <param name="asData">Ein Array mit den Prüzisionseinträgen.</param>
        /// <returns>True, wenn die Initialisierung erfolgreich war.</returns>
        public bool gbInit(string[] asData)
        {
            // Arrays shorter than 141 entries, or records with another type tag, are rejected
            // before any field is set. The last value read sits at index 139.
            if (asData.Length < 141)
                return false;
            if (asData[1] != "RAD40")
                return false;
            // id is set to the value just checked, so it is identical for every accepted record.
            id = asData[1];
            bookingText1 = asData[3];
            bookingText2 = asData[5];
            orderNumber = asData[7];
            mbParse(asData[9], ref orderDate);
            openItemNumber = asData[11];
            bookingReference = asData[13];
            // The trimmed account code is formatted with length 10 and serves as the Code key for
            // the customer mapping lookup.
            accountNumber = msFormatNumber(asData[15].Trim(), 10);
            accountingArea = asData[17];
            bNetto = asData[19] == "1";
            reminderIndicator = asData[21];
            paymentTyp = asData[23];
            sPaymentCondition = asData[25];
            currUnit = asData[27];
            switch (currUnit.Length)
            {
                case 3:
                    sForeignCurrency = currUnit;
                    sInternalCurrency = currUnit;
                    break;
                case 6:
                    sForeignCurrency = currUnit.Substring(0, 3);
                    sInternalCurrency = currUnit.Substring(3, 3);
                    break;
            }
            referenceUnit = mcGetReferenceUnit(asData[29]);
            mbParse(asData[31], ref currUnitDecimal);
            //value date is sometimes missing
            if (!mbParse(asData[33], ref valutaDate))
                valutaDate = orderDate;
            else if (orderDate == DateTime.MinValue)
                orderDate = valutaDate;
            // Once the date fields are read, an unparsable value date has taken the order date,
            // and a parsed one has replaced an order date still at DateTime.MinValue. The three
            // integer fields read here push the currency rate and amounts six places later than in
            // the supplier record.
            mbParse(asData[35], ref representativeNr);
            mbParse(asData[37], ref provision);
            mbParse(asData[39], ref documentId);
            mbParse(asData[41], ref currRate);
            mbParse(asData[43], ref grossAmountFC);
            mbParse(asData[45], ref netAmountFC);
            mbParse(asData[47], ref grossAmountIC);
            mbParse(asData[49], ref netAmountIC);
            // Each block holds the tax key, then foreign net and tax, then internal net and tax,
            // at offsets 0, 2, 4, 6 and 8 from the block start.
            taxKey[0] = asData[51].Trim();
            mbParse(asData[53], ref netAmountForeignCurrency[0]);
            mbParse(asData[55], ref taxAmountForeignCurrency[0]);
            mbParse(asData[57], ref netAmountInternalCurrency[0]);
            mbParse(asData[59], ref taxAmountInternalCurrency[0]);

            taxKey[1] = asData[61].Trim();
            mbParse(asData[63], ref netAmountForeignCurrency[1]);
            mbParse(asData[65], ref taxAmountForeignCurrency[1]);
            mbParse(asData[67], ref netAmountInternalCurrency[1]);
            mbParse(asData[69], ref taxAmountInternalCurrency[1]);

            taxKey[2] = asData[71].Trim();
            mbParse(asData[73], ref netAmountForeignCurrency[2]);
            mbParse(asData[75], ref taxAmountForeignCurrency[2]);
            mbParse(asData[77], ref netAmountInternalCurrency[2]);
            mbParse(asData[79], ref taxAmountInternalCurrency[2]);

            taxKey[3] = asData[81].Trim();
            mbParse(asData[83], ref netAmountForeignCurrency[3]);
            mbParse(asData[85], ref taxAmountForeignCurrency[3]);
            mbParse(asData[87], ref netAmountInternalCurrency[3]);
            mbParse(asData[89], ref taxAmountInternalCurrency[3]);

            taxKey[4] = asData[91].Trim();
            mbParse(asData[93], ref netAmountForeignCurrency[4]);
            mbParse(asData[95], ref taxAmountForeignCurrency[4]);
            mbParse(asData[97], ref netAmountInternalCurrency[4]);
            mbParse(asData[99], ref taxAmountInternalCurrency[4]);

            taxKey[5] = asData[101].Trim();
            mbParse(asData[103], ref netAmountForeignCurrency[5]);
            mbParse(asData[105], ref taxAmountForeignCurrency[5]);
            mbParse(asData[107], ref netAmountInternalCurrency[5]);
            mbParse(asData[109], ref taxAmountInternalCurrency[5]);

            taxKey[6] = asData[111].Trim();
            mbParse(asData[113], ref netAmountForeignCurrency[6]);
            mbParse(asData[115], ref taxAmountForeignCurrency[6]);
            mbParse(asData[117], ref netAmountInternalCurrency[6]);
            mbParse(asData[119], ref taxAmountInternalCurrency[6]);

            taxKey[7] = asData[121].Trim();
            mbParse(asData[123], ref netAmountForeignCurrency[7]);
            mbParse(asData[125], ref taxAmountForeignCurrency[7]);
            mbParse(asData[127], ref netAmountInternalCurrency[7]);
            mbParse(asData[129], ref taxAmountInternalCurrency[7]);

            taxKey[8] = asData[131].Trim();
            mbParse(asData[133], ref netAmountForeignCurrency[8]);
            mbParse(asData[135], ref taxAmountForeignCurrency[8]);
            mbParse(asData[137], ref netAmountInternalCurrency[8]);
            mbParse(asData[139], ref taxAmountInternalCurrency[8]);
            // The first block with a non-zero foreign net amount sets a key's rate. Duplicates are
            // ignored, and zero-net blocks are skipped to avoid dividing by zero. Example: net
            // 200.00 and tax 14.00 give 0.07.
            for (int i = 0; i <= 8; i++)
            {
                if (!TaxRates.ContainsKey(taxKey[i]))
                {
                    if (netAmountForeignCurrency[i] != 0)
                        TaxRates.Add(taxKey[i], taxAmountForeignCurrency[i] / netAmountForeignCurrency[i]);
                }
            }

            mItems = new List<BaseItem>();
            // Built from the raw condition and payment-type strings and resolved to an id only
            // when the position is created.
            condition = new PaymentCondition(sPaymentCondition, paymentTyp);
            return true;
        }

        /// <summary>
        /// Builds and saves one booking position for this record and returns its id, or 0 when no
        /// session is found or saving fails. The booking date is chosen before the session lookup
        /// because the session and period depend on it.
        /// </summary>
        public int glCreateSessionPos(ClientInfo oClientInfo, string sSessionDesc, int lBookingJournalID, ref int lSessionID, bool bConvertNumber, int lAccountNumberLength, int lTemplateID, int lBookingDate, DateTime dtBookingDate)
        {
            int lPeriod = 0;
            // lBookingDate 1 selects the order date, 0 the value date, and any other value keeps
            // the passed date.
            dtBookingDate = getBookingDate(lBookingDate, dtBookingDate);
            // lPeriod is filled by this call and becomes the position's booking period before
            // saving.
            lSessionID = Methods.glGetSessionId(oClientInfo, DivisionId, sSessionDesc, dtBookingDate, lBookingJournalID, ref lPeriod, (int)wfEnumActions.action13_kreditorenOffenpostenImport);
            if (lSessionID == 0)
                return 0;
            SessionPos oPos = new SessionPos();
            oPos.bInit();
            oPos.oMember.set_Prop(SessionPos.Properties.SessionID, lSessionID);
            oPos.oMember.set_Prop(SessionPos.Properties.DivisionNr, DivisionId);
            oPos.oMember.set_Prop(SessionPos.Properties.UserName, oClientInfo.oClientProperties.sCurrentUser);
            oPos.oMember.set_Prop(SessionPos.Properties.BookingJournalID, lBookingJournalID);

            QueryParams p = new QueryParams("Account", accountNumber);
            p.AddParamInt("DivisionNr", DivisionId);
            string sWhere = "DivisionNr=@DivisionNr AND Code=@Account";
            // Looks up the customer id mapped to this account code and division; 0 means no mapped
            // id exists.
            int lRefId = DataMethods.glGetDBValuePQ(oClientInfo, "CustomerID", "tdSNCCustomers", sWhere, p);
            //add mapping if account number not found in customer table
            if (lRefId == 0)
            {
                if (bConvertNumber)
                {
                    // With conversion enabled, the code is converted to a base customer number and
                    // looked up in the customer master table. An empty conversion result keeps
                    // lRefId at 0.
                    string sCustomerNumber = msGetBaseNumber(oClientInfo, "Customers", accountNumber);
                    if (!IsNullOrEmpty(sCustomerNumber))
                        lRefId = DataMethods.glGetDBValuePQ(oClientInfo, "CustomerID", "tdCustomers", "CustomerNumber=@Account", new QueryParams("Account", sCustomerNumber));
                }
                // CustomerID joins the existing parameter set, so the existence check, update and
                // insert reuse the Account and DivisionNr values.
                p.AddParamInt("CustomerID", lRefId);
                if (DataMethods.gbDBExistsPQ(oClientInfo, "1", "tdSNCCustomers", sWhere, p))
                {
                    // A stored mapping is only overwritten by a found id greater than 0.
                    if (lRefId > 0)
                        DataMethods2.glDBUpdatePQ(oClientInfo, "tdSNCCustomers", "CustomerID=@CustomerID", sWhere, p);
                }
                else
                {
                    try
                    {
                        // The insert runs even with a zero id. A failed insert is logged, and the
                        // booking continues.
                        DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdSNCCustomers (Code,CustomerID,DivisionNr) VALUES (@Account,@CustomerID,@DivisionNr)", p);
                    }
                    catch (Exception ex) //not bad - we only need it for statistics
                    { oClientInfo.LogSysEvent(ex.Message); }
                }
            }
            bool bDebit = false;
            // bDebit is true only when the first booking text is "1" or "2" and the foreign gross
            // amount is positive.
            switch (bookingText1)
            {
                case "1":
                    bDebit = grossAmountFC > 0;
                    break;
                case "2":
                    bDebit = grossAmountFC > 0;
                    break;
            }

            int lDebitAcc = 0;
            int lDebitType = 1;
            int lCreditType = 1;
            int lCreditAcc = 0;
            // This is the mirror of the supplier case: with bDebit the customer goes on the credit
            // side with type 2, otherwise on the debit side. The other side keeps type 1 and
            // account 0 for a single split to fill.
            if (bDebit)
            {
                lCreditType = 2;
                lCreditAcc = lRefId;
            }
            else
            {
                lDebitType = 2;
                lDebitAcc = lRefId;
            }
            oPos.oMember.set_Prop(SessionPos.Properties.DebitAccount, lDebitAcc);
            oPos.oMember.set_Prop(SessionPos.Properties.DebitAccountType, lDebitType);
            oPos.oMember.set_Prop(SessionPos.Properties.CreditAccountType, lCreditType);
            oPos.oMember.set_Prop(SessionPos.Properties.CreditAccount, lCreditAcc);
            oPos.oMember.set_Prop(SessionPos.Properties.BookingAmount, grossAmountFC);
            List<SessionPosSplit> lstSplits = new List<SessionPosSplit>();
            // Each item is cast to Revenue and receives the shared tax-rate table, the account
            // number length and the net flag.
            foreach (Revenue item in mItems)
                lstSplits.AddRange(item.mGetSplits(oClientInfo, TaxRates, lAccountNumberLength, this.bNetto));

            // With exactly one split, its account fills the credit side when that side is 0,
            // otherwise the debit side. The tax amount is gross minus net, and a cost-accounting
            // entry is added only if bInitCreation succeeds. With no splits, both this block and
            // the next are skipped.
            if (lstSplits.Count == 1)
            {
                SessionPosSplit oSplit = lstSplits[0];
                if (oPos.oMember.get_lProp(SessionPos.Properties.CreditAccount, 0) == 0)
                    oPos.oMember.set_Prop(SessionPos.Properties.CreditAccount, oSplit.oMember.get_lProp(SessionPosSplit.Properties.AccountID, 0));
                else
                    oPos.oMember.set_Prop(SessionPos.Properties.DebitAccount, oSplit.oMember.get_lProp(SessionPosSplit.Properties.AccountID, 0));
                oPos.oMember.set_Prop(SessionPos.Properties.TaxKey, oSplit.oMember.get_lProp(SessionPosSplit.Properties.TaxKey, 0));
                oPos.oMember.set_Prop(SessionPos.Properties.TaxAmount, grossAmountFC - netAmountFC);
                SessionPosCostAcc oCostAcc = new SessionPosCostAcc();
                if (oCostAcc.bInitCreation(oClientInfo, oPos))
                {
                    oCostAcc.oMember.set_Prop(SessionPosCostAcc.Properties.CostCenter, oSplit.oMember.get_lProp(SessionPosSplit.Properties.CostCenter, 0));
                    oCostAcc.oMember.set_Prop(SessionPosCostAcc.Properties.CostObjective, oSplit.oMember.get_lProp(SessionPosSplit.Properties.CostObjective, 0));
                    oPos.oCostAccs.bAdd(oCostAcc, -1);
                }
            }
            else if (lstSplits.Count > 1)
            {
                oPos.oMember.set_Prop(SessionPos.Properties.BookingSplitNet, this.bNetto);

                //recalc values
                bool isCredit = grossAmountFC < 0;
                // The target is the foreign net or gross amount, depending on bNetto. Subtracting
                // every split's amount leaves the rounding difference.
                decimal dBookingAmount = this.bNetto ? netAmountFC : grossAmountFC;

                SessionPosSplit oSplitMaxValue = null;
                // Every split is added to the position while the loop tracks the largest amount,
                // or the most negative one when the gross amount is negative. Strict comparisons
                // keep the earlier split on ties.
                foreach (SessionPosSplit oSplit in lstSplits)
                {
                    decimal dAmount = oSplit.oMember.get_cProp(SessionPosSplit.Properties.BookingAmount, 0);
                    dBookingAmount = dBookingAmount - dAmount;
                    if (oSplitMaxValue == null)
                    {
                        oSplitMaxValue = oSplit;
                    }
                    if (isCredit)
                    {
                        if (dAmount < oSplitMaxValue.oMember.get_cProp(SessionPosSplit.Properties.BookingAmount, 0))
                        {
                            oSplitMaxValue = oSplit;
                        }
                    }
                    else
                    {
                        if (dAmount > oSplitMaxValue.oMember.get_cProp(SessionPosSplit.Properties.BookingAmount, 0))
                        {
                            oSplitMaxValue = oSplit;
                        }
                    }
                    oPos.oSplits.bAdd(oSplit, -1);
                }
                // A remainder below 0.02 in absolute value goes to the tracked split. Example:
                // target 50.00 with splits 16.67, 16.67 and 16.67 leaves -0.01, so the first split
                // becomes 16.66. Larger remainders stay as they are.
                if (dBookingAmount != 0)
                {
                    if (Math.Abs(dBookingAmount) < new decimal(0.02))
                    {
                        oSplitMaxValue.oMember.set_Prop(
                            SessionPosSplit.Properties.BookingAmount,
                            oSplitMaxValue.oMember.get_cProp(SessionPosSplit.Properties.BookingAmount, 0) + dBookingAmount);
                    }
                }
            }
            // Template values are applied once both sides are set. An open-item type still 0
            // afterwards defaults to creation.
            oPos.bInitTemplateValuesFromAccounts(oClientInfo);
            if (oPos.oMember.get_lProp(SessionPos.Properties.OpenItemType, 0) == 0)
            {
                oPos.oMember.set_Prop(SessionPos.Properties.OpenItemType, (int)wfEnumOpenItemTypes.wfEnumOpenItemTypeCreation);
            }
            SessionPosOpenItem oOpenItem = new SessionPosOpenItem();
            oOpenItem.bInitCreation(oClientInfo, oPos);
            oOpenItem.oMember.set_Prop(SessionPosOpenItem.Properties.OpenItemNumber, openItemNumber);
            // An id of 0 means no payment condition was resolved, so none is set on the open item.
            int lCondId = condition.mlGetPaymentCondition(oClientInfo);
            if (lCondId != 0)
            {
                oOpenItem.bSetPaymentCondition(oClientInfo, lCondId);
            }
            // Unlike the supplier booking, no paid amount is set here; only the value date is
            // added before the open item is attached.
            oOpenItem.oMember.set_Prop(SessionPosOpenItem.Properties.ValutaDate, valutaDate);
            oPos.oOpenItems.bAdd(oOpenItem, -1);
            oPos.oMember.set_Prop(SessionPos.Properties.DocumentDate, orderDate);
            oPos.oMember.set_Prop(SessionPos.Properties.DocumentNumber, orderNumber);
            oPos.oMember.set_Prop(SessionPos.Properties.DocumentNumber2, openItemNumber);
            // When both parts are empty the result is a single space, which counts as whitespace
            // and sets no booking text.
            string s = Join(" ", bookingText2, bookingReference);
            if (!IsNullOrWhiteSpace(s))
            {
                oPos.oMember.set_Prop(SessionPos.Properties.BookingText, s);
            }
            oPos.oMember.set_Prop(SessionPos.Properties.BookingDate, dtBookingDate);
            oPos.oMember.set_Prop(SessionPos.Properties.BookingPeriod, lPeriod);
            // The position stores only the foreign part of the currency unit, together with the
            // parsed rate.
            oPos.oMember.set_Prop(SessionPos.Properties.CurrUnit, sForeignCurrency);
            oPos.oMember.set_Prop(SessionPos.Properties.CurrRate, currRate);
            if (oPos.bSave(oClientInfo))
                return oPos.oMember.get_lProp(SessionPos.Properties.PosID, 0);
            else
                return 0;
        }
        /// <summary>
        /// Reads orderDate and valutaDate, so its result is meaningful only after gbInit has run.
        /// </summary>
        private DateTime getBookingDate(int lBookingDate, DateTime dtBookingDate)
        {
            if (lBookingDate == 1)
                return orderDate;
            else if (lBookingDate == 0)
                return valutaDate;
            else
                return dtBookingDate;
        }

        /// <summary>
        /// Returns the list reference itself, so entries added by the caller are the ones
        /// glCreateSessionPos turns into splits.
        /// </summary>
        public List<BaseItem> Items()
        {
            return mItems;
        }
    }
}
