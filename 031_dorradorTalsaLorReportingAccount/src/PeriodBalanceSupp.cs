/*
 * Builds a paged balance list of supplier accounts for one booking period, in internal currency.
 * For each supplier it shows the carried-forward balance, the period's debits and credits, the
 * debits and credits from the start of that period's thousands block up to the chosen period, and
 * the resulting balance. msGetClause turns the XML parameters into the shared WHERE text used by
 * body, footer and page count. That text covers supplier account type, division, number range,
 * supplier group, group account, entity permissions and the period range. msGetClause2 builds the
 * correlated filter used by the single-period subqueries. The body groups journal lines per
 * supplier, the footer totals the same lines, and the page count counts the grouped rows to size
 * the pages.
 */
using System;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using static dorrador.Sys.Main.PublicEnums;
using dorrador.Sys.Permissions;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Reporting.Accounting
{
	public class PeriodBalanceSupp : IRptInterface
	{
		/// <summary>
		/// The caption is the translated title, an HTML line break, then the caption of the period
		/// read from cboPeriod.
		/// </summary>
		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			string sCaption = "";

            int lPeriod = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriod", ""));
            string sPeriodCaption = Sys.Main.Period.gsGetPeriodCaption(oClientInfo, lPeriod);

            sCaption = Dictionary.gsTranslate(oClientInfo, "Saldenliste Kreditoren") + "<br>" + sPeriodCaption;

            return sCaption;
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
		{            
			return "";
		}

		/// <summary>
		/// Nine columns; goGetRptFooter adds exactly nine items in the same order, and the body's
		/// amount fields follow Vortrag through Saldo in this order.
		/// </summary>
		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oHeader = new clsRptHeader();

			oHeader.gAddItem("70", "Lieferantennr.", wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("*", "Matchcode", wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("80", "Vortrag", wfEnumAligns.wfEnumAlignsRight, "", 4);
			oHeader.gAddItem("80", "Soll Periode", wfEnumAligns.wfEnumAlignsRight, "", 4);
			oHeader.gAddItem("90", "Haben Periode", wfEnumAligns.wfEnumAlignsRight, "", 4);
			oHeader.gAddItem("80", "Soll Jahr", wfEnumAligns.wfEnumAlignsRight, "", 4);
			oHeader.gAddItem("80", "Haben Jahr", wfEnumAligns.wfEnumAlignsRight, "", 4);
            oHeader.gAddItem("80", "Saldo", wfEnumAligns.wfEnumAlignsRight, "", 4);
            oHeader.gAddItem("40", "Wkz", wfEnumAligns.wfEnumAlignsLeft);

            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");

			return oHeader;
		}

		public Sys.Data.Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			Sys.Data.Recordset cRecordset = null;
            int nPageSize = 0;
            // The internal currency code is added to the field list as a literal, so every row
            // carries the same code for the Wkz column.
            string sInternalCurrency = Currencies.gsCurrUnitInternal(oClientInfo);
            // msGetClause2 refers to j.AccountID, so its text only works inside this outer query,
            // where tdBookingJournalPos is aliased j.
            string sClause2 = msGetClause2(oClientInfo, sParams);

            // ISNULL makes a missing sum count as 0 in the balance, e.g. carry 500, debit 200 and
            // no credits give 500 + 200 − 0 = 700.
            string sFields = "j.AccountID as EntitySuppliers, c.SupplierNumber, a.Matchcode, SUM(BalanceCarryInternal), " +
                "(SELECT SUM(DebitAmountInternal) FROM tdBookingJournalPos WHERE " + sClause2 + "), " +
                "(SELECT SUM(CreditAmountInternal) FROM tdBookingJournalPos WHERE " + sClause2 + "), " +
                "SUM(DebitAmountInternal), SUM(CreditAmountInternal), " +
                "ISNULL(SUM(BalanceCarryInternal),0) + ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0), " +
                Sys.Data.Extensions.gs2Sql(sInternalCurrency);

            // Only journal lines with AccountType 3 join a supplier; the ga join is required
            // because msGetClause may filter on ga.GroupAccountName.
            string sTables = "tdBookingJournalPos j LEFT JOIN tdSuppliers c on j.AccountType=3 AND j.AccountID=c.SupplierID " +
                "LEFT JOIN tdAddresses a ON c.AddressID=a.AddressID left join tdGroupAccountsS ga on c.GroupAccount=ga.GroupAccountName";

            string sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            // With bPeriod false the WHERE text spans the block start through the chosen period,
            // so the plain SUMs here are range totals, while the subqueries cover only the chosen
            // period.
            string sClause = msGetClause(oClientInfo, sParams, false);

            //SQL-String für Having-Bedingung
            string sHaving = "c.SupplierNumber,a.Matchcode,j.AccountID";
            // The string starts with the grouping columns, and BalanceCust.msGetHavingClause
            // appends its condition; glGetRptPageCount appends the same call after its GROUP BY,
            // so counting and paging group alike.
            sHaving += BalanceCust.msGetHavingClause(sParams);

            nPageSize = Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting);
            cRecordset = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, nPageSize, sFields, sTables, sClause, sHaving, sOrder);

            return cRecordset;
		}

		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			clsRptFooter oFooter = new clsRptFooter();
			string sTables, sClause, sFields;
			Sys.Data.Recordset cRecordset;

            string sInternalCurrency = Currencies.gsCurrUnitInternal(oClientInfo);
			string sClause3 = msGetClause(oClientInfo, sParams, true);

			oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), wfEnumAligns.wfEnumAlignsRight);

            // Same aggregates as the body but without grouping; the two zeros hold the places of
            // the period debit and credit, which are filled afterwards.
            sFields = "SUM(BalanceCarryInternal),0,0, SUM(DebitAmountInternal), SUM(CreditAmountInternal), ISNULL(SUM(BalanceCarryInternal),0) + ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0)";
            sTables = "tdBookingJournalPos j LEFT JOIN tdSuppliers c on j.AccountType=3 AND j.AccountID=c.SupplierID " +
                "LEFT JOIN tdAddresses a ON c.AddressID=a.AddressID left join tdGroupAccountsS ga on c.GroupAccount=ga.GroupAccountName";
            sClause = msGetClause(oClientInfo, sParams, false);

            // sClause covers the whole range and sClause3 only the chosen period; no grouping or
            // having condition is applied, so the totals cover every line the WHERE text matches.
            cRecordset = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause);
            // With no result row, six blank items still keep the currency code in the ninth
            // column.
            if (cRecordset.EOF)
            {
                oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            }
            else
            {
                // Replaces the zero placeholders with sums for the chosen period only, so indices
                // 0 to 5 line up with Vortrag through Saldo.
                cRecordset[1].Value = DataMethods.gcGetDBValue(oClientInfo, "SUM(DebitAmountInternal)", sTables, sClause3);
                cRecordset[2].Value = DataMethods.gcGetDBValue(oClientInfo, "SUM(CreditAmountInternal)", sTables, sClause3);
                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, cRecordset[0].cValue, sInternalCurrency), wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, cRecordset[1].cValue, sInternalCurrency), wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, cRecordset[2].cValue, sInternalCurrency), wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, cRecordset[3].cValue, sInternalCurrency), wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, cRecordset[4].cValue, sInternalCurrency), wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, cRecordset[5].cValue, sInternalCurrency), wfEnumAligns.wfEnumAlignsRight);
            }
            oFooter.gAddItem(sInternalCurrency, wfEnumAligns.wfEnumAlignsLeft);
            
			return oFooter;            
		}

		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int lPageSize;
			int lCounter;
			
            // The subquery groups matching lines per account with the same having condition as the
            // body, so the outer count equals the number of supplier rows.
            string sTables =
                "(SELECT j.AccountID FROM tdBookingJournalPos j LEFT JOIN tdSuppliers c on j.AccountType=3 AND j.AccountID=c.SupplierID " +
                "LEFT JOIN tdAddresses a ON c.AddressID=a.AddressID Left join tdGroupAccountsS ga on c.GroupAccount=ga.GroupAccountName " +
                "WHERE " + msGetClause(oClientInfo, sParams, false) + " GROUP BY j.AccountID" + BalanceCust.msGetHavingClause(sParams) + ") m";
            lCounter = DataMethods.glGetDBCount(oClientInfo, sTables, string.Empty, "AccountID");
            if (lCounter > 0)
            {
                lPageSize = Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting);
                // Ceiling division: 101 rows with page size 50 give 100/50 + 1 = 3 pages, 100 rows
                // give 2, and no rows give 0.
                return (lCounter - 1) / lPageSize + 1;
            }
            else
                return 0;
		}

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        /// <summary>
        /// bPeriod true limits the clause to exactly the chosen period (footer period sums); false
        /// spans from the block start to it (body, footer range sums, page count).
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams, bool bPeriod)
        {
            string sClause;

            int lPeriod = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriod", ""));
            // Integer division drops the last three digits and "000" is appended, e.g. period 7012
            // gives 7 and then 7000.
            int lPeriodStart = DataTypeFunctions.glCInt(DataTypeFunctions.glCInt(lPeriod / 1000).ToString() + "000");
            sClause = "j.AccountType=3 ";
            // The division filter applies only while chkAllDivisions is empty.
            if (Sys.Data.Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "")))
                sClause = DataTools.gsClauseAnd(sClause, "j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
            // Each entry names an XML field and the condition that takes its text at $1, giving an
            // optional supplier number range.
            string sClauseXML = "txtSupplierFromExt:SupplierNumber>='$1';txtSupplierToExt:SupplierNumber<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sClauseXML, sParams));

            string sClauseSupReportGroup = "";
            string sWhere;

            sWhere = XmlFunctions.gsGetXMLText(sParams, "cboSupplierGroup", "");
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sWhere))
            {
                if (Sys.Data.Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkSubGroups", "")))
                    sClauseSupReportGroup = "SupplierGroup=" + DataTools.gsStr2Sql(sWhere);
                else
                {
                    // With chkSubGroups set, the group's tree path is read and every group whose
                    // path starts with it is included; an empty path falls back to the exact
                    // group.
                    string sSp = DataMethods.gsGetDBValue(oClientInfo, "SupplierGroupTree", "tdSupplierGroups", "SupplierGroupName=" + DataTools.gsStr2Sql(sWhere), "", wfEnumDataSources.wfDataSourceClient);
                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sSp))
                        sClauseSupReportGroup = "SupplierGroup IN (SELECT SupplierGroupName FROM tdSupplierGroups WHERE SupplierGroupTree LIKE " + Sys.Data.Extensions.gs2Sql(sSp + "%") + ")";
                    else
                        sClauseSupReportGroup = "SupplierGroup=" + DataTools.gsStr2Sql(sWhere);
                }
            }
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sClauseSupReportGroup))
            {
                // SupplierGroup belongs to tdSuppliers, hence the alias c.
                sClauseSupReportGroup = "c." + sClauseSupReportGroup;
                sClause = DataTools.gsClauseAnd(sClause, sClauseSupReportGroup);
            }

            if (bPeriod)
                sClause = DataTools.gsClauseAnd(sClause, "BookingPeriod=" + lPeriod.ToString());
            else
            {
                sClause = DataTools.gsClauseAnd(sClause, "j.BookingPeriod>=" + lPeriodStart.ToString());
                sClause = DataTools.gsClauseAnd(sClause, "j.BookingPeriod<=" + lPeriod.ToString());
            }

            string sGroupAccClause = XmlFunctions.gsGetXMLText(sParams, "cboGroupAccount", "");
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sGroupAccClause))
            {
                // Relies on the ga join present in each table list of this class.
                sClause = DataTools.gsClauseAnd(sClause, "ga.GroupAccountName = " + Sys.Data.Extensions.gs2Sql(sGroupAccClause));
            }

            string sSuppliersEntityClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Suppliers");
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sSuppliersEntityClause))
            {
                // The permission clause names tdSuppliers directly, so it is rewritten to the
                // alias c used by these joins.
                sSuppliersEntityClause = Sys.Tools.StringFunctions.Replace(sSuppliersEntityClause, "tdSuppliers.", "c.", false);
                sClause = DataTools.gsClauseAnd(sClause, sSuppliersEntityClause);
            }

            return sClause;
        }

        /// <summary>
        /// Unqualified columns refer to the subquery's own tdBookingJournalPos, and
        /// AccountID=j.AccountID ties it to the outer row; only account type, account, division and
        /// the single period restrict it.
        /// </summary>
        private string msGetClause2(ClientInfo oClientInfo, string sParams)
        {
            string sClause;
            int lPeriod = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriod", ""));
            sClause = "AccountType=3 AND AccountID=j.AccountID";
            if (Sys.Data.Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "")))
                sClause = DataTools.gsClauseAnd(sClause, "DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
            sClause = DataTools.gsClauseAnd(sClause, "BookingPeriod=" + lPeriod.ToString());
            return sClause;
        }

    }
}
