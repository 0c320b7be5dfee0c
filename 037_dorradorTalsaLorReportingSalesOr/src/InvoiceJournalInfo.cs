/*
 * Builds the sales invoice journal report for one booking year and number range: the caption,
 * column header, paged body rows, tax-key footers and page count. The filter from msGetClause and
 * the joins from msTables are shared by the body and the page count, and the footer reuses the
 * same filter. goGetRptHeader fills the attribute SQL fragments that grsGetRptBody later appends,
 * so the header has to be built on the same instance before the body. The body converts
 * foreign-currency amounts into the internal currency and blanks repeated order numbers. The
 * footer is requested repeatedly through sRepeatParam: first a grand total, then one subtotal per
 * tax key in ascending order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
    public class InvoiceJournalInfo : wfIRptInterface.IRptInterface
    {
        /// <summary>
        /// Attribute column SQL fragments, filled through ref by
        /// ReportingTools.gAddAttributeColumns in goGetRptHeader. grsGetRptBody appends sAttrFields
        /// to its SELECT and sAttrTables after its FROM, so both stay empty unless the header was
        /// requested first.
        /// </summary>
        private string sAttrFields;
        private string sAttrTables;
        /// <summary>
        /// Filled together with the other two fragments by the header call.
        /// </summary>
        private string sAttrGroupFields;

        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sCaption;
            string sDivision;
            int lYear;
            int lDivisionNr;
            string sNumberRange;
            bool bShowAllDivisions;

            // The year is read from the same parameter that msGetClause compares against
            // BookingPeriod/1000, so the caption shows the year actually filtered on.
            lYear = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboYear"));
            sNumberRange = XmlFunctions.gsGetXMLText(sParams, "cboNumberRange");


            sCaption = Dictionary.gsTranslate(oClientInfo, "Rechnungsausgangsbuch") + " " + lYear.ToString() + "<br>";
            sCaption += Dictionary.gsTranslate(oClientInfo, "Nummernkreis") + " " + sNumberRange + "<br>";

            // The same IncludeDivision lookup (OrderType=0 and the chosen number range) is
            // repeated in msGetClause, so the caption's division line matches the DivisionNr
            // filter. A false value means all divisions are shown.
            bShowAllDivisions = !DataMethods.gbGetDBValue(oClientInfo, "IncludeDivision", "tdOrderNumberRanges", "OrderType=0 AND NumberRange=" + DataTools.gsStr2Sql(sNumberRange));

            if (bShowAllDivisions == true)
            {
                lDivisionNr = 0;
                sCaption += Dictionary.gsTranslate(oClientInfo, "Alle Betriebsstätten") + "<br>";
            }
            else
            {
                // When the number range is division-bound, the report is restricted to the
                // caller's own division from the client properties, and its description is read
                // from tdDivisions.
                lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
                sDivision = DataMethods.gsGetDBValue(oClientInfo, "DivisionDesc", "tdDivisions", "DivisionID=" + lDivisionNr.ToString());
                sCaption += Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + " " + sDivision + "<br>";
            }

            sCaption += Dictionary.gsTranslate(oClientInfo, "Infodruck");

            return sCaption;
        }



        /// <summary>
        /// Returns an empty string for every requested info string.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string s;

            s = "";
            return s;
        }



        public wfIRptInterface.clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            // The 20 items appear in the same order as the body columns from OrderNumber through
            // MemoText (EntitySalesOrders is the first selected column and has no header item).
            // goGetRptFooter also emits 20 cells, so adding or removing a column here means
            // changing the body SELECT and the footer cell list as well.
            wfIRptInterface.clsRptHeader oHeader = new wfIRptInterface.clsRptHeader();

            oHeader.gAddItem("50", "Belegnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("30", "Status", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("20", "Art", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("50", "Bu-Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            // Document date, customer group and memo text are marked ctHiddenOnHTML, while they
            // are still selected in the body.
            oHeader.gAddItem("50", "Belegdatum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfRptColTypes.ctHiddenOnHTML);
            oHeader.gAddItem("50", "Kundennr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("50", "Beleggruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfRptColTypes.ctHiddenOnHTML);
            oHeader.gAddItem("50", "Kundengruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfRptColTypes.ctHiddenOnHTML);
            oHeader.gAddItem("*", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("30", "Land", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("30", "Umsatzsteuer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfRptColTypes.ctXSumFoot);
            oHeader.gAddItem("30", "WKZ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            // Netto, Steuer and Brutto are the columns that grsGetRptBody converts into the
            // internal currency. The three "Beleg" columns keep the values in the order's own
            // currency.
            oHeader.gAddItem("50", "Netto", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("50", "Steuer", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("50", "Brutto", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("30", "Wkz. Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("50", "Netto Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("50", "Steuer Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("50", "Brutto Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("250", "Memotext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfRptColTypes.ctHiddenOnHTML);

            // Appends the sales order attribute columns after the fixed ones, keyed on
            // tdSalesOrders.OrderID, and writes the matching SQL pieces into the three fields for
            // grsGetRptBody.
            ReportingTools.gAddAttributeColumns(oClientInfo, (int)PublicEnums.wfAttributeNrs.wfSalesOrderAttributes, oHeader, true, "tdSalesOrders.OrderID", ref sAttrFields, ref sAttrTables, ref sAttrGroupFields);

            //Übersetzen
            oHeader.gbTranslateDescriptions(oClientInfo);

            return oHeader;
        }



        /// <summary>
        /// Loads one page of rows (one per order tax line, through the LEFT JOIN in msTables) and
        /// then post-processes each row in place: currency conversion, choice of customer, and
        /// blanking of repeated order data.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset oRs;
            string sSql;
            string sLastOrderNumber = "";
            string sOrderNumber;
            string sCurrUnitInternal;
            double dCurrRate;
            int lPageSize;
            bool bFullLines;


            // When chkFullLines is set, every tax line of an order keeps its order-level fields.
            // Otherwise only the first line of each order shows them.
            bFullLines = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkFullLines"));
            sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo);

            //PageSize laden
            lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);


            sSql = "SELECT tdSalesOrders.OrderID AS EntitySalesOrders, tdSalesOrders.OrderNumber, ";
            // Only OrderState 3 gets the text OK. Other states yield NULL, and states at or below
            // 0 are already excluded by msGetClause.
            sSql += "CASE tdSalesOrders.OrderState WHEN 3 THEN 'OK' END AS State, ";
            sSql += "tdSalesOrders.OrderTypeInitials, ";
            // CustomerNumber, Matchcode and Country are selected as empty placeholders and filled
            // in the loop from either the c1 or the c2 hidden columns.
            sSql += "tdSalesOrders.BookingDate,tdSalesOrders.OrderDate, '' AS CustomerNumber, tdSalesOrders.SalesOrderGroup, cg.CustomerGroupDesc, '' AS Matchcode, '' AS Country, CONVERT(VARCHAR,tdSalesOrderTaxes.TaxKey) + ' (' +  CONVERT(VARCHAR,tdSalesOrderTaxes.TaxRate) + '%)', ";
            // Amounts are multiplied by -1*Sign(Fincancials), so an order type with Fincancials -1
            // keeps the stored sign and one with +1 flips it. With PriceType -1 TaxBase is treated
            // as gross: TaxBase 119 and TaxValue 19 give net 100, tax 19 and gross 119. Otherwise
            // TaxBase is net: 100 and 19 give gross 119.
            sSql += " tdSalesOrders.CurrUnit,  CASE tdSalesOrders.PriceType WHEN -1 THEN (tdSalesOrderTaxes.TaxBase-tdSalesOrderTaxes.TaxValue)*-1*Sign(tdSalesOrderTypes.Fincancials) ELSE tdSalesOrderTaxes.TaxBase*-1*Sign(tdSalesOrderTypes.Fincancials) END AS TaxBase, " +
                                                  "tdSalesOrderTaxes.TaxValue*-1*Sign(tdSalesOrderTypes.Fincancials) AS TaxValue, " +
                                                  "CASE tdSalesOrders.PriceType WHEN -1 THEN tdSalesOrderTaxes.TaxBase*-1*Sign(tdSalesOrderTypes.Fincancials) ELSE (tdSalesOrderTaxes.TaxBase+tdSalesOrderTaxes.TaxValue)*-1*Sign(tdSalesOrderTypes.Fincancials) END AS SumGross";
            // The same amounts are selected a second time under the Order aliases. The loop never
            // touches these, so they keep the order's original currency while TaxBase, TaxValue
            // and SumGross are converted.
            sSql += ", tdSalesOrders.CurrUnit AS CurrUnitOrder, " +
                                             " CASE tdSalesOrders.PriceType WHEN -1 THEN (tdSalesOrderTaxes.TaxBase-tdSalesOrderTaxes.TaxValue)*-1*Sign(tdSalesOrderTypes.Fincancials) ELSE tdSalesOrderTaxes.TaxBase*-1*Sign(tdSalesOrderTypes.Fincancials) END AS TaxBaseOrder, " +
                                             " tdSalesOrderTaxes.TaxValue*-1*Sign(tdSalesOrderTypes.Fincancials) AS TaxValueOrder, " +
                                             " CASE tdSalesOrders.PriceType WHEN -1 THEN tdSalesOrderTaxes.TaxBase*-1*Sign(tdSalesOrderTypes.Fincancials) ELSE (tdSalesOrderTaxes.TaxBase+tdSalesOrderTaxes.TaxValue)*-1*Sign(tdSalesOrderTypes.Fincancials) END AS SumGrossOrder";
            sSql += ", tdSalesOrders.MemoText";
            // Columns prefixed hidden are only helpers for the loop below and have no header item.
            sSql += ", tdSalesOrders.BookingPeriod AS hiddenBookingPeriod, tdSalesOrders.CurrRate AS hiddenCurrRate";
            sSql += ", c1.CustomerNumber AS hiddenC1Number, a1.Matchcode AS hiddenC1Matchcode, a1.Country AS hiddenC1Country";
            sSql += ", c2.CustomerNumber AS hiddenC2Number, a2.Matchcode AS hiddenC2Matchcode, a2.Country AS hiddenC2Country ";

            sSql += sAttrFields;

            // The FROM part and the WHERE clause are the same ones glGetRptPageCount uses, so the
            // page count and the paging stay consistent.
            sSql += " FROM " + msTables(oClientInfo, sParams);
            sSql += sAttrTables;
            sSql += msGetClause(oClientInfo, sParams);
            // Sorting by order number groups the tax lines of one order next to each other, which
            // the repeated-number blanking below depends on.
            sSql += " ORDER BY tdSalesOrders.OrderNumber";
            oRs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sSql);

            while (!oRs.EOF)
            {
                //Bei Fremdwährung: In interne Währung umrechnen
                if (oRs.get_Fields("CurrUnit").sValue != sCurrUnitInternal)
                {
                    // A missing exchange rate is passed as 0 to the currency conversion, together
                    // with the booking date.
                    if (DataTypeFunctions.IsDBNull(oRs.get_Fields("hiddenCurrRate").Value))
                        dCurrRate = 0;
                    else
                        dCurrRate = oRs.get_Fields("hiddenCurrRate").dValue;

                    // The fields are overwritten inside the recordset, and the caller receives the
                    // modified recordset.
                    oRs.get_Fields("TaxValue").Value = Currencies.gcCurrConvert(oClientInfo, oRs.get_Fields("TaxValue").cValue, oRs.get_Fields("BookingDate").dtValue, oRs.get_Fields("CurrUnit").sValue, dCurrRate, sCurrUnitInternal, 0, true);
                    oRs.get_Fields("TaxBase").Value = Currencies.gcCurrConvert(oClientInfo, oRs.get_Fields("TaxBase").cValue, oRs.get_Fields("BookingDate").dtValue, oRs.get_Fields("CurrUnit").sValue, dCurrRate, sCurrUnitInternal, 0, true);
                    // Gross is rebuilt from the two converted values rather than converted
                    // separately, so the displayed net plus tax equals the displayed gross.
                    oRs.get_Fields("SumGross").Value = oRs.get_Fields("TaxValue").cValue + oRs.get_Fields("TaxBase").cValue;
                    // CurrUnit is set last because the conversion calls above still need the
                    // original currency.
                    oRs.get_Fields("CurrUnit").Value = sCurrUnitInternal;
                }

                // When the order has an InvoiceTo customer (c2), its number, matchcode and country
                // are shown. Otherwise the values of the ordering customer (c1) are used.
                if (oRs.get_Item("hiddenC2Number").sValue.bIsNullOrEmpty())
                {
                    oRs.get_Item("CustomerNumber").Value = oRs.get_Item("hiddenC1Number").sValue;
                    oRs.get_Item("Matchcode").Value = oRs.get_Item("hiddenC1Matchcode").sValue;
                    oRs.get_Item("Country").Value = oRs.get_Item("hiddenC1Country").sValue;
                }
                else
                {
                    oRs.get_Item("CustomerNumber").Value = oRs.get_Item("hiddenC2Number").sValue;
                    oRs.get_Item("Matchcode").Value = oRs.get_Item("hiddenC2Matchcode").sValue;
                    oRs.get_Item("Country").Value = oRs.get_Item("hiddenC2Country").sValue;
                }

                //Bei Belegnr. gleich im 2. Datensatz Sachen ausblenden
                sOrderNumber = oRs.get_Fields("OrderNumber").sValue;
                // sOrderNumber was read before any blanking, so the comparison with the previous
                // row still works after that row's OrderNumber was cleared. For example, order A
                // with three tax lines shows its data only on the first of the three rows.
                if (sOrderNumber == sLastOrderNumber && bFullLines == false)
                {
                    oRs.get_Fields("OrderNumber").Value = "";
                    // EntitySalesOrders and BookingDate are set to 0 instead of an empty string,
                    // while the text fields are emptied.
                    oRs.get_Fields("EntitySalesOrders").Value = 0;
                    oRs.get_Fields("State").Value = "";
                    oRs.get_Fields("OrderTypeInitials").Value = "";
                    oRs.get_Fields("BookingDate").Value = 0;
                    oRs.get_Fields("CustomerNumber").Value = "";
                    oRs.get_Fields("Matchcode").Value = "";
                    oRs.get_Fields("CustomerGroupDesc").Value = "";
                    oRs.get_Fields("MemoText").Value = "";
                }
                sLastOrderNumber = sOrderNumber;
                oRs.MoveNext();
            }

            // The recordset is returned after the loop has run to EOF.
            return oRs;
        }



        /// <summary>
        /// Called repeatedly with sRepeatParam carrying state between calls. An empty value yields
        /// the grand total and sets "-1". A numeric value yields the subtotal of the next higher
        /// tax key and stores that key. When no higher key exists, it resets the parameter to empty
        /// and returns null.
        /// </summary>
        public wfIRptInterface.clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            wfIRptInterface.clsRptFooter oFooter;
            Recordset oRs;
            string sSql;
            string sClause;
            string sCurrUnitInternal;
            string sTaxKey = "";
            string sTaxRate = "";
            double dCurrRate = 0;
            Decimal dTaxValue;
            dTaxValue = default(decimal);
            Decimal dCTaxBase;
            dCTaxBase = default(decimal);


            sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo);

            // bAddWhere false makes the clause start with AND, because both footer queries already
            // contain their own WHERE with the join conditions.
            sClause = msGetClause(oClientInfo, sParams, false);

            //Steuerschlüssel zu sRepeatParam
            if (sRepeatParam.bIsNullOrEmpty())
                sRepeatParam = "-1";
            else
            {
                // The lowest distinct tax key above the previous one is found within the same
                // report filter. For example, keys 1, 3 and 9 produce the sequence total, 1, 3, 9
                // and then null. The tables are inner-joined here, so only orders with tax lines
                // count.
                sSql = "SELECT DISTINCT tdSalesOrderTaxes.TaxKey, tdSalesOrderTaxes.TaxRate FROM tdSalesOrders, tdSalesOrderTypes, tdSalesOrderTaxes WHERE (tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) AND (tdSalesOrders.OrderID=tdSalesOrderTaxes.OrderID) AND tdSalesOrderTaxes.TaxKey>";
                // On the first keyed call sRepeatParam is "-1", so keys greater than -1 are
                // searched.
                sSql += DataTypeFunctions.glCInt(sRepeatParam).ToString();
                sSql += sClause;
                sSql += " ORDER BY tdSalesOrderTaxes.TaxKey";
                oRs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
                if (oRs.EOF == true)
                {
                    sRepeatParam = "";
                    return null;
                }
                else
                {
                    sTaxKey = oRs.get_Fields("TaxKey").sValue;
                    sTaxRate = oRs.get_Fields("TaxRate").sValue;
                    sRepeatParam = sTaxKey;
                }
            }


            // Net and tax use the same PriceType and sign rules as the body SELECT, so the footer
            // sums match the body's Netto and Steuer columns.
            sSql = "SELECT tdSalesOrders.CurrUnit, "
                 + " CASE tdSalesOrders.PriceType WHEN -1 THEN (tdSalesOrderTaxes.TaxBase - tdSalesOrderTaxes.TaxValue)*-1*Sign(tdSalesOrderTypes.Fincancials) "
                 + " ELSE tdSalesOrderTaxes.TaxBase*-1*Sign(tdSalesOrderTypes.Fincancials) END AS TaxBase, " +
                  "tdSalesOrderTaxes.TaxValue*-1*Sign(tdSalesOrderTypes.Fincancials) AS TaxValue, " +
                  "tdSalesOrders.BookingDate, tdSalesOrders.CurrRate " +
                  "FROM tdSalesOrders, tdSalesOrderTypes, tdSalesOrderTaxes WHERE (tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) " +
                  "AND (tdSalesOrders.OrderID=tdSalesOrderTaxes.OrderID)";

            sSql += sClause;

            // The tax key condition is passed with sTaxKey being non-empty as its condition.
            // sTaxKey is empty only on the grand-total call.
            sSql = DataTools.gsClauseAnd(sSql, "tdSalesOrderTaxes.TaxKey=" + DataTypeFunctions.glCInt(sTaxKey), sTaxKey.bIsNotNullOrEmpty());

            oRs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);

            // Rows are summed row by row in decimal. Internal-currency amounts are added directly,
            // and foreign ones are converted with the row's booking date and rate, just as in the
            // body.
            while (!oRs.EOF)
            {
                //Bei Fremdwährung: In interne Währung umrechnen
                if (oRs.get_Fields("CurrUnit").sValue == sCurrUnitInternal)
                {
                    dTaxValue += oRs.get_Fields("TaxValue").cValue;
                    dCTaxBase += oRs.get_Fields("TaxBase").cValue;
                }
                else
                {
                    if (DataTypeFunctions.IsDBNull(oRs.get_Fields("CurrRate").Value))
                        dCurrRate = 0;
                    else
                        dCurrRate = oRs.get_Fields("CurrRate").dValue;
                    dTaxValue += Currencies.gcCurrConvert(oClientInfo, oRs.get_Fields("TaxValue").cValue, oRs.get_Fields("BookingDate").dtValue, oRs.get_Fields("CurrUnit").sValue, dCurrRate, sCurrUnitInternal, 0, true);
                    dCTaxBase += Currencies.gcCurrConvert(oClientInfo, oRs.get_Fields("TaxBase").cValue, oRs.get_Fields("BookingDate").dtValue, oRs.get_Fields("CurrUnit").sValue, dCurrRate, sCurrUnitInternal, 0, true);
                }
                oRs.MoveNext();
            }
            // The 20 footer cells line up with the 20 header items. The label sits under
            // Kurzbezeichnung, the internal currency under WKZ, and the sums under Netto, Steuer
            // and Brutto. The "Beleg" columns stay empty because mixed order currencies cannot be
            // summed.
            oFooter = new wfIRptInterface.clsRptFooter();
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            // An empty tax key means the grand-total call, labelled Gesamt. Otherwise the label
            // names the key and rate.
            if (sTaxKey.bIsNullOrEmpty())
                oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamt"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            else
                oFooter.gAddItem("(" + Dictionary.gsTranslate(oClientInfo, "davon mit Steuerschlüssel") + " " + sTaxKey + "/" + sTaxRate + "%)", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem(sCurrUnitInternal, PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oFooter.gAddItem(StringFunctions.Format(dCTaxBase, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem(StringFunctions.Format(dTaxValue, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            // Gross is computed as net plus tax from the two sums, matching how the body builds
            // SumGross.
            oFooter.gAddItem(StringFunctions.Format((dCTaxBase + dTaxValue), "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            return oFooter;
        }



        /// <summary>
        /// No group footers are produced, whatever group value is passed.
        /// </summary>
        public wfIRptInterface.clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }



        /// <summary>
        /// Counts rows over the same joins and filter as the body, so there is one row per order
        /// tax line, and turns the count into pages.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            Recordset oRs;
            string sSql;
            int lRecordCount;
            int lPageSize;
            int lPageCount;

            //RecordCount ermitteln
            sSql = "SELECT COUNT(*) FROM " + msTables(oClientInfo, sParams);
            sSql += msGetClause(oClientInfo, sParams);
            oRs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
            lRecordCount = oRs.get_Fields(0).lValue;
            if (lRecordCount > 0)
            {
                //PageSize laden
                lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

                // This is ceiling division: 101 rows with a page size of 50 give (100/50)+1 = 3
                // pages, and exactly 100 rows give (99/50)+1 = 2.
                lPageCount = ((lRecordCount - 1) / lPageSize) + 1;
                return lPageCount;
            }
            else
                return 0;
        }



        /// <summary>
        /// Builds the shared filter. With bAddWhere it starts with WHERE (body and count). Without
        /// it, it starts with AND, to be appended to a query that already has a WHERE (footer). The
        /// first condition is always the Fincancials check, so the later parts can safely be
        /// appended with AND.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams, bool bAddWhere = true)
        {
            string sClause;
            string sOrderNrFrom;
            string sOrderNrTo;
            string sBookingDateFrom;
            string sBookingDateTo;
            string sOrderDateFrom;
            string sOrderDateTo;
            string sNumberRange;
            int lDivisionNr;
            bool bShowAllDivisions;

            // Order types with Fincancials 0 are excluded, since the -1*Sign(Fincancials) factor
            // would turn all their amounts into 0.
            if (bAddWhere == true)
                sClause = " WHERE ";
            else
                sClause = " AND ";

            //Faktisch?
            sClause += " tdSalesOrderTypes.Fincancials <> 0 ";

            //Buchungsperiode
            sClause += " AND tdSalesOrders.BookingPeriod/1000=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboYear")).ToString();

            //'... ohne Abbrecher
            sClause += " AND OrderState>0 ";

            //Nummernkreis
            sNumberRange = XmlFunctions.gsGetXMLText(sParams, "cboNumberRange");
            // The number range is compared on the order type, while the caption and the division
            // check look it up in tdOrderNumberRanges.
            sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrderTypes.NumberRange=" + DataTools.gsStr2Sql(sNumberRange));

            //Vertriebsauftragsgruppe
            string argsContentTable = "txtSalesOrderGroupNameExt:tdSalesOrders.SalesOrderGroup='$1'";
            // The order group condition is built from the XML parameter through a template in
            // which $1 takes the parameter value.
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(argsContentTable, sParams));

            //nach Division auswerten?
            bShowAllDivisions = !DataMethods.gbGetDBValue(oClientInfo, "IncludeDivision", "tdOrderNumberRanges", "OrderType=0 AND NumberRange=" + DataTools.gsStr2Sql(sNumberRange));

            // Division filtering follows the same IncludeDivision lookup as gsGetRptCaption, so
            // the caption text and the rows agree.
            if (bShowAllDivisions == false)
            {
                sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
                lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
            }

            //BelegnrFrom
            sOrderNrFrom = XmlFunctions.gsGetXMLText(sParams, "txtOrderNrFromExt");

            //BelegnrTo
            sOrderNrTo = XmlFunctions.gsGetXMLText(sParams, "txtOrderNrToExt");

            //Belegnr VON einschließlich
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "InvoiceJournalInfoIncludeFromNumber", false, 0, 0))
            { sClause = DataTools.gsClauseAnd(sClause, "OrderNumber>=" + sOrderNrFrom.gs2Sql(), sOrderNrFrom.bIsNotNullOrEmpty()); }
            else
                sClause = DataTools.gsClauseAnd(sClause, "OrderNumber>" + sOrderNrFrom.gs2Sql(), sOrderNrFrom.bIsNotNullOrEmpty());

            //Buchungsdatum von
            sBookingDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateFrom");
            sBookingDateTo = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateTo");
            // Each date bound is added only when its text passes IsDate, so blank or unparsable
            // dates leave that side of the range open.
            sClause = DataTools.gsClauseAnd(sClause, "BookingDate>=" + DataTools.gsDate2Sql(sBookingDateFrom), DataTypeFunctions.IsDate(sBookingDateFrom));
            sClause = DataTools.gsClauseAnd(sClause, "BookingDate<=" + DataTools.gsDate2Sql(sBookingDateTo), DataTypeFunctions.IsDate(sBookingDateTo));

            //Auftragsdatum von
            sOrderDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtOrderDateFrom");
            sOrderDateTo = XmlFunctions.gsGetXMLText(sParams, "txtOrderDateTo");
            sClause = DataTools.gsClauseAnd(sClause, "OrderDate>=" + DataTools.gsDate2Sql(sOrderDateFrom), DataTypeFunctions.IsDate(sOrderDateFrom));
            sClause = DataTools.gsClauseAnd(sClause, "OrderDate<=" + DataTools.gsDate2Sql(sOrderDateTo), DataTypeFunctions.IsDate(sOrderDateTo));

            //BelegnrTo
            sClause = DataTools.gsClauseAnd(sClause, "OrderNumber<=" + sOrderNrTo.gs2Sql(), sOrderNrTo.bIsNotNullOrEmpty());

            //Attribute
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsGetXMLText(sParams, "AttributeClause"));




            // The free-form attribute clause from the parameters is appended last, unchanged.
            return sClause;
        }



        /// <summary>
        /// Every report join apart from the order type is a LEFT JOIN, so an order without tax
        /// lines or customers still yields one row with NULL amounts. c1 is the ordering customer
        /// (CustomerID) and c2 the InvoiceTo customer, each with its own address for matchcode and
        /// country.
        /// </summary>
        private string msTables(ClientInfo oClientInfo, string sParams)
        {
            string sTables = "";


            sTables = " tdSalesOrders " +
                               " INNER JOIN tdSalesOrderTypes ON tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType " +
                               " LEFT JOIN tdSalesOrderTaxes ON tdSalesOrders.OrderID=tdSalesOrderTaxes.OrderID " +
                               " LEFT JOIN tdCustomerGroups cg ON tdSalesOrders.CustomerGroup=cg.CustomerGroupName " +
                               " LEFT JOIN tdCustomers c1 ON tdSalesOrders.CustomerID=c1.CustomerID " +
                               " LEFT JOIN tdAddresses a1 ON c1.AddressID=a1.AddressID " +
                               " LEFT JOIN tdCustomers c2 ON tdSalesOrders.InvoiceTo=c2.CustomerID " +
                               " LEFT JOIN tdAddresses a2 ON c2.AddressID=a2.AddressID";

            return sTables;
        }
    }

}
