/*
 * Produces a sales order journal report through the IRptInterface members: a caption naming the
 * target currency, a fixed column header, a paged body, a grand-total footer and a page count.
 * Body, footer and page count all filter with the same condition: the order type must have bit 1
 * set in StateOutput, combined with the clause from msGetClause, so their row sets match. The body
 * and footer both convert amounts from each order's currency into the currency chosen in
 * cboCurrency. Both also negate amounts for order types whose StateOutput is negative. The footer
 * sums over every matching row, not only the current page.
 */
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;


namespace dorrador.TalsaLor.Reporting.SalesOrders
{
	public class OrderJournal : IRptInterface
	{
		#region IRptInterface Members

		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			string retVal;
			string sCurr;
			string sRate;

			sCurr = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");
			// Asks for rate text for the chosen currency in the client's current period; the rate
			// part of the caption is added only when this text is not empty.
			sRate = Currencies.gsCurrRateInfo(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod, sCurr, 0);

			retVal = Dictionary.gsTranslate(oClientInfo, "Auftragseingangsbuch");
			// Both "Auftragseingangsbuch" and "in" are translated separately. For example, with
			// currency USD and no rate text the caption becomes the translated title followed by "
			// (in USD)".
			retVal = retVal + " (" + Dictionary.gsTranslate(oClientInfo, "in") + " " + sCurr;

			if (sRate.bIsNotNullOrEmpty()) retVal = retVal + " - " + Dictionary.gsTranslate(oClientInfo, "Kurs") + ": " + sRate;

			retVal += ")";

			return retVal;
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			return "";
		}

		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			// The 17 columns here line up in order with the 17 body fields whose aliases do not
			// start with Entity or hidden. OrderSumInt and OrderSumGrossInt fill Netto and Brutto,
			// while OrderSum and OrderSumGross fill the "Beleg" columns. Adding or moving a column
			// here needs the same change in the SELECT.
			clsRptHeader oRptHd = new clsRptHeader();


