/*
 * Turns import records, already split into string arrays, into bookings, payment-condition lookups
 * and tax-key lookups. Revenue reads an "RAE40" record into nine tax-key/amount groups and builds
 * one booking split per nonzero group. SHBooking reads an "SH40" record and saves one session
 * position between its two accounts. PaymentCondition decodes a fixed-width condition string and
 * searches tdPaymentConditions for a matching condition ID. Tax resolves an import tax code for a
 * division. Both record classes read only odd indexes, with index 1 holding the record type, and
 * gbInit must have returned true before their other methods run, since it fills every field they
 * read.
 */
using dorrador.TalsaLor.Accounting.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Linq.Expressions;

namespace dorrador.TalsaLor.Accounting.AccountingImport
{
    /// <summary>
    /// Import von Konten®Bilanz Umsatzzahlen
    /// </summary>
    public class Revenue : BaseItem
    {
        /// <summary>
        /// Trimmed account text from the record; each split resolves it to an account ID together
        /// with that split's tax key.
        /// </summary>
        private string account;

        private string accountFlag;

        /// <summary>
        /// Nine parallel slots: slot i of taxKey belongs to slot i of both amount arrays, all
        /// filled by gbInit.
        /// </summary>
        private string[] taxKey = new string[9];

        private decimal[] netAmountForeignCurrency = new decimal[9];

        private decimal[] netAmountInternalCurrency = new decimal[9];

        /// <summary>
        /// Builds the booking splits for this record by passing each of the nine slots to
        /// mAddSplit, which drops zero amounts, so the list can hold anywhere from zero to nine
        /// splits. Only the foreign-currency net amounts are booked here.
        /// </summary>
        internal System.Collections.Generic.List<SessionPosSplit> mGetSplits(ClientInfo oClientInfo, Dictionary<string, decimal> TaxRates, int lAccountNumberLength, bool bNetto)
        {
            System.Collections.Generic.List<SessionPosSplit> oSplits = new System.Collections.Generic.List<SessionPosSplit>();

            for (int i = 0; i <= 8; i++)
                mAddSplit(oClientInfo, netAmountForeignCurrency[i], taxKey[i], TaxRates, oSplits, lAccountNumberLength, bNetto);
            return oSplits;
        }



        /// <summary>
        /// Adds one split for a single tax-key slot: it resolves account and tax key, computes the
        /// tax amount and sets BookingAmount as net or gross depending on bNetto.
        /// </summary>
        private void mAddSplit(ClientInfo oClientInfo, decimal cAmount, string sTaxKey, Dictionary<string, decimal> TaxRates, System.Collections.Generic.List<SessionPosSplit> oSplits, int lAccountNumberLength, bool bNetto)
        {
            // Empty slots parse to zero and produce no split.
            if (cAmount == Decimal.Zero)
                return;
            SessionPosSplit oSplit = new SessionPosSplit();
            // The tax key is passed along with the account, so the same account text can resolve
            // to different account IDs per slot.
            int lAccountID = mlGetAccountID(oClientInfo, account, lAccountNumberLength, sTaxKey);
            oSplit.oMember.set_Prop("AccountID", lAccountID);
            oSplit.bInitCostAcc(oClientInfo);
            // A tax lookup result of 0 leaves the split's own default tax-key initialisation in
            // place instead of setting TaxKey.
            int lTax = mlGetTax(oClientInfo, sTaxKey);
            if (lTax == 0)
                oSplit.bInitTaxKey(oClientInfo);
            else
                oSplit.oMember.set_Prop("TaxKey", lTax);
            decimal tax_rate;
            decimal cTaxAmount;
            // A rate from TaxRates is a factor, not a percent: an amount of 100 with a rate of
            // 0.19 gives 19. Keys missing from the dictionary fall back to the tax calculation for
            // the looked-up tax key.
            if (TaxRates.TryGetValue(sTaxKey, out tax_rate))
                cTaxAmount = cAmount * tax_rate;
            else
                cTaxAmount = dorrador.Sys.Main.Tax.gcGetTaxValue2(oClientInfo, lTax, cAmount, true);
            // Math.Round with two places uses banker's rounding, so 0.125 becomes 0.12 and 0.135
            // becomes 0.14.
            cTaxAmount = Math.Round(cTaxAmount, 2);
            // With bNetto the amount is booked as given; otherwise the tax is added, so 100 at
            // 0.19 books 119. TaxAmount is 19 in both cases.
            if (bNetto)
            {
                oSplit.oMember.set_Prop("BookingAmount", cAmount);
            }
            else
            {
                oSplit.oMember.set_Prop("BookingAmount", cAmount + cTaxAmount);
            }
            oSplit.oMember.set_Prop("TaxAmount", cTaxAmount);
            oSplits.Add(oSplit);
        }


        

