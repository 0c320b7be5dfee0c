/*
 * Produces a paged report of charge (batch) stock with expiration dates, either per warehouse or
 * summed across warehouses, with each row valued by a price column chosen in the parameters. All
 * report inputs arrive as one XML string, sParams, and every method reads the fields it needs from
 * it. glGetRptPageCount counts the result groups, grsGetRptBody loads one page and fills in the
 * display columns, and the two footer methods total the stock value through mcGetSum. These three
 * methods each build the same join text and share msGetClause for filtering, so a change to a join
 * or a filter in one of them must be made in the others too.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.TalsaLor.Base.ProductUnits;


namespace dorrador.TalsaLor.Reporting.StockInfo {
    /// <summary>
    /// Implements the report interface; the class holds no fields, so each call rebuilds its SQL
    /// from sParams and the client context.
    /// </summary>
    public class WarehouseExpiration : wfIRptInterface.IRptInterface {

        /// <summary>
        /// The caption is the dictionary translation of a fixed German key, whatever the
        /// parameters.
        /// </summary>
        public string gsGetRptCaption(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)


        {
            return Dictionary.gsTranslate(oClientInfo, "Chargen-Lagerablaufliste");
        }

        /// <summary>
        /// Only the group header info string is produced; every other kind of info string returns
        /// an empty string.
        /// </summary>
        public string gsGetRptInfoString(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)


        {
            string sRetVal = "";

            // RptGroupValue holds the warehouse ID of the group. In warehouse-summary mode the
            // body selects it as the constant 0, so no header text is produced there.
            if (nInfoString == wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader) {
                if (DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")) == 0)
                    return "";
                else {
                    string sWarehouseText;
                    // The warehouse description is looked up by ID. The "$EntityWarehouses$"
                    // prefix is placed in front of the translated label and that description.
                    sWarehouseText = DataMethods.gsGetDBValue(oClientInfo, "WarehouseDesc", "tdWarehouses", "WarehouseID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")), "");
                    sRetVal = "$EntityWarehouses$" +Dictionary.gsTranslate(oClientInfo, "Lagerort") + ": " + sWarehouseText;
                }
            }
            return sRetVal;
        }

        /// <summary>
        /// Defines ten columns. In order, they match the ten selected body columns that are neither
        /// RptGroupValue, EntityProducts nor named HIDDEN*.
        /// </summary>
        public clsRptHeader goGetRptHeader(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)


        {
            clsRptHeader oRetVal = new clsRptHeader();

            oRetVal.gAddItem("70", "Artikelnummer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRetVal.gAddItem("*", "Kurzbezeichnung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            // The manufacturer number and product group columns take two extra arguments that no
            // other column passes.
            oRetVal.gAddItem("40", "Herstellernr.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oRetVal.gAddItem("100", "Artikelgruppe", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oRetVal.gAddItem("250", "Charge", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRetVal.gAddItem("100", "Verfallsdatum", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRetVal.gAddItem("50", "Menge", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRetVal.gAddItem("35", "LME", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRetVal.gAddItem("80", "Wert", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRetVal.gAddItem("100", "Lagerwert", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            // Headers are given as German dictionary keys and are translated in one step after all
            // of them have been added.
            oRetVal.gbTranslateDescriptions(oClientInfo);

            return oRetVal;
        }

        /// <summary>
        /// Loads page lPage of the report rows, then post-processes a copy so that the quantity,
        /// unit and value columns hold display text.
        /// </summary>
        public Recordset grsGetRptBody(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, int lPage)


        {
            int lPageSize;
            int lPrevProduct = 0;
            Recordset rs;
            Recordset rsRetVal;
            string sUnit, sSelect, sFrom, sClause, sGroupBy, sOrderBy, sFieldFilter = "";
            decimal cQuantity;
            cQuantity = default(decimal);
            string sValuationType;
            int lPrevGroupValue = 0;
            bool bAllDivisions;
            // When set, the rows are not split by warehouse: the quantities of all warehouses are
            // summed per product and charge.
            bool bWarehouseSummary = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkSumWarehouses", ""));

            lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            sValuationType = XmlFunctions.gsGetXMLText(sParams, "cboValuationType", "");
            // The division flag counts as set only for the exact text "-1".
            bAllDivisions = XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "") == "-1";

            // sFieldFilter is later appended directly after an alias prefix such as "psi1.", so it
            // must stay a single condition. It selects either the division-0 stock info or the
            // stock info of the client's own division.
            if (bAllDivisions)
                sFieldFilter = DataTools.gsClauseAnd(sFieldFilter, "DivisionNr=0");
            else
                sFieldFilter = DataTools.gsClauseAnd(sFieldFilter, "DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);

            // 0 hides groups whose summed stock is zero, -2 keeps only positive sums, and any
            // other value shows every group.
            int showZeroItems; showZeroItems = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboShowZeroStock", ""));
            string sSingleValue;

            // Maps the valuation code to a price column of tdProductStockInfo, for example "2" to
            // AverageStockPrice. The same mapping appears in mcGetSum and must stay identical, or
            // the row values and the footer totals will use different prices.
            switch (sValuationType) {
                 case "0":
                    sSingleValue = "ValuationPrice";
                    break;
                 case "2":
                    sSingleValue = "AverageStockPrice";
                    break;
                 case "3":
                    sSingleValue = "LastPurchasePrice";
                    break;
                 case "4":
                    sSingleValue = "AveragePurchasePrice";
                    break;
                 case "1":
                    sSingleValue = "MeanPurchasePrice";
                    break;
                case "5":
                    sSingleValue = "CalcPurchasePrice";
                    break;
                 case "6":
                    sSingleValue = "CalcPurchasePrice2";
                    break;
                 default:
                     sSingleValue = "";
                    break;
            }

            // Both branches select the same column list and differ only in RptGroupValue (the
            // constant 0 or the warehouse ID). The empty WarehouseQuantity, WarehouseUnit,
            // SingleValue and Value columns are placeholders filled in the loop below. The unit
            // price is taken from the variant's stock info (psi) when p.VariantPrices is -1 and
            // falls back to the product-level info (psi1); otherwise psi1 is used. HIDDENSumValue
            // is that price times the summed warehouse quantity.
            if (bWarehouseSummary)
                sSelect = "0 AS RptGroupValue,"
                    + "p.ProductID AS EntityProducts,"
                    + "p.ProductNumber,"
                    + "p.Matchcode,"
                    + "MIN(p.ManufacturerNumber),"
                    + "MIN(pg.ProductGroupDesc),"
                    + "ISNULL(pv.VariantDesc,c.ChargeNumber), "
                    + "c.ExpirationDate, "
                    + "'' AS WarehouseQuantity, "
                    + "SUM(sw.WarehouseQuantity) AS HIDDENWarehouseQuantity, "
                    + "'' AS WarehouseUnit, "
                    + "case when p.VariantPrices=-1 then isnull(psi." + sSingleValue + ",psi1." + sSingleValue + ") else psi1."  + sSingleValue + " end as HIDDENSingleValue,"
                    + "case when p.VariantPrices=-1 then (isnull(psi." + sSingleValue + ",psi1." + sSingleValue + ") * SUM(sw.WarehouseQuantity)) else (psi1." + sSingleValue + " * SUM(sw.WarehouseQuantity)) end as HIDDENSumValue,"
                    + "cast('' as nvarchar(50)) AS SingleValue, "
                    + "cast('' as nvarchar(50)) AS Value, "
                    + "p.BaseUnit AS HIDDENBaseUnit, "
                    + "p.StockUnit AS HIDDENStockUnit";
                    
            else
                sSelect = "w.WarehouseID AS RptGroupValue,"
                    + "p.ProductID AS EntityProducts,"
                    + "p.ProductNumber,"
                    + "p.Matchcode,"
                    + "MIN(p.ManufacturerNumber),"
                    + "MIN(pg.ProductGroupDesc),"
                    + "ISNULL(pv.VariantDesc,c.ChargeNumber), "
                    + "c.ExpirationDate, "
                    + "'' AS WarehouseQuantity, "
                    + "SUM(sw.WarehouseQuantity) AS HIDDENWarehouseQuantity, "
                    + "'' AS WarehouseUnit, "
                    + "case when p.VariantPrices=-1 then isnull(psi." + sSingleValue + ",psi1." + sSingleValue + ") else psi1." + sSingleValue + " end as HIDDENSingleValue,"
                    + "case when p.VariantPrices=-1 then (isnull(psi." + sSingleValue + ",psi1." + sSingleValue + ") * SUM(sw.WarehouseQuantity)) else (psi1." + sSingleValue + " * SUM(sw.WarehouseQuantity)) end as HIDDENSumValue,"
                    + "cast('' as nvarchar(50)) AS SingleValue, "
                    + "cast('' as nvarchar(50)) AS Value, "
                    + "p.BaseUnit AS HIDDENBaseUnit, "
                    + "p.StockUnit AS HIDDENStockUnit";

            // Starts from the charges and joins the products to them.
            sFrom = "tdCharges as c INNER JOIN tdProducts p";
            // A charge is matched to stock only through a dimension combination whose dimension
            // type is flagged IsCharge, where dc.VariantID equals the stock row's variant. psi1 is
            // the variant-0 stock info for the division filter. The left-joined variant and psi
            // pair supplies variant-level prices by way of MainVariantID and may be null.
            sFrom = sFrom + " on c.ProductID = p.ProductID"
                    + " inner join tdProductDimensions as pd"
                    + " on pd.ProductID = p.ProductID"
                    + "     inner join tdDimensionCombinations as dc"
                    + "         inner join tdDimensions as d"
                    + "             inner join tdDimensionTypes as dt"
                    + "             on d.DimensionType = dt.DimensionTypeID"
                    + "             and (dt.IsCharge = '-1')"
                    + "         on dc.DimensionID = d.DimensionID"
                    + "     on dc.DimensionValueID = c.ChargeID"
                    + "     and dc.DimensionID = pd.DimensionID"
                    + " "
                    + " INNER JOIN tdStockMain sm"
                    + "       INNER JOIN tdStockWarehouses sw"
                    + "           INNER JOIN tdWarehouses w ON sw.WarehouseID = w.WarehouseID"
                    + "       ON sm.StockMainID = sw.StockMainID"
                    + " "
                    + "       INNER JOIN tdProductStockInfo psi1"
                    + "       ON sm.ProductID = psi1.ProductID"
                    + "           AND psi1.VariantID=0"
                    + "           AND psi1." + sFieldFilter
                    + " ON p.ProductID = sm.ProductID"
                    + " and dc.VariantID = sw.VariantID"
                    + " LEFT JOIN tdProductGroups pg ON p.ProductGroup=pg.ProductGroupName "
                    + "   LEFT OUTER JOIN tdProductVariants pv "
                    + "       inner JOIN tdProductStockInfo psi     "
                    + "               ON pv.ProductID = psi.ProductID"
                    + "               AND pv.MainVariantID = psi.VariantID"
                    + "       ON sw.VariantID = pv.VariantID "
                    + "           AND sm.ProductID=pv.ProductID "
                    + "           AND psi." + sFieldFilter;



            // With no fixed warehouse ID passed, msGetClause applies the warehouse range from the
            // parameters.
            sClause = msGetClause(oClientInfo, sParams);
            // Every non-aggregated column of the select has to appear here. In summary mode the
            // warehouse is left out, so the quantities of all warehouses are added together.
            if (bWarehouseSummary)
                sGroupBy = " ";
            else
                sGroupBy = "w.WarehouseID, ";
            sGroupBy += "p.ProductID, p.ProductNumber, p.Matchcode, "
                        + "pv.VariantDesc, c.ChargeNumber, c.ExpirationDate, p.VariantPrices, ";
                        
            // The price columns are grouped because the select uses them outside an aggregate.
            if (sValuationType != "single")
                sGroupBy = sGroupBy + "psi."  + sSingleValue + ", psi1." + sSingleValue + ", ";

            sGroupBy += "p.BaseUnit, p.StockUnit ";
            // WarehouseDesc is grouped so that it can be used in ORDER BY below.
            if (!bWarehouseSummary)
                sGroupBy += ", w.WarehouseDesc";

            // The HAVING part is appended to the GROUP BY text, so it filters the summed
            // sm.quantity of each group and not single rows.
            switch (showZeroItems) {
                case 0:

                    sGroupBy += " HAVING (SUM(sm.quantity) <> 0) ";
                    break;
                case -2:

                    sGroupBy += " HAVING (SUM(sm.quantity) > 0) ";
                    break;
                default:
                    break;

            }

            // In per-warehouse mode the rows are sorted by warehouse description first. This keeps
            // each warehouse's rows together, which the group handling in the loop below depends
            // on. The user's cboOrder text is appended after it.
            if (bWarehouseSummary)
                sOrderBy = " ";
            else
                sOrderBy = " w.WarehouseDesc, ";
            sOrderBy += XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");




            // Only one page of rows is fetched, with the reporting page size read above.
            rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sSelect, sFrom, sClause, sGroupBy, sOrderBy, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // The rows are edited on a copy, and that copy is what the method returns.
            rsRetVal = DataTools.grsCopyRecordset(rs);
            while (!(rsRetVal.EOF)) {
                // The stock unit is used when the product has one, and the base unit otherwise.
                if (DataTypeFunctions.gsCStr(rsRetVal.get_Fields("HIDDENStockUnit")).bIsNullOrEmpty())
                    sUnit = rsRetVal.get_Fields("HIDDENBaseUnit").sValue;
                else
                    sUnit = rsRetVal.get_Fields("HIDDENStockUnit").sValue;

                // Converts the summed quantity into sUnit and writes the result into cQuantity by
                // reference. cQuantity is declared once outside the loop and reused for every row.
                ProductUnit.gbConvertToTargetUnit(oClientInfo, rsRetVal.get_Fields("HIDDENWarehouseQuantity").cValue, sUnit, rsRetVal.get_Fields("EntityProducts").lValue, ref cQuantity);

                // The display columns receive the chosen unit and the quantity formatted for that
                // product and unit.
                rsRetVal.get_Fields("WarehouseUnit").Value = sUnit;
                rsRetVal.get_Item("WarehouseQuantity").Value = ProductUnit.gsFormatUnit(oClientInfo, rsRetVal.get_Fields("EntityProducts").lValue, sUnit, cQuantity);

                // Shows product number and matchcode only on the first of adjacent rows that share
                // a product inside one group. For example, rows (W1,P5),(W1,P5),(W2,P5) show P5 on
                // rows 1 and 3; row 2 is blanked because its group and product match the row
                // before. The comparison covers adjacent rows only, and the tracking starts again
                // on every page.
                if (lPrevGroupValue != rsRetVal.get_Fields("RptGroupValue").lValue)
                    lPrevProduct = rsRetVal.get_Fields("EntityProducts").lValue;
                else if (lPrevProduct == rsRetVal.get_Fields("EntityProducts").lValue) {
                    // EntityProducts is also set to 0, together with the two text columns.
                    rsRetVal.get_Fields("EntityProducts").Value = 0;
                    rsRetVal.get_Fields("ProductNumber").Value = "";
                    rsRetVal.get_Fields("Matchcode").Value = "";
                } else
                    lPrevProduct = rsRetVal.get_Fields("EntityProducts").lValue;

                // The unit price and the total value are formatted with four decimals into the
                // visible columns.
                rsRetVal.get_Fields("SingleValue").Value = DataTypeFunctions.gsFormatNumber(rsRetVal.get_Fields("HIDDENSingleValue").sValue, 4);
                rsRetVal.get_Fields("Value").Value = DataTypeFunctions.gsFormatNumber(rsRetVal.get_Fields("HIDDENSumValue").cValue, 4);
                // The group value is saved after the product check, so the next row is compared
                // against this one.
                lPrevGroupValue = rsRetVal.get_Fields("RptGroupValue").lValue;
                rsRetVal.MoveNext();

            }



            return rsRetVal;
        }

        /// <summary>
        /// The grand total is the summed value over all warehouses and rows that match the filters.
        /// </summary>
        public clsRptFooter goGetRptFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)


        {
            decimal cValue;
            clsRptFooter oRetVal;

            // Passing 0 as the warehouse leaves the fixed-warehouse filter off in msGetClause.
            cValue = mcGetSum(oClientInfo, sParams, 0);

            oRetVal = new clsRptFooter();

            // Eight empty cells (i from 0 to 7) plus the label and the sum make ten cells,
            // matching the ten header columns. This puts the label under the unit price column and
            // the sum under the value column.
            for (int i = 0; i <= 7; i++)
                oRetVal.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            oRetVal.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRetVal.gAddItem(DataTypeFunctions.gsFormatNumber(cValue, 4), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            return oRetVal;
        }

        /// <summary>
        /// Returns one value total per warehouse group.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)

        {
            decimal cValue;
            clsRptFooter oRetVal;

            // A group value of 0 (summary mode or a missing value) gets no group footer.
            if (DataTypeFunctions.glCInt(vntGroupValue) == 0) return null;

            // The warehouse ID is passed as lFixWarehouseID, which limits the sum to that single
            // warehouse.
            cValue = mcGetSum(oClientInfo, sParams, DataTypeFunctions.glCInt(vntGroupValue));

            oRetVal = new clsRptFooter();

            for (int i = 0; i <= 7; i++)
                oRetVal.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            oRetVal.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRetVal.gAddItem(DataTypeFunctions.gsFormatNumber(cValue, 4), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            return oRetVal;

        }

        /// <summary>
        /// Counts the rows the body query would group and turns that count into a number of pages.
        /// </summary>
        public int glGetRptPageCount(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)

        {
            int lRecordCount, lPageSize;
            string sFrom, sSelect, sClause, sGroupBy;
            bool bAllDivisions;
            // The division filter, the joins and the zero-stock HAVING below repeat those of
            // grsGetRptBody so that the count matches the body.
            bool bWarehouseSummary = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkSumWarehouses", ""));
            int showZeroItems;
            string sFieldFilter = "";

            showZeroItems = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboShowZeroStock", ""));

            bAllDivisions = XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "") == "-1";

            if (bAllDivisions)
                sFieldFilter = DataTools.gsClauseAnd(sFieldFilter, "DivisionNr=0");
            else
                sFieldFilter = DataTools.gsClauseAnd(sFieldFilter, "DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);


            // Only the key columns are selected, since the query is used only to count groups.
            if (bWarehouseSummary)
                sSelect = "p.ProductID";
            else
                sSelect = "p.ProductID,w.WarehouseID";

            sFrom = "tdCharges as c INNER JOIN tdProducts p";
            sFrom = sFrom + " on c.ProductID = p.ProductID"
                    + " inner join tdProductDimensions as pd"
                    + " on pd.ProductID = p.ProductID"
                    + "     inner join tdDimensionCombinations as dc"
                    + "         inner join tdDimensions as d"
                    + "             inner join tdDimensionTypes as dt"
                    + "             on d.DimensionType = dt.DimensionTypeID"
                    + "             and (dt.IsCharge = '-1')"
                    + "         on dc.DimensionID = d.DimensionID"
                    + "     on dc.DimensionValueID = c.ChargeID"
                    + "     and dc.DimensionID = pd.DimensionID"
                    + " INNER JOIN tdStockMain sm"
                    + "       INNER JOIN tdStockWarehouses sw"
                    + "           INNER JOIN tdWarehouses w ON sw.WarehouseID = w.WarehouseID"
                    + "       ON sm.StockMainID = sw.StockMainID"
                    + "       INNER JOIN tdProductStockInfo psi1"
                    + "       ON sm.ProductID = psi1.ProductID"
                    + "           AND psi1.VariantID=0"
                    + "           AND psi1." + sFieldFilter
                    + " ON p.ProductID = sm.ProductID"
                    + " and dc.VariantID = sw.VariantID"
                    + "   LEFT OUTER JOIN tdProductVariants pv "
                    + "       inner JOIN tdProductStockInfo psi     "
                    + "               ON pv.ProductID = psi.ProductID"
                    + "               AND pv.MainVariantID = psi.VariantID"
                    + "       ON sw.VariantID = pv.VariantID "
                    + "           AND sm.ProductID=pv.ProductID "
                    + "           AND psi." + sFieldFilter;

            sClause = msGetClause(oClientInfo, sParams);
            if (bWarehouseSummary)
                sGroupBy = "p.ProductID";
            else
                sGroupBy = "p.ProductID,w.WarehouseID";

            // The variant ID is added to every grouping.
            sGroupBy = sGroupBy + ",PV.VariantID";

            switch (showZeroItems) {
                case 0:

                    sGroupBy += " HAVING (SUM(sm.quantity) <> 0) ";
                    break;
                case -2:

                    sGroupBy += " HAVING (SUM(sm.quantity) > 0) ";
                    break;
                default:
                    break;

            }


            // A full SELECT is assembled and wrapped as a derived table aliased temp, so
            // glGetDBCount counts the grouped rows rather than the underlying stock rows.
            sSelect = "SELECT " + sSelect + " FROM " + sFrom + BasicFunctions.IIf(sClause.bIsNullOrEmpty(), "", " WHERE " + sClause) + " GROUP BY " + sGroupBy;
            sSelect = "(" + sSelect + ") as temp";

            // No clause is passed here, because all filtering is already inside the derived table.
            lRecordCount = DataMethods.glGetDBCount(oClientInfo, sSelect, "", "*");
            if (lRecordCount > 0) {
                lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Ceiling division: with 101 rows and a page size of 50 this gives (101-1)/50+1 =
                // 3 pages. With 0 rows the result is 0.
                return ((lRecordCount - 1) / lPageSize + 1);
            } else
                return 0;
        }

        /// <summary>
        /// Builds the shared WHERE text from the parameters, then lets handlers of the ReportClause
        /// event rewrite it. A nonzero lFixWarehouseID replaces the warehouse range filters with
        /// that one warehouse.
        /// </summary>
        private string msGetClause(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, int lFixWarehouseID = 0)

        {
            string sClause = "";
            string sField;
            string sProductGroup;
            string sProductGroupTree;
            bool bAllWarehouses;
            DynamicObject oParams=new DynamicObject();
            string sReportName;

            // The upper expiration bound is exclusive (<), unlike the lower one.
            sField = "txtExpirationDateFrom:c.ExpirationDate>=$Date$;txtExpirationDateTo:c.ExpirationDate<$DateAdd$";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sField, sParams));

            // The fixed warehouse takes precedence over both forms of the warehouse range filter.
            if (lFixWarehouseID != 0)
                sClause = DataTools.gsClauseAnd(sClause, "w.WarehouseID=" + lFixWarehouseID);
            else if (XmlFunctions.gsGetXMLText(sParams, "chkSubWarehouses", "") == "-1") {
                string sTmpClause = "";
                Recordset rs;
                FastString os = new FastString();
                bool bFirstPass = false;
                bool bOnlyWarehouse = false;

                sField = "txtWarehouseFromExt:w.WarehouseDesc>='$1';txtWarehouseToExt:w.WarehouseDesc<='$1'";
                sTmpClause = DataTools.gsClauseAnd(sTmpClause, XmlFunctions.gsBuildClauseFromXML(sField, sParams));
                // When neither range bound is given, no warehouse filter is added at all.
                if (sTmpClause.bIsNotNullOrEmpty()) {
                    rs = DataMethods.grsGetDBRecordset(oClientInfo, "WarehouseID", "tdWarehouses as w", sTmpClause, "", "");
                    // A single matched warehouse that is top-level (ParentID 0 or its own ID) is
                    // filtered together with every warehouse whose MainParentID points to it, so
                    // the tree is not walked.
                    if (rs.RecordCount == 1) {
                        int lParentID = DataMethods.glGetDBValue(oClientInfo, "ParentID", "tdWarehouses", "WarehouseID=" + rs.get_Item(0).lValue, 0);
                        if (lParentID == 0 || lParentID == rs.get_Item(0).lValue) {
                            sClause = DataTools.gsClauseAnd(sClause, "(w.WarehouseID=" + rs.get_Item(0).lValue + " OR w.MainParentID=" + rs.get_Item(0).lValue + ")");
                            bOnlyWarehouse = true;
                        }
                    }
                    // Otherwise each matched warehouse and its descendants, found recursively, are
                    // collected into a comma-separated list for an IN clause. bFirstPass only
                    // prevents a leading comma.
                    if (!bOnlyWarehouse) {
                        while ((rs.EOF == false)) {
                            if (bFirstPass)
                                os.bAppend(",");
                            else
                                bFirstPass = true;
                            os.bAppend(rs.get_Item("WarehouseID").sValue);
                            mGetSubWarehouses(oClientInfo, rs.get_Item("WarehouseID").lValue, os);
                            rs.MoveNext();
                        }
                        sClause = DataTools.gsClauseAnd(sClause, "w.WarehouseID in (" + os.sString + ")");
                    }
                }
            } else {
                // Without sub-warehouses, the description range is applied directly to
                // w.WarehouseDesc.
                sField = "txtWarehouseFromExt:w.WarehouseDesc>='$1';txtWarehouseToExt:w.WarehouseDesc<='$1'";
                sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sField, sParams));
            }

            sField = "txtProductFromExt:p.ProductNumber>='$1';txtProductToExt:p.ProductNumber<='$1';txtMatchcodeFrom:p.Matchcode>='$1';txtMatchcodeTo:p.Matchcode<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sField, sParams));

            sProductGroup = XmlFunctions.gsGetXMLText(sParams, "cboProductGroup", "");
            // An empty product group applies no group filter.
            if (sProductGroup.bIsNotNullOrEmpty()) {
                // Without the sub-group flag only the exact group matches. With the flag, every
                // group whose ProductGroupTree starts with the selected group's tree value
                // matches. If that tree value is empty, the filter falls back to the exact group.
                if (XmlFunctions.gsGetXMLText(sParams, "chkSubProductGroups", "").bIsNullOrEmpty())
                    sClause = DataTools.gsClauseAnd(sClause, "p.ProductGroup=" + sProductGroup.gs2Sql());
                else {
                    sProductGroupTree = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + sProductGroup.gs2Sql(), "");
                    if (sProductGroupTree.bIsNotNullOrEmpty())
                        sClause = DataTools.gsClauseAnd(sClause, "p.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + (sProductGroupTree + "%").gs2Sql() + ")");
                    else
                        sClause = DataTools.gsClauseAnd(sClause, "p.ProductGroup=" + sProductGroup.gs2Sql());
                }
            }

            // Unless all warehouses are requested, the warehouse, or its MainParentID, has to be
            // assigned to the client's division in tdWarehouseDivisions.
            bAllWarehouses = XmlFunctions.gsGetXMLText(sParams, "chkAllWarehouses", "") == "-1";
            if (!bAllWarehouses)
                sClause = DataTools.gsClauseAnd(sClause, " EXISTS(SELECT wd.DivisionID FROM tdWarehouseDivisions wd " +
                    " WHERE wd.DivisionID=" + oClientInfo.oClientProperties.lDivisionNr + "   AND (wd.WarehouseID=w.WarehouseID OR wd.WarehouseID=w.MainParentID))");


            // Parameters and clause are passed to the event in a DynamicObject.
            oParams.set_Prop("Params", sParams);
            oParams.set_Prop("Clause", sClause);



            sReportName = XmlFunctions.gsGetXMLText(sParams, "Report", "");

            // The report name from the parameters is passed with the ReportClause event.
            SysEvents.gbRaiseAfterEventObject(oClientInfo,"ReportClause",sReportName, "", oParams);


            // The Clause property as it stands after the event replaces the local clause; it reads
            // as empty if the property is missing.
            sClause= oParams.get_sProp("Clause", "");

            return sClause;
        }

        /// <summary>
        /// Returns SUM(quantity times unit price) over the same joins and filters as the body, for
        /// one warehouse or, with 0, for all.
        /// </summary>
        private decimal mcGetSum(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, int lWarehouse)

        {
            string sValuationType = "";
            string sSelect = "";
            string sFrom;
            string sClause;
            decimal cRetVal;
            bool bAllDivisions;
            string sFieldFilter = "";
            int showZeroItems;

            sValuationType = XmlFunctions.gsGetXMLText(sParams, "cboValuationType", "");

            bAllDivisions = XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "") == "-1";

            if (bAllDivisions)
                sFieldFilter = DataTools.gsClauseAnd(sFieldFilter, "DivisionNr=0");
            else
                sFieldFilter = DataTools.gsClauseAnd(sFieldFilter, "DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);


            // Must map codes to price columns exactly as grsGetRptBody does. The same
            // sValuationType variable is overwritten with the column name.
            switch (sValuationType) {
                 case "0":
                    sValuationType = "ValuationPrice";
                    break;
                 case "2":
                    sValuationType = "AverageStockPrice";
                    break;
                 case "3":
                    sValuationType = "LastPurchasePrice";
                    break;
                 case "4":
                    sValuationType = "AveragePurchasePrice";
                    break;
                 case "1":
                    sValuationType = "MeanPurchasePrice";
                    break;
                case "5":
                    sValuationType = "CalcPurchasePrice";
                    break;
                 case "6":
                    sValuationType = "CalcPurchasePrice2";
                    break;
                 default:
                     sValuationType = "";
                    break;
            }

            sSelect += "SUM(sw.WarehouseQuantity * ";


            // The price choice between variant-level psi and product-level psi1 repeats the body's
            // HIDDENSingleValue expression, so the totals agree with the row values.
            sSelect = sSelect + "case when p.VariantPrices=-1 then isnull(psi." + sValuationType + ",psi1." + sValuationType + ") else psi1." + sValuationType + " end";

            sSelect += ")";

            sFrom = "tdCharges as c INNER JOIN tdProducts p";
            sFrom = sFrom + " on c.ProductID = p.ProductID"
                    + " inner join tdProductDimensions as pd"
                    + " on pd.ProductID = p.ProductID"
                    + "     inner join tdDimensionCombinations as dc"
                    + "         inner join tdDimensions as d"
                    + "             inner join tdDimensionTypes as dt"
                    + "             on d.DimensionType = dt.DimensionTypeID"
                    + "             and (dt.IsCharge = '-1')"
                    + "         on dc.DimensionID = d.DimensionID"
                    + "     on dc.DimensionValueID = c.ChargeID"
                    + "     and dc.DimensionID = pd.DimensionID"
                    + " INNER JOIN tdStockMain sm"
                    + "       INNER JOIN tdStockWarehouses sw"
                    + "           INNER JOIN tdWarehouses w ON sw.WarehouseID = w.WarehouseID"
                    + "       ON sm.StockMainID = sw.StockMainID"
                    + "       INNER JOIN tdProductStockInfo psi1"
                    + "       ON sm.ProductID = psi1.ProductID"
                    + "           AND psi1.VariantID=0"
                    + "           AND psi1." + sFieldFilter
                    + " ON p.ProductID = sm.ProductID"
                    + " and dc.VariantID = sw.VariantID"
                    + "   LEFT OUTER JOIN tdProductVariants pv "
                    + "       inner JOIN tdProductStockInfo psi     "
                    + "               ON pv.ProductID = psi.ProductID"
                    + "               AND pv.MainVariantID = psi.VariantID"
                    + "       ON sw.VariantID = pv.VariantID "
                    + "           AND sm.ProductID=pv.ProductID "
                    + "           AND psi." + sFieldFilter;

            // lWarehouse is passed on as the fixed warehouse; 0 means the range filters from the
            // parameters apply.
            sClause = msGetClause(oClientInfo, sParams, lWarehouse);
            showZeroItems = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboShowZeroStock", ""));

            // Since this query has no grouping, the zero-stock option is applied to each stock
            // row's quantity in WHERE, not to grouped sums as in the body and the page count.
            switch (showZeroItems) {
                case 0:

                    sClause = DataTools.gsClauseAnd(sClause, " sm.quantity <> 0 ");
                    break;
                case -2:

                    sClause = DataTools.gsClauseAnd(sClause, " sm.quantity > 0 ");
                    break;
                default:
                    break;

            }



            // The single aggregate value of the query is read as a decimal.
            cRetVal = DataMethods.gcGetDBValue(oClientInfo, sSelect, sFrom, sClause);

            return cRetVal;
        }

        /// <summary>
        /// Appends the IDs of all descendants of lWarehouse to osVal depth-first, each preceded by
        /// a comma. For example, if 7 and 9 are children of 3 and 12 is a child of 7, called for 3
        /// after "3" it produces "3,7,12,9".
        /// </summary>
        private void mGetSubWarehouses(dorrador.Sys.Data.ClientInfo oClientInfo, int lWarehouse, FastString osVal)


        {
            // Direct children are those whose ParentID equals lWarehouse.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "WarehouseID", "tdWarehouses", "ParentID=" + lWarehouse, "", "");
            while ((rs.EOF == false)) {
                // A child is appended before its own children are visited, which produces the
                // depth-first order.
                osVal.bAppend("," + rs.get_Item(0).lValue);
                mGetSubWarehouses(oClientInfo, rs.get_Item(0).lValue, osVal);
                rs.MoveNext();

            }
        }

    }

}
