/*
 * Builds a paged serial-number index report: one row per serial number with its product, state,
 * warehouse, variant and optional attribute columns. goGetRptHeader defines the columns and fills
 * the two attribute-SQL fields, which grsGetRptBody then appends to its SELECT and FROM text.
 * grsGetRptBody and glGetRptPageCount both build their queries from msTables for the joins and
 * msGetClause for the WHERE text. msGetClause turns the XML parameters in sParams into AND-joined
 * conditions for serial range or pattern, warehouse, product, product group, serial state and
 * product permissions. The header must be built on the same instance before the body, or the body
 * has no attribute columns.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Permissions;

using wfRptInterface = dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.Sys.Main.PublicEnums;


namespace dorrador.TalsaLor.Reporting.StockInfo
{
    public class StockSerialNumberIndexAll : wfRptInterface.IRptInterface
    {
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            return Dictionary.gsTranslate(oClientInfo, "Seriennummernverzeichnis");
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            return null;
        }

        public wfRptInterface.clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            wfRptInterface.clsRptHeader oHeader = new wfRptInterface.clsRptHeader();

            oHeader.gAddItem("80", "Artikelnr.", wfRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("*", "Kurzbezeichnung", wfRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("120", "Seriennummer", wfRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("100", "Status", wfRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("80", "Lager", wfRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("100", "Variante", wfRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);            
            // Passes the two private fields by ref, so this call fills sAttrFields and sAttrTable
            // with the attribute SELECT and join text keyed on sref.ReferenceID; grsGetRptBody
            // reads them later on the same instance.
            wfRptInterface.ReportingTools.gAddAttributeColumns(oClientInfo, 2310, oHeader, true, "sref.ReferenceID", ref this.sAttrFields, ref this.sAttrTable);
            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");

            return oHeader;
        }

        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset oRS;
            string sTables, sClause;
            string sPageSize = Convert.ToString(Settings.glGetPageSize(oClientInfo, PublicEnums.wfEnumPageSize.wfPageSizeReporting));

            // EntitySerialNumberReferences joins ProductID, the letter A and IdentGroup into one
            // key, e.g. ProductID 17 and IdentGroup 3 give "17A3".
            string sSelect = "p.ProductID AS EntityProducts, p.ProductNumber, p.Matchcode, (CAST(s.ProductID AS varchar) + 'A' + cast(s.IdentGroup AS varchar)) AS EntitySerialNumberReferences, '&nbsp;' +  s.SerialNumber as SerialNumber, " +
                " SerialState = CASE" +
                "   WHEN (isNull(s.IsUsed,0) = 0 AND isNull(s.isPreselected,0) = 0)" +
                "       THEN " + Dictionary.gsTranslate(oClientInfo, "Unbenutzt").gs2Sql() +
                "   WHEN (isNull(s.IsUsed,0) = 0 AND isNull(s.isPreselected,0) = -1)" +
                "       THEN " + Dictionary.gsTranslate(oClientInfo, "Vorausgewählt").gs2Sql() +
                "   WHEN (ss.StockWarehouseID Is Not Null)" +
                "       THEN " + Dictionary.gsTranslate(oClientInfo, "Auf Lager").gs2Sql() +
                "   WHEN (ss.StockWarehouseID Is Null)" +
                "       THEN " + Dictionary.gsTranslate(oClientInfo, "Entnommen").gs2Sql() +
                "   END,w.WarehouseDesc,pv.VariantDesc";
            // Empty unless goGetRptHeader ran first on this instance; then it adds the attribute
            // columns and their joins.
            sSelect += sAttrFields;
            sTables = msTables(oClientInfo, sParams);
            sTables += sAttrTable;
            sClause = msGetClause(oClientInfo, sParams);
            // The stored fallback applies only when cboOrder is absent from sParams, so an empty
            // cboOrder value reaches the query as an empty ORDER BY.
            String sOrderBy = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "so.BookingDate");
            // A non-empty sort that is not a plain column list is replaced by the default rather
            // than passed into the SQL text.
            if (sOrderBy.bIsNotNullOrEmpty() && !mbIsColumnList(sOrderBy))
                sOrderBy = "so.BookingDate";
            oRS = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, Convert.ToString(sPageSize).glCInt(), sSelect, sTables, sClause, "", sOrderBy);            
            return oRS;
        }
       
        public wfRptInterface.clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {            
            string sTables, sClause;
            int lLines;
            int lPageSize = Settings.glGetPageSize(oClientInfo, PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            sTables = msTables(oClientInfo, sParams);
            sClause = msGetClause(oClientInfo, sParams);
            // Counts with the same joins and WHERE text as the body, without the attribute joins.
            lLines = DataMethods.glGetDBCount(oClientInfo, sTables, sClause);
            // Rounds up to whole pages: 45 rows at page size 20 give (44 / 20) + 1 = 3, 40 rows
            // give 2, and 0 rows return 0 pages.
            if (lLines > 0)
                return ((lLines - 1) / lPageSize) + 1;
            else
                return 0;

        }

        public wfRptInterface.clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        #region private methods

        /// <summary>
        /// Accepts only comma-separated names, each made of word characters with optional dot parts
        /// and an optional ASC or DESC in any case. For example "p.ProductNumber desc,
        /// s.SerialNumber" matches, while anything with parentheses, quotes or semicolons fails.
        /// </summary>
        private static bool mbIsColumnList(string sOrderBy)
        {
            return Regex.IsMatch(sOrderBy,
                @"^\s*\w+(\.\w+)*(\s+(ASC|DESC))?\s*(,\s*\w+(\.\w+)*(\s+(ASC|DESC))?\s*)*$",
                RegexOptions.IgnoreCase);
        }

        private string msTables(ClientInfo oClientInfo, string sParams)
        {
            string sTables;

            // Serials are inner-joined to products, so a serial without a product row is dropped.
            // Variants, references and stock are left-joined, so a serial with no variant or stock
            // row still appears with NULLs.
            sTables = "tdSerialNumbers s " +
                    "INNER JOIN tdProducts p ON s.ProductID=p.ProductID " +                    
                    " LEFT JOIN tdProductVariants pv ON s.VariantID=pv.VariantID " +

                    " LEFT JOIN tdSerialNumberReferences sref ON s.ProductID=sref.ProductID AND s.IdentGroup=sref.IdentGroup " + 
                    " LEFT JOIN tdStockSerialNumbers ss " +
                    " LEFT JOIN tdStockWarehouses sw " +
                    "  LEFT JOIN tdStockMain sm ON sw.StockMainID=sm.StockMainID " +
                    " LEFT JOIN tdWarehouses w ON sw.WarehouseID=w.WarehouseID " +
                    " ON ss.StockwarehouseID=sw.StockwarehouseID " +
                    " ON ss.IdentGroup=s.IdentGroup and sm.ProductID=p.ProductID ";

            return sTables;
        }

        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sTables = "";
            string sTemp,sClause;
            string sXMLParamsFormat;
            string sProductGroup, sProductGroupTree;
                        

            // With no upper bound the lower value is a LIKE pattern, with * turned into %: "AB*"
            // becomes LIKE 'AB%', and a value without * matches exactly.
            if (XmlFunctions.gsGetXMLText(sParams, "txtSerialNumberTo", "").bIsNullOrEmpty())
            {
                sTemp = XmlFunctions.gsGetXMLText(sParams, "txtSerialNumberFrom", "");
                sTemp = StringFunctions.Replace(sTemp, "*", "%",true);
                if (sTemp.bIsNotNullOrEmpty())
                    sTables = DataTools.gsClauseAnd(sTables, "s.SerialNumber Like " + DataTools.gsStr2Sql(sTemp));

            }
            else
            {
                // Each entry maps an XML key to a condition with $1 standing for its value, so a
                // range can have either bound or both.
                sXMLParamsFormat = "txtSerialNumberFrom:s.SerialNumber>='$1';txtSerialNumberTo:s.SerialNumber<='$1';";
                sTables = DataTools.gsClauseAnd(sTables, XmlFunctions.gsBuildClauseFromXML(sXMLParamsFormat, sParams));
            }

            // Warehouse description and product number ranges compare as strings and are always
            // ANDed in.
            sXMLParamsFormat = "txtWarehouseFromExt:w.WarehouseDesc>='$1';txtWarehouseToExt:w.WarehouseDesc<='$1';" +
            "txtProductFromExt:p.ProductNumber>='$1';txtProductToExt:p.ProductNumber<='$1';";
            sTables = DataTools.gsClauseAnd(sTables, XmlFunctions.gsBuildClauseFromXML(sXMLParamsFormat, sParams));

            sProductGroup = XmlFunctions.gsGetXMLText(sParams, "cboProductGroup", "");
            if (sProductGroup.bIsNotNullOrEmpty())
            {
                // An empty chkSubGroups means exact group match only.
                if (XmlFunctions.gsGetXMLText(sParams, "chkSubGroups", "").bIsNullOrEmpty()) 
                {
                    sTables = DataTools.gsClauseAnd(sTables, "p.ProductGroup=" + sProductGroup.gs2Sql());
                }
                else
                {
                    // With subgroups requested, the group's tree path is looked up, and every
                    // group whose path starts with it is included through LIKE path%. If no path
                    // is found, the filter falls back to the exact group.
                    sProductGroupTree = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups",
                        "ProductGroupName=" + sProductGroup.gs2Sql());

                    if (sProductGroupTree.bIsNotNullOrEmpty())
                        sTables = DataTools.gsClauseAnd(sTables, "p.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + (sProductGroupTree + "%").gs2Sql() + ")");
                    else
                        sTables = DataTools.gsClauseAnd(sTables, "p.ProductGroup=" + sProductGroup.gs2Sql());

                }
            }

            // An unrecognised or empty state adds no condition.
            switch(XmlFunctions.gsGetXMLText(sParams, "cboSerialState", ""))
            {
                case "onstock":
                                        // On stock needs a stock warehouse row and at least one
                                        // journal entry for the same IdentGroup and product. Taken
                                        // below is the same check without a stock row.
                                        sTables = DataTools.gsClauseAnd(sTables, "((ss.StockWarehouseID IS NOT NULL) AND EXISTS (SELECT *  FROM tdStockJournalSerialNumbers as sjsn "+
                                        " inner join tdStockJournalWarehouse on sjsn.JournalWarehouseID = tdStockJournalWarehouse.JournalWarehouseID "+
                                        " inner join tdStockJournalMain as sjm on tdStockJournalWarehouse.JournalMainID = sjm.JournalMainID "+
                                        " WHERE sjsn.IdentGroup = s.IdentGroup and sjm.ProductID=p.ProductID ))");
                    break;
                case "taken":
                                        sTables = DataTools.gsClauseAnd(sTables, "((ss.StockWarehouseID IS NULL) AND EXISTS (SELECT *  FROM tdStockJournalSerialNumbers as sjsn "+
                                        " inner join tdStockJournalWarehouse on sjsn.JournalWarehouseID = tdStockJournalWarehouse.JournalWarehouseID "+
                                        " inner join tdStockJournalMain as sjm on tdStockJournalWarehouse.JournalMainID = sjm.JournalMainID "+
                                        " WHERE sjsn.IdentGroup = s.IdentGroup and sjm.ProductID=p.ProductID))");

                    break;
                case "unused":

                                        // Unused needs both flags at 0, no stock row and no
                                        // journal entry for this IdentGroup and product at all.
                                        sTables = DataTools.gsClauseAnd(sTables,"(isNull(s.isPreselected,0)=0 AND isNull(s.isUsed,0)=0 AND"+
                                        "((ss.StockWarehouseID IS NULL) AND NOT EXISTS (SELECT *  FROM tdStockJournalSerialNumbers as sjsn "+ 
                                        " inner join tdStockJournalWarehouse on sjsn.JournalWarehouseID = tdStockJournalWarehouse.JournalWarehouseID "+
                                        " inner join tdStockJournalMain as sjm on tdStockJournalWarehouse.JournalMainID = sjm.JournalMainID "+
                                        " WHERE sjsn.IdentGroup = s.IdentGroup and sjm.ProductID=p.ProductID)))");

                    break;
                case "preselected":                    
                                        // Same as unused except that isPreselected must be -1.
                                        sTables = DataTools.gsClauseAnd(sTables, "(isNull(s.isPreselected,0)=-1 AND isNull(s.isUsed,0)=0 AND " +
                                        "((ss.StockWarehouseID IS NULL) AND NOT EXISTS (SELECT *  FROM tdStockJournalSerialNumbers as sjsn "+ 
                                        " inner join tdStockJournalWarehouse on sjsn.JournalWarehouseID = tdStockJournalWarehouse.JournalWarehouseID "+
                                        " inner join tdStockJournalMain as sjm on tdStockJournalWarehouse.JournalMainID = sjm.JournalMainID "+
                                        " WHERE sjsn.IdentGroup = s.IdentGroup and sjm.ProductID=p.ProductID)))");
                    break;
            }

            // Rewrites the product permission clause from the full table name to alias p so it
            // fits the joins from msTables.
            sClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Products", "");
            if (sClause.bIsNotNullOrEmpty())
            {
                sClause = StringFunctions.Replace(sClause, "tdProducts.", "p.", false);
                sTables = DataTools.gsClauseAnd(sTables, sClause);
            }
            // Falls back to a condition that is always true, so callers never receive an empty
            // WHERE text.
            if (sTables.bIsNullOrEmpty())
                sTables = " 1=1 ";
            return sTables;

        }


        #endregion

        #region private members

        /// <summary>
        /// Shared between goGetRptHeader, which fills them, and grsGetRptBody, which appends them;
        /// both start empty.
        /// </summary>
        private String sAttrFields = "";
        private String sAttrTable = "";

        #endregion
    }
}