        /// <summary>
        /// Fills the fields from one record and returns false, leaving them untouched, when the
        /// record is too short or not of type "RAE40".
        /// </summary>
        internal bool gbInit(string[] asData)
        {
            // (9*3+1+3)*2 is 62, so indexes up to 61, the last one read, exist.
            if (asData.Length < (9 * 3 + 1 + 3) * 2 || asData[1] != "RAE40")
                return false;

            id = asData[1];
            account = asData[3].Trim();
            accountFlag = asData[5];
            accountingArea = asData[7];
            // Each group takes three odd indexes starting at 9 + 6k for k from 0 to 8: tax key,
            // foreign net amount, internal net amount. The last group reads 57, 59 and 61.
            taxKey[0] = asData[9].Trim();
            mbParse(asData[11], ref netAmountForeignCurrency[0]);
            mbParse(asData[13], ref netAmountInternalCurrency[0]);
            taxKey[1] = asData[15].Trim();
            mbParse(asData[17], ref netAmountForeignCurrency[1]);
            mbParse(asData[19], ref netAmountInternalCurrency[1]);
            taxKey[2] = asData[21].Trim();
            mbParse(asData[23], ref netAmountForeignCurrency[2]);
            mbParse(asData[25], ref netAmountInternalCurrency[2]);
            taxKey[3] = asData[27].Trim();
            mbParse(asData[29], ref netAmountForeignCurrency[3]);
            mbParse(asData[31], ref netAmountInternalCurrency[3]);
            taxKey[4] = asData[33].Trim();
            mbParse(asData[35], ref netAmountForeignCurrency[4]);
            mbParse(asData[37], ref netAmountInternalCurrency[4]);
            taxKey[5] = asData[39].Trim();
            mbParse(asData[41], ref netAmountForeignCurrency[5]);
            mbParse(asData[43], ref netAmountInternalCurrency[5]);
            taxKey[6] = asData[45].Trim();
            mbParse(asData[47], ref netAmountForeignCurrency[6]);
            mbParse(asData[49], ref netAmountInternalCurrency[6]);
            taxKey[7] = asData[51].Trim();
            mbParse(asData[53], ref netAmountForeignCurrency[7]);
            mbParse(asData[55], ref netAmountInternalCurrency[7]);
            taxKey[8] = asData[57].Trim();
            mbParse(asData[59], ref netAmountForeignCurrency[8]);
            mbParse(asData[61], ref netAmountInternalCurrency[8]);
            return true;
        }



    }


    /// <summary>
    /// Eine Zahlungskonditon nach Formel zerlegen
    /// </summary>
    public class PaymentCondition
    {
        private int lCashDiscountDuration1; //wird für das Skonto auf den Netto betrag betrag benötigt 
                                            //wenn die ausgangsrechnung nur skonto auf die FRIST2ARELEVANT bzw TEILBETRAG1RELEVANT ist
        private int lCashDiscountDuration2;
        private int lPaymentTarget; // Tage nach der Buchung
        private decimal cCashDiscountPercent1;
        private decimal cCashDiscountPercent2;
        private string sCollectionTypeID;
        /// <summary>
        /// Stays false unless the condition string has one of the two accepted lengths and every
        /// part of it parses.
        /// </summary>
        private bool bParsed = false;
        public bool Parsed { get { return bParsed; } }
        public string CollectionTypeID { get { return sCollectionTypeID; } }
        public int CashDiscountDuration1 { get { return lCashDiscountDuration1; } }
        public int CashDiscountDuration2 { get { return lCashDiscountDuration2; } }
        public int PaymentTarget { get { return lPaymentTarget; } }
        public decimal CashDiscountPercent1 { get { return cCashDiscountPercent1; } }
        public decimal CashDiscountPercent2 { get { return cCashDiscountPercent2; } }

