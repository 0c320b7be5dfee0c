/*
 * Parses one supplier open-item record, given as a string array whose values sit at odd indices,
 * and turns it into a saved booking position with splits or a cost-accounting entry and an open
 * item. gbInit must run first. It validates the record, fills the header fields and thirteen tax
 * blocks, derives a per-key tax-rate table, and creates the empty item list and payment condition.
 * Items exposes that list so entries can be added before glCreateSessionPos runs. That method
 * resolves the supplier, picks the debit or credit side, asks each Expenditure for splits using
 * the shared tax-rate table, and saves the position, returning its id or 0.
 */
using dorrador.TalsaLor.Accounting.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using static System.String;
using static dorrador.TalsaLor.Accounting.AccountingImport.Methods;
namespace dorrador.TalsaLor.Accounting.AccountingImport
{
    /// <summary>
    /// Diese Klasse repräsentiert einen Datensatz für eine Kreditoren-Offenpostenbuchung.
    /// </summary>
    public class OpenItemCred : BaseItem, IOpenItem
    {
        /// <summary>
        /// Thirteen parallel tax blocks: index i of each array comes from the same ten-field block
        /// of the record, which starts at index 45 for block 0 and advances by 10, so block 12
        /// starts at 165.
        /// </summary>
        private string[] taxKey = new string[13];
        private decimal[] netAmountForeignCurrency = new decimal[13];
        private decimal[] taxAmountForeignCurrency = new decimal[13];
        private decimal[] netAmountInternalCurrency = new decimal[13];
        private decimal[] taxAmountInternalCurrency = new decimal[13];
        /// <summary>
        /// Created empty by gbInit and returned by Items. glCreateSessionPos casts every entry to
        /// Expenditure, so only that type may be added, and the list is null until gbInit succeeds.
        /// </summary>
        private List<BaseItem> mItems;
        /// <summary>
        /// Maps a trimmed tax key to the ratio of tax to net in foreign currency. gbInit fills it
        /// at most once per key, and it is handed to every item when splits are built.
        /// </summary>
        private Dictionary<string, decimal> TaxRates = new Dictionary<string, decimal>();
        //Daten
        private string bookingText1;
        private string bookingText2;
        private string orderNumber;
        private DateTime orderDate;
        private string openItemNumber;
        private string bookingReference;
        private string accountNumber;
        /// <summary>
        /// True only when the record's net flag is "1"; it decides whether splits and the rounding
        /// target use net or gross amounts.
        /// </summary>
        private bool bNetto;
        private string reminderIndicator;
        private string paymentTyp;
        private string sPaymentCondition;
        /// <summary>
        /// Holds either one three-letter code, used for both currencies, or six characters with the
        /// foreign code first and the internal code second. Any other length leaves both currency
        /// fields null.
        /// </summary>
        private string currUnit;
        private double referenceUnit;
        private int currUnitDecimal;
        private DateTime valutaDate;
        private decimal currRate;
        private decimal grossAmountFC;
        private decimal netAmountFC;
        private decimal grossAmountIC;
        private decimal netAmountIC;
        private bool paymentLock;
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
            // Short arrays and records of another type are rejected before any field is touched.
            // 176 entries are needed because the payment-lock flag at index 175 is the last value
            // read.
            if (asData.Length < 176)
                return false;
            if (asData[1] != "REK40")
                return false;
            // id is set to the value just checked, so it is identical for every record this method
            // accepts.
            id = asData[1];
            bookingText1 = asData[3];
            bookingText2 = asData[5];
            orderNumber = asData[7];
            mbParse(asData[9], ref orderDate);
            openItemNumber = asData[11];
            bookingReference = asData[13];
            // The trimmed account code is formatted with length 10 and later used as the Code key
            // in the supplier mapping lookup.
            accountNumber = msFormatNumber(asData[15].Trim(), 10);
            accountingArea = asData[17];
            bNetto = asData[19] == "1";
            reminderIndicator = asData[21];
            paymentTyp = asData[23];
            sPaymentCondition = asData[25];
            currUnit = asData[27];
            // Example: "EURUSD" gives foreign "EUR" and internal "USD", while "EUR" alone sets
            // both to "EUR".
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
            // By this point the order date and value date have filled each other in. An unparsable
            // value date takes the order date, and a parsed value date replaces an order date
            // still at DateTime.MinValue.
            mbParse(asData[35], ref currRate);
            mbParse(asData[37], ref grossAmountFC);
            mbParse(asData[39], ref netAmountFC);
            mbParse(asData[41], ref grossAmountIC);
            mbParse(asData[43], ref netAmountIC);
            // Each block holds the tax key, then net and tax in foreign currency, then net and tax
            // in internal currency, at offsets 0, 2, 4, 6 and 8 from the block start.
            taxKey[0] = asData[45].Trim();
            mbParse(asData[47], ref netAmountForeignCurrency[0]);
            mbParse(asData[49], ref taxAmountForeignCurrency[0]);
            mbParse(asData[51], ref netAmountInternalCurrency[0]);
            mbParse(asData[53], ref taxAmountInternalCurrency[0]);

