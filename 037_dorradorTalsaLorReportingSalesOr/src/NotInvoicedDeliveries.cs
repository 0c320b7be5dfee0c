/*
 * Builds a sales report of open delivery documents whose quantities have not yet been fully
 * invoiced, either one line per order or one line per position, depending on the "cboPrintMode"
 * parameter. Every entry point reads its filters from the same parameter XML. The body, the
 * footers and the page count all use the FROM text from msGetTables and the WHERE text from
 * msGetClause, so their rows and totals cover the same records. Values come back in the currency
 * chosen in "cboCurrency". Amounts in the internal currency are scaled in SQL through
 * msGetCurrencyMultiplier, while document-currency amounts are converted row by row in C#.
 */
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System;
using System.Collections.Generic;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using static dorrador.Sys.Main.PublicEnums;


namespace dorrador.TalsaLor.Reporting.SalesOrders
{
	/// <summary>
	/// Print mode "1" gives one row per sales order and print mode "2" gives one row per order
	/// position. With "chkNoGrouping" set in mode "2", the order columns appear inline instead of
	/// coming from a group header.
	/// </summary>
	public class NotInvoicedDeliveries : IRptInterface
	{
		/// <summary>
		/// Composes the caption from the translated title, the chosen currency and, when the rate
		/// lookup returns text, a rate note. The result looks like "… (in X - Kurs: …)" or "… (in
		/// X)" without a rate note.
		/// </summary>
		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			string sCaption = Dictionary.gsTranslate(oClientInfo, "Nicht berechnete Lieferscheine");
			string sCurrency = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");
			// The rate text is looked up for the client's current period and the selected currency
			// code.
			string sCaptionExt = Currencies.gsCurrRateInfo(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod, sCurrency, 0);

			sCaption = sCaption + " (" + Dictionary.gsTranslate(oClientInfo, "in") + " " + sCurrency;
			if (sCaptionExt.bIsNotNullOrEmpty())
			{
				sCaption = sCaption + " - " + Dictionary.gsTranslate(oClientInfo, "Kurs") + ": " + sCaptionExt;
			}
			sCaption = sCaption + ")";

			// The fully composed caption is passed through translation once more as a whole.
			return Dictionary.gsTranslate(oClientInfo, sCaption);
		}

		/// <summary>
		/// Only the group-header request produces text; every other info-string kind returns an
		/// empty string.
		/// </summary>
		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
		{
			Recordset oRst;
			string sSql;
			string sRetVal = "";

			if (nInfoString == wfEnumRptInfoStrings.wfRptInfoGroupHeader)
			{
				//Auftragszeugs holen
				sSql = "SELECT tdSalesOrders.BookingDate, tdSalesOrders.OrderTypeDesc, tdSalesOrders.OrderNumber, tdSalesOrders.CustomerNumber, tdSalesOrders.Matchcode, " +
					"  tdProjects.ProjectNumber,  tdProjects.Matchcode AS ProjectMatchcode," +
					"  tdSalesOrders.ReferenceText AS ReferenceText " +
					" FROM tdSalesOrders LEFT JOIN tdProjects ON (tdSalesOrders.ProjectID=tdProjects.ProjectID) WHERE OrderID=" + 
										DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", ""));

				// "RptGroupValue" holds the OrderID of the current group. A non-numeric value goes
				// through glCInt before being placed in the SQL text, so only a number reaches the
				// query.
				oRst = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
				// The "$EntitySalesOrders$" prefix is kept at the front of the returned text,
				// followed by the booking date, the order type and the order number.
				sRetVal = "$EntitySalesOrders$" + oRst.Fields["BookingDate"].sValue + "; " + oRst.Fields["OrderTypeDesc"].sValue + " " + oRst.Fields["OrderNumber"].sValue;
				if (oRst.Fields["ReferenceText"].sValue != "")
				{
					sRetVal = sRetVal + " - " + oRst.Fields["ReferenceText"].sValue;
				}
				sRetVal = sRetVal + "; ";
				sRetVal = sRetVal + oRst.Fields["CustomerNumber"].sValue + " - " + oRst.Fields["Matchcode"].sValue;
				// The project part is added only when the LEFT JOIN found a project, which shows
				// as a non-null ProjectNumber.
				if (!DataTypeFunctions.IsDBNull(oRst.Fields["ProjectNumber"].Value))
					sRetVal = sRetVal + " (" + Dictionary.gsTranslate(oClientInfo, "Projektnr.") + " " + oRst.Fields["ProjectNumber"].sValue + ", " + oRst.Item("ProjectMatchcode").sValue + ")";

			}

			return sRetVal;
		}

		/// <summary>
		/// The column set depends on the print mode; any mode other than "1" or "2" yields a header
		/// with no columns. The name stored in the session cache is the "Report" parameter plus a
		/// mode suffix. For example, report "R" in mode "2" is stored as "RWithPos".
		/// </summary>
		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oRptHeader;
			string sName;
			bool bNoGroup;

			sName = XmlFunctions.gsGetXMLText(sParams, "Report", "");
			bNoGroup = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkNoGrouping", ""));

			if (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "1") sName += "NoPos";
			if (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "2") sName += "WithPos";
			// The name is written under the Reporting/Settings/Name key of the session cache
			// before any column is added.
			oClientInfo.oSessionCache.gbSetValue("Reporting", "Settings", "Name", sName);

