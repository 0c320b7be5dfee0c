/*
 * Builds a paged report that compares each customer's booked period balance with the sum of that
 * customer's still-open receivable items, and shows the difference in the internal currency. The
 * body, the footer totals and the page count all reuse the same FROM, WHERE, GROUP BY and HAVING
 * fragments from the private builders, so all three work on the same set of customer rows. The
 * balance expression is summed from journal lines that are left-joined by account and period
 * range. The open-item amount comes from a derived table aliased m, grouped per customer. The
 * display option either filters the grouped rows to mismatches or to matches, or leaves them
 * unfiltered.
 */
using System;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using DataEnums = dorrador.Sys.Data.PublicEnums;
using MainEnums = dorrador.Sys.Main.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Accounting
{
	/// <summary>
	/// Abstimmung der Salden mit OnpenItems
	/// </summary>
	public class PeriodBalanceVersusOpenItemsDebt  : IRptInterface 
	{
		#region Public Methods

		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			// A missing or zero cboPeriodTo falls back to the client's current period, the same
			// fallback msGetTables uses for the journal range.
			int lPeriodTo = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo",""));
			if( lPeriodTo == 0 ) lPeriodTo = oClientInfo.oClientProperties.lCurrentPeriod;

			// The first period of the same thousand-block is used for the caption, e.g. 23005 /
			// 1000 = 23, then "23" + "001" = 23001, so the caption spans 23001 to 23005.
			int lPeriodFrom = DataTypeFunctions.glCInt(DataTypeFunctions.glCInt(lPeriodTo/1000).ToString() + "001"); 
			string sPeriodCaption = Period.gsGetPeriodsCaption(oClientInfo, lPeriodFrom, lPeriodTo);

			string sCaption = Dictionary.gsTranslate(oClientInfo, "Abstimmung OPs mit Debitoren-Salden ") + "<br>" + sPeriodCaption;

			// Hinweis Währung
			sCaption = sCaption + "<br>" + Dictionary.gsTranslate(oClientInfo, "mit Währungskurs der Buchung");
			return sCaption;
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			return string.Empty;
		}

		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oHeader = new clsRptHeader();
			// Six columns, in the same order as the body's visible fields after the customer ID:
			// number, matchcode, balance, open rest, difference and currency unit.
			oHeader.gAddItem("70", "Kundennr.");
			oHeader.gAddItem("*", "Matchcode");
			oHeader.gAddItem("80", "Saldo", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumHeaderDataType.wfHeaderTypeNumber);
			oHeader.gAddItem("80", "Rest OP", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumHeaderDataType.wfHeaderTypeNumber);
			oHeader.gAddItem("80", "Abweichung", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumHeaderDataType.wfHeaderTypeNumber);
			oHeader.gAddItem("40", "Wkz");

			oHeader.gbTranslateDescriptions(oClientInfo, "", "*");
			return oHeader;
		}

		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			string sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo, -1);

			// The customer ID is selected first and aliased EntityCustomers, so the amounts land
			// at indexes 3, 4 and 5, which the formatting loop below relies on.
			StringBuilder sbFields = new StringBuilder("c.CustomerID as EntityCustomers, c.CustomerNumber, a.Matchcode,");
			sbFields.Append(msGetBalance());
			sbFields.Append(",m.RestOP,");
			sbFields.Append(msGetBalance());
			// The difference is balance minus open rest, with a customer that has no open items
			// counted as 0 rest. For example, 500 - ISNULL(NULL,0) = 500.
			sbFields.Append("-ISNULL(m.RestOP,0),");
			sbFields.Append(sCurrUnitInternal.gs2Sql());

			string sTables = msGetTables(oClientInfo, sParams, sCurrUnitInternal);
			string sOrder  = XmlFunctions.gsGetXMLText(sParams, "cboOrder","");
			string sClause = msGetClause(oClientInfo, sParams);

			int lDisplay = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboDisplay",""));
			// The HAVING part is appended to the GROUP BY text because it filters on aggregated
			// balances and must come after the grouping.
			string sGroup = msGetGroup() + msGetHavingClause(oClientInfo, lDisplay);

			int lPageSize = Settings.glGetPageSize(oClientInfo,MainEnums.wfEnumPageSize.wfPageSizeReporting);
			Recordset rsReport = DataMethods.grsGetDBRecordsetPage(
				oClientInfo,
				lPage, 
				lPageSize,
				sbFields.ToString(),
				sTables,
				sClause, 
				sGroup,
				sOrder,
				DataEnums.wfEnumDataSources.wfDataSourceClient);

			// Rück-Rundung wegen Word-Serien-Brief
			while (!rsReport.EOF)
			{
				// Each of the three amount columns is overwritten in place with the
				// currency-formatted value for the internal currency unit.
				rsReport[3].Value = Currencies.gsCurrFormat(oClientInfo, rsReport[3].cValue, sCurrUnitInternal, -1);
				rsReport[4].Value = Currencies.gsCurrFormat(oClientInfo, rsReport[4].cValue, sCurrUnitInternal, -1);
				rsReport[5].Value = Currencies.gsCurrFormat(oClientInfo, rsReport[5].cValue, sCurrUnitInternal, -1);
				rsReport.MoveNext();
			}

			return rsReport;
		}
			
		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			clsRptFooter oFooter = new clsRptFooter();

			string sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo, -1);

			// Footer1
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			// Footer2
			int lDisplay = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboDisplay","")); // Anzeige: Differenzen,Übereinstimmungen
			
			StringBuilder sbSummary = new StringBuilder();
			// The outer query sums the per-customer rows from an inner grouped query, so the
			// totals cover exactly the customers the body would list under the same display
			// filter, across all pages.
			sbSummary.Append("SELECT sum(RestOP),sum(Balance)");
			sbSummary.Append(" FROM ");
			sbSummary.Append("(SELECT c.CustomerID,RestOP,");
			sbSummary.Append(msGetBalance());
			sbSummary.Append(" AS Balance");
			sbSummary.Append(" FROM ");
			sbSummary.Append(msGetTables(oClientInfo, sParams, sCurrUnitInternal));

			string sClause = msGetClause(oClientInfo, sParams);
			if (!string.IsNullOrEmpty(sClause))
			{
				sbSummary.Append(" WHERE ");
				sbSummary.Append(sClause);
			}

			sbSummary.Append(" GROUP BY ");
			sbSummary.Append(msGetGroup());
			sbSummary.Append(msGetHavingClause(oClientInfo, lDisplay));
			sbSummary.Append(") s");

			FastRecordset rsSummary = DataMethods.gfrsGetFastRecordsetDirect(oClientInfo, sbSummary.ToString());

			// Index 0 is the open-rest sum and index 1 is the balance sum, following the SELECT
			// order above.
			decimal decRestOP   = rsSummary[0].cValue;
			decimal decSaldo    = rsSummary[1].cValue;

			oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, decSaldo, sCurrUnitInternal, -1),PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, decRestOP, sCurrUnitInternal, -1),PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			// The footer's difference is derived the same way as the row difference, balance minus
			// open rest, so it matches the sum of the rows' Abweichung values.
			oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, decSaldo - decRestOP, sCurrUnitInternal, -1),PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem(sCurrUnitInternal);
			return oFooter;
		}

		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int lDisplay = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboDisplay","")); // Anzeige: Differenzen,Übereinstimmungen
			// The count is taken over the grouped derived table, so it counts customers left after
			// HAVING rather than joined journal lines.
			StringBuilder sbRecordset = new StringBuilder("(SELECT (c.CustomerID) FROM ");
			sbRecordset.Append(msGetTables(oClientInfo, sParams, Currencies.gsCurrUnitInternal(oClientInfo, -1)));

			string sClause = msGetClause(oClientInfo, sParams);
			if (!string.IsNullOrEmpty(sClause))
			{
				sbRecordset.Append(" WHERE ");
				sbRecordset.Append(sClause);
			}

			sbRecordset.Append(" GROUP BY ");
			sbRecordset.Append(msGetGroup());
			sbRecordset.Append(msGetHavingClause(oClientInfo, lDisplay));
			sbRecordset.Append(") s");

			int lRecordCount = DataMethods.glGetDBValue(
				oClientInfo,
				"count(1)",
				sbRecordset.ToString(),
				"",
				0,
				DataEnums.wfEnumDataSources.wfDataSourceClient);

			if (lRecordCount > 0)
			{
				int lPageSize = Settings.glGetPageSize(oClientInfo, MainEnums.wfEnumPageSize.wfPageSizeReporting);
				// Pages are rounded up. For example, 45 customers with a page size of 20 give (44
				// / 20) + 1 = 3.
				return ((lRecordCount - 1) / lPageSize) + 1;
			}
			else
				return 0;
		}
		
		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, Object vntGroupValue)
		{
			return null;
		}
		#endregion

		#region Private Methods
		
		/// <summary>
		/// Combines division, customer-number range, customer group and entity-permission
		/// conditions with AND. Any part that yields nothing is skipped.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			string sClause = string.Empty;
			if( XmlFunctions.gsGetXMLText(sParams,"chkAllDivisions","").bIsNullOrEmpty())
			{
				// Unless chkAllDivisions is set, customers without a division (0 or NULL) are kept
				// together with those of the client's current division.
				sClause = DataTools.gsClauseAnd(sClause, "(c.Division=0 OR c.Division IS NULL OR c.Division=" + oClientInfo.oClientProperties.lDivisionNr.ToString() + ")");
			}
			string sListCustomerRangeExt = "txtCustomerFromExt:c.CustomerNumber>='$1';txtCustomerToExt:c.CustomerNumber<='$1'" ;
			// cboCustomerFromExt and txtCustomerToExt map to a lower and an upper bound on
			// c.CustomerNumber, with the parameter value put in place of $1.
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sListCustomerRangeExt,sParams));

			// Kundengruppe
			string sClauseGroup = "";
			string sCustomerGroup = XmlFunctions.gsGetXMLText(sParams,"cboCustomerGroup","");
			if (sCustomerGroup.bIsNotNullOrEmpty())
			{
				if(XmlFunctions.gsGetXMLText(sParams, "chkSubGroups","").bIsNullOrEmpty())
					sClauseGroup = "c.CustomerGroup=" + DataTools.gsStr2Sql(sCustomerGroup);
				else
				{
					// With subgroups requested, the group's tree path is looked up. Every group
					// whose path starts with it is included. If no path is found, the filter falls
					// back to an exact group match.
					string sGroupTree = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups", "CustomerGroupName=" + DataTools.gsStr2Sql(sCustomerGroup), "", DataEnums.wfEnumDataSources.wfDataSourceClient);
					if( sGroupTree.bIsNotNullOrEmpty() )
						sClauseGroup = "c.CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " + (sGroupTree+"%").gs2Sql() + ")";
					else
						sClauseGroup = "c.CustomerGroup=" + DataTools.gsStr2Sql(sCustomerGroup);
				}
			}
			if( sClauseGroup.bIsNotNullOrEmpty() )
				sClause = DataTools.gsClauseAnd(sClause, sClauseGroup) ;

			// EntityPermissions
			string sClausePermission = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Customers", "");
			if( sClausePermission.bIsNotNullOrEmpty() )
			{
				// The permission clause is written against tdCustomers, so its column prefix is
				// rewritten to the alias c used in this report's FROM text.
				sClausePermission = StringFunctions.Replace(sClausePermission, "tdCustomers.","c.", false);
				sClause = DataTools.gsClauseAnd(sClause, sClausePermission) ;
			}
			
			return sClause;
		}

		private string msGetTables(ClientInfo oClientInfo, string sParams, string sCurrUnitInternal)
		{
			// A zero or missing cboPeriodTo ends the journal range at the current period. For
			// example, lEndPeriod 23005 gives lStartPeriod 23000, so the range 23000 to 23005 is
			// summed.
			int lPeriodTo = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo",""));

			int lEndPeriod;
			if (lPeriodTo == 0) 
				lEndPeriod = oClientInfo.oClientProperties.lCurrentPeriod;
			else
				lEndPeriod = lPeriodTo;

			int lStartPeriod = DataTypeFunctions.glCInt(DataTypeFunctions.glCInt(lEndPeriod / 1000).ToString() + "000"); 
			// This flag is true when chkAllDivisions is empty. In that case both the open items
			// and the journal lines are limited to the current division.
			bool bAllDivisions = XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty();

			// left join with booking balance
			StringBuilder sTables = new StringBuilder();
			
			sTables.Append("tdCustomers c INNER JOIN tdAddresses a ON c.AddressID=a.AddressID");
			
			sTables.Append(" LEFT JOIN ");
			// The raw lPeriodTo is passed here, so a zero value adds no period bound to the open
			// items, unlike the journal join.
			sTables.Append(this.msOpenItemsTable(oClientInfo, sCurrUnitInternal, bAllDivisions, lPeriodTo));
			sTables.Append(" ON m.CustomerID=c.CustomerID");

			// AccountType=2 and the period bounds sit in the ON condition of the LEFT JOIN, so
			// customers without matching journal lines still appear, with a balance of 0.
			sTables.Append(" LEFT JOIN tdBookingJournalPos j on c.CustomerID=j.AccountID");
			sTables.Append(" AND j.AccountType=2");
			sTables.Append(" AND j.BookingPeriod>=" + lStartPeriod.ToString());
			sTables.Append(" AND j.BookingPeriod<=" + lEndPeriod.ToString());

			if (bAllDivisions)
			{
				sTables.Append(" AND j.DivisionNr=");
				sTables.Append(oClientInfo.oClientProperties.lDivisionNr);				
			}

			return sTables.ToString();
		}

		private string msGetGroup()
		{
			// m.RestOP is part of the grouping because it is selected and compared in HAVING. It
			// has one value per customer, because m is already grouped by customer.
			return "c.CustomerID,c.CustomerNumber,m.RestOP,a.Matchcode";
		}

		private string msGetBalance()
		{
			// The balance is the carried-forward amount plus debits minus credits, each summed
			// with ISNULL so that a customer without journal lines yields 0 instead of NULL.
			return "ISNULL(SUM(j.BalanceCarryInternal),0) + ISNULL(SUM(j.DebitAmountInternal),0) - ISNULL(SUM(j.CreditAmountInternal),0)";
		}

		private string msGetRestOP(string sCurrUnitInternal)
		{
			// For items whose currency unit equals the internal one, the plain columns are summed.
			// Otherwise the Internal columns are summed. The result is the invoiced amount minus
			// paid amount minus cash discount.
			return "(case when CurrUnit=" + sCurrUnitInternal.gs2Sql() + " then SUM(SumInvoiced-SumPayed-SumCashDiscount) else SUM(SumInvoicedInternal-SumPayedInternal-SumCashDiscountInternal) end) as RestOP";
		}

		private string msOpenItemsTable(ClientInfo oClientInfo, string sCurrUnitInternal, bool bDivisions, int lEndPeriod)
		{
			StringBuilder sbRestOP = new StringBuilder();

			// The inner query groups by customer and currency so the CASE can pick a column set
			// per currency. The outer query then adds those per-currency rests into one RestOP per
			// customer.
			sbRestOP.Append("(select oi.CustomerID,sum(oi.RestOP) as RestOP");
			sbRestOP.Append(" from (select CustomerID,");
			sbRestOP.Append(this.msGetRestOP(sCurrUnitInternal));
			sbRestOP.Append(" from tdOpenItemsDebtMain where Completed=0");
			
			// Endperiode
			if (lEndPeriod > 0)
			{
				// Offene Posten haben kein Buchungsdatum. KONSTRUKT!
				// Ansatz: OP-Periode = Rechnungsdatum periode
				DateTime dt = Period.gdtPeriod2Date(oClientInfo, lEndPeriod, false);
				// If the period converts to a real date, items are limited by InitialDate up to
				// that date. Otherwise the stored Period column is compared directly.
				if (dt > DateTime.MinValue)
				{
					sbRestOP.Append(" AND InitialDate<=" + dt.gs2Sql());				
				}
				else
				{
					sbRestOP.Append(" AND Period<=" + lEndPeriod.ToString());				
				}
			}

			// Here bDivisions carries msGetTables' flag, which is true when chkAllDivisions is
			// empty.
			if (bDivisions)
			{
				sbRestOP.Append(" AND DivisionNr=");
				sbRestOP.Append(oClientInfo.oClientProperties.lDivisionNr);
			}

			// The Completed=0 filter and the optional conditions above are all appended before
			// this GROUP BY, so they restrict items before summing.
			sbRestOP.Append(" group by CustomerID,CurrUnit) oi");
			sbRestOP.Append(" group by oi.CustomerID) m");

			return sbRestOP.ToString();
		}

		private string msGetHavingClause(ClientInfo oClientInfo, int lDisplay)
		{
			// Display 1 keeps customers whose balance differs from the open rest, 2 keeps those
			// where they are equal, and any other value adds no HAVING.
			switch(lDisplay)
			{
				case 1: // Differenzen
					return " HAVING " + this.msGetBalance() + "<>ISNULL(m.RestOP,0)";
				case 2: // Übereinstimmungen
					return " HAVING " + this.msGetBalance() + "=ISNULL(m.RestOP,0)";
			}
			return string.Empty;
		}

		#endregion
	}
}