            taxKey[1] = asData[55].Trim();
            mbParse(asData[57], ref netAmountForeignCurrency[1]);
            mbParse(asData[59], ref taxAmountForeignCurrency[1]);
            mbParse(asData[61], ref netAmountInternalCurrency[1]);
            mbParse(asData[63], ref taxAmountInternalCurrency[1]);

            taxKey[2] = asData[65].Trim();
            mbParse(asData[67], ref netAmountForeignCurrency[2]);
            mbParse(asData[69], ref taxAmountForeignCurrency[2]);
            mbParse(asData[71], ref netAmountInternalCurrency[2]);
            mbParse(asData[73], ref taxAmountInternalCurrency[2]);

            taxKey[3] = asData[75].Trim();
            mbParse(asData[77], ref netAmountForeignCurrency[3]);
            mbParse(asData[79], ref taxAmountForeignCurrency[3]);
            mbParse(asData[81], ref netAmountInternalCurrency[3]);
            mbParse(asData[83], ref taxAmountInternalCurrency[3]);

            taxKey[4] = asData[85].Trim();
            mbParse(asData[87], ref netAmountForeignCurrency[4]);
            mbParse(asData[89], ref taxAmountForeignCurrency[4]);
            mbParse(asData[91], ref netAmountInternalCurrency[4]);
            mbParse(asData[93], ref taxAmountInternalCurrency[4]);

            taxKey[5] = asData[95].Trim();
            mbParse(asData[97], ref netAmountForeignCurrency[5]);
            mbParse(asData[99], ref taxAmountForeignCurrency[5]);
            mbParse(asData[101], ref netAmountInternalCurrency[5]);
            mbParse(asData[103], ref taxAmountInternalCurrency[5]);

            taxKey[6] = asData[105].Trim();
            mbParse(asData[107], ref netAmountForeignCurrency[6]);
            mbParse(asData[109], ref taxAmountForeignCurrency[6]);
            mbParse(asData[111], ref netAmountInternalCurrency[6]);
            mbParse(asData[113], ref taxAmountInternalCurrency[6]);

            taxKey[7] = asData[115].Trim();
            mbParse(asData[117], ref netAmountForeignCurrency[7]);
            mbParse(asData[119], ref taxAmountForeignCurrency[7]);
            mbParse(asData[121], ref netAmountInternalCurrency[7]);
            mbParse(asData[123], ref taxAmountInternalCurrency[7]);

            taxKey[8] = asData[125].Trim();
            mbParse(asData[127], ref netAmountForeignCurrency[8]);
            mbParse(asData[129], ref taxAmountForeignCurrency[8]);
            mbParse(asData[131], ref netAmountInternalCurrency[8]);
            mbParse(asData[133], ref taxAmountInternalCurrency[8]);

            taxKey[9] = asData[135].Trim();
            mbParse(asData[137], ref netAmountForeignCurrency[9]);
            mbParse(asData[139], ref taxAmountForeignCurrency[9]);
            mbParse(asData[141], ref netAmountInternalCurrency[9]);
            mbParse(asData[143], ref taxAmountInternalCurrency[9]);

