/*
 * Builds a serial number index for one product, one row per serial group (IdentGroup). Each row
 * shows a state, one column per serial-number dimension of the product, the warehouse and the
 * variant. glGetRptPageCount loads the product's serial dimensions into oDimList, and
 * goGetRptHeader and grsGetRptBody build their dimension columns from that list; the body also
 * reads its first entry. msGetClause filters on serial state, warehouse and product ranges and
 * keeps only rows of one serial dimension, while the other dimensions are joined in beside it. The
 * product ID is the txtProductNumber parameter converted to an integer; a product with no serial
 * dimensions gets zero pages and a no-content message.
 */
using System;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.StockInfo
{
    public class StockSerialNumberIndex : IRptInterface
    {
        /// <summary>
        /// Serial-number dimensions of the selected product. It is filled once by glGetRptPageCount
        /// and is null until then; goGetRptHeader adds no dimension columns while it is null.
        /// </summary>
        private Dimensions oDimList;
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            return Dictionary.gsTranslate(oClientInfo, "Artikel-Seriennummernverzeichnis");
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string sInfoString = "";

            // RptGroupValue carries the product ID, because grsGetRptBody selects sn.ProductID
            // under that alias. The ID is looked up for the product's number and matchcode, and
            // the "$EntityProducts$" marker is emitted verbatim before the text.
            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                Recordset oRec;
                oRec = DataMethods.grsGetDBRecordset(oClientInfo, "ProductNumber,Matchcode", "tdProducts", "ProductID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue")).ToString());
                sInfoString = "$EntityProducts$" + Dictionary.gsTranslate(oClientInfo, "Artikelnummer") + ": " + oRec.get_Fields("ProductNumber").sValue
                    + "; " + Dictionary.gsTranslate(oClientInfo, "Matchcode") + ": " + oRec.get_Fields("Matchcode").sValue;
            }
            else if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoNoContent)
            {

                // Explains an empty report: either no txtProductNumber was given, or the product
                // has no serial-number dimensions. Otherwise the text stays empty.
                if (XmlFunctions.gsGetXMLText(sParams, "txtProductNumber").bIsNullOrEmpty())
                    sInfoString = Dictionary.gsTranslate(oClientInfo, "Sie müssen eine gültige Artikelnummer angeben.");
                else if (mlGetDimensionCount(oClientInfo, DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtProductNumber", "0"))) <= 0)
                    sInfoString = Dictionary.gsTranslate(oClientInfo, "Sie müssen einen Artikel angeben, der Dimensionen vom Typ \"Seriennummer\" besitzt.");
            }

            return sInfoString;
        }
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oHeader = new clsRptHeader();
            // Header order is status, one column per dimension captioned with its name, then
            // warehouse and variant.
            oHeader.gAddItem("100", "Status", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            if (oDimList != null)
            {
                foreach (DimensionItem elem in oDimList)
                {
                    oHeader.gAddItem("*", elem.sDimName, PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                }
            }
            oHeader.gAddItem("100", "Lager", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("100", "Variante", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gbTranslateDescriptions(oClientInfo);
            return oHeader;
        }
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset oRec;
            int lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            
            // The CASE is tested top to bottom, with null flags counted as 0. Both flags 0 gives
            // "Unbenutzt"; not used but preselected (-1) gives "Vorausgewählt". Any other case
            // gives "Auf Lager" when a stock row with a warehouse matched and "Entnommen" when
            // none did; for example, isUsed -1 with no matching stock row gives "Entnommen".
            // Labels are translated first and then embedded as SQL string literals.
            string sColumns = "sn.IdentGroup AS HiddenIdentGroup,";
            sColumns += " sn.ProductID AS RptGroupValue,";
            sColumns += " SerialState = CASE";
            sColumns += "   WHEN (isNull(sn.isUsed,0) = 0 AND isNull(sn.isPreselected,0) = 0)";
            sColumns += "       THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Unbenutzt"));
            sColumns += "   WHEN (isNull(sn.isUsed,0) = 0 AND isNull(sn.isPreselected,0) = -1)";
            sColumns += "       THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Vorausgewählt"));
            sColumns += "   WHEN (ssn.StockWarehouseID Is Not Null)";
            sColumns += "       THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Auf Lager"));
            sColumns += "   WHEN (ssn.StockWarehouseID Is Null)";
            sColumns += "       THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Entnommen"));
            sColumns += "   End,";
            // Joins product and group into one text key, e.g. ProductID 12 and IdentGroup 7 give
            // "12A7".
            sColumns += "(CAST(sn.ProductID AS varchar) + 'A' + cast(sn.IdentGroup AS varchar)) AS EntitySerialNumberReferences, ";
            // Adds one column per dimension, aliased "SN" plus the dimension ID and read from that
            // dimension's own join alias below. Each serial number is prefixed with the text
            // '&nbsp;'.
            foreach (DimensionItem elem in oDimList)
            {
                sColumns += "'&nbsp;' +  sntbl_" + elem.lDimID.ToString() + ".SerialNumber AS SN" + elem.lDimID.ToString() + ", ";
            }
            sColumns += " w.warehouseDesc, ";
            sColumns += " pv.VariantDesc";


            // Nested left joins: a serial number picks up a stock row only when that row has the
            // same IdentGroup and its stock main belongs to the same product. Warehouse and
            // variant come through that stock row, so without a match they are null, and the CASE
            // above then yields the taken state. The inner join to products lets the clause filter
            // on product number and matchcode.
            string sTable = " tdSerialNumbers As sn";
            sTable += "   left outer join tdStockSerialNumbers as ssn";
            sTable += "       left outer join tdStockWarehouses as sw";
            sTable += "           left outer join tdStockMain as sm";
            sTable += "           on sm.StockMainID = sw.StockMainID";
            sTable += "       on sw.StockWarehouseID = ssn.StockWarehouseID";
            sTable += "       left join tdWarehouses as w";
            sTable += "       on w.WarehouseID = sw.WarehouseID";
            sTable += "       left join tdProductVariants as pv";
            sTable += "       on pv.VariantID = sw.VariantID";
            sTable += "   on ssn.IdentGroup = sn.IdentGroup";
            sTable += "       and sm.ProductID = sn.ProductID";
            sTable += "   Inner join tdProducts as p on p.ProductID = sn.ProductID";

            // Each dimension joins its own copy of tdSerialNumbers on the same group, the same
            // product and that dimension's ID. This puts the serial numbers of all dimensions of a
            // group side by side in one row.
            foreach (DimensionItem elem in oDimList)
            {
                sTable += " LEFT OUTER JOIN tdSerialNumbers sntbl_" + elem.lDimID.ToString() + " ON sn.IdentGroup = sntbl_" + elem.lDimID.ToString() +
                    ".IdentGroup  AND sn.ProductID = sntbl_" + elem.lDimID.ToString() + ".ProductID  AND " + elem.lDimID.ToString() + " = sntbl_" + elem.lDimID.ToString() + ".DimensionID ";
            }

            string sWhereParts, sGrouping;
            sWhereParts = msGetClause(oClientInfo, sParams);
            sGrouping = "";

            string sSortOrder = "";
            sSortOrder = msGetSafeOrder(XmlFunctions.gsGetXMLText(sParams, "cboOrder"));

            // With no usable user order, rows sort by the first dimension's serial number column.
            // A user order that does not start with "SN" gets that column appended as a
            // tiebreaker, e.g. "w.warehouseDesc" becomes "w.warehouseDesc, SN5" when the first
            // dimension ID is 5.
            if (string.IsNullOrEmpty(sSortOrder))
                sSortOrder = "SN" + oDimList[0].lDimID.ToString();
            else if    (StringFunctions.Left(sSortOrder,2) != "SN")
                sSortOrder = sSortOrder + ", SN" + oDimList[0].lDimID.ToString();
            
            // The grouping is empty, so every row matched by the clause becomes a report row.
            oRec = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sColumns, sTable, sWhereParts, sGrouping, sSortOrder);

            return oRec;
        }

        private static string msGetSafeOrder(string sOrder)
        {
            if (string.IsNullOrEmpty(sOrder))
                return sOrder;
            foreach (char ch in sOrder)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '.' && ch != ',' && ch != ' ')
                    return "";
            }
            return sOrder;
        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        /// <summary>
        /// Returns 0 pages when the product has no serial-number dimensions. Otherwise it loads
        /// oDimList if that has not happened yet and counts rows over the serial number joins and
        /// the body's clause. The count becomes pages by integer ceiling, e.g. 41 rows at 20 per
        /// page give 40 / 20 + 1 = 3.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int iDimsCount;
            int nRecCount;
            int nPageSize;
            int idx = 0;
            string sTables;
            string sWhereParts;
            iDimsCount = mlGetDimensionCount(oClientInfo, DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtProductNumber", "0")));
            if (iDimsCount <= 0)
                return 0;
            else
            {
                if (oDimList == null)
                {
                    oDimList = new Dimensions();
                    Recordset oDims = DataMethods.grsGetDBRecordset(oClientInfo, "d.DimensionID AS DimID, d.DimensionName AS DName",
                        "tdProductDimensions pd INNER JOIN tdDimensions d ON pd.DimensionID = d.DimensionID INNER JOIN tdDimensionTypes dt ON d.DimensionType = dt.DimensionTypeID",
                        "(pd.ProductID = " + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtProductNumber")).ToString() + ") AND (dt.IsSerialNumber = -1)");
                    // Each dimension is added with its ID, which is also passed as text for the
                    // first argument, and its name. It is flagged visible and not linked, and its
                    // running position is passed as text in the last argument.
                    while (!oDims.EOF)
                    {
                        string wfoDim_sDimEntity = oDims.get_Fields("DimID").sValue;
                        int wfoDim_lDimID = oDims.get_Fields("DimID").lValue;
                        string wfoDim_sDimName = oDims.get_Fields("DName").sValue;
                        bool wfoDim_bDimIsVisible = true;
                        bool wfoDim_bIsLinked = false;
                        string wfoDim_sLinkedDimLevel_BM_ID = System.Convert.ToString(idx);
                        oDimList.Add(ref wfoDim_sDimEntity, ref wfoDim_lDimID, ref wfoDim_sDimName, ref wfoDim_bDimIsVisible, ref wfoDim_bIsLinked, ref wfoDim_sLinkedDimLevel_BM_ID);
                        oDims.MoveNext();
                        idx += 1;
                    }
                }

                sTables = " tdSerialNumbers As sn";
                sTables += "   left outer join tdStockSerialNumbers as ssn";
                sTables += "       left outer join tdStockWarehouses as sw";
                sTables += "           left outer join tdStockMain as sm";
                sTables += "           on sm.StockMainID = sw.StockMainID";
                sTables += "       on sw.StockWarehouseID = ssn.StockWarehouseID";
                sTables += "       left join tdWarehouses as w";
                sTables += "       on w.WarehouseID = sw.WarehouseID";
                sTables += "       left join tdProductVariants as pv";
                sTables += "       on pv.VariantID = sw.VariantID";
                sTables += "   on ssn.IdentGroup = sn.IdentGroup";
                sTables += "       and sm.ProductID = sn.ProductID";
                sTables += "   Inner join tdProducts as p on p.ProductID = sn.ProductID";
                foreach (DimensionItem elem in oDimList)
                {
                    sTables += " LEFT OUTER JOIN tdSerialNumbers sntbl_" + elem.lDimID.ToString() + " ON sn.IdentGroup = sntbl_" + elem.lDimID.ToString() +
                        ".IdentGroup  AND sn.ProductID = sntbl_" + elem.lDimID.ToString() + ".ProductID  AND sn.DimensionID = sntbl_" + elem.lDimID.ToString() + ".DimensionID ";
                }

                sWhereParts = msGetClause(oClientInfo, sParams);
                // Counts all rows of the join under the same clause as the body; no grouping is
                // applied in either place.
                nRecCount = DataMethods.glGetDBCount(oClientInfo, sTables, sWhereParts, "*");
                if (nRecCount > 0)
                {
                    nPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                    return (nRecCount - 1) / nPageSize + 1;
                }
                else
                    return 0;
            }

        }

        /// <summary>
        /// The product ID is read straight from the parameter XML so the clause can pin rows to one
        /// serial dimension. An empty txtProductNumber leaves it at 0.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string clause = "";
            string sTemp;
            int lProdID = 0;
            var oXML = new dorrador.Sys.Xml.XmlDocument();
            oXML.loadXML(sParams);
            var oLongTxtPRODNUMBER = oXML.selectSingleNode("//*/txtProductNumber");
            if (oLongTxtPRODNUMBER.text.bIsNotNullOrEmpty()) lProdID = DataTypeFunctions.glCInt(oLongTxtPRODNUMBER.text);

            // Correlated subquery that is true when the stock journal has a serial entry for the
            // same group and product. The onstock and taken states require such an entry, while
            // unused and preselected require its absence.
            string sInnerSql = "(select * from "+
                " tdStockJournalSerialNumbers sjsn "+
                " inner join tdStockJournalWarehouse sjw ON sjsn.JournalWarehouseID = sjw.JournalWarehouseID "+
                " inner join tdStockJournalMain sjm ON sjw.JournalMainID = sjm.JournalMainID "+
                " WHERE sjsn.IdentGroup = sn.IdentGroup and sjm.ProductID = sn.ProductID)";

            // Seriennummer Status Filter
            switch (XmlFunctions.gsGetXMLText(sParams, "cboSerialState"))
            {
                // onstock and taken both need isUsed = -1 and a journal entry; they differ only in
                // whether a stock row with a warehouse matched.
                case "onstock":
                    clause = "(isNull(sn.isUsed,0)=-1 AND (ssn.StockWarehouseID IS NOT NULL) AND EXISTS "+ sInnerSql+")";
                    break;
                case "taken":
                    clause = "(isNull(sn.isUsed,0)=-1 AND (ssn.StockWarehouseID IS NULL) AND EXISTS " + sInnerSql + ")";
                    break;
                case "unused":
                    clause = "(isNull(sn.isPreselected,0)=0 AND isNull(sn.isUsed,0)=0 AND (ssn.StockWarehouseID IS NULL) AND NOT EXISTS " + sInnerSql + ")";
                    break;
                case "preselected":
                    clause = "(isNull(sn.isPreselected,0)=-1 AND isNull(sn.isUsed,0)=0 AND (ssn.StockWarehouseID IS NULL) AND NOT EXISTS " + sInnerSql + ")";
                    break;
                // Any other cboSerialState value, including an empty one, adds no state condition.
                default:
                    break;
            }

            // Lager von/bis
            sTemp = "txtWarehouseFromExt:w.WarehouseDesc>='$1';txtWarehouseToExt:w.WarehouseDesc<='$1'";
            // Pairs for gsBuildClauseFromXML, with the field's value in place of $1. Here they
            // give an inclusive range on warehouse description; the next step applies an exact
            // product number and a matchcode range.
            clause = DataTools.gsClauseAnd(clause, XmlFunctions.gsBuildClauseFromXML(sTemp, sParams));

            // Artikelnummer von/bis
            sTemp = "txtProductNumberExt:p.ProductNumber='$1';txtMatchcodeFrom:p.Matchcode>='$1';txtMatchcodeTo:p.Matchcode<='$1'";
            clause = DataTools.gsClauseAnd(clause, XmlFunctions.gsBuildClauseFromXML(sTemp, sParams));

            // Keeps only rows whose dimension is the one returned by mlGetFirstSerialDimension, so
            // each group appears once. This step is skipped when no product ID was read.
            if (lProdID != 0)
                clause = DataTools.gsClauseAnd(clause, "sn.DimensionID = " + mlGetFirstSerialDimension(oClientInfo, lProdID).ToString());
            
            return clause;
        }

        private void mGetQuerySnippets(ref string sSnipSelect, ref string sSnipWhere,ref string sSnipFrom)
        {
            string sSelect, wheresnip, fromsnip;

            sSelect = "";
            wheresnip = "";
            fromsnip = "";

            wheresnip = "(sn_main.DimensionID = " + System.Convert.ToString(oDimList[0].lDimID) + ")";
            foreach (DimensionItem elem in oDimList)
            {
                if (elem.sDimName != oDimList[0].sDimName)
                {
                    sSelect = sSelect + "'&nbsp;' +  sntbl_" + System.Convert.ToString(elem.lDimID) + ".SerialNumber AS SN" + System.Convert.ToString(elem.lDimID) + ", ";
                    wheresnip = wheresnip + " AND (sntbl_" + System.Convert.ToString(elem.lDimID) + ".DimensionID = " + System.Convert.ToString(elem.lDimID) + ")";
                    fromsnip = fromsnip + "LEFT OUTER JOIN tdSerialNumbers sntbl_" + System.Convert.ToString(elem.lDimID) + " ON sn_main.IdentGroup = sntbl_" + System.Convert.ToString(elem.lDimID) +
                        ".IdentGroup ";
                }
            }
            sSnipSelect = sSelect;
            sSnipWhere = wheresnip;
            sSnipFrom = fromsnip;
        }
        /// <summary>
        /// Counts the product's dimensions whose dimension type has IsSerialNumber = -1. A result
        /// of 0 makes the page count 0 and selects the second no-content message.
        /// </summary>
        private int mlGetDimensionCount(ClientInfo oClientInfo, int lProductID)
        {
            int nDimCount=0;
            nDimCount = DataMethods.glGetDBValue(oClientInfo, "COUNT(pd.ProductID) AS DimCount",
                "tdProductDimensions pd INNER JOIN tdDimensions d ON pd.DimensionID = d.DimensionID INNER JOIN tdDimensionTypes dt ON d.DimensionType = dt.DimensionTypeID",
                "dt.IsSerialNumber = - 1 AND pd.ProductID = " + System.Convert.ToString(lProductID));
            return nDimCount;
        }
        /// <summary>
        /// Returns the DimensionID of the first row (Top 1) among the product's dimensions whose
        /// type has IsSerialNumber = -1.
        /// </summary>
        private int mlGetFirstSerialDimension(ClientInfo oClientInfo, int lProductID)
        {
            int nDimID = 0;
            nDimID = DataMethods.glGetDBValue(oClientInfo, "Top 1 pd.DimensionID",
                "tdProductDimensions pd INNER JOIN tdDimensions d ON pd.DimensionID = d.DimensionID INNER JOIN tdDimensionTypes dt ON d.DimensionType = dt.DimensionTypeID",
                "dt.IsSerialNumber = - 1 AND pd.ProductID = " + System.Convert.ToString(lProductID));
            return nDimID;
        }

    }
}
