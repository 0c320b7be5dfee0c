/*
 * Builds an invoice journal report over sales orders, with one body row per order and tax-key
 * combination, a caption, column header, paged body and repeated tax-key footers. The caption,
 * body, footer and page count all take their WHERE conditions from msGetClause, so they see the
 * same set of orders: year, optional division, and number and date ranges chosen by print mode. In
 * mode "1" the range comes straight from the parameters. In mode "2" it starts after a stored last
 * order number and stops before the first order that msFirstOrderNrNotOK finds unfinished. Amounts
 * in other currencies are converted to the report currency row by row, in both the body and the
 * footer totals.
 */
using System;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.Extensions;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
    public class InvoiceJournal : dorrador.TalsaLor.Reporting.wfIRptInterface.IRptInterface
    {
        
        #region wfIRptInterface-Implementierung
        /// <summary>
        /// Builds the report title from translated parts. The year comes from cboYear; the division
        /// name is added only when chkAllDivisions is empty. In print mode "1" a translated marker
        /// is added; otherwise a part number is added. The currency comes from cboCurrency, with
        /// its rate in brackets when one exists.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)  //wfIRptInterface-Implementierung
        {            

			// Rechnungsausgangsbuch (Standard-Rückgabewert):
			string sCaption = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Rechnungsausgangsbuch");

            // Betriebsstätte und Währung bestimmen:
			string sDivisionDesc = "", sPrintMode;
			// lDivision stays 0 when all divisions are selected, so the stored part counter is
			// then read for division 0; msGetClause reads the stored last order number under the
			// same key.
			int lDivision = 0, lPart;
            string sCurrUnit = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");
            string sCurrRate = Sys.Main.Currencies.gsCurrRateInfo(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod, sCurrUnit);


			// Jahr hinzufügen:
			int lBookingYear = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboYear", ""));
			sCaption += " " + lBookingYear.ToString();

			if ( Extensions.bIsNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "")) )
			{
				lDivision = oClientInfo.oClientProperties.lDivisionNr;
				sDivisionDesc = DataMethods.gsGetDBValue(oClientInfo, "DivisionDesc", "tdDivisions", "DivisionID=" + lDivision.ToString());
				
				sCaption += " - " + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + " " + sDivisionDesc;
			}
			
			// Infodruck oder lückenlos:
			sPrintMode = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "");
			if ( sPrintMode == "1" )
			{
				// Information:
				sCaption += " - " + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Infodruck");
                
			}
			else
			{
				// Teil:
				lPart = System.Convert.ToInt32(Sys.Main.GeneralProperties.gvntGetGeneralProperty(oClientInfo, "InvoiceJournal_LastPart", 0, lDivision, lBookingYear)) + 1;
				// The part shown is one more than the stored InvoiceJournal_LastPart for this
				// division and year, e.g. a stored 4 gives part 5; nothing here writes the counter
				// back.
				sCaption += " / " + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Teil") + " " + (lPart).ToString();
			}
			
			// Währung hinzufügen:
			sCaption += " (" + Sys.Main.Dictionary.gsTranslate(oClientInfo, "in") + " " + sCurrUnit;
			// The rate text is added only when gsCurrRateInfo returned something for the current
			// period and currency.
			if ( Extensions.bIsNotNullOrEmpty(sCurrRate) )
			{
				sCaption += " - " + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Kurs") + ": " + sCurrRate;
			}
			sCaption += ")";


			// Rückgabewert:
			return sCaption;
        }
        
        /// <summary>
        /// No info strings are supplied for any requested kind; every call gets an empty string.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString) //wfIRptInterface-Implementierung
        {
            return "";
        }
        
        /// <summary>
        /// Header items must follow the column order of the grsGetRptBody query. Status appears
        /// only in print mode "1", and the four order-currency columns only with chkShowOrderCurr,
        /// matching the optional SELECT parts there. EntitySalesOrders and the hidden-prefixed
        /// columns get no header item.
        /// </summary>
        public wfIRptInterface.clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams) //wfIRptInterface-Implementierung
        {
            wfIRptInterface.clsRptHeader oHeader = new wfIRptInterface.clsRptHeader();

            
            oHeader.gAddItem("50", "BelegNr.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

			if ( Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "1" )
				oHeader.gAddItem("30", "Status", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

			oHeader.gAddItem("20", "Art", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("50", "Datum", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("50", "KundenNr.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("*", "Kurzbezeichnung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("30", "Umsatzsteuer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 2);
			oHeader.gAddItem("30", "WKZ", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("50", "Netto", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oHeader.gAddItem("50", "Steuer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oHeader.gAddItem("50", "Brutto", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			
			if ( Extensions.bIsNotNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowOrderCurr", "")) )
			{
				oHeader.gAddItem("30", "Wkz. Beleg", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
				oHeader.gAddItem("50", "Netto Beleg", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oHeader.gAddItem("50", "Steuer Beleg", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oHeader.gAddItem("50", "Brutto Beleg", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			}

			// Column captions are added as dictionary keys and translated in one pass after all
			// items exist.
			oHeader.gbTranslateDescriptions(oClientInfo);
                       
            return oHeader;
        }
        
        /// <summary>
        /// Returns one page of journal rows. It builds the SELECT, adds the shared clause from
        /// msGetClause, and fetches page lPage sorted by order number. It then walks the copied
        /// rows: it converts foreign-currency amounts, blanks order-level columns on repeated rows
        /// of the same order, and fills the customer columns from the hidden joins.
        /// </summary>
        public Sys.Data.Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage) //wfIRptInterface-Implementierung
        {



            Sys.Data.Recordset rs, rsFormated;
            string sSqlQuery, sOrderNr = "";
			bool bPrintMode;
			double lngCurrRate;
			string sReportCurrUnit;

			// The same reporting page size is used by glGetRptPageCount, so page numbers here line
			// up with its count.
			int lPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            bPrintMode = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "1";

			sReportCurrUnit = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");

			sSqlQuery = "SELECT tdSalesOrders.OrderID AS EntitySalesOrders, tdSalesOrders.OrderNumber, ";

			if (bPrintMode)
				sSqlQuery += "CASE tdSalesOrders.OrderState WHEN 3 THEN 'OK' END AS State, ";

			sSqlQuery += "tdSalesOrders.OrderTypeInitials, ";
			// Amounts are multiplied by Sign(Fincancials)*-1, so the sign follows the order type.
			// With PriceType -1, TaxBase holds the gross amount. TaxBase 119 and TaxValue 19 then
			// give net 100 and gross 119; any other PriceType treats TaxBase 100 as net and gross
			// as 119. CustomerNumber and Matchcode are empty placeholders, filled per row in the
			// loop below.
			sSqlQuery += "tdSalesOrders.BookingDate, '' AS CustomerNumber, '' AS Matchcode, CONVERT(VARCHAR,tdSalesOrderTaxes.TaxKey) + ' (' +  CONVERT(VARCHAR,tdSalesOrderTaxes.TaxRate) + '%)',  tdSalesOrders.CurrUnit,  CASE tdSalesOrders.PriceType WHEN -1 THEN (tdSalesOrderTaxes.TaxBase-tdSalesOrderTaxes.TaxValue)*Sign(tdSalesOrderTypes.Fincancials)*-1 ELSE tdSalesOrderTaxes.TaxBase*Sign(tdSalesOrderTypes.Fincancials)*-1 END AS TaxBase,    tdSalesOrderTaxes.TaxValue*Sign(tdSalesOrderTypes.Fincancials)*-1 AS TaxValue,  CASE tdSalesOrders.PriceType WHEN -1 THEN tdSalesOrderTaxes.TaxBase*Sign(tdSalesOrderTypes.Fincancials)*-1 ELSE (tdSalesOrderTaxes.TaxBase+tdSalesOrderTaxes.TaxValue)*Sign(tdSalesOrderTypes.Fincancials)*-1 END AS SumGross";

			
			// These order-currency columns repeat the same formulas but are never converted in the
			// loop, so they keep the order's own currency.
			if ( Extensions.bIsNotNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowOrderCurr", "")) )
				sSqlQuery += ", tdSalesOrders.CurrUnit AS CurrUnitOrder,  CASE tdSalesOrders.PriceType WHEN -1 THEN (tdSalesOrderTaxes.TaxBase-tdSalesOrderTaxes.TaxValue)*Sign(tdSalesOrderTypes.Fincancials)*-1 ELSE tdSalesOrderTaxes.TaxBase*Sign(tdSalesOrderTypes.Fincancials)*-1 END AS TaxBaseOrder,  tdSalesOrderTaxes.TaxValue*Sign(tdSalesOrderTypes.Fincancials)*-1 AS TaxValueOrder,  CASE tdSalesOrders.PriceType WHEN -1 THEN tdSalesOrderTaxes.TaxBase*Sign(tdSalesOrderTypes.Fincancials)*-1 ELSE (tdSalesOrderTaxes.TaxBase+tdSalesOrderTaxes.TaxValue)*Sign(tdSalesOrderTypes.Fincancials)*-1 END AS SumGrossOrder";

			sSqlQuery +=", tdSalesOrders.BookingPeriod AS hiddenBookingPeriod, tdSalesOrders.CurrRate AS hiddenCurrRate";
			sSqlQuery += ", c1.CustomerNumber AS hiddenC1Number, a1.Matchcode AS hiddenC1Matchcode";
			sSqlQuery += ", c2.CustomerNumber AS hiddenC2Number, a2.Matchcode AS hiddenC2Matchcode";

			// The inner join to tdSalesOrderTaxes yields one row per tax entry of an order, so an
			// order with two tax keys appears on two rows. The left joins keep orders without a
			// customer or an invoice-to customer.
			sSqlQuery += " FROM tdSalesOrders  INNER JOIN tdSalesOrderTypes ON tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType  INNER JOIN tdSalesOrderTaxes ON tdSalesOrders.OrderID=tdSalesOrderTaxes.OrderID LEFT JOIN tdCustomers c1 ON tdSalesOrders.CustomerID=c1.CustomerID LEFT JOIN tdAddresses a1 ON c1.AddressID=a1.AddressID LEFT JOIN tdCustomers c2 ON tdSalesOrders.InvoiceTo=c2.CustomerID LEFT JOIN tdAddresses a2 ON c2.AddressID=a2.AddressID WHERE (tdSalesOrderTypes.Fincancials <> 0) ";

			sSqlQuery += msGetClause(oClientInfo, sParams);

			sSqlQuery += " ORDER BY tdSalesOrders.OrderNumber";
			
			rs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sSqlQuery);


            // The loop writes into the copy, rsFormated; the fetched recordset is only the source.
            rsFormated = DataTools.grsCopyRecordset(rs);
            rs = null;


            while(!rsFormated.EOF)
            {
				// Conversion uses the order's stored rate when present and 0 when NULL, plus the
				// booking date. SumGross is rebuilt from the converted net and tax rather than
				// converted on its own. CurrUnit is then set to the report currency.
				if ( rsFormated.get_Fields("CurrUnit").sValue != sReportCurrUnit)
				{
					if ( Sys.Tools.DataTypeFunctions.IsDBNull(rsFormated.get_Fields("hiddenCurrRate").Value) )
						lngCurrRate = 0;
					else
						lngCurrRate = rsFormated.get_Fields("hiddenCurrRate").dValue;
					
					
					rsFormated.get_Fields("TaxValue").Value = Sys.Main.Currencies.gcCurrConvert(oClientInfo, rsFormated.get_Fields("TaxValue").cValue, rsFormated.get_Fields("BookingDate").dtValue, rsFormated.get_Fields("CurrUnit").sValue, lngCurrRate, sReportCurrUnit);
					rsFormated.get_Fields("TaxBase").Value = Sys.Main.Currencies.gcCurrConvert(oClientInfo, rsFormated.get_Fields("TaxBase").cValue, rsFormated.get_Fields("BookingDate").dtValue, rsFormated.get_Fields("CurrUnit").sValue, lngCurrRate, sReportCurrUnit);
					rsFormated.get_Fields("SumGross").Value = rsFormated.get_Fields("TaxValue").cValue + rsFormated.get_Fields("TaxBase").cValue;
					rsFormated.get_Fields("CurrUnit").Value = sReportCurrUnit;
				}

				// A row with the same order number as the row before is a further tax entry of
				// that order. Its order number, type, date, state and EntitySalesOrders are
				// cleared so they show only once. sOrderNr starts empty on each call, so the first
				// row of every page shows them again.
				if ( rsFormated.get_Fields("OrderNumber").sValue == sOrderNr)
				{
					rsFormated.get_Fields("OrderNumber").Value = "";
					rsFormated.get_Fields("EntitySalesOrders").Value = 0;

					if (bPrintMode)
						rsFormated.get_Fields("State").Value = "";

					rsFormated.get_Fields("OrderTypeInitials").Value = "";
					rsFormated.get_Fields("BookingDate").Value = 0;
					rsFormated.get_Fields("CustomerNumber").Value = "";
					rsFormated.get_Fields("Matchcode").Value = "";
				}
				else
				{
					sOrderNr = rsFormated.get_Fields("OrderNumber").sValue;
				}

				// The invoice-to customer (c2) is preferred. The ordering customer (c1) is used
				// only when no invoice-to customer number exists. These writes run on every row,
				// including repeated rows.
				if ( Extensions.bIsNullOrEmpty(rsFormated.get_Item("hiddenC2Number").sValue) )
				{
					rsFormated.get_Item("CustomerNumber").Value = rsFormated.get_Item("hiddenC1Number").sValue;
					rsFormated.get_Item("Matchcode").Value = rsFormated.get_Item("hiddenC1Matchcode").sValue;
				}
				else
				{
					rsFormated.get_Item("CustomerNumber").Value = rsFormated.get_Item("hiddenC2Number").sValue;
					rsFormated.get_Item("Matchcode").Value = rsFormated.get_Item("hiddenC2Matchcode").sValue;
				}
				
				rsFormated.MoveNext();
			}
            
            return rsFormated;
        }
        
        /// <summary>
        /// Produces one footer per call and uses sRepeatParam to step through tax keys. When it
        /// comes in empty it is set to "-1", and the footer totals all rows as "Gesamt". When it
        /// holds a key, the next higher tax key is looked up, stored back into sRepeatParam, and
        /// the totals are limited to it. When no higher key exists, sRepeatParam is cleared and
        /// null is returned. For keys 1 and 2 the calls give: total, key 1, key 2, then null.
        /// </summary>
        public wfIRptInterface.clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam) //wfIRptInterface-Implementierung
        {
            wfIRptInterface.clsRptFooter oFooter;
            Sys.Data.Recordset rs;
            string sSqlQuery, sTaxKey = "", sTaxRate = "", sReportCurrUnit;
            double lngCurrRate = 0;
            decimal curTax, curSumNet;
            
            curTax = 0;
            curSumNet = 0;

            sReportCurrUnit = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");
			
			string sClause = msGetClause(oClientInfo, sParams);

			if ( Extensions.bIsNullOrEmpty(sRepeatParam) )
			{
				sRepeatParam = "-1";
			}
			else
			{
				// Only the first row is used: the smallest distinct TaxKey above the previous one,
				// with its rate. The shared clause keeps the keys to orders that are in the
				// report.
				sSqlQuery = "SELECT DISTINCT tdSalesOrderTaxes.TaxKey, tdSalesOrderTaxes.TaxRate FROM tdSalesOrders, tdSalesOrderTypes, tdSalesOrderTaxes WHERE (tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) AND (tdSalesOrders.OrderID=tdSalesOrderTaxes.OrderID) AND (tdSalesOrderTypes.Fincancials <> 0) AND tdSalesOrderTaxes.TaxKey>" + Sys.Tools.DataTypeFunctions.glCInt(sRepeatParam).ToString();

                sSqlQuery += sClause;
                sSqlQuery += " ORDER BY tdSalesOrderTaxes.TaxKey";
				
				rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSqlQuery);
				if ( rs.EOF )
				{
					// Keine weiteren UmSt-Schlüssel mehr vorhanden. 
					// -> Repeat-Break, 
					// -> Fußzeile ohne UmSt-Schlüssel ausgeben
					sRepeatParam = "";
					return null;
				}
				else
				{
					sTaxKey = rs.get_Fields("TaxKey").sValue;
					sTaxRate = rs.get_Fields("TaxRate").sValue;
					sRepeatParam = sTaxKey;
				}
			}


            
			sSqlQuery = "SELECT tdSalesOrders.CurrUnit,   CASE tdSalesOrders.PriceType WHEN -1 THEN (tdSalesOrderTaxes.TaxBase - tdSalesOrderTaxes.TaxValue)*Sign(tdSalesOrderTypes.Fincancials)*-1 ELSE tdSalesOrderTaxes.TaxBase*Sign(tdSalesOrderTypes.Fincancials)*-1 END AS TaxBase,  tdSalesOrderTaxes.TaxValue*Sign(tdSalesOrderTypes.Fincancials)*-1 AS TaxValue,  tdSalesOrders.BookingDate, tdSalesOrders.CurrRate FROM tdSalesOrders, tdSalesOrderTypes, tdSalesOrderTaxes WHERE (tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) AND (tdSalesOrders.OrderID=tdSalesOrderTaxes.OrderID) AND (tdSalesOrderTypes.Fincancials <> 0)";

			sSqlQuery += sClause;
			// The tax-key condition is added only when a key was picked above, so the first call
			// sums across all keys.
			sSqlQuery = DataTools.gsClauseAnd(sSqlQuery, "tdSalesOrderTaxes.TaxKey=" + Sys.Tools.DataTypeFunctions.glCInt(sTaxKey).ToString(), Extensions.bIsNotNullOrEmpty(sTaxKey));

			rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSqlQuery);
			while(!rs.EOF)
			{
				// Each row is added in the report currency: either as it stands, or converted with
				// its own rate (0 when NULL) and booking date, as in grsGetRptBody.
				if ( rs.get_Fields("CurrUnit").sValue == sReportCurrUnit )
				{
					curTax += rs.get_Fields("TaxValue").cValue;
					curSumNet += rs.get_Fields("TaxBase").cValue;
				}
				else
				{
					if ( Sys.Tools.DataTypeFunctions.IsDBNull(rs.get_Fields("CurrRate").Value) )
						lngCurrRate = 0;
					else
						lngCurrRate = rs.get_Fields("CurrRate").dValue;
					

					curTax += Sys.Main.Currencies.gcCurrConvert(oClientInfo, rs.get_Fields("TaxValue").cValue, rs.get_Fields("BookingDate").dtValue, rs.get_Fields("CurrUnit").sValue, lngCurrRate, sReportCurrUnit);
					curSumNet += Sys.Main.Currencies.gcCurrConvert(oClientInfo, rs.get_Fields("TaxBase").cValue, rs.get_Fields("BookingDate").dtValue, rs.get_Fields("CurrUnit").sValue, lngCurrRate, sReportCurrUnit);
				}
				
				rs.MoveNext();
			}

			oFooter = new wfIRptInterface.clsRptFooter();

			// Blank items pad the footer under the BelegNr, optional Status, Art, Datum and
			// KundenNr columns. The label then lands under Kurzbezeichnung, and the currency and
			// totals under WKZ, Netto, Steuer and Brutto.
			oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			if ( Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "1" )
				oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			
			if ( Extensions.bIsNullOrEmpty(sTaxKey) )
				oFooter.gAddItem(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Gesamt"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			else
				oFooter.gAddItem("(" + Sys.Main.Dictionary.gsTranslate(oClientInfo, "davon mit Steuerschlüssel") + " " + sTaxKey + "/" + sTaxRate + "%)", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			
			oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			
			oFooter.gAddItem(sReportCurrUnit, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oFooter.gAddItem(Sys.Tools.StringFunctions.Format(curSumNet, "#,##0.00"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem(Sys.Tools.StringFunctions.Format(curTax, "#,##0.00"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			// Gross is derived as net plus tax, not summed from a gross column, e.g. net 1,000.00
			// and tax 190.00 show 1,190.00.
			oFooter.gAddItem(Sys.Tools.StringFunctions.Format(curSumNet + curTax, "#,##0.00"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			
			// The order-currency columns get empty footer cells, since amounts in mixed order
			// currencies are not totalled.
			if ( Extensions.bIsNotNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowOrderCurr", "")) )
			{
				oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			}

			return oFooter;
        }
        
        /// <summary>
        /// No group footers are produced; null is returned for every group value.
        /// </summary>
        public wfIRptInterface.clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue) //wfIRptInterface-Implementierung
        {
            return null;
        }
        
        /// <summary>
        /// Counts the rows the body query would return with the same joins and clause, and divides
        /// them into pages by rounding up. With 45 rows and a page size of 20: (45-1)/20+1 = 2+1 =
        /// 3 pages. With 0 rows it returns 0 and does not read the page size.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText) //wfIRptInterface-Implementierung
        {
			Sys.Data.Recordset rs;
			string sSqlQuery;
			int lCount, lPageSize;

			sSqlQuery = "SELECT COUNT(*) FROM tdSalesOrders, tdSalesOrderTypes, tdSalesOrderTaxes WHERE (tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) AND (tdSalesOrders.OrderID=tdSalesOrderTaxes.OrderID) AND (tdSalesOrderTypes.Fincancials <> 0) ";

			sSqlQuery += msGetClause(oClientInfo, sParams);

			rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSqlQuery);
			lCount = rs.get_Fields(0).lValue;
			
			if ( lCount>0 )
			{
				lPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
				return (lCount-1) / lPageSize + 1;
			}
			else
			{
				return 0;
			}
		}
        #endregion
        
        #region Auswahlkriterien setzen
        /// <summary>
        /// Returns WHERE conditions that start with " AND", for appending after an existing
        /// condition. The year test compares BookingPeriod divided by 1000 with cboYear; for an
        /// integer period such as 2024003 that gives 2024. OrderState&gt;0 excludes state 0, as the
        /// trailing note says. The division condition applies only when chkAllDivisions is empty.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
			string sClause, sOrderNrNotOK, sOrderNrFrom, sOrderNrTo, sBookingDateFrom, sBookingDateTo, sOrderNrFirst;
			int lDivisionNr = 0;

			sClause = " AND tdSalesOrders.BookingPeriod/1000=" + Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboYear", "")).ToString() + " AND OrderState>0 "; // OrderState=0: Außenauftrag ohne Mengen
			
			if ( Extensions.bIsNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "")) )
			{
				sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);
				lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
			}

			sOrderNrFrom = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtOrderNrFromExt", "");
			sOrderNrTo = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtOrderNrToExt", "");
			
			// Only modes "1" and "2" add range conditions. Any other value leaves just the year,
			// state and division filter.
			switch(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", ""))
			{
					case "1":	//Infodruck
			
							// In mode "1" each bound is added only when given: order numbers
							// through gs2Sql, and booking dates only when IsDate accepts the text.
							sClause = DataTools.gsClauseAnd(sClause, "OrderNumber>=" + Extensions.gs2Sql(sOrderNrFrom), Extensions.bIsNotNullOrEmpty(sOrderNrFrom));
			
							sBookingDateFrom = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtBookingDateFrom", "");
							sBookingDateTo = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtBookingDateTo", "");

							sClause = DataTools.gsClauseAnd(sClause, "BookingDate>=" + DataTools.gsDate2Sql(sBookingDateFrom), Sys.Tools.DataTypeFunctions.IsDate(sBookingDateFrom));
							sClause = DataTools.gsClauseAnd(sClause, "BookingDate<=" + DataTools.gsDate2Sql(sBookingDateTo), Sys.Tools.DataTypeFunctions.IsDate(sBookingDateTo));

							sClause = DataTools.gsClauseAnd(sClause, "OrderNumber<=" + Extensions.gs2Sql(sOrderNrTo), Extensions.bIsNotNullOrEmpty(sOrderNrTo));
 
					break;
				
				case "2":	//Lückenlos
			
						// In mode "2" the range starts after the last order number stored for this
						// division (0 for all) and year. When none is stored, there is no lower
						// bound. txtOrderNrFromExt is not used in this mode.
						sOrderNrFirst = Sys.Main.GeneralProperties.gsGetGeneralProperty(oClientInfo,  "InvoiceJournal_LastOrderNr", "", lDivisionNr, Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboYear", "")));
						sClause = DataTools.gsClauseAnd(sClause, "OrderNumber>" + Extensions.gs2Sql(sOrderNrFirst), Extensions.bIsNotNullOrEmpty(sOrderNrFirst));
			
						// The search for an unfinished order runs with the clause built so far, so
						// it only sees orders after the stored start. The upper bound is the
						// smaller of the given "to" number and the first unfinished number,
						// compared as strings. With start R100, first unfinished R105 and "to"
						// R110, the bound is OrderNumber<'R105'. With "to" R103 instead, it is
						// OrderNumber<='R103'.
						sOrderNrNotOK = msFirstOrderNrNotOK(oClientInfo, sClause);
						if ( Extensions.bIsNullOrEmpty(sOrderNrNotOK) )
						{
							if ( Extensions.bIsNotNullOrEmpty(sOrderNrTo) )
								sClause = DataTools.gsClauseAnd(sClause, "OrderNumber<=" + Extensions.gs2Sql(sOrderNrTo));
						}
						else
						{
							if ( Extensions.bIsNotNullOrEmpty(sOrderNrTo) )
							{
								if ( String.Compare(sOrderNrTo,sOrderNrNotOK) < 0 )
									sClause = DataTools.gsClauseAnd(sClause, "OrderNumber<=" + Extensions.gs2Sql(sOrderNrTo));
								else
									sClause = DataTools.gsClauseAnd(sClause, "OrderNumber<" + Extensions.gs2Sql(sOrderNrNotOK));
							}
							else
							{
								sClause = DataTools.gsClauseAnd(sClause, "OrderNumber<" + Extensions.gs2Sql(sOrderNrNotOK));
							}
						}
					break;
			}
			
			return sClause;
        }
        
        /// <summary>
        /// Returns the lowest order number, within the given clause, whose order type has bit 4 set
        /// in ABS(StateOutput) and whose OrderState is below 3. MIN over no rows yields a single
        /// NULL row, and that gives an empty string just like an empty result.
        /// </summary>
        private string msFirstOrderNrNotOK(ClientInfo oClientInfo, string sClause)
        {
			Sys.Data.Recordset rs;
			string sSqlQuery;
			
			// sClause is appended directly because msGetClause's conditions already begin with "
			// AND".
			sSqlQuery = "SELECT Min(tdSalesOrders.OrderNumber) FROM tdSalesOrders, tdSalesOrderTypes, tdSalesOrderTaxes WHERE (tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) AND (tdSalesOrders.OrderID=tdSalesOrderTaxes.OrderID) AND (ABS(tdSalesOrderTypes.StateOutput)&4<>0) AND (tdSalesOrders.OrderState<3)" + sClause;

			rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSqlQuery);
			if ( rs.EOF == false )
			{
				if ( Sys.Tools.DataTypeFunctions.IsDBNull(rs.get_Fields(0).Value) == false )
				{
					return rs.get_Fields(0).sValue;
				}
			}
			
			return "";
        }
        #endregion





    }
}
