/*
 * Builds and checks stored VAT advance declarations for a month or a quarter.
 * gbExistsVATDeclaration and glCreateVATDeclaration both read the VATDeclaration_AllDivisions and
 * VATDeclaration_VATDeclarationInterval properties. Division 0 stands for all divisions, and
 * interval 1 selects quarters while any other value selects months. glCreateVATDeclaration writes
 * a header row into tdVATDeclarationList and then fills tdVATDeclarationListPos in two passes over
 * tdVATDeclarationPos: positions without CalcPosNr get booking totals from
 * gcGetVATDeclarationAmount, and positions with CalcPosNr are computed afterwards from
 * gcGetVATAmount or from amounts the first pass already stored. Errors and warnings are added to
 * oClientInfo.oErrors rather than thrown.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Accounting.Main
{
    public class VATDeclaration
    {
        /// <summary>
        /// Builds criteria for tdVATDeclarationList from year, division and either quarter or
        /// month, and returns whether any ListID matches. A zero quarter or month for the
        /// configured interval adds an error and returns false, so false does not always mean that
        /// no declaration exists.
        /// </summary>
        public static bool gbExistsVATDeclaration(ClientInfo oClientInfo, int lYear, int lQuarter, int lMonth)
        {
            /*PURPOSE: Prüfe ob es bereits eine Umsatzsteuervorandmeldung für diesen Zeitraum gibt.
            RETURNS: True wenn sie existiert, False wenn nicht*/
            int lVATDeclarationInterval;
            string sCriteria;
            int lDivisionNr = 0;

            // lDivisionNr is still 0 here, so the interval property is read for division 0 even
            // when only one division is checked.
            lVATDeclarationInterval = GeneralProperties.glGetGeneralProperty(oClientInfo, "VATDeclaration_VATDeclarationInterval", null, lDivisionNr);
            bool bAllDivisions = GeneralProperties.gbGetGeneralProperty(oClientInfo, "VATDeclaration_AllDivisions");
            // Division 0 in the criteria matches declarations made for all divisions together;
            // otherwise only the current division's declarations count.
            if (!bAllDivisions) lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;

            sCriteria = "ListYear=" + lYear.ToString() + " AND DivisionNr=" + lDivisionNr.ToString();
            // Interval 1 matches by ListQuarter and any other value by ListMonth; for example,
            // lQuarter 2 appends AND ListQuarter=2.
            if (lVATDeclarationInterval == 1)
            {
                if (lQuarter == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Ungültige Angabe für Quartal."));
                    return false;
                }
                sCriteria = sCriteria + " AND ListQuarter=" + lQuarter.ToString();
            }
            else
            {
                sCriteria = sCriteria + " AND ListMonth=" + lMonth.ToString();
                if (lMonth == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Ungültige Angabe für Monat."));
                    return false;
                }
            }

            return DataMethods.gbDBExists(oClientInfo, "ListID", "tdVATDeclarationList", sCriteria);
        }

        /// <summary>
        /// Creates a declaration and returns its new ListID, or 0 when the quarter or month for the
        /// configured interval is zero. The header row is inserted before any amounts are computed,
        /// and the second position pass reads amounts stored by the first, so the two loops must
        /// keep this order.
        /// </summary>
        public static int glCreateVATDeclaration(ClientInfo oClientInfo, int lYear, int lQuarter, int lMonth)
        {
            int lVATDeclarationInterval;
            int lDivisionNr = 0;
            bool bAllDivisions;
            bool bDontCheckPeriodClose;

            bAllDivisions = GeneralProperties.gbGetGeneralProperty(oClientInfo, "VATDeclaration_AllDivisions");
            if (!bAllDivisions) lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
            // DontCheckPeriodClose and the interval are read for lDivisionNr, which is 0 when all
            // divisions are declared together.
            bDontCheckPeriodClose = GeneralProperties.gbGetGeneralProperty(oClientInfo, "VATDeclaration_DontCheckPeriodClose", false, lDivisionNr);
            lVATDeclarationInterval = GeneralProperties.glGetGeneralProperty(oClientInfo, "VATDeclaration_VATDeclarationInterval", null, lDivisionNr);

            int lPeriodFrom;
            int lPeriodTo;
            if (lVATDeclarationInterval == 1)
            {
                if (lQuarter == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Ungültige Angabe für Quartal."));
                    return 0;
                }
                // A quarter starts at its first month and spans three consecutive period numbers.
                // Example: lQuarter 3 gives month (3-1)*3+1 = 7, so lPeriodFrom is July's period
                // and lPeriodTo is two periods later.
                lPeriodFrom = Period.glDate2Period(oClientInfo, DataTypeFunctions.DateSerial(lYear, (lQuarter - 1) * 3 + 1, 1));
                lPeriodTo = lPeriodFrom + 2;
            }
            else
            {
                if (lMonth == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Ungültige Angabe für Monat."));
                    return 0;
                }
                lPeriodFrom = Period.glDate2Period(oClientInfo, DataTypeFunctions.DateSerial(lYear, lMonth, 1));
                lPeriodTo = lPeriodFrom;
            }

            bool bNotPeriodClosed = false;
            int lPeriodNr;
            // Only the first open period is reported: the loop stops there, so one warning is
            // added even if several periods are open, and the declaration is still created.
            if (!bDontCheckPeriodClose)
            {
                for (lPeriodNr = lPeriodFrom; lPeriodNr <= lPeriodTo; lPeriodNr++)
                {
                    if (!Period.gbPeriodClosed(oClientInfo, lPeriodNr))
                    {
                        bNotPeriodClosed = true;
                        oClientInfo.oErrors.bAdd(0, StringFunctions.Replace((Dictionary.gsTranslate(oClientInfo, "Die Periode $1 ist noch nicht abgeschlossen. Die Umsatzsteuervoranmeldung ist vorläufig erstellt und kann nicht übertragen werden.")), "$1", lPeriodNr, true), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeWarning);
                        break;
                    }
                }
            }

            int lListID = RecordID.glGetNextRecordID(oClientInfo, "tdVATDeclarationList");
            // IsNotPeriodClosed is NULL when the check was skipped, -1 when an open period was
            // found and 0 when every period in the range is closed. ListMonth and ListQuarter are
            // both stored as passed, so the one not used by the interval keeps whatever the caller
            // sent.
            string sSQL = "INSERT INTO tdVATDeclarationList(ListID,DivisionNr,UserName,CreationDate,ListYear,ListMonth,ListQuarter,IsNotPeriodClosed)" +
                          " VALUES(" + lListID.ToString() + ", " + lDivisionNr.ToString() + ", " + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + ", " +
                          DataTools.gsDate2Sql(DateTime.Today) + "," + lYear.ToString() + "," + lMonth.ToString() + "," + lQuarter.ToString() +
                          "," + (bDontCheckPeriodClose ? "NULL" : bNotPeriodClosed ? "-1" : "0") + ")";
            DataMethods2.glDBExecute(oClientInfo, sSQL);

            // Start date of the first period and end date of the last one; only the second pass
            // uses them, through gcGetVATAmount.
            DateTime dtStartDate = Period.gdtPeriod2Date(oClientInfo, lPeriodFrom, true);
            DateTime dtEndDate = Period.gdtPeriod2Date(oClientInfo, lPeriodTo, false);
            bool bVATNotDue = BasicFunctions.gbGetTaxationMethodNotDue(oClientInfo, true);
            // First pass: positions without CalcPosNr, ordered by PosNr, each summed from the
            // bookings of its linked accounts. Zero amounts get no row, so later lookups find no
            // entry for those positions.
            Recordset ocrs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdVATDeclarationPos", "CalcPosNr IS NULL", "", "PosNr");
            while (!ocrs.EOF)
            {
                decimal cAmount = gcGetVATDeclarationAmount(oClientInfo, ocrs.get_Item("PosNr").sValue, lDivisionNr, lPeriodFrom, lPeriodTo, ocrs.get_Item("IsTaxPos").bValue);
                if (cAmount != 0)
                {
                    int lPosID = RecordID.glGetNextRecordID(oClientInfo, "tdVATDeclarationListPos");

                    sSQL = "INSERT INTO tdVATDeclarationListPos(PosID,ListID,VATPosNr,Amount) VALUES(" + lPosID.ToString() + "," +
                           lListID.ToString() + "," + DataTools.gsStr2Sql(ocrs.get_Item("PosNr").sValue) + "," + DataTypeFunctions.Str(cAmount) + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                }
                ocrs.MoveNext();
            }

            string sCriteria;
            // Second pass: positions with CalcPosNr. VATShowOnly positions compute tax directly
            // from journal tax rows of the CalcPosNr accounts; the others take the amount stored
            // for CalcPosNr in this list and, for tax positions, convert it with their TaxKey
            // through Tax.gcGetTaxValue2.
            ocrs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdVATDeclarationPos", "CalcPosNr IS NOT NULL", "", "PosNr");
            while (!ocrs.EOF)
            {
                decimal cAmount;
                if (ocrs.get_Item("VATShowOnly").bValue)
                {
                    cAmount = gcGetVATAmount(oClientInfo, ocrs.get_Item("PosNr").sValue, ocrs.get_Item("CalcPosNr").sValue, lDivisionNr, dtStartDate, dtEndDate, bVATNotDue);
                }
                else
                {
                    sCriteria = "ListID=" + lListID.ToString() + " AND VATPosNr=" + DataTools.gsStr2Sql(ocrs.get_Item("CalcPosNr").sValue);
                    cAmount = DataMethods.gcGetDBValue(oClientInfo, "Amount", "tdVATDeclarationListPos", sCriteria);
                    if (ocrs.get_Item("IsTaxPos").bValue) cAmount = Tax.gcGetTaxValue2(oClientInfo, ocrs.get_Item("TaxKey").lValue, cAmount, true);
                }

                if (cAmount != 0)
                {
                    int lPosID = RecordID.glGetNextRecordID(oClientInfo, "tdVATDeclarationListPos");

                    sSQL = "INSERT INTO tdVATDeclarationListPos(PosID,ListID,VATPosNr,Amount) VALUES(" + lPosID.ToString() + "," +
                           lListID.ToString() + "," + DataTools.gsStr2Sql(ocrs.get_Item("PosNr").sValue) + "," + DataTypeFunctions.Str(cAmount) + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                }
                ocrs.MoveNext();
            }

            return lListID;
        }
        
        /// <summary>
        /// Returns the tax booked on the impersonal accounts linked to sCalcPosNr, shaped by the
        /// ChangeSign and NoNegative flags of sVATPosNr. It returns 0 when sVATPosNr is not found,
        /// or when bVATNotDue is set and the position is neither a purchase nor a tax position.
        /// </summary>
        public static decimal gcGetVATAmount(ClientInfo oClientInfo, string sVATPosNr, string sCalcPosNr, int lDivisionNr, DateTime dtStartDate, DateTime dtEndDate, bool bVATNotDue)
        {
            decimal cAmount = 0;

            QueryParams oQueryParams = new QueryParams("PosNr", sVATPosNr);
            Recordset ocrs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "IsPurchasePos,ChangeSign,NoNegative,IsTaxPos", "tdVATDeclarationPos", "PosNr=@PosNr", oQueryParams);
            if (!ocrs.EOF)
            {
                bool bSignChange = ocrs.get_Item("ChangeSign").bValue;
                bool bNoNegative = ocrs.get_Item("NoNegative").bValue;
                bool bPurchasePos = ocrs.get_Item("IsPurchasePos").bValue;
                bool bIsTaxPos = ocrs.get_Item("IsTaxPos").bValue;

                if (bPurchasePos || bIsTaxPos || !bVATNotDue)
                {
                    oQueryParams.AddParamString("PosNr", sCalcPosNr);
                    // An account is linked when either its VATDeclarationPos or its
                    // AdditionalVATDeclarationPos equals sCalcPosNr.
                    ocrs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "AccountID", "tdImpersonalAccounts", "@PosNr IN(VATDeclarationPos,AdditionalVATDeclarationPos)", oQueryParams, "AccountID");

                    oQueryParams.AddParamDate("StartDate", dtStartDate);
                    // One day is added to the end date and compared with <, so bookings at any
                    // time on the last day are included.
                    oQueryParams.AddParamDate("EndDate", dtEndDate.AddDays(1));

                    string sTable1, sTable2;
                    string sCriteria;
                    sCriteria = "";
                    sTable1 = "tdBookingJournalPos jp INNER JOIN tdBookingJournalPosTax jt ON jp.PosID=jt.JournalPosID";
                    sCriteria = "jp.BookingDate>=@StartDate AND jp.BookingDate<@EndDate";
                    sCriteria = DataTools.gsClauseAnd(sCriteria, "jp.DivisionNr=" + lDivisionNr.ToString(), lDivisionNr != 0);

                    // sTable2 copies only the date and division criteria, taken before the
                    // unsplit-row filters are appended, so the split query filters on the split's
                    // own account instead.
                    sTable2 = sCriteria;
                    sTable2 = sTable2 + " AND sp.AccountID=@AccountID";

                    // Unsplit tax rows (SplitPosID 0) count when the account is the impersonal
                    // main account or the impersonal contra account; AccountType 1 is
                    // wfEnumAccountTypeImpersonal.
                    sCriteria = sCriteria + " AND jt.SplitPosID=0";
                    sCriteria = sCriteria + " AND ((jp.AccountID=@AccountID AND jp.AccountType=1) OR (jp.ContraAccountType=1 AND jp.ContraAccountID=@AccountID))";

                    string sDB2;
                    sDB2 = sTable1;
                    sDB2 = sDB2 + " INNER JOIN tdBookingSessionPos s ON jt.SessionPosID=s.PosID";
                    sDB2 = sDB2 + " INNER JOIN tdBookingSessionPosSplit sp ON jt.SplitPosID=sp.SplitPosID";

                    // Rows with no debit amount add their tax and all others subtract it. Example:
                    // credit-side tax of 190 and debit-side tax of 40 give 150.
                    string sFieldSQL = "SUM(CASE WHEN jp.DebitAmountInternal IS NULL THEN jt.TaxAmountInternal ELSE -jt.TaxAmountInternal END)";
                    while (!ocrs.EOF)
                    {
                        oQueryParams.AddParamInt("AccountID", ocrs.get_Item("AccountID").lValue);

                        // For each account the unsplit sum is added first and then the sum over
                        // session splits booked to that account.
                        cAmount += DataMethods.gcGetDBValuePQ(oClientInfo, sFieldSQL, sTable1, sCriteria, oQueryParams);
                        cAmount += DataMethods.gcGetDBValuePQ(oClientInfo, sFieldSQL, sDB2, sTable2, oQueryParams);

                        ocrs.MoveNext();
                    }

                    if (cAmount != 0)
                    {
                        // The sign change comes before the clamp. Example: a sum of 150 with
                        // ChangeSign becomes -150, and NoNegative then turns it into 0.
                        if (bSignChange) cAmount = -cAmount;
                        if (bNoNegative && cAmount < 0) cAmount = 0;
                    }
                }
            }

            return cAmount;
        }

        /// <summary>
        /// Returns the balance of the accounts linked to sVATPosNr over the period range, plus
        /// VAT-due payments for tax keys that point at this position. The result is rounded to
        /// whole units unless it is a tax position or VATDeclaration_DoNotRoundValues is set.
        /// </summary>
        public static decimal gcGetVATDeclarationAmount(ClientInfo oClientInfo, string sVATPosNr, int lDivisionNr, int lPeriodFrom, int lPeriodTo, bool bIsTaxPos)
        {
            decimal cAmount = 0;
            decimal cValue;
            DateTime dtStartDate;
            DateTime dtEndDate;
            dtStartDate = Period.gdtPeriod2Date(oClientInfo, lPeriodFrom, true);
            dtEndDate = Period.gdtPeriod2Date(oClientInfo, lPeriodTo, false);

            bool bIsPurchasePos, bLoadFromDB;
            decimal cDebitAmount = 0;
            decimal cCreditAmount = 0;
            decimal cCreditAmountInv = 0;
            int lNewDiv;

            bool bVATNotDue = BasicFunctions.gbGetTaxationMethodNotDue(oClientInfo, true);
            bIsPurchasePos = DataMethods.gbGetDBValue(oClientInfo, "IsPurchasePos", "tdVATDeclarationPos", "PosNr=" + DataTools.gsStr2Sql(sVATPosNr));
            // Purchase positions are treated as due, so their accounts are summed whatever the
            // taxation method.
            if (bIsPurchasePos) bVATNotDue = false;

            bool bAllDivisions = GeneralProperties.gbGetGeneralProperty(oClientInfo, "VATDeclaration_AllDivisions");
            if (!bAllDivisions)
                lNewDiv = oClientInfo.oClientProperties.lDivisionNr;
            else
                lNewDiv = 0;
            // lNewDiv only selects the division for the rounding property; the booking filters use
            // lDivisionNr or the client's current division.
            bool bDoNotRoundValues = GeneralProperties.gbGetGeneralProperty(oClientInfo, "VATDeclaration_DoNotRoundValues", false, lNewDiv);

            bool bChangeSign;
            // Account balances are skipped when VAT is not due, unless the position is a tax
            // position.
            if (!bVATNotDue || bIsTaxPos)
            {
                bChangeSign = DataMethods.gbGetDBValue(oClientInfo, "ChangeSign", "tdVATDeclarationPos", "PosNr=" + DataTools.gsStr2Sql(sVATPosNr));
                var ocrsAccounts = DataMethods.grsGetDBRecordset(oClientInfo, "AccountID", "tdImpersonalAccounts", DataTools.gsStr2Sql(sVATPosNr) + " IN(VATDeclarationPos,AdditionalVATDeclarationPos)", "AccountID");
                while (!ocrsAccounts.EOF)
                {
                    if (bIsPurchasePos)
                    {
                        // Purchase positions sum journal lines directly: the account as impersonal
                        // main account, dates inclusive at both ends, a contra account of type 2
                        // or 3 (debitor or creditor) and journal types 1, 2 and 12 (main debit
                        // line, main credit line, debtor/creditor cash discount line).
                        string sCriteria = "jp.AccountID=" + ocrsAccounts.get_Item("AccountID").lValue.ToString() + " AND jp.AccountType=1 AND jp.BookingDate>=" + dtStartDate.gs2Sql() + " AND jp.BookingDate<=" + dtEndDate.gs2Sql();
                        if (!bAllDivisions) sCriteria = DataTools.gsClauseAnd(sCriteria, "jp.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());

                        string sTables = "tdBookingJournalPos jp left join tdBookingSessionPos sp on jp.SessionPosID=sp.PosID";

                        sCriteria = sCriteria.gsClauseAnd("(jp.ContraAccountType=3 OR jp.ContraAccountType=2) and jp.JournalPosType IN (1,2,12)");

                        cCreditAmountInv = 0;
                        cDebitAmount = DataMethods.gcGetDBValue(oClientInfo, "SUM(jp.DebitAmountInternal) AS SumCreditAmount", sTables, sCriteria);
                        cCreditAmount = DataMethods.gcGetDBValue(oClientInfo, "SUM(jp.CreditAmountInternal) AS SumCreditAmount", sTables, sCriteria);
                        bLoadFromDB = true;
                    }
                    else
                    {
                        string sCalculationType = "INTERNAL";
                        // Other positions use Balance.gbGetAccountMovementSums with the INTERNAL
                        // calculation type; a false result counts the account as 0.
                        bLoadFromDB = Balance.gbGetAccountMovementSums(oClientInfo, ocrsAccounts.get_Item("AccountID").lValue, wfEnumAccountTypes.wfEnumAccountTypeImpersonal, lDivisionNr, dtStartDate, dtEndDate,
                                                                        ref cDebitAmount, ref cCreditAmount, ref cCreditAmountInv, ref sCalculationType);
                    }

                    if (bLoadFromDB)
                        cValue = cDebitAmount - cCreditAmount;
                    else
                        cValue = 0;

                    // Debit minus credit is negated unless ChangeSign is set, so credit balances
                    // come out positive by default. Example: debit 200 and credit 1000 give -800,
                    // which becomes 800.
                    if (!bChangeSign) cValue = -cValue;
                    cAmount = cAmount + cValue;
                    ocrsAccounts.MoveNext();
                }
            }

            // When a tax key names this position as its payment position, journal lines of type 8
            // (wfEnumJournalPosTypeVATDuePaymentCust) with such an open-item tax key add
            // OpenItemPayment minus CreditAmountInternal.
            bool bExists = DataMethods.gbDBExists(oClientInfo, "TaxKey", "tdTaxKeys", "PaymentVATDeclarationPos=" + sVATPosNr.gs2Sql());
            if (bExists)
            {
                string sCriteria = "j.JournalPosType=8 AND j.OpenItemTaxKey IN (SELECT TaxKey FROM tdTaxKeys WHERE PaymentVATDeclarationPos=" + sVATPosNr.gs2Sql() + ") AND j.BookingDate>=" + dtStartDate.gs2Sql() +
                                    " AND j.BookingDate<" + dtEndDate.AddDays(1).gs2Sql();
                if (lDivisionNr != 0) sCriteria = sCriteria.gsClauseAnd("j.DivisionNr=" + lDivisionNr.ToString());
                // When VAT is due, open items whose VATNotDue is 3, the value of
                // wfEnumOpenItemVATNotDuePrePayment, are left out; a missing open item counts as 0
                // and stays in.
                if (!bVATNotDue) sCriteria = sCriteria.gsClauseAnd("ISNULL(oi.VATNOTDue,0)<>3");

                cValue = DataMethods.gcGetDBValue(oClientInfo, "SUM(j.OpenItemPayment-j.CreditAmountInternal)", "tdBookingJournalPos j  LEFT JOIN tdOpenItemsDebtMain oi ON j.OpenItemID=oi.OpenItemID", sCriteria);
                cAmount = cAmount + cValue;
            }

            // Rounds to zero decimals in commercial mode, so 1234.4 becomes 1234; tax positions
            // keep their decimals.
            if (!bIsTaxPos && !bDoNotRoundValues) cAmount = DataTypeFunctions.gcRound(cAmount, 0, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);

            return cAmount;
        }
    }
}