        /// <summary>
        /// 3+4+3+4+3+3 Zeichen für Skonto und Frist
        /// 3+3+3+3+3+3 Zeichen - wird von KÜBest generiert. 
        /// </summary>
        public PaymentCondition(string sCondition, string sPaymentTyp)
        {
            // Payment types other than "0", "1" and "2" leave the collection type empty, so the
            // lookup then matches on terms alone.
            switch (sPaymentTyp)
            {
                case "0": sCollectionTypeID = "Rechnung"; break;
                case "1": sCollectionTypeID = "Einzug"; break;
                case "2": sCollectionTypeID = "Nachnahme"; break;
                default: sCollectionTypeID = ""; break;
            }

            // auch wenn das Stringfeld leer ist, ist die PaymentCondition erfolgreich "geparsed"
            if (!String.IsNullOrEmpty(sCondition))
            {
                int iL = sCondition.Length;
                // For example "01000020200001030" gives discount days 10 and 20, discount percents
                // 2 and 1, and a payment target of 30 days. Any length other than 17 or 15 leaves
                // Parsed false. Because && stops at the first failed parse, fields before that
                // point may still hold parsed values.
                if (iL == 17)   // Skonto in Prozent mit 4 Stellen
                    bParsed = Int32.TryParse(sCondition.Substring(0, 3), out lCashDiscountDuration1)
                                && Decimal.TryParse(sCondition.Substring(3, 4), out cCashDiscountPercent1)
                                && Int32.TryParse(sCondition.Substring(7, 3), out lCashDiscountDuration2)
                                && Decimal.TryParse(sCondition.Substring(10, 4), out cCashDiscountPercent2)
                                && Int32.TryParse(sCondition.Substring(14, 3), out lPaymentTarget);
                else if (iL == 15) // Skonto in Prozent mit 3 Stellen - kommt von KÜBest so wenn sell_gross_flag auf 1 ist
                    bParsed = Int32.TryParse(sCondition.Substring(0, 3), out lCashDiscountDuration1)
                                && Decimal.TryParse(sCondition.Substring(3, 3), out cCashDiscountPercent1)
                                && Int32.TryParse(sCondition.Substring(6, 3), out lCashDiscountDuration2)
                                && Decimal.TryParse(sCondition.Substring(9, 3), out cCashDiscountPercent2)
                                && Int32.TryParse(sCondition.Substring(12, 3), out lPaymentTarget);
                // The division runs only after a full parse, so a percent of 2 is stored as 0.02.
                if (bParsed)
                {
                    cCashDiscountPercent1 /= 100m;// in meinen Zahlungskonditionen steht der Skontofaktor im Bereich 0-1 und nicht 0-100.
                    cCashDiscountPercent2 /= 100m;
                }
            }
        }

