/*
 * Builds a paged stock list per warehouse. goGetRptHeader defines the columns and stores product
 * and variant attribute SQL fragments in instance fields. grsGetRptBody splices those fragments
 * into a grouped query that sums warehouse quantities per warehouse, product and, optionally,
 * variant. It then post-processes each fetched row: it converts and formats quantities, blanks
 * repeated product identifiers, and fills serial numbers and min/max stock values through extra
 * lookups. glGetRptPageCount counts the same kind of grouped rows to derive the page total, and
 * msGetClause supplies the WHERE text both use; SysEvents hooks may rewrite header fragments, the
 * clause and the body query parts before use.
 */
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Main = dorrador.Sys.Main;
using Tools = dorrador.Sys.Tools;
using Xml = dorrador.Sys.Xml;
using Permissions = dorrador.Sys.Permissions;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.StockInfo
{
	/// <summary>
	/// Instance fields carry state from goGetRptHeader into grsGetRptBody, so the header must be
	/// built first on the same instance for attribute columns to be selected; otherwise the
	/// fragments are null and add nothing to the concatenated SQL.
	/// </summary>
	public class StockWarehouseList : IRptInterface
	{
		/// <summary>
		/// These captions serve twice: as header column titles and as the keys passed to
		/// ReportingTools.gbSettingShowCol in grsGetRptBody, so renaming one also changes which
		/// column setting is consulted.
		/// </summary>
		private string msUnitDesc = "ME-Bez.";
		private string msStockNotificationCaption = "Meldebestand";
		private string msStockNotificationMaxCaption = "Maximalbestand";

		/// <summary>
		/// SQL fragments for attribute columns, filled by goGetRptHeader and possibly replaced by
		/// GetReportHeader handlers, then appended to the select list, FROM text and GROUP BY of
		/// grsGetRptBody.
		/// </summary>
		private string sAttrFields;
		private string sAttrTables;
		private string sAttrGroupFields;

		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			return Main.Dictionary.gsTranslate(oClientInfo, "Lagerbestandsliste");
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            // Only the group header request gets text; every other info string yields an empty
            // string.
            string functionReturnValue = "";
            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // RptGroupValue carries the warehouse ID that grsGetRptBody selects as
                // w.WarehouseID AS RptGroupValue, so each warehouse group's heading is built from
                // that warehouse's description.
                string sWarehouseDesc = DataMethods.gsGetDBValue(oClientInfo, "WarehouseDesc", "tdWarehouses", "WarehouseID=" + Tools.DataTypeFunctions.glCInt(Xml.XmlFunctions.gsGetXMLText(sParams, "RptGroupValue")));
                functionReturnValue = "$EntityWarehouses$" + 
									  Main.Dictionary.gsTranslate(oClientInfo, "Lagerort") + ": " + sWarehouseDesc;
            }
            return functionReturnValue;
        }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            // Variants appear only when the user holds one of the two listed editions and
            // chkShowVariants is exactly "-1"; the same test is repeated in grsGetRptBody,
            // glGetRptPageCount and msGetClause, and the copies must agree so that columns, fields
            // and grouping match.
            bool bShowVariants = (Permissions.Editions.gbCheckUserEditions(oClientInfo, "WWS4") 
									|| Permissions.Editions.gbCheckUserEditions(oClientInfo, "WWS2")) && Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowVariants") == "-1";
            clsRptHeader oHeader;
            bool bShowSerialNumbers = Tools.DataTypeFunctions.gbCBool(Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowSerialNumbers"));
            bool bShowStockPrice = Tools.DataTypeFunctions.gbCBool(Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowStockPrice"));

            oHeader = new clsRptHeader();
            // Columns follow the order of the body's non-HIDDEN fields after RptGroupValue and
            // EntityProducts (ProductNumber, Matchcode, MatchcodeAdd, type, group and so on). The
            // optional columns hang on the same flags, so a column added or moved here needs the
            // matching field change in grsGetRptBody.
            oHeader.gAddItem("70", "Artikelnummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("*", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

            oHeader.gAddItem("100", "Zusatz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumRptColumns.RptColNoShow);
            oHeader.gAddItem("100", "Artikeltyp", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumRptColumns.RptColNoShow);
            oHeader.gAddItem("100", "Artikelgruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumRptColumns.RptColNoShow);
            oHeader.gAddItem("40", "Herstellernr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumRptColumns.RptColNoShow);
            oHeader.gAddItem("200", "Bezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumRptColumns.RptColNoShow);
            oHeader.gAddItem("200", "Bezeichnung (Zusatz)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumRptColumns.RptColNoShow);
            oHeader.gAddItem("100", "Artikel-EAN", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumRptColumns.RptColNoShow);
            oHeader.gAddItem("200", "Bezeichnung Eng.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumRptColumns.RptColNoShow);
            oHeader.gAddItem("200", "Bezeichnung (Zusatz) Eng.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumRptColumns.RptColNoShow);

            // Variant and serial-number columns come before price and memo, just as VariantDesc
            // and SerialNumbers precede StockPrice and MemoText in the body's select list.
            if (bShowVariants)
            {
                oHeader.gAddItem("27%", "Variante", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oHeader.gAddItem("100", "Varianten-EAN", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumRptColumns.RptColNoShow);
            }

            if (bShowSerialNumbers)
            {
                oHeader.gAddItem("27%", "Seriennummern", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            }

            if (bShowStockPrice)
            {
                // goAddItem returns the item so its number format can be set; StockPrice is shown
                // with four decimal places.
                var vHeaderItem = oHeader.goAddItem("100", "Einkaufspreis", PublicEnums.wfEnumAligns.wfEnumAlignsRight, string.Empty);
                vHeaderItem.sNumberFormat = "#0.0000";
            }

            oHeader.gAddItem("27%", "Memotext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumRptColumns.RptColNoShow);
            // This column shows the formatted text written into WarehouseQuantity per row, not the
            // raw sum, which the body keeps in HIDDENWarehouseQuantity.
            oHeader.gAddItem("50", "Menge", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("35", "ME", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("60", msUnitDesc, PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumRptColumns.RptColNoShow);
            oHeader.gAddItem("90", msStockNotificationCaption, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", PublicEnums.wfEnumRptColumns.RptColNoShow);
            oHeader.gAddItem("100", msStockNotificationMaxCaption, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", PublicEnums.wfEnumRptColumns.RptColNoShow);

            // Product attributes are keyed on p.ProductID; the call fills the three instance
            // fragments by reference.
            ReportingTools.gAddAttributeColumns(oClientInfo, 2000, oHeader, true, "p.ProductID", ref sAttrFields, ref sAttrTables, ref sAttrGroupFields);

            if (bShowVariants)
            {
                string sLocalAttrFields = "";
                string sLocalAttrTables = "";
                string sLocalAttrGroupFields = "";
                // Variant attributes keyed on pv.VariantID are built into local strings and
                // appended with +=, so the product fragments from the previous call are kept. The
                // pv alias exists in the body query only when variants are shown, matching this
                // condition.
                ReportingTools.gAddAttributeColumns(oClientInfo, 2200, oHeader, true, "pv.VariantID", ref sLocalAttrFields, ref sLocalAttrTables, ref sLocalAttrGroupFields);
                sAttrFields += sLocalAttrFields;
                sAttrTables += sLocalAttrTables;
                sAttrGroupFields += sLocalAttrGroupFields;
            }

            // FireEvents
            var oEventParams = new Sys.Tools.DynamicObject();
            // Handlers of the GetReportHeader after-event receive the header and the fragments and
            // may replace the fragments. The values read back below are what grsGetRptBody will
            // use; a missing property comes back as an empty string.
            oEventParams.set_Prop("Params", sParams);
            oEventParams.set_Prop("Header", oHeader);
            oEventParams.set_Prop("AttrFields", sAttrFields);
            oEventParams.set_Prop("AttrTables", sAttrTables);
            oEventParams.set_Prop("AttrGroupFields", sAttrGroupFields);

            var sReport = Xml.XmlFunctions.gsGetXMLText(sParams, "Report");
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportHeader", sReport, "", oEventParams);
            sAttrFields = oEventParams.get_sProp("AttrFields", "");
            sAttrTables = oEventParams.get_sProp("AttrTables", "");
            sAttrGroupFields = oEventParams.get_sProp("AttrGroupFields", "");

            // Translation runs after the event, so columns that handlers added to oHeader are
            // translated too.
            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");
            return oHeader;
        }

        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            // glGetRptPageCount reads the same page size setting, so its page total matches the
            // pages fetched here.
            int lPageSize = Main.Settings.glGetPageSize(oClientInfo);
            string sFields;
            string sTable;
            string sClause;
            string sGroup;
            string sOrder;

            int lRptGroupValue = 0;
            int lProduct = 0;
            Recordset hrsTemp;
            bool bShowVariants = (Permissions.Editions.gbCheckUserEditions(oClientInfo, "WWS4") 
							        || Permissions.Editions.gbCheckUserEditions(oClientInfo, "WWS2")) && Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowVariants") == "-1";

            bool bShowSerialNumbers = Tools.DataTypeFunctions.gbCBool(Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowSerialNumbers"));
            bool bShowStockPrice = Tools.DataTypeFunctions.gbCBool(Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowStockPrice"));
            Recordset hrsFinal;

            // lShowQuantity is shared across rows and receives each conversion result by
            // reference.
            decimal lShowQuantity = default(decimal);
            // lOldWarehouse and lProduct remember the previous row's warehouse and product, which
            // drives the duplicate blanking in the loop.
            int lOldWarehouse = 0;
            string sUnit = "";

            var sReport = Xml.XmlFunctions.gsGetXMLText(sParams, "Report");
            // Each optional per-row lookup is skipped when the report's column setting hides its
            // column, which saves one query per row.
            bool bIsSettingShowUnitDesc = ReportingTools.gbSettingShowCol(oClientInfo, sReport, msUnitDesc, true);
            bool bIsSettingShowStockNotification = ReportingTools.gbSettingShowCol(oClientInfo, sReport, msStockNotificationCaption, true);
            bool bIsSettingShowStockNotificationMax = ReportingTools.gbSettingShowCol(oClientInfo, sReport, msStockNotificationMaxCaption, true);

            // cboShowUnit picks the SQL expression for the display unit. 0 is the base unit, 1 is
            // the stock unit falling back to the base unit when null, and 2 is the warehouse unit.
            // Only the last depends on sw.WarehouseUnit, which is why the GROUP BY adds that
            // column only for 2.
            int lShowUnit = Tools.DataTypeFunctions.glCInt(Xml.XmlFunctions.gsGetXMLText(sParams, "cboShowUnit"));
            switch (lShowUnit)
            {
                case 0:
                    sUnit = "p.BaseUnit";
                    break;
                case 1:
                    sUnit = "isnull(p.StockUnit,p.BaseUnit)";
                    break;
                case 2:
                    sUnit = "sw.WarehouseUnit";
                    break;
            }

            // These columns are prefixed to the GROUP BY further down; pde.Name1 and pde.Name2 are
            // listed under their real names because the select only aliases them.
            string sGroupFields = "ManufacturerNumber, p.Name1, p.Name2, p.EANNumber, pde.Name1, pde.Name2, ";

            // WarehouseQuantity, ShowUnitDesc and SerialNumbers are selected as empty placeholders
            // and filled row by row after the query. The real quantity is
            // SUM(sw.WarehouseQuantity) in HIDDENWarehouseQuantity. MemoText is cast to
            // NVARCHAR(4000) here and in the GROUP BY so that it can be grouped.
            sFields = "w.WarehouseID AS RptGroupValue, " +
                                                      " p.ProductID AS EntityProducts,  p.ProductNumber, p.Matchcode, p.MatchcodeAdd,pt.ProductTypeDesc, pgr.ProductGroupDesc, " +
                                                      " ManufacturerNumber, p.Name1, p.Name2, p.EANNumber, pde.Name1 AS 'eng_Name1', pde.Name2 AS 'eng_Name2', " +
                                                      Tools.BasicFunctions.IIf(bShowVariants, "pv.VariantDesc, ", "") +
                                                      Tools.BasicFunctions.IIf(bShowVariants, "pv.EANNumber AS 'VarEANNumber', ", "") +
                                                      Tools.BasicFunctions.IIf(bShowSerialNumbers, "'' AS SerialNumbers, ", "") +
                                                      Tools.BasicFunctions.IIf(bShowStockPrice, "sm.Price AS StockPrice, ", "") +
                                                      " Cast(p.MemoText as NVARCHAR(4000)) as MemoText, SUM(sw.WarehouseQuantity) AS HIDDENWarehouseQuantity, " +
                                                      " CONVERT(nVarchar(50),'') AS WarehouseQuantity, " + sUnit + " as Showunit, " +
                                                      " '' AS ShowUnitDesc, ";
            sFields += " p.BaseUnit AS HIDDENBaseUnit, " +
                        " p.StockUnit AS HIDDENStockUnit ";

            // HIDDENBaseDecimals supplies the decimal count for formatting the min/max stock
            // columns.
            sFields += ", p.BaseDecimals AS HIDDENBaseDecimals";

            // create Returnfields for MinStockQty and MaxStockQty
            List<string> stockNotificationFields = new List<string>(){"StockNotification","StockNotificationMax"};
            // Adds empty StockNotification and StockNotificationMax columns. The same list later
            // serves as the SQL column names for the lookups and as the field names to fill, so
            // its order, min first and max second, matters.
            foreach (string strStockCol in stockNotificationFields)
                sFields = sFields + ", '' AS " + strStockCol;
            // finish : create Returnfields for MinStockQty and MaxStockQty

            sFields = sFields + sAttrFields;
            // VariantID is always in the result; without variants it is the constant 0, which the
            // row loop treats as no variant in the serial-number and stock-notification lookups.
            if (bShowVariants)
                sFields = sFields + ", sw.VariantID";
            else
                sFields = sFields + ", 0 AS VariantID";


            // The joins are nested: stock warehouses join warehouses, then stock main, and the
            // whole group joins products through the final ON. The aliases p, sm, sw, w, pv, pde
            // and pgr are relied on by msGetClause, the ordering and the attribute fragments.
            sTable = "tdProducts p";
            sTable = sTable + " INNER JOIN tdProductTypes pt ON p.ProductType = pt.ProductTypeID ";
            sTable = sTable + "    INNER JOIN tdStockMain sm";
            sTable = sTable + "        INNER JOIN tdStockWarehouses sw";
            sTable = sTable + "            INNER JOIN tdWarehouses as w on sw.WarehouseID = w.WarehouseID";
            sTable = sTable + "        ON sm.StockMainID = sw.StockMainID";
            if (bShowVariants)
            {
                // Variants are outer-joined on both variant and product ID, so stock rows without
                // a matching variant still appear, with a null VariantDesc.
                sTable = sTable + "        LEFT OUTER JOIN tdProductVariants pv ON sw.VariantID = pv.VariantID ";
                sTable = sTable + "               and sm.ProductID=pv.ProductID";
            }
            sTable = sTable + "    ON p.ProductID = sm.ProductID";
            // Only the Language 'E' description row is joined, feeding eng_Name1 and eng_Name2; a
            // missing row leaves both null.
            sTable = sTable + " LEFT JOIN tdProductDesc pde ON p.ProductID=pde.ProductID AND pde.Language='E'";
            sTable = sTable + " LEFT JOIN tdProductGroups AS pgr ON p.ProductGroup =pgr.ProductGroupName ";
            sTable = sTable + sAttrTables;

            // glGetRptPageCount uses the same clause builder, so filters apply equally to the rows
            // and to the page count.
            sClause = msGetClause(oClientInfo, sParams);
            // Every select column that is not aggregated is grouped here. With cboShowUnit 2,
            // sw.WarehouseUnit is grouped too, so one product stocked under two warehouse units in
            // one warehouse yields two rows.
            if (lShowUnit == 2)
                sGroup = " w.WarehouseID, p.ProductID, p.ProductNumber, pt.ProductTypeDesc, pgr.ProductGroupDesc,p.Matchcode, p.MatchcodeAdd, " + Tools.BasicFunctions.IIf(bShowVariants, "pv.VariantDesc, ", "") +
                                        Tools.BasicFunctions.IIf(bShowVariants, "pv.EANNumber, ", "") +
                                        Tools.BasicFunctions.IIf(bShowStockPrice, "sm.Price, ", "") +
                                        "Cast(p.MemoText as NVARCHAR(4000))," + "sw.WarehouseUnit, p.BaseUnit, p.StockUnit, w.WarehouseDesc";
            else
                sGroup = " w.WarehouseID, p.ProductID, p.ProductNumber, pt.ProductTypeDesc,  pgr.ProductGroupDesc,p.Matchcode, p.MatchcodeAdd, " + Tools.BasicFunctions.IIf(bShowVariants, "pv.VariantDesc, ", "") +
                                        Tools.BasicFunctions.IIf(bShowVariants, "pv.EANNumber, ", "") +
                                        Tools.BasicFunctions.IIf(bShowStockPrice, "sm.Price, ", "") +
                                        "Cast(p.MemoText as NVARCHAR(4000))," + "p.BaseUnit, p.StockUnit, w.WarehouseDesc";

            // Grouping by VariantID keeps a product's variants apart; without it, all variants of
            // a product in a warehouse are summed into one row.
            if (bShowVariants)
                sGroup += ", sw.VariantID";

            sGroup += ", p.BaseDecimals";

            sGroup = sGroup + sAttrGroupFields;
            // HAVING is appended to the GROUP BY text, so a product whose quantities in a
            // warehouse net to zero, such as +5 and -5, is left out.
            sGroup = sGroupFields + sGroup + " HAVING SUM(sw.WarehouseQuantity) <> 0";

            // The order value comes from the request and is inserted into SQL only when
            // mbIsOrderExpression accepts it; otherwise rows sort by warehouse and product only.
            // The warehouse description stays first so each warehouse's rows are adjacent, which
            // the row loop's warehouse-change check depends on.
            string sOrderParam = Xml.XmlFunctions.gsGetXMLText(sParams, "cboOrder");
            if (mbIsOrderExpression(sOrderParam))
                sOrder = " w.WarehouseDesc, " + sOrderParam + ",p.ProductID";
            else
                sOrder = " w.WarehouseDesc,p.ProductID";
            if (bShowVariants)
            {
                // PrintSortVariantDesc -1 sorts variants by description and 2 by the OrderIndex of
                // the first matching dimension value; any other value leaves only the sw.VariantID
                // tiebreaker below.
                var printSortVariantDesc = Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "PrintSortVariantDesc", null);
                // SortCriteria 'VariantDesc'
                if (printSortVariantDesc == -1)
                {
                    sOrder += ", pv.VariantDesc";
                }
                // SortCriteria 'SortSetting'
                else if (printSortVariantDesc == 2)
                {
                    sOrder += ", (SELECT TOP 1 OrderIndex FROM tdDimensionValues dv INNER JOIN tdDimensionCombinations dc ON dc.DimensionValueID=dv.ValueID AND sw.VariantID=dc.VariantID)";
                }
                sOrder += ", sw.VariantID";
            }

            // FireEvents
            var vntEventParams = new Sys.Tools.DynamicObject();
            // The GetReportBody before-event receives every query part and may replace any of
            // them; missing properties come back as empty strings.
            vntEventParams.set_Prop("Params", sParams);
            vntEventParams.set_Prop("Fields", sFields);
            vntEventParams.set_Prop("Table", sTable);
            vntEventParams.set_Prop("Clause", sClause);
            vntEventParams.set_Prop("Group", sGroup);
            vntEventParams.set_Prop("Order", sOrder);

            var vsReport = Xml.XmlFunctions.gsGetXMLText(sParams, "Report");
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "GetReportBody", vsReport, "", vntEventParams);
            sFields = vntEventParams.get_sProp("Fields", "");
            sTable = vntEventParams.get_sProp("Table", "");
            sClause = vntEventParams.get_sProp("Clause", "");
            sGroup = vntEventParams.get_sProp("Group", "");
            sOrder = vntEventParams.get_sProp("Order", "");

            hrsTemp = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTable, sClause, sGroup, sOrder);

            // The loop writes computed values into fields of this copy, hrsFinal, which is what
            // gets returned.
            hrsFinal = DataTools.grsCopyRecordset(hrsTemp);
            hrsTemp = null;
            while (!hrsFinal.EOF)
            {

                // Converts the summed quantity into the row's ShowUnit for that product, then
                // formats it as text into the WarehouseQuantity placeholder; sDBUnit starts as the
                // product's base unit and is passed by reference.
                ProductUnit.gbConvertToTargetUnit(oClientInfo, hrsFinal.get_Fields("HIDDENWarehouseQuantity").cValue, hrsFinal.get_Fields("ShowUnit").sValue, hrsFinal.get_Fields("EntityProducts").lValue, ref lShowQuantity);
                string sDBUnit = hrsFinal.get_Fields("HIDDENBaseUnit").sValue;
                hrsFinal.get_Fields("WarehouseQuantity").Value = ProductUnit.gsFormatUnit(oClientInfo, hrsFinal.get_Fields("EntityProducts").lValue, hrsFinal.get_Fields("ShowUnit").sValue, lShowQuantity, -1, ref sDBUnit);

                //show ShowUnitDesc
                if (bIsSettingShowUnitDesc)
                    hrsFinal.get_Item("ShowUnitDesc").Value = DataMethods.gsGetDBValue(oClientInfo, "UnitDesc", "tdUnits", "UnitName=" + hrsFinal.get_Item("ShowUnit").sValue.gs2Sql());

                // Within one warehouse, consecutive rows of the same product, such as several
                // variants, have EntityProducts, ProductNumber and Matchcode blanked after the
                // first. For rows (warehouse 3, product 7), (3, 7), (4, 7), only the second is
                // blanked, because the third starts a new warehouse. lProduct keeps the real ID
                // for the lookups below even after the field is set to 0.
                if (lOldWarehouse != hrsFinal.get_Fields("RptGroupValue").lValue)
                    lProduct = hrsFinal.get_Fields("EntityProducts").lValue;
                else if (lProduct == hrsFinal.get_Fields("EntityProducts").lValue)
                {
                    hrsFinal.get_Fields("EntityProducts").Value = (object)0;
                    hrsFinal.get_Fields("ProductNumber").Value = (object)"";
                    hrsFinal.get_Fields("Matchcode").Value = (object)"";
                }
                else
                    lProduct = hrsFinal.get_Fields("EntityProducts").lValue;

                int lVariantID = hrsFinal.get_Item("VariantID").lValue;

                if (bShowSerialNumbers)
                {
                    bool addSeperator = false;
                    // Serial numbers are found through their stock bookings in this warehouse. The
                    // variant filter is added only for a nonzero VariantID, so without variants
                    // the serial numbers of all variants of the product in that warehouse are
                    // listed.
                    string strClause = "s.ProductID=" + lProduct + " AND sm.ProductID=" + lProduct + " AND sw.WarehouseID=" + hrsFinal.get_Fields("RptGroupValue").lValue;
                    if (lVariantID != 0) strClause = strClause.gsClauseAnd("sw.VariantID=" + lVariantID);

                    FastRecordset oSerialNumbers;
                    Tools.FastString serialNumbers = new Tools.FastString();

                    oSerialNumbers = DataMethods.gfrsGetFastRecordset(oClientInfo, "s.SerialNumber", "tdSerialNumbers s " +
                                                                                                          " INNER JOIN tdStockSerialNumbers ss ON s.IdentGroup=ss.IdentGroup " +
                                                                                                          " INNER JOIN tdStockWarehouses sw ON sw.StockWarehouseID=ss.StockWarehouseID " +
                                                                                                          " INNER JOIN tdStockMain sm ON sm.StockMainID=sw.StockMainID ", strClause, "", "s.SerialNumber");

                    // Joins the serial numbers with ", " in SerialNumber order; the flag puts the
                    // separator before every value except the first, giving for example A1, B2,
                    // C3.
                    while (!oSerialNumbers.EOF)
                    {
                        if (addSeperator)
                        {
                            serialNumbers.bAppend(", ");
                        }
                        else
                        {
                            addSeperator = true;
                        }
                        serialNumbers.bAppend(oSerialNumbers[0].sValue);
                        oSerialNumbers.MoveNext();
                    }
                    hrsFinal.get_Item("SerialNumbers").Value = serialNumbers.sString;
                }

                // This is updated after the blanking check above, so the next row compares against
                // this row's warehouse.
                lOldWarehouse = hrsFinal.get_Fields("RptGroupValue").lValue;

                if (bIsSettingShowStockNotification | bIsSettingShowStockNotificationMax)
                {
                    var baseDecimals = hrsFinal.get_Fields("HIDDENBaseDecimals").lValue;

                    decimal stockNotification = 0;
                    decimal stockNotificationMax = 0;
                    // Min and max stock resolve in up to three steps, each filling only values
                    // that are still zero: the division's row, then the DivisionNr 0 row, then the
                    // product's own columns. For example, a division row of 5/0 and a division-0
                    // row of 8/20 give 5/20.
                    string whereClause = "ProductID = " + lProduct + 
										" AND VariantID = " + lVariantID;

                    // A non-empty chkAllDivisions drops the division filter, so the first row
                    // returned for any division is taken and the DivisionNr 0 step below is
                    // skipped.
                    var bAllDivisions = !string.IsNullOrEmpty(Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions"));
                    var rsStockNotifications = DataMethods.grsGetDBRecordset(oClientInfo, string.Join(",", stockNotificationFields), "tdProductStockNotifications",
                                            whereClause + (bAllDivisions ? "" : (" AND DivisionNr = " + oClientInfo.oClientProperties.lDivisionNr)));
                    if (!rsStockNotifications.EOF)
                    {
                        stockNotification = rsStockNotifications.get_Item(stockNotificationFields[0]).cValue;
                        stockNotificationMax = rsStockNotifications.get_Item(stockNotificationFields[1]).cValue;
                    }

                    if (!bAllDivisions && (stockNotification == decimal.Zero || stockNotificationMax == decimal.Zero))
                    {
                        rsStockNotifications = DataMethods.grsGetDBRecordset(oClientInfo, string.Join(",", stockNotificationFields), "tdProductStockNotifications",
                                                whereClause + (bAllDivisions ? "" : (" AND DivisionNr = 0")));
                        if (!rsStockNotifications.EOF)
                        {
                            if (stockNotification == decimal.Zero)
                                stockNotification = rsStockNotifications.get_Item(stockNotificationFields[0]).cValue;
                            if (stockNotificationMax == decimal.Zero)
                                stockNotificationMax = rsStockNotifications.get_Item(stockNotificationFields[1]).cValue;
                        }
                    }

                    // This step is also reached with all divisions; the product record supplies
                    // whatever is still zero, and a value that is zero everywhere stays 0.
                    if (stockNotification == decimal.Zero || stockNotificationMax == decimal.Zero)
                    {
                        rsStockNotifications = DataMethods.grsGetDBRecordset(oClientInfo, string.Join(",", stockNotificationFields), "tdProducts",
                                                                            "ProductID = " + lProduct);
                        if (!rsStockNotifications.EOF)
                        {
                            if (stockNotification == decimal.Zero)
                                stockNotification = rsStockNotifications.get_Item(stockNotificationFields[0]).cValue;
                            if (stockNotificationMax == decimal.Zero)
                                stockNotificationMax = rsStockNotifications.get_Item(stockNotificationFields[1]).cValue;
                        }
                    }

                    // Both values are written as text formatted with the product's base decimal
                    // count.
                    hrsFinal.get_Fields(stockNotificationFields[0]).Value = Tools.DataTypeFunctions.gsFormatNumber(stockNotification, baseDecimals);
                    hrsFinal.get_Fields(stockNotificationFields[1]).Value = Tools.DataTypeFunctions.gsFormatNumber(stockNotificationMax, baseDecimals);
                }

                hrsFinal.MoveNext();
            }
            return hrsFinal;
        }

        /// <summary>
        /// No report footer is produced; likewise no group footer below.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        /// <summary>
        /// Counts grouped rows over the same joins and clause as the body and turns them into
        /// pages. 25 rows with page size 10 give (25 - 1) / 10 + 1 = 3, 20 rows give 2, and no rows
        /// gives 0.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            string sFields;
            string sTable;
            string sClause;
            string sGroup = "";
            bool bShowVariants = (Permissions.Editions.gbCheckUserEditions(oClientInfo, "WWS4")
                                   || Permissions.Editions.gbCheckUserEditions(oClientInfo, "WWS2")) &&
                                 Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowVariants") == "-1";

            sClause = msGetClause(oClientInfo, sParams);
            bool bShowStockPrice = Tools.DataTypeFunctions.gbCBool(Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowStockPrice"));

            int lShowUnit = Tools.DataTypeFunctions.glCInt(Xml.XmlFunctions.gsGetXMLText(sParams, "cboShowUnit"));

            sFields = "p.ProductID,w.WarehouseID";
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

            sClause = msGetClause(oClientInfo, sParams);
            // The grouping keys split rows the way the body does for these options: warehouse and
            // product, plus variant, stock price and warehouse unit when the body groups on them
            // too.
            sGroup = "p.ProductID,w.WarehouseID";
            if (bShowVariants)
                sGroup = sGroup + ",PV.VariantID";

            if (bShowStockPrice)
                sGroup = sGroup + ",sm.Price";

            if (lShowUnit == 2)
                sGroup = sGroup + ",sw.WarehouseUnit";

            sGroup = sGroup + " HAVING SUM(sw.WarehouseQuantity) <> 0";

            // The grouped query is wrapped as a derived table so each group counts as one row, not
            // each stock record.
            var strSql = "SELECT " + sFields + " FROM " + sTable + Tools.BasicFunctions.IIf(sClause.bIsNullOrEmpty(), "", " WHERE " + sClause) + " GROUP BY " + sGroup;
            strSql = "(" + strSql + ") as temp";

            var lCount = DataMethods.glGetDBCount(oClientInfo, strSql);
            if (lCount > 0)
            {
                int lPageSize = Main.Settings.glGetPageSize(oClientInfo);
                return (lCount - 1) / lPageSize + 1;
            }
            else
                return 0;
        }

        /// <summary>
        /// Assembles the WHERE text from request parameters by chaining conditions with
        /// gsClauseAnd; both the body query and the page count use it, so every condition must use
        /// the aliases w, p, sm and sw from their FROM text.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string clause = "";
            string refClause = "";

            bool bShowVariants = (Permissions.Editions.gbCheckUserEditions(oClientInfo, "WWS4") || Permissions.Editions.gbCheckUserEditions(oClientInfo, "WWS2")) && Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowVariants") == "-1";

            // Rights
            string attributeClause = Xml.XmlFunctions.gsGetXMLText(sParams, "AttributeClause");
            if (attributeClause.bIsNotNullOrEmpty())
            {
                // Conditions written against tdWarehouses are rewritten to the alias w used in the
                // report's joins.
                attributeClause = Tools.StringFunctions.Replace(attributeClause, "tdWarehouses.", "w.", false);
                clause = clause.gsClauseAnd(attributeClause);
            }

            //Fields
            string caption;

            // With sub-warehouses, the range and group filters first select warehouses in a
            // separate query; the report filter then widens to those warehouses plus their
            // descendants.
            if (Xml.XmlFunctions.gsGetXMLText(sParams, "chkSubWarehouses") == "-1")
            {
                caption = "txtWarehouseFromExt:w.WarehouseDesc>='$1';txtWarehouseToExt:w.WarehouseDesc<='$1'";
                refClause = refClause.gsClauseAnd(Xml.XmlFunctions.gsBuildClauseFromXML(caption, sParams));
                refClause = refClause.gsClauseAnd(msGetWarehouseGroupClause(oClientInfo, sParams));

                if (refClause.bIsNotNullOrEmpty())
                {
                    bool bNoOtherWarehouse = false;
                    bool bNoFirst = false;
                    var warehouses = new Sys.Tools.FastString();
                    var rsWarehouses = DataMethods.grsGetDBRecordset(oClientInfo, "WarehouseID", "tdWarehouses as w", refClause);
                    // A single match that is top-level (ParentID 0 or itself) is covered through
                    // MainParentID, which takes in it and every warehouse under it without walking
                    // the tree.
                    if (rsWarehouses.RecordCount == 1)
                    {
                        var parentID = DataMethods.glGetDBValue(oClientInfo, "ParentID", "tdWarehouses", ("WarehouseID=" + rsWarehouses.get_Item(0).lValue));
                        if (parentID == 0 || parentID == rsWarehouses.get_Item(0).lValue)
                        {
                            clause = clause.gsClauseAnd("(w.WarehouseID=" + rsWarehouses.get_Item(0).lValue + " OR w.MainParentID=" + rsWarehouses.get_Item(0).lValue + ")");
                            bNoOtherWarehouse = true;
                        }
                    }

                    if (!bNoOtherWarehouse)
                    {
                        // Otherwise each matched warehouse and its descendants from
                        // mGetSubWarehouses form a comma list; warehouse 5 with children 8 and 9
                        // gives "5,8,9".
                        while (!rsWarehouses.EOF)
                        {
                            if (bNoFirst)
                                warehouses.bAppend(",");
                            else
                                bNoFirst = true;
                            warehouses.bAppend(rsWarehouses.get_Item("WarehouseID").sValue);
                            mGetSubWarehouses(oClientInfo, rsWarehouses.get_Item("WarehouseID").lValue, warehouses);
                            rsWarehouses.MoveNext();
                        }

                        // This keeps the IN list non-empty when the filters matched no warehouse.
                        if (warehouses.sString.bIsNullOrEmpty())
                            warehouses.bAppend("-9999");

                        var inclause = DataTools.gsHandleINStatementInt(oClientInfo, "StockWarehouseList", warehouses.sString);
                        clause = clause.gsClauseAnd("w.WarehouseID in (" + inclause + ")");
                    }
                }
            }
            else
            {
                // Without sub-warehouses, the range and group conditions go straight into the
                // report clause.
                caption = "txtWarehouseFromExt:w.WarehouseDesc>='$1';txtWarehouseToExt:w.WarehouseDesc<='$1'";
                clause = clause.gsClauseAnd(Xml.XmlFunctions.gsBuildClauseFromXML(caption, sParams));
                clause = clause.gsClauseAnd(msGetWarehouseGroupClause(oClientInfo, sParams));
            }

            // A warehouse type of 0 means no type filter.
            var warehouseType = Tools.DataTypeFunctions.glCInt(Xml.XmlFunctions.gsGetXMLText(sParams, "cboWarehouseType"));
            if (warehouseType != 0)
            {
                clause = clause.gsClauseAnd("w.WarehouseType=" + warehouseType);
            }

            caption = "txtProductFromExt:p.ProductNumber>='$1';txtProductToExt:p.ProductNumber<='$1';txtMatchcodeFrom:p.Matchcode>='$1';txtMatchcodeTo:p.Matchcode<='$1'";
            clause = clause.gsClauseAnd(Xml.XmlFunctions.gsBuildClauseFromXML(caption, sParams));

            string sGroup;
            sGroup = Xml.XmlFunctions.gsGetXMLText(sParams, "cboProductGroup");
            // With chkSubProductGroups at -1, the group's tree path becomes a LIKE prefix so the
            // group and everything below it match; a group without a tree value falls back to an
            // exact match.
            if (sGroup.bIsNotNullOrEmpty())
            {
                if (Xml.XmlFunctions.gsGetXMLText(sParams, "chkSubProductGroups") != "-1")
                    clause = clause.gsClauseAnd("p.ProductGroup=" + sGroup.gs2Sql());
                else
                {
                    string sGroupTree = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + sGroup.gs2Sql());
                    if (sGroupTree.bIsNotNullOrEmpty())
                        clause = clause.gsClauseAnd("p.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + (sGroupTree + '%').gs2Sql() + ")");
                    else
                        clause = clause.gsClauseAnd("p.ProductGroup=" + sGroup.gs2Sql());
                }
            }

            int lSupplier;
            lSupplier = Tools.DataTypeFunctions.glCInt(Xml.XmlFunctions.gsGetXMLText(sParams, "txtMainSupplier"));

            // A supplier of 0 means no supplier filter.
            if (lSupplier != 0)
                clause = clause.gsClauseAnd("p.MainSupplier=" + lSupplier);


            // Expiration date
            if (Xml.XmlFunctions.gsGetXMLText(sParams, "chkOnlyNotExpired") != "-1") // check variant and dimension expiration dates
            {
                // Unless chkOnlyNotExpired is -1, stock rows are excluded whose variant, or a
                // dimension value of that variant, has isExpired = -1; the subquery correlates on
                // the outer sm and sw.
                string eClause;
                eClause = " not exists";
                eClause = eClause + "(";
                eClause = eClause + " Select pv.VariantID";
                eClause = eClause + " from tdProductVariants as pv";
                eClause = eClause + " inner join tdDimensionCombinations as dc on dc.Variantid = pv.Variantid";
                eClause = eClause + " left join tdDimensionValues  as dv on dv.DimensionID = dc.DimensionID and dv.ValueID = dc.DimensionValueID";
                eClause = eClause + " left join tdDimensions as d on d.DimensionID = dc.DimensionID";
                eClause = eClause + " where";
                eClause = eClause + " pv.ProductID = sm.ProductID";
                eClause = eClause + " and pv.VariantID=sw.VariantID";
                eClause = eClause + " and (pv.isExpired = -1 or dv.isExpired = -1)";
                eClause = eClause + ")";
                clause = clause.gsClauseAnd(eClause);
            }


            // Without chkAllDivisions, a warehouse is kept only if its main parent, or the
            // warehouse itself when MainParentID is null, is linked to the user's division.
            // Missing client properties give division 0.
            if (Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions").bIsNullOrEmpty())
            {
                int lDivisionNr = oClientInfo.oClientProperties?.lDivisionNr ?? 0;
                clause = clause.gsClauseAnd("EXISTS(SELECT WarehouseID " +
                                            " FROM tdWarehouseDivisions wd " +
                                            " WHERE wd.WarehouseID=ISNULL(w.MainParentID,w.WarehouseID) AND wd.DivisionID=" + lDivisionNr + ")");
            }

            // Product permission conditions are rewritten from tdProducts. to the alias p.
            var rights = Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Products");
            if (rights.bIsNotNullOrEmpty())
            {
                rights = Tools.StringFunctions.Replace(rights, "tdProducts.", "p.", true);
                clause = clause.gsClauseAnd(rights);
            }

            // FireEvents
            var vntEventParams = new Sys.Tools.DynamicObject();
            // The ReportClause after-event may replace the whole clause.
            vntEventParams.set_Prop("Params", sParams);
            vntEventParams.set_Prop("Clause", clause);

            var vsReport = Xml.XmlFunctions.gsGetXMLText(sParams, "Report");
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", vsReport, "", vntEventParams);
            clause = vntEventParams.get_sProp("Clause", "");

            // Because it is added after the event, the product type filter applies on top of
            // whatever clause the handlers return.
            var productType = Tools.DataTypeFunctions.glCInt(Xml.XmlFunctions.gsGetXMLText(sParams, "cboProductType"));
            if (productType != 0)
            {
                clause = clause.gsClauseAnd("p.ProductType=" + productType);
            }

            return clause;
        }

        /// <summary>
        /// Applies the same exact-or-subtree rule as the product group filter. With
        /// chkSubWarehouseGroups at -1 the tree path becomes a LIKE prefix; otherwise, or when no
        /// tree value exists, the result is an exact match. No chosen group returns an empty
        /// string.
        /// </summary>
        private string msGetWarehouseGroupClause(ClientInfo oClientInfo, string sParams)
        {
            string sGroup;
            sGroup = Xml.XmlFunctions.gsGetXMLText(sParams, "cboWarehouseGroup");
            if (sGroup.bIsNotNullOrEmpty())
            {
                if (Xml.XmlFunctions.gsGetXMLText(sParams, "chkSubWarehouseGroups") != "-1")
                    return "w.WarehouseGroup=" + sGroup.gs2Sql();
                else
                {
                    string sGroupTree = DataMethods.gsGetDBValue(oClientInfo, "WarehouseGroupTree", "tdWarehouseGroups", "WarehouseGroupName=" + sGroup.gs2Sql());
                    if (sGroupTree.bIsNotNullOrEmpty())
                        return "w.WarehouseGroup IN (SELECT WarehouseGroupName FROM tdWarehouseGroups WHERE WarehouseGroupTree LIKE " + (sGroupTree + '%').gs2Sql() + ")";
                    else
                        return "w.WarehouseGroup=" + sGroup.gs2Sql();
                }
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Accepts only word characters, dots, brackets, whitespace and commas. "p.Name1 DESC,
        /// p.Matchcode" passes, while any text with quotes, parentheses, semicolons or hyphens is
        /// rejected and the default order is used.
        /// </summary>
        private static bool mbIsOrderExpression(string sOrder)
        {
            // column names, optionally qualified or bracketed, separated by commas, with ASC/DESC
            return !string.IsNullOrWhiteSpace(sOrder) && Regex.IsMatch(sOrder, @"^[\w\.\[\]\s,]+$");
        }

        /// <summary>
        /// Walks ParentID links depth-first, appending ",ID" for each descendant to osVal. The
        /// caller has already written the starting warehouse, so 5 with children 8 and 9, where 8
        /// has child 12, reads "5,8,12,9".
        /// </summary>
        private void mGetSubWarehouses(ClientInfo oClientInfo, int lWarehouse, Tools.FastString osVal)
        {
            var rsWarehouses = DataMethods.grsGetDBRecordset(oClientInfo, "WarehouseID", "tdWarehouses", "ParentID=" + lWarehouse);
            while (!rsWarehouses.EOF)
            {
                osVal.bAppend("," + rsWarehouses.get_Item(0).lValue);
                mGetSubWarehouses(oClientInfo, rsWarehouses.get_Item(0).lValue, osVal);
                rsWarehouses.MoveNext();
            }
        }
    }
}
