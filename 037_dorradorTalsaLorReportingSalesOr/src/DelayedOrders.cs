/*
 * Builds a paged report of open sales-order positions whose main position is not fully delivered,
 * optionally limited to a delivery-date cutoff. It shows quantities and values converted into the
 * currency chosen in the parameters. msGetTables and msGetClause supply the shared FROM and WHERE
 * text, so the page count, the body and the footers all filter the same rows. grsGetRptBody turns
 * each fetched row into an output record and adds separate lines for product variants. The group
 * header and group footer are keyed by order ID, and the report footer totals across all matching
 * orders.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Reporting.wfIRptInterface;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
	/// <summary>
	/// Report provider for orders with delivery delay; every public member receives the same XML
	/// parameter string and reads its filter, sort and currency values from it.
	/// </summary>
	public class DelayedOrders : wfIRptInterface.IRptInterface
	{
		
		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			string functionReturnValue = null;
			
			// The translated title is extended with the target currency and, if one exists, its
			// rate info for the current period; the whole combined string is then passed through
			// translation once more.
			functionReturnValue = Dictionary.gsTranslate(oClientInfo, "Aufträge mit Lieferverzug");
			string sCur = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboCurrency");
			string sCurRateInfo = dorrador.Sys.Main.Currencies.gsCurrRateInfo(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod, sCur);
			functionReturnValue += " (" + Dictionary.gsTranslate(oClientInfo, "in") + " " + sCur;
			if (sCurRateInfo != null && sCurRateInfo != "") {
				functionReturnValue += " - " + Dictionary.gsTranslate(oClientInfo, "Kurs") + ": " + sCurRateInfo;
			}
			functionReturnValue += ")";
			
			functionReturnValue = Dictionary.gsTranslate(oClientInfo, functionReturnValue);
			
			return functionReturnValue;
		}
		
		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			string functionReturnValue = "";
			
			string sInfo = "";
			Recordset rs = default(Recordset);
			
			// Only the group header info is produced; every other info kind returns an empty
			// string.
			if (nInfoString == wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader) {
				// RptGroupValue is the order ID from the body's rptGroupOrderID column; it is
				// converted to an integer before it is put into the SQL.
				string sID = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "RptGroupValue");
				string sSQL = "" + "SELECT tdSalesOrders.BookingDate, tdSalesOrders.OrderTypeDesc, tdSalesOrders.OrderNumber, tdSalesOrders.CustomerNumber, tdSalesOrders.Matchcode, tdProjects.ProjectNumber " + "FROM tdSalesOrders LEFT JOIN tdProjects ON (tdSalesOrders.ProjectID=tdProjects.ProjectID) " + "WHERE OrderID=" + DataTypeFunctions.glCInt(sID);
				rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
				sInfo = rs.get_Fields("BookingDate").sValue + "; " + rs.get_Fields("OrderTypeDesc").sValue + " " + rs.get_Fields("OrderNumber").sValue + "; ";
				sInfo += rs.get_Fields("CustomerNumber").sValue + " - " + rs.get_Fields("Matchcode").sValue;
				// The project number is optional because tdProjects is left-joined; the bracketed
				// suffix is added only when a project exists.
				if (!DataTypeFunctions.IsDBNull(rs.get_Fields("ProjectNumber").Value)) {
					sInfo += " (" + Dictionary.gsTranslate(oClientInfo, "ProjektNr.") + " " + rs.get_Fields("ProjectNumber").sValue + ")";
				}
				// The $EntitySalesOrders$ prefix is kept in front of the info text so the consumer
				// can recognise which entity the line belongs to.
				functionReturnValue = "$EntitySalesOrders$" + sInfo;
			}
			
			return functionReturnValue;
		}
		
		public wfIRptInterface.clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			wfIRptInterface.clsRptHeader functionReturnValue = null;
			
			wfIRptInterface.clsRptHeader oRptHeader = new wfIRptInterface.clsRptHeader();
			
			// Ten columns are defined here; the body's visible fields and the ten footer cells in
			// moGetRptFooters line up with this order, so adding or removing a column means
			// changing all three.
			oRptHeader.gAddItem("50", "ArtikelNr.");
			oRptHeader.gAddItem("*", "Bezeichnung");
			oRptHeader.gAddItem("50", "VertreterNr.");
			oRptHeader.gAddItem("50", "Liefertermin");
			oRptHeader.gAddItem("30", "BME");
			oRptHeader.gAddItem("50", "Auftragsmenge", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
			oRptHeader.gAddItem("50", "Restmenge <nobr>zu liefern</nobr>", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptHeader.gAddItem("30", "WKZ");
			oRptHeader.gAddItem("50", "Auftragswert", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
			oRptHeader.gAddItem("50", "Restwert <nobr>zu liefern</nobr>", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
			oRptHeader.gbTranslateDescriptions(oClientInfo);
			
			functionReturnValue = oRptHeader;
			return functionReturnValue;
		}
		
		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			Recordset functionReturnValue = null;
			
			Recordset rs = default(Recordset);
			Recordset RSReturn = default(Recordset);
			
			string sSQL = "";
			string OrderClause = null;
			string Currency = null;
			double lngRate = 0;
			int lngPageSize = 0;
			string CurrMultiplier = null;
			int lOldOrderPosID = -1;
			
			// The same page size is used by glGetRptPageCount, so page numbers passed in here
			// match the computed page count.
			lngPageSize = dorrador.Sys.Main.Settings.glGetPageSize(oClientInfo);
			
			Currency = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboCurrency");
			
			// Either empty or a "*factor" suffix appended to the TurnoverRem1 expression, so the
			// remaining value is converted from the internal currency inside SQL.
			CurrMultiplier = msGetCurrencyMultiplier(oClientInfo, sParams);
			
			//SQL Statement aufbauen
			sSQL = "" + "SELECT tdSalesOrders.OrderID as rptGroupOrderID, tdSalesOrderPos.ProductID AS EntityProducts, tdSalesOrderPos.ProductNumber, tdSalesOrderPos.Name1 AS ProductName,  tdRepresentatives.RepresentativeNumber, tdSalesOrderPos.DeliveryDate, " + " tdSalesOrderPos.BaseUnit, tdSalesOrderPos.BaseQuantity, (tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2) AS QuantityRem1, tdSalesOrders.CurrUnit, " + "tdSalesOrderPos.Turnover, (tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2)*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity" + CurrMultiplier + " AS TurnoverRem1,  " + " tdSalesOrders.CurrRate AS hiddenCurrRate,  tdSalesOrders.BookingPeriod AS hiddenBookingPeriod, tdSalesOrders.BookingDate AS hiddenBookingDate, " + " tdProductVariants.VariantDesc AS HiddenVariantDesc,  tdProductVariants.VariantID AS HiddenVariantID, " + " tdProductPlanning.Quantity AS HiddenPPQuantity,  tdSalesOrderPos.OrderPosID AS HiddenOrderPosID " + " FROM " + msGetTables(oClientInfo, sParams) + " WHERE " + msGetClause(oClientInfo, sParams);
			
			//Sortierkriterium hinzufügen
			OrderClause = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboOrder");
			//Spezialauswertung für z.B. Debitorennummer
			if (OrderClause == "CustomerNumber")
				OrderClause = "tdCustomers.CustomerNumber";
			
			// Any sort text containing a character other than a letter, digit, underscore, dot,
			// space or comma is replaced with OrderNumber, so only plain column lists reach the
			// ORDER BY.
			if (OrderClause != null && OrderClause.Any(ch => !(char.IsLetterOrDigit(ch) || ch == '_' || ch == '.' || ch == ' ' || ch == ',')))
				OrderClause = "OrderNumber";
			
			if (OrderClause != null && OrderClause != "") {
				// The DESC flag is applied only when a sort column is present.
				if (DataTypeFunctions.gbCBool(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkOrderDesc", ""))) {
					OrderClause += " DESC";
				}
			}
			
			sSQL += " ORDER BY " + OrderClause;
			
			//ordernumber wird noch angehängt, damit in jedem Fall nach OrderID sortiert wird
			if (OrderClause.ToLower() == "ordernumber" || OrderClause.Trim().ToLower() == "ordernumber desc") {
				//ordernumber wird nicht noch mal angehängt
				sSQL += ", tdSalesOrders.OrderID, tdSalesOrderPos.PosIndex";
			} else {
				// OrderNumber, OrderID and PosIndex are appended as tie-breakers, so all rows of
				// one order stay together and positions come in index order; the variant handling
				// below depends on repeated rows of one position being adjacent.
				sSQL += ", OrderNumber, tdSalesOrders.OrderID, tdSalesOrderPos.PosIndex";
			}
			
			// Only the rows of the requested page are fetched; variant lines added below can make
			// the returned set longer than the page size.
			rs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lngPageSize, sSQL);
			
			// RSReturn is built from rs, and the loop then adds each source row to it and edits
			// the copy; rs itself is only read.
			RSReturn = DataTools.grsCopyRecordset(rs, true);
			
			while (!rs.EOF) {
				// Copies the current source row into RSReturn; the currency and variant edits
				// below work on that added record.
				DataTools.gbAddRecord(rs, RSReturn);
				//Für Währungsumrechnung
				if (rs.get_Fields("CurrUnit").sValue != Currency) {
					// A missing order rate is passed to the conversion as 0.
					if (DataTypeFunctions.IsDBNull(rs.get_Fields("hiddenCurrRate").Value)) {
						lngRate = 0;
					} else {
						lngRate = rs.get_Fields("hiddenCurrRate").dValue;
					}
					
					// Only Turnover is converted here; TurnoverRem1 was already converted in SQL
					// through the currency multiplier.
					if (!DataTypeFunctions.IsDBNull(rs.get_Fields("Turnover").Value))
						RSReturn.get_Fields("Turnover").Value = dorrador.Sys.Main.Currencies.gcCurrConvert(oClientInfo, rs.get_Fields("Turnover").cValue, rs.get_Fields("hiddenBookingDate").dtValue, rs.get_Fields("CurrUnit").sValue, lngRate, Currency);
					
					RSReturn.get_Fields("CurrUnit").Value = Currency;
				}
				
				// A nonzero variant ID means the planning join matched a variant, and one position
				// can then appear once per planning row.
				if (rs.get_Item("HiddenVariantID").lValue != 0) {
					// On the first row of a position, the copied position line is kept and a new
					// record is added for the variant. On later rows of the same position, no
					// record is added, so the copied duplicate itself is overwritten into a
					// variant line. Example: a position with two variants yields the position line
					// plus two variant lines.
					if (lOldOrderPosID != rs.get_Item("HiddenOrderPosID").lValue) {
						RSReturn.AddNew();
						// The new variant record gets the same group ID so it stays under the same
						// order header.
						RSReturn.get_Item("rptGroupOrderID").Value = rs.get_Item("rptGroupOrderID").lValue;
					}
					// Variant lines show only the indented variant description and the planned
					// quantity in the remaining-quantity column; all other values are blanked so
					// they are not counted or shown twice.
					RSReturn.get_Item("ProductName").Value = " - " + rs.get_Item("HiddenVariantDesc").sValue;
					RSReturn.get_Item("ProductNumber").Value = "";
					RSReturn.get_Item("EntityProducts").Value = 0;
					RSReturn.get_Item("RepresentativeNumber").Value = "";
					RSReturn.get_Item("DeliveryDate").Value = null;
					RSReturn.get_Item("BaseUnit").Value = null;
					RSReturn.get_Item("BaseQuantity").Value = null;
					RSReturn.get_Item("CurrUnit").Value = null;
					RSReturn.get_Item("Turnover").Value = null;
					RSReturn.get_Item("TurnoverRem1").Value = null;
					RSReturn.get_Item("QuantityRem1").Value = rs.get_Item("HiddenPPQuantity").cValue;
				}
				
				// Remembered for every row, not only variant rows, so a variant row that follows a
				// different position is always treated as the first row of its position.
				lOldOrderPosID = rs.get_Item("HiddenOrderPosID").lValue;
				
				rs.MoveNext();
			}
			
			functionReturnValue = RSReturn;
			
			return functionReturnValue;
		}
		
		public wfIRptInterface.clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			// The report footer passes an empty group value, which skips the per-order filter and
			// selects the grand-total caption.
			return moGetRptFooters(oClientInfo, sParams, "");
		}
		
		public wfIRptInterface.clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			// The group footer passes the current order ID, limiting the sums to that order.
			return moGetRptFooters(oClientInfo, sParams, vntGroupValue);
		}
		
		private wfIRptInterface.clsRptFooter moGetRptFooters(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			wfIRptInterface.clsRptFooter functionReturnValue = null;
			
			Recordset rs = default(Recordset);
			wfIRptInterface.clsRptFooter oRptFooter = null;
			
			string CurrMultiplier = null;
			string Currency = null;
			string sSQL = "";
			double lngRate = 0;
			decimal totTurnover = 0;
			decimal totQuantity = 0;
			string sCaption = null;
			
			Currency = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboCurrency");
			CurrMultiplier = msGetCurrencyMultiplier(oClientInfo, sParams);
			
			//SQL Statement aufbauen
			sSQL = "" + "SELECT SUM(tdSalesOrderPos.Turnover) AS Turnover,  tdSalesOrders.CurrUnit, tdSalesOrders.CurrRate, tdSalesOrders.BookingDate, SUM((tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2)*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity)" + CurrMultiplier;
			
			sSQL += " AS Remainder1";
			
			// These joins repeat those of msGetTables without the planning and variant joins, so
			// each position is counted once rather than once per planning row.
			sSQL += " FROM ((tdSalesOrders INNER JOIN (tdSalesOrderPos INNER JOIN tdSalesOrderMainPos ON (tdSalesOrderMainPos.InitialOrderID=tdSalesOrderPos.OrderID) AND (tdSalesOrderPos.MainPosID=tdSalesOrderMainPos.MainPositionID)) ON tdSalesOrders.OrderID=tdSalesOrderMainPos.InitialOrderID) LEFT JOIN tdRepresentatives ON tdSalesOrders.RepresentativeID=tdRepresentatives.RepresentativeID) LEFT JOIN tdProjects ON tdSalesOrders.ProjectID=tdProjects.ProjectID LEFT JOIN tdCustomers ON tdSalesOrders.CustomerID=tdCustomers.CustomerID ";
			
			//WhereClause hinzufügen
			sSQL += " WHERE " + msGetClause(oClientInfo, sParams);
			
			// The order filter is added only when the group value converts to a nonzero integer.
			if (DataTypeFunctions.glCInt(vntGroupValue) != 0) {
				sSQL += " AND tdSalesOrders.OrderID=" + DataTypeFunctions.glCInt(vntGroupValue);
			}
			
			// Grouping by order, currency, rate and booking date gives each group its own rate and
			// date, so the loop can convert each group's turnover separately.
			sSQL += " GROUP BY tdSalesOrderPos.Turnover, tdSalesOrders.CurrUnit, tdSalesOrders.CurrRate, tdSalesOrders.BookingDate, tdSalesOrders.OrderID";
			
			rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
			
			while (!rs.EOF) {
				// Remainder1, the remaining value already converted in SQL, is summed without
				// further conversion; it is shown under the last column.
				totQuantity += rs.get_Fields("Remainder1").cValue;
				if (!DataTypeFunctions.IsDBNull(rs.get_Fields("Turnover").Value)) {
					if (rs.get_Fields("CurrUnit").sValue == Currency) {
						totTurnover += rs.get_Fields("Turnover").cValue;
					} else {
						// As in the body, a missing rate is passed to the conversion as 0.
						if (DataTypeFunctions.IsDBNull(rs.get_Fields("CurrRate").Value)) {
							lngRate = 0;
						} else {
							lngRate = rs.get_Fields("CurrRate").dValue;
						}
						totTurnover += dorrador.Sys.Main.Currencies.gcCurrConvert(oClientInfo, rs.get_Fields("Turnover").cValue, rs.get_Fields("BookingDate").dtValue, rs.get_Fields("CurrUnit").sValue, lngRate, Currency);
					}
				}
				rs.MoveNext();
			}
			
			oRptFooter = new wfIRptInterface.clsRptFooter();
			
			// The six blank cells fill the first six header columns, so the caption lands under
			// the remaining-quantity column, the currency under the currency column, and the two
			// totals under the order value and remaining value columns.
			oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			// An empty group value means the whole report, captioned as grand total; otherwise the
			// footer is the per-order total.
			if (string.IsNullOrEmpty(DataTypeFunctions.gsCStr(vntGroupValue))) {
				sCaption = "Gesamtsumme";
			} else {
				sCaption = "Belegsumme";
			}
			oRptFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, sCaption), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptFooter.gAddItem(Currency, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptFooter.gAddItem(StringFunctions.Format(totTurnover, "#,##0.00"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptFooter.gAddItem(StringFunctions.Format(totQuantity, "#,##0.00"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			
			functionReturnValue = oRptFooter;
			
			return functionReturnValue;
		}
		
		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int functionReturnValue = 0;
			
			Recordset rs = default(Recordset);
			
			string sSQL = "";
			
			// The count uses the same tables and clause as the body, so it counts source rows
			// including repeats from the planning join, but not the variant lines the body adds.
			sSQL = "SELECT COUNT(*) FROM " + msGetTables(oClientInfo, sParams) + " WHERE ";
			
			sSQL += msGetClause(oClientInfo, sParams);
			
			rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
			
			int lngRecordCount = rs.get_Fields(0).lValue;
			
			if (lngRecordCount > 0) {
				int lngRecordsPerPage = 0;
				lngRecordsPerPage = dorrador.Sys.Main.Settings.glGetPageSize(oClientInfo);
				// Ceiling division of records by page size. Example: 45 records with a page size
				// of 20 gives (44)/20+1 = 3 pages; exactly 40 gives 39/20+1 = 2.
				functionReturnValue = (lngRecordCount - 1) / lngRecordsPerPage + 1;
			} else
				functionReturnValue = 0;
			
			return functionReturnValue;
		}
		
		private string msGetTables(ClientInfo oClientInfo, string sParams)
		{
			string functionReturnValue = null;
			
			// tdProductPlanning is joined only for planning type 0 rows with OrderPosID2=0 on the
			// same main position, and variants are reached through it; any of these left joins can
			// multiply a position's rows, which grsGetRptBody handles through HiddenOrderPosID.
			functionReturnValue = "tdSalesOrders " + " INNER JOIN tdSalesOrderPos ON tdSalesOrders.OrderID=tdSalesOrderPos.OrderID " + " INNER JOIN tdSalesOrderMainPos ON tdSalesOrderMainPos.InitialOrderID=tdSalesOrders.OrderID AND tdSalesOrderPos.MainPosID=tdSalesOrderMainPos.MainPositionID " + " LEFT JOIN tdProductPlanning ON tdProductPlanning.PlanningType=0 AND tdProductPlanning.MainPosID = tdSalesOrderMainPos.MainPositionID AND tdProductPlanning.OrderPosID2=0 " + " LEFT JOIN tdRepresentatives ON tdSalesOrders.RepresentativeID=tdRepresentatives.RepresentativeID " + " LEFT JOIN tdProjects ON tdSalesOrders.ProjectID=tdProjects.ProjectID " + " LEFT JOIN tdProductVariants ON tdProductPlanning.VariantID=tdProductVariants.VariantID " + " LEFT JOIN tdCustomers ON tdSalesOrders.CustomerID=tdCustomers.CustomerID ";
			
			return functionReturnValue;
		}
		
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			string functionReturnValue = null;
			
			string sWhere = null;
			string sXML = null;
			
			//Nur noch offene Aufträge
			sWhere = "tdSalesOrders.Completed=0 AND tdSalesOrderPos.BaseQuantity<>0";
			//Nur noch Nicht vollständig gelieferte Hauptpositionen aufnehmen
			sWhere += " AND tdSalesOrderMainPos.State1>tdSalesOrderMainPos.State2 AND tdSalesOrderMainPos.Completed1=0";
			//Wert bis bezogen auf den Liefertermin
			string dtDeliveryDate = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtDeliveryDate");
			// The third argument makes the delivery-date cutoff apply only when the parameter
			// parses as a date.
			sWhere = Sys.Data.DataTools.gsClauseAnd(sWhere, "tdSalesOrderPos.DeliveryDate<=" + Sys.Data.DataTools.gsDate2Sql(dtDeliveryDate), DataTypeFunctions.IsDate(dtDeliveryDate));
			
			sXML = "txtCustomerFromExt:tdSalesOrders.CustomerNumber>='$1';" + "txtCustomerToExt:tdSalesOrders.CustomerNumber<='$1'";
			// Each template maps a parameter name to a condition with $1 as the value slot; the
			// same mechanism is used for the product, project and representative ranges below.
			sWhere = Sys.Data.DataTools.gsClauseAnd(sWhere, Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sXML, sParams));
			
			// Orders are limited to the caller's division unless the all-divisions box is sent as
			// "-1".
			bool blnEntireDivision = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions") == "-1";
			if (blnEntireDivision == false) {
				sWhere = Sys.Data.DataTools.gsClauseAnd(sWhere, "tdSalesOrders.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);
			}
			
			string sCusGroup = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboCustomerGroup");
			if (sCusGroup != null && sCusGroup != "") {
				// Without the subgroup flag, only the exact group matches. With it, the group's
				// tree path is looked up, and every group whose path starts with it is matched
				// through LIKE. If no path is found, the code falls back to the exact match.
				if (Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkCustomerSubGroups") == null || Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkCustomerSubGroups") == "") {
					sWhere = Sys.Data.DataTools.gsClauseAnd(sWhere, "tdCustomers.CustomerGroup=" + sCusGroup.gs2Sql());
				} else {
					string sTree = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups", "CustomerGroupName=" + sCusGroup.gs2Sql());
					if (sTree != null && sTree != "")
						sWhere = Sys.Data.DataTools.gsClauseAnd(sWhere, "tdCustomers.CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " + (sTree + "%").gs2Sql() + ")");
					else
						sWhere = Sys.Data.DataTools.gsClauseAnd(sWhere, "tdCustomers.CustomerGroup=" + sCusGroup.gs2Sql());
				}
			}
			
			//Artikelfilter
			sXML = "txtProductFromExt:tdSalesOrderPos.ProductNumber>='$1';" + "txtProductToExt:tdSalesOrderPos.ProductNumber<='$1'";
			sWhere = Sys.Data.DataTools.gsClauseAnd(sWhere, Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sXML, sParams));
			
			// The customer-group variable is reused for the product group; the logic mirrors the
			// customer branch against tdProductGroups.
			sCusGroup = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboProductGroup");
			if (sCusGroup != null && sCusGroup != "") {
				if (Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkProductSubGroups") == null || Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkProductSubGroups") == "") {
					sWhere = Sys.Data.DataTools.gsClauseAnd(sWhere, "tdSalesOrderPos.ProductGroup=" + sCusGroup.gs2Sql());
				} else {
					string sTree = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + sCusGroup.gs2Sql());
					if (sTree != null && sTree != "")
						sWhere = Sys.Data.DataTools.gsClauseAnd(sWhere, "tdSalesOrderPos.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + (sTree + "%").gs2Sql() + ")");
					else
						sWhere = Sys.Data.DataTools.gsClauseAnd(sWhere, "tdSalesOrderPos.ProductGroup=" + sCusGroup.gs2Sql());
				}
			}
			
			//Zeitraumfilter
			string DateFrom = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtBookingDateFrom");
			string DateTo = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtBookingDateTo");
			// Each booking-date bound is added only if its parameter is a valid date, so either
			// end can be left open.
			sWhere = Sys.Data.DataTools.gsClauseAnd(sWhere, "tdSalesOrders.BookingDate>=" + Sys.Data.DataTools.gsDate2Sql(DateFrom), DataTypeFunctions.IsDate(DateFrom));
			sWhere = Sys.Data.DataTools.gsClauseAnd(sWhere, "tdSalesOrders.BookingDate<=" + Sys.Data.DataTools.gsDate2Sql(DateTo), DataTypeFunctions.IsDate(DateTo));
			
			sXML = "txtProjectFromExt:tdProjects.ProjectNumber>='$1';" + "txtProjectToExt:tdProjects.ProjectNumber<='$1';" + "txtRepresentativeFromExt:tdRepresentatives.RepresentativeNumber>='$1';" + "txtRepresentativeToExt:tdRepresentatives.RepresentativeNumber<='$1'";
			sWhere = Sys.Data.DataTools.gsClauseAnd(sWhere, Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sXML, sParams));
			
			// The permission clause for sales orders is added only when it is not empty.
			string sAddClause = dorrador.Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "SalesOrders", "");
			if (sAddClause != null && sAddClause != "")
				sWhere = Sys.Data.DataTools.gsClauseAnd(sWhere, sAddClause);
			
			// The finished clause and the parameters are handed to "ReportClause" event handlers
			// for this report; whatever Clause they leave behind, or an empty string if it is
			// missing, becomes the returned WHERE text.
			Sys.Tools.DynamicObject oEventObject = new Sys.Tools.DynamicObject();
			oEventObject.set_Prop("Params", sParams);
			oEventObject.set_Prop("Clause", sWhere);
			string sReport = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "Report");
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReport, "", oEventObject);
			sWhere = oEventObject.get_sProp("Clause", "");
			
			
			functionReturnValue = sWhere;
			
			return functionReturnValue;
		}
		
		private string msGetCurrencyMultiplier(ClientInfo oClientInfo, string sParams)
		{
			string functionReturnValue = null;
			
			int lngPeriod = 0;
			string strBaseCur = null;
			string Currency = null;
			
			Currency = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboCurrency");
			lngPeriod = oClientInfo.oClientProperties.lCurrentPeriod;
			strBaseCur = dorrador.Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo, lngPeriod);
			
			// No factor is needed when the target currency is the internal currency of the current
			// period.
			if (Currency == strBaseCur) {
				functionReturnValue = "";
			} else {
				// Otherwise the conversion factor from the internal currency to the target
				// currency is formatted as text and prefixed with "*" so it can be appended to a
				// SQL expression.
				functionReturnValue = "*" + DataTypeFunctions.Str(dorrador.Sys.Main.Currencies.gdCurrConvertMultiplier(oClientInfo, lngPeriod, strBaseCur, 0, Currency, 0));
			}
			
			return functionReturnValue;
		}
	}
}
