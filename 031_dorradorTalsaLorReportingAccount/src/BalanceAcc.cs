/*
 * Builds a paged account totals report over booking journal lines of account type 1. For each
 * account it shows carry-forward, debit, credit and balance in internal currency, and optionally
 * in booking currency and for the same date range one year earlier. The header, body query and
 * footer each read the same two flags from the XML parameters, chkCurr and
 * chkShowPreviousYearValues, and they add their columns in the same order, so the three stay
 * aligned. The private clause builders at the end produce the shared WHERE text. Each query that
 * uses them aliases the journal as j, the accounts table as a and the account types table as t.
 */
using System;
using System.Collections.Generic;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Main;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Accounting
{
    /// <summary>
    /// Carries no fields; every method rebuilds its state from the client info and the XML
    /// parameter string.
    /// </summary>
    public class BalanceAcc : IRptInterface
    {
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            // The caption key goes through the client's dictionary, so the text shown depends on
            // the user's language.
            return Dictionary.gsTranslate(oClientInfo,"Summenliste Sachkonten");
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            return string.Empty;
        }

        /// <summary>
        /// Column order here must match the body's data columns and the footer's items. That order
        /// is: the base block, the previous-year block, the foreign-currency block, then the
        /// foreign previous-year block.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oHeader = new clsRptHeader();

            oHeader.gAddItem("70", "Kontonr.");
            oHeader.gAddItem("*", "Bezeichnung");
            oHeader.gAddItem("60", "Vortrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oHeader.gAddItem("60", "Soll", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oHeader.gAddItem("60", "Haben", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oHeader.gAddItem("60", "Saldo", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oHeader.gAddItem("40", "Wkz");

            // Any non-empty value in the parameter counts as checked; the same test is repeated in
            // the body, the footer and the page count.
            bool bShowPreviousYear = XmlFunctions.gsGetXMLText(sParams, "chkShowPreviousYearValues").bIsNotNullOrEmpty();
            if (bShowPreviousYear)
            {
                oHeader.gAddItem("70", "VJ Vortrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                oHeader.gAddItem("65", "VJ Soll", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                oHeader.gAddItem("70", "VJ Haben", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                oHeader.gAddItem("70", "VJ Saldo", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            }

            bool bCurrency = XmlFunctions.gsGetXMLText(sParams, "chkCurr").bIsNotNullOrEmpty();
            if (bCurrency)
            {
                oHeader.gAddItem("60", "FVortrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 516);
                oHeader.gAddItem("60", "FSoll", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                oHeader.gAddItem("60", "FHaben", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                oHeader.gAddItem("60", "FSaldo", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                oHeader.gAddItem("40", "FWkz");

                // The foreign previous-year columns appear only when both flags are set, matching
                // the nested condition in the body query.
                if (bShowPreviousYear)
                {
                    oHeader.gAddItem("70", "VJ FVortrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                    oHeader.gAddItem("65", "VJ FSoll", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                    oHeader.gAddItem("70", "VJ FHaben", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                    oHeader.gAddItem("70", "VJ FSaldo", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                }
            }

            // Column captions above are dictionary keys, and they are translated only after every
            // column has been added.
            oHeader.gbTranslateDescriptions(oClientInfo);

            return oHeader;
        }

        /// <summary>
        /// Returns one page of rows. Previous-year mode builds a full SQL statement with correlated
        /// subqueries. Otherwise a single GROUP BY query runs through the paging helper.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            // Inserted as a constant SQL literal, so every row carries the internal currency code
            // in its currency column.
            string sCurrInternal = Currencies.gsCurrUnitInternal(oClientInfo);

            bool bCurrency = XmlFunctions.gsGetXMLText(sParams, "chkCurr").bIsNotNullOrEmpty();
            bool bShowPreviousYear = XmlFunctions.gsGetXMLText(sParams, "chkShowPreviousYearValues").bIsNotNullOrEmpty();

            int lPageLen = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            Recordset rs;

            if (bShowPreviousYear)
            {
                // The outer query reads from the derived table m. Each amount column is a separate
                // subquery over the journal, correlated on m.AccountID.
                StringBuilder sbSelect = new StringBuilder("SELECT m.AccountID as EntityImpersonalAccounts,m.AccountNumber,m.AccountDesc");

                // The correlation condition ties each subquery to the current outer row. With
                // currencies on, it also matches the currency, so one row per account and currency
                // gets its own sums.
                string sMainClause = ("j.AccountType=1 AND j.AccountID=m.AccountID");
                if (bCurrency)
                {
                    sMainClause = sMainClause.gsClauseAnd("j.CurrUnit=m.CurrUnit");
                }

                // Must be derived before the next line appends the current-year dates to
                // sMainClause. Otherwise the previous-year clause would carry both date ranges.
                string sClauseCurPreviousYear = sMainClause.gsClauseAnd(msGetDateSubClause(sParams, true));
                sMainClause = sMainClause.gsClauseAnd(msGetDateSubClause(sParams, false));

                // A plain SUM returns NULL when no journal line matches, so these cells can be
                // empty while the balance column shows 0.
                sbSelect.Append(",(select SUM(j.BalanceCarryInternal) from tdBookingJournalPos j where " + sMainClause + ") AS BalanceCarryInternalSum");
                sbSelect.Append(",(select SUM(j.DebitAmountInternal) from tdBookingJournalPos j where " + sMainClause + ") AS DebitAmountInternalSum");
                sbSelect.Append(",(select SUM(j.CreditAmountInternal) from tdBookingJournalPos j where " + sMainClause + ") AS CreditAmountInternalSum");
                // Balance is carry plus debit minus credit, with missing sums treated as 0. For
                // example, carry 100, debit 50 and credit 30 give 120. With no carry lines, debit
                // 50 and credit 30 give 20.
                sbSelect.Append(",(select ISNULL(SUM(BalanceCarryInternal),0)+ISNULL(SUM(DebitAmountInternal),0)-ISNULL(SUM(CreditAmountInternal),0) from tdBookingJournalPos j where " + sMainClause + ") AS SaldoInternalSum");
                sbSelect.Append(",");
                sbSelect.Append(sCurrInternal.gs2Sql());

                // The same four sums again, but restricted to the date range shifted back one
                // year.
                sbSelect.Append(",(select SUM(j.BalanceCarryInternal) from tdBookingJournalPos j where " + sClauseCurPreviousYear + ") AS BalanceCarryInternalPrevSum");
                sbSelect.Append(",(select SUM(j.DebitAmountInternal) from tdBookingJournalPos j where " + sClauseCurPreviousYear + ") AS DebitAmountInternalPrevSum");
                sbSelect.Append(",(select SUM(j.CreditAmountInternal) from tdBookingJournalPos j where " + sClauseCurPreviousYear + ") AS CreditAmountInternalPrevSum");
                sbSelect.Append(",(select ISNULL(SUM(BalanceCarryInternal),0)+ISNULL(SUM(DebitAmountInternal),0)-ISNULL(SUM(CreditAmountInternal),0) from tdBookingJournalPos j where " + sClauseCurPreviousYear + ") AS SaldoInternalPrevSum");

                // In previous-year mode the date filter accepts either range. An account booked
                // only in the earlier period still appears, with empty current-year cells.
                System.Text.StringBuilder sbWhereText = new System.Text.StringBuilder(msGetMainClause(oClientInfo, sParams, bShowPreviousYear));                

                // The foreign-currency sums follow the internal ones, and m.CurrUnit sits between
                // the current and previous-year blocks, as in the header.
                if (bCurrency)
                {
                    sbSelect.Append(",(select SUM(j.BalanceCarry) from tdBookingJournalPos j where " + sMainClause + ") AS BalanceCarrySum");
                    sbSelect.Append(",(select SUM(j.DebitAmount) from tdBookingJournalPos j where " + sMainClause + ") AS DebitAmountSum");
                    sbSelect.Append(",(select SUM(j.CreditAmount) from tdBookingJournalPos j where " + sMainClause + ") AS CreditAmountSum");
                    sbSelect.Append(",(select ISNULL(SUM(BalanceCarry),0)+ISNULL(SUM(DebitAmount),0)-ISNULL(SUM(CreditAmount),0) from tdBookingJournalPos j where " + sMainClause + ") AS SaldoSum");
                    sbSelect.Append(",m.CurrUnit");

                    sbSelect.Append(",(select SUM(j.BalanceCarry) from tdBookingJournalPos j where " + sClauseCurPreviousYear + ") AS BalanceCarryPrevSum");
                    sbSelect.Append(",(select SUM(j.DebitAmount) from tdBookingJournalPos j where " + sClauseCurPreviousYear + ") AS DebitAmountPrevSum");
                    sbSelect.Append(",(select SUM(j.CreditAmount) from tdBookingJournalPos j where " + sClauseCurPreviousYear + ") AS CreditAmountPrevSum");
                    sbSelect.Append(",(select ISNULL(SUM(BalanceCarry),0)+ISNULL(SUM(DebitAmount),0)-ISNULL(SUM(CreditAmount),0) from tdBookingJournalPos j where " + sClauseCurPreviousYear + ") AS SaldoPrevSum");
                }

                // DISTINCT makes one row of m per account, or per account and currency. Division,
                // number range, balance type and permission filters act here, in the inner query.
                string MainSql = "SELECT DISTINCT j.AccountID,a.AccountNumber,a.AccountDesc";
                if (bCurrency)
                {
                    MainSql += ",j.CurrUnit";
                }
                MainSql += " FROM tdBookingJournalPos j LEFT JOIN tdImpersonalAccounts a ON j.AccountType=1 AND j.AccountID=a.AccountID LEFT JOIN tdImpersonalAccountTypes t ON a.AccountType=t.TypeID WHERE " + sbWhereText.ToString();

                sbSelect.Append(" FROM (");
                sbSelect.Append(MainSql);
                sbSelect.Append(") m ORDER BY m.AccountNumber");

                // The helper is given the whole statement; page number and page length come from
                // the caller and the reporting page size.
                rs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageLen, sbSelect.ToString());
            }
            else
            {
                // The non-previous-year path lets the paging helper combine the select list, the
                // FROM, the WHERE, the GROUP BY and the ordering.
                StringBuilder select = new StringBuilder("j.AccountID as EntityImpersonalAccounts,a.AccountNumber,a.AccountDesc,");
                select.Append("SUM(BalanceCarryInternal),");
                select.Append("SUM(DebitAmountInternal),");
                select.Append("SUM(CreditAmountInternal),");
                select.Append("ISNULL(SUM(BalanceCarryInternal),0)+ISNULL(SUM(DebitAmountInternal),0)-ISNULL(SUM(CreditAmountInternal),0),");
                select.Append(sCurrInternal.gs2Sql());

                string from = "tdBookingJournalPos j LEFT JOIN tdImpersonalAccounts a on j.AccountType=1 AND j.AccountID=a.AccountID";
                from += " LEFT JOIN tdImpersonalAccountTypes t ON a.AccountType=t.TypeID";
                // Account number and description are in the GROUP BY because they appear
                // unaggregated in the select list. Adding j.CurrUnit below splits each account
                // into one row per currency.
                string groupBy = "a.AccountNumber,a.AccountDesc,j.AccountID";

                if (bCurrency)
                {
                    select.Append(",SUM(BalanceCarry),");
                    select.Append("SUM(DebitAmount),");
                    select.Append("SUM(CreditAmount),");
                    select.Append("ISNULL(SUM(BalanceCarry),0)+ISNULL(SUM(DebitAmount),0)-ISNULL(SUM(CreditAmount),0),");
                    select.Append("j.CurrUnit");

                    groupBy += ",j.CurrUnit";
                }

                // The main clause here carries only the current date range, since previous-year
                // mode is false on this path.
                rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageLen, select.ToString(), from, msGetMainClause(oClientInfo, sParams, bShowPreviousYear), groupBy, "a.AccountNumber");
            }
                        
            return rs;
        }

        /// <summary>
        /// Grand totals over all filtered journal lines, not only the current page. The
        /// foreign-currency columns get blank cells only.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            clsRptFooter oFooter = new clsRptFooter();

            // The blank first item and the "Summe" label fill the account number and description
            // columns.
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            string select = "SUM(BalanceCarryInternal),SUM(DebitAmountInternal),SUM(CreditAmountInternal),ISNULL(SUM(BalanceCarryInternal),0)+ISNULL(SUM(DebitAmountInternal),0)-ISNULL(SUM(CreditAmountInternal),0)";
            string from = "tdBookingJournalPos j LEFT JOIN tdImpersonalAccounts a on j.AccountType=1 AND j.AccountID=a.AccountID";
            from += " LEFT JOIN tdImpersonalAccountTypes t ON a.AccountType=t.TypeID";

            string sCurrInternal = Currencies.gsCurrUnitInternal(oClientInfo);

            // Same filters as the body's inner query, minus the date range, which is added
            // separately for each period below.
            string subClause = msGetMainSubClause(oClientInfo, sParams);
            subClause = subClause.gsClauseAnd(msGetPermissionClause(oClientInfo));

            // No GROUP BY, so the four sums cover every matching line across all accounts and
            // currencies.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, select, from, subClause.gsClauseAnd(msGetDateSubClause(sParams, false)));

            // When no row comes back, four blank cells keep the footer the same width as the
            // header.
            if (rs.EOF)
            {
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }
            else
            {
                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rs[0].cValue, sCurrInternal), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rs[1].cValue, sCurrInternal), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rs[2].cValue, sCurrInternal), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rs[3].cValue, sCurrInternal), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }

            // Fills the currency column with the internal currency code.
            oFooter.gAddItem(sCurrInternal);


            bool bShowPreviousYear = XmlFunctions.gsGetXMLText(sParams, "chkShowPreviousYearValues").bIsNotNullOrEmpty();
            // Re-runs the totals query with the shifted date range, reusing the same select list
            // and FROM.
            if (bShowPreviousYear)
            {
                rs = DataMethods.grsGetDBRecordset(oClientInfo, select, from, subClause.gsClauseAnd(msGetDateSubClause(sParams, true)));

                if (rs.EOF)
                {
                    oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                }
                else
                {
                    oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rs[0].cValue, sCurrInternal), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rs[1].cValue, sCurrInternal), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rs[2].cValue, sCurrInternal), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rs[3].cValue, sCurrInternal), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                }
            }

            bool bCurrency = XmlFunctions.gsGetXMLText(sParams, "chkCurr").bIsNotNullOrEmpty();
            // Five blanks for the foreign block and four more when previous-year columns are on,
            // matching the header's nested layout.
            if (bCurrency)
            {
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                if (bShowPreviousYear)
                {
                    oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                }
            }

            return oFooter;
        }

        /// <summary>
        /// The row count is turned into a page count with the same reporting page size the body
        /// uses.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lPageLen = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            bool bShowPreviousYear = XmlFunctions.gsGetXMLText(sParams, "chkShowPreviousYearValues").bIsNotNullOrEmpty();

            string sWhere = msGetMainClause(oClientInfo, sParams, bShowPreviousYear);
            bool bCurrency = XmlFunctions.gsGetXMLText(sParams, "chkCurr").bIsNotNullOrEmpty();

            string select;
            string from;
            if (bCurrency)
            {
                // With currencies on, rows are distinct pairs of account and currency. These are
                // counted through a derived table, selecting the constant 1 per row.
                select = "1";
                from = "(SELECT DISTINCT j.AccountID,j.CurrUnit from tdBookingJournalPos j LEFT JOIN tdImpersonalAccounts a on j.AccountType=1 AND j.AccountID=a.AccountID LEFT JOIN tdImpersonalAccountTypes t ON a.AccountType=t.TypeID WHERE " + sWhere + ") m";
                // The filter already sits inside the derived table, so the outer count gets no
                // WHERE.
                sWhere = string.Empty;
            }
            else
            {
                // Without currencies, the body has one row per account, so distinct account IDs
                // are counted.
                select = "DISTINCT j.AccountID";
                from = "tdBookingJournalPos j LEFT JOIN tdImpersonalAccounts a on j.AccountType=1 AND j.AccountID=a.AccountID";
                from += " LEFT JOIN tdImpersonalAccountTypes t ON a.AccountType=t.TypeID";
            }


            int lRecordCount = DataMethods.glGetDBCount(oClientInfo, from, sWhere, select);

            // Ceiling division: 45 rows at 20 per page give (44 / 20) + 1 = 3 pages. A count of 0
            // returns 0 pages.
            if (lRecordCount > 0)
                return (((lRecordCount - 1) / lPageLen) + 1);

            return 0;
        }

        /// <summary>
        /// No group footer is built for any group value.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        /// <summary>
        /// Combines the base filters, the permission clause and either the combined two-period date
        /// filter or the current range alone.
        /// </summary>
        private string msGetMainClause(ClientInfo oClientInfo, string sParams, bool bPreviousYear)
        {
            string sMainClause = msGetMainSubClause(oClientInfo, sParams);
            sMainClause = sMainClause.gsClauseAnd(msGetPermissionClause(oClientInfo));

            if (bPreviousYear)
                sMainClause = sMainClause.gsClauseAnd(msGetDateClause(sParams));
            else
                sMainClause = sMainClause.gsClauseAnd(msGetDateSubClause(sParams, false));

            return sMainClause;
        }

        private string msGetMainSubClause(ClientInfo oClientInfo, string sParams)
        {
            // Limits the query to journal lines of account type 1 and leaves out lines whose
            // account ID is -1.
            string sMainClause = "j.AccountType=1 AND j.AccountID<>-1 ";

            // Restricts to the client's current division unless the all-divisions parameter is
            // set.
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions").bIsNullOrEmpty())
                sMainClause = DataTools.gsClauseAnd(sMainClause, "j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());

            // Template that maps the range parameters to lower and upper bounds on the account
            // number, with $1 standing for the parameter's value.
            string sBuildClause = @"txtImpersonalAccountFromExt:AccountNumber>='$1';txtImpersonalAccountToExt:AccountNumber<='$1'";

            sMainClause = DataTools.gsClauseAnd(sMainClause, XmlFunctions.gsBuildClauseFromXML(sBuildClause, sParams));

            // -1 means no balance-type filter; 0 or any larger value filters on t.BalanceType, so
            // the query must join the types table as t.
            int lBalanceBillType = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboBalanceType"));
            if (lBalanceBillType > -1)
            {
                sMainClause = sMainClause.gsClauseAnd("t.BalanceType=" + lBalanceBillType.ToString());
            }

            return sMainClause;
        }

        /// <summary>
        /// The permission clause names the accounts table in full. Rewriting that prefix to "a."
        /// makes it fit the alias used in every query here.
        /// </summary>
        private string msGetPermissionClause(ClientInfo oClientInfo)
        {
            return StringFunctions.Replace(EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "ImpersonalAccounts"), "tdImpersonalAccounts.", "a.", false);
        }

        /// <summary>
        /// Either bound is optional. With neither, the result is empty and no date condition is
        /// added.
        /// </summary>
        private string msGetDateSubClause(string sParams, bool bPreviousYear)
        {
            string sDateClause = string.Empty;

            DateTime dtFrom = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtDateFrom"));

            // An unparsed or missing date compares as not greater than DateTime.MinValue, so that
            // bound is skipped.
            if (dtFrom > DateTime.MinValue)
            {
                // AddYears(-1) keeps day and month; a February 29 bound becomes February 28.
                if (bPreviousYear)
                    dtFrom = dtFrom.AddYears(-1);

                sDateClause = "j.BookingDate>=" + dtFrom.gs2Sql();
            }

            DateTime dtTo = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtDateTo"));

            if (dtTo > DateTime.MinValue)
            {
                if (bPreviousYear)
                    dtTo = dtTo.AddYears(-1);

                sDateClause = sDateClause.gsClauseAnd("j.BookingDate<=" + dtTo.gs2Sql());
            }

            return sDateClause;
        }

        /// <summary>
        /// Returns the current range ORed with the same range one year earlier, in parentheses so
        /// it can be ANDed safely with the other filters.
        /// </summary>
        private string msGetDateClause(string sParams)
        {
            string sDateClause = string.Empty;
            string sDateClausePreviousYear = string.Empty;

            DateTime dtFrom = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtDateFrom"));

            if (dtFrom > DateTime.MinValue)
            {
                sDateClause = "j.BookingDate>=" + dtFrom.gs2Sql();
                // Each bound sets both the current and the shifted clause together, so the
                // previous-year clause is non-empty whenever the current one is.
                sDateClausePreviousYear = "j.BookingDate>=" + dtFrom.AddYears(-1).gs2Sql();
            }

            DateTime dtTo = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtDateTo"));

            if (dtTo > DateTime.MinValue)
            {
                sDateClause = sDateClause.gsClauseAnd("j.BookingDate<=" + dtTo.gs2Sql());
                sDateClausePreviousYear = sDateClausePreviousYear.gsClauseAnd("j.BookingDate<=" + dtTo.AddYears(-1).gs2Sql());
            }

            // With no dates at all, no OR is built and the empty string adds no date filter.
            if (!string.IsNullOrEmpty(sDateClause))
            {
                sDateClause = sDateClause.gsClauseOr(sDateClausePreviousYear);
                sDateClause = "(" + sDateClause + ")";
            }

            return sDateClause;
        }
    }
}
