/*
 * Builds a historic stock valuation report for the host's report interface. It reads rows the
 * current user has in tsTempStockHistoricValuation, joined to products and warehouses, and lists
 * quantity, average price and value per product. Rows are grouped by warehouse unless
 * chkSumWarehouses is set. msGetClause turns the XML parameters into one WHERE clause, which the
 * body, both footers and the page count all share, so every figure covers the same rows. SysEvents
 * hooks let other code change the header and footers, or rewrite the body's SQL parts before the
 * query runs.
 */
using System;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.TalsaLor.Base.ProductUnits;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.StockInfo
{
    /// <summary>
    /// Has no fields, so every member works out its options again from sParams, such as the edition
    /// check plus the "-1" checkbox value for variants.
    /// </summary>
    public class HistoricValuation : IRptInterface
    {
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            // The caption is a fixed translated title and does not depend on sParams.
            var sCaption = Dictionary.gsTranslate(oClientInfo, "Historische Lagerbestandsliste");            
            return Dictionary.gsTranslate(oClientInfo, sCaption);
        }

        /// <summary>
        /// Only the group-header request gets a text; every other info string returns empty.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string sRetVal = "";

            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // RptGroupValue holds the WarehouseID that the body puts out as RptGroupValue in
                // per-warehouse mode; glCInt turns it into a number before it goes into the lookup
                // clause.
                string sWarehouse = DataMethods.gsGetDBValue(oClientInfo, "WarehouseDesc", 
                    "tdWarehouses",
                    "WarehouseID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")).ToString());

                sRetVal = "$EntityWarehouses$" + Dictionary.gsTranslate(oClientInfo, "Lagerort") + ": " + sWarehouse;
            }

            return sRetVal;
        }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            // This condition appears in every method and must stay the same in all of them,
            // because it adds the Variante column here, VariantDesc to the body's fields and
            // grouping, and an extra footer cell.
            bool bShowVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1";

            clsRptHeader oHeader = new clsRptHeader();
            // Columns run in the same order as the body fields ProductNumber, ManufacturerNumber,
            // ProductGroupDesc, ProductTypeDesc, Matchcode, VariantDesc, WarehouseQuantity,
            // BaseUnit, Price, SumPrice, so any column added or moved here needs the same change
            // in the field list and the footers.
            oHeader.gAddItem("70", "Artikelnummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            // The manufacturer-number column is always added so the column count stays fixed;
            // without the ReportsWithManufacturerNumber property it only carries the enNTNoPDF
            // visibility.
            if (this.mbManufacturerNumber(oClientInfo))
                oHeader.gAddItem("80", "HSt-Nr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            else
                oHeader.gAddItem("80", "HSt-Nr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderCellVisibility.enNTNoPDF);
            oHeader.gAddItem("100", "Artikelgruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderCellVisibility.enNTNoPDF);
            oHeader.gAddItem("100", "Artikeltyp", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderCellVisibility.enNTNoPDF);
            oHeader.gAddItem("*", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            if (bShowVariants)
                oHeader.gAddItem("27%", "Variante", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("50", "Menge", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("35", "ME", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("60", "Wert", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("60", "Summe", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            // Event handlers receive the finished header and may change it; because translation
            // comes afterwards, descriptions they add are translated too.
            var oRptFunctionParams = new DynamicObject();
            oRptFunctionParams.set_Prop("Params", sParams);
            oRptFunctionParams.set_Prop("Header", oHeader);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "RptStockInfoHistoricValuation", "GetRptHeader", "", oRptFunctionParams);

            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");

            return oHeader;
        }

        /// <summary>
        /// Returns one page (lPage, sized by the reporting page size) of grouped rows. Text columns
        /// are filled row by row after the query, and a repeated product number is blanked on later
        /// rows.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {            
            int psPageSize, lSavedProduct = 0;
            string wfWarehouseHistoricValuated, sTables, psClause, sOrder, sGroup;
            int lLastWarehouse = 0;
            Recordset wfrsProductList;
            bool bShowVariants;
            Recordset rsList;

            psPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            bShowVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1";

            // When set, one row per product (and per variant) across all warehouses; otherwise one
            // row per warehouse and product.
            var bSumWarehouses = XmlFunctions.gsGetXMLText(sParams, "chkSumWarehouses", "") == "-1";

            if (bSumWarehouses)
            {
                // The CONVERT(nVarchar(50),'') columns are empty text slots filled by the loop.
                // HiddenPrice starts as the total value sum(Price*Quantity) and the loop turns it
                // into an average price. HIDDENWarehouseQuantity and HiddenQuantity hold the same
                // sum.
                wfWarehouseHistoricValuated = " tshv.ProductID AS EntityProducts, " + //wird in Folge zu 0 gesetzt, wenn Product mehrfach benutzt wird
                " p.ProductNumber, " +
                " p.ManufacturerNumber, " +
                " pg.ProductGroupDesc, pt.ProductTypeDesc, " +
                " p.Matchcode, " +
                BasicFunctions.IIf(bShowVariants, "pv.VariantDesc, ", "") +
                " SUM(tshv.Quantity) AS HIDDENWarehouseQuantity, " + //Gesamt-Lagerstand
                " CONVERT(nVarchar(50),'') AS WarehouseQuantity, " +
                " p.BaseUnit AS BaseUnit, " +
                " CONVERT(nVarchar(50),'') AS Price, " +
                " CONVERT(nVarchar(50),'') AS SumPrice, " +
                " sum(tshv.Quantity) AS HiddenQuantity, " +
                " sum(tshv.Price * tshv.Quantity) as HiddenPrice ";
            }
            else
            {
                // Same list as the summed case plus a leading RptGroupValue, the WarehouseID,
                // which the group header and group footer read as a warehouse number.
                wfWarehouseHistoricValuated = "tshv.WarehouseID AS RptGroupValue, " +
                    " tshv.ProductID AS EntityProducts, " + //wird in Folge zu 0 gesetzt, wenn Product mehrfach benutzt wird
                    " p.ProductNumber, " +
                    " p.ManufacturerNumber, " +
                    " pg.ProductGroupDesc, pt.ProductTypeDesc, " +
                    " p.Matchcode, " +
                    BasicFunctions.IIf(bShowVariants, "pv.VariantDesc, ", "") +
                    " SUM(tshv.Quantity) AS HIDDENWarehouseQuantity, " + //Gesamt-Lagerstand
                    " CONVERT(nVarchar(50),'') AS WarehouseQuantity, " +
                    " p.BaseUnit AS BaseUnit, " +
                    " CONVERT(nVarchar(50),'') AS Price, " +
                    " CONVERT(nVarchar(50),'') AS SumPrice, " +
                    " sum(tshv.Quantity) AS HiddenQuantity, " +
                    " sum(tshv.Price * tshv.Quantity) as HiddenPrice ";
            }

            // Inner joins drop temp rows whose product or warehouse has no match. Product group
            // (joined by name) and product type are left joins, so a missing one gives a null
            // description and keeps the row.
            sTables = "tsTempStockHistoricValuation as tshv" +
            "    inner join tdProducts as p on tshv.ProductID = p.ProductID" +
            "    inner join tdWarehouses as w on tshv.WarehouseID = w.WarehouseID" +
            "    left join tdProductGroups pg on p.ProductGroup = pg.ProductGroupName" +
            "    LEFT JOIN tdProductTypes pt ON p.ProductType=pt.ProductTypeID";

            if (bShowVariants)
            {
                // The join uses both VariantID and ProductID. Since VariantDesc is also grouped
                // on, each variant of a product becomes its own row.
                sTables = sTables + "        LEFT OUTER JOIN tdProductVariants pv ON tshv.VariantID = pv.VariantID " +
                "               and tshv.ProductID=pv.ProductID";
            }

            psClause = this.msGetClause(oClientInfo, sParams);

            if (bSumWarehouses)
            {
                // Every non-aggregated select column must appear here or the SQL grouping fails,
                // so this list follows the field list. In summed mode the order is only the user's
                // cboOrder choice.
                sGroup = " tshv.ProductID, p.ProductNumber, pg.ProductGroupDesc, pt.ProductTypeDesc, " +
                    " p.ManufacturerNumber, " +
                    "p.Matchcode, " + BasicFunctions.IIf(bShowVariants, "pv.VariantDesc, ", "") +
                    "p.BaseUnit ";
                sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            }
            else
            {
                // Ordering first by w.WarehouseDesc keeps each warehouse's rows together, which
                // the loop's lLastWarehouse tracking depends on; w.WarehouseDesc is grouped on
                // because it is ordered on.
                sGroup = " tshv.WarehouseID, tshv.ProductID, p.ProductNumber, pg.ProductGroupDesc, pt.ProductTypeDesc, " +
                   " p.ManufacturerNumber, " +
                  "p.Matchcode, " + BasicFunctions.IIf(bShowVariants, "pv.VariantDesc, ", "") +
                "p.BaseUnit, w.WarehouseDesc ";
                sOrder = " w.WarehouseDesc, " + XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            }

            var oRptFunctionParams = new DynamicObject();
            oRptFunctionParams.set_Prop("Params", sParams);
            oRptFunctionParams.set_Prop("Fields", wfWarehouseHistoricValuated);
            oRptFunctionParams.set_Prop("Tables", sTables);
            oRptFunctionParams.set_Prop("Clause", psClause);
            oRptFunctionParams.set_Prop("Order", sOrder);
            oRptFunctionParams.set_Prop("Group", sGroup);
            // Handlers may rewrite any SQL part; the five strings are read back below with empty
            // defaults and used as they are left.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "RptStockInfoHistoricValuation", "GetRptBody", "", oRptFunctionParams);

            wfWarehouseHistoricValuated = oRptFunctionParams.get_sProp("Fields", "");
            sTables = oRptFunctionParams.get_sProp("Tables", "");
            psClause = oRptFunctionParams.get_sProp("Clause", "");
            sOrder = oRptFunctionParams.get_sProp("Order", "");
            sGroup = oRptFunctionParams.get_sProp("Group", "");

            // Runs against the client data source, as the footer totals and page count do, so all
            // of them see the same temp rows.
            wfrsProductList = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, psPageSize,
                                        wfWarehouseHistoricValuated,
                                        sTables,
                                        psClause,
                                        sGroup,
                                        sOrder,
                                        dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // The loop writes into this copy, and the copy is what the method returns.
            rsList = DataTools.grsCopyRecordset(wfrsProductList);

            while (!rsList.EOF)
            {
                // Weighted average price: value sum divided by quantity sum. For example, 3 at 10
                // and 1 at 14 give HiddenPrice 44 / 4 = 11. A zero total quantity gives price 0
                // instead of dividing by zero.
                if (rsList.get_Fields("HiddenQuantity").cValue != 0)
                    rsList.get_Fields("HiddenPrice").Value = rsList.get_Fields("HiddenPrice").cValue /
                rsList.get_Fields("HiddenQuantity").cValue;
                else
                    rsList.get_Fields("HiddenPrice").Value = (object)0;

                // Formatting reads EntityProducts before the steps below may set it to 0, so this
                // line must stay ahead of them.
                rsList.get_Fields("WarehouseQuantity").Value = ProductUnit.gsFormatUnit(oClientInfo, rsList.get_Fields("EntityProducts").lValue, rsList.get_Fields("BaseUnit").sValue, rsList.get_Fields("HIDDENWarehouseQuantity").cValue);
                // In summed mode, consecutive rows of the same product (such as several variants)
                // show the number and matchcode only on the first row. lSavedProduct starts at 0
                // on each call, so the first row of every page shows them.
                if (bSumWarehouses)
                {
                    if (lSavedProduct == rsList.get_Fields("EntityProducts").lValue)
                    {
                        rsList.get_Fields("EntityProducts").Value = 0;
                        rsList.get_Fields("ProductNumber").Value = "";
                        rsList.get_Fields("Matchcode").Value = "";
                    }
                    else
                        lSavedProduct = rsList.get_Fields("EntityProducts").lValue;
                }
                else
                {
                    // A change of warehouse restarts the comparison, so the first row of each
                    // warehouse always shows its product, even when the previous warehouse ended
                    // with the same product.
                    if (!(lLastWarehouse == rsList.get_Fields("RptGroupValue").lValue))
                        lSavedProduct = rsList.get_Fields("EntityProducts").lValue;
                    else if (lSavedProduct == rsList.get_Fields("EntityProducts").lValue)
                    {
                        rsList.get_Fields("EntityProducts").Value = 0;
                        rsList.get_Fields("ProductNumber").Value = "";
                        rsList.get_Fields("Matchcode").Value = "";

                    }
                    
                    else
                    {
                        lSavedProduct = rsList.get_Fields("EntityProducts").lValue;
                    }
                }
                // Updated only after the comparison above, so the check always compares against
                // the previous row's warehouse.
                if (!bSumWarehouses)
                    lLastWarehouse = rsList.get_Fields("RptGroupValue").lValue;
                // Price shows four decimals and SumPrice two; SumPrice is the average times the
                // quantity, for example 11 × 4 = 44.00.
                rsList.get_Fields("Price").Value = DataTypeFunctions.gsFormatNumber(rsList.get_Fields("HiddenPrice").cValue, 4);
                rsList.get_Fields("SumPrice").Value = DataTypeFunctions.gsFormatNumber(rsList.get_Fields("HiddenPrice").cValue * rsList.get_Fields("HIDDENWarehouseQuantity").cValue, 2);
                rsList.MoveNext();


            }

            return rsList;
        }

        /// <summary>
        /// Grand total over all rows the filter matches, not just the current page, summed straight
        /// from the temp table.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            clsRptFooter oFooter;
            decimal cTotalPrice;
            bool bShowVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1";
            string sClause;
            string sTables = "tsTempStockHistoricValuation as tshv" +
                    "    inner join tdProducts as p on tshv.ProductID = p.ProductID" +
                    "    inner join tdWarehouses as w on tshv.WarehouseID = w.WarehouseID";
            if (bShowVariants)
            {
                sTables = sTables + "        LEFT OUTER JOIN tdProductVariants pv ON tshv.VariantID = pv.VariantID " +
                "               and tshv.ProductID=pv.ProductID";
            }

            sClause = this.msGetClause(oClientInfo, sParams);

            cTotalPrice = DataMethods.gcGetDBValue(oClientInfo, "sum(tshv.Price * tshv.Quantity)",
                    sTables,
                    sClause
                    , 0
                    , dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            oFooter = new clsRptFooter();
            // Four blanks, the label, three blanks, an optional variant blank and the total give
            // nine cells, or ten with variants. That is the header's column count, so the label
            // sits under Kurzbezeichnung and the total under Summe.
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            if (bShowVariants)
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cTotalPrice, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            var oRptFunctionParams = new DynamicObject();
            oRptFunctionParams.set_Prop("Params", sParams);
            oRptFunctionParams.set_Prop("Footer", oFooter);
            // Handlers receive the finished footer and may change it before it is returned.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "RptStockInfoHistoricValuation", "GetRptFooter", "", oRptFunctionParams);

            return oFooter;
        }

        /// <summary>
        /// Same as the grand footer, with an added filter on the warehouse from vntGroupValue, so
        /// the subtotal covers that whole warehouse whatever page is shown.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, Object vntGroupValue)
        {
            clsRptFooter oFooter;
            decimal cTotalPrice;
            bool bShowVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1";
            int lWarehouseID = DataTypeFunctions.glCInt(vntGroupValue);
            string sClause;
            var sTables = "tsTempStockHistoricValuation as tshv" +
                    "    inner join tdProducts as p on tshv.ProductID = p.ProductID" +
                    "    inner join tdWarehouses as w on tshv.WarehouseID = w.WarehouseID";
            if (bShowVariants)
                sTables = sTables + "        LEFT OUTER JOIN tdProductVariants pv ON tshv.VariantID = pv.VariantID " +
                    "               and tshv.ProductID=pv.ProductID";
            sClause = this.msGetClause(oClientInfo, sParams);
            // The warehouse filter is added to the shared clause, so the subtotal honours all
            // other report filters.
            sClause = DataTools.gsClauseAnd(sClause, "tshv.WarehouseID=" + lWarehouseID.ToString());

            cTotalPrice = DataMethods.gcGetDBValue(oClientInfo, "sum(tshv.Price * tshv.Quantity)",
                    sTables,
                    sClause
                    , 0
                    , dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            oFooter = new clsRptFooter();
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            if (bShowVariants)
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cTotalPrice, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            var oRptFunctionParams = new DynamicObject();
            oRptFunctionParams.set_Prop("Params", sParams);
            oRptFunctionParams.set_Prop("Footer", oFooter);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "RptStockInfoHistoricValuation", "GetRptGroupFooter", "", oRptFunctionParams);

            return oFooter;
        }

        /// <summary>
        /// Counts one row per product (and variant when shown), and per warehouse unless
        /// chkSumWarehouses is set, matching how the body groups, then divides by the reporting
        /// page size.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lNumberOfEntries, glPageSize;
            bool bSumWarehouses, bShowVariants;
            string sClause, sFields, sTables, sGroup;
            
            sClause = this.msGetClause(oClientInfo, sParams);

            bShowVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1";

            sFields = " tshv.ProductID";
             sTables = "tsTempStockHistoricValuation as tshv" +
                    "    inner join tdProducts as p on tshv.ProductID = p.ProductID" +
                    "    inner join tdWarehouses as w on tshv.WarehouseID = w.WarehouseID";
            if (bShowVariants)
                sTables = sTables + "        LEFT OUTER JOIN tdProductVariants pv ON tshv.VariantID = pv.VariantID " +
                    "               and tshv.ProductID=pv.ProductID";

            sClause = this.msGetClause(oClientInfo, sParams);
            bSumWarehouses = XmlFunctions.gsGetXMLText(sParams, "chkSumWarehouses", "") == "-1";
            if (bSumWarehouses)
                sGroup = " tshv.ProductID, p.ProductNumber, p.Matchcode, " + BasicFunctions.IIf(bShowVariants, "pv.VariantDesc, ", "") + "p.BaseUnit ";
            else
                sGroup = " tshv.WarehouseID, tshv.ProductID, p.ProductNumber, p.Matchcode, " + BasicFunctions.IIf(bShowVariants, "pv.VariantDesc, ", "") + "p.BaseUnit, w.WarehouseDesc ";

            Recordset rsTmp = DataMethods.grsGetDBRecordset(oClientInfo,
                sFields,
                sTables,
                sClause,
                sGroup,
                "",
                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // RecordCount is read only when rows exist; an empty result counts as zero entries.
            if (rsTmp.EOF)
                lNumberOfEntries = 0;
            else
                lNumberOfEntries = rsTmp.RecordCount;

            if (lNumberOfEntries > 0)
            {
                glPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Integer ceiling division: 45 entries at page size 20 give (44 / 20) + 1 = 3
                // pages. The zero case returns early, so 0 entries never become one page.
                return ((lNumberOfEntries - 1) / glPageSize) + 1;
            }
            else
                return 0;					
        }

        /// <summary>
        /// Builds the WHERE clause for every query in this class; it uses the aliases w and p, so
        /// callers' table lists must define both. Unless chkAllWarehouses is set, it also keeps
        /// only warehouses assigned to the client's division, directly or through their
        /// MainParentID.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {            
            string sClause = "";
            string sAttribs;
            string sSearchCriterion;
            string sOption;
            bool bAllWarehouses, bShowVariants;
            int lMainSupplier;


            bAllWarehouses = XmlFunctions.gsGetXMLText(sParams, "chkAllWarehouses", "") == "-1";

            string sWarehouseClause = "";
            bShowVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1";

            // With sub-warehouses, the warehouse range and group are first turned into warehouse
            // IDs so that child locations are included. With neither filter set, no warehouse
            // restriction is added at all.
            if (XmlFunctions.gsGetXMLText(sParams, "chkSubWarehouses", "") == "-1")
            {
                Recordset rsWarehouse;
                FastString sWarehouseList = new FastString();
                bool bLoop = false;
                bool bSingleLagerOrt = false;
                sSearchCriterion = "txtWarehouseFromExt:w.WarehouseDesc>='$1';txtWarehouseToExt:w.WarehouseDesc<='$1'";
                sWarehouseClause = DataTools.gsClauseAnd(sWarehouseClause, XmlFunctions.gsBuildClauseFromXML(sSearchCriterion, sParams));
                sWarehouseClause = DataTools.gsClauseAnd(sWarehouseClause, this.msGetWarehouseGroupClause(oClientInfo, sParams));
                if (sWarehouseClause.bIsNotNullOrEmpty())
                {
                    // Uses the w alias because sWarehouseClause was written against it.
                    rsWarehouse = DataMethods.grsGetDBRecordset(oClientInfo, "WarehouseID", "tdWarehouses as w", sWarehouseClause, "", "");
                    if (rsWarehouse.RecordCount == 1)
                    {
                        // Exactly one Warehouse matching --> we should include its Sublocations
                        int lParentId = DataMethods.glGetDBValue(oClientInfo, "ParentID", "tdWarehouses", "WarehouseID=" + rsWarehouse.get_Item(0).lValue.ToString(), 0);
                        // A single root match (ParentID 0 or itself) is covered by WarehouseID or
                        // MainParentID, with no recursive lookup.
                        if (lParentId == 0 || lParentId == rsWarehouse.get_Item(0).lValue)
                        {
                            sClause = DataTools.gsClauseAnd(sClause, "(w.WarehouseID=" + rsWarehouse.get_Item(0).lValue.ToString() + " OR w.MainParentID=" + rsWarehouse.get_Item(0).lValue.ToString() + ")");
                            bSingleLagerOrt = true;
                        }
                    }

                    // Several matches, or one non-root match, are expanded into an explicit list.
                    // For example, matches 5 and 9, with 5 having children 6 and 7, give
                    // "w.WarehouseID in (5,6,7,9)".
                    if (!bSingleLagerOrt)
                    {
                        // Afterwards, use WarehouseIDs instead of Name filter
                        while (!rsWarehouse.EOF)
                        {
                            if (bLoop)
                                sWarehouseList.bAppend(",");
                            else
                                bLoop = true;

                            sWarehouseList.bAppend(rsWarehouse.get_Item("WarehouseID").sValue);
                            this.mGetSubWarehouses(oClientInfo, rsWarehouse.get_Item("WarehouseID").lValue, sWarehouseList);
                            rsWarehouse.MoveNext();
                        }
                        sClause = DataTools.gsClauseAnd(sClause, "w.WarehouseID in (" + sWarehouseList.sString + ")");
                    }
                }
            }
            else
            {
                // Without sub-warehouses, the range and group conditions filter warehouses by name
                // and group directly.
                sSearchCriterion = "txtWarehouseFromExt:w.WarehouseDesc>='$1';txtWarehouseToExt:w.WarehouseDesc<='$1'";
                sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sSearchCriterion, sParams));
                sClause = DataTools.gsClauseAnd(sClause, this.msGetWarehouseGroupClause(oClientInfo, sParams));
            }

            // The product number and matchcode ranges use the same criterion format as the
            // warehouse range.
            sSearchCriterion = "txtProductFromExt:p.ProductNumber>='$1';txtProductToExt:p.ProductNumber<='$1';txtMatchcodeFrom:p.Matchcode>='$1';txtMatchcodeTo:p.Matchcode<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sSearchCriterion, sParams));
            
            //Product Group
            var sProductGroup = XmlFunctions.gsGetXMLText(sParams, "cboProductGroup", "");
            // With chkSubProductGroups, all groups whose ProductGroupTree starts with the chosen
            // group's tree value are matched, the group itself included. Without a tree value it
            // falls back to plain equality.
            if (sProductGroup.bIsNotNullOrEmpty())
            {
                if (XmlFunctions.gsGetXMLText(sParams, "chkSubProductGroups", "") != "-1")
                    sClause = DataTools.gsClauseAnd(sClause, "p.ProductGroup=" + sProductGroup.gs2Sql());
                else
                {
                    // Alle Untergruppen mit dazunehmen
                    var sTree = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + sProductGroup.gs2Sql());
                    if (sTree.bIsNotNullOrEmpty())
                        sClause = DataTools.gsClauseAnd(sClause, "p.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + (sTree + "%").gs2Sql() + ")");
                    else
                        sClause = DataTools.gsClauseAnd(sClause, "p.ProductGroup=" + sProductGroup.gs2Sql());
                }
            }

            //Product Type
            var nProductType = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboProductType", ""));
            // A type of 0 adds no filter.
            if (nProductType != 0)
            {
                sClause = (sClause).gsClauseAnd("p.ProductType=" + nProductType);
            }

            //Warehouse:
            if (!bAllWarehouses)
                sClause = DataTools.gsClauseAnd(sClause, " EXISTS(SELECT wd.DivisionID" +
                " FROM tdWarehouseDivisions wd " +
                " WHERE wd.DivisionID=" + oClientInfo.oClientProperties.lDivisionNr.ToString() +
                "   AND (wd.WarehouseID=w.WarehouseID OR wd.WarehouseID=w.MainParentID))");

            // Each user sees only their own temp rows. The column is unqualified, so a joined
            // table with a column of this name would make the SQL ambiguous.
            sClause = DataTools.gsClauseAnd(sClause, "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));

            sAttribs = XmlFunctions.gsGetXMLText(sParams, "AttributeClause", "");
            // The attribute clause refers to tdProducts by name, but the callers alias that table
            // as p, so the prefix is rewritten before appending.
            if (sAttribs.bIsNotNullOrEmpty())
            {
                //replace from Frontend
                sAttribs = StringFunctions.Replace(sAttribs, "tdProducts.", "p.");
                sClause = DataTools.gsClauseAnd(sClause, sAttribs);
            }

            //Main Supplier
            lMainSupplier = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtMainSupplier", ""));
            // A supplier number of 0 adds no filter.
            if (lMainSupplier != 0)
            {
                sClause = (sClause).gsClauseAnd("p.MainSupplier=" + lMainSupplier);
            }

            //End of clause
            sOption = XmlFunctions.gsGetXMLText(sParams, "FilterClause", "");
            // The free filter clause is appended last, with the same tdProducts-to-p rewrite.
            if (sOption.bIsNotNullOrEmpty())
                sClause = (sClause).gsClauseAnd(StringFunctions.Replace(sOption, "tdProducts.", "p."));

            return sClause;
        }

        private bool mbManufacturerNumber(ClientInfo oClientInfo)
        {
            // Defaults to false when the property is not set.
            return GeneralProperties.gbGetGeneralProperty(oClientInfo, "ReportsWithManufacturerNumber", false);
        }

        /// <summary>
        /// Depth-first walk over ParentID: appends ",id" for each child and then its descendants,
        /// one query per warehouse visited. Because of the leading comma, osVal must already hold
        /// at least one ID.
        /// </summary>
        private void mGetSubWarehouses(ClientInfo oClientInfo, int lWarehouse, FastString osVal)
        {
            Recordset rsWarehouse = DataMethods.grsGetDBRecordset(oClientInfo, "WarehouseID", "tdWarehouses", "ParentID=" + lWarehouse.ToString(), "", "");
            while (!rsWarehouse.EOF)
            {
                osVal.bAppend("," + rsWarehouse.get_Item(0).lValue.ToString());
                this.mGetSubWarehouses(oClientInfo, rsWarehouse.get_Item(0).lValue, osVal);
                rsWarehouse.MoveNext();
            }
        }

        /// <summary>
        /// Returns a condition on w.WarehouseGroup, or an empty string when no group is chosen.
        /// With chkSubWarehouseGroups it matches every group whose WarehouseGroupTree starts with
        /// the chosen group's tree value.
        /// </summary>
        private string msGetWarehouseGroupClause(ClientInfo oClientInfo, string sParams)
        {
            var sWarehouseGroup = XmlFunctions.gsGetXMLText(sParams, "cboWarehouseGroup", "");
            if (sWarehouseGroup.bIsNotNullOrEmpty())
            {
                if (XmlFunctions.gsGetXMLText(sParams, "chkSubWarehouseGroups", "") != "-1")
                    return "w.WarehouseGroup=" + sWarehouseGroup.gs2Sql();
                else
                {
                    // Alle Untergruppen mit dazunehmen
                    var sTree = DataMethods.gsGetDBValue(oClientInfo, "WarehouseGroupTree", "tdWarehouseGroups", "WarehouseGroupName=" + sWarehouseGroup.gs2Sql());
                    if (sTree.bIsNotNullOrEmpty())
                        return "w.WarehouseGroup IN (SELECT WarehouseGroupName FROM tdWarehouseGroups WHERE WarehouseGroupTree LIKE " + (sTree + "%").gs2Sql() + ")";
                    else
                        return "w.WarehouseGroup=" + sWarehouseGroup.gs2Sql();
                }
            }
            else
                return String.Empty;
        }
    }
}