			oRptHd.gAddItem("50", "Belegnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHd.gAddItem("30", "Projektnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHd.gAddItem("30", "Belegart", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHd.gAddItem("50", "Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHd.gAddItem("50", "Kundennr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHd.gAddItem("*", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHd.gAddItem("50", "Kundengruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);
			oRptHd.gAddItem("30", "Land", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHd.gAddItem("30", "Vertreternr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHd.gAddItem("50", "Beleggruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);
			oRptHd.gAddItem("50", "Netto", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptHd.gAddItem("50", "Brutto", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptHd.gAddItem("70", "Wkz Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);
			oRptHd.gAddItem("70", "Netto Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);
			oRptHd.gAddItem("70", "Brutto Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);


			oRptHd.gAddItem("250", "Memotext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);
			oRptHd.gAddItem("120", "Belegstatus", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);

			oRptHd.gbTranslateDescriptions(oClientInfo); //Spaltenbeschriftungen übersetzen

			return oRptHd;
		}

		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			Recordset oRst;
			Recordset oRst2;
			string sSql;
			string sCurrInt;
			int lPageSize;
			lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

			sCurrInt = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");

			// Net and gross are each selected twice. The *Int copies get overwritten with
			// converted values, while OrderSum and OrderSumGross stay in the order's own currency
			// next to CurrUnit. The hidden fields carry currency, rate, date and StateOutput for
			// the loop below. Net is computed as gross minus TaxSum.
			sSql = "SELECT tdSalesOrders.OrderID AS EntitySalesOrders, tdSalesOrders.OrderNumber, tdProjects.ProjectNumber, tdSalesOrders.OrderTypeInitials, tdSalesOrders.BookingDate, tdSalesOrders.CustomerID AS EntityCustomers, tdSalesOrders.CustomerNumber, tdSalesOrders.Matchcode, tdCustomerGroups.CustomerGroupDesc, tdSalesOrders.Country, tdRepresentatives.RepresentativeID as EntityRepresentatives, tdRepresentatives.RepresentativeNumber, tdSalesOrders.SalesOrderGroup, ";
			sSql += "tdSalesOrders.CurrUnit AS hiddenCurrUnit, ";
			sSql += "tdSalesOrders.OrderSumGross-tdSalesOrders.TaxSum AS OrderSumInt, tdSalesOrders.OrderSumGross As OrderSumGrossInt, ";
			sSql += " tdSalesOrders.CurrUnit, tdSalesOrders.OrderSumGross-tdSalesOrders.TaxSum AS OrderSum, tdSalesOrders.OrderSumGross, ";
			sSql += " tdSalesOrders.MemoText, tdSalesOrderStates.StateDesc, tdSalesOrders.CurrRate AS hiddenCurrRate, ";
			sSql += " tdSalesOrders.BookingDate AS hiddenBookingDate, tdSalesOrderTypes.StateOutput AS HiddenOutput ";

			// The INNER JOIN drops orders with no matching order type. The LEFT JOINs keep orders
			// that have no project, customer group, manual state or representative, leaving those
			// columns null.
			sSql += "FROM ((tdSalesOrders INNER JOIN tdSalesOrderTypes ON tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) LEFT JOIN tdProjects ON tdSalesOrders.ProjectID=tdProjects.ProjectID) ";
			sSql += "LEFT JOIN tdCustomerGroups ON tdSalesOrders.CustomerGroup=tdCustomerGroups.CustomerGroupName ";
			sSql += " LEFT JOIN tdSalesOrderStates on tdSalesOrders.ManualOrderState=tdSalesOrderStates.StateID ";
			sSql += "LEFT JOIN tdRepresentatives ON tdSalesOrders.RepresentativeID=tdRepresentatives.RepresentativeID ";
			// Only order types with the lowest StateOutput bit set are listed. Footer and page
			// count use the same test, so totals and page numbers agree with the body.
			sSql += " WHERE (tdSalesOrderTypes.StateOutput&1 <> 0)";
			sSql = sSql.gsClauseAnd(msGetClause(oClientInfo, sParams));
			// Paging slices the rows in this order: booking date first, then order number.
			sSql += " ORDER BY tdSalesOrders.BookingDate, tdSalesOrders.OrderNumber";

			// Fetches only page lPage, holding at most lPageSize rows, of the sorted result.
			oRst = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sSql);

			// The loop below writes its changes into this copy, and the copy is what gets
			// returned.
			oRst2 = DataTools.grsCopyRecordset(oRst);

			oRst = null;

			// Each row of the page is visited once, and its amount fields are rewritten in place.
			while (oRst2.EOF == false)
			{
				//Ggf. Währungsumrechnung durchführen:
				if (oRst2.get_Fields("hiddenCurrUnit").sValue != sCurrInt)
				{
					// Conversion runs only when the order currency differs from the chosen one.
					// For example, an EUR order in an EUR report keeps OrderSumInt exactly as
					// stored.
					double dRateOrg;

					// A null document rate is passed on as 0.
					if (DataTypeFunctions.IsDBNull(oRst2.get_Fields("hiddenCurrRate").Value) == true)
					{
						dRateOrg = 0;
					}
					else
					{
						dRateOrg = oRst2.get_Fields("hiddenCurrRate").dValue;
					}

					// Converts using the booking date, the order currency and its stored rate.
					// Only the *Int columns change here.
					oRst2.get_Fields("OrderSumInt").Value = Currencies.gcCurrConvert(oClientInfo, oRst2.get_Fields("OrderSumInt").cValue, oRst2.get_Fields("hiddenBookingDate").dtValue, oRst2.get_Fields("hiddenCurrUnit").sValue, dRateOrg, sCurrInt, 0, true);
					oRst2.get_Fields("OrderSumGrossInt").Value = Currencies.gcCurrConvert(oClientInfo, oRst2.get_Fields("OrderSumGrossInt").cValue, oRst2.get_Fields("hiddenBookingDate").dtValue, oRst2.get_Fields("hiddenCurrUnit").sValue, dRateOrg, sCurrInt, 0, true);

				}


				// A negative StateOutput flips the sign of all four amounts, after conversion. For
				// example, net 100 and gross 119 become -100 and -119. This matches Factor in
				// goGetRptFooter.
				if (oRst2.get_Item("HiddenOutput").lValue < 0)
				{
					oRst2.get_Item("OrderSum").Value = -oRst2.get_Item("OrderSum").cValue;
					oRst2.get_Item("OrderSumGross").Value = -oRst2.get_Item("OrderSumGross").cValue;
					oRst2.get_Item("OrderSumInt").Value = -oRst2.get_Item("OrderSumInt").cValue;
					oRst2.get_Item("OrderSumGrossInt").Value = -oRst2.get_Item("OrderSumGrossInt").cValue;

				}


				oRst2.MoveNext();
			}

			return oRst2;
		}

		/// <summary>
		/// Totals are built from a separate query without paging, so the footer covers all pages.
		/// sRepeatParam is not touched.
		/// </summary>
		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			clsRptFooter oRptFt;
			Recordset oRst;
			string sSql;
			string sCurr;
			double dRate;
			decimal curSum = 0;
			decimal curSumGross = 0;

			sCurr = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");

			// Net is computed the same way as in the body (gross minus TaxSum), with the same
			// StateOutput bit test and the same msGetClause filter.
			sSql = "SELECT tdSalesOrders.CurrUnit, tdSalesOrders.OrderSumGross-tdSalesOrders.TaxSum AS OrderSum, tdSalesOrders.OrderSumGross, tdSalesOrders.CurrRate, tdSalesOrders.BookingDate,tdSalesOrderTypes.StateOutput ";
			sSql += " FROM tdSalesOrders, tdSalesOrderTypes ";
			sSql += " WHERE (tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) ";
			sSql += " AND (tdSalesOrderTypes.StateOutput&1 <> 0)";
			sSql = sSql.gsClauseAnd(msGetClause(oClientInfo, sParams));

			oRst = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);

			while (oRst.EOF == false)
			{
				// For example, with one order of gross 119 and one of gross 50 from a type with
				// negative StateOutput, both in the chosen currency, curSumGross ends at 119 - 50
				// = 69.
				int Factor = 1;
				if (oRst.get_Item("StateOutput").lValue < 0) Factor = -1;

				// Rows already in the chosen currency are added directly. All others are converted
				// exactly as in grsGetRptBody, with a null rate passed as 0.
				if (oRst.get_Fields("CurrUnit").sValue == sCurr)
				{
					curSum += oRst.get_Fields("OrderSum").cValue * Factor;
					curSumGross += oRst.get_Fields("OrderSumGross").cValue * Factor;
				}
				else
				{
					if (DataTypeFunctions.IsDBNull(oRst.get_Fields("CurrRate").Value) == true)
					{
						dRate = 0;
					}
					else
					{
						dRate = oRst.get_Fields("CurrRate").dValue;
					}

					curSum += Currencies.gcCurrConvert(oClientInfo, oRst.get_Fields("OrderSum").cValue, oRst.get_Fields("BookingDate").dtValue, oRst.get_Fields("CurrUnit").sValue, dRate, sCurr, 0, true) * Factor;
					curSumGross += Currencies.gcCurrConvert(oClientInfo, oRst.get_Fields("OrderSumGross").cValue, oRst.get_Fields("BookingDate").dtValue, oRst.get_Fields("CurrUnit").sValue, dRate, sCurr, 0, true) * Factor;


				}


				oRst.MoveNext();
			}

			oRptFt = new clsRptFooter();

			// With the WWS edition the footer gets 17 cells, and the totals land in cells 11 and
			// 12, under Netto and Brutto. Without it, these three leading blanks are left out and
			// only 14 cells are added.
			if (Editions.gbCheckUserEditions(oClientInfo, "WWS") == true)
			{
				oRptFt.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
				oRptFt.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
				oRptFt.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			}

			oRptFt.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFt.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFt.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFt.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFt.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

			oRptFt.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamt"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFt.gAddItem(sCurr, PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");

			// Sums are formatted with thousands grouping and two decimals.
			oRptFt.gAddItem(StringFunctions.Format(curSum, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFt.gAddItem(StringFunctions.Format(curSumGross, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");


			oRptFt.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFt.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFt.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFt.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFt.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

			return oRptFt;
		}

		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			return null;
		}

		/// <summary>
		/// Counts rows with the same filter as the body and derives pages by rounding up. For
		/// example, 101 rows at page size 50 give (101 - 1) / 50 + 1 = 3 pages, 100 rows give 2,
		/// and 0 rows give 0. sInfoText is not touched.
		/// </summary>
		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int lPageSize;
			string sSql;
			Recordset oRst;
			int lRecords;
			int retVal = 0;

			sSql = "SELECT COUNT(*) FROM tdSalesOrders, tdSalesOrderTypes ";

			sSql += " WHERE (tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) ";
			sSql += " AND (tdSalesOrderTypes.StateOutput&1 <> 0) ";

			sSql = sSql.gsClauseAnd(msGetClause(oClientInfo, sParams));

			//Anzahl der Belege feststellen:
			oRst = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
			lRecords = oRst.get_Fields(0).lValue;

			if (lRecords > 0)
			{
				lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
				retVal = (lRecords - 1) / lPageSize + 1;
			}

			return retVal;
		}
		#endregion

		#region privPrivatMethods

		/// <summary>
		/// Collects the WHERE conditions from the parameter XML. A ReportClause event may replace
		/// the result before it is returned, and all three queries use whatever comes back.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			string retVal = "";
			string sSql;

			string sDFrom;
			string sDTo;

			string sClause;
			string sCustomerGroup;

			string sSalesOrderState;

			string sPermissionClause;

			DynamicObject oArgs;

			// Pairs each parameter name with a condition template containing $1 and hands the
			// pairs to gsBuildClauseFromXML.
			sSql = "txtRepresentatives: tdSalesOrders.RepresentativeID='$1';cboOrderType: tdSalesOrders.OrderType=$1;";

			sDFrom = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateFrom", "");
			sDTo = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateTo", "");

			// Each date bound is added only when IsDate accepts the text, so an empty or invalid
			// date leaves that side open.
			sClause = "BookingDate>=" + DataTools.gsDate2Sql(sDFrom);
			retVal = retVal.gsClauseAnd(sClause, DataTypeFunctions.IsDate(sDFrom));
			sClause = "BookingDate<=" + DataTools.gsDate2Sql(sDTo);
			retVal = retVal.gsClauseAnd(sClause, DataTypeFunctions.IsDate(sDTo));

			retVal = retVal.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sSql, sParams));

			// Kundengruppe
			sCustomerGroup = XmlFunctions.gsGetXMLText(sParams, "cboCustomerGroup");
			// Without chkSubGroups, only the exact group matches. With it, every group whose
			// CustomerGroupTree begins with the selected group's tree value matches, the group
			// itself included. If that tree value is empty, the exact match is used instead.
			if (sCustomerGroup.bIsNotNullOrEmpty() == true)
			{
				sClause = "";
				string sTree = "";
				if (XmlFunctions.gsGetXMLText(sParams, "chkSubGroups", "").bIsNullOrEmpty())
				{
					sClause = "CustomerGroup=" + sCustomerGroup.gs2Sql();
				}
				else
				{
					sTree = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups", "CustomerGroupName=" + sCustomerGroup.gs2Sql());

					if (sTree.bIsNotNullOrEmpty())
						sClause = "CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " + (sTree + "%").gs2Sql() + ")";
					else
						sClause = "CustomerGroup=" + sCustomerGroup.gs2Sql();
				}

				retVal = retVal.gsClauseAnd(sClause);
			}

			sSql = "txtSalesOrderGroupNameExt:tdSalesOrders.SalesOrderGroup='$1'";
			retVal = retVal.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sSql, sParams));


			//BetriebsstättenFilter tdSalesOrders
			if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
			{
				// Unless chkAllDivisions is set, only orders of the client's current division are
				// listed.
				retVal = retVal.gsClauseAnd("tdSalesOrders.DivisionNr=" + (oClientInfo.oClientProperties.lDivisionNr));
			}

			// AttributeClause is taken from the parameters as SQL text and added unchanged.
			retVal = retVal.gsClauseAnd(XmlFunctions.gsGetXMLText(sParams, "AttributeClause", ""));



			sSalesOrderState = XmlFunctions.gsGetXMLText(sParams, "cboSalesOrderState");
			if (sSalesOrderState.bIsNotNullOrEmpty())
			{
				sClause = "tdSalesOrders.ManualOrderState=" + sSalesOrderState.gs2Sql();
				retVal = retVal.gsClauseAnd(sClause);
			}

			//berechtigungsfilter 
			sPermissionClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "SalesOrders", "");

			// The permission condition for SalesOrders is added only when it is not empty.
			if (sPermissionClause.bIsNotNullOrEmpty())
			{
				retVal = retVal.gsClauseAnd(sPermissionClause);
			}



			// Handlers of the ReportClause event, keyed by the "Report" parameter, get Params and
			// Clause and may overwrite Clause. The value read back afterwards becomes the result.
			oArgs = new DynamicObject();

			oArgs.set_Prop("Params", sParams);
			oArgs.set_Prop("Clause", retVal);

			sSql = XmlFunctions.gsGetXMLText(sParams, "Report");

			SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sSql, "", oArgs);

			retVal = oArgs.get_sProp("Clause", "");

			return retVal;
		}

		#endregion
	}
}
