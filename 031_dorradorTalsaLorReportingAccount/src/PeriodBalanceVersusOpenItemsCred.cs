/*
 * Builds a report that compares, for each supplier, the credit balance booked in the journal with
 * the remaining amount of its uncompleted open items, both in internal currency, up to a chosen
 * period. Body, footer and page count all read the same XML parameter string and build the same
 * grouped query from msGetTables, msGetClause, msGetGroup and msGetHavingClause, so their rows,
 * totals and counts stay consistent. The body returns one page of supplier rows, the footer wraps
 * the grouped query in a subquery to total it, and the page count counts its rows. Header and
 * footer list their columns in the order the body fills them.
 */
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

using System;
using System.Text;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Accounting
{
	public class PeriodBalanceVersusOpenItemsCred : IRptInterface
	{
		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			// A missing or zero cboPeriodTo falls back to the client's current period; msGetTables
			// applies the same fallback.
			int lPeriod = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo", ""));
			if (lPeriod == 0) lPeriod = oClientInfo.oClientProperties.lCurrentPeriod;
			// The start period keeps lPeriod / 1000 and appends "001", e.g. 5012 gives 5 and then
			// 5001.
			int lPeriodStart = DataTypeFunctions.glCInt(DataTypeFunctions.glCInt(lPeriod / 1000).ToString() + "001");
			string sCaption = Period.gsGetPeriodsCaption(oClientInfo, lPeriodStart, lPeriod);
			string sRptCaption = Dictionary.gsTranslate(oClientInfo, "Abstimmung OPs mit Kreditoren-Salden ") + "<br>" + sCaption;
			sRptCaption += "<br>" + Dictionary.gsTranslate(oClientInfo, "mit Währungskurs der Buchung");
			return sRptCaption;
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			return string.Empty;
		}
		/// <summary>
		/// The six header columns match body columns 1 to 6; column 0, EntitySuppliers, has no
		/// header entry here.
		/// </summary>
		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oRptHeader = new clsRptHeader();
			oRptHeader.gAddItem("70", "Lieferantennr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			oRptHeader.gAddItem("*", "Matchcode", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			oRptHeader.gAddItem("140", "Haben-Saldo", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
			oRptHeader.gAddItem("80", "Rest OP", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
			oRptHeader.gAddItem("80", "Abweichung", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
			oRptHeader.gAddItem("40", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			
			oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");
		
			return oRptHeader;
		}
		
		/// <summary>
		/// Columns 3 to 5 hold raw numbers from SQL and are replaced in place by formatted currency
		/// strings before the recordset is returned.
		/// </summary>
		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			string sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo, -1);
			// Field order sets the column indexes used below: 0 SupplierID, 1 SupplierNumber, 2
			// Matchcode, 3 balance, 4 RestOP, 5 deviation, 6 currency literal.
			StringBuilder sbFields = new StringBuilder("c.SupplierID as EntitySuppliers, c.SupplierNumber, a.Matchcode,");
			sbFields.Append(msGetBalance());
			sbFields.Append(",m.RestOP,");
			sbFields.Append(msGetBalance());
			// The deviation is balance minus RestOP, with a supplier that has no open items
			// counted as 0, e.g. balance 70 and no open items gives 70.
			sbFields.Append("-ISNULL(m.RestOP,0),");
			sbFields.Append(sCurrUnitInternal.gs2Sql());
			
			string sTables = msGetTables(oClientInfo, sParams, sCurrUnitInternal);
			string sOrderby = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
			string sClauseSql = msGetClause(oClientInfo, sParams);
			int lDisplay= DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboDisplay", ""));
			// The HAVING text is appended to the GROUP BY list, so the paging call receives both
			// in one string.
			string sGroup = msGetGroup() + msGetHavingClause(oClientInfo, lDisplay);
						
			int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			// The clause is passed without "WHERE" and the order text from cboOrder is passed as
			// given; the paging method combines them.
			Recordset rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sbFields.ToString(), sTables, sClauseSql, sGroup, sOrderby, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);	

			// The loop walks every row on the page, and the recordset is returned at its end
			// position.
			while(!rs.EOF)
			{
				rs[3].Value = Currencies.gsCurrFormat(oClientInfo, rs[3].cValue, sCurrUnitInternal, -1);
				rs[4].Value = Currencies.gsCurrFormat(oClientInfo, rs[4].cValue, sCurrUnitInternal, -1);
				rs[5].Value = Currencies.gsCurrFormat(oClientInfo, rs[5].cValue, sCurrUnitInternal, -1);
				rs.MoveNext();
			}
			return rs;
		}

		/// <summary>
		/// sRepeatParam is not changed.
		/// </summary>
		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			clsRptFooter oRptFooter = new clsRptFooter();
			string sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo, -1);

			// The two leading items sit under the supplier number and matchcode columns so the
			// totals line up under columns 3 to 6.
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			int lDisplay = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboDisplay", ""));
			
			StringBuilder sbSql = new StringBuilder();
			sbSql.Append("SELECT sum(RestOP),sum(Balance)");
			sbSql.Append(" FROM ");
			// The inner query is the same grouped per-supplier query the body uses; the
			// unqualified RestOP resolves to m.RestOP.
			sbSql.Append("(SELECT c.SupplierID,RestOP,");
			sbSql.Append(msGetBalance());
			sbSql.Append(" AS Balance");
			sbSql.Append(" FROM ");
			sbSql.Append(msGetTables(oClientInfo, sParams, sCurrUnitInternal));

			string sClauseSql = msGetClause(oClientInfo, sParams);
			if(!string.IsNullOrEmpty(sClauseSql))
			{
				sbSql.Append(" WHERE ");
				sbSql.Append(sClauseSql);
			}			
			sbSql.Append(" GROUP BY ");
			sbSql.Append(msGetGroup());
			sbSql.Append(msGetHavingClause(oClientInfo, lDisplay));
			sbSql.Append(") s");

			// decSum1 is the total of RestOP and decSum2 the total balance; SUM skips suppliers
			// whose RestOP is NULL.
			FastRecordset frs = DataMethods.gfrsGetFastRecordsetDirect(oClientInfo, sbSql.ToString());
			decimal decSum1 = frs[0].cValue;
			decimal decSum2 = frs[1].cValue;
			// Items follow the header order: balance, RestOP, then balance minus RestOP, e.g. 700
			// and 650 give 50.
			oRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, decSum2, sCurrUnitInternal, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, decSum1, sCurrUnitInternal, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, decSum2 - decSum1, sCurrUnitInternal, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem(sCurrUnitInternal, PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
			return oRptFooter;
		}
			
		/// <summary>
		/// Counts the grouped supplier rows under the same filters and HAVING as the body and turns
		/// them into pages.
		/// </summary>
		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int lDisplay= DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboDisplay", ""));
			StringBuilder sbSql = new StringBuilder("(SELECT (c.SupplierID) FROM ");
			sbSql.Append(msGetTables(oClientInfo, sParams, Currencies.gsCurrUnitInternal(oClientInfo, -1)));			

			string sClauseSql = msGetClause(oClientInfo, sParams);
			if(!string.IsNullOrEmpty(sClauseSql))
			{
				sbSql.Append(" WHERE ");
				sbSql.Append(sClauseSql);
			}

			sbSql.Append(" GROUP BY ");
			sbSql.Append(msGetGroup());
			sbSql.Append(msGetHavingClause(oClientInfo, lDisplay));
			sbSql.Append(") s");

			int lRetValue = DataMethods.glGetDBValue(oClientInfo, "count(1)", sbSql.ToString());
			if (lRetValue > 0)
			{
				int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
				// Integer division rounds up, e.g. 45 rows with page size 20 gives 44 / 20 + 1 =
				// 3; zero rows return 0.
				return ((lRetValue - 1) / lPageSize) + 1;
			}
			else
				return 0;
		}

		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			return null;
		}

		/// <summary>
		/// Joins all filters with AND and returns an empty string when none apply, so callers add
		/// "WHERE" only for a non-empty result.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			string sClauseSql = string.Empty;
			// An empty chkAllDivisions limits suppliers to division 0, no division, or the
			// client's current division.
			if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
			{
				sClauseSql = DataTools.gsClauseAnd(sClauseSql, "(c.Division=0 OR c.Division IS NULL OR c.Division=" + oClientInfo.oClientProperties.lDivisionNr.ToString() + ")");
			}

			// Each rule applies only when its parameter is present, with $1 replaced by the value;
			// supplier numbers compare as text.
			string sXMLFilter = "txtSupplierFromExt:c.SupplierNumber>='$1';txtSupplierToExt:c.SupplierNumber<='$1'";
			sClauseSql = DataTools.gsClauseAnd(sClauseSql, XmlFunctions.gsBuildClauseFromXML(sXMLFilter, sParams));

			string sSuppGroupFilter = "";
			string sSuppGroup = XmlFunctions.gsGetXMLText(sParams, "cboSupplierGroup", "");
			if(sSuppGroup.bIsNotNullOrEmpty())
			{
				// Without chkSubGroups only the exact group matches; with it, every group whose
				// tree path starts with the selected group's path matches.
				if(XmlFunctions.gsGetXMLText(sParams, "chkSubGroups", "").bIsNullOrEmpty())
					sSuppGroupFilter = "c.SupplierGroup=" + DataTools.gsStr2Sql(sSuppGroup);
				else
				{
					string sSuppGroupTree = DataMethods.gsGetDBValue(oClientInfo, "SupplierGroupTree", "tdSupplierGroups", "SupplierGroupName=" + DataTools.gsStr2Sql(sSuppGroup));
					if(sSuppGroupTree.bIsNotNullOrEmpty())
						sSuppGroupFilter = "c.SupplierGroup IN (SELECT SupplierGroupName FROM tdSupplierGroups WHERE SupplierGroupTree LIKE " + (sSuppGroupTree + "%").gs2Sql() + ")"; 
					else
						sSuppGroupFilter = "c.SupplierGroup=" + DataTools.gsStr2Sql(sSuppGroup);
				}
			}
			if(sSuppGroupFilter.bIsNotNullOrEmpty()) sClauseSql = DataTools.gsClauseAnd(sClauseSql, sSuppGroupFilter);
			
			string sPermissionClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Suppliers", "");
			if (sPermissionClause.bIsNotNullOrEmpty())
			{
				// The permission clause is written for tdSuppliers and is rewritten to the alias c
				// used in the FROM list.
				sPermissionClause = StringFunctions.Replace(sPermissionClause, "tdSuppliers.", "c.", false);
				sClauseSql = DataTools.gsClauseAnd(sClauseSql, sPermissionClause);
			}

			return sClauseSql;
		}
		
		private string msGetTables(ClientInfo oClientInfo, string sParams, string sCurrUnitInternal)
		{
			int lPeriod = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo", ""));
			if (lPeriod == 0) lPeriod = oClientInfo.oClientProperties.lCurrentPeriod;
			// The journal range starts at lPeriod / 1000 followed by "000", e.g. 5012 gives 5000,
			// and ends at lPeriod.
			int lPeriodStart = DataTypeFunctions.glCInt(DataTypeFunctions.glCInt(lPeriod / 1000).ToString() + "000");

			bool bSingleDivision = XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty();
			StringBuilder sbTables = new StringBuilder();
			sbTables.Append("tdSuppliers c INNER JOIN tdAddresses a ON c.AddressID=a.AddressID");
			sbTables.Append(" LEFT JOIN ");
			// m holds at most one row per supplier, so joining it before the journal does not
			// multiply the journal sums.
			sbTables.Append(msOpenItemsTable(oClientInfo, sCurrUnitInternal, bSingleDivision, lPeriod));
			sbTables.Append(" ON m.SupplierID=c.SupplierID");
			// LEFT JOIN keeps suppliers without postings in range; their balance becomes 0 through
			// ISNULL. Only AccountType 3 postings count.
			sbTables.Append(" LEFT JOIN tdBookingJournalPos j ON c.SupplierID=j.AccountID");
			sbTables.Append(" AND j.AccountType=3");
			sbTables.Append(" AND j.BookingPeriod>=" + lPeriodStart.ToString());
			sbTables.Append(" AND j.BookingPeriod<=" + lPeriod.ToString());
			if(bSingleDivision)
			{
				sbTables.Append(" AND j.DivisionNr=");
				sbTables.Append(oClientInfo.oClientProperties.lDivisionNr);
			}
			return sbTables.ToString();
		}
		private string msGetGroup()
		{
			// m.RestOP is in the group list so it can be selected and compared without an
			// aggregate.
			return "c.SupplierID,c.SupplierNumber,m.RestOP,a.Matchcode";
		}
		private string msGetBalance()
		{
			// The sign is flipped so a credit balance shows as positive, e.g. carry 0, debit 30,
			// credit 100 gives -(0 + 30 - 100) = 70. msGetHavingClause repeats this expression
			// literally and must match it.
			return "-(ISNULL(SUM(j.BalanceCarryInternal),0) + ISNULL(SUM(j.DebitAmountInternal),0) - ISNULL(SUM(j.CreditAmountInternal),0))";
		}
		private string msGetRestOP(string sCurrUnitInternal)
		{
			// Items whose currency is the internal one sum their own amounts; all others sum their
			// internal-currency amounts.
			return "(case when CurrUnit=" + sCurrUnitInternal.gs2Sql() + " then SUM(SumInvoiced-SumPayed-SumCashDiscount) else SUM(SumInvoicedInternal-SumPayedInternal-SumCashDiscountInternal) end) as RestOP";
		}

		private string msOpenItemsTable(ClientInfo oClientInfo, string sCurrUnitInternal, bool bDivisions, int lEndPeriod)
		{
			StringBuilder sbTable = new StringBuilder();
			// The inner query groups by supplier and currency so the CASE sees one currency per
			// group; the outer query adds these per supplier.
			sbTable.Append("(select oi.SupplierID,sum(oi.RestOP) as RestOP");
			sbTable.Append(" from (select SupplierID,");
			sbTable.Append(msGetRestOP(sCurrUnitInternal));
			sbTable.Append(" from tdOpenItemsCredMain WHERE Completed=0");
			DateTime oEndDate = Period.gdtPeriod2Date(oClientInfo, lEndPeriod, false);
			// When the end period converts to a date, open items are limited by InitialDate;
			// otherwise the stored Period number is compared.
			if(oEndDate > DateTime.MinValue)
			{
				sbTable.Append(" AND InitialDate<=" + oEndDate.gs2Sql());
			}
			else
			{
				sbTable.Append(" AND Period<=" + lEndPeriod.ToString());
			}
			// With a single division, only open items of the client's current division are
			// included, like the journal filter in msGetTables.
			if(bDivisions)
			{
				sbTable.Append(" AND DivisionNr=");
				sbTable.Append(oClientInfo.oClientProperties.lDivisionNr);
			}
			sbTable.Append(" group by SupplierID,CurrUnit) oi");
			sbTable.Append(" group by oi.SupplierID) m");
			return sbTable.ToString();
		}

		private string msGetHavingClause(ClientInfo oClientInfo, int lDisplay)
		{
			switch (lDisplay)
			{
				// cboDisplay 1 keeps only suppliers whose balance differs from RestOP, 2 only
				// those where they agree; any other value adds no HAVING and shows all.
				case 1: return " HAVING -(ISNULL(SUM(j.BalanceCarryInternal),0) + ISNULL(SUM(j.DebitAmountInternal),0) - ISNULL(SUM(j.CreditAmountInternal),0))<>ISNULL(m.RestOP,0)";
				case 2: return " HAVING -(ISNULL(SUM(j.BalanceCarryInternal),0) + ISNULL(SUM(j.DebitAmountInternal),0) - ISNULL(SUM(j.CreditAmountInternal),0))=ISNULL(m.RestOP,0)";
			}
			return string.Empty;
		}
	}
}