            taxKey[10] = asData[145].Trim();
            mbParse(asData[147], ref netAmountForeignCurrency[10]);
            mbParse(asData[149], ref taxAmountForeignCurrency[10]);
            mbParse(asData[151], ref netAmountInternalCurrency[10]);
            mbParse(asData[153], ref taxAmountInternalCurrency[10]);

            taxKey[11] = asData[155].Trim();
            mbParse(asData[157], ref netAmountForeignCurrency[11]);
            mbParse(asData[159], ref taxAmountForeignCurrency[11]);
            mbParse(asData[161], ref netAmountInternalCurrency[11]);
            mbParse(asData[163], ref taxAmountInternalCurrency[11]);

            taxKey[12] = asData[165].Trim();
            mbParse(asData[167], ref netAmountForeignCurrency[12]);
            mbParse(asData[169], ref taxAmountForeignCurrency[12]);
            mbParse(asData[171], ref netAmountInternalCurrency[12]);
            mbParse(asData[173], ref taxAmountInternalCurrency[12]);

            // For each key, the first block with a non-zero foreign net amount sets the rate.
            // Later duplicates are ignored, and zero-net blocks are skipped, which avoids dividing
            // by zero. Example: net 100.00 and tax 19.00 give 0.19.
            for (int i = 0; i <= 12; i++)
            {
                if (!TaxRates.ContainsKey(taxKey[i]))
                {
                    if (netAmountForeignCurrency[i] != 0)
                        TaxRates.Add(taxKey[i], taxAmountForeignCurrency[i] / netAmountForeignCurrency[i]);
                }
            }

            // Only the exact value "S" sets the payment lock; anything else leaves it false.
            paymentLock = asData[175] == "S";
            mItems = new List<BaseItem>();
            // Built from the raw condition and payment-type strings; glCreateSessionPos resolves
            // it to an id later.
            condition = new PaymentCondition(sPaymentCondition, paymentTyp);
            return true;
        }