        /// <summary>
        /// nachschlagen, ob die Zahlungskondition schon da ist.
        /// </summary>
        internal int mlGetPaymentCondition(ClientInfo oClientInfo)
        {
            // 0 is the result when nothing is parsed, when all terms are zero, or when no row
            // matches.
            int lRes = 0;
            if (bParsed)
            {
                // A condition whose target, days and percents are all zero is not looked up at
                // all.
                if (lPaymentTarget != 0
                    || cCashDiscountPercent1 != 0m
                    || cCashDiscountPercent2 != 0m
                    || lCashDiscountDuration1 != 0
                    || lCashDiscountDuration2 != 0)
                {
                    // Whole-number days and target are written into the clause as text, while the
                    // decimal percents go in as parameters.
                    StringBuilder oSBAnd = new StringBuilder();
                    oSBAnd.Append("PaymentTarget=" + lPaymentTarget.ToString());
                    oSBAnd.Append(" AND ");
                    oSBAnd.Append("((CashDiscountPercent1=@CashDiscountPercent1");
                    oSBAnd.Append(" AND CashDiscountDuration1=" + lCashDiscountDuration1.ToString());
                    oSBAnd.Append(" AND CashDiscountPercent2=@CashDiscountPercent2");
                    oSBAnd.Append(" AND CashDiscountDuration2=" + lCashDiscountDuration2.ToString());
                    // The second branch matches a stored condition whose two discount tiers are in
                    // the opposite order, for example 20 days at 1% followed by 10 days at 2%.
                    oSBAnd.Append(") OR (");
                    oSBAnd.Append("CashDiscountPercent1=@CashDiscountPercent2"); // achtung hier sind jetzt die Param umgedreht, weil über kreuz geprüft wird.
                    oSBAnd.Append(" AND CashDiscountDuration1=" + lCashDiscountDuration2.ToString());
                    oSBAnd.Append(" AND CashDiscountPercent2=@CashDiscountPercent1");
                    oSBAnd.Append(" AND CashDiscountDuration2=" + lCashDiscountDuration1.ToString());
                    oSBAnd.Append("))");
                    string sAnd = oSBAnd.ToString();
                    QueryParams pCondition = new QueryParams("CashDiscountPercent1", cCashDiscountPercent1);
                    pCondition.AddParamCurr("CashDiscountPercent2", cCashDiscountPercent2);
                    // With a collection type the lookup first requires that type too; a zero
                    // result falls through to the same lookup without it.
                    if (!string.IsNullOrEmpty(sCollectionTypeID))
                    {
                        pCondition.AddParamString("CollectionType", sCollectionTypeID);
                        lRes = DataMethods.glGetDBValuePQ(oClientInfo, "ConditionID",
                                                            "tdPaymentConditions",
                                                            Extensions.gsClauseAnd(sAnd, "CollectionType=@CollectionType"),
                                                            pCondition);
                        if (lRes != 0)
                            return lRes;
                    }

                    // This search uses the same parameters, and a CollectionType parameter that
                    // was added earlier simply goes unused by this clause.
                    lRes = DataMethods.glGetDBValuePQ(oClientInfo, "ConditionID",
                                                        "tdPaymentConditions",
                                                        sAnd,
                                                        pCondition);
                }
            }
            return lRes;
        }

    }


    /// <summary>
    /// Die "SH" Buchungszeile nach der Meta-Zerlegung
    /// </summary>
    class SHBooking : BaseItem, IOpenItem
    {
        /// <summary>
        /// Created empty by gbInit and returned as is by Items; nothing in this class adds to it.
        /// </summary>
        List<BaseItem> mItems;
        string accountS;
        string accountH;
        string orderNumber;
        DateTime orderDate;
        string bookingText1;
        string bookingText2;

        /// <summary>
        /// Holds either one three-letter code or two codes run together, foreign code first.
        /// </summary>
        string currUnit;
        double referenceUnit;
        int currUnitDecimal;

        string taxKey;
        string taxType;

        decimal currRate;

        decimal grossAmountFC;
        decimal taxAmountFC;
        decimal grossAmountIC;
        decimal taxAmountIC;

        string sForeignCurrency;
        string sInternalCurrency;