			oRptHeader = new clsRptHeader();
			// The order and number of columns here must match the visible columns that
			// grsGetRptBody selects for the same mode and the cells that moGetRptFooters adds.
			switch (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", ""))
			{
				case "1":
					oRptHeader.gAddItem("50", "Belegnr.", wfEnumAligns.wfEnumAlignsLeft, "", 2);
					oRptHeader.gAddItem("80", "Ihr Beleg", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("50", "Projektnr.");
					oRptHeader.gAddItem("50", "Projektbezeichnung", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("50", "Belegart");
					oRptHeader.gAddItem("50", "Datum");
					oRptHeader.gAddItem("50", "Kundennr.");
					oRptHeader.gAddItem("*", "Kurzbezeichnung");
					oRptHeader.gAddItem("200", "Betreff", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("30", "Land");
					oRptHeader.gAddItem("50", "Vertreternr.");
					oRptHeader.gAddItem("50", "Beleggruppe", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("50", "Liefertermin");
					oRptHeader.gAddItem("240", "Zahlungskondition", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("120", "Sammelrechnungssperre", wfEnumAligns.wfEnumAlignsCenter, "", 512);
					oRptHeader.gAddItem("50", "Belegsumme", wfEnumAligns.wfEnumAlignsRight);
					oRptHeader.gAddItem("50", "Gesamterlös", wfEnumAligns.wfEnumAlignsRight, "", 512);
					oRptHeader.gAddItem("50", "Int.Wert", wfEnumAligns.wfEnumAlignsRight, "", 512);
					oRptHeader.gAddItem("50", "<nobr>Zu Berechnen</nobr>", wfEnumAligns.wfEnumAlignsRight);
					oRptHeader.gAddItem("100", "Memotext", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("100", "Belegstatus", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("70", "Wkz", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("70", "<nobr>Belegsumme Wkz</nobr>", wfEnumAligns.wfEnumAlignsRight, "", 512);
					oRptHeader.gAddItem("70", "<nobr>Zu Berechnen Wkz</nobr>", wfEnumAligns.wfEnumAlignsRight, "", 512);
					oRptHeader.gAddItem("100", "Bearbeiter", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					break;

				case "2":
					// These four order columns appear only without grouping. They match the four
					// extra order fields that the body selects and the four extra blank footer
					// cells.
					if(bNoGroup == true)
					{
						oRptHeader.gAddItem("50", "Belegnr.", wfEnumAligns.wfEnumAlignsLeft);
						oRptHeader.gAddItem("50", "Lieferant");
						oRptHeader.gAddItem("150", "Kurzbezeichnung");
						oRptHeader.gAddItem("120", "Bearbeiter", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					}
					oRptHeader.gAddItem("50", "Artikelnr.");
					oRptHeader.gAddItem("*", "Pos-Bezeichnung");
					oRptHeader.gAddItem("200", "Pos-Bezeichnung2", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("200", "Artikel-Kurzbez.", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("200", "Artikel-Kurzbez. Zusatz", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("200", "Artikel-Bez.", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("200", "Artikel-Bez.(Zusatz)", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("50", "Vertreternr.");
					oRptHeader.gAddItem("50", "Beleggruppe", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("50", "Liefertermin");
					oRptHeader.gAddItem("240", "Zahlungskondition", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("120", "Sammelrechnungssperre", wfEnumAligns.wfEnumAlignsCenter, "", 512);
					oRptHeader.gAddItem("30", "ME");
					oRptHeader.gAddItem("50", "Menge", wfEnumAligns.wfEnumAlignsRight);
					oRptHeader.gAddItem("50", "<nobr>Menge zu Berechnen</nobr>", wfEnumAligns.wfEnumAlignsRight);
					oRptHeader.gAddItem("50", "Wert", wfEnumAligns.wfEnumAlignsRight);
					oRptHeader.gAddItem("50", "Roherlös", wfEnumAligns.wfEnumAlignsRight, "", 512);
					oRptHeader.gAddItem("50", "Int.Wert", wfEnumAligns.wfEnumAlignsRight, "", 512);
					oRptHeader.gAddItem("50", "<nobr>Wert zu Berechnen</nobr>", wfEnumAligns.wfEnumAlignsRight);
					oRptHeader.gAddItem("70", "Wkz", wfEnumAligns.wfEnumAlignsLeft, "", 512);
					oRptHeader.gAddItem("70", "Wert Wkz", wfEnumAligns.wfEnumAlignsRight, "", 512);
					oRptHeader.gAddItem("70", "<nobr>Zu Berechnen Wkz</nobr>", wfEnumAligns.wfEnumAlignsRight, "", 512);

					break;
			}


			//Texte übersetzen
			oRptHeader.gbTranslateDescriptions(oClientInfo);

			return oRptHeader;
		}

		/// <summary>
		/// Builds one page of report rows. The steps are: compose the SELECT for the print mode,
		/// take FROM and WHERE from the shared helpers, build the ORDER BY, fetch the page, then
		/// post-process each row in a copied recordset. Post-processing converts document-currency
		/// amounts and, in position mode, the open quantity.
		/// </summary>
		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			Recordset oRstBuffer;
			Recordset oRstTemp;
			int lPageSize;
			string sRptClause;
			string sOrder;
			string sCurrency, sCurrMultiplier;
			bool bPos;
			double dCurrRate;
			decimal cAmountUnit;
			cAmountUnit = 0m;
			bool bNoGroup;

			bNoGroup = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkNoGrouping", ""));

			// Um wieviele Datensätze geht es?
			lPageSize = Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting);

			//Parameter auslesen
			sCurrency = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");
			// The multiplier is either empty or "*<factor>". It is appended straight after SQL
			// expressions that hold internal-currency values.
			sCurrMultiplier = msGetCurrencyMultiplier(oClientInfo, sParams);

			//Belegposiotionen drucken?
			bPos = (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "2");

            // Gives the still-open quantity of a position: delivered minus invoiced on the main
            // position (State2 - State3), capped at the position's own BaseQuantity. Example:
            // State2=10, State3=4 and BaseQuantity=5 gives 5, while State3=8 gives 2.
            string sRemainderSql = "CASE WHEN (somp.State2-somp.State3) > sop.BaseQuantity THEN sop.BaseQuantity ELSE (somp.State2-somp.State3) END ";
			//Select-Teil
			string sSelect;
			// Position mode selects plain columns with no aggregation. Order mode sums the open
			// values over the positions of each order.
			if (bPos)
			{
				sSelect = "";
				if(bNoGroup == true)
				{
					sSelect = sSelect + " so.OrderID AS EntitySalesOrders, so.OrderNumber, " +
						" so.CustomerID as EntityCustomers, so.CustomerNumber, " +
						" so.Matchcode, (SELECT UserName FROM tsDatabaseUsers du WHERE du.UserInitials=so.UserName)," ;
				} else {
					// With grouping, the OrderID is exposed as the group column. Its value later
					// arrives as "RptGroupValue" and as the group-footer value.
					sSelect = sSelect + " so.OrderID as rptGroupOrderID, ";
				}
				
				// TurnoverRem2 prices the open quantity at the position's internal turnover per
				// base unit and then applies the currency multiplier. Example: InternalTurnover
				// 100, BaseQuantity 5 and an open quantity of 2 give 40 times the multiplier.
				// TurnoverRem21 uses sop.Turnover instead, so it stays in the document currency.
				sSelect = sSelect +
					" sop.ProductID AS EntityProducts, sop.ProductNumber, sop.Name1 AS ProductName, sop.Name2 AS ProductName2, " +
					" prod.Matchcode, prod.MatchcodeAdd, prod.Name1, prod.Name2, " +
					" r.RepresentativeNumber, so.SalesOrderGroup, " +
					" sop.DeliveryDate, (SELECT TOP(1) tdPaymentConditions.ConditionDesc FROM tdSalesOrderPayments AS sopay1 LEFT JOIN tdPaymentConditions ON sopay1.PaymentCondition=tdPaymentConditions.ConditionID WHERE sopay1.OrderID=so.OrderID ORDER BY sopay1.IsDefault, sopay1.PaymentCondition) AS PaymentCondition, " +
					"CASE WHEN so.NoCollectiveInvoices = -1 THEN 'x' ELSE '' END as NoCollectiveInvoices, " +
					"sop.Unit, sop.Quantity," + sRemainderSql + "  AS QuantityRem2," +
					" so.CurrUnit AS hiddenCurrUnit, sop.Turnover," +
					" sop.InternalRevenue, sop.InternalTurnover-sop.InternalRevenue," +
					" " + sRemainderSql + " *sop.InternalTurnover/sop.BaseQuantity" + sCurrMultiplier + " AS TurnoverRem2," +
					" so.CurrRate AS hiddenCurrRate, so.BookingDate AS hiddenBookingDate, " +
					" sop.BaseUnit AS hiddenBaseUnit " +
					" ,so.CurrUnit, sop.Turnover AS Turnover2," +
					" " + sRemainderSql + " *sop.Turnover/sop.BaseQuantity AS TurnoverRem21";
					// An empty grouping clause means no GROUP BY, which matches the non-aggregated
					// position select.
					sRptClause = "";

			} else {
				string sMemoText;
				// The memo is cut to its first 4000 characters. The same expression is reused in
				// the grouping list, so the aggregate query can group on it.
				sMemoText = "SUBSTRING(so.MemoText, 1, 4000)";
				// OrderSum is net of tax in the document currency and is converted later in C#.
				// RevenueSum and ValueSum are taken from subqueries over all positions of the
				// order, not only the filtered ones. Remainder2 sums the open value of the joined
				// positions and applies the currency multiplier.
				sSelect = " so.OrderID AS EntitySalesOrders, so.OrderNumber, so.ReferenceOrderNumber, p.ProjectNumber, p.Matchcode, " +
					" so.OrderTypeInitials, so.BookingDate, so.CustomerNumber, so.Matchcode, so.ReferenceText, so.Country, " +
					" r.RepresentativeNumber, so.SalesOrderGroup, so.DeliveryDate, (SELECT TOP(1) tdPaymentConditions.ConditionDesc FROM tdSalesOrderPayments AS sopay1 LEFT JOIN tdPaymentConditions ON sopay1.PaymentCondition=tdPaymentConditions.ConditionID WHERE sopay1.OrderID=so.OrderID ORDER BY sopay1.IsDefault, sopay1.PaymentCondition) AS PaymentCondition, " +
					"CASE WHEN so.NoCollectiveInvoices = -1 THEN 'x' ELSE '' END as NoCollectiveInvoices, " +
					" so.CurrUnit AS hiddenCurrUnit, " +
					" so.OrderSumGross-so.TaxSum AS OrderSum, " +
					" (SELECT SUM(sop1.InternalRevenue) FROM tdSalesOrderPos sop1 WHERE sop1.OrderID=so.OrderID) AS RevenueSum, " +
					" (SELECT SUM(sop2.InternalTurnover-sop2.InternalRevenue) FROM tdSalesOrderPos sop2 WHERE sop2.OrderID=so.OrderID) AS ValueSum, " +
					" so.CurrRate AS hiddenCurrRate, so.BookingDate AS hiddenBookingDate," +
					" SUM("+sRemainderSql+" * sop.InternalTurnover/sop.BaseQuantity)" + sCurrMultiplier + " AS Remainder2";
				sSelect = sSelect + "," + sMemoText + " as MemoText";
				sSelect = sSelect + ",sos.StateDesc";
				sSelect = sSelect +
					" ,so.CurrUnit, so.OrderSumGross-so.TaxSum AS OrderSum2, " +
					" SUM("+sRemainderSql+" * sop.Turnover/sop.BaseQuantity) AS Remainder21";

				sSelect = sSelect + " ,du.UserName";

				// Every non-aggregated column or expression selected in order mode must appear in
				// this grouping list. Adding a selected column means adding it here as well.
				sRptClause = " so.OrderNumber, so.ReferenceOrderNumber, p.ProjectNumber, so.OrderTypeInitials, " +
					" so.BookingDate, so.CustomerNumber, so.Matchcode, so.ReferenceText, so.Country, " +
					" r.RepresentativeNumber, so.DeliveryDate, " +
					" so.CurrUnit, so.OrderSumGross, so.CurrRate, so.BookingDate, so.OrderID, so.TaxSum, " +
					" so.SalesOrderGroup, sos.StateDesc, du.UserName, p.Matchcode, so.NoCollectiveInvoices, " + sMemoText;
			}

			//From-Teil
			string sFrom = msGetTables(oClientInfo, sParams);

			//Where-Teil
			string sWhere = msGetClause(oClientInfo, sParams);

			//Sort-Klausel
			string sOrder2 = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
			// Only "CustomerNumber" and "DeliveryDate" are mapped to qualified columns. Any other
			// "cboOrder" value is used as given.
			sOrder = sOrder2;
			if (sOrder == "CustomerNumber") sOrder = "so.CustomerNumber";
			if (sOrder == "DeliveryDate")
			{ 
				if (bPos) sOrder = "sop.DeliveryDate";
				else sOrder = "so.DeliveryDate";
			}

			// The descending flag and a trailing comma are added only when a sort column was
			// chosen, so the fixed tie-breakers can follow.
			if (sOrder.bIsNotNullOrEmpty())
			{
				if (DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkOrderDesc", ""))) sOrder += " DESC ";
				sOrder += ",";
			}
			// OrderNumber and OrderID are always appended as tie-breakers, so paging sees a stable
			// order. Example: cboOrder "CustomerNumber" with "chkOrderDesc" in position mode gives
			// "so.CustomerNumber DESC , so.OrderNumber, so.OrderID, sop.PosIndex".
			if (sOrder2 == "OrderNumber") sOrder += " so.OrderID";
			else sOrder += " so.OrderNumber, so.OrderID";

			// In position mode, rows of one order are kept in position order.
			if (bPos) sOrder += ", sop.PosIndex";

			// The page size comes from the reporting page-size setting, which glGetRptPageCount
			// also uses for its division.
			oRstTemp = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sSelect, sFrom, sWhere, sRptClause, sOrder);
			// The rows are copied into a buffer, and the loop below writes converted values into
			// that buffer.
			oRstBuffer = DataTools.grsCopyRecordset(oRstTemp);
			oRstTemp = null;

			//Zweite Runde: Belegwährung ändern
			while (!oRstBuffer.EOF)
			{
				// Only rows whose document currency differs from the report currency are
				// converted. A null stored rate is passed to the conversion as 0.
				if (oRstBuffer.Fields["hiddenCurrUnit"].sValue != sCurrency)
				{
					//Kurs finden
					if (DataTypeFunctions.IsDBNull(oRstBuffer.Fields["hiddenCurrRate"].Value)) dCurrRate = 0;
					else dCurrRate = oRstBuffer.Fields["hiddenCurrRate"].dValue;

					//Währung ändern
					if (bPos)
					{
						// In position mode only Turnover is converted, and only when it is not
						// null. In order mode OrderSum is converted. TurnoverRem2 and Remainder2
						// are already scaled in SQL, while TurnoverRem21 and OrderSum2 stay in the
						// document currency.
						if (!DataTypeFunctions.IsDBNull(oRstBuffer.Fields["Turnover"].Value))
							oRstBuffer.Fields["Turnover"].Value = Currencies.gcCurrConvert(oClientInfo,
							oRstBuffer.Fields["Turnover"].cValue, oRstBuffer.Fields["hiddenBookingDate"].dtValue, oRstBuffer.Fields["hiddenCurrUnit"].sValue, dCurrRate, sCurrency);
					} else oRstBuffer.Fields["OrderSum"].Value = Currencies.gcCurrConvert(oClientInfo, oRstBuffer.Fields["OrderSum"].cValue, 
						oRstBuffer.Fields["hiddenBookingDate"].dtValue, oRstBuffer.Fields["hiddenCurrUnit"].sValue, dCurrRate, sCurrency);
					// The currency marker is set to the report currency once the row has been
					// converted.
					oRstBuffer.Fields["hiddenCurrUnit"].Value = sCurrency;
				}
				if (bPos)
				{
					//1. Menge in Mengeneinheit umrechnen
					if (oRstBuffer.Item("Unit").sValue != oRstBuffer.Item("hiddenBaseUnit").sValue)
					{
						// QuantityRem2 is in base units because it is built from BaseQuantity and
						// the main-position states. When the position's unit differs, it is
						// converted to that unit, and the result comes back through the ref
						// variable cAmountUnit.
						ProductUnit.gbConvertToTargetUnit(oClientInfo, oRstBuffer.Item("QuantityRem2").cValue, oRstBuffer.Item("Unit").sValue, 
							oRstBuffer.Item("EntityProducts").lValue, ref cAmountUnit);
						oRstBuffer.Item("QuantityRem2").Value = cAmountUnit;
					}
				}
				oRstBuffer.MoveNext();
			}
			return oRstBuffer;
		}

		/// <summary>
		/// The grand-total footer passes an empty group value, so the totals cover every row
		/// matching the filters and the title reads "Gesamtsumme".
		/// </summary>
		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			// Rückgabe der Footer
			return moGetRptFooters(oClientInfo, sParams, "");
		}

		/// <summary>
		/// The group footer passes the OrderID of the current group, which limits the sums to that
		/// order and sets the title to "Belegsumme".
		/// </summary>
		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			// Rückgabe der Footer
			return moGetRptFooters(oClientInfo, sParams, vntGroupValue);
		}

		/// <summary>
		/// Queries one row per order, grouped by order and currency data, then adds up the sums in
		/// C#. Each order's net amount is converted into the report currency using its own rate and
		/// booking date, which a single SQL SUM could not do. The footer is then laid out as blank
		/// cells, a title and the formatted totals.
		/// </summary>
		private clsRptFooter moGetRptFooters(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			Recordset oRst;
			string sTitle;
			string sSql;
			string sCurrency, sCurrMultiplier;
			bool bPos;
			bool bEdition;

			decimal cOrderSum;
			double dCurrRate;
			decimal cOrderSumTotal;
			cOrderSumTotal = 0m;
			decimal cOrderSumTotalBase;
			cOrderSumTotalBase = 0m;
			decimal cRemainderSumTotal;
			cRemainderSumTotal = 0m;
			decimal cRemainderSumTotalBase;
			cRemainderSumTotalBase = 0m;
			bool bNoGroup;

			bNoGroup = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkNoGrouping", ""));


			//Parameter auslesen
			sCurrency = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");
			sCurrMultiplier = msGetCurrencyMultiplier(oClientInfo, sParams);
			bPos = (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "2");
			bEdition = Editions.gbCheckUserEditions(oClientInfo, "WWS");

            string sRemainderSql = "CASE WHEN (somp.State2-somp.State3) > sop.BaseQuantity THEN sop.BaseQuantity ELSE (somp.State2-somp.State3) END ";
            //Select-Teil
            if (bPos)

				sSql = "Sum(sop.Turnover) as OrderSum, so.CurrUnit, so.CurrRate, so.BookingDate, " +
					"SUM(sop.InternalRevenue) AS RevenueSum, " +
					"SUM(sop.InternalTurnover-sop.InternalRevenue) AS ValueSum, ";
			else
				sSql = "so.OrderSumGross, so.TaxSum, so.CurrUnit, so.CurrRate, so.BookingDate, " +
					"(SELECT SUM(sop1.InternalRevenue) FROM tdSalesOrderPos sop1 WHERE sop1.OrderID=so.OrderID) AS RevenueSum, " +
					"(SELECT SUM(sop2.InternalTurnover-sop2.InternalRevenue) FROM tdSalesOrderPos sop2 WHERE sop2.OrderID=so.OrderID) AS ValueSum, ";

			// Remainder2 is already scaled into the report currency by the multiplier. Remainder21
			// is added only in position mode and stays in the document currency.
			sSql = sSql + " SUM( " + sRemainderSql + " * sop.InternalTurnover/sop.BaseQuantity)" + sCurrMultiplier + " AS Remainder2";

			if (bPos)
			{
				sSql = sSql + ",";
				sSql = sSql + " SUM("+sRemainderSql+" * sop.Turnover/sop.BaseQuantity) AS Remainder21";
			}

			//From-Teil
			string sFrom = msGetTables(oClientInfo, sParams);

			//Where-Teil
			string sWhere = msGetClause(oClientInfo, sParams);
			// A zero or non-numeric group value leaves the filter unchanged, so the grand-total
			// call sums over all orders.
			if(DataTypeFunctions.glCInt(vntGroupValue) != 0) sWhere = sWhere.gsClauseAnd(" so.OrderID=" + DataTypeFunctions.glCInt(vntGroupValue));

			//Klausel
			string sRptClause;
			// OrderID is part of both grouping lists, so each result row stands for exactly one
			// order.
			if (bPos) sRptClause = " so.CurrUnit, so.CurrRate, so.BookingDate, so.OrderID";
			else sRptClause = " so.OrderSumGross, so.TaxSum, so.CurrUnit, so.CurrRate, so.BookingDate, so.OrderID";

			// Unlike the body, this query is not paged, so the totals cover every matching order
			// and not just the current page.
			oRst = DataMethods.grsGetDBRecordset(oClientInfo, sSql, sFrom, sWhere, sRptClause);

			// Belegsumme merken bei mehreren Belegen pro Seite.
			string sCurrencyUnit = "";
			decimal cRemainderSumRevenue, cRemainderSumValue;
			cRemainderSumRevenue = 0m;
			cRemainderSumValue = 0m;
			// In position mode OrderSum is the sum of the filtered positions' turnover. In order
			// mode it is the full net order total (OrderSumGross - TaxSum). RevenueSum and
			// ValueSum are added without any currency conversion.
			while (!oRst.EOF)
			{
				cRemainderSumTotal = cRemainderSumTotal + oRst.Fields["Remainder2"].cValue;
				if (bPos)
				{
					// sCurrencyUnit keeps the currency of the last row read. cOrderSumTotal and
					// cRemainderSumTotalBase add up document-currency amounts, and the footer
					// shows them only for a single order.
					cOrderSum = oRst.Item("OrderSum").cValue;
					sCurrencyUnit = oRst.Item("CurrUnit").sValue;
					cOrderSumTotal = cOrderSumTotal + cOrderSum;
					cRemainderSumTotalBase = cRemainderSumTotalBase + oRst.Fields["Remainder21"].cValue;
				}
				else cOrderSum = oRst.Item("OrderSumGross").cValue - oRst.Item("TaxSum").cValue;
				cRemainderSumRevenue = cRemainderSumRevenue + oRst.Item("RevenueSum").cValue;
				cRemainderSumValue =  cRemainderSumValue + oRst.Item("ValueSum").cValue;

				// Zero sums skip the conversion. Amounts already in the report currency are added
				// directly, and all others go through gcCurrConvert with the order's rate and
				// booking date.
				if (cOrderSum != 0)
				{
					//Wert umrechnen
					if (oRst.Fields["CurrUnit"].sValue == sCurrency)
						cOrderSumTotalBase = cOrderSumTotalBase + cOrderSum;
					else
					{
						//Kurs finden
						if (DataTypeFunctions.IsDBNull(oRst.Fields["CurrRate"].Value)) dCurrRate = 0;
						else dCurrRate = oRst.Fields["CurrRate"].dValue;
						//Belegsumme umrechnen
						cOrderSumTotalBase = cOrderSumTotalBase + Currencies.gcCurrConvert(oClientInfo, cOrderSum,
							oRst.Fields["BookingDate"].dtValue,
							oRst.Fields["CurrUnit"].sValue, dCurrRate, sCurrency);

					}
				}

				oRst.MoveNext();
			}


			// The number of leading blank cells decides which columns the title and totals line up
			// under. Changing the header or body columns needs a matching change here.
			var oRptF = new clsRptFooter();
			//Teilsummenzeile erstellen
			if (bPos)
			{
				// These four extra blanks correspond to the four order columns the header adds in
				// ungrouped position mode.
				if(bNoGroup == true)
				{
					oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
					oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
					oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
					oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				}
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);

			}
			else
			{
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
			}

			// An empty group value marks the grand total.
			if (DataTypeFunctions.gsCStr(vntGroupValue).bIsNullOrEmpty()) sTitle = "Gesamtsumme"; else sTitle = "Belegsumme";
			oRptF.gAddItem(Dictionary.gsTranslate(oClientInfo, sTitle), wfEnumAligns.wfEnumAlignsRight);
			if (bPos)
			{
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
			}
			else
			{
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
			}
			// These four totals are printed in this order: the converted order sum, revenue,
			// internal value and open remainder.
			oRptF.gAddItem(StringFunctions.Format(cOrderSumTotalBase, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight);
			oRptF.gAddItem(StringFunctions.Format(cRemainderSumRevenue, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight);
			oRptF.gAddItem(StringFunctions.Format(cRemainderSumValue, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight);
			oRptF.gAddItem(StringFunctions.Format(cRemainderSumTotal, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight);

			if (bPos)
			{
				// The document-currency cells are filled only in a per-order footer, where every
				// row belongs to one order and therefore one currency. The grand total leaves them
				// blank.
				if (DataTypeFunctions.gsCStr(vntGroupValue).bIsNullOrEmpty())
				{
					oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
					oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
					oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				}
				else
				{
					oRptF.gAddItem( sCurrencyUnit, wfEnumAligns.wfEnumAlignsLeft);
					oRptF.gAddItem( StringFunctions.Format(cOrderSumTotal, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight);
					oRptF.gAddItem( StringFunctions.Format(cRemainderSumTotalBase, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight);
				}
			}
			else
			{
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
				oRptF.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
			}


			return oRptF;
		}

		/// <summary>
		/// Counts distinct orders in mode "1" and distinct positions in mode "2", using the shared
		/// FROM and WHERE text. It then rounds the count up to whole pages. Example: 101 rows with
		/// a page size of 50 gives ((101-1)/50)+1 = 3, 100 rows gives 2, and 0 rows returns 0.
		/// </summary>
		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			string sSql = "";
			Recordset oRst;
			int lCount;
			int lPageCount;
			int lPageSize;

			//Anzahl ermitteln
			lCount = 0;
			switch (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", ""))
			{
				case "1":
					//ohne Position
					sSql = "SELECT COUNT(DISTINCT so.OrderID) FROM " + msGetTables(oClientInfo, sParams) + " WHERE " + msGetClause(oClientInfo, sParams);
					break;

				case "2":
					//mit Position
					sSql = "SELECT COUNT(DISTINCT sop.OrderPosID) FROM " + msGetTables(oClientInfo, sParams) + " WHERE " + msGetClause(oClientInfo, sParams);
					break;
			}
			oRst = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
			if (!oRst.EOF) lCount = oRst.Fields[0].lValue;

			//Seitenzahl ermitteln
			if (lCount > 0)
			{
				lPageSize = Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting);
				lPageCount = ((lCount - 1) / lPageSize) + 1;
				return lPageCount;
			}
			else return 0;
		}

		/// <summary>
		/// The INNER JOINs drop positions without a main position and orders without a customer or
		/// order type. The NOLOCK hints let these reads see uncommitted data. The product table is
		/// joined only in mode "2", because only the position select and the product filters refer
		/// to "prod".
		/// </summary>
		private string msGetTables(ClientInfo oClientInfo, string sParams)
		{
			//Tabellen ermitteln
			string sRetVal = "tdSalesOrders so WITH (NOLOCK) " +
			" INNER JOIN tdSalesOrderPos sop WITH (NOLOCK) ON so.OrderID = sop.OrderID " +
			"INNER JOIN tdSalesOrderMainPos somp WITH (NOLOCK) ON sop.MainPosID = somp.MainPositionID " +
			"LEFT JOIN tdRepresentatives r WITH (NOLOCK) ON so.RepresentativeID = r.RepresentativeID " +
			"LEFT JOIN tdProjects p WITH (NOLOCK) ON so.ProjectID = p.ProjectID " +
			" INNER JOIN tdCustomers c WITH (NOLOCK) ON so.CustomerID = c.CustomerID " +
			" INNER JOIN tdSalesOrderTypes sot WITH (NOLOCK) ON so.OrderType = sot.OrderType " +
			"LEFT JOIN tdSalesOrderStates sos WITH (NOLOCK) ON sos.StateID=so.ManualOrderState " +
			"LEFT JOIN tsDatabaseUsers du WITH (NOLOCK) ON du.UserInitials = so.UserName";


			//Eventuell die Positionen
			if (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "2") sRetVal += " LEFT JOIN tdProducts prod WITH (NOLOCK) ON sop.ProductID=prod.ProductID";


			return sRetVal;

		}
		
		/// <summary>
		/// Builds the shared WHERE text. It starts from open orders whose positions have a non-zero
		/// BaseQuantity, which the open-value divisions rely on. It keeps only main positions with
		/// delivered &gt; invoiced that are not completed, and only order types whose StateOutput
		/// is 2, 3, 6 or 7. It excludes positions already referenced by a position of a financial
		/// document type with at least the same base quantity. User filters are then added, and the
		/// finished clause is passed through the "ReportClause" event.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			//Mandatory-Felder
			string sClause = "so.OrderCompleted=0 And sop.BaseQuantity<>0";

			//Mandant
			if (!DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", ""))) sClause = sClause.gsClauseAnd("so.DivisionNr = " + oClientInfo.oClientProperties.lDivisionNr.ToString());

            //Noch zu erledigen
            sClause = sClause.gsClauseAnd("somp.State2>somp.State3 And somp.Completed2=0");

            //Verkauf
            sClause = sClause.gsClauseAnd("sot.StateOutput IN (2,3,6,7)");

			//Referenzverweise (Rechnungen dürfen nicht abgezogen werden)
			sClause = sClause.gsClauseAnd(" Not EXISTS(SELECT OrderPosID " +
				" FROM tdSalesOrderPos sop2 " +
				" INNER JOIN tdSalesOrders so2 ON sop2.OrderID=so2.OrderID " +
				"  INNER JOIN tdSalesOrderTypes sot2 ON so2.OrderType=sot2.OrderType " +
				"WHERE sop2.ReferencePosID=sop.OrderPosID And sop2.BaseQuantity>=sop.BaseQuantity " +
				"And sot2.Fincancials<>0 )");

			//Kunden-Nr.
			string sPattern = "txtCustomerFromExt:so.CustomerNumber>='$1';txtCustomerToExt:so.CustomerNumber<='$1'";
			// gsBuildClauseFromXML reads each "parameter:expression" pair and substitutes the
			// parameter's value for $1. The customer number range comes from this pattern.
			sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sPattern, sParams));

			//Sammelrechnungsgruppe
			sPattern = "txtSalesOrderGroupNameExt:so.SalesOrderGroup='$1'";
			// The collective-invoice group filter uses the same pattern mechanism.
			sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sPattern, sParams));

			//Kundenarttyp
			string sCustomerGroupName;
			string sCustomerGroupTree;
			sCustomerGroupName = XmlFunctions.gsGetXMLText(sParams, "cboCustomerGroup", "");
			// Without "chkCustomerSubGroups" only the exact group matches. With it set, every
			// group whose tree path starts with the chosen group's path matches. If no tree path
			// is stored, the filter falls back to the exact group.
			if (sCustomerGroupName.bIsNotNullOrEmpty())
			{
				if( XmlFunctions.gsGetXMLText(sParams, "chkCustomerSubGroups", "").bIsNullOrEmpty())
					sClause = sClause.gsClauseAnd("so.CustomerGroup="+sCustomerGroupName.gs2Sql());
				else
				{
					sCustomerGroupTree = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups", "CustomerGroupName=" + sCustomerGroupName.gs2Sql());
					if (sCustomerGroupTree.bIsNotNullOrEmpty()) sClause = sClause.gsClauseAnd("so.CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " + (sCustomerGroupTree + "%").gs2Sql() + ")");
					else sClause = sClause.gsClauseAnd("so.CustomerGroup="+sCustomerGroupName.gs2Sql());
				}
			}

			//Artikel
			string sProductGroupName;
			string sProductGroupTree;
			// The product, product group and catalog filters are applied only in position mode.
			if (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "2")
			{
				sPattern = "txtProductFromExt:sop.ProductNumber>='$1';txtProductToExt:sop.ProductNumber<='$1'";
				sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sPattern, sParams));

				//Artikelarttyp
				sProductGroupName = XmlFunctions.gsGetXMLText(sParams, "cboProductGroup", "");
				if (sProductGroupName.bIsNotNullOrEmpty())
				{
					if (XmlFunctions.gsGetXMLText(sParams, "chkProductSubGroups", "").bIsNullOrEmpty())
						sClause = sClause.gsClauseAnd("sop.ProductGroup=" + sProductGroupName.gs2Sql());
					else
					{
						// The product group's tree path is read from the first row of a direct
						// query. A prefix LIKE on that path then selects the group and all of its
						// subgroups.
						sProductGroupTree = DataMethods.grsGetDBRecordsetDirect(oClientInfo, "SELECT ProductGroupTree FROM tdProductGroups WHERE ProductGroupName=" + sProductGroupName.gs2Sql()).Fields["ProductGroupTree"].sValue;
						if (sProductGroupTree.bIsNotNullOrEmpty()) sClause = sClause.gsClauseAnd("sop.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + (sProductGroupTree + "%").gs2Sql() + ")");
						else sClause = sClause.gsClauseAnd("sop.ProductGroup=" + sProductGroupName.gs2Sql());
					}
				}

				//Warengruppe
				int lCatalog;
				string sCatalogTree;
				lCatalog = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtProductCatalog", ""));
				// A catalog ID of 0 means no catalog filter. Otherwise a position's product must
				// be linked to the catalog or, with "chkSubCatalogs" set and a tree path stored,
				// to any catalog under it.
				if (lCatalog != 0)
				{
					if (XmlFunctions.gsGetXMLText(sParams, "chkSubCatalogs", "").bIsNullOrEmpty())
						sClause = sClause.gsClauseAnd(" EXISTS(SELECT * FROM tdProductCatalogProducts pcp " +
						"WHERE sop.ProductID=pcp.ProductID " +
						"AND pcp.CatalogID=" + lCatalog +
						")");
					else
					{
						sCatalogTree = DataMethods.grsGetDBRecordsetDirect(oClientInfo, "SELECT CatalogTree FROM tdProductCatalogs WHERE CatalogID=" + lCatalog).Fields["CatalogTree"].sValue;
						if (sCatalogTree.bIsNullOrEmpty()) sClause = sClause.gsClauseAnd(" EXISTS(SELECT * FROM tdProductCatalogProducts pcp " +
							"WHERE sop.ProductID=pcp.ProductID " +
							"AND pcp.CatalogID=" + lCatalog +
							")");
						else sClause = sClause.gsClauseAnd(" EXISTS(SELECT * FROM tdProductCatalogProducts pcp " +
							" INNER JOIN tdProductCatalogs pc ON pcp.CatalogID=pc.CatalogID " +
							" WHERE sop.ProductID=pcp.ProductID " +
							"AND pc.CatalogID IN " +
							"    (SELECT CatalogID FROM tdProductCatalogs WHERE CatalogTree LIKE " + (sCatalogTree + "%").gs2Sql() + "))");
					}
				}

			}

			//Datum
			string sDateFrom;
			string sDateTo;

			sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateFrom", "");
			sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateTo", "");
			// Each date bound is added only when its text parses as a date. The third argument of
			// gsClauseAnd carries that condition.
			sClause = DataTools.gsClauseAnd(sClause, "so.BookingDate>=" + DataTools.gsDate2Sql(sDateFrom), DataTypeFunctions.IsDate(sDateFrom));
			sClause = DataTools.gsClauseAnd(sClause, "so.BookingDate<=" + DataTools.gsDate2Sql(sDateTo), DataTypeFunctions.IsDate(sDateTo));
			sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDeliveryDateFrom", "");
			sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDeliveryDateTo", "");
			// The delivery-date range applies to the position's own delivery date in mode "2" and
			// to the order's delivery date otherwise. This matches the sort column choice in
			// grsGetRptBody.
			if (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "2")
			{
				sClause = DataTools.gsClauseAnd(sClause, "sop.DeliveryDate>=" + DataTools.gsDate2Sql(sDateFrom), DataTypeFunctions.IsDate(sDateFrom));
				sClause = DataTools.gsClauseAnd(sClause, "sop.DeliveryDate<=" + DataTools.gsDate2Sql(sDateTo), DataTypeFunctions.IsDate(sDateTo));
			}
			else
			{
				sClause = DataTools.gsClauseAnd(sClause, "so.DeliveryDate>=" + DataTools.gsDate2Sql(sDateFrom), DataTypeFunctions.IsDate(sDateFrom));
				sClause = DataTools.gsClauseAnd(sClause, "so.DeliveryDate<=" + DataTools.gsDate2Sql(sDateTo), DataTypeFunctions.IsDate(sDateTo));
			}

			//Projektnummer
			sPattern = "txtProjectFromExt:p.ProjectNumber>='$1';txtProjectToExt:p.ProjectNumber<='$1';" +
				"txtRepresentativeFromExt:r.RepresentativeNumber>='$1';txtRepresentativeToExt:r.RepresentativeNumber<='$1'";
			// Project and representative ranges apply to the LEFT JOINed tables, so a set bound
			// also removes orders without a project or representative.
			sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sPattern, sParams));

			int lOrderType;
			lOrderType = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtSalesOrderType", ""));
			// An order type of 0 or a non-numeric value leaves the type unrestricted.
			if (lOrderType != 0) sClause = sClause.gsClauseAnd("so.OrderType=" + lOrderType);

			string sUserName;
			sUserName = XmlFunctions.gsGetXMLText(sParams, "txtUserName", "");
			if (sUserName.bIsNotNullOrEmpty()) sClause = sClause.gsClauseAnd("so.UserName=" + sUserName.gs2Sql());

			// Prüfe, ob Filterung nach benutzerdefinierbaren Attributen erforderlich ist 
			string sAttributeClause;
			sAttributeClause = XmlFunctions.gsGetXMLText(sParams, "AttributeClause", "");
			if (sAttributeClause.bIsNotNullOrEmpty())
			{
				// Attribute and permission clauses refer to full table names, so they are
				// rewritten to the aliases "so" and "c" used in the FROM text.
				sAttributeClause = StringFunctions.Replace(sAttributeClause, @"tdSalesOrders.", @"so.", false);
				sClause = sClause.gsClauseAnd(sAttributeClause);
			}

			//Ergänze um die Klausel für die Datensatz gebundenen Berechtigungen
			string sPermissionClause;
			sPermissionClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "SalesOrders");
			if(sPermissionClause.bIsNotNullOrEmpty())
				sClause = sClause.gsClauseAnd(sPermissionClause.Replace("tdSalesOrders.", "so."));
			sPermissionClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Customers");
			if (sPermissionClause.bIsNotNullOrEmpty())
				sClause = sClause.gsClauseAnd(sPermissionClause.Replace("tdCustomers.", "c."));

			//Rückgabe
			var oClause = new DynamicObject();

			// The parameters and the clause so far are handed to event handlers through a dynamic
			// object.
			oClause.set_Prop("Params", sParams);
			oClause.set_Prop("Clause", sClause);

			string sRptName;
			sRptName = XmlFunctions.gsGetXMLText(sParams, "Report", "");
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sRptName, "", oClause);
			// Whatever "Clause" holds after the event becomes the final filter. This lets handlers
			// registered for this report name extend or replace it.
			sClause = oClause.get_sProp("Clause", "");			
			return sClause;
		}
		/// <summary>
		/// Returns an empty string when the report currency equals the internal currency of the
		/// current period. Otherwise it returns "*" followed by the internal-to-report conversion
		/// factor, ready to be appended to SQL expressions. For example, a factor printed as 1.1
		/// yields "*1.1".
		/// </summary>
		private string msGetCurrencyMultiplier(ClientInfo oClientInfo, string sParams)
		{
			string sCurrency = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");

			string sCurrencyInternal;
			int lPeriod = oClientInfo.oClientProperties.lCurrentPeriod;
			sCurrencyInternal = Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);

			if (sCurrency == sCurrencyInternal) return "";
			else return ("*" + DataTypeFunctions.Str(Currencies.gdCurrConvertMultiplier(oClientInfo, lPeriod, sCurrencyInternal, 0, sCurrency, 0)));
		}


	}
}