        /// <summary>
        /// Builds and saves one booking position for this record. The booking date is chosen first
        /// because the session and period lookup depend on it. A session id of 0 ends the method
        /// with 0. The remaining steps resolve the supplier, assign sides, attach splits, apply
        /// template values, add the open item and save. The result is the saved position id, or 0
        /// if saving fails.
        /// </summary>
        public int glCreateSessionPos(ClientInfo oClientInfo, string sSessionDesc, int lBookingJournalID, ref int lSessionID, bool bConvertNumber, int lAccountNumberLength, int lTemplateID, int lBookingDate, DateTime dtBookingDate)
        {
            int lPeriod = 0;
            // The passed date is replaced according to lBookingDate: 1 selects the order date, 0
            // the value date, and any other value keeps dtBookingDate.
            dtBookingDate = getBookingDate(lBookingDate, dtBookingDate);
            // lPeriod is filled by this call and written to the position as its booking period
            // just before saving.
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
            // Reads the supplier id stored for this account code and division in the mapping
            // table; 0 means no mapped id was found.
            int lRefId = DataMethods.glGetDBValuePQ(oClientInfo, "SupplierID", "tdSNCSuppliers", sWhere, p);
            //add mapping if account number not found in supplier table
            if (lRefId == 0)
            {
                if (bConvertNumber)
                {
                    // With conversion enabled, the account code is converted to a base supplier
                    // number and looked up in the supplier master table. An empty conversion
                    // result leaves lRefId at 0.
                    string sSupplierNumber = msGetBaseNumber(oClientInfo, "Suppliers", accountNumber);
                    if (!IsNullOrEmpty(sSupplierNumber))
                        lRefId = DataMethods.glGetDBValuePQ(oClientInfo, "SupplierID", "tdSuppliers", "SupplierNumber=@Account", new QueryParams("Account", sSupplierNumber));
                }
                // The same parameter set now also carries SupplierID, so the existence check,
                // update and insert share the Account and DivisionNr values of the first lookup.
                p.AddParamInt("SupplierID", lRefId);
                if (DataMethods.gbDBExistsPQ(oClientInfo, "1", "tdSNCSuppliers", sWhere, p))
                {
                    // An existing mapping row is overwritten only when a real id was found, so a
                    // zero id does not replace a stored one.
                    if (lRefId > 0)
                        DataMethods2.glDBUpdatePQ(oClientInfo, "tdSNCSuppliers", "SupplierID=@SupplierID", sWhere, p);
                }
                else
                {
                    try
                    {
                        // The row is inserted even when lRefId is 0. A failed insert is logged,
                        // and the booking continues.
                        DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdSNCSuppliers (Code,SupplierID,DivisionNr) VALUES (@Account,@SupplierID,@DivisionNr)", p);
                    }
                    catch (Exception ex) //not bad - we only need it for statistics
                    { oClientInfo.LogSysEvent(ex.Message); }
                }
            }
            bool bDebit = false;
            // bDebit becomes true only when the first booking text is "1" or "2" and the foreign
            // gross amount is positive. Any other text, or a zero or negative amount, keeps it
            // false.
            switch (bookingText1)
            {
                case "1":
                    bDebit = grossAmountFC > 0;
                    break;
                case "2":
                    bDebit = grossAmountFC > 0;
                    break;
            }

            int lDebitType = 1;
            int lCreditType = 1;
            int lDebitAcc = 0;
            int lCreditAcc = 0;
            // When bDebit is set, the supplier goes on the debit side with account type 3;
            // otherwise it goes on the credit side. The other side keeps type 1 and account 0 so
            // that a single split's account can fill it.
            if (bDebit)
            {
                lDebitAcc = lRefId;
                lDebitType = 3;
            }
            else
            {
                lCreditType = 3;
                lCreditAcc = lRefId;
            }
            oPos.oMember.set_Prop(SessionPos.Properties.DebitAccount, lDebitAcc);
            oPos.oMember.set_Prop(SessionPos.Properties.CreditAccount, lCreditAcc);
            oPos.oMember.set_Prop(SessionPos.Properties.DebitAccountType, lDebitType);
            oPos.oMember.set_Prop(SessionPos.Properties.CreditAccountType, lCreditType);
            oPos.oMember.set_Prop(SessionPos.Properties.BookingAmount, grossAmountFC);
            List<SessionPosSplit> lstSplits = new List<SessionPosSplit>();
            // Every item must be an Expenditure, or the cast in this loop throws. Each item gets
            // the shared tax-rate table, the account number length and the net flag.
            foreach (Expenditure item in mItems)
                lstSplits.AddRange(item.mGetSplits(oClientInfo, TaxRates, lAccountNumberLength, this.bNetto));

            // With exactly one split, its account fills the debit side when that side is 0,
            // otherwise the credit side. The tax amount is gross minus net (119.00 - 100.00 =
            // 19.00). A cost-accounting entry with the split's cost center and objective is added
            // only if bInitCreation succeeds. With no splits, this whole block and the next are
            // skipped.
            if (lstSplits.Count == 1)
            {
                SessionPosSplit oSplit = lstSplits[0];
                if (oPos.oMember.get_lProp(SessionPos.Properties.DebitAccount, 0) == 0)
                    oPos.oMember.set_Prop(SessionPos.Properties.DebitAccount, oSplit.oMember.get_lProp(SessionPosSplit.Properties.AccountID, 0));
                else
                    oPos.oMember.set_Prop(SessionPos.Properties.CreditAccount, oSplit.oMember.get_lProp(SessionPosSplit.Properties.AccountID, 0));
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
                // The target is the foreign net or gross amount, depending on bNetto. Each split's
                // amount is subtracted from it, so what remains is the rounding difference.
                decimal dBookingAmount = this.bNetto ? netAmountFC : grossAmountFC;

                SessionPosSplit oSplitMaxValue = null;
                // Every split is added to the position. Along the way, the loop tracks the split
                // with the largest amount, or the most negative one when the gross amount is
                // negative. Comparisons are strict, so ties keep the earlier split.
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
                // A remainder smaller than 0.02 in absolute value is added to the tracked split.
                // Example: target 100.00 with splits 33.33, 33.33 and 33.33 leaves 0.01, so the
                // first split becomes 33.34. A remainder of 0.02 or more is left unchanged.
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
            // Template values are applied only after both account sides are set. An open-item type
            // still 0 afterwards defaults to creation.
            oPos.bInitTemplateValuesFromAccounts(oClientInfo);
            if (oPos.oMember.get_lProp(SessionPos.Properties.OpenItemType, 0) == 0)
            {
                oPos.oMember.set_Prop(SessionPos.Properties.OpenItemType, (int)wfEnumOpenItemTypes.wfEnumOpenItemTypeCreation);
            }
            SessionPosOpenItem oOpenItem = new SessionPosOpenItem();
            oOpenItem.bInitCreation(oClientInfo, oPos);
            oOpenItem.oMember.set_Prop(SessionPosOpenItem.Properties.OpenItemNumber, openItemNumber);
            // A payment condition id of 0 means none was resolved, and the open item keeps its
            // initial condition.
            int lCondId = condition.mlGetPaymentCondition(oClientInfo);
            if (lCondId != 0)
            {
                oOpenItem.bSetPaymentCondition(oClientInfo, lCondId);
            }
            // The paid amount is the foreign gross amount for type 2 and its negation for type 4,
            // so a gross of -50.00 with type 4 gives 50.00. Other types leave it unset.
            if (oPos.oMember.get_lProp(SessionPos.Properties.OpenItemType, 0) == 2) //Rechnung
            {
                oOpenItem.oMember.set_Prop(SessionPosOpenItem.Properties.PayedAmount, this.grossAmountFC);
            }
            else if (oPos.oMember.get_lProp(SessionPos.Properties.OpenItemType, 0) == 4)   //Gutschrift
            {
                oOpenItem.oMember.set_Prop(SessionPosOpenItem.Properties.PayedAmount, -this.grossAmountFC);
            }
            oOpenItem.oMember.set_Prop(SessionPosOpenItem.Properties.ValutaDate, valutaDate);
            oPos.oOpenItems.bAdd(oOpenItem, -1);
            oPos.oMember.set_Prop(SessionPos.Properties.DocumentDate, orderDate);
            oPos.oMember.set_Prop(SessionPos.Properties.DocumentNumber, orderNumber);
            oPos.oMember.set_Prop(SessionPos.Properties.DocumentNumber2, openItemNumber);
            // When both parts are empty the joined text is a single space, which counts as
            // whitespace, so no booking text is set. "Rent" and "" give "Rent ", which is kept.
            string s = String.Join(" ", bookingText2, bookingReference);
            if (!IsNullOrWhiteSpace(s))
            {
                oPos.oMember.set_Prop(SessionPos.Properties.BookingText, s);
            }
            oPos.oMember.set_Prop(SessionPos.Properties.BookingDate, dtBookingDate);
            oPos.oMember.set_Prop(SessionPos.Properties.BookingPeriod, lPeriod);
            // Only the foreign part of the currency unit is stored on the position, together with
            // the parsed rate.
            oPos.oMember.set_Prop(SessionPos.Properties.CurrUnit, sForeignCurrency);
            oPos.oMember.set_Prop(SessionPos.Properties.CurrRate, currRate);
            if (oPos.bSave(oClientInfo))
                return oPos.oMember.get_lProp(SessionPos.Properties.PosID, 0);
            else
                return 0;
        }

        /// <summary>
        /// Reads orderDate and valutaDate, so its result is meaningful only after gbInit. Values of
        /// lBookingDate other than 0 or 1 pass the caller's date through.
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
        /// Returns the list reference itself, so entries the caller adds through it are the ones
        /// glCreateSessionPos later turns into splits.
        /// </summary>
        public List<BaseItem> Items()
        {
            return mItems;
        }
    }
}