        /// <summary>
        /// Fills the fields from one record and returns false, leaving them untouched, when the
        /// record has fewer than 36 entries or is not of type "SH40". Both account numbers are
        /// padded through msFormatNumber to width 10.
        /// </summary>
        public bool gbInit(string[] asData)
        {
            // pruefe die Anzahl der Parameter
            if (asData.Length < 18 * 2 || asData[1] != "SH40")
                return false;

            id = asData[1];                                 // 16 SH40
            accountS = msFormatNumber(asData[3].Trim(), 10);      // 18-30 (13) Zahler
            accountH = msFormatNumber(asData[5].Trim(), 10);      // 32-44 (13) Empfaecher
            orderNumber = asData[7];                        // 46-57 (12) Belegnummer
            mbParse(asData[9], ref orderDate);              // 59-68 (10) Belegdatum
            bookingText1 = asData[11];                      // 70-99 (30) Belegtext
            bookingText2 = asData[13];                      // 109-136 (30) Belegtext 2
            accountingArea = asData[15];                    // 138-145 (8) Kontenbezeichnung

            currUnit = asData[17];                         // 147-147 (1) Waehrungsschluessel
            // Any length other than 3 or 6 leaves both currency codes null, and a null CurrUnit is
            // then written to the position.
            switch (currUnit.Length )                       // einheitlicher Waehrungscode am DATEV Import erforderlich, 
            { case 3: sForeignCurrency = currUnit; sInternalCurrency = currUnit;    break;
                case 6: // Status 9999 Export vom Metafile 
                    sForeignCurrency = currUnit.Substring(0,3);
                    sInternalCurrency= currUnit.Substring(3,3);
                    break;
            }

            referenceUnit = mcGetReferenceUnit(asData[19]);// 149-156 (2) Basisumrechnungskurs
            mbParse(asData[21], ref currUnitDecimal);      // 158-159 (2) Nachkommastellen
            
            taxKey = asData[23].Trim();                    // 161-164 (4) Steuerschluessel
            taxType = asData[25].Trim();                   // 166-180(15) Steuerart

            mbParse(asData[27], ref currRate);             // 182-189 (8) Waehrungskurs

            mbParse(asData[29], ref grossAmountFC);        // 191-204 (14) Brutto-Fremdwaehrung
            mbParse(asData[31], ref taxAmountFC);          // 206-219 (14) Steuer-Fremdwaehrung
            mbParse(asData[33], ref grossAmountIC);        // 221-234 (14) Brutto-Inlandswaehrung
            mbParse(asData[35], ref taxAmountIC);          // 236-249 (14) Steuer-Inlandswaehrung
            mItems = new List<BaseItem>();
            return true;
        }

       

