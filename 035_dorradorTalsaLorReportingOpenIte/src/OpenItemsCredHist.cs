/*
 * Produces a historical payables list per supplier open item as of a cutoff date, answering the
 * reporting interface's calls for caption, group header text, column header, paged body, page
 * count and footers. The body, the page count and the footers all use msGetTables for FROM,
 * msGetClause for WHERE and the same cboCompleted HAVING rule, so rows, pages and totals cover one
 * set of open items. The body sums sub-entries per open item in SQL, then converts currency and
 * formats the balance in C# on the fetched page only. Column order in goGetRptHeader has to line
 * up with the body SELECT and with the footer cells, so any column change touches all three.
 */
using System;
using System.Text;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;
using dorrador.Sys.Xml;
using static dorrador.Sys.Data.Extensions;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
namespace dorrador.TalsaLor.Reporting.OpenItems
{
	public class OpenItemsCredHist : IRptInterface
	{
		/// <summary>
		/// Builds the title from the shared helper caption plus a translated cutoff-date line,
		/// using the same date rule as the WHERE clause.
		/// </summary>
		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			DateTime dtAccountingDate = mdtCalcDate(oClientInfo, sParams);

			return OpenItemsHelper.fsCaption(oClientInfo, sParams, "Offene Posten-Liste Lieferanten Historisch", dtAccountingDate) + "<br>" + Dictionary.gsTranslate(oClientInfo, "Stichtag") + ": " + dtAccountingDate.ToShortDateString();
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			// Only the group header request is answered; any other info string request returns an
			// empty string.
			string sInfoString = "";
			if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
			{
				StringBuilder sSQL = new StringBuilder("SELECT tdSuppliers.SupplierNumber, tdAddresses.Matchcode, tdSuppliers.MatchcodeAdd");
				sSQL.Append(" FROM tdSuppliers INNER JOIN tdAddresses ON (tdSuppliers.AddressID=tdAddresses.AddressID)");
				// RptGroupValue is the supplier id written by the grouped body's
				// rptGroupSupplierID column, and glCInt turns it into an integer before it goes
				// into the SQL text.
				sSQL.Append(" WHERE SupplierID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue")));
				Sys.Data.Recordset rsTemp = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL.ToString());
				sInfoString = "$EntitySuppliers$" + rsTemp.get_Fields("SupplierNumber").sValue + " - " + rsTemp.get_Fields("Matchcode").sValue;
				// The additional matchcode is appended only when present, e.g. "1001 - Miller"
				// becomes "1001 - Miller, North".
				if (rsTemp.get_Fields("MatchcodeAdd").sValue.bIsNotNullOrEmpty()) sInfoString += ", " + rsTemp.get_Fields("MatchcodeAdd").sValue;
			}
			return sInfoString;
		}

		/// <summary>
		/// Header items must follow the body SELECT order; columns such as hiddenCurr or the hidden
		/// internal sums get no header item here.
		/// </summary>
		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			string sSettingName = XmlFunctions.gsGetXMLText(sParams, "REPORT");
			bool bGroupPerField = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkGroup"));

			clsRptHeader oHeader = new clsRptHeader();

			// Without grouping the body selects SupplierNumber, Matchcode and MatchcodeAdd, so
			// three matching columns lead the header; with grouping the supplier shows in the
			// group header instead.
			if (!bGroupPerField)
			{
				oHeader.gAddItem("50", "Lieferantennr.");
				oHeader.gAddItem("*", "Kurzbezeichnung");
				oHeader.gAddItem("100", "Zusatz");
				// Each option appends a suffix, so every column layout gets its own setting name,
				// e.g. REPORT "X" ungrouped with both checkboxes gives
				// "XNoGroupShowIOCurrShowMemo".
				sSettingName += "NoGroup";
			}

			oHeader.gAddItem("50", "OP-Nr.");
			oHeader.gAddItem("50", "Belegdatum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumRptHeaderColFlags.ColVisible);
			oHeader.gAddItem("50", "Belegnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumRptHeaderColFlags.ColVisible);
			oHeader.gAddItem("50", "OP-Datum");
			oHeader.gAddItem("50", "Fälligkeit");
			oHeader.gAddItem("50", "Inkassoart");
			oHeader.gAddItem("50", "Vertreter");
			oHeader.gAddItem("30", "Wkz.");
			oHeader.gAddItem("50", "Rechnung", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oHeader.gAddItem("50", "Zahlung", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oHeader.gAddItem("50", "Rest", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			// These four columns match the oi.CurrUnit and three unconverted sums the body adds
			// under chkShowOICurr.
			if (XmlFunctions.gsGetXMLText(sParams, "chkShowOICurr").bIsNotNullOrEmpty())
			{
				oHeader.gAddItem("30", "Wkz. OP");
				oHeader.gAddItem("50", "Rechnung OP", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oHeader.gAddItem("50", "Zahlung OP", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oHeader.gAddItem("50", "Rest OP", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

				sSettingName += "ShowIOCurr";
			}

			if (XmlFunctions.gsGetXMLText(sParams, "chkShowMemo").bIsNotNullOrEmpty())
			{
				oHeader.gAddItem("120", "Memo");

				sSettingName += "ShowMemo";
			}

			// From here the columns match, in order, the WaitState flag, isFreezed, DivisionNr,
			// PaymentBlocked, both discount due dates, both percentages and SumToPay1/SumToPay2.
			oHeader.gAddItem("10", "!", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oHeader.gAddItem("50", "Liefersperre", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumRptHeaderColFlags.ColVisible);
			oHeader.gAddItem("50", "BS", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumRptHeaderColFlags.ColVisible);
			oHeader.gAddItem("120", "Zahlungssperre", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumRptHeaderColFlags.ColVisible);
			oHeader.gAddItem("120", "Termin Skonto1", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumRptHeaderColFlags.ColVisible);
			oHeader.gAddItem("120", "Termin Skonto2", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumRptHeaderColFlags.ColVisible);
			oHeader.gAddItem("80", "Skonto1,%", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumRptHeaderColFlags.ColVisible);
			oHeader.gAddItem("80", "Skonto2,%", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumRptHeaderColFlags.ColVisible);
			oHeader.gAddItem("120", "Rechnung (Skonto1)", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumRptHeaderColFlags.ColVisible);
			oHeader.gAddItem("120", "Rechnung (Skonto2)", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumRptHeaderColFlags.ColVisible);

			oHeader.gbTranslateDescriptions(oClientInfo);

			// The name is stored in the session cache under Reporting/Settings/Name, so a call to
			// this method fixes which saved settings belong to the current layout.
			oClientInfo.oSessionCache.gbSetValue("Reporting", "Settings", "Name", "OpenItemsCredHist" + sSettingName);

			return oHeader;
		}

		/// <summary>
		/// Fetches one page of open items, then for each row converts the invoiced and paid sums
		/// into the chosen view currency and writes the formatted balance.
		/// </summary>
		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{

			// read parameters
			int lPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			bool bShowOICurr = XmlFunctions.gsGetXMLText(sParams, "chkShowOICurr").bIsNotNullOrEmpty();
			bool bShowMemo = XmlFunctions.gsGetXMLText(sParams, "chkShowMemo").bIsNotNullOrEmpty();
			string sCurrencyView = XmlFunctions.gsGetXMLText(sParams, "cboCurrencyView");
			bool bGroupPerField = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkGroup"));

			StringBuilder sbSQL = new StringBuilder();

			// build SQL Select
			if (bGroupPerField)
				sbSQL.Append("SELECT tdSuppliers.SupplierID AS rptGroupSupplierID,");
			else
				sbSQL.Append("SELECT tdSuppliers.SupplierID AS EntitySuppliers, tdSuppliers.SupplierNumber, tdAddresses.Matchcode, tdSuppliers.MatchcodeAdd,");
			// With grouping the first column carries the supplier id as group key, otherwise the
			// entity id column comes first; the open item id and number follow either way.
			sbSQL.Append("oi.OpenItemID AS EntityOpenItemsCred, oi.OpenItemNr, ");

			string sReport = XmlFunctions.gsGetXMLText(sParams, "Report");
			// When the Belegdatum column is switched off in the report settings the costly
			// subquery is skipped, but a NULL column is still emitted so later column positions
			// stay the same.
			if (ReportingTools.gbSettingShowCol(oClientInfo, sReport, "Belegdatum", true))
			{
				// Takes the earliest document date among the item's invoice sub-entries
				// (Invoiced<>0); this subquery does not apply the cutoff date.
				sbSQL.Append("(SELECT MIN(DocumentDate) FROM tdOpenItemsCredSub WHERE tdOpenItemsCredSub.OpenItemID=oi.OpenItemID AND Invoiced<>0) AS DocDate, ");
			}
			else
			{
				// if column Belegdatum is NOT shown -> set NULL
				sbSQL.Append("NULL AS DocDate,");
			}
				
			sbSQL.Append("oi.DocumentNr,");
			sbSQL.Append("oi.InitialDate, oi.DueDate, ");
			sbSQL.Append("tdCollectionTypes.CollectionTypeDesc,");
			sbSQL.Append("tdRepresentatives.RepresentativeNumber,");

			// The view currency is emitted as a string literal, so every row shows the target
			// currency under Wkz. regardless of the item's own currency.
			sbSQL.Append(sCurrencyView.gs2Sql() + ",");

			// These start as sums in the item currency, paid including cash discount, and the loop
			// below overwrites them when the item currency differs from the view currency.
			sbSQL.Append("SUM(tdOpenItemsCredSub.Invoiced) AS InvoicedInternal,");
			sbSQL.Append("SUM(tdOpenItemsCredSub.Payed+tdOpenItemsCredSub.CashDiscount) AS PayedInternal,");

			// calculate balance after the recordset has been read
			sbSQL.Append("SUM(tdOpenItemsCredSub.InvoicedInternal) AS hiddenInvoicedInternal,");
			sbSQL.Append("SUM(tdOpenItemsCredSub.PayedInternal) AS hiddenPayedInternal,");
			// An empty character column is reserved so the loop can store the formatted balance
			// text in it.
			sbSQL.Append("CONVERT(CHAR, NULL) AS BalanceInternal,");

			if (bShowOICurr)
			{
				// Item-currency figures are shown unconverted; the third sum is the rest, e.g. 100
				// invoiced minus 60 paid minus 2 discount gives 38.
				sbSQL.Append("oi.CurrUnit, SUM(tdOpenItemsCredSub.Invoiced) AS SumInvoiced,");
				sbSQL.Append("SUM(tdOpenItemsCredSub.Payed+tdOpenItemsCredSub.CashDiscount),");
				sbSQL.Append("SUM(tdOpenItemsCredSub.Invoiced-tdOpenItemsCredSub.Payed-tdOpenItemsCredSub.CashDiscount),");
			}
			// The memo is aggregated through MIN over an nvarchar cast so it can be selected
			// without appearing in GROUP BY.
			if (bShowMemo) sbSQL.Append("MIN( CAST( oi.MemoText AS nvarchar(4000))), ");


			sbSQL.Append("CASE oi.WaitState WHEN 0 THEN '' ELSE '!' END");
			string val = Dictionary.gsTranslate(oClientInfo, "Ja");
			// The translated word for yes is quoted by gs2Sql before being embedded as a SQL
			// literal.
			sbSQL.Append(",CASE tdSuppliers.isFreezed WHEN 0 THEN '' ELSE " + val.gs2Sql() + " END");
			// hiddenCurr is the item currency the loop compares against the view currency.
			sbSQL.Append(",oi.CurrUnit as hiddenCurr");

			sbSQL.Append(",oi.DivisionNr");
			sbSQL.Append(",CASE WHEN oi.PaymentBlocked <> 0 THEN " + Dictionary.gsTranslate(oClientInfo, "Ja").gs2Sql() + " ELSE " + Dictionary.gsTranslate(oClientInfo, "Nein").gs2Sql() + " END");

			sbSQL.Append(",oi.DueDateCashDiscount1");
			sbSQL.Append(",oi.DueDateCashDiscount2");
			sbSQL.Append(",oi.CashDiscountPercentage1");
			sbSQL.Append(",oi.CashDiscountPercentage2");

			// Amount to pay after discount 1, using the discountable base only when
			// HasSumCashDiscountable is -1, e.g. 1000 invoiced with 800 discountable at 2% gives
			// 1000-16=984, otherwise 1000-20=980; it reads oi.SumInvoiced from the main row, not
			// the cutoff-limited sub-entries.
			sbSQL.Append(",(oi.SumInvoiced - (case oi.HasSumCashDiscountable when -1 then oi.SumInvoicedCashDiscountable else oi.SumInvoiced end)*oi.CashDiscountPercentage1/100) AS SumToPay1");
			sbSQL.Append(",(oi.SumInvoiced - (case oi.HasSumCashDiscountable when -1 then oi.SumInvoicedCashDiscountable else oi.SumInvoiced end)*oi.CashDiscountPercentage2/100) AS SumToPay2");

			sbSQL.Append(" FROM " + msGetTables(oClientInfo, sParams));

			string sClause = msGetClause(oClientInfo, sParams);
			if (sClause.bIsNotNullOrEmpty())
			{
				sbSQL.Append(" WHERE ");
				sbSQL.Append(sClause);
			}

			// Every non-aggregated column of the SELECT must appear here; adding a plain column
			// above requires adding it to this list.
			string sGroupClause = "oi.OpenItemID, tdSuppliers.SupplierID, tdSuppliers.SupplierNumber, tdAddresses.Matchcode, tdSuppliers.MatchcodeAdd, oi.OpenItemNr, oi.DocumentNr, oi.DueDate, tdCollectionTypes.CollectionTypeDesc, tdRepresentatives.RepresentativeNumber, oi.InitialDate, oi.CurrUnit, oi.WaitState,tdSuppliers.isFreezed,oi.DivisionNr,oi.PaymentBlocked,oi.DueDateCashDiscount1,oi.DueDateCashDiscount2,oi.CashDiscountPercentage1,oi.CashDiscountPercentage2,oi.SumInvoiced,oi.HasSumCashDiscountable,oi.SumInvoicedCashDiscountable";
			sbSQL.Append(" GROUP BY ");
			sbSQL.Append(sGroupClause);

			string sCompleted = XmlFunctions.gsGetXMLText(sParams, "cboCompleted");
			// "1" keeps only settled items whose rest rounds below 0.01, "2" keeps only items
			// still open, and any other value adds no HAVING.
			switch (sCompleted)
			{
				case "1":
					// e.g. invoiced 100.00 against 99.995 paid plus discount leaves 0.005, which
					// counts as settled.
					sbSQL.Append(" HAVING ABS(SUM(tdOpenItemsCredSub.Invoiced) - SUM(tdOpenItemsCredSub.Payed+tdOpenItemsCredSub.CashDiscount))<0.01 ");
					break;
				case "2":
					sbSQL.Append(" HAVING ABS(SUM(tdOpenItemsCredSub.Invoiced) - SUM(tdOpenItemsCredSub.Payed+tdOpenItemsCredSub.CashDiscount))>=0.01 ");
					break;
			}

			// sort records
			string strOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder");
			sbSQL.Append(" ORDER BY ");
			// Grouped sorting always starts with the grouping columns so all rows of one supplier
			// are contiguous, with SupplierID breaking ties between equal matchcodes.
			if (bGroupPerField)
			{
				switch (strOrder)
				{
					case "SupplierNumber":
						sbSQL.Append("tdSuppliers.SupplierNumber,tdSuppliers.SupplierID,OpenItemNr");
						break;
					case "Matchcode":
						sbSQL.Append("tdAddresses.Matchcode,tdSuppliers.SupplierID,OpenItemNr");
						break;
					default:
						sbSQL.Append("tdAddresses.Matchcode,tdSuppliers.SupplierID");
						// Any other order value is appended as given after the supplier keys.
						sbSQL.Append("," + strOrder);
						break;
				}
			}
			else
			{
				sbSQL.Append(strOrder);
				// SupplierNumber and OpenItemNr are added as tie-breakers unless already chosen,
				// giving a stable order across pages.
				if (strOrder != "SupplierNumber") sbSQL.Append(",SupplierNumber");
				if (strOrder != "OpenItemNr") sbSQL.Append(",OpenItemNr");
			}

			DateTime dtAccountingDate = this.mdtCalcDate(oClientInfo, sParams);

			// For the internal-currency case the internal currency code is looked up for the
			// accounting period that contains the cutoff date.
			bool isCurrUnitInternal = OpenItemsHelper.fbCurrUnitInternal(oClientInfo, sParams, sCurrencyView);
			string sCurrUnitInternal = null;
			if (isCurrUnitInternal)
			{
				int lPeriodNr = Period.glDate2Period(oClientInfo, dtAccountingDate);
				sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo, lPeriodNr);
			}


			// Paging happens in the database, so conversion below runs only on the rows of the
			// requested page.
			Recordset rsPagedData = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sbSQL.ToString());

			// currency conversation and balance calculation
			while (!rsPagedData.EOF)
			{
				// Rows already in the view currency keep their SQL sums; the comparison ignores
				// case.
				if (!rsPagedData.get_Item("hiddenCurr").sValue.Equals(sCurrencyView, StringComparison.CurrentCultureIgnoreCase))
				{
					if (isCurrUnitInternal)
					{

						// Converts the internal-currency sums from the period's internal currency
						// to the view currency at the cutoff date, replacing the item-currency
						// sums.
						rsPagedData.get_Item("InvoicedInternal").Value = Sys.Main.Currencies.gcCurrConvert(oClientInfo, rsPagedData.get_Item("hiddenInvoicedInternal").cValue, dtAccountingDate, sCurrUnitInternal, 0, sCurrencyView, 0, true);
						rsPagedData.get_Item("PayedInternal").Value = Sys.Main.Currencies.gcCurrConvert(oClientInfo, rsPagedData.get_Item("hiddenPayedInternal").cValue, dtAccountingDate, sCurrUnitInternal, 0, sCurrencyView, 0, true);
					}
					else
					{
						// Otherwise converts the item-currency sums from hiddenCurr to the view
						// currency at the cutoff date.
						rsPagedData.get_Item("InvoicedInternal").Value = Sys.Main.Currencies.gcCurrConvert(oClientInfo, rsPagedData.get_Item("InvoicedInternal").cValue, dtAccountingDate, rsPagedData.get_Item("hiddenCurr").sValue, 0, sCurrencyView, 0, true);
						rsPagedData.get_Item("PayedInternal").Value = Sys.Main.Currencies.gcCurrConvert(oClientInfo, rsPagedData.get_Item("PayedInternal").cValue, dtAccountingDate, rsPagedData.get_Item("hiddenCurr").sValue, 0, sCurrencyView, 0, true);
					}
				}

				// Balance is computed after conversion so it matches the displayed figures, e.g.
				// 1200.5 minus 200 is formatted with "#,##0.00" to two decimals with group
				// separators.
				rsPagedData.get_Fields("BalanceInternal").Value = StringFunctions.Format(rsPagedData.get_Item("InvoicedInternal").cValue - rsPagedData.get_Item("PayedInternal").cValue, "#,##0.00");

				rsPagedData.MoveNext();
			}


			return rsPagedData;

		}

		/// <summary>
		/// The grand total footer passes an empty group value, so no supplier filter is added;
		/// sRepeatParam is left as it is.
		/// </summary>
		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{

			return this.moGetRptFooters(oClientInfo, sParams, "");

		}

		/// <summary>
		/// The group value is the supplier id from the grouped body, which moGetRptFooters adds to
		/// the clause.
		/// </summary>
		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{

			return this.moGetRptFooters(oClientInfo, sParams, DataTypeFunctions.gsCStr(vntGroupValue));

		}

		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{

			// read parameter
			int lCount = 0;
			// Counts open items with the same joins, clause and HAVING as the body, grouping by
			// item id so each result row is one item.
			StringBuilder sbSQL = new StringBuilder("SELECT oi.OpenItemID FROM ");

			// build SQL
			sbSQL.Append(this.msGetTables(oClientInfo, sParams));

			string sClause = msGetClause(oClientInfo, sParams);
			if (sClause.bIsNotNullOrEmpty()) sbSQL.Append(" WHERE " + sClause);

			string sGroupClause = "oi.OpenItemID ";
			sbSQL.Append(" GROUP BY " + sGroupClause);

			string sCompleted = XmlFunctions.gsGetXMLText(sParams, "cboCompleted");
			switch (sCompleted)
			{
				case "1":
					sbSQL.Append(" HAVING ABS(SUM(tdOpenItemsCredSub.Invoiced) - SUM(tdOpenItemsCredSub.Payed+tdOpenItemsCredSub.CashDiscount))<0.01 ");
					break;
				case "2":
					sbSQL.Append(" HAVING ABS(SUM(tdOpenItemsCredSub.Invoiced) - SUM(tdOpenItemsCredSub.Payed+tdOpenItemsCredSub.CashDiscount))>=0.01 ");
					break;
			}

			Sys.Data.Recordset rsTemp = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sbSQL.ToString());

			if (!rsTemp.EOF) lCount = rsTemp.RecordCount;
			if (lCount > 0)
			{
				int lPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
				// Ceiling division, e.g. 45 items with page size 20 gives (45-1)/20+1 = 3 pages;
				// no items gives 0.
				return (lCount - 1) / lPageSize + 1;
			}
			else
				return 0;


		}


		#region "private"

		#region Footer

		/// <summary>
		/// Sums invoiced and paid amounts over all matching open items, converting each item to the
		/// view currency, and returns a footer row whose cells line up with the header columns.
		/// </summary>
		private clsRptFooter moGetRptFooters(ClientInfo oClientInfo, string sParams, string sGroupValue)
		{


			string Title;

			bool bGroupPerField = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkGroup"));

			// build SQL Select
			StringBuilder sSQL = new StringBuilder("SELECT ");
			sSQL.Append("SUM(tdOpenItemsCredSub.Invoiced) AS SumInvoiced,");
			sSQL.Append("SUM(tdOpenItemsCredSub.Payed + tdOpenItemsCredSub.CashDiscount) AS SumPayed,");
			sSQL.Append("SUM(tdOpenItemsCredSub.InvoicedInternal) AS SumInvoicedInternal,");
			sSQL.Append("SUM(tdOpenItemsCredSub.PayedInternal) AS SumPayedInternal,");
			sSQL.Append("oi.CurrUnit");
			sSQL.Append(" FROM ");
			sSQL.Append(this.msGetTables(oClientInfo, sParams));

			string sClause = msGetClause(oClientInfo, sParams);
			if (sGroupValue.bIsNotNullOrEmpty())
			{
				// For a group footer the clause is narrowed to the group's supplier id.
				sClause = sClause.gsClauseAnd("oi.SupplierID=" + DataTypeFunctions.glCInt(sGroupValue));
			}
			if (sClause.bIsNotNullOrEmpty())
			{
				sSQL.Append(" WHERE ");
				sSQL.Append(sClause);
			}

			// Grouping per item and currency lets the HAVING rule act per item as in the body, so
			// totals include exactly the listed items.
			string sGroupClause = "oi.OpenItemID, oi.CurrUnit";
			sSQL.Append(" GROUP BY ");
			sSQL.Append(sGroupClause);

			string strCompleted = XmlFunctions.gsGetXMLText(sParams, "cboCompleted");
			switch (strCompleted)
			{
				case "1":
					sSQL.Append(" HAVING ABS(SUM(tdOpenItemsCredSub.Invoiced) - SUM(tdOpenItemsCredSub.Payed+tdOpenItemsCredSub.CashDiscount))<0.01 ");
					break;
				case "2":
					sSQL.Append(" HAVING ABS(SUM(tdOpenItemsCredSub.Invoiced) - SUM(tdOpenItemsCredSub.Payed+tdOpenItemsCredSub.CashDiscount))>=0.01 ");
					break;
			}

			// read parameters
			DateTime dtAccountingDate = this.mdtCalcDate(oClientInfo, sParams);
			string sCurrencyView = XmlFunctions.gsGetXMLText(sParams, "cboCurrencyView");

			bool isCurrUnitInternal = OpenItemsHelper.fbCurrUnitInternal(oClientInfo, sParams, sCurrencyView);
			string sCurrUnitInternal = null;
			if (isCurrUnitInternal)
			{
				int lPeriodNr = Period.glDate2Period(oClientInfo, dtAccountingDate);
				sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo, lPeriodNr);
			}



			// calc sum footer
			decimal decSumInvoiced = 0;
			decimal decSumPayed = 0;

			// currency converting
			Sys.Data.Recordset rsTemp = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL.ToString());
			while (!rsTemp.EOF)
			{
				// The same three-way currency choice as the body: sums already in the view
				// currency, internal sums for the internal-currency case, otherwise item-currency
				// sums converted at the cutoff date.
				if (rsTemp.get_Item("CurrUnit").sValue.Equals(sCurrencyView, StringComparison.CurrentCultureIgnoreCase))
				{
					decSumInvoiced += rsTemp.get_Item("SumInvoiced").cValue;
					decSumPayed += rsTemp.get_Item("SumPayed").cValue;
				}
				else if (isCurrUnitInternal)
				{
					decSumInvoiced += Sys.Main.Currencies.gcCurrConvert(oClientInfo, rsTemp.get_Item("SumInvoicedInternal").cValue, dtAccountingDate, sCurrUnitInternal, 0, sCurrencyView, 0, true);
					decSumPayed += Sys.Main.Currencies.gcCurrConvert(oClientInfo, rsTemp.get_Item("SumPayedInternal").cValue, dtAccountingDate, sCurrUnitInternal, 0, sCurrencyView, 0, true);
				}
				else
				{
					decSumInvoiced += Sys.Main.Currencies.gcCurrConvert(oClientInfo, rsTemp.get_Item("SumInvoiced").cValue, dtAccountingDate, rsTemp.get_Item("CurrUnit").sValue, 0, sCurrencyView, 0, true);
					decSumPayed += Sys.Main.Currencies.gcCurrConvert(oClientInfo, rsTemp.get_Item("SumPayed").cValue, dtAccountingDate, rsTemp.get_Item("CurrUnit").sValue, 0, sCurrencyView, 0, true);
				}

				rsTemp.MoveNext();
			}


			// build footer
			clsRptFooter oFooter = new clsRptFooter();
			// Empty cells fill the three supplier columns that exist only without grouping.
			if (!bGroupPerField)
			{
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			}
			// Six empty cells cover the open item number through collection type columns, putting
			// the title under Vertreter.
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			// A group footer is titled with the translated "Summe", the grand total with
			// "Gesamtsumme".
			if (sGroupValue.bIsNotNullOrEmpty()) Title = Dictionary.gsTranslate(oClientInfo, "Summe"); else Title = Dictionary.gsTranslate(oClientInfo, "Gesamtsumme");

			oFooter.gAddItem(Title, PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			// The view currency sits under Wkz., followed by invoiced, paid and rest totals under
			// Rechnung, Zahlung and Rest.
			oFooter.gAddItem(XmlFunctions.gsGetXMLText(sParams, "cboCurrencyView"));
			oFooter.gAddItem(StringFunctions.Format(decSumInvoiced, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem(StringFunctions.Format(decSumPayed, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem(StringFunctions.Format(decSumInvoiced - decSumPayed, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			// Four empty cells pad the optional item-currency columns when they are shown.
			if (XmlFunctions.gsGetXMLText(sParams, "chkShowOICurr").bIsNotNullOrEmpty())
			{
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			}

			// Trailing empty cells pad the remaining columns through the discount amount columns.
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			return oFooter;

		}

		#endregion
		#region Generic

		/// <summary>
		/// Inner joins drop items without sub-entries, supplier or address, while the left joins
		/// keep items lacking a representative or collection type.
		/// </summary>
		private string msGetTables(ClientInfo oclientinfo, string sParams)
		{


			StringBuilder sbSQL = new StringBuilder("tdOpenItemsCredMain oi");
			sbSQL.Append(" INNER JOIN tdOpenItemsCredSub ON oi.OpenItemID=tdOpenItemsCredSub.OpenItemID ");
			sbSQL.Append(" INNER JOIN tdSuppliers ON oi.SupplierID = tdSuppliers.SupplierID ");
			sbSQL.Append(" LEFT JOIN tdRepresentatives ON oi.RepresentativeID = tdRepresentatives.RepresentativeID ");
			sbSQL.Append(" INNER JOIN tdAddresses ON tdSuppliers.AddressID = tdAddresses.AddressID ");
			sbSQL.Append(" LEFT JOIN tdCollectionTypes ON oi.CollectionType = tdCollectionTypes.CollectionTypeID");

			return sbSQL.ToString();
		}

		/// <summary>
		/// Collects the selection parameters into one AND-joined WHERE clause, then lets
		/// ReportClause event handlers replace it before it is returned.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{



			string Value;
			string sClause = "";

			// division
			if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions").bIsNullOrEmpty())
				sClause = "oi.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr;

			// construct clauses of selection parameters

			// Supplier number from-to
			string sParamName = "txtSupplierFromExt:tdSuppliers.SupplierNumber>='$1';txtSupplierToExt:tdSuppliers.SupplierNumber<='$1'";
			// The pattern pairs each parameter name with a condition template where $1 takes that
			// parameter's value.
			sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sParamName, sParams));

			// Supplier Group
			string sSupplierGroup = XmlFunctions.gsGetXMLText(sParams, "cboSupplierGroup");
			if (sSupplierGroup.bIsNotNullOrEmpty())
			{
				// Without chkSupplierSubGroups only the exact group matches; with it, every group
				// whose tree value starts with the selected group's tree value matches, falling
				// back to the exact group when that group has no tree value.
				if (XmlFunctions.gsGetXMLText(sParams, "chkSupplierSubGroups").bIsNullOrEmpty())
					sClause = sClause.gsClauseAnd("tdSuppliers.SupplierGroup=" + sSupplierGroup.gs2Sql());
				else
				{
					string sTree = DataMethods.gsGetDBValue(oClientInfo, "SupplierGroupTree", "tdSupplierGroups", "SupplierGroupName=" + sSupplierGroup.gs2Sql(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					if (sTree.bIsNotNullOrEmpty())
						sClause = sClause.gsClauseAnd("tdSuppliers.SupplierGroup IN (SELECT SupplierGroupName FROM tdSupplierGroups WHERE SupplierGroupTree LIKE " + (sTree + "%").gs2Sql() + ")");
					else
						sClause = sClause.gsClauseAnd("tdSuppliers.SupplierGroup=" + sSupplierGroup.gs2Sql());
				}
			}

			// Representative from - to
			sParamName = "txtRepresentativeFromExt:tdRepresentatives.RepresentativeNumber>='$1';txtRepresentativeToExt:tdRepresentatives.RepresentativeNumber<='$1'";
			sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sParamName, sParams));

			// OpenItemNr from - to
			sParamName = "txtOpenItemFrom:oi.OpenItemNr>='$1';txtOpenItemTo:oi.OpenItemNr<='$1'";
			sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sParamName, sParams));


			// calc date
			string sDateType = "tdOpenItemsCredSub.DocumentDate";
			// cboCalcDateType 1 filters on booking date, any other value on document date.
			if (1 == DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboCalcDateType"))) sDateType = "tdOpenItemsCredSub.BookingDate";

			Value = XmlFunctions.gsGetXMLText(sParams, "txtCalcDate");
			DateTime dtDate = DataTypeFunctions.gdtCDate(Value);
			// An unreadable date falls back to the client's booking date, the same rule as
			// mdtCalcDate, so the caption and the filter show the same cutoff.
			if (!DataTypeFunctions.gbDate(dtDate)) dtDate = oClientInfo.oClientProperties.dtBookingDate;
			// Only sub-entries dated on or before the cutoff are summed, which gives each item's
			// state at that date.
			sClause = sClause.gsClauseAnd(sDateType + " <= " + DataTools.gsDate2Sql(dtDate));

			// collection type
			Value = XmlFunctions.gsGetXMLText(sParams, "cboCollectionType");
			// The second argument makes gsClauseAnd add the condition only when a collection type
			// was chosen.
			sClause = sClause.gsClauseAnd("CollectionType=" + Value.gs2Sql(), Value.bIsNotNullOrEmpty());

			// currency
			Value = XmlFunctions.gsGetXMLText(sParams, "cboCurrency");
			sClause = sClause.gsClauseAnd("oi.CurrUnit=" + Value.gs2Sql(), Value.bIsNotNullOrEmpty());

			// attribute clause
			sClause = sClause.gsClauseAnd(XmlFunctions.gsGetXMLText(sParams, "AttributeClause"));

			// filter clause
			sClause = sClause.gsClauseAnd(XmlFunctions.gsGetXMLText(sParams, "FilterClause"));

			// Permission clause
			string sEPClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Suppliers");
			if (sEPClause.bIsNotNullOrEmpty()) sClause = sClause.gsClauseAnd(sEPClause);

			// custom clause
			DynamicObject oClauseCustomData = new DynamicObject();
			oClauseCustomData.set_Prop("Params", sParams);
			oClauseCustomData.set_Prop("Clause", sClause);
			// RaiseAfter Event
			string sReport = XmlFunctions.gsGetXMLText(sParams, "Report");
			// The clause is passed to the ReportClause after-event inside a dynamic object, and
			// the possibly changed value is read back.
			Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReport, "", oClauseCustomData);
			sClause = oClauseCustomData.get_sProp("Clause");


			return sClause;

		}

		/// <summary>
		/// Resolves the cutoff date from txtCalcDate, falling back to the client's booking date
		/// when the text is not a valid date.
		/// </summary>
		private DateTime mdtCalcDate(ClientInfo oClientInfo, string sParams)
		{


			// read calc date
			DateTime dtCalcDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtCalcDate"));
			if (!DataTypeFunctions.gbDate(dtCalcDate)) dtCalcDate = oClientInfo.oClientProperties.dtBookingDate;

			return dtCalcDate;

		}
		#endregion
		#endregion
	}
}
