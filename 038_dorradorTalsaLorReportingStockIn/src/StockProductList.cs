/*
 * Builds a product stock list that shows quantities per product and warehouse, as a report through
 * the IRptInterface methods. The filter settings come in the XML string sParams. msGetClause turns
 * those settings into one WHERE clause, and the body, the per-product group footer and the page
 * count all use that same clause, so they all see the same rows. goGetRptHeader fills the three
 * attribute SQL fragments held in the instance fields, and grsGetRptBody later adds them to its
 * query, so the header must run on the same instance before the body. Event hooks let outside
 * handlers rewrite the header fragments, the body query parts and the final clause.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.TalsaLor.Base.ProductUnits;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.StockInfo
{
    /// <summary>
    /// Report implementation whose only state is the three attribute fragments, which are carried
    /// from the header call to the body call.
    /// </summary>
    public class StockProductList : IRptInterface
    {
        /// <summary>
        /// Extra SELECT columns for attribute columns. gAddAttributeColumns sets them, a
        /// GetReportHeader handler may replace them, and the body adds them after its fixed field
        /// list.
        /// </summary>
        private string sAttrFields;
        /// <summary>
        /// GROUP BY additions that match sAttrFields, so that the attribute columns stay valid in
        /// the body's aggregate query.
        /// </summary>
        private string sAttrGroupFields;
        /// <summary>
        /// Join fragment added to the body's FROM so that the attribute columns can be resolved.
        /// </summary>
        private string sAttrTables;

        /// <summary>
        /// Returns only the translated fixed title; sParams is not used.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            return Dictionary.gsTranslate(oClientInfo, "Artikelbestandsliste");
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams,
            PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string sRetVal;

            sRetVal = "";
            // Only the group header info string is produced; any other info kind gets an empty
            // string.
            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // The group value is read from the params, converted with glCInt and used as the
                // ProductID for looking up the number and matchcode.
                Recordset rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, "ProductNumber,Matchcode", "tdProducts", "ProductID=" + 
                    DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")).ToString());
                // When no product matches, the method returns an empty string.
                if (!rsProduct.EOF)
                {
                    // NLS ~GetTranslationArray~ String Array
                    string[] sDesc = new string[] {"Artikelnummer", "Matchcode"};
                    // Both labels are translated in place in one call, so the array order must
                    // stay in step with the indices 0 and 1 used below.
                    Dictionary.gbTranslateArray(oClientInfo, ref sDesc);
                    // With product number 1001 and matchcode M1, this gives "<label0>: 1001;
                    // <label1>: M1".
                    sRetVal = sDesc[0] + ": " + rsProduct.get_Fields("ProductNumber").sValue + "; " + sDesc[1] + ": " + rsProduct.get_Fields("Matchcode").sValue;
                    
                    // The prefix is put in front only after the text is complete, so it always
                    // leads the returned string.
                    sRetVal = "$EntityProducts$" + sRetVal;
                }
            }

            return sRetVal;
        }

        /// <summary>
        /// Defines the visible columns in the same order as the body's displayed fields: warehouse
        /// description, manufacturer number, optional variant, optional price, quantity, unit and
        /// unit description.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oHeader = new clsRptHeader();

            /******************************
              Berichtsspalten definieren
            '******************************/
            bool bShowVariants = (Editions.gbCheckUserEditions(oClientInfo,"WWS4") || Editions.gbCheckUserEditions(oClientInfo,"WWS2"))
                && XmlFunctions.gsGetXMLText(sParams,"chkShowVariants","")=="-1";
            bool bShowPrice = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowStockPrice", ""));

            oHeader.gAddItem("*", "Lagerbeschreibung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("40", "Herstellernr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            // The variant and price columns are added under the same flags that the body and the
            // footer compute, so their column counts agree.
            if (bShowVariants)
                oHeader.gAddItem("27%", "Variante", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            if (bShowPrice)
                oHeader.gAddItem("100", "Einkaufspreis", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oHeader.gAddItem("30", "Menge", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oHeader.gAddItem("20", "LME", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("60", "ME-Bez.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);

            // Fills the three instance fields through ref parameters; grsGetRptBody reads them
            // later.
            ReportingTools.gAddAttributeColumns(oClientInfo, 2000, oHeader, 
                true, "p.ProductID", ref sAttrFields, ref sAttrTables, ref sAttrGroupFields);

            // The header and the attribute fragments are handed to the GetReportHeader
            // after-event, so handlers can add columns and change the SQL fragments together.
            DynamicObject oDynObj = new DynamicObject();
            oDynObj.set_Prop("Params", sParams);
            oDynObj.set_Prop("Header", oHeader);
            oDynObj.set_Prop("AttrFields", sAttrFields);
            oDynObj.set_Prop("AttrTables", sAttrTables);
            oDynObj.set_Prop("AttrGroupFields", sAttrGroupFields);
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportHeader", sReport, "", oDynObj);
            // The fragments are read back after the event so that handler changes reach the body;
            // a fragment a handler left out becomes "".
            sAttrFields = oDynObj.get_sProp("AttrFields",""); 
            sAttrTables = oDynObj.get_sProp("AttrTables",""); 
            sAttrGroupFields = oDynObj.get_sProp("AttrGroupFields","");
            // Translation runs after the event, so descriptions of columns added by handlers are
            // translated as well.
            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");
            
            return oHeader;
        }

        /// <summary>
        /// Returns one page of rows, with the page size taken from the reporting page-size setting,
        /// after filling the display-only fields row by row.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            int nPageSize;
            string sFields, sTable = "", sClause, sGroup, sOrder;
            Recordset rs;
            int nGroupValue = 0;
            int nWarehouseID = 0;
            decimal nQty = default(decimal);
            // nQty and nFactor are declared outside the loop and passed by ref to the conversion,
            // so their values carry over from row to row.
            int nFactor = -1;

            nPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            /******************************
              Berichtsspalten definieren
            '******************************/
            bool bShowVariants = (Editions.gbCheckUserEditions(oClientInfo,"WWS4") || Editions.gbCheckUserEditions(oClientInfo,"WWS2"))
                && XmlFunctions.gsGetXMLText(sParams,"chkShowVariants","")=="-1";
            bool bShowPrice = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowStockPrice", ""));
            bool bShowZeroStock = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowZeroStock", ""));
            // The unit description is looked up only when the report settings show the "ME-Bez."
            // column, which avoids a lookup per row otherwise.
            bool bShowUnit = ReportingTools.gbSettingShowCol(oClientInfo, XmlFunctions.gsGetXMLText(sParams,"Report",""), "ME-Bez.");

            // The quantity is summed per group. NewQuantity, WarehouseUnit and ShowUnitDesc are
            // empty placeholders that the loop below fills in. The manufacturer number is wrapped
            // in MIN so it need not appear in GROUP BY.
            sFields = "p.ProductID AS RptGroupValue, " + 
                      " w.WarehouseID AS EntityWarehouses, " +
                      " w.WarehouseDesc, " +
                      " MIN(p.ManufacturerNumber), " + 
                      BasicFunctions.IIf(bShowVariants, "pv.VariantDesc, ", "") +
                      BasicFunctions.IIf(bShowPrice, "sm.Price AS StockPrice, ", "") +
                      " SUM(sw.WarehouseQuantity) AS HIDDENQuantity, " + 
                      " CAST('' AS VARCHAR(20)) AS NewQuantity, " +
                      " CAST('' AS VARCHAR(10)) AS WarehouseUnit, " +
                      " '' AS ShowUnitDesc, " + 
                      " p.BaseDecimals AS HIDDENBDec, " +
                      " p.BaseUnit AS HIDDENBaseUnit, " +
                      " p.StockUnit AS HIDDENStockUnit";

            // Attribute columns come from the header call. If goGetRptHeader has not run on this
            // instance, the field is still null and the concatenation adds nothing.
            sFields = sFields + sAttrFields;
            
            // The joins are nested: sm joins sw, and sw joins w, before the ON that links p to sm.
            // The optional variant join sits inside that nesting.
            sTable = "tdProducts p";
            sTable = sTable + "    INNER JOIN tdStockMain sm";
            sTable = sTable + "        INNER JOIN tdStockWarehouses sw";
            sTable = sTable + "            INNER JOIN tdWarehouses as w on sw.WarehouseID = w.WarehouseID";
            sTable = sTable + "        ON sm.StockMainID = sw.StockMainID";
            if (bShowVariants)
            {
                // A LEFT OUTER join keeps stock rows without a variant; their VariantDesc is null.
                sTable = sTable + "        LEFT OUTER JOIN tdProductVariants pv ON sw.VariantID = pv.VariantID ";
                sTable = sTable + "               and sm.ProductID=pv.ProductID";
                
            }
            sTable = sTable + " ON p.ProductID = sm.ProductID";
            // The supplier join is there because msGetClause may filter on s.SupplierNumber. Being
            // a LEFT join, it keeps products that have no main supplier.
            sTable = sTable + " LEFT JOIN tdSuppliers s ON p.MainSupplier=s.SupplierID ";      

            sTable = sTable + sAttrTables;

            // The clause shared with the footer and the page count, so totals and page numbers
            // cover the same rows.
            sClause = msGetClause(oClientInfo, sParams);
            // Every non-aggregated selected column is grouped. The variant and price are added
            // under the same flags as in sFields.
            sGroup = " p.ProductID, p.ProductNumber, " +
                      BasicFunctions.IIf(bShowVariants, "pv.VariantDesc, ", "") +
                      " w.WarehouseID, " +
                      " w.WarehouseDesc, " +
                      BasicFunctions.IIf(bShowPrice, "sm.Price, ", "") +
                      " p.BaseDecimals, " +
                      " p.BaseUnit, " +
                      " p.StockUnit ";

            sGroup = sGroup + sAttrGroupFields;
            
            // HAVING is added to the group string because that string is passed as the grouping
            // part of the paged query.
            if (!bShowZeroStock)
                sGroup = sGroup + " HAVING (SUM(sm.quantity) <> 0) ";
            // Ordering by product keeps each product's rows together, and the warehouse blanking
            // in the loop depends on that.
            sOrder = " p.ProductNumber, p.ProductID";
            sOrder = sOrder + ", w.WarehouseDesc";
            if (bShowVariants)
                sOrder = sOrder + ", pv.VariantDesc";

            // The before-event lets handlers rewrite any part of the query. All five parts are
            // read back before the query runs.
            DynamicObject oDynObj = new DynamicObject();
            oDynObj.set_Prop("Params", sParams);
            oDynObj.set_Prop("Fields", sFields);
            oDynObj.set_Prop("Table", sTable);
            oDynObj.set_Prop("Clause", sClause);
            oDynObj.set_Prop("Group", sGroup);
            oDynObj.set_Prop("Order", sOrder);
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "GetReportBody", sReport, "", oDynObj);
            sFields = oDynObj.get_sProp("Fields",""); 
            sTable = oDynObj.get_sProp("Table",""); 
            sClause = oDynObj.get_sProp("Clause",""); 
            sGroup = oDynObj.get_sProp("Group",""); 
            sOrder = oDynObj.get_sProp("Order","");
            
            rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, nPageSize, sFields, sTable, sClause, sGroup, sOrder);
            while (!rs.EOF)
            {
                /******************************
                  Mengenwerte konvertieren
                '******************************/
                string sUnitFrom = BasicFunctions.IIf(Extensions.bIsNotNullOrEmpty(rs.get_Fields("HIDDENStockUnit").sValue), rs.get_Fields("HIDDENStockUnit").sValue, 
                                                      rs.get_Fields("HIDDENBaseUnit").sValue);
                rs.get_Fields("WarehouseUnit").Value = sUnitFrom;
                
                if (bShowUnit)
                    rs.get_Item("ShowUnitDesc").Value = DataMethods.gsGetDBValue(oClientInfo, "UnitDesc", "tdUnits", "UnitName=" + Extensions.gs2Sql(sUnitFrom));

                string sUnitTo = rs.get_Fields("HIDDENBaseUnit").sValue;

                decimal qtyOut1 = default(decimal);

                // Converts the summed quantity from sUnitFrom toward the base unit and returns the
                // result in nQty.
                ProductUnit.gbConvertToTargetUnit(oClientInfo, rs.get_Fields("HIDDENQuantity").cValue, sUnitFrom, rs.get_Fields("RptGroupValue").lValue, ref nQty, ref sUnitTo, ref qtyOut1, ref nFactor);

                // A repeated warehouse within one product is blanked. For one product with rows in
                // warehouses A, A, B, the rows show A, blank, B. The tracking starts at 0 on every
                // call, so the first row of each page always shows its warehouse.
                if (nGroupValue != rs.get_Fields("RptGroupValue").lValue)
                    nWarehouseID = rs.get_Fields("EntityWarehouses").lValue;
                else if (nWarehouseID == rs.get_Fields("EntityWarehouses").lValue)
                {
                    rs.get_Fields("EntityWarehouses").Value = 0;
                    rs.get_Fields("WarehouseDesc").Value = "";
                }
                else
                    nWarehouseID = rs.get_Fields("EntityWarehouses").lValue;

                // The quantity is formatted with the raw stock-unit field and the converted nQty.
                rs.get_Fields("NewQuantity").Value = ProductUnit.gsFormatUnit(oClientInfo, rs.get_Fields("RptGroupValue").lValue, 
                                                                              rs.get_Fields("HIDDENStockUnit").sValue, nQty);
                nGroupValue = rs.get_Fields("RptGroupValue").lValue;

                rs.MoveNext();
            }
            
            return rs;
        }

        /// <summary>
        /// This report has no overall footer.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        /// <summary>
        /// Builds the total line for one product, summed over every warehouse row that the shared
        /// clause lets through.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            string sFields, sTable, sClause, sOrder;
            Recordset rs;
            string sUnit1;
            string sQty;

            bool bShowVariants = (Editions.gbCheckUserEditions(oClientInfo,"WWS4") || Editions.gbCheckUserEditions(oClientInfo,"WWS2"))
                && XmlFunctions.gsGetXMLText(sParams,"chkShowVariants","")=="-1";
            bool bShowPrice = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowStockPrice", ""));

            clsRptFooter oFooter = new clsRptFooter();

            // Sums all matching warehouse quantities. The unit columns come from the product row,
            // which is the same for every matching row.
            sFields = "SUM(sw.WarehouseQuantity) AS wqSum,BaseUnit,StockUnit, BaseDecimals, isnull(p.StockUnit,p.BaseUnit) AS WarehouseUnit";
            sTable = "tdProducts p";
            sTable = sTable + "    INNER JOIN tdStockMain sm";
            sTable = sTable + "        INNER JOIN tdStockWarehouses sw";
            sTable = sTable + "            INNER JOIN tdWarehouses as w on sw.WarehouseID = w.WarehouseID";
            sTable = sTable + "        ON sm.StockMainID = sw.StockMainID";
            if (bShowVariants)
            {
                sTable = sTable + "        LEFT OUTER JOIN tdProductVariants pv ON sw.VariantID = pv.VariantID ";
                sTable = sTable + "               and sm.ProductID=pv.ProductID";
                
            }
            sTable = sTable + "  ON p.ProductID = sm.ProductID";
            sTable = sTable + " LEFT JOIN tdSuppliers s ON p.MainSupplier=s.SupplierID ";

            // Limits the query to the group's product and then ANDs in the shared filter, so the
            // total matches the body rows for that product.
            sClause = "p.ProductID = " + DataTypeFunctions.glCInt(vntGroupValue).ToString();
            sClause = DataTools.gsClauseAnd(sClause, msGetClause(oClientInfo, sParams));

            sOrder = "BaseUnit,StockUnit, BaseDecimals";
            rs = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTable, sClause, sOrder);
            
            // Gesamteinheitsmenge berechnnen
            sUnit1 = BasicFunctions.IIf(Extensions.bIsNotNullOrEmpty(rs.get_Fields("StockUnit").sValue), rs.get_Fields("StockUnit").sValue, rs.get_Fields("BaseUnit").sValue);
            string sUnitFrom = sUnit1;
            
            
            string sUnitTo = rs.get_Fields("BaseUnit").sValue;

            decimal qtyOut = default(decimal);

            // Converts the total toward the base unit, using the overload without the factor
            // output.
            ProductUnit.gbConvertToTargetUnit(oClientInfo, rs.get_Fields("wqSum").cValue, sUnitFrom, DataTypeFunctions.glCInt(vntGroupValue), 
                ref qtyOut, ref sUnitTo);

            // Formats the converted total in sUnit1 for the quantity column.
            sQty = ProductUnit.gsFormatUnit(oClientInfo, DataTypeFunctions.glCInt(vntGroupValue), sUnit1, qtyOut);

            // One item per header column: the label, the optional variant and price blanks, a
            // blank for the manufacturer number, then quantity, unit and unit description. This
            // places the total under the quantity column.
            oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamt"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            if (bShowVariants)
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            if (bShowPrice)
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

            oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(sQty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(sUnit1, PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            // Uses the same column setting as the body, so the unit description only appears when
            // that column is shown.
            if (ReportingTools.gbSettingShowCol(oClientInfo, XmlFunctions.gsGetXMLText(sParams,"Report",""), "ME-Bez."))
                oFooter.gAddItem(DataMethods.gsGetDBValue(oClientInfo, "UnitDesc", "tdUnits", "UnitName=" + Extensions.gs2Sql(sUnit1)), PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            else
                oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

            return oFooter;
        }

        /// <summary>
        /// Counts the grouped rows for the current filter and turns that count into a number of
        /// pages.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            string sTable, sClause, sSQL, sSQLGroup;
            int nItemCount, nPageSize;
            
            bool bShowVariants = (Editions.gbCheckUserEditions(oClientInfo,"WWS4") || Editions.gbCheckUserEditions(oClientInfo,"WWS2"))
                && XmlFunctions.gsGetXMLText(sParams,"chkShowVariants","")=="-1";
            bool bShowPrice = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowStockPrice", ""));
            bool bShowZeroStock = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowZeroStock", ""));
            
            sTable = "tdProducts p";
            sTable = sTable + "    INNER JOIN tdStockMain sm";
            sTable = sTable + "        INNER JOIN tdStockWarehouses sw";
            sTable = sTable + "            INNER JOIN tdWarehouses as w on sw.WarehouseID = w.WarehouseID";
            sTable = sTable + "        ON sm.StockMainID = sw.StockMainID";
            if (bShowVariants)
            {
                sTable = sTable + "        LEFT OUTER JOIN tdProductVariants pv ON sw.VariantID = pv.VariantID ";
                sTable = sTable + "               and sm.ProductID=pv.ProductID";
                
            }
            sTable = sTable + "    ON p.ProductID = sm.ProductID";
            sTable = sTable + " LEFT JOIN tdSuppliers s ON p.MainSupplier=s.SupplierID ";

            sClause = msGetClause(oClientInfo, sParams);
            // Groups by product and warehouse, plus the variant and the price when those columns
            // are shown, so each counted row is one listed line.
            sSQLGroup = " p.ProductID, w.WarehouseID ";
            if (bShowVariants)
                sSQLGroup = sSQLGroup + ",PV.VariantID";
            if (bShowPrice)
                sSQLGroup = sSQLGroup + ",sm.Price";

            // The SELECT list is copied before HAVING is added, so HAVING never ends up in the
            // column list.
            string sFieldGroup = sSQLGroup;
            
            if (!bShowZeroStock)
                sSQLGroup = sSQLGroup + " HAVING (SUM(sm.quantity) <> 0) ";
            
            // WHERE is left out entirely when the shared clause is empty.
            sSQL = "SELECT " + sFieldGroup + " FROM " + sTable + BasicFunctions.IIf(Extensions.bIsNullOrEmpty(sClause), "", " WHERE " + sClause) + " GROUP BY " + sSQLGroup;

            // The grouped query is wrapped as an aliased derived table so that glGetDBCount can
            // count its rows.
            sSQL = "(" + sSQL + ") as " + "temp";

            nItemCount = DataMethods.glGetDBCount(oClientInfo, sSQL);
            if (nItemCount > 0)
            {
                nPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                
                // Ceiling division: 45 items with page size 20 gives 44/20+1 = 3 pages, and 40
                // items gives 39/20+1 = 2.
                return (nItemCount - 1) / nPageSize + 1;
            }
            else 
                return 0;
        }

        /// <summary>
        /// Walks the warehouse tree depth first, appending ",&lt;id&gt;" for each child and then
        /// its own descendants into the shared buffer.
        /// </summary>
        private void mGetSubWarehouses(ClientInfo oClientInfo, int lWarehouse, FastString osVal)
        {
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "WarehouseID", "tdWarehouses", "ParentID=" + lWarehouse.ToString());
            while (!rs.EOF)
            {
                osVal.bAppend("," + rs.get_Item(0).lValue.ToString());
                mGetSubWarehouses(oClientInfo, rs.get_Item(0).lValue, osVal);
                rs.MoveNext();
            }
        }

        /// <summary>
        /// Combines every filter into one clause with gsClauseAnd, which all three queries use,
        /// then lets handlers change it.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sRetVal = "";
            string sBuild, sGroupTree;
            int nDivisionNr;
            string sSQLEntityPermissions= "";
            
            // *** Strukturierte Lagernummern ***
            if (XmlFunctions.gsGetXMLText(sParams, "chkWithSubWarehouses", "") == "-1")
            {
                Recordset rs;
                FastString osWarehouses;
                bool bFirst;
                bool bHasParent;
                
                bHasParent = false;
                // 1. SQL-Statement für Lagernummer Von/Bis erstellen
                sBuild = "txtWarehouseFromExt:w.WarehouseDesc>='$1';txtWarehouseToExt:w.WarehouseDesc<='$1'";
                string sDiviClause1 = DataTools.gsClauseAnd("", XmlFunctions.gsBuildClauseFromXML(sBuild, sParams));
                // When neither bound is given, this branch adds no warehouse filter at all.
                if (Extensions.bIsNotNullOrEmpty(sDiviClause1))
                {
                    // Loads the warehouses that fall inside the description range.
                    rs = DataMethods.grsGetDBRecordset(oClientInfo, "WarehouseID", "tdWarehouses as w", sDiviClause1);

                    // 2. Prüfen, ob Hauptlager vorliegt??
                    if (rs.RecordCount == 1)
                    {
                        // A single match counts as a main warehouse when its ParentID is 0 or
                        // points to itself. The filter then takes that warehouse and every
                        // warehouse whose MainParentID is that warehouse.
                        int lWarehouseParentID = DataMethods.glGetDBValue(oClientInfo, "ParentID", "tdWarehouses", "WarehouseID=" + rs.get_Item(0).lValue.ToString());
                        if ((lWarehouseParentID == 0) || (lWarehouseParentID == rs.get_Item(0).lValue))
                        {
                            // Hauptlager liegt vor, Filterung nach MainParentID
                            sRetVal = DataTools.gsClauseAnd(sRetVal, "(w.WarehouseID=" + rs.get_Item(0).lValue.ToString() + " OR w.MainParentID=" + rs.get_Item(0).lValue.ToString() + ")");
                            bHasParent = true;
                        }
                    }
                    // 3. Es liegen kein Hauptlager vor. Durch Vergleich mit den Unterlagern, eine strukturierte Filterung aufbauen
                    if (!bHasParent)
                    {
                        // Otherwise, the listed IDs are each matched warehouse followed by all of
                        // its descendants. Matches 3 and 7, where 4 is a child of 3, give "3,4,7".
                        bFirst = false;
                        osWarehouses = new FastString();
                        
                        while (!rs.EOF)
                        {
                            // A comma goes before every ID except the first matched warehouse. The
                            // recursion adds its own leading commas.
                            if (bFirst)
                                osWarehouses.bAppend(","); else bFirst = true;
                            osWarehouses.bAppend(rs.get_Item("WarehouseID").sValue);
                            mGetSubWarehouses(oClientInfo, rs.get_Item("WarehouseID").lValue, osWarehouses);
                            rs.MoveNext();
                        }
                        sRetVal = DataTools.gsClauseAnd(sRetVal, "w.WarehouseID in (" + osWarehouses.sString + ")");
                    }
                }
            }
            else
            {
                // 1. SQL-Statement für Lagernummer Von/Bis erstellen
                sBuild = "txtWarehouseFromExt:w.WarehouseDesc>='$1';txtWarehouseToExt:w.WarehouseDesc<='$1'";
                // Without the sub-warehouse option, only the plain description range is applied.
                sRetVal = DataTools.gsClauseAnd(sRetVal, XmlFunctions.gsBuildClauseFromXML(sBuild, sParams));
            }
            // Range filters on product number and matchcode; each bound applies only when its
            // parameter is present.
            sBuild = "txtProductFromExt:p.ProductNumber>='$1';txtProductToExt:p.ProductNumber<='$1';txtMatchcodeFrom:p.Matchcode>='$1';txtMatchcodeTo:p.Matchcode<='$1'";
            sRetVal = DataTools.gsClauseAnd(sRetVal, XmlFunctions.gsBuildClauseFromXML(sBuild, sParams));

            // The supplier range refers to alias s, which is why all three queries join
            // tdSuppliers.
            sBuild = "txtMainSupplierFromExt:s.SupplierNumber>='$1';txtMainSupplierToExt:s.SupplierNumber<='$1'";
            sRetVal = DataTools.gsClauseAnd(sRetVal, XmlFunctions.gsBuildClauseFromXML(sBuild, sParams));

            // Product group filter: an exact group match, unless sub-groups are requested.
            sGroupTree = XmlFunctions.gsGetXMLText(sParams, "cboProductGroup", "");
            if (Extensions.bIsNotNullOrEmpty(sGroupTree))
            {
                if (Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkSubProductGroups", "")))
                    sRetVal = DataTools.gsClauseAnd(sRetVal, "p.ProductGroup=" + Extensions.gs2Sql(sGroupTree));
                else
                {
                    // For sub-groups, every group whose tree path starts with the chosen group's
                    // path is included. A group with an empty path falls back to the exact match.
                    sBuild = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + Extensions.gs2Sql(sGroupTree));
                    if (Extensions.bIsNotNullOrEmpty(sBuild))
                        sRetVal = DataTools.gsClauseAnd(sRetVal, "p.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + Extensions.gs2Sql(sBuild + "%") + ")");
                    else
                        sRetVal = DataTools.gsClauseAnd(sRetVal, "p.ProductGroup=" + Extensions.gs2Sql(sGroupTree));
                }
            }

            // *** Filial-Mandantenverwaltung ***
            // * Lager → Alle Filialen/Nur die aktuelle
            if (Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "")))
            {
                // Unless all divisions are requested, only warehouses linked to the current
                // division are kept, checked through their main parent or, when that is null, the
                // warehouse itself.
                nDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
                sRetVal = DataTools.gsClauseAnd(sRetVal, "EXISTS(SELECT WarehouseID " + " FROM tdWarehouseDivisions wd " + " WHERE wd.WarehouseID=ISNULL(w.MainParentID,w.WarehouseID) AND wd.DivisionID=" + nDivisionNr.ToString() + ")");
            }
            // *** Attributsvariablen ***
            sRetVal = DataTools.gsClauseAnd(sRetVal, StringFunctions.Replace(XmlFunctions.gsGetXMLText(sParams, "AttributeClause", ""), "tdProducts.", "p.",
                true));

            // The entity permission clause for products gets the same alias rewrite and is added
            // only when it is not empty.
            sSQLEntityPermissions = dorrador.Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Products");
            if (Extensions.bIsNotNullOrEmpty(sSQLEntityPermissions))
            {                
                sSQLEntityPermissions = StringFunctions.Replace(sSQLEntityPermissions, "tdProducts.", "p.",true);
                sRetVal = Extensions.gsClauseAnd(sRetVal, sSQLEntityPermissions);
            }

            // Anpassungsmöglichkeit um Modifikationen vorzunehmen
            DynamicObject oDynObj = new DynamicObject();
            oDynObj.set_Prop("Params", sParams);
            oDynObj.set_Prop("Clause", sRetVal);
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReport, "", oDynObj);
            sRetVal = oDynObj.get_sProp("Clause","");
            return sRetVal;
        }
    }
}