        /// <summary>
        /// Saves one booking position for this record and returns its PosID, or 0 when no session
        /// is found or the save fails. lSessionID is passed back to the caller through ref even if
        /// the save later fails.
        /// </summary>
        public int glCreateSessionPos(ClientInfo oClientInfo, string sSessionDesc, int lBookingJournalID, ref int lSessionID, bool bConvertNumber, int lAccountNumberLength, int lTemplateID, int lBookingDate, System.DateTime dtBookingDate)
        {
            int lPeriod = 0;
            // The session is looked up for the chosen booking date, and the same call supplies the
            // period that is written to the position.
            dtBookingDate = getBookingDate(lBookingDate, dtBookingDate);
            lSessionID = Methods.glGetSessionId(oClientInfo, DivisionId, sSessionDesc, dtBookingDate, lBookingJournalID, ref lPeriod);
            if (lSessionID == 0)
                return 0;

            SessionPos oSP = new SessionPos();
            oSP.bInit();
            oSP.oMember.set_Prop("SessionID", lSessionID);
            oSP.oMember.set_Prop("DivisionNr", DivisionId);
            oSP.oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
            oSP.oMember.set_Prop("BookingJournalID", lBookingJournalID);

            // accountH, the receiving account, is booked as credit and accountS, the paying
            // account, as debit, both as open-item accounts.
            oSP.oMember.set_Prop("CreditAccount", mlGetAccountID(oClientInfo, accountH, lAccountNumberLength, null));
            oSP.oMember.set_Prop("CreditAccountType", (int)wfEnumFinanceDocType.wffdtOpenItem);
            oSP.oMember.set_Prop("DebitAccountType", (int)wfEnumFinanceDocType.wffdtOpenItem);
            oSP.oMember.set_Prop("DebitAccount", mlGetAccountID(oClientInfo, accountS, lAccountNumberLength, null));

            // Amounts are taken in foreign currency, matching the CurrUnit and CurrRate that are
            // set at the end.
            oSP.oMember.set_Prop("BookingAmount", grossAmountFC);

            int lTax = mlGetTax(oClientInfo, taxKey);
            if (lTax != 0)
                oSP.oMember.set_Prop("TaxKey", lTax);
            else
                oSP.bInitTaxKey(oClientInfo);

            oSP.oMember.set_Prop("TaxAmount", taxAmountFC);

            // Runs after accounts, amount and tax are set. Document date, number and booking text
            // come later, so these properties end up holding the record's values.
            oSP.bInitTemplateValuesFromAccounts(oClientInfo);

            oSP.oMember.set_Prop("DocumentDate", orderDate);
            oSP.oMember.set_Prop("DocumentNumber", orderNumber);
            // string.Join keeps the separator, so two empty texts give " ", which is skipped,
            // while "A" with an empty second text gives "A " with a trailing space.
            string sBookingText = string.Join(" ", bookingText1, bookingText2);
            if (!string.IsNullOrWhiteSpace(sBookingText))
            {
                oSP.oMember.set_Prop("BookingText", sBookingText);
            }

            oSP.bAddDefaultCostAcc(oClientInfo);

            oSP.oMember.set_Prop("BookingDate", dtBookingDate);
            oSP.oMember.set_Prop("BookingPeriod", lPeriod);

            oSP.oMember.set_Prop("CurrUnit", sForeignCurrency);
            oSP.oMember.set_Prop("CurrRate", currRate);
            // PosID is read only after a successful save; a failed save returns 0.
            return oSP.bSave(oClientInfo, false, true) == true ? oSP.oMember.get_lProp("PosID", 0) : 0;
        }

        /// <summary>
        /// Uses the record's document date when the chosen booking-date mode is the order date; any
        /// other mode keeps the date passed in.
        /// </summary>
        private DateTime getBookingDate(int lBookingDate, System.DateTime dtBookingDate)
        {
            return lBookingDate == (int)wfEnumKBestImportBookingDateType.wfekitOrderDate
                ? orderDate
                : dtBookingDate;
        }

        public List<BaseItem> Items()
        {
            return mItems;
        }
    }



    /// <summary>
    /// Holds a resolved tax key and the foreign-currency net amount for one tax code.
    /// </summary>
    public class Tax
    {
        private int mlTaxKey;
        public int lTaxKey { get { return mlTaxKey; } }

        private decimal mcNetAmountForeignCurrency; // Netto-Wert in Fremdwhrung
        public decimal netAmountForeignCurrency { get { return mcNetAmountForeignCurrency; } }
        private decimal mcTaxAmountForeignCurrency;
        private decimal mcNetAmountInternalCurrency;
        private decimal mcTaxAmountInternalCurrency;

        public Tax(ClientInfo oClientInfo, string taxKey, decimal netAmountForeignCurrency, int lDivisionNr)
        {
            // Resolves the code for the given division; an empty or null code gives 0.
            mlTaxKey = mlGetTax(oClientInfo, taxKey, lDivisionNr);
            mcNetAmountForeignCurrency = netAmountForeignCurrency;
        }

        private int mlGetTax(ClientInfo oClientInfo, string sCode, int lDivisionNr)
        {
            if (!string.IsNullOrEmpty(sCode))
            {
                QueryParams oParams = new QueryParams("DivisionNr", lDivisionNr);

                oParams.AddParamString("Code", sCode);
                // BookingTemplateID=-1 limits the match to codes not tied to a booking template.
                return DataMethods.glGetDBValuePQ(oClientInfo, "TaxKey", "tdBookingImportTaxCodes",
                    "BookingTemplateID=-1 AND DivisionNr=@DivisionNr" + " AND Code=@Code", oParams);
            }
            return 0;
        }
    }



}
