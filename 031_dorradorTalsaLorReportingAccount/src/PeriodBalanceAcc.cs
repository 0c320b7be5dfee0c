/*
 * Builds a paged report of impersonal account balances from booking journal rows: one row per
 * account (and per currency when "chkCurr" is set), with a carry-forward, debit, credit, movement
 * and balance for the selected period and for the span of periods up to it, grouped by a prefix of
 * the account number. Every method reads its filters from the XML string sParams, and msGetClause
 * turns them into a WHERE clause over the aliases j, a and t. goGetRptHeader fills the three
 * instance fields (attribute SQL fragments and their column count), which the body and both
 * footers read, so it must run first on the same instance. The footers repeat the body's sums
 * without grouping and pad with empty cells so their cell count matches the header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace dorrador.TalsaLor.Reporting.Accounting
{
    public class PeriodBalanceAcc : wfIRptInterface.IRptInterface
    {
        /// <summary>
        /// Extra SELECT fields for attribute columns, filled by gAddAttributeColumns in
        /// goGetRptHeader. It is appended directly after other fields, so it has to carry its own
        /// leading separator. It stays empty if the header was never built.
        /// </summary>
        string sAttrFields = string.Empty;
        /// <summary>
        /// Extra join text for the attribute columns, filled in goGetRptHeader and appended to the
        /// table expression in the body and both footers.
        /// </summary>
        string sAttrTable = string.Empty;
        /// <summary>
        /// Number of columns that gAddAttributeColumns added to the header. The footers add this
        /// many empty cells so they stay aligned with the header. It is 0 until goGetRptHeader has
        /// run.
        /// </summary>
        int mlAttributeColumns = 0;
        /// <summary>
        /// Joins the translated report title and the caption of the period chosen in "cboPeriod"
        /// with an HTML line break.
        /// </summary>
        public string gsGetRptCaption(Sys.Data.ClientInfo oClientInfo, string sParams)
        {
            string sCaption;
            int lPeriod;
            string sPerCaption;

            // The period number goes into the caption lookup as it stands. Whatever glCInt returns
            // for a missing or empty "cboPeriod" is what gets looked up.
            lPeriod = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPeriod", ""));
            sPerCaption = Sys.Main.Period.gsGetPeriodCaption(oClientInfo, lPeriod);
            sCaption = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Saldenliste Sachkonten") + "<br>" + sPerCaption;
            return sCaption;
        }
        /// <summary>
        /// Supplies no extra info text for any requested info kind.
        /// </summary>
        public string gsGetRptInfoString(Sys.Data.ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            return string.Empty;
        }
        /// <summary>
        /// Builds the column layout. The body's SELECT list and both footers depend on its order
        /// and count, so a column added or removed here must be added or removed there too.
        /// </summary>
        public wfIRptInterface.clsRptHeader goGetRptHeader(Sys.Data.ClientInfo oClientInfo, string sParams)
        {
            bool bCurr;
            wfIRptInterface.clsRptHeader oRptHeader = new wfIRptInterface.clsRptHeader();
            // These twelve base columns line up with the body fields from AccountNumber to the
            // currency literal: the group value and AccountID come first in the body's SELECT
            // list, ahead of them. In each footer they line up with two label cells, nine sums and
            // the currency cell.
            oRptHeader.gAddItem("70", "Kontonr.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("*", "Bezeichnung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("80", "Vortrag", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oRptHeader.gAddItem("80", "Soll Periode", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oRptHeader.gAddItem("90", "Haben Periode", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oRptHeader.gAddItem("110", "Bewegung Periode", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 528);
            oRptHeader.gAddItem("90", "Saldo Periode", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 528);
            oRptHeader.gAddItem("80", "Soll Jahr", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oRptHeader.gAddItem("80", "Haben Jahr", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oRptHeader.gAddItem("90", "Bewegung Jahr", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 528);
            oRptHeader.gAddItem("80", "Saldo", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oRptHeader.gAddItem("40", "Wkz", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            // Foreign-currency columns appear whenever "chkCurr" holds any non-empty text. The
            // body, the page count and both footers use the same test, so all of them agree on the
            // ten extra columns.
            bCurr = Sys.Data.Extensions.bIsNotNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkCurr", ""));
            if (bCurr)
            {
                oRptHeader.gAddItem("80", "F.Vortrag", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 516);
                oRptHeader.gAddItem("80", "F.Soll Periode", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                oRptHeader.gAddItem("90", "F.Haben Periode", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                oRptHeader.gAddItem("90", "F.Bewegung Periode", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 528);
                oRptHeader.gAddItem("90", "F.Saldo Periode", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 528);
                oRptHeader.gAddItem("80", "F.Soll Jahr", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                oRptHeader.gAddItem("80", "F.Haben Jahr", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                oRptHeader.gAddItem("90", "F.Bewegung Jahr", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 528);
                oRptHeader.gAddItem("80", "F.Saldo", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                oRptHeader.gAddItem("40", "F.Wkz", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            }
            //Attribute-Spalten
            mlAttributeColumns = oRptHeader.gcolGetItems().Count();
            // The count is taken before and after this call, and the difference is the number of
            // attribute columns it added. The call also fills sAttrFields and sAttrTable through
            // the ref parameters.
            wfIRptInterface.ReportingTools.gAddAttributeColumns(oClientInfo, 7200, oRptHeader, true, "j.AccountID", ref sAttrFields, ref sAttrTable);
            // Example: 22 columns before the call (with currencies) and 25 after gives 3 attribute
            // columns for the footers to pad.
            mlAttributeColumns = oRptHeader.gcolGetItems().Count() - mlAttributeColumns;

            // Translation runs after all columns are added, so attribute column headings are
            // passed to it as well.
            oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");
            return oRptHeader;
        }
        /// <summary>
        /// Returns one page of the grouped body query. Each row is one account, or one account and
        /// currency when "chkCurr" is set. The year-to-period figures come from the outer WHERE
        /// clause, and the single-period figures come from correlated subqueries.
        /// </summary>
        public Sys.Data.Recordset grsGetRptBody(Sys.Data.ClientInfo oClientInfo, string sParams, int lPage)
        {
            string sCurr;
            bool bCurr;
            int lCnt;
            string gstrFields;
            System.Text.StringBuilder sbFields = new System.Text.StringBuilder();
            string gstrTable;
            string gstrClause;
            string gstrOrderBy;
            Sys.Data.Recordset oRecRptBody;
            int lPgSize;

            // Internal currency unit. It is written into every row as a literal in the "Wkz"
            // column.
            sCurr = Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo);
            bCurr = Sys.Data.Extensions.bIsNotNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkCurr", ""));
            // At this point gstrClause holds the correlated clause for the subqueries. It is
            // replaced by the outer clause at the step that reads msGetClause(false), so the
            // subquery strings must be built before that step.
            gstrClause = msGetClause2(oClientInfo, sParams);
            if (bCurr)
                gstrClause = Sys.Data.Extensions.gsClauseAnd(gstrClause, "j.CurrUnit=CurrUnit");
            lCnt = 1;
            // The group prefix is one character long, or two once more than ten impersonal account
            // numbers match 'S%'. Example: with lCnt=2, account "4410" falls into group "44". With
            // lCnt=1 it falls into group "4".
            if (Sys.Data.DataMethods.glGetDBCount(oClientInfo, "tdImpersonalAccounts", "AccountNumber like 'S%'", "*") > 10)
                lCnt = 2;
            // Grouping list for the aggregate query. Every non-aggregated column in the SELECT
            // (except the group-value expression derived from AccountNumber and the currency
            // literal) must be listed here, which is why CurrUnit and the attribute fields are
            // added below as well.
            gstrFields = "a.AccountNumber,a.AccountDesc,j.AccountID";
            // rptGroupValue is the prefix that goGetRptGroupFooter receives as vntGroupValue and
            // turns back into a LIKE filter on the account number.
            sbFields.Append("LEFT(a.AccountNumber," + lCnt.ToString() + ") AS rptGroupValue,");
            sbFields.Append("j.AccountID as EntityImpersonalAccounts, a.AccountNumber, a.AccountDesc,");
            sbFields.Append("SUM(BalanceCarryInternal),");
            // The four subqueries cover only the selected period through msGetClause2. The "Saldo
            // Periode" value adds that period's carry-forward to its debit minus credit. ISNULL
            // keeps a missing debit or credit from turning the difference into NULL.
            sbFields.Append("(SELECT SUM(DebitAmountInternal) FROM tdBookingJournalPos WHERE " + gstrClause + "),");
            sbFields.Append("(SELECT SUM(CreditAmountInternal) FROM tdBookingJournalPos WHERE " + gstrClause + "),");
            sbFields.Append("(SELECT ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0) FROM tdBookingJournalPos WHERE " + gstrClause + "),");
            sbFields.Append("(SELECT ISNULL(SUM(BalanceCarryInternal),0) + ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0) FROM tdBookingJournalPos WHERE " + gstrClause + "),");
            // These sums run over every journal row the outer clause keeps, from the first period
            // of the thousand block up to the selected period. Example: debit 500, credit 200 and
            // carry 1000 give a movement of 300 and a balance of 1300.
            sbFields.Append("SUM(DebitAmountInternal),");
            sbFields.Append("SUM(CreditAmountInternal),");
            sbFields.Append("ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0),");
            sbFields.Append("ISNULL(SUM(BalanceCarryInternal),0) + ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0),");
            // The internal currency code is sent as a constant through gs2Sql. No comma is
            // appended, so whatever follows must start with its own comma.
            sbFields.Append(Sys.Data.Extensions.gs2Sql(sCurr));
            if (bCurr)
            {

                // The same ten figures again from the non-internal amount columns (BalanceCarry,
                // DebitAmount, CreditAmount), ending with the row's own currency for "F.Wkz".
                sbFields.Append(",SUM(BalanceCarry),");
                sbFields.Append("(SELECT SUM(DebitAmount) FROM tdBookingJournalPos WHERE " + gstrClause + "),");
                sbFields.Append("(SELECT SUM(CreditAmount) FROM tdBookingJournalPos WHERE " + gstrClause + "),");
                sbFields.Append("(SELECT ISNULL(SUM(DebitAmount),0) - ISNULL(SUM(CreditAmount),0) FROM tdBookingJournalPos WHERE " + gstrClause + "),");
                sbFields.Append("(SELECT ISNULL(SUM(BalanceCarry),0) + ISNULL(SUM(DebitAmount),0) - ISNULL(SUM(CreditAmount),0) FROM tdBookingJournalPos WHERE " + gstrClause + "),");
                sbFields.Append("SUM(DebitAmount),");
                sbFields.Append("SUM(CreditAmount),");
                sbFields.Append("ISNULL(SUM(DebitAmount),0) - ISNULL(SUM(CreditAmount),0),");
                sbFields.Append("ISNULL(SUM(BalanceCarry),0) + ISNULL(SUM(DebitAmount),0) - ISNULL(SUM(CreditAmount),0),");
                sbFields.Append("j.CurrUnit");
                gstrFields += ",j.CurrUnit";
            }
            // Journal rows are joined to accounts only when AccountType is 1. The outer clause
            // also requires j.AccountType=1, so every grouped row belongs to an impersonal
            // account.
            gstrTable = "tdBookingJournalPos j LEFT JOIN tdImpersonalAccounts a on j.AccountType=1 AND j.AccountID=a.AccountID";
            gstrTable += " LEFT JOIN tdImpersonalAccountTypes t ON a.AccountType=t.TypeID";
            // Attribute fields go into both the grouping list and the SELECT list, and the
            // attribute join into the table expression, so attribute values appear in the row
            // without breaking the aggregation.
            gstrFields += sAttrFields;
            sbFields.Append(sAttrFields);
            gstrTable += sAttrTable;
            gstrOrderBy = "a.AccountNumber";
            // Replaces the subquery clause with the outer filter: division, account range, balance
            // type, period span, attributes and entity permissions.
            gstrClause = msGetClause(oClientInfo, sParams, false);
            lPgSize = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            // Fetches only page lPage, using the reporting page size that glGetRptPageCount also
            // uses, so the page count and the page contents agree as long as both see the same row
            // count.
            oRecRptBody = Sys.Data.DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPgSize, sbFields.ToString(), gstrTable, gstrClause, gstrFields, gstrOrderBy);
            return oRecRptBody;
        }
        /// <summary>
        /// Builds the grand-total row. Its cells follow the header: two label cells, nine
        /// internal-currency figures, the currency unit, then empty cells for the foreign-currency
        /// and attribute columns. sRepeatParam is left unchanged.
        /// </summary>
        public wfIRptInterface.clsRptFooter goGetRptFooter(Sys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            wfIRptInterface.clsRptFooter oRptFooter = new wfIRptInterface.clsRptFooter();
            string gstrTable;
            string gstrFields;
            string gstrClause;
            string gstrClauseSum;
            Sys.Data.Recordset oRec;
            string sCurr;
            bool bCurr;

            sCurr = Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo);
            bCurr = Sys.Data.Extensions.bIsNotNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkCurr", ""));
            // Single-period clause (bPeriod true). It feeds the four period figures that replace
            // the placeholders further down.
            gstrClauseSum = msGetClause(oClientInfo, sParams, true);
            // The first two cells sit under "Kontonr." and "Bezeichnung". The label goes in the
            // second one.
            oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptFooter.gAddItem(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Gesamt"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            // Nine columns in header order: carry-forward, four zero placeholders for the period
            // figures, then the sums over the period span. The placeholders are only there to keep
            // later indexes aligned with the header, so oRec[1] to oRec[4] can be overwritten.
            gstrFields = "SUM(BalanceCarryInternal),0,0,0,0, SUM(DebitAmountInternal), SUM(CreditAmountInternal), ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0),ISNULL(SUM(BalanceCarryInternal),0) + ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0)";
            gstrTable = "tdBookingJournalPos j LEFT JOIN tdImpersonalAccounts a on j.AccountType=1 AND j.AccountID=a.AccountID";
            gstrTable += " LEFT JOIN tdImpersonalAccountTypes t ON a.AccountType=t.TypeID";
            gstrTable = gstrTable + sAttrTable;
            gstrClause = msGetClause(oClientInfo, sParams, false);
            oRec = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, gstrFields, gstrTable, gstrClause);
            // When no row comes back, nine empty cells stand in for the figures so the cell count
            // still matches the header.
            if (oRec.EOF)
            {
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }
            else
            {
                // Each placeholder gets a separate scalar query over the same joins with the
                // single-period clause. gcGetDBValue receives 0 as its last argument. Index 1 is
                // period debit, 2 period credit, 3 period movement, and 4 carry plus movement for
                // the period.
                oRec[1].Value = Sys.Data.DataMethods.gcGetDBValue(oClientInfo, "SUM(DebitAmountInternal)", gstrTable, gstrClauseSum, 0);
                oRec[2].Value = Sys.Data.DataMethods.gcGetDBValue(oClientInfo, "SUM(CreditAmountInternal)", gstrTable, gstrClauseSum, 0);
                oRec[3].Value = Sys.Data.DataMethods.gcGetDBValue(oClientInfo, "ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0)", gstrTable, gstrClauseSum, 0);
                oRec[4].Value = Sys.Data.DataMethods.gcGetDBValue(oClientInfo, "ISNULL(SUM(BalanceCarryInternal),0) + ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0)", gstrTable, gstrClauseSum, 0);
                // Formats all nine values in the internal currency, in the same order as the
                // header columns from "Vortrag" to "Saldo".
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[0].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[1].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[2].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[3].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[4].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[5].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[6].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[7].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[8].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }
            // Cell under "Wkz". It is added in both branches.
            oRptFooter.gAddItem(sCurr, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            // Ten empty cells line up with the ten foreign-currency columns. No foreign totals are
            // shown, because summing across different currencies gives no single figure.
            if (bCurr)
            {
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }
            // One empty cell per attribute column counted in goGetRptHeader. If the header was not
            // built on this instance, the count is 0 and no padding is added.
            for (int i = 1; i <= mlAttributeColumns; i++)
                oRptFooter.gAddItem(string.Empty, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);


            return oRptFooter;
        }
        /// <summary>
        /// Counts the rows the body query will produce and turns that count into pages of the
        /// reporting page size.
        /// </summary>
        public int glGetRptPageCount(Sys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lPgSize;
            string gstrClause;
            bool bCurr;
            string gstrFields;
            string gstrTable;

            lPgSize = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            gstrClause = msGetClause(oClientInfo, sParams, false);
            bCurr = Sys.Data.Extensions.bIsNotNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkCurr", ""));
            // In currency mode a body row is one distinct (AccountID, CurrUnit) pair. The filtered
            // pairs are wrapped in a derived table and each is counted as a row of the constant
            // field "1".
            if (bCurr)
            {
                gstrFields = "1";
                gstrTable = "(SELECT DISTINCT j.AccountID,j.CurrUnit from tdBookingJournalPos j LEFT JOIN tdImpersonalAccounts a on j.AccountType=1 AND j.AccountID=a.AccountID LEFT JOIN tdImpersonalAccountTypes t ON a.AccountType=t.TypeID WHERE " + gstrClause + ") m";
                // The filter already sits inside the derived table, so the outer count runs with
                // no clause.
                gstrClause = string.Empty;
            }
            else
            {
                // Without currencies a body row is one account, so distinct account IDs are
                // counted over the same joins the body uses.
                gstrTable = "tdBookingJournalPos j LEFT JOIN tdImpersonalAccounts a on j.AccountType=1 AND j.AccountID=a.AccountID";
                gstrTable += " LEFT JOIN tdImpersonalAccountTypes t ON a.AccountType=t.TypeID";
                gstrFields = "DISTINCT j.AccountID";
            }
            int lCnt = Sys.Data.DataMethods.glGetDBCount(oClientInfo, gstrTable, gstrClause, gstrFields);
            // Rounds up without floating point. Example: 45 rows with page size 20 gives 44/20=2,
            // plus 1 = 3 pages. 40 rows gives 39/20=1, plus 1 = 2 pages. With no rows the result
            // is 0.
            if (lCnt > 0)
                return ((lCnt - 1) / lPgSize) + 1;
            return 0;
        }
        /// <summary>
        /// Builds the subtotal row for one account-number prefix. It works like goGetRptFooter, but
        /// both the span clause and the single-period clause are limited to account numbers that
        /// start with vntGroupValue.
        /// </summary>
        public wfIRptInterface.clsRptFooter goGetRptGroupFooter(Sys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            wfIRptInterface.clsRptFooter oRptFooter = new wfIRptInterface.clsRptFooter();
            string gstrTable;
            string gstrFields;
            string gstrClause;
            string gstrClauseSum;
            Sys.Data.Recordset oRec;
            string sCurr;

            sCurr = Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo);
            gstrClauseSum = msGetClause(oClientInfo, sParams, true);
            oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            // The label shows the group prefix as passed in, for example "4" or "44", depending on
            // the prefix length chosen in the body.
            oRptFooter.gAddItem(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Summe Klasse") + " " + Sys.Tools.DataTypeFunctions.gsCStr(vntGroupValue), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            gstrFields = "SUM(BalanceCarryInternal),0,0,0,0, SUM(DebitAmountInternal), SUM(CreditAmountInternal), ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0),ISNULL(SUM(BalanceCarryInternal),0) + ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0)";
            gstrTable = "tdBookingJournalPos j LEFT JOIN tdImpersonalAccounts a on j.AccountType=1 AND j.AccountID=a.AccountID";
            gstrTable += " LEFT JOIN tdImpersonalAccountTypes t ON a.AccountType=t.TypeID";
            gstrTable = gstrTable + sAttrTable;
            gstrClause = msGetClause(oClientInfo, sParams, false);
            // The prefix is extended with "%" and passed through gsStr2Sql before being compared
            // with LIKE. Example: group "44" matches accounts "4400" and "4499" but not "4500".
            string sClauseAdd = "a.AccountNumber Like " + Sys.Data.DataTools.gsStr2Sql(Sys.Tools.DataTypeFunctions.gsCStr(vntGroupValue) + "%");
            gstrClause = Sys.Data.DataTools.gsClauseAnd(gstrClause, sClauseAdd);
            gstrClauseSum = Sys.Data.DataTools.gsClauseAnd(gstrClauseSum, sClauseAdd);
            // The filtered row count can still be empty for a group, so the same nine-cell
            // fallback as in the grand total applies.
            oRec = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, gstrFields, gstrTable, gstrClause);
            if (oRec.EOF)
            {
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }
            else
            {
                // Period figures for this group only, because gstrClauseSum carries the same
                // prefix filter as the main query.
                oRec[1].Value = Sys.Data.DataMethods.gcGetDBValue(oClientInfo, "SUM(DebitAmountInternal)", gstrTable, gstrClauseSum, 0);
                oRec[2].Value = Sys.Data.DataMethods.gcGetDBValue(oClientInfo, "SUM(CreditAmountInternal)", gstrTable, gstrClauseSum, 0);
                oRec[3].Value = Sys.Data.DataMethods.gcGetDBValue(oClientInfo, "ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0)", gstrTable, gstrClauseSum, 0);
                oRec[4].Value = Sys.Data.DataMethods.gcGetDBValue(oClientInfo, "ISNULL(SUM(BalanceCarryInternal),0) + ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0)", gstrTable, gstrClauseSum, 0);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[0].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[1].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[2].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[3].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[4].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[5].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[6].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[7].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oRec[8].cValue, sCurr), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }
            // From here on the padding matches goGetRptFooter: currency unit, ten foreign-currency
            // blanks when "chkCurr" is set, then one blank per attribute column.
            oRptFooter.gAddItem(sCurr, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            bool bCurr = Sys.Data.Extensions.bIsNotNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkCurr", ""));
            if (bCurr)
            {
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }
            for (int i = 1; i <= mlAttributeColumns; i++)
                oRptFooter.gAddItem(string.Empty, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            return oRptFooter;
        }
        /// <summary>
        /// Builds the main WHERE clause over aliases j, a and t. With bPeriod the clause covers
        /// only the selected period. Without it, it covers every period from the start of the
        /// selected period's thousand block up to the selected period.
        /// </summary>
        private string msGetClause(Sys.Data.ClientInfo oClientInfo, string sParams, bool bPeriod)
        {
            string gstrClause;
            string gstrCollection;
            int lPeriod;
            int lPer;


            lPeriod = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPeriod", ""));
            // Start of the span: the period number divided by 1000, with "000" appended. Example:
            // period 12007 gives 12, then "12000", so the span runs from 12000 to 12007.
            lPer = Sys.Tools.DataTypeFunctions.glCInt(Sys.Tools.DataTypeFunctions.glCInt(lPeriod / 1000).ToString() + "000");
            // Keeps only journal rows for impersonal accounts and leaves out rows whose AccountID
            // is -1.
            gstrClause = "j.AccountType=1 AND j.AccountID<>-1 ";
            // Rows are limited to the user's current division unless "chkAllDivisions" holds any
            // text.
            if (Sys.Data.Extensions.bIsNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "")))
                gstrClause = Sys.Data.DataTools.gsClauseAnd(gstrClause, "j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
            // Maps the from/to account fields of the parameter XML to AccountNumber bounds.
            // gsBuildClauseFromXML receives the field-to-condition pairs, with $1 marking where
            // the parameter value goes.
            gstrCollection = "txtImpersonalAccountFromExt:AccountNumber>='$1';txtImpersonalAccountToExt:AccountNumber<='$1'";
            gstrClause = Sys.Data.DataTools.gsClauseAnd(gstrClause, Sys.Xml.XmlFunctions.gsBuildClauseFromXML(gstrCollection, sParams));
            // The balance-type filter on the account type table t applies only when the value is
            // above -1.
            int lBalanceType = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboBalanceType", ""));
            if (lBalanceType > -1)
            {
                gstrClause = Sys.Data.Extensions.gsClauseAnd(gstrClause, "t.BalanceType=" + lBalanceType.ToString());
            }
            // The single-period branch leaves BookingPeriod unqualified. Both footers use it as
            // gstrClauseSum over the same joined tables.
            if (bPeriod)
                gstrClause = Sys.Data.DataTools.gsClauseAnd(gstrClause, "BookingPeriod=" + lPeriod.ToString());
            else
            {
                // Both bounds are inclusive, so the selected period itself belongs to the span.
                gstrClause = Sys.Data.DataTools.gsClauseAnd(gstrClause, "j.BookingPeriod>=" + lPer.ToString());
                gstrClause = Sys.Data.DataTools.gsClauseAnd(gstrClause, "j.BookingPeriod<=" + lPeriod.ToString());
            }
            //Zuordnungsmerkmale
            string sAttrClause = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "AttributeClause", "");
            if (!string.IsNullOrEmpty(sAttrClause))
            {
                // The attribute clause names the account table in full. Here it is rewritten to
                // the journal alias j so it applies to the joined rows.
                sAttrClause = sAttrClause.Replace("tdImpersonalAccounts.AccountID", "j.AccountID");
                gstrClause = Sys.Data.DataTools.gsClauseAnd(gstrClause, sAttrClause);
            }

            // Entity permissions for impersonal accounts are added last. The table prefix is
            // replaced with alias a so the clause binds to the joined account table.
            string gstrEntityClause = Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "ImpersonalAccounts");
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(gstrEntityClause))
            {
                gstrEntityClause = Sys.Tools.StringFunctions.Replace(gstrEntityClause, "tdImpersonalAccounts.", "a.");
                gstrClause = Sys.Data.DataTools.gsClauseAnd(gstrClause, gstrEntityClause);
            }
            return gstrClause;

        }
        /// <summary>
        /// Clause for the correlated subqueries in the body. Unqualified columns refer to the
        /// subquery's own journal rows, and j.AccountID refers to the outer row, so each subquery
        /// sums only the current account. The account range, balance type, attribute and permission
        /// filters are not repeated here. The outer clause already decides which accounts get a
        /// row.
        /// </summary>
        private string msGetClause2(Sys.Data.ClientInfo oClientInfo, string sParams)
        {
            string gstrClause;

            // Without the j prefix on AccountType and AccountID, these columns bind to the inner
            // table. Renaming them to j.AccountType and j.AccountID would point them at the outer
            // row and break the per-account match.
            gstrClause = "AccountType=1 AND AccountID=j.AccountID";
            if (Sys.Data.Extensions.bIsNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "")))
                gstrClause = Sys.Data.DataTools.gsClauseAnd(gstrClause, "DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
            int lPeriod = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPeriod", ""));
            // Only the selected period itself, unlike the period span used by the outer query.
            gstrClause = Sys.Data.DataTools.gsClauseAnd(gstrClause, "BookingPeriod=" + lPeriod.ToString());
            return gstrClause;
        }
    }
}
