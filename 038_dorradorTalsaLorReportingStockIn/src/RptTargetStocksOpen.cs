/*
 * Builds a paged report of target stocks per warehouse and product, showing each stored target
 * quantity next to the stock summed in that warehouse. The page count and the body both call
 * msGetTables and msGetClause, so they count and page the same joined rows with the same filter.
 * The filter is built from the XML parameters and can be replaced by handlers of a "ReportClause"
 * event. The header and body raise their own events, so handlers can change columns or SQL parts
 * before use. Body rows get their display columns filled after loading, and no footers are
 * produced.
 */
using System.Collections.Generic;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using Data = dorrador.Sys.Data;
using Main = dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Reporting.StockInfo
{
    public class RptTargetStocksOpen : wfIRptInterface.IRptInterface
    {
        #region metIRptInterface
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            // Übersetzungstest: "Auswertung Zielbestände"
            return Main.Dictionary.gsTranslate(oClientInfo, "Auswertung Zielbestände");
        }
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            // Returns an empty string for every requested info string.
            return "";
        }
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            string sTable = msGetTables(oClientInfo, sParams);
            string sClause = msGetClause(oClientInfo, sParams);

            // Counts with the same tables and clause as grsGetRptBody, so the page count matches
            // the pages the body can return.
            int lCount = Data.DataMethods.glGetDBCount(oClientInfo, sTable, sClause, "*", Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lCount > 0)
            {
                int lPageSize = Main.Settings.glGetPageSize(oClientInfo, Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Rounds up, for example 45 rows with page size 20 give (44 / 20) + 1 = 3 pages,
                // and exactly 40 rows give 39 / 20 + 1 = 2.
                return (lCount - 1) / lPageSize + 1;
            }
            else return 0;
        }
        public wfIRptInterface.clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            wfIRptInterface.clsRptHeader oHeader = new wfIRptInterface.clsRptHeader();
            // Übersetzungstest: "Lagerort"
            oHeader.gAddItem("100", "Lagerort", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("100", "Artikelnr", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("*", "Kurzbezeichnung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("100", "Artikeltyp", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oHeader.gAddItem("100", "Lagerbestand", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);
            oHeader.gAddItem("100", "Zielbestand", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);
            oHeader.gAddItem("40", "ME", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            DynamicObject oEventInfo = new DynamicObject();
            oEventInfo.set_Prop("Params", sParams);
            oEventInfo.set_Prop("Header", oHeader);
            string sReportID = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            // Handlers may add or change header items here, and translation runs afterwards so
            // their descriptions are translated as well.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportHeader", sReportID, "", oEventInfo);

            oHeader.gbTranslateDescriptions(oClientInfo, "", "*"); // Alle Felder übersetzen
            return oHeader;
        }
        public Data.Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            int lPageSize = Main.Settings.glGetPageSize(oClientInfo, Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            string sTable = msGetTables(oClientInfo, sParams);
            string sClause = msGetClause(oClientInfo, sParams);
            // DisplayStock and DisplayTarget are selected as empty strings only so the recordset
            // has columns to fill in the loop below. The Hidden columns carry the raw quantities
            // and decimals. The stock subquery sums warehouse quantities of all stock variants
            // whose main variant matches the target's VariantID, with 0 standing for no main
            // variant. It yields NULL when nothing is in stock.
            string sFields = "ts.WarehouseID AS EntityWarehouses,w.WarehouseDesc, "
                           + "p.ProductID AS EntityProducts,p.ProductNumber, p.Matchcode, pt.ProductTypeDesc, "
                           + " '' AS DisplayStock, "
                           + "'' AS DisplayTarget, "
                           + " p.BaseUnit, "
                           + "p.BaseDecimals as HiddenDecimals, "
                           + "ts.BaseQuantity AS HiddenDisplayTarget, ";
            // Lagerbestand im Lagerort, summiert über die zugehörigen Varianten
            sFields = sFields + "(SELECT SUM(WarehouseQuantity) FROM tdStockWarehouses sw " +
                                 " INNER JOIN tdStockMain sm ON sw.StockMainID=sm.StockMainID " +
                                 " LEFT JOIN tdProductVariants pv2 ON sw.VariantID=pv2.VariantID   " +
                                 " WHERE sm.ProductID=ts.ProductID AND sw.WarehouseID=ts.WarehouseID AND ISNULL(pv2.MainVariantID,0)=ts.VariantID" +
                                 ") AS HiddenDisplayStock,  ";
            // VariantDesc comes from the left join and is NULL for targets without a variant.
            sFields = sFields + "pv.VariantDesc as HiddenVariantDesc";
            int lOrder = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboOrder", ""));
            string sOrder = "";
            // A value outside 0 to 2 leaves the order empty.
            switch (lOrder)
            {
                case 0: sOrder = "w.WarehouseDesc, p.ProductNumber, pv.VariantDesc"; break;
                case 1: sOrder = "p.ProductNumber, pv.VariantDesc, w.WarehouseDesc"; break;
                case 2: sOrder = "p.Matchcode, p.ProductNumber, pv.VariantDesc, w.WarehouseDesc"; break;
            }
            string sGroup = "";
            DynamicObject oEventInfo = new DynamicObject();
            oEventInfo.set_Prop("Params", sParams);
            oEventInfo.set_Prop("Fields", sFields);
            oEventInfo.set_Prop("Table", sTable);
            oEventInfo.set_Prop("Clause", sClause);
            oEventInfo.set_Prop("Group", sGroup);
            oEventInfo.set_Prop("Order", sOrder);
            string sReportID = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            // Handlers may rewrite any SQL part, and every part is read back afterwards. A
            // property a handler removes comes back as an empty string.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "GetReportBody", sReportID, "", oEventInfo);
            sFields = oEventInfo.get_sProp("Fields", "");
            sTable = oEventInfo.get_sProp("Table", "");
            sClause = oEventInfo.get_sProp("Clause", "");
            sGroup = oEventInfo.get_sProp("Group", "");
            sOrder = oEventInfo.get_sProp("Order", "");

            // Loads only page lPage of lPageSize rows, and the loop then writes formatted values
            // into those rows before returning them.
            Data.Recordset rs = Data.DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTable, sClause, sGroup, sOrder, Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Anzeige der Felder ggf. Formattieren
            while (!rs.EOF)
            {
                // Both quantities use the product's base decimals, so target and stock of one row
                // are formatted alike.
                rs.get_Item("DisplayTarget").Value = DataTypeFunctions.gsFormatNumber(rs.get_Item("HiddenDisplayTarget").cValue, rs.get_Item("HiddenDecimals").lValue);
                rs.get_Item("DisplayStock").Value = DataTypeFunctions.gsFormatNumber(rs.get_Item("HiddenDisplayStock").cValue, rs.get_Item("HiddenDecimals").lValue);
                // Appends the variant to the matchcode, for example "Bolt" and variant "Red"
                // become "Bolt - Red"; rows without a variant keep the plain matchcode.
                if (Data.Extensions.bIsNotNullOrEmpty(rs.get_Item("HiddenVariantDesc").sValue))
                    rs.get_Item("Matchcode").Value = rs.get_Item("Matchcode").sValue + " - " + rs.get_Item("HiddenVariantDesc").sValue;
                rs.MoveNext();
            }
            return rs;
        }

        public wfIRptInterface.clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            // The report has no group footers.
            return null;
        }

        public wfIRptInterface.clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // Summe bilden macht wenig Sinn, da die ME unterschiedlich sein können. Summe pro ME oder ME-Umrechnungen wären aufwendig.
            return null;
        }
        #endregion // metIRptInterface

        #region Support-methods
        private string msGetTables(ClientInfo oClientInfo, string sParams)
        {
            // The inner joins drop target rows whose product, product type or warehouse is
            // missing. The left join keeps targets without a variant.
            string sTables = "tdStockTargetStocks ts "
                + " INNER JOIN tdProducts p ON ts.ProductID = p.ProductID "
                + " INNER JOIN tdProductTypes pt ON p.ProductType = pt.ProductTypeID "
                + " INNER JOIN tdWarehouses w ON ts.WarehouseID = w.WarehouseID "
                + " LEFT JOIN tdProductVariants pv ON ts.VariantID = pv.VariantID";
            return sTables;
        }
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = "";
            // von Lagerort, Bis Lagerort
            string sTranslate = "txtWarehouseFromExt:w.WarehouseDesc>='$1';txtWarehouseToExt:w.WarehouseDesc<='$1'";
            // Each entry pairs a parameter name with a condition template using $1. The warehouse
            // range compares descriptions as text, inclusive at both ends.
            sClause = Data.Extensions.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sTranslate, sParams));
            // von Artikel, Bis Artikel, von Stichwort, bis Stichwort
            sTranslate = "txtProductFromExt:p.ProductNumber>='$1';txtProductToExt:p.ProductNumber<='$1';" +
                "txtMatchcodeFrom:p.Matchcode>='$1';txtMatchcodeTo:p.Matchcode<='$1'";
            // Product number and matchcode ranges are inclusive text comparisons as well, and each
            // one is added only through the same XML translation.
            sClause = Data.Extensions.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sTranslate, sParams));
            // Produktgruppe (ggf. mit Subgruppen)
            string sProductGroup = XmlFunctions.gsGetXMLText(sParams, "cboProductGroup", "");
            if (Data.Extensions.bIsNotNullOrEmpty(sProductGroup))
            {
                // Without the subgroup flag the group must match exactly.
                if (Data.Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkSubProductGroups", "")))
                    sClause = Data.Extensions.gsClauseAnd(sClause, "p.ProductGroup=" + Data.Extensions.gs2Sql(sProductGroup));
                else
                {
                    //产品组的关系树不是一个普通的父子层级，而是通过 ProductGroupTree 构建的一个层级结构。你可以使用 SQL LIKE 来查找所有与给定产品组相关的子产品组
                    string sProductGroupTree = Data.DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + Data.Extensions.gs2Sql(sProductGroup), "", Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // The stored tree value is used as a prefix, so every group whose tree starts
                    // with it, the group itself included, is matched. If the group is not found or
                    // its tree is empty, the filter falls back to an exact match.
                    if (Data.Extensions.bIsNotNullOrEmpty(sProductGroupTree))
                        sClause = Data.Extensions.gsClauseAnd(sClause, "p.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + Data.Extensions.gs2Sql(sProductGroupTree + "%") + ")");
                    else
                        sClause = Data.Extensions.gsClauseAnd(sClause, "p.ProductGroup=" + Data.Extensions.gs2Sql(sProductGroup));
                }
            }
            // Keeps only targets not yet reached. With stock 3 and target 5 the row is kept, while
            // stock 5 or more drops it. ISNULL makes a product with no stock count as 0 and so be
            // kept for any positive target.
            if (DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkOnlyOpen", "")))
            {
                sClause = Data.Extensions.gsClauseAnd(sClause, " (SELECT ISNULL(SUM(WarehouseQuantity),0) FROM tdStockWarehouses sw "
                                 + " INNER JOIN tdStockMain sm ON sw.StockMainID=sm.StockMainID "
                                 + " LEFT JOIN tdProductVariants pv2 ON sw.VariantID=pv2.VariantID "
                                 + " WHERE sm.ProductID=ts.ProductID AND sw.WarehouseID=ts.WarehouseID AND ISNULL(pv2.MainVariantID,0)=ts.VariantID" + ")"
                                 + " < ts.BaseQuantity");
            }
            // Artikelart
            var lProductTypeId = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboProductType", ""));
            // Zero means no product type filter, so only a nonzero parsed value adds the
            // condition.
            if (lProductTypeId != 0)
            {
                sClause = Data.Extensions.gsClauseAnd(sClause, "p.ProductType=" + lProductTypeId.ToString());
            }
            DynamicObject oEventInfo = new DynamicObject();
            oEventInfo.set_Prop("Params", sParams);
            oEventInfo.set_Prop("Clause", sClause);
            string sReportID = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            // Handlers may replace the whole clause. The result is used by both the page count and
            // the body, so any change affects both alike.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReportID, "", oEventInfo);
            sClause = oEventInfo.get_sProp("Clause", "");
            return sClause;
        }
        #endregion // Support-methods
    }
}
