/*
 * Builds a final invoice journal report: a caption, a column header, paged body rows with one row
 * per sales-order tax line, and a chain of footers holding a grand total and then one subtotal per
 * tax key. msGetClause is the shared filter for body, page count and footers: it limits the
 * journal to financial orders of the chosen year and number range that are not yet journaled, and
 * ends it before the lowest order number that is still open. goGetRptHeader fills the attribute
 * field and table fragments that grsGetRptBody then splices into its SQL, so the header has to be
 * built first on the same instance. Amounts in other currencies are converted to the internal
 * currency for the main columns, while the document-currency values stay in the "Beleg" columns.
 */
using System;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
	public class InvoiceJournalFinal : wfIRptInterface.IRptInterface
	{
		#region Members
		/// <summary>
		/// Attribute SQL fragments written by goGetRptHeader through ref parameters; while the
		/// header has not been built they are null and concatenate into the body SQL as empty text.
		/// </summary>
		private string sAttrFields;
		private string sAttrTables;
		private string sAttrGroupFields;
		#endregion

		#region Interface Functions
		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			string sRet;
			string sDivisionDesc;
			Int32 lLastPart;
			Int32 lYear;
			Int32 lDivisionNr;
			string sNumberRange;

			// The year and number range come from the report parameter XML; an unreadable year
			// converts through glCInt.
			lYear = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboYear", ""));
			sNumberRange = XmlFunctions.gsGetXMLText(sParams, "cboNumberRange", "");
			sRet = Dictionary.gsTranslate(oClientInfo, "Rechnungsausgangsbuch") + " " + Convert.ToInt32(lYear) + "<br>";
			sRet = sRet + Dictionary.gsTranslate(oClientInfo, "Nummernkreis") + " " + sNumberRange + "<br>";
			// The same IncludeDivision lookup is done in msGetClause, so the caption's division
			// text matches the division filter applied to the data.
			if (!DataMethods.gbGetDBValue(oClientInfo, "IncludeDivision", "tdOrderNumberRanges", "OrderType=0 AND NumberRange=" + DataTools.gsStr2Sql(sNumberRange), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
			{
				// access to all divisions
				lDivisionNr = 0;
				sRet = sRet + Dictionary.gsTranslate(oClientInfo, "Alle Betriebsstätten") + "<br>";
			}
			else
			{
				// Only number ranges flagged IncludeDivision are split by division, so only these
				// show the client's current division.
				lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
				sDivisionDesc = DataMethods.gsGetDBValue(oClientInfo, "DivisionDesc", "tdDivisions", "DivisionID=" + lDivisionNr.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				sRet = sRet + Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + " " + sDivisionDesc + "<br>";
			}
			// The part number is the stored last part plus one. It is keyed by division (0 when
			// all divisions) and year, so a stored value of 4 makes the caption read part 5.
			lLastPart = Convert.ToInt32(GeneralProperties.gvntGetGeneralProperty(oClientInfo, "InvoiceJournal_LastPart", 0, lDivisionNr, lYear)) + 1;
			sRet = sRet + Dictionary.gsTranslate(oClientInfo, "Teil") + " " + Convert.ToInt32(lLastPart);
			return sRet;
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			return "";
		}

		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oHeader;

			oHeader = new clsRptHeader();
			oHeader.gAddItem("50", "Belegnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("20", "Art", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("50", "Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("50", "Kundennr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("50", "Kundengruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gAddItem("*", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("30", "Land", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("30", "Umsatzsteuer",  PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 2);
			oHeader.gAddItem("30", "WKZ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("50", "Netto",  PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oHeader.gAddItem("50", "Steuer",  PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oHeader.gAddItem("50", "Brutto",  PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oHeader.gAddItem("30", "Wkz. Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("50", "Netto Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oHeader.gAddItem("50", "Steuer Beleg",  PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oHeader.gAddItem("50", "Brutto Beleg",  PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oHeader.gAddItem("250", "Memotext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);			
			// Appends the attribute columns after the 17 fixed columns and fills sAttrFields,
			// sAttrTables and sAttrGroupFields for the later body query.
			ReportingTools.gAddAttributeColumns(oClientInfo, 3000, oHeader, true, "tdSalesOrders.OrderID", ref sAttrFields, ref sAttrTables, ref sAttrGroupFields);
			oHeader.gbTranslateDescriptions(oClientInfo);
			return oHeader;
		}

		public dorrador.Sys.Data.Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, Int32 lPage)
		{
			//Get the page data including sum fields
			string sSql;
			Recordset rsPage;
			string sOldOrderNr = "";
			Int32 lPageSize;
			bool bFullLines;

			string sCurrUnitInternal;
			
			bFullLines = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkFullLines", ""));
			sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo);

			//Create Page Result
			lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			// The empty CustomerNumber, Matchcode and Country columns are placeholders filled per
			// row from the hidden c1/c2 columns. In the amount expressions, PriceType -1 treats
			// TaxBase as gross. With TaxBase 119 and TaxValue 19 the net is 100 and the gross is
			// 119; otherwise TaxBase is net and the gross is TaxBase+TaxValue. Every amount is
			// multiplied by -1*Sign(Fincancials), which flips the sign of types with a positive
			// Fincancials value.
			sSql = "SELECT tdSalesOrders.OrderID AS EntitySalesOrders, tdSalesOrders.OrderNumber, " +
				"tdSalesOrders.OrderTypeInitials, " +
				"tdSalesOrders.BookingDate, '' AS CustomerNumber, cg.CustomerGroupDesc, '' AS Matchcode, '' AS Country, " +
				"CONVERT(VARCHAR,tdSalesOrderTaxes.TaxKey) + ' (' +  CONVERT(VARCHAR,tdSalesOrderTaxes.TaxRate) + '%)',  tdSalesOrders.CurrUnit, " +
			    " CASE tdSalesOrders.PriceType WHEN -1 THEN (tdSalesOrderTaxes.TaxBase-tdSalesOrderTaxes.TaxValue)*-1*Sign(tdSalesOrderTypes.Fincancials) " +
				"ELSE tdSalesOrderTaxes.TaxBase*-1*Sign(tdSalesOrderTypes.Fincancials) END AS TaxBase,    tdSalesOrderTaxes.TaxValue*-1*Sign(tdSalesOrderTypes.Fincancials) AS TaxValue, " +
				"CASE tdSalesOrders.PriceType WHEN -1 THEN tdSalesOrderTaxes.TaxBase*-1*Sign(tdSalesOrderTypes.Fincancials) " +
				"ELSE (tdSalesOrderTaxes.TaxBase+tdSalesOrderTaxes.TaxValue)*-1*Sign(tdSalesOrderTypes.Fincancials) END AS SumGross" +
				", tdSalesOrders.CurrUnit AS CurrUnitOrder, " +
				" CASE tdSalesOrders.PriceType WHEN -1 THEN (tdSalesOrderTaxes.TaxBase-tdSalesOrderTaxes.TaxValue)*-1*Sign(tdSalesOrderTypes.Fincancials) " +
				"ELSE tdSalesOrderTaxes.TaxBase*-1*Sign(tdSalesOrderTypes.Fincancials) END AS TaxBaseOrder,  tdSalesOrderTaxes.TaxValue*-1*Sign(tdSalesOrderTypes.Fincancials) AS TaxValueOrder, " +
				"CASE tdSalesOrders.PriceType WHEN -1 THEN tdSalesOrderTaxes.TaxBase*-1*Sign(tdSalesOrderTypes.Fincancials) " +
				"ELSE (tdSalesOrderTaxes.TaxBase+tdSalesOrderTaxes.TaxValue)*-1*Sign(tdSalesOrderTypes.Fincancials) END AS SumGrossOrder" +
				", tdSalesOrders.MemoText" +
				", tdSalesOrders.BookingPeriod AS hiddenBookingPeriod, tdSalesOrders.CurrRate AS hiddenCurrRate" +
				", c1.CustomerNumber AS hiddenC1Number, a1.Matchcode AS hiddenC1Matchcode, a1.Country AS hiddenC1Country" +
				", c2.CustomerNumber AS hiddenC2Number, a2.Matchcode AS hiddenC2Matchcode, a2.Country AS hiddenC2Country " +
				sAttrFields;
			// The rows are sorted by OrderNumber so that all tax lines of one order arrive next to
			// each other, which the blanking step below relies on.
			sSql += " FROM " + msTables(oClientInfo, sParams) + sAttrTables +
				msGetClause(oClientInfo, sParams, true) + " ORDER BY tdSalesOrders.OrderNumber";
			// Fetches only the requested page. sOldOrderNr starts empty on each call, so the first
			// row of a page always shows its order fields in full.
			rsPage = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sSql);
			//Add additional calulated fields not in the database
			var withBlock = rsPage;
			while (!withBlock.EOF)
			{
				//convert basevalues into "fincancial accounting rate"
				if (withBlock.get_Fields("CurrUnit").sValue != sCurrUnitInternal)
				{
					// The conversion uses the booking date and the stored order rate, or 0 when
					// the rate is NULL. It runs before blanking, which would set BookingDate to 0.
					withBlock.get_Fields("TaxValue").Value = Currencies.gcCurrConvert(oClientInfo, withBlock.get_Fields("TaxValue").cValue, withBlock.get_Fields("BookingDate").dtValue, withBlock.get_Fields("CurrUnit").sValue, DataTypeFunctions.IsDBNull(withBlock.get_Fields("hiddenCurrRate").Value) ? 0 : withBlock.get_Fields("hiddenCurrRate").dValue, sCurrUnitInternal, 0, true);
					withBlock.get_Fields("TaxBase").Value = Currencies.gcCurrConvert(oClientInfo, withBlock.get_Fields("TaxBase").cValue, withBlock.get_Fields("BookingDate").dtValue, withBlock.get_Fields("CurrUnit").sValue, DataTypeFunctions.IsDBNull(withBlock.get_Fields("hiddenCurrRate").Value) ? 0 : withBlock.get_Fields("hiddenCurrRate").dValue, sCurrUnitInternal, 0, true);
					// The gross is recomputed from the converted values instead of being converted
					// on its own, so it always equals net plus tax in the internal currency.
					withBlock.get_Fields("SumGross").Value = withBlock.get_Fields("TaxValue").cValue + withBlock.get_Fields("TaxBase").cValue;
					//recordset currency
					withBlock.get_Fields("CurrUnit").Value = sCurrUnitInternal;
				}
				//prefer the customer of whole sales order not of position
				if (withBlock.get_Item("hiddenC2Number").sValue.bIsNullOrEmpty())
				{
					// c1 is the order's CustomerID customer and c2 is its InvoiceTo customer. The
					// invoice recipient wins whenever it has a customer number.
					withBlock.get_Item("CustomerNumber").Value = withBlock.get_Item("hiddenC1Number").sValue;
					withBlock.get_Item("Matchcode").Value = withBlock.get_Item("hiddenC1Matchcode").sValue;
					withBlock.get_Item("Country").Value = withBlock.get_Item("hiddenC1Country").sValue;
				}
				else
				{
					withBlock.get_Item("CustomerNumber").Value = withBlock.get_Item("hiddenC2Number").sValue;
					withBlock.get_Item("Matchcode").Value = withBlock.get_Item("hiddenC2Matchcode").sValue;
					withBlock.get_Item("Country").Value = withBlock.get_Item("hiddenC2Country").sValue;
				}

				//Reset fix fields if order has more positions
				if (withBlock.get_Fields("OrderNumber").sValue == sOldOrderNr & !bFullLines)
				{
					// On a second or later tax line of the same order, the order-level fields are
					// cleared so each order shows them once. Country is not cleared. With
					// chkFullLines set, every row keeps its values.
					withBlock.get_Fields("OrderNumber").Value = "";
					withBlock.get_Fields("EntitySalesOrders").Value = 0;
					withBlock.get_Fields("OrderTypeInitials").Value = "";
					withBlock.get_Fields("BookingDate").Value = 0;
					withBlock.get_Fields("CustomerNumber").Value = "";
					withBlock.get_Fields("Matchcode").Value = "";
					withBlock.get_Fields("CustomerGroupDesc").Value = "";
					withBlock.get_Fields("MemoText").Value = "";
				}
				else
				{
					// The remembered number is updated only on an order's first row, so every
					// following row of that order compares equal.
					sOldOrderNr = withBlock.get_Fields("OrderNumber").sValue;
				}
				withBlock.MoveNext();
			}
			return rsPage;
		}

		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			clsRptFooter oFooter;
			var rsTax = default(Recordset);
			string sSql;
			string sClause;
			string sCurrUnitInternal;
			string sTaxKey = "";
			string sTaxRate = "";
			double dCurrRate;
			decimal cSumTaxValue;
			decimal cSumTaxBase;
			sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo);
			cSumTaxValue = 0;
			cSumTaxBase = 0;
			// The clause starts with AND because the footer queries write their own WHERE for the
			// comma joins.
			sClause = msGetClause(oClientInfo, sParams, false);

			//next GESAMT
			if (sRepeatParam.bIsNullOrEmpty())
				sRepeatParam = "-1";
			else
			{
				// DISTINCT pairs of key and rate whose key is above the last one, sorted
				// ascending; only the first row is used. With keys 1, 3 and 7, successive calls
				// yield 1, 3, 7 and then an empty result.
				sSql = "SELECT DISTINCT tdSalesOrderTaxes.TaxKey, tdSalesOrderTaxes.TaxRate FROM tdSalesOrders, tdSalesOrderTypes, tdSalesOrderTaxes" + 
					" WHERE (tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) AND (tdSalesOrders.OrderID=tdSalesOrderTaxes.OrderID)" + 
					" AND tdSalesOrderTaxes.TaxKey>" + DataTypeFunctions.glCInt(sRepeatParam);
				sSql += sClause + " ORDER BY tdSalesOrderTaxes.TaxKey";
				rsTax = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
				if (rsTax.EOF)
				{
					// Once no tax key is left, the repeat value is cleared and no footer is
					// returned, which ends the sequence.
					sRepeatParam = "";
					return null;
				}
				sTaxKey = rsTax.get_Fields("TaxKey").sValue;
				sTaxRate = rsTax.get_Fields("TaxRate").sValue;
				sRepeatParam = sTaxKey;
			}

			// This uses the same sign and PriceType rules as the body's TaxBase and TaxValue
			// columns, so the totals match the converted body columns.
			sSql = "SELECT tdSalesOrders.CurrUnit, " +
					"CASE tdSalesOrders.PriceType WHEN -1 THEN (tdSalesOrderTaxes.TaxBase - tdSalesOrderTaxes.TaxValue)*-1*Sign(tdSalesOrderTypes.Fincancials) " +
					"ELSE tdSalesOrderTaxes.TaxBase*-1*Sign(tdSalesOrderTypes.Fincancials) END AS TaxBase, " +
					" tdSalesOrderTaxes.TaxValue*-1*Sign(tdSalesOrderTypes.Fincancials) AS TaxValue, tdSalesOrders.BookingDate, tdSalesOrders.CurrRate FROM tdSalesOrders, tdSalesOrderTypes, tdSalesOrderTaxes" + 
					" WHERE (tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) AND (tdSalesOrders.OrderID=tdSalesOrderTaxes.OrderID)";
			sSql += sClause;
			// The key filter is passed with the flag sTaxKey.bIsNotNullOrEmpty(), which ties it to
			// the subtotal passes; the grand-total pass has an empty key.
			sSql = DataTools.gsClauseAnd(sSql, "tdSalesOrderTaxes.TaxKey=" + DataTypeFunctions.glCInt(sTaxKey), sTaxKey.bIsNotNullOrEmpty());

			rsTax = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
			var withBlock = rsTax;
			while (!withBlock.EOF)
			{
				if (withBlock.get_Fields("CurrUnit").sValue == sCurrUnitInternal)
				{
					cSumTaxBase = cSumTaxBase + withBlock.get_Fields("TaxBase").cValue;
					cSumTaxValue = cSumTaxValue + withBlock.get_Fields("TaxValue").cValue;
				}
				else
				{
					// Rows in another currency are converted exactly like body rows, with a NULL
					// stored rate passed as 0.
					dCurrRate = DataTypeFunctions.IsDBNull(withBlock.get_Fields("CurrRate").Value) ? 0 : withBlock.get_Fields("CurrRate").dValue;
					cSumTaxBase = cSumTaxBase + Currencies.gcCurrConvert(oClientInfo, withBlock.get_Fields("TaxBase").cValue, withBlock.get_Fields("BookingDate").dtValue, withBlock.get_Fields("CurrUnit").sValue, dCurrRate, sCurrUnitInternal, 0, true);
					cSumTaxValue = cSumTaxValue + Currencies.gcCurrConvert(oClientInfo, withBlock.get_Fields("TaxValue").cValue, withBlock.get_Fields("BookingDate").dtValue, withBlock.get_Fields("CurrUnit").sValue, dCurrRate, sCurrUnitInternal, 0, true);
				}
				withBlock.MoveNext();
			}

			//Erzeugung des Footers
			oFooter = new clsRptFooter();
			// The footer has 17 items, lined up with the 17 fixed header columns. The label falls
			// under Kurzbezeichnung, the internal currency under WKZ, and the three sums under
			// Netto, Steuer and Brutto.
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			if (sTaxKey.bIsNullOrEmpty())
				oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamt") + "", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			else
				oFooter.gAddItem("(" + Dictionary.gsTranslate(oClientInfo, "davon mit Steuerschlüssel") + " " + sTaxKey + "/" + sTaxRate + "%)", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem(sCurrUnitInternal, PublicEnums.wfEnumAligns.wfEnumAlignsLeft); 
			oFooter.gAddItem(StringFunctions.Format(cSumTaxBase, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem(StringFunctions.Format(cSumTaxValue, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			// The gross total is derived as net plus tax, just as the body recomputes converted
			// rows.
			oFooter.gAddItem(StringFunctions.Format(cSumTaxBase + cSumTaxValue, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			return oFooter;
		}

		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{

			return null;
		}

		public Int32 glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			Recordset rsCount;
			string sSql;
			Int32 lRecordCount;
			Int32 lPageSize;

			//Get the Count/Pagesize
			sSql = "SELECT COUNT(*) FROM " + msTables(oClientInfo, sParams);
			sSql += msGetClause(oClientInfo, sParams, true);
			rsCount = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
			lRecordCount = rsCount.get_Fields(0).lValue;
			if (lRecordCount > 0)
			{
				//count pages
				lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
				// Rounds up to whole pages: 51 rows at a page size of 25 give (50/25)+1 = 3 pages,
				// and 50 rows give 2.
				return (Convert.ToInt32(lRecordCount - 1) / lPageSize) + 1;
			}
			return 0;
		}
		#endregion
		#region Private Functions
		/// <summary>
		/// bAddWhere chooses between a leading WHERE, for the JOIN queries of body and count, and a
		/// leading AND, for the footer queries that already have a WHERE.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, string sParams, bool bAddWhere)
		{
			string sRet;
			string sOrderNrTo;
			int lDivisionNr;
			bool bTemp;

			if (bAddWhere)
				sRet = " WHERE ";
			else
				sRet = " AND ";
			sRet = sRet + " tdSalesOrderTypes.Fincancials <> 0 "; //Rechnungen
			// BookingPeriod/1000 keeps the part above the last three digits, which is compared to
			// cboYear. OrderState>0 drops orders whose state is not above zero.
			sRet = sRet + " AND tdSalesOrders.BookingPeriod/1000=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboYear", "")) + " AND OrderState>0 ";

			string sNr;

			string sNumberRange;

			sNumberRange = XmlFunctions.gsGetXMLText(sParams, "cboNumberRange", "");
			// bTemp holds the negated IncludeDivision flag, so the division filter is added only
			// when the number range is flagged to include divisions.
			bTemp = !(DataMethods.gbGetDBValue(oClientInfo, "IncludeDivision", "tdOrderNumberRanges", "OrderType=0 AND NumberRange=" + DataTools.gsStr2Sql(sNumberRange), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
			if (!bTemp)
			{
				sRet = DataTools.gsClauseAnd(sRet, "tdSalesOrders.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
				lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
			}

			System.DateTime dtOrderDateTo;
			dtOrderDateTo = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtOrderDateTo", ""));
			if (DataTypeFunctions.gbDate(dtOrderDateTo))
			{
				// Comparing with the day after the end date keeps orders from any time on the end
				// date itself.
				sRet = sRet.gsClauseAnd("tdSalesOrders.OrderDate<" + dtOrderDateTo.AddDays(1).gs2Sql());
				// The chosen end date is stored as a client value, or cleared when none is valid,
				// for use outside this method.
				ClientValues.gbSetClientValue(oClientInfo, "InvoiceJournalOrderDateTo", dtOrderDateTo);
			}
			else
			{
				ClientValues.gbClearClientValue(oClientInfo, "InvoiceJournalOrderDateTo");
			}

			sOrderNrTo = XmlFunctions.gsGetXMLText(sParams, "txtOrderNrToExt", "");

			// Orders already marked as journaled are excluded, as are orders of other number
			// ranges.
			sRet = DataTools.gsClauseAnd(sRet, "(InvoiceJournal IS NULL OR InvoiceJournal=0)");
			sRet = DataTools.gsClauseAnd(sRet, "tdSalesOrderTypes.NumberRange=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLText(sParams, "cboNumberRange","")));
			// Searches with the clause built so far. Any order number set by this step is an upper
			// bound on the journal.
			sNr = msFirstOrderNrNotOK(oClientInfo, sRet);
			if (sNr.bIsNullOrEmpty())
			{
				if (sOrderNrTo.bIsNotNullOrEmpty())
					sRet = DataTools.gsClauseAnd(sRet, "OrderNumber<=" + sOrderNrTo.gs2Sql());
			}
			else if (sOrderNrTo.bIsNotNullOrEmpty())
			{
				//found something anyway and from given
				if (string.Compare(sOrderNrTo, sNr)<0)
					sRet = DataTools.gsClauseAnd(sRet, "OrderNumber<=" + sOrderNrTo.gs2Sql());
				else
					sRet = DataTools.gsClauseAnd(sRet, "OrderNumber<" + sNr.gs2Sql());
			}
			else
			{
				//found something anyway and not from depth
				sRet = DataTools.gsClauseAnd(sRet, "OrderNumber<" + sNr.gs2Sql());
				
			}

			// The attribute filter from the parameters is appended last, after the open-order
			// search, so it does not change where the journal stops.
			sRet = DataTools.gsClauseAnd(sRet, XmlFunctions.gsGetXMLText(sParams, "AttributeClause", ""));

			return sRet;
		}

		/// <summary>
		/// Returns the lowest order number among financial orders matching the clause with
		/// OrderState below 3. Combined with the clause's OrderState&gt;0, these are orders in
		/// state 1 or 2. Returns an empty string when there is none.
		/// </summary>
		private string msFirstOrderNrNotOK(ClientInfo oClientInfo, string sClause)
		{
			Recordset rs;
			string sSql;

			// This query already has a WHERE, so a clause built with a leading " WHERE" has that
			// word replaced by " AND " (its first six characters are dropped).
			if (StringFunctions.Left(sClause, 6) == " WHERE")
			{
				sClause = " AND " + StringFunctions.Mid(sClause, 7);
			}

			sSql = "SELECT Min(tdSalesOrders.OrderNumber) FROM tdSalesOrders, tdSalesOrderTypes " + 
				" WHERE (tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) AND (tdSalesOrderTypes.Fincancials<>0) AND (tdSalesOrders.OrderState<3)" + sClause;
			rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
			if (!rs.EOF)
			{
				// MIN over no rows returns a single NULL row, which is treated like no result.
				if (!DataTypeFunctions.IsDBNull(rs.get_Fields(0).Value))
					return rs.get_Fields(0).sValue;
			}
			return "";
		}


		private string msTables(ClientInfo oClientInfo, string sParams)
		{
			// The LEFT JOIN on taxes gives one row per tax line, and keeps orders without tax
			// lines as a single row with empty amounts. c1 is the order's customer and c2 is its
			// InvoiceTo customer, each with its own address for Matchcode and Country.
			return " tdSalesOrders  INNER JOIN tdSalesOrderTypes ON tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType " + 
				 " LEFT JOIN tdSalesOrderTaxes ON tdSalesOrders.OrderID=tdSalesOrderTaxes.OrderID" + 
				 " LEFT JOIN tdCustomerGroups cg ON tdSalesOrders.CustomerGroup=cg.CustomerGroupName " + 
				 " LEFT JOIN tdCustomers c1 ON tdSalesOrders.CustomerID=c1.CustomerID LEFT JOIN tdAddresses a1 ON c1.AddressID=a1.AddressID "+
				 " LEFT JOIN tdCustomers c2 ON tdSalesOrders.InvoiceTo=c2.CustomerID LEFT JOIN tdAddresses a2 ON c2.AddressID=a2.AddressID";
		}
		#endregion
	}
}
