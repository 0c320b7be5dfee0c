/*
 * Lists open sales orders, or their positions, with the quantities and values still to deliver,
 * still to charge, or both, for the reporting framework's IRptInterface. It supplies the caption,
 * the group-header text, the column header, the paged body, the footers and the page count. Every
 * query is built as SQL text from three parts: a select list chosen by report type, cboPrintMode
 * and cboPrintMode2, the joins from msTables and the filter from msGetClause. Because of this,
 * body, footers and page count cover the same rows. goGetRptHeader must run before grsGetRptBody
 * on the same instance, because it fills the attribute fields that the body query appends. Event
 * handlers may rewrite captions, headers, queries, clauses and footers at fixed points.
 */
using System.Text.RegularExpressions;
using dorrador;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.TalsaLor.Reporting;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.FrontendApp.AspSalesTools;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
	/// <summary>
	/// Handles the three reports SalesOrdersDeliverableOrders, SalesOrdersChargeableOrders and
	/// SalesOrdersActiveOrders. Each method re-reads its settings from the XML parameter string.
	/// The only instance state written between calls is the three attribute fields.
	/// </summary>
	public class MultiReports : IRptInterface
	{
		/// <summary>
		/// Passed as the last gAddItem argument for the columns that get it. Those columns still
		/// count when the footer pads its cells, so moving one shifts the footer alignment.
		/// </summary>
		private const int cnRptHiddenItem = 512;

		/// <summary>
		/// Attribute SQL fragments that ReportingTools.gAddAttributeColumns writes through ref in
		/// goGetRptHeader. grsGetRptBody appends them as they are: sAttrFields to the select list,
		/// sAttrTable after the joins and sAttrGroupFields after the order-level GROUP BY. They
		/// stay empty until goGetRptHeader has run.
		/// </summary>
		private string sAttrFields = "";
		private string sAttrGroupFields = "";
		private string sAttrTable = "";
		/// <summary>
		/// Quantity still to deliver for a main position: State1 minus State2 while Completed1 is
		/// 0, else 0, and 0 for order types whose sot.StateOutput is outside the listed set. It
		/// names the alias sot, which only the first branch of msTables joins. It is used only in
		/// the combined branches where cboPrintMode2 is not 1, and only the SalesOrdersActiveOrders
		/// report reaches those branches.
		/// </summary>
		private string sRemainQuant1 = " (case when sot.StateOutput IN (1,7) then (case tdSalesOrderMainPos.Completed1 when 0 then (tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2)  else 0 end) else 0 end) ";
		/// <summary>
		/// Same pattern for the quantity still to charge: State2 minus State3 while Completed2 is
		/// 0, limited to a different StateOutput set. It shares sRemainQuant1's need for the sot
		/// join.
		/// </summary>
		private string sRemainQuant2 = " (case when sot.StateOutput IN (2,6,7) then (case tdSalesOrderMainPos.Completed2 when 0 then (tdSalesOrderMainPos.State2-tdSalesOrderMainPos.State3)  else 0 end) else 0 end) ";

		#region IRptInterface Members

		/// <summary>
		/// The caption is the translated report title, then the selected currency, then the rate
		/// text from Currencies.gsCurrRateInfo for the current period when that text is not empty.
		/// The result looks like title (in unit - Kurs: rate). An unknown report name leaves the
		/// title empty, so only the currency part remains.
		/// </summary>
		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			string sRptCap = "";
			switch (XmlFunctions.gsGetXMLText(sParams, "Report", ""))
			{
				case "SalesOrdersDeliverableOrders":
					sRptCap = Dictionary.gsTranslate(oClientInfo, "Auftragsbestandsliste");
					break;
				case "SalesOrdersChargeableOrders":
					sRptCap = Dictionary.gsTranslate(oClientInfo, "Abrechenbare Vorgänge");
					break;
				case "SalesOrdersActiveOrders":
					sRptCap = Dictionary.gsTranslate(oClientInfo, "Offene Belege");
					break;
			}

			// Get Currency Infos
			string oCurrUnit = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");
			string oCurrRate = Currencies.gsCurrRateInfo(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod, oCurrUnit, 0.0);
			sRptCap += " (" + Dictionary.gsTranslate(oClientInfo, "in") + " " + oCurrUnit;
			if (oCurrRate.bIsNotNullOrEmpty()) sRptCap += " - " + Dictionary.gsTranslate(oClientInfo, "Kurs") + ": " + oCurrRate;
			sRptCap += ")";

			// The whole assembled caption goes through gsTranslate once more, after its parts were
			// translated one by one.
			return Dictionary.gsTranslate(oClientInfo, sRptCap);
		}

		/// <summary>
		/// Only the group-header request produces text; every other wfEnumRptInfoStrings value
		/// returns an empty string. RptGroupValue holds the OrderID of the order that the grouped
		/// position rows belong to.
		/// </summary>
		public string gsGetRptInfoString(ClientInfo oClientInfo,
																		 string sParams, wfEnumRptInfoStrings nInfoString)
		{
			Recordset oRs = default(Recordset);
			string sQry = "";
			string sRptInfo = "";

			if (nInfoString == wfEnumRptInfoStrings.wfRptInfoGroupHeader)
			{
				sQry = "SELECT tdSalesOrders.BookingDate, tdSalesOrders.OrderTypeDesc, tdSalesOrders.OrderNumber, tdSalesOrders.CustomerNumber, tdSalesOrders.Matchcode, ";
				sQry = sQry + "tdProjects.ProjectNumber,  tdProjects.Matchcode AS ProjectMatchcode  ";
				sQry = sQry + "FROM tdSalesOrders LEFT JOIN tdProjects ON (tdSalesOrders.ProjectID=tdProjects.ProjectID) ";
				// RptGroupValue passes through glCInt, so only an integer is placed in the WHERE
				// text.
				sQry = sQry + "WHERE OrderID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", ""));

				//Data laden
				oRs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQry);
				// The text starts with the $EntitySalesOrders$ prefix. It then reads: booking
				// date; order type and number; customer number - matchcode.
				sRptInfo = "$EntitySalesOrders$" +
										oRs.get_Fields("BookingDate").sValue + "; " +
									 oRs.get_Fields("OrderTypeDesc").sValue + " " +
									 oRs.get_Fields("OrderNumber").sValue + "; " +
									 oRs.get_Fields("CustomerNumber").sValue + " - " +
									 oRs.get_Fields("Matchcode").sValue;
				// The project part is added only when the order has a project, because the LEFT
				// JOIN leaves ProjectNumber NULL otherwise. ProjectMatchcode is the aliased
				// project matchcode and is separate from the order's own Matchcode.
				if (! DataTypeFunctions.IsDBNull(oRs.get_Fields("ProjectNumber").Value))
				{
					sRptInfo += " (" + Dictionary.gsTranslate(oClientInfo, "Projektnr.") + " " + oRs.get_Fields("ProjectNumber").sValue + ", " + oRs.get_Item("ProjectMatchcode").sValue + ")";
				}

				// Handlers of GetRptInfoString receive the OrderID and the built text and may
				// replace Info. The method returns whatever Info holds after the event.
				var oEventObject = new DynamicObject();
				oEventObject.set_Prop("OrderID", XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", ""));
				oEventObject.set_Prop("Info", sRptInfo);
				SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetRptInfoString",
																					XmlFunctions.gsGetXMLText(sParams, "Report", ""), "",
																					oEventObject);
				sRptInfo = oEventObject.get_sProp("Info", "");
			}

			return sRptInfo;
		}

		/// <summary>
		/// The layout depends on the report flags and cboPrintMode: "1" gives one row per order and
		/// "2" one row per position. Any other mode adds no columns. The number and order of
		/// columns here must match the footer cells that moGetRptFooters emits. The call also fills
		/// the attribute fields that grsGetRptBody needs.
		/// </summary>
		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oRptHeader;
			var bDeliverable = false;
			var bChargeable = false;
			var bInitialOrder = false;

			// The report name maps to flags: deliverable only, chargeable only, or both for the
			// combined active list. An unknown name leaves both false.
			switch (XmlFunctions.gsGetXMLText(sParams, "Report", ""))
			{
				case "SalesOrdersDeliverableOrders":
					bDeliverable = true;
					break;
				case "SalesOrdersChargeableOrders":
					bChargeable = true;
					break;
				case "SalesOrdersActiveOrders":
					bDeliverable = true;
					bChargeable = true;
					break;
			}

			// The stored name gets a NoPos suffix for print mode 1 and a WithPos suffix for mode
			// 2, e.g. SalesOrdersActiveOrdersWithPos. It is saved under Reporting/Settings/Name in
			// the session cache.
			var sRptName = XmlFunctions.gsGetXMLText(sParams, "Report", "");
			if (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "1")
			{
				sRptName = sRptName + "NoPos";
			}
			if (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "2")
			{
				sRptName = sRptName + "WithPos";
			}
			oClientInfo.oSessionCache.gbSetValue("Reporting", "Settings", "Name", sRptName);

			oRptHeader = new clsRptHeader();

			switch (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", ""))
			{
				case "1":
					// Only the chargeable-only list labels the first column Initialbeleg; the
					// deliverable and combined lists use Belegnr. The bool & does not
					// short-circuit, but with plain flags the result is the same as &&.
					if (!bDeliverable & bChargeable)
					{
						oRptHeader.gAddItem("70", "Initialbeleg", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 2);
					}
					else
					{
						oRptHeader.gAddItem("50", "Belegnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 2);
					}
					oRptHeader.gAddItem("50", "Projektnr.");
					oRptHeader.gAddItem("50", "Projektbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("50", "Belegart");
					oRptHeader.gAddItem("50", "Datum");
					oRptHeader.gAddItem("50", "Kundennr.");
					oRptHeader.gAddItem("*", "Kurzbezeichnung");
					oRptHeader.gAddItem("200", "Betreff", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("80", "Ihr Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("80", "Ihr Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("30", "Land");
					oRptHeader.gAddItem("50", "Vertreternr.");
					oRptHeader.gAddItem("120", "Vertreter-Kurzbez.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("50", "Beleggruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("50", "Belegherkunft", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("100", "Versandart", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("100", "Lieferbedingungen", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("50", "Liefertermin");
					oRptHeader.gAddItem("120", "Liefertermin für AB", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("50", "Wunschtermin", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("50", "Belegsumme", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
					// Remaining-value columns are added only for the flags that are set, so the
					// combined list shows both.
					if (bDeliverable)
					{
						oRptHeader.gAddItem("50", "Restwert <nobr>zu liefern</nobr>", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
					}
					if (bChargeable)
					{
						oRptHeader.gAddItem("50", "Restwert <nobr>zu berechnen</nobr>", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
					}
					oRptHeader.gAddItem("100", "Memotext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("100", "Belegstatus", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("70", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("70", "Belegsumme Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", cnRptHiddenItem);
					if (bDeliverable)
					{
						oRptHeader.gAddItem("50", "Restwert <nobr>zu liefern Wkz</nobr>", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", cnRptHiddenItem);
					}
					if (bChargeable)
					{
						oRptHeader.gAddItem("50", "Restwert <nobr>zu berechnen Wkz</nobr>", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", cnRptHiddenItem);
					}
					oRptHeader.gAddItem("100", "Bearbeiter", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);

					// Adds the attribute columns for the argument 3000, keyed on
					// tdSalesOrders.OrderID. It writes the matching select, join and group-by
					// fragments into the three attribute fields.
					ReportingTools.gAddAttributeColumns(oClientInfo, 3000, oRptHeader,
																						true, "tdSalesOrders.OrderID",
																						ref sAttrFields, ref sAttrTable,
																						ref sAttrGroupFields);
					break;
				case "2":
					// bWithPos reads the same cboPrintMode2 value as bPos2 in the body, footer,
					// clause and join code, so header labels and query forms stay in step.
					var bWithPos = 1 == DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPrintMode2", ""));

					//Layout PosObject Report
					oRptHeader.gAddItem("50", "Artikelnr.");
					oRptHeader.gAddItem("*", "Pos-Bezeichnung");
					oRptHeader.gAddItem("200", "Pos-Bezeichnung2", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("300", "Pos-Langtext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("200", "Artikel-Kurzbez.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("200", "Artikel-Bez.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("200", "Artikel-Bez.(Zusatz)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("250", "Hauptvarianten", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("50", "Vertreternr.");
					oRptHeader.gAddItem("120", "Vertreter-Kurzbez.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("50", "Beleggruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("50", "Belegherkunft", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("50", "Belegbetreff", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("80", "Ihr Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("100", "Versandart", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("100", "Lieferbedingungen", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("50", "Liefertermin");
					oRptHeader.gAddItem("50", "Wunschtermin", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					oRptHeader.gAddItem("30", "ME");
					// Only the combined list without cboPrintMode2=1 labels quantity and value as
					// Belegmenge and Belegwert. Every other case keeps Auftragsmenge and
					// Auftragswert.
					if (bDeliverable & bChargeable)
					{
						//für kombinerte vorgangsliste
						bInitialOrder = !bWithPos;
					}

					if (bInitialOrder)
					{
						oRptHeader.gAddItem("50", "Belegmenge", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
					}
					else
					{
						oRptHeader.gAddItem("50", "Auftragsmenge", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
					}

					// Remaining-quantity and remaining-value columns follow the same flag order
					// that the footer uses for its remaining totals.
					if (bDeliverable)
					{
						oRptHeader.gAddItem("50", "Restmenge <nobr>zu liefern</nobr>", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
					}

					if (bChargeable)
					{
						oRptHeader.gAddItem("50", "Restmenge <nobr>zu berechnen</nobr>", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
					}


					if (bDeliverable & bChargeable & !bWithPos)
					{
						oRptHeader.gAddItem("50", "Belegwert", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
					}
					else
					{
						oRptHeader.gAddItem("50", "Auftragswert", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
					}

					if (bDeliverable)
						oRptHeader.gAddItem("50", "Restwert <nobr>zu liefern</nobr>", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
					if (bChargeable)
						oRptHeader.gAddItem("50", "Restwert <nobr>zu berechnen</nobr>", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

					// This block sits in the order currency: Wkz, then the value, then the
					// remaining values. The per-order footer fills exactly these cells with the
					// currency unit and the unscaled sums.
					oRptHeader.gAddItem("70", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", cnRptHiddenItem);
					if (bDeliverable & bChargeable & !bWithPos)
					{
						oRptHeader.gAddItem("70", "Belegwert Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", cnRptHiddenItem);
					}
					else
					{
						oRptHeader.gAddItem("70", "Auftragswert Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", cnRptHiddenItem);
					}

					if (bDeliverable)
						oRptHeader.gAddItem("50", "Restwert <nobr>zu liefern Wkz</nobr>", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", cnRptHiddenItem);
					if (bChargeable)
						oRptHeader.gAddItem("50", "Restwert <nobr>zu berechnen Wkz</nobr>", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", cnRptHiddenItem);

					// Position attribute columns use the argument 3100 and key on
					// tdSalesOrderPos.OrderPosID instead of the order ID.
					ReportingTools.gAddAttributeColumns(oClientInfo, 3100, oRptHeader,
																						true, "tdSalesOrderPos.OrderPosID",
																						ref sAttrFields, ref sAttrTable,
																						ref sAttrGroupFields);
					break;
			}

			//Event
			var oEventObject = new DynamicObject();
			oEventObject.set_Prop("Params", sParams);
			oEventObject.set_Prop("Header", oRptHeader);
			var sReportName = XmlFunctions.gsGetXMLText(sParams, "Report", "");
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportHeader",
																				sReportName, "",
																				oEventObject);

			//Spaltenheader übersetzen
			oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");

			return oRptHeader;
		}

		/// <summary>
		/// Builds one SQL statement for the requested page. Print mode 2 gives position rows;
		/// otherwise order rows are aggregated with GROUP BY. Remaining values are computed in SQL
		/// from the main-position states and already scaled by sMul. Turnover or OrderSum is
		/// converted row by row in C# afterwards.
		/// </summary>
		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams,
																	int lPage)
		{
			var oRs = default(Recordset);
			string sQry = null,
						 sOrder = null,
						 sCurrUnit = null,
						 sMul = null;
			int lPageSize = 0;
			var bDeliverable = false;
			var bChargeable = false;
			var bWithPositions = false;
			string sRptName = null;
			bool bPos2 = false;
			// Output target for ProductUnit.gbConvertToTargetUnit, reused for both remaining
			// quantities of each row.
			decimal dQty = 0;

			switch (XmlFunctions.gsGetXMLText(sParams, "Report", ""))
			{
				case "SalesOrdersDeliverableOrders":
					bDeliverable = true;
					break;
				case "SalesOrdersChargeableOrders":
					bChargeable = true;
					break;
				case "SalesOrdersActiveOrders":
					bDeliverable = true;
					bChargeable = true;
					break;
			}

			//Get Data
			lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			sCurrUnit = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");
			// Either empty or a *factor suffix. Appended after an SQL expression, it converts that
			// expression from the internal currency into the selected one.
			sMul = this.msGetCurrencyMultiplier(oClientInfo, sParams);
			bWithPositions = XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "2";
			bPos2 = 1 == DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPrintMode2", ""));

			//bei tdSalesOrders.MemoText kann der Longintegerwert < 0 werden, durch einen Oramigrationsbug.
			//man kommt nur an den Teil des memos ran, welcher im ersten Pageblock ist. Der Rest verschwindet. Man weiss nicht wo er ist. Scheint verloren zu gehen.
			string sMemoQry = "SUBSTRING(tdSalesOrders.MemoText, 1, 4000)";

			// One event object carries Params and Qry through GetReportBody1 or GetReportBody2 and
			// then GetReportBody.
			var oCustEventObject = new DynamicObject();
			oCustEventObject.set_Prop("Params", sParams);
			sRptName = XmlFunctions.gsGetXMLText(sParams, "Report", "");
			if (bWithPositions)
			{
				sQry = "SELECT tdSalesOrders.OrderID as rptGroupOrderID, " +
								 "tdSalesOrderPos.ProductID AS EntityProducts, tdSalesOrderPos.ProductNumber, tdSalesOrderPos.Name1 AS ProductName, " +
										 "tdSalesOrderPos.Name2 AS ProductName2," +
										 "tdSalesOrderPos.PosText,  " +
										 "tdProducts.Matchcode, tdProducts.Name1, tdProducts.Name2,  " +
										 "'' AS MainVariantsText,  tdRepresentatives.RepresentativeNumber, tdAddresses.Matchcode,  tdSalesOrders.SalesOrderGroup, tdSalesOrders.OrderSource, tdSalesOrders.ReferenceText, tdSalesOrders.ReferenceOrderNumber,  " +
										 "tdShipmentConditions.ShipmentCondDesc, tdDeliveryConditions.DeliveryCondDesc,  " +
										 "tdSalesOrderPos.DeliveryDate, tdSalesOrderPos.DeliveryRequestDate, tdSalesOrderPos.Unit, tdSalesOrderPos.Quantity,";
				// With cboPrintMode2=1, each remaining quantity is the raw main-position
				// difference, or 0 when completed. Otherwise sRemainQuant is capped at the
				// position's BaseQuantity: BaseQuantity 10 with 4 remaining gives 4, and with 15
				// remaining gives 10. The single-report forms skip the Completed check, because
				// msGetClause already keeps only rows with that flag at 0 and a positive
				// difference.
				if (bDeliverable & bChargeable)
				{
					//für kombinerte vorgangsliste
					if (bPos2)
					{
						sQry = sQry +
								 " case tdSalesOrderMainPos.Completed1 when 0 then (tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2) else 0 end AS QuantityRem1, case tdSalesOrderMainPos.Completed2 when 0 then (tdSalesOrderMainPos.State2-tdSalesOrderMainPos.State3) else 0 end AS QuantityRem2,";
					}
					else
					{
						sQry = sQry +
								 " case when tdSalesOrderPos.BaseQuantity <= " + sRemainQuant1 + " then tdSalesOrderPos.BaseQuantity else " + sRemainQuant1 + " end  AS QuantityRem1,";
						sQry = sQry +
								 " case when tdSalesOrderPos.BaseQuantity <= " + sRemainQuant2 + " then tdSalesOrderPos.BaseQuantity else " + sRemainQuant2 + " end  AS QuantityRem2,";
					}
				}
				else if (bDeliverable)
					sQry = sQry + " (tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2) AS QuantityRem1,";
				else
					sQry = sQry + " (tdSalesOrderMainPos.State2-tdSalesOrderMainPos.State3) AS QuantityRem2,";

				// The post-processing loop reads hiddenCurrUnit and Turnover and converts Turnover
				// into the selected currency when the units differ.
				sQry = sQry + " tdSalesOrders.CurrUnit AS hiddenCurrUnit, tdSalesOrderPos.Turnover,";

				// Remaining values price the remaining quantity pro rata: quantity ×
				// InternalTurnover ÷ BaseQuantity, then sMul. For example, 4 remaining of
				// BaseQuantity 10 with InternalTurnover 500 gives 200 before sMul. In the capped
				// combined form, a remainder at or above BaseQuantity takes the whole
				// InternalTurnover. The division relies on the BaseQuantity<>0 condition in
				// msGetClause.
				if (bDeliverable & bChargeable)
				{
					//für kombinerte vorgangsliste
					if (bPos2)
					{
						sQry = sQry +
								 " case tdSalesOrderMainPos.Completed1 when 0 then (tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2)*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity else 0 end" + sMul + " AS TurnoverRem1, case tdSalesOrderMainPos.Completed2 when 0 then (tdSalesOrderMainPos.State2-tdSalesOrderMainPos.State3)*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity else 0 end" + sMul + " AS TurnoverRem2,";
					}
					else
					{
						sQry = sQry +
								 " case when tdSalesOrderPos.BaseQuantity <= " + sRemainQuant1 + " then tdSalesOrderPos.InternalTurnover else " + sRemainQuant1 + "*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity end " + sMul + " AS TurnoverRem1,";
						sQry = sQry +
								 " case when tdSalesOrderPos.BaseQuantity <= " + sRemainQuant2 + " then tdSalesOrderPos.InternalTurnover else " + sRemainQuant2 + "*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity end " + sMul + " AS TurnoverRem2,";
					}
				}
				else if (bDeliverable)
					sQry = sQry + " (tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2)*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity" + sMul + " AS TurnoverRem1,";
				else
					sQry = sQry + " (tdSalesOrderMainPos.State2-tdSalesOrderMainPos.State3)*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity" + sMul + " AS TurnoverRem2,";

				//Helper for convert from SalesOrders level
				sQry = sQry +
							 " tdSalesOrders.CurrRate AS hiddenCurrRate, tdSalesOrders.BookingDate AS hiddenBookingDate, ";
				// The loop compares hiddenBaseUnit with the position's Unit to decide whether the
				// remaining quantities need unit conversion.
				sQry = sQry +
							 " tdSalesOrderPos.BaseUnit AS hiddenBaseUnit ";

				//footer helper
				sQry = sQry + " ,tdSalesOrders.CurrUnit, tdSalesOrderPos.Turnover AS Turnover2,";
				if (bDeliverable & bChargeable)
				{
					//für kombinerte vorgangsliste
					if (bPos2)
					{
						sQry = sQry +
							 " case tdSalesOrderMainPos.Completed1 when 0 then (tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2)*tdSalesOrderPos.Turnover/tdSalesOrderPos.BaseQuantity else 0 end AS TurnoverRem11, case tdSalesOrderMainPos.Completed2 when 0 then (tdSalesOrderMainPos.State2-tdSalesOrderMainPos.State3)*tdSalesOrderPos.Turnover/tdSalesOrderPos.BaseQuantity else 0 end AS TurnoverRem21";
					}
					else
					{
						sQry = sQry +
							 " case when tdSalesOrderPos.BaseQuantity <= " + sRemainQuant1 + " then tdSalesOrderPos.InternalTurnover else " + sRemainQuant1 + "*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity end  AS TurnoverRem11,";
						sQry = sQry +
							 " case when tdSalesOrderPos.BaseQuantity <= " + sRemainQuant2 + " then tdSalesOrderPos.InternalTurnover else " + sRemainQuant2 + "*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity end  AS TurnoverRem21";
					}
				}
				else if (bDeliverable)
					sQry = sQry + " (tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2)*tdSalesOrderPos.Turnover/tdSalesOrderPos.BaseQuantity AS TurnoverRem11";
				else
					sQry = sQry + " (tdSalesOrderMainPos.State2-tdSalesOrderMainPos.State3)*tdSalesOrderPos.Turnover/tdSalesOrderPos.BaseQuantity AS TurnoverRem21";

				//Helper for ReportAttr
				sQry = sQry + this.sAttrFields;

				//Ids for Rpt-Currency-Denormalization
				sQry = sQry +
							 ", tdSalesOrders.OrderID as HiddenOrderID, tdSalesOrderPos.OrderPosID AS HiddenOrderPosID ";

				// GetReportBody1 handlers see only the select list. FROM, attribute joins and
				// WHERE are appended afterwards, so those parts cannot be changed here.
				oCustEventObject.set_Prop("Qry", sQry);
				SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportBody1", sRptName, "", oCustEventObject);
				sQry = oCustEventObject.get_sProp("Qry", "");

				// The joins and filter come from msTables and msGetClause, the same helpers that
				// the footers and the page count use.
				sQry = sQry + " FROM " + this.msTables(oClientInfo, sRptName, sParams);
				sQry = sQry + this.sAttrTable;
				sQry = sQry + " WHERE " + this.msGetClause(oClientInfo, sParams);
			} //END with positions
			else
			{
				// Order-level select with one row per order. OrderSum is gross minus tax, and the
				// remaining values are SUMs over all joined positions of the order.
				sQry = "SELECT tdSalesOrders.OrderID AS EntitySalesOrders, tdSalesOrders.OrderNumber, tdProjects.ProjectNumber, tdProjects.Matchcode, " +
							 "tdSalesOrders.OrderTypeInitials, " +
							 "tdSalesOrders.BookingDate, tdSalesOrders.CustomerNumber, tdSalesOrders.Matchcode, tdSalesOrders.ReferenceText,  tdSalesOrders.ReferenceOrderNumber, tdSalesOrders.ReferenceDate, tdSalesOrders.Country,  " +
							 "tdRepresentatives.RepresentativeNumber, tdAddresses.Matchcode, tdSalesOrders.SalesOrderGroup, tdSalesOrders.OrderSource, tdShipmentConditions.ShipmentCondDesc, tdDeliveryConditions.DeliveryCondDesc, " +
							 "tdSalesOrders.DeliveryDate, tdSalesOrders.DeliveryDateExtern, tdSalesOrders.DeliveryRequestDate, " +
							 "tdSalesOrders.CurrUnit AS hiddenCurrUnit, tdSalesOrders.OrderSumGross-tdSalesOrders.TaxSum AS OrderSum, tdSalesOrders.CurrRate AS hiddenCurrRate, tdSalesOrders.BookingDate AS hiddenBookingDate,";
				// These are the position branch's pro-rata expressions wrapped in SUM. In the
				// capped form sMul sits inside the SUM, in the other forms outside it; both give
				// the same product.
				if (bDeliverable & bChargeable)
				{
					//für kombinerte vorgangsliste
					if (bPos2)
					{
						sQry = sQry +
									" SUM(case tdSalesOrderMainPos.Completed1 when 0 then (tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2)*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity else 0 end)" + sMul + " AS Remainder1," +
									" SUM(case tdSalesOrderMainPos.Completed2 when 0 then (tdSalesOrderMainPos.State2-tdSalesOrderMainPos.State3)*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity else 0 end)" + sMul + " AS Remainder2";
					}
					else
					{
						sQry = sQry +
								 " SUM(case when tdSalesOrderPos.BaseQuantity <= " + sRemainQuant1 + " then tdSalesOrderPos.InternalTurnover else " + sRemainQuant1 + "*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity end " + sMul + ") AS Remainder1,";
						sQry = sQry +
								 " SUM(case when tdSalesOrderPos.BaseQuantity <= " + sRemainQuant2 + " then tdSalesOrderPos.InternalTurnover else " + sRemainQuant2 + "*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity end " + sMul + ") AS Remainder2";
					}
				}
				else if (bDeliverable)
				{
					sQry = sQry +
								 " SUM((tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2)*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity)" + sMul + " AS Remainder1";
				}
				else
				{
					sQry = sQry +
								 " SUM((tdSalesOrderMainPos.State2-tdSalesOrderMainPos.State3)*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity)" + sMul + " AS Remainder2";
				}
				// The memo expression appears again, unchanged, in the GROUP BY below, because
				// every selected expression that is not aggregated must be listed there.
				sQry = sQry + "," + sMemoQry + " as MemoText";
				sQry = sQry + ",tdSalesOrderStates.StateDesc";

				//footer helper
				sQry = sQry + " ,tdSalesOrders.CurrUnit, tdSalesOrders.OrderSumGross-tdSalesOrders.TaxSum AS OrderSum2, ";
				if (bDeliverable & bChargeable)
				{
					//für kombinerte vorgangsliste
					if (bPos2)
					{
						sQry = sQry +
								 " SUM(case tdSalesOrderMainPos.Completed1 when 0 then (tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2)*tdSalesOrderPos.Turnover/tdSalesOrderPos.BaseQuantity else 0 end) AS Remainder11, SUM(case tdSalesOrderMainPos.Completed2 when 0 then (tdSalesOrderMainPos.State2-tdSalesOrderMainPos.State3)*tdSalesOrderPos.Turnover/tdSalesOrderPos.BaseQuantity else 0 end) AS Remainder21";
					}
					else
					{
						sQry = sQry +
								 " SUM(case when tdSalesOrderPos.BaseQuantity <= " + sRemainQuant1 + " then tdSalesOrderPos.InternalTurnover else " + sRemainQuant1 + "*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity end ) AS Remainder11,";
						sQry = sQry +
								 " SUM(case when tdSalesOrderPos.BaseQuantity <= " + sRemainQuant2 + " then tdSalesOrderPos.InternalTurnover else " + sRemainQuant2 + "*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity end ) AS Remainder21";
					}
				}
				else if (bDeliverable)
				{
					sQry = sQry +
								 " SUM((tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2)*tdSalesOrderPos.Turnover/tdSalesOrderPos.BaseQuantity) AS Remainder11";
				}
				else
				{
					sQry = sQry +
								 " SUM((tdSalesOrderMainPos.State2-tdSalesOrderMainPos.State3)*tdSalesOrderPos.Turnover/tdSalesOrderPos.BaseQuantity) AS Remainder21";
				}

				//responsible
				sQry = sQry + ",tsDatabaseUsers.UserName";

				//Helper for ReportAttr
				sQry = sQry + this.sAttrFields;

				// GetReportBody2 handlers may rewrite the order-level select list. Any column they
				// add that is not aggregated must also appear in the GROUP BY built below.
				oCustEventObject.set_Prop("Qry", sQry);
				SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportBody2", sRptName, "", oCustEventObject);
				sQry = oCustEventObject.get_sProp("Qry", "");

				sQry = sQry + " FROM " + this.msTables(oClientInfo, sRptName, sParams);
				sQry = sQry + this.sAttrTable;
				sQry = sQry + " WHERE " + this.msGetClause(oClientInfo, sParams);

				// Lists every select column that is not aggregated. A column added to the select
				// list above must be added here as well, or the grouped query is rejected.
				sQry = sQry +
							 " GROUP BY tdSalesOrders.OrderNumber, tdProjects.ProjectNumber, tdSalesOrders.OrderTypeInitials, tdSalesOrders.BookingDate, tdSalesOrders.CustomerNumber, " +
							 "tdSalesOrders.Matchcode, tdSalesOrders.ReferenceText, tdSalesOrders.ReferenceOrderNumber, tdSalesOrders.ReferenceDate, tdSalesOrders.Country,  " +
							 "tdRepresentatives.RepresentativeNumber, tdAddresses.Matchcode, tdShipmentConditions.ShipmentCondDesc, tdDeliveryConditions.DeliveryCondDesc, " +
							 "tdSalesOrders.DeliveryDate, tdSalesOrders.DeliveryDateExtern, tdSalesOrders.DeliveryRequestDate, " +
							 "tdSalesOrders.CurrUnit, tdSalesOrders.OrderSumGross, tdSalesOrders.CurrRate, tdSalesOrders.BookingDate, tdSalesOrders.OrderID, tdSalesOrders.TaxSum, tdSalesOrders.SalesOrderGroup, " +
							 "tdSalesOrderStates.StateDesc, tdProjects.Matchcode," + sMemoQry +
							 ",tsDatabaseUsers.UserName, tdSalesOrders.OrderSource";

				// grouping fields
				sQry = sQry + this.sAttrGroupFields;

			} // END without positions

			// The sort column comes from cboOrder and is kept only if it contains nothing but word
			// characters, dots, commas and spaces; otherwise it is dropped. CustomerNumber is
			// table-qualified. DeliveryDate maps to the position or the order date, the same
			// choice msGetClause makes for its delivery-date filter.
			sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
			if (!Regex.IsMatch(sOrder, @"^[\w\., ]*$")) sOrder = "";
			if (sOrder == "CustomerNumber") sOrder = "tdSalesOrders.CustomerNumber";
			if (sOrder == "DeliveryDate")
			{
				if (bWithPositions)
					sOrder = "tdSalesOrderPos.DeliveryDate";
				else
					sOrder = "tdSalesOrders.DeliveryDate";
			}
			// With cboOrder CustomerNumber and chkOrderDesc set, the text becomes ORDER BY
			// tdSalesOrders.CustomerNumber DESC , OrderNumber, tdSalesOrders.OrderID. An empty
			// sort gives ORDER BY OrderNumber, tdSalesOrders.OrderID. Sorting by OrderNumber adds
			// only OrderID as a tiebreak. Position rows add PosIndex last.
			sQry = sQry + " ORDER BY " + sOrder;
			if (sOrder.bIsNotNullOrEmpty())
			{
				if (DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkOrderDesc", "")))
					sQry += " DESC ";
				sQry += ",";
			};
			if (sOrder == "OrderNumber")
				sQry += " tdSalesOrders.OrderID";
			else
				sQry += " OrderNumber, tdSalesOrders.OrderID";
			if (bWithPositions)
				sQry += ", tdSalesOrderPos.PosIndex";

			string sRpt = XmlFunctions.gsGetXMLText(sParams, "Report", "");
			// Read once before the loop, so the per-row main-variant lookup runs only when this
			// setting reports the Hauptvarianten column as shown.
			var bWithSubMainVariants = ReportingTools.gbSettingShowCol(oClientInfo, sRpt, "Hauptvarianten", true);

			// GetReportBody handlers see the complete statement, ORDER BY included, and may
			// replace it before the paged fetch.
			oCustEventObject.set_Prop("Qry", sQry);
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportBody", sRptName, "", oCustEventObject);
			sQry = oCustEventObject.get_sProp("Qry", "");

			//Data laden
			oRs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sQry);

			//Nachbehandlung
			while (!oRs.EOF)
			{
				// Rows already in the selected currency are left alone. Otherwise Turnover
				// (positions) or OrderSum (orders) is converted using the row's booking date and
				// stored rate, with a NULL rate passed as 0.0. hiddenCurrUnit is then overwritten
				// with the target unit so it matches the converted value. A NULL Turnover stays
				// NULL.
				if (oRs.get_Fields("hiddenCurrUnit").sValue != sCurrUnit)
				{
					double? dCurrRate = null;
					if (DataTypeFunctions.IsDBNull(oRs.get_Fields("hiddenCurrRate").Value))
						dCurrRate = 0.0;
					else
						dCurrRate = oRs.get_Fields("hiddenCurrRate").dValue;
					if (bWithPositions)
					{
						if (! DataTypeFunctions.IsDBNull(oRs.get_Fields("Turnover").Value))
							oRs.get_Fields("Turnover").Value = Currencies.gcCurrConvert(oClientInfo, oRs.get_Fields("Turnover").cValue, oRs.get_Fields("hiddenBookingDate").dtValue, oRs.get_Fields("hiddenCurrUnit").sValue, dCurrRate.Value, sCurrUnit);
					}
					else
						oRs.get_Fields("OrderSum").Value = Currencies.gcCurrConvert(oClientInfo, oRs.get_Fields("OrderSum").cValue, oRs.get_Fields("hiddenBookingDate").dtValue, oRs.get_Fields("hiddenCurrUnit").sValue, dCurrRate.Value, sCurrUnit);
					oRs.get_Fields("hiddenCurrUnit").Value = sCurrUnit;
				}
				if (bWithPositions)
				{
					//Get data with base unit and adjust for position unit
					if (oRs.get_Item("Unit").sValue != oRs.get_Item("hiddenBaseUnit").sValue)
					{
						// SQL returns the remaining quantities in base units. When the position's
						// unit differs, each remaining quantity the report selected is converted
						// into that unit.
						if (bDeliverable)
						{
							ProductUnit.gbConvertToTargetUnit(oClientInfo, oRs.get_Item("QuantityRem1").cValue, oRs.get_Item("Unit").sValue, oRs.get_Item("EntityProducts").lValue, ref dQty);
							oRs.get_Item("QuantityRem1").Value = dQty;
						}
						if (bChargeable)
						{
							ProductUnit.gbConvertToTargetUnit(oClientInfo, oRs.get_Item("QuantityRem2").cValue, oRs.get_Item("Unit").sValue, oRs.get_Item("EntityProducts").lValue, ref dQty);
							oRs.get_Item("QuantityRem2").Value = dQty;
						}
					}
					//Specific from SalesTools, () and some checks
					if (bWithSubMainVariants)
					{
						// Main-variant text is looked up per position from the hidden order and
						// position IDs, one call per row on the page.
						oRs.get_Item("MainVariantsText").Value = SalesOrderInfo.gsGetMainVariantsText(oClientInfo, oRs.get_Item("HiddenOrderID").lValue, oRs.get_Item("HiddenOrderPosID").lValue);
					}
				}
				//next
				oRs.MoveNext();
			}

			// The loop has already moved the cursor to EOF when the recordset is returned.
			return oRs;
		}

		/// <summary>
		/// Grand-total footer: the empty group value adds no OrderID filter and gives the label
		/// Gesamtsumme.
		/// </summary>
		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			var oRptFooter = default(clsRptFooter);

			oRptFooter = this.moGetRptFooters(oClientInfo, sParams, "");

			return oRptFooter;
		}

		/// <summary>
		/// Per-order footer: the group value is the OrderID. It limits the footer query to that
		/// order and gives the label Belegsumme.
		/// </summary>
		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams,
																					 object vntGroupValue)
		{
			var oRptFooter = default(clsRptFooter);

			oRptFooter = this.moGetRptFooters(oClientInfo, sParams, vntGroupValue);

			return oRptFooter;
		}


		/// <summary>
		/// Totals are summed in C# over one query row per order, each carrying its currency, rate
		/// and booking date, so every order's sum can be converted on its own. Remaining values are
		/// added as returned, because the SQL already applied sMul. The cells are then laid out to
		/// sit under the columns that goGetRptHeader built.
		/// </summary>
		private clsRptFooter moGetRptFooters(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			clsRptFooter functionReturnValue = default(clsRptFooter);
			var bDeliverable = false;
			var bChargeable = false;
			var bWithPositions = false;
			string sRptName = null;
			string sQry = null;

			switch (XmlFunctions.gsGetXMLText(sParams, "Report", ""))
			{
				case "SalesOrdersDeliverableOrders":
					bDeliverable = true;
					break;
				case "SalesOrdersChargeableOrders":
					bChargeable = true;
					break;
				case "SalesOrdersActiveOrders":
					bDeliverable = true;
					bChargeable = true;
					break;
			}

			//Prepare
			string sCurrUnit = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");
			string sMul = this.msGetCurrencyMultiplier(oClientInfo, sParams);
			bWithPositions = XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "2";
			bool bPos2 = 1 == DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPrintMode2", ""));

			//Info
			if (bWithPositions)
			{
				// Positions mode sums the position Turnover per order. Order mode takes the stored
				// gross and tax amounts, and the loop computes the net value.
				sQry = "SELECT Sum(tdSalesOrderPos.Turnover) as OrderSum, tdSalesOrders.CurrUnit, tdSalesOrders.CurrRate, tdSalesOrders.BookingDate,";
			}
			else
			{
				sQry = "SELECT tdSalesOrders.OrderSumGross, tdSalesOrders.TaxSum, tdSalesOrders.CurrUnit, tdSalesOrders.CurrRate, tdSalesOrders.BookingDate,";
			}

			// Remainder1 and Remainder2 use the same expressions as the body, scaled by sMul, so
			// their totals are already in the selected currency.
			if (bDeliverable & bChargeable)
			{
				//für kombinerte vorgangsliste
				if (bPos2)
				{
					sQry = sQry +
									" SUM(case tdSalesOrderMainPos.Completed1 when 0 then (tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2)*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity else 0 end)" + sMul +
									" AS Remainder1," +
									" SUM(case tdSalesOrderMainPos.Completed2 when 0 then (tdSalesOrderMainPos.State2-tdSalesOrderMainPos.State3)*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity else 0 end)" + sMul +
									" AS Remainder2";
				}
				else
				{
					sQry = sQry +
								 " SUM(case when tdSalesOrderPos.BaseQuantity <= " + sRemainQuant1 + " then tdSalesOrderPos.InternalTurnover else " + sRemainQuant1 + "*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity end " + sMul + ") AS Remainder1,";
					sQry = sQry +
								 " SUM(case when tdSalesOrderPos.BaseQuantity <= " + sRemainQuant2 + " then tdSalesOrderPos.InternalTurnover else " + sRemainQuant2 + "*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity end " + sMul + ") AS Remainder2";
				}
			}
			else if (bDeliverable)
			{
				sQry = sQry +
							 " SUM((tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2)*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity)" + sMul + " AS Remainder1";
			}
			else
			{
				sQry = sQry +
							 " SUM((tdSalesOrderMainPos.State2-tdSalesOrderMainPos.State3)*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity)" + sMul + " AS Remainder2";
			}

			// Only positions mode adds the unscaled Remainder11 and Remainder21 used by the
			// per-order currency cells.
			if (bWithPositions)
			{
				sQry = sQry + ",";
					if (bDeliverable & bChargeable)
					{
						//für kombinerte vorgangsliste
						if (bPos2)
						{
							sQry = sQry +
										" SUM(case tdSalesOrderMainPos.Completed1 when 0 then (tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2)*tdSalesOrderPos.Turnover/tdSalesOrderPos.BaseQuantity else 0 end) AS Remainder11," +
										" SUM(case tdSalesOrderMainPos.Completed2 when 0 then (tdSalesOrderMainPos.State2-tdSalesOrderMainPos.State3)*tdSalesOrderPos.Turnover/tdSalesOrderPos.BaseQuantity else 0 end) AS Remainder21";
						}
						else
						{
							sQry = sQry +
										" SUM(case when tdSalesOrderPos.BaseQuantity <= " + sRemainQuant1 + " then tdSalesOrderPos.InternalTurnover else " + sRemainQuant1 + "*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity end ) AS Remainder11,";
							sQry = sQry +
										" SUM(case when tdSalesOrderPos.BaseQuantity <= " + sRemainQuant2 + " then tdSalesOrderPos.InternalTurnover else " + sRemainQuant2 + "*tdSalesOrderPos.InternalTurnover/tdSalesOrderPos.BaseQuantity end ) AS Remainder21";
						}
					}
					else if (bDeliverable)
					{
						sQry = sQry +
									" SUM((tdSalesOrderMainPos.State1-tdSalesOrderMainPos.State2)*tdSalesOrderPos.Turnover/tdSalesOrderPos.BaseQuantity) AS Remainder11";
					}
					else
					{
						sQry = sQry +
									" SUM((tdSalesOrderMainPos.State2-tdSalesOrderMainPos.State3)*tdSalesOrderPos.Turnover/tdSalesOrderPos.BaseQuantity) AS Remainder21";
					}
			}

			//Get Data
			var oCustEventObject = new DynamicObject();
			oCustEventObject.set_Prop("Params", sParams);
			oCustEventObject.set_Prop("Qry", sQry);
			oCustEventObject.set_Prop("GroupValue", vntGroupValue);
			sRptName = XmlFunctions.gsGetXMLText(sParams, "Report", "");
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportFooter1", sRptName, "", oCustEventObject);
			sQry = oCustEventObject.get_sProp("Qry", "");

			sQry = sQry + " FROM " + this.msTables(oClientInfo, sRptName, sParams);
			sQry = sQry + " WHERE " + this.msGetClause(oClientInfo, sParams);
			// A group value that converts to a non-zero integer restricts the totals to that one
			// order.
			if (DataTypeFunctions.glCInt(vntGroupValue) != 0)
				sQry = sQry + " AND tdSalesOrders.OrderID=" + DataTypeFunctions.glCInt(vntGroupValue).ToString();

			// Grouping by OrderID yields one row per order, together with the currency, rate and
			// date needed for the conversion below.
			if (bWithPositions)
				sQry = sQry + " GROUP BY tdSalesOrders.CurrUnit, tdSalesOrders.CurrRate, tdSalesOrders.BookingDate, tdSalesOrders.OrderID";
			else
				sQry = sQry + " GROUP BY tdSalesOrders.OrderSumGross, tdSalesOrders.TaxSum, tdSalesOrders.CurrUnit, tdSalesOrders.CurrRate, tdSalesOrders.BookingDate, tdSalesOrders.OrderID";


			Recordset oRs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQry);

			//Process
			string sCU = "";
			decimal dOldCR = 0;
			decimal dRes = 0;
			decimal dRem1 = 0;
			decimal dRem2 = 0;
			decimal dOS = 0;
			decimal dOS1 = 0;
			decimal dOS2 = 0;
			double? dCurrRate = null;

			// For example, two orders with net 100 in the selected currency and 50 in another
			// currency give dOldCR = 100 plus the converted value of 50. dRem1 and dRem2 are plain
			// sums.
			while (!oRs.EOF)
			{
				if (bDeliverable) dRem1 = dRem1 + oRs.get_Fields("Remainder1").cValue;
				if (bChargeable) dRem2 = dRem2 + oRs.get_Fields("Remainder2").cValue;

				if (bWithPositions)
				{
					// sCU keeps the currency of the last row, and dOS adds unconverted
					// order-currency sums. Both are shown only in per-order footers, where the
					// query returns a single order.
					dRes = oRs.get_Item("OrderSum").cValue;
					sCU = oRs.get_Item("CurrUnit").sValue;
					dOS = dOS + dRes;
					if (bDeliverable) dOS1 = dOS1 + oRs.get_Fields("Remainder11").cValue;
					if (bChargeable) dOS2 = dOS2 + oRs.get_Fields("Remainder21").cValue;
				}
				else
					dRes = oRs.get_Item("OrderSumGross").cValue - oRs.get_Item("TaxSum").cValue;

				//convert
				if (dRes != decimal.Zero)
				{
					// A zero sum skips conversion. A matching currency is added directly;
					// otherwise gcCurrConvert uses the row's booking date and rate, with 0.0 for a
					// NULL rate.
					if (oRs.get_Fields("CurrUnit").sValue == sCurrUnit)
						dOldCR = dOldCR + dRes;
					else
					{
						if (DataTypeFunctions.IsDBNull(oRs.get_Fields("CurrRate").Value))
							dCurrRate = 0.0;
						else
							dCurrRate = oRs.get_Fields("CurrRate").dValue;
						dOldCR = dOldCR + Currencies.gcCurrConvert(oClientInfo, dRes, oRs.get_Fields("BookingDate").dtValue, oRs.get_Fields("CurrUnit").sValue, dCurrRate.Value, sCurrUnit);
					}
				}
				oRs.MoveNext();
			}

			functionReturnValue = new clsRptFooter();


			// Leading empty cells place the label and sums under the value columns. Positions mode
			// uses 19 cells plus one per remaining-quantity column, so a deliverable-only report
			// puts the label in cell 21 and the total in cell 22 under Auftragswert. Order mode
			// uses 18 cells, puts the label in cell 19, leaves one more empty cell and puts the
			// total in cell 21 under Belegsumme.
			if (bWithPositions)
			{
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				if (bDeliverable) functionReturnValue.gAddItem("");
				if (bChargeable) functionReturnValue.gAddItem("");
			}
			else
			{
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
				functionReturnValue.gAddItem("");
			}

			string vStr;
			// An empty group value marks the grand total; any other value marks a per-order
			// footer.
			if (DataTypeFunctions.gsCStr(vntGroupValue).bIsNullOrEmpty())
				vStr = "Gesamtsumme";
			else
				vStr = "Belegsumme";

			functionReturnValue.gAddItem(Dictionary.gsTranslate(oClientInfo, vStr), wfEnumAligns.wfEnumAlignsRight);

			if (!bWithPositions)
			{
				functionReturnValue.gAddItem("");
			}

			// The combined list without cboPrintMode2=1 leaves the total value cell empty only in
			// the grand-total footer. Per-order footers and all other cases show dOldCR.
			if (bDeliverable & bChargeable & !bPos2 & DataTypeFunctions.gsCStr(vntGroupValue).bIsNullOrEmpty())
			{
				functionReturnValue.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
			}
			else
			{
				functionReturnValue.gAddItem(StringFunctions.Format(dOldCR, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight);
			}

			// Remaining totals follow in the same flag order as the header's remaining-value
			// columns.
			if (bDeliverable)
				functionReturnValue.gAddItem(StringFunctions.Format(dRem1, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight);
			if (bChargeable)
				functionReturnValue.gAddItem(StringFunctions.Format(dRem2, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight);

			if (bWithPositions)
			{

				// Grand totals leave the order-currency block empty, because the orders may use
				// different currencies. A per-order footer fills Wkz with sCU and the value cells
				// with the unscaled sums.
				if (DataTypeFunctions.gsCStr(vntGroupValue).bIsNullOrEmpty())
				{
						functionReturnValue.gAddItem("");
						functionReturnValue.gAddItem("");
					if (bDeliverable) functionReturnValue.gAddItem("");
					if (bChargeable) functionReturnValue.gAddItem("");
				}
				else
				{
						functionReturnValue.gAddItem(sCU, wfEnumAligns.wfEnumAlignsLeft);
						functionReturnValue.gAddItem(StringFunctions.Format(dOS, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight);
					if (bDeliverable) functionReturnValue.gAddItem(StringFunctions.Format(dOS1, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight);
					if (bChargeable) functionReturnValue.gAddItem(StringFunctions.Format(dOS2, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight);
				}
			}
			else
			{
					// Order mode adds one empty cell each for Memotext, Belegstatus, Wkz,
					// Belegsumme Wkz, the optional Wkz remainder columns and Bearbeiter, matching
					// the header.
					functionReturnValue.gAddItem("");
					functionReturnValue.gAddItem("");
					functionReturnValue.gAddItem("");
					functionReturnValue.gAddItem("");
				if (bDeliverable) functionReturnValue.gAddItem("");
				if (bChargeable) functionReturnValue.gAddItem("");
					functionReturnValue.gAddItem("");
			}

			// GetReportFooter handlers receive the finished footer in the same event object and
			// may change it before it is returned.
			oCustEventObject.set_Prop("Footer", functionReturnValue);
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportFooter", sRptName, "", oCustEventObject);

			return functionReturnValue;
		}

		/// <summary>
		/// Mode 1 counts distinct orders and mode 2 distinct positions, using the body's joins and
		/// filter, so the count matches the body's row grain. Pages are (count - 1) / page size + 1
		/// in integer arithmetic: 45 rows at page size 20 give 44 / 20 + 1 = 3, and no rows give 0.
		/// </summary>
		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams,
																 ref string sInfoText)
		{
			var oRs = default(Recordset);
			var sQry = "";
			int lRecCount = 0;
			int lPageSize = 0;
			string sRptName = null;

			switch (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", ""))
			{
				case "1":
					sQry = "SELECT COUNT(DISTINCT tdSalesOrders.OrderID)";
					sRptName = XmlFunctions.gsGetXMLText(sParams, "Report", "");
					sQry = sQry + " FROM " + this.msTables(oClientInfo, sRptName, sParams);
					sQry = sQry + " WHERE ";
					break;
				case "2":
					sQry = "SELECT COUNT(DISTINCT tdSalesOrderPos.OrderPosID)";
					sRptName = XmlFunctions.gsGetXMLText(sParams, "Report", "");
					sQry = sQry + " FROM " + this.msTables(oClientInfo, sRptName, sParams);
					sQry = sQry + " WHERE ";
					break;
			}

			sQry = sQry + this.msGetClause(oClientInfo, sParams);
			oRs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQry);

			// An empty result leaves lRecCount at 0, and the method then returns 0 pages.
			if (!oRs.EOF) lRecCount = oRs.get_Fields(0).lValue;
			if (lRecCount > 0)
			{
				lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
				return (lRecCount - 1) / lPageSize + 1;
			}

			return 0;
		}
		#endregion

		/// <summary>
		/// Builds the shared WHERE text by ANDing, in order: fixed conditions, report-specific
		/// state conditions, filters from the XML parameters, permission clauses. Whatever the
		/// ReportClause event leaves is returned. The body, both footers and the page count all use
		/// this text, so their rows agree.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			// BaseQuantity<>0 guards every pro-rata division by BaseQuantity in the select lists
			// that use this clause.
			string sClause = "tdSalesOrders.Completed=0 AND tdSalesOrderPos.BaseQuantity<>0";
			string sFields = "";
			string sFrom = "";
			string sTo = "";
			string sFilter = "";

			// The division restriction is dropped only when chkAllDivisions is exactly "-1".
			var bAllDivisions =
				 XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "") == "-1";
			if (! bAllDivisions)
				sClause = sClause + " AND tdSalesOrders.DivisionNr = " +
							oClientInfo.oClientProperties.lDivisionNr;

			//Report specific
			string sRptName = null;
			// Each single report keeps main positions with a positive remaining difference and its
			// completion flag at 0. The combined list ORs both conditions when cboPrintMode2 is 1;
			// otherwise it uses the open-orders clause from SalesOrderTools.
			switch (XmlFunctions.gsGetXMLText(sParams, "Report", ""))
			{
				case "SalesOrdersDeliverableOrders":
					sClause = sClause + " AND tdSalesOrderMainPos.State1>tdSalesOrderMainPos.State2 AND tdSalesOrderMainPos.Completed1=0";
					break;
				case "SalesOrdersChargeableOrders":
					sClause = sClause + " AND tdSalesOrderMainPos.State2>tdSalesOrderMainPos.State3 AND tdSalesOrderMainPos.Completed2=0";
					break;
				case "SalesOrdersActiveOrders":
					bool bPos2 = 1 == DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPrintMode2", ""));
					if (bPos2)
					{
						sClause = sClause + " AND ((tdSalesOrderMainPos.State1>tdSalesOrderMainPos.State2 AND tdSalesOrderMainPos.Completed1=0) OR (tdSalesOrderMainPos.State2>tdSalesOrderMainPos.State3 AND tdSalesOrderMainPos.Completed2=0))";
					}
					else
					{
						sClause = sClause.gsClauseAnd(SalesOrderTools.gsGetOpenOrdersClause(oClientInfo));
					}
					break;
			}

			//Common
			sFields = "txtCustomerFromExt:tdSalesOrders.CustomerNumber>='$1';txtCustomerToExt:tdSalesOrders.CustomerNumber<='$1'";
			sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sFields, sParams));

			sFields = "txtSalesOrderGroupNameExt:tdSalesOrders.SalesOrderGroup='$1'; cboSalesOrderType:tdSalesOrders.OrderType=$1";
			sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sFields, sParams));

			// The customer group matches exactly unless chkCustomerSubGroups is set. With it set,
			// every group whose CustomerGroupTree starts with the chosen group's tree value
			// matches, e.g. tree 01.03 matches 01.03 and 01.03.02. A group without a tree value
			// falls back to the exact match.
			string sCustGrp = XmlFunctions.gsGetXMLText(sParams, "cboCustomerGroup", "");
			if (sCustGrp.bIsNotNullOrEmpty())
			{
				if (XmlFunctions.gsGetXMLText(sParams, "chkCustomerSubGroups", "").bIsNullOrEmpty())
					sClause = sClause.gsClauseAnd("tdSalesOrders.CustomerGroup=" + sCustGrp.gs2Sql());
				else
				{
					var sWhereTree = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups",
												 "CustomerGroupName=" + sCustGrp.gs2Sql());
					if (sWhereTree.bIsNotNullOrEmpty())
						sClause = sClause.gsClauseAnd("tdSalesOrders.CustomerGroup IN " +
																					"(SELECT CustomerGroupName FROM tdCustomerGroups " +
																					"WHERE CustomerGroupTree LIKE " +
																					(sWhereTree + "%").gs2Sql() + ")");
					else
						sClause = sClause.gsClauseAnd("tdSalesOrders.CustomerGroup=" + sCustGrp.gs2Sql());
				}
			}

			// Product group, catalog, internal-position, supplier and manufacturer filters are
			// added only in print mode 2, where rows are positions.
			var lPrintMode = XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "");
			if (lPrintMode == "2")
			{
				sFields = "txtProductFromExt:tdSalesOrderPos.ProductNumber>='$1';txtProductToExt:tdSalesOrderPos.ProductNumber<='$1'";
				sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sFields, sParams));

				sCustGrp = XmlFunctions.gsGetXMLText(sParams, "cboProductGroup", "");
				if (sCustGrp.bIsNotNullOrEmpty())
				{
					if (XmlFunctions.gsGetXMLText(sParams, "chkProductSubGroups", "").bIsNullOrEmpty())
						sClause = sClause.gsClauseAnd("tdSalesOrderPos.ProductGroup=" + sCustGrp.gs2Sql());
					else
					{
						var sWhereTree = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups",
													 "ProductGroupName=" + sCustGrp.gs2Sql());
						if (sWhereTree.bIsNotNullOrEmpty())
							sClause = sClause.gsClauseAnd("tdSalesOrderPos.ProductGroup IN " +
																						"(SELECT ProductGroupName FROM tdProductGroups " +
																						"WHERE ProductGroupTree LIKE " +
																						(sWhereTree + "%").gs2Sql() + ")");
						else
							sClause = sClause.gsClauseAnd("tdSalesOrderPos.ProductGroup=" + sCustGrp.gs2Sql());
					}
				}

				// The catalog filter keeps positions whose product is in the catalog. With
				// chkSubCatalogs set, it accepts every catalog whose CatalogTree starts with the
				// chosen catalog's tree. When that tree is empty it falls back to the single
				// catalog.
				int catalogID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtProductCatalog", ""));
				if (catalogID != 0)
				{
					if (XmlFunctions.gsGetXMLText(sParams, "chkSubCatalogs", "").bIsNullOrEmpty())
						sClause = sClause.gsClauseAnd(
										@" EXISTS(SELECT * FROM tdProductCatalogProducts pcp WHERE tdSalesOrderPos.ProductID=pcp.ProductID AND pcp.CatalogID=" + catalogID + @")");
					else
					{
						var catalogTree = DataMethods.gsGetDBValue(oClientInfo, "CatalogTree",
																		 "tdProductCatalogs", "CatalogID=" + catalogID);
						if (catalogTree.bIsNullOrEmpty())
							sClause = sClause.gsClauseAnd(
											 " EXISTS(SELECT * FROM tdProductCatalogProducts pcp " +
											 " WHERE tdSalesOrderPos.ProductID=pcp.ProductID AND pcp.CatalogID=" + catalogID +
											 ")");
						else
							sClause = sClause.gsClauseAnd(
											 " EXISTS(SELECT * FROM tdProductCatalogProducts pcp " +
											 " INNER JOIN tdProductCatalogs pc ON pcp.CatalogID=pc.CatalogID " +
											 " WHERE tdSalesOrderPos.ProductID=pcp.ProductID AND pc.CatalogID IN " +
											 "    (SELECT CatalogID FROM tdProductCatalogs WHERE CatalogTree LIKE " +
											 (catalogTree + "%").gs2Sql() +
											 "))");
					}
				}

				// When chkNoInternalPos is set, positions with IsInternalPos other than 0 are
				// excluded.
				if (DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkNoInternalPos", "")))
					sClause = sClause.gsClauseAnd("tdSalesOrderPos.IsInternalPos=0");

				// Supplier and manufacturer IDs pass through glCInt, so only integers reach the
				// SQL, and 0 means no filter. Both filter on tdProducts, which msTables joins on
				// the position.
				var supplierID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtMainSupplierID", ""));
				if (supplierID != 0)
					sClause = sClause.gsClauseAnd("tdProducts.MainSupplier=" + supplierID);
				supplierID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtManufacturerID", ""));
				if (supplierID != 0)
					sClause = sClause.gsClauseAnd("tdProducts.ManufacturerID=" + supplierID);
			} //END prodMode

			//special fields
			sFrom = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateFrom", "");
			sTo = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateTo", "");
			// Booking-date bounds are inclusive and are added only when IsDate accepts the text.
			sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.BookingDate>=" +
											 DataTools.gsDate2Sql(sFrom), DataTypeFunctions.IsDate(sFrom));
			sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.BookingDate<=" +
											 DataTools.gsDate2Sql(sTo), DataTypeFunctions.IsDate(sTo));

			sFrom = XmlFunctions.gsGetXMLText(sParams, "txtDeliveryDateFrom", "");
			sTo = XmlFunctions.gsGetXMLText(sParams, "txtDeliveryDateTo", "");
			// Delivery dates filter the position date in mode 2 and the order date otherwise, the
			// same choice as the DeliveryDate sort in the body.
			if (lPrintMode == "2")
			{
				sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrderPos.DeliveryDate>=" +
												 DataTools.gsDate2Sql(sFrom), DataTypeFunctions.IsDate(sFrom));
				sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrderPos.DeliveryDate<=" +
												 DataTools.gsDate2Sql(sTo), DataTypeFunctions.IsDate(sTo));
			}
			else
			{
				sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.DeliveryDate>=" +
												 DataTools.gsDate2Sql(sFrom), DataTypeFunctions.IsDate(sFrom));
				sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.DeliveryDate<=" +
												 DataTools.gsDate2Sql(sTo), DataTypeFunctions.IsDate(sTo));
			}


			//Filter
			sFields = "txtProjectFromExt:tdProjects.ProjectNumber>='$1';txtProjectToExt:tdProjects.ProjectNumber<='$1';" +
					 "txtRepresentativeFromExt:tdRepresentatives.RepresentativeNumber>='$1';txtRepresentativeToExt:tdRepresentatives.RepresentativeNumber<='$1'";
			sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sFields, sParams));

			string sUserName = XmlFunctions.gsGetXMLText(sParams, "txtUserName", "");
			// User name and order source are added only when not empty, and their values pass
			// through gs2Sql before going into the clause.
			if (sUserName.bIsNotNullOrEmpty())
				sClause = sClause.gsClauseAnd("tdSalesOrders.Username=" + sUserName.gs2Sql());

			string sOrderSource = XmlFunctions.gsGetXMLText(sParams, "txtOrderSource", "");
			if (sOrderSource.bIsNotNullOrEmpty())
				sClause = sClause.gsClauseAnd("tdSalesOrders.OrderSource=" + sOrderSource.gs2Sql());

			//Attributes
			sClause = sClause.gsClauseAnd(XmlFunctions.gsGetXMLText(sParams, "AttributeClause", ""));

			//Finally Rechteabfrage
			sFilter = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "SalesOrders", "");
			// Permission clauses for SalesOrders and then Customers are ANDed after all parameter
			// filters, each only when it is not empty.
			if (sFilter.bIsNotNullOrEmpty())
				sClause = sClause.gsClauseAnd(sFilter);
			sFilter = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Customers", "");
			if (sFilter.bIsNotNullOrEmpty())
				sClause = sClause.gsClauseAnd(sFilter);

			//Events
			var oEventObject = new DynamicObject();
			// ReportClause handlers may replace the whole clause, permission parts included; the
			// method returns whatever Clause holds afterwards.
			oEventObject.set_Prop("Params", sParams);
			oEventObject.set_Prop("Clause", sClause);
			sRptName = XmlFunctions.gsGetXMLText(sParams, "Report", "");
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause",
																				sRptName, "",
																				oEventObject);
			sClause = oEventObject.get_sProp("Clause", "");

			return sClause;
		}

		/// <summary>
		/// Returns an empty string when the selected currency is the internal one for the current
		/// period. Otherwise it returns "*" followed by the multiplier from gdCurrConvertMultiplier
		/// as formatted by Str. That suffix turns an SQL expression X into X times the multiplier.
		/// </summary>
		private string msGetCurrencyMultiplier(ClientInfo oClientInfo, string sParams)
		{
			string sCurrUnit = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");
			string sInternalCurrUnit = null;
			int lPeriod = oClientInfo.oClientProperties.lCurrentPeriod;
			sInternalCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);

			if (sCurrUnit == sInternalCurrUnit)
				return "";
			else
				return "*" + DataTypeFunctions.Str(Currencies.gdCurrConvertMultiplier(oClientInfo, lPeriod, sInternalCurrUnit, 0.0, sCurrUnit, 0.0));
		}


		/// <summary>
		/// The combined SalesOrdersActiveOrders list without cboPrintMode2=1 joins positions to
		/// their own order and adds the order types as sot, which sRemainQuant1 and sRemainQuant2
		/// need. Every other case joins main positions whose InitialOrderID equals both the
		/// position's and the order's ID. In those cases rows come only from orders that are the
		/// initial order of their main positions.
		/// </summary>
		private string msTables(ClientInfo oClientInfo, string sRptName, string sParams)
		{
			string sTables = "";
			bool bPos2 = 1 == DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPrintMode2", ""));

			//when in orderview mode and only use posbased statemachine check use StateOutput to get remainders instead of bitmaskvalues
			if (sRptName == "SalesOrdersActiveOrders" && !bPos2)
			{
				sTables = sTables +
				  " tdSalesOrders  WITH (NOLOCK)  INNER JOIN tdSalesOrderPos WITH (NOLOCK) ON tdSalesOrders.OrderID=tdSalesOrderPos.OrderID  " +
				  " INNER JOIN tdSalesOrderMainPos WITH (NOLOCK) ON tdSalesOrderPos.MainPosID=tdSalesOrderMainPos.MainPositionID" +
				  " INNER JOIN tdSalesOrderTypes sot ON tdSalesOrders.OrderType=sot.OrderType";
			}
			else
			{
				//append for main pos state
				sTables = sTables +
						 " (tdSalesOrders  WITH (NOLOCK) INNER JOIN (tdSalesOrderPos WITH (NOLOCK)  INNER JOIN tdSalesOrderMainPos WITH (NOLOCK)  ON (tdSalesOrderMainPos.InitialOrderID=tdSalesOrderPos.OrderID) AND (tdSalesOrderPos.MainPosID=tdSalesOrderMainPos.MainPositionID)) ON tdSalesOrders.OrderID=tdSalesOrderMainPos.InitialOrderID)";
			}

			// Shared lookups follow. tdCustomers is an INNER JOIN, so orders without a matching
			// customer drop out. tdProducts joins on the position so the product and supplier
			// columns and filters can use it.
			sTables = sTables +
				 " LEFT JOIN tdRepresentatives ON tdSalesOrders.RepresentativeID=tdRepresentatives.RepresentativeID " +
				 " LEFT JOIN tdAddresses ON tdRepresentatives.AddressID=tdAddresses.AddressID " +
				 " LEFT JOIN tdProjects ON tdSalesOrders.ProjectID=tdProjects.ProjectID" +
				 " INNER JOIN tdCustomers ON tdSalesOrders.CustomerID=tdCustomers.CustomerID" +
				 " LEFT JOIN tdSalesOrderStates ON StateID=tdSalesOrders.ManualOrderState" +
				 " LEFT JOIN tsDatabaseUsers ON tsDatabaseUsers.UserInitials=tdSalesOrders.UserName " +
				 " LEFT JOIN tdShipmentConditions ON tdSalesOrders.ShipmentCondition=tdShipmentConditions.ShipmentCondName " +
				 " LEFT JOIN tdDeliveryConditions ON tdSalesOrders.DeliveryCondition=tdDeliveryConditions.DeliveryCondName " +
				 " LEFT JOIN tdProducts ON tdSalesOrderPos.ProductID = tdProducts.ProductID ";

			return sTables;
		}
	}
}
