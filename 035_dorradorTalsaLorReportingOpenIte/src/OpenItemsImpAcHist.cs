/*
 * Builds a historical open-items report per impersonal account as of a cutoff date, supplying the
 * report framework with caption, group header text, column headers, paged body rows, group and
 * grand totals, and page count. Every query uses the same joins from msGetTables and the same
 * filter from msGetClause, so body rows, totals and page count describe one set of data. The
 * filter covers division, account and open-item ranges, a cutoff on document or booking date, an
 * optional currency and account permissions. Amounts are sums of the sub-table's internal debit
 * and credit values and are labelled with the system currency.
 */
using System;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.OpenItems
{
    /// <summary>Purpose  : offene Posten nach Sachkonten - Historische Liste</summary>
    public class OpenItemsImpAcHist : IRptInterface
    {
        #region public methods
        //***********************************************************************************
        // public methods
        //***********************************************************************************
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            // The cutoff date comes from mdtCalcDate, so the caption shows the client's booking
            // date when txtCalcDate is missing or invalid.
            System.DateTime dtCalcDate = mdtCalcDate(oClientInfo, sParams);
            return Dictionary.gsTranslate(oClientInfo, "Offene Posten-Liste Sachkonten Historisch") + "<br>"
                + Dictionary.gsTranslate(oClientInfo, "Stichtag") + ": " + dtCalcDate.ToShortDateString();
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string sInfo = string.Empty;
            // Only the group header is filled; any other info string kind returns an empty string.
            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // Sachkonto
                int lAccountPlanNr = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", ""));
                // RptGroupValue carries the account id from the body's rptGroupAccountID column
                // and is resolved to a description through the entity lookup.
                sInfo = Entities.gsGetEntityDesc(oClientInfo, "ImpersonalAccounts", lAccountPlanNr, 3);
            }
            return sInfo;
        }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oRptHeader = new clsRptHeader();

            // Six columns, in the order of the body's columns after rptGroupAccountID and of the
            // six footer items.
            oRptHeader.gAddItem("50", "OP-Nr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oRptHeader.gAddItem("50", "Belegnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oRptHeader.gAddItem("50", "Soll", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptHeader.gAddItem("50", "Haben", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptHeader.gAddItem("50", "Saldo", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptHeader.gAddItem("30", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            // Überschriften übersetzen
            oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");

            return oRptHeader;
        }

        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            // Systemwährung
            string sCurrSys = Currencies.gsCurrUnitInternal(oClientInfo, -1);

            // One row per open item: debit, credit and their difference are summed over all its
            // sub rows up to the cutoff.
            StringBuilder sSql = new StringBuilder();
            sSql.Append("SELECT ");
            sSql.Append("a.AccountID AS rptGroupAccountID,");
            sSql.Append("oi.OpenItemNr,");
            sSql.Append("oi.DocumentNr,");
            sSql.Append("SUM(s.DebtInternal) AS SumDebtInternal,");
            sSql.Append("SUM(s.CredInternal) AS SumCredInternal,");
            sSql.Append("SUM(s.DebtInternal-s.CredInternal) AS SumBalanceInternal,");
            // Every row shows the system currency because only internal amounts are summed.
            sSql.Append(sCurrSys.gs2Sql() + " AS Curr");

            sSql.Append(" FROM " + msGetTables());
            string sWhere = msGetClause(oClientInfo, sParams);
            if (sWhere.bIsNotNullOrEmpty())
            {
                sSql.Append(" WHERE ");
                sSql.Append(sWhere);
            }

            // Grouping by OpenItemID keeps open items with equal numbers apart; the other grouped
            // columns are there so they can be selected and sorted.
            sSql.Append(" GROUP BY oi.OpenItemID, a.AccountID, oi.OpenItemNr, oi.DocumentNr, a.AccountNumber");
            sSql.Append(" ORDER BY a.AccountNumber");

            int lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            // Only the requested page is fetched, using the reporting page size also used by
            // glGetRptPageCount.
            Recordset rs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sSql.ToString());
            return rs;
        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // The empty group value adds no account filter, giving the grand total over all
            // filtered rows; sRepeatParam is left unchanged.
            return moGetRptFooters(oClientInfo, sParams, "");
        }

        /// <summary>
        /// The group value is the account id of the group, passed on as a string to limit the
        /// totals to that account.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            // Ergebnisgruppe
            return moGetRptFooters(oClientInfo, sParams, DataTypeFunctions.gsCStr(vntGroupValue));
        }

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            // Counts the same groups as the body (one per OpenItemID) so the page count fits the
            // body's paging.
            StringBuilder sSql = new StringBuilder("SELECT oi.OpenItemID FROM ");
            sSql.Append(msGetTables());
            string sWhere = msGetClause(oClientInfo, sParams);
            if (sWhere.bIsNotNullOrEmpty())
            {
                sSql.Append(" WHERE ");
                sSql.Append(sWhere);
            }
            sSql.Append(" GROUP BY oi.OpenItemID");

            Recordset rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql.ToString());
            int lRecCount = 0;
            // RecordCount is read only when at least one row exists; otherwise the count stays 0.
            if (!rs.EOF) { lRecCount = rs.RecordCount; }

            if (lRecCount > 0)
            {
                int lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Rounds up: 101 items at page size 50 give (100/50)+1 = 3 pages, 100 items give
                // (99/50)+1 = 2; no items give 0 pages.
                return (((lRecCount - 1) / lPageSize) + 1);
            }
            else { return 0; }
        }
        #endregion

        #region internal methods
        //***********************************************************************************
        // internal methods
        //***********************************************************************************
        private clsRptFooter moGetRptFooters(ClientInfo oClientInfo, string sParams, string sGroupValue)
        {
            // Totals are summed over every filtered sub row, not only the rows of the current
            // page.
            StringBuilder sSql = new StringBuilder("SELECT ");
            sSql.Append("SUM(s.DebtInternal) AS SumDebtInternal,");
            sSql.Append("SUM(s.CredInternal) AS SumCredInternal");
            sSql.Append(" FROM ");
            sSql.Append(msGetTables());
            string sWhere = msGetClause(oClientInfo, sParams);

            if (sGroupValue.bIsNotNullOrEmpty())
            {
                // The group value is converted to an integer before being added as the account
                // condition.
                sWhere = sWhere.gsClauseAnd("oi.AccountID=" + DataTypeFunctions.glCInt(sGroupValue));
            }
            if (sWhere.bIsNotNullOrEmpty())
            {
                sSql.Append(" WHERE ");
                sSql.Append(sWhere);
            }

            // Systemwährung
            string sCurrSys = Currencies.gsCurrUnitInternal(oClientInfo, -1);

            decimal ccySumDebtInternal = 0;
            decimal ccySumCredInternal = 0;
            decimal ccySumBalanceInternal = 0;
            // frs[0] and frs[1] follow the order of the two SUM columns in the select.
            FastRecordset frs = DataMethods.gfrsGetFastRecordsetDirect(oClientInfo, sSql.ToString());
            // With no result row all three totals stay 0 and the footer still shows zeros.
            if (!frs.EOF)
            {
                ccySumDebtInternal = frs[0].cValue;
                ccySumCredInternal = frs[1].cValue;
                // The balance is derived here rather than queried, e.g. debit 150.00 and credit
                // 40.00 give 110.00.
                ccySumBalanceInternal = ccySumDebtInternal - ccySumCredInternal;
            }

            clsRptFooter oRptBalance = new clsRptFooter();
            // The blank item sits under OP-Nr. and the label under Belegnr., so amounts and
            // currency line up with the header columns.
            oRptBalance.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptBalance.gAddItem((sGroupValue.bIsNotNullOrEmpty() ? Dictionary.gsTranslate(oClientInfo, "Summe")
                : Dictionary.gsTranslate(oClientInfo, "Gesamtsumme")), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptBalance.gAddItem(StringFunctions.Format(ccySumDebtInternal, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptBalance.gAddItem(StringFunctions.Format(ccySumCredInternal, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptBalance.gAddItem(StringFunctions.Format(ccySumBalanceInternal, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptBalance.gAddItem(sCurrSys, PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");

            return oRptBalance;
        }

        /// <summary>
        /// Tabellen für das Select Statement
        /// </summary>
        private string msGetTables()
        {
            // Inner joins drop open items that have no sub rows or whose account is not found.
            StringBuilder sTables = new StringBuilder("tdOpenItemsImpAcMain oi INNER JOIN tdOpenItemsImpAcSub s ON oi.OpenItemID=s.OpenItemID");
            sTables.Append(" INNER JOIN tdImpersonalAccounts a ON a.AccountID=oi.AccountID");
            return sTables.ToString();
        }

        /// <summary>
        /// Where-Klausel
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = string.Empty;
            // The current division restricts the data unless chkAllDivisions is set in the
            // parameters.
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
            {
                sClause = "oi.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString();
            }
            // Each entry pairs a parameter name with a condition template; the parameter's value
            // is filled into $1.
            string sXMLAttr = "txtAccountFromExt:a.AccountNumber>='$1';txtAccountToExt:a.AccountNumber<='$1'";
            sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sXMLAttr, sParams));
            sXMLAttr = "txtOpenItemFrom:oi.OpenItemNr>='$1';txtOpenItemTo:oi.OpenItemNr<='$1'";
            sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sXMLAttr, sParams));

            // Stichdatum
            string sDate = "s.DocumentDate"; // Belegdatum
            // cboCalcDateType 1 selects the booking date; any other value, including none, keeps
            // the document date.
            if (DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboCalcDateType", "")) == 1)
            {
                sDate = "s.BookingDate";  // Buchungsdatum
            }
            // Sub rows dated after the cutoff are left out, which gives the historical view as of
            // that day.
            sClause = sClause.gsClauseAnd(sDate + "<=" + mdtCalcDate(oClientInfo, sParams).gs2Sql());

            string sCurr = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");
            // The currency condition is added only when cboCurrency has a value.
            sClause = sClause.gsClauseAnd("oi.CurrUnit=" + sCurr.gs2Sql(), sCurr.bIsNotNullOrEmpty());

            // Sachkonten mit Zugriffsrechten einschränken
            string sPermission = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "ImpersonalAccounts", "");
            if (sPermission.bIsNotNullOrEmpty())
            {
                // The permission clause refers to the full table name, so it is rewritten to the
                // alias a used in msGetTables.
                sPermission = sPermission.Replace("tdImpersonalAccounts.", "a.");
                sClause = sClause.gsClauseAnd(sPermission);
            }

            return sClause;
        }

        /// <summary>
        /// Pflichtfeld Stichtag - immer im korrekten Datumsformat
        /// </summary>
        private DateTime mdtCalcDate(ClientInfo oClientInfo, string sParams)
        {
            // An invalid or missing txtCalcDate falls back to the client's booking date, so a
            // usable cutoff always exists.
            DateTime dtCalcDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtCalcDate", ""));
            if (!DataTypeFunctions.gbDate(dtCalcDate))
            {
                dtCalcDate = oClientInfo.oClientProperties.dtBookingDate;
            }
            return dtCalcDate;
        }
        #endregion
    }
}
