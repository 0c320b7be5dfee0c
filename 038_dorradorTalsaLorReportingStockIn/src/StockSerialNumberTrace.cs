/*
 * Builds a movement-history report that lists every stock journal movement of each serial number
 * for one product, grouped per serial by IdentGroup. grsGetRptBody exposes IdentGroup as
 * RptGroupValue. For each group, gsGetRptInfoString receives that value back in sParams and runs a
 * separate query for the header line with product, dimension, serial and state. glGetRptPageCount
 * repeats the body's join text and uses the same msGetClause, so both must change together for
 * page counts to match the rows. When the product has no serial-number dimensions, the count is 0
 * and the no-content text explains why.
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
    public class StockSerialNumberTrace : wfRptInterface.IRptInterface
    {
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            return Dictionary.gsTranslate(oClientInfo, "Artikel-Seriennummernverfolgung");
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string sRptInfoString = "";
            // The group header query reads only the first row returned for the group's IdentGroup
            // and product number.
            if (nInfoString == wfRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                Recordset oRS;
                string sSelect, sTables, sClause;
                sSelect = "p.ProductNumber," ;
                sSelect += "d.DimensionName," ;
                sSelect += "'&nbsp;' +  sn.SerialNumber as SerialNumber," ;
                sSelect += "SerialState = CASE " ;

                // The on-stock branch checks journal entries by IdentGroup alone. The taken and
                // unused branches also require the journal's product to match.
                sSelect += "    WHEN (ssn.StockWarehouseID Is Not Null) "; 
                sSelect += "        AND EXISTS (SELECT * FROM tdStockJournalSerialNumbers sjsn "; 
                sSelect += "                WHERE sjsn.IdentGroup = sn.IdentGroup)" ;
                sSelect += "        THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Auf Lager")); 
                sSelect += "    WHEN (ssn.StockWarehouseID Is Null) "; 
                sSelect += "        AND EXISTS (SELECT * FROM tdStockJournalSerialNumbers as sjsn "; 
                sSelect += "                    INNER JOIN tdStockJournalWarehouse as sjw ";
                sSelect += "                        INNER JOIN tdStockJournalMain as sjm "; 
                sSelect += "                        ON sjm.JournalMainID = sjw.JournalMainID "; 
                sSelect += "                    ON sjw.JournalWarehouseID = sjsn.JournalWarehouseID "; 
                sSelect += "                    where sjsn.IdentGroup = sn.IdentGroup and sjm.ProductID=p.ProductID)" ;
                sSelect += "        THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Entnommen")); 
                sSelect += "    WHEN (ssn.StockWarehouseID Is Null) "; 
                sSelect += "        AND NOT EXISTS (SELECT * FROM tdStockJournalSerialNumbers as sjsn "; 
                sSelect += "                    INNER JOIN tdStockJournalWarehouse as sjw ";
                sSelect += "                        INNER JOIN tdStockJournalMain as sjm "; 
                sSelect += "                        ON sjm.JournalMainID = sjw.JournalMainID "; 
                sSelect += "                    ON sjw.JournalWarehouseID = sjsn.JournalWarehouseID "; 
                sSelect += "                    where sjsn.IdentGroup = sn.IdentGroup and sjm.ProductID=p.ProductID)" ;
                sSelect += "        THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Unbenutzt")); 
                sSelect += "    End";
                // The stock branch is nested: a stock serial row counts only if its warehouse row
                // belongs to the same product and variant. Otherwise ssn.StockWarehouseID is NULL.
                sTables = "tdSerialNumbers sn";
                sTables += " INNER JOIN tdProducts p ON sn.ProductID = p.ProductID";
                sTables += " INNER JOIN tdDimensions d ON sn.DimensionID = d.DimensionID";
                sTables += " LEFT OUTER JOIN tdStockSerialNumbers as ssn";
                sTables += "     INNER JOIN tdStockWarehouses as sw";
                sTables += "         INNER JOIN tdStockMain as sm";
                sTables += "         ON sm.StockMainID = sw.StockMainID";
                sTables += "     ON sw.StockWarehouseID = ssn.StockWarehouseID";
                sTables += " ON sn.IdentGroup = ssn.IdentGroup";
                sTables += "     and sm.ProductID=p.ProductID";
                sTables += "     and sw.VariantID=sn.VariantID";
                // RptGroupValue is the IdentGroup emitted by grsGetRptBody for this group.
                sClause = "(sn.IdentGroup=" + XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "").gs2Sql();
                sClause += ") AND (p.ProductNumber=" + XmlFunctions.gsGetXMLText(sParams, "txtProductNumberExt", "").gs2Sql() + ")";
                oRS = DataMethods.grsGetDBRecordset(oClientInfo, sSelect,sTables, sClause,"");
                // Fields are read from the current row without an EOF check, and the stored state
                // text is passed through translation again.
                sRptInfoString = Dictionary.gsTranslate(oClientInfo, "Artikelnummer") + ": " + oRS.get_Fields("ProductNumber").sValue + "; " + 
                oRS.get_Fields("DimensionName").sValue + ": " + oRS.get_Fields("SerialNumber").sValue + "; " +                
                Dictionary.gsTranslate(oClientInfo, "Status") + ": " + Dictionary.gsTranslate(oClientInfo, oRS.get_Fields("SerialState").sValue);
            }
            else if (nInfoString == wfRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoNoContent)
            {
                // txtProductNumber is converted to an integer and used as the product ID for the
                // dimension count. A missing value becomes 0, which fails the count check.
                if (XmlFunctions.gsGetXMLText(sParams, "txtProductNumber", "").bIsNullOrEmpty())
                    sRptInfoString = Dictionary.gsTranslate(oClientInfo, "Sie müssen eine gültige Artikelnummer angeben.");              
                else
                {
                    if (mlGetDimensionCount(oClientInfo,
                        XmlFunctions.gsGetXMLText(sParams, "txtProductNumber", "0").glCInt()) <= 0)
                    {
                        // Shown when the product has no dimension whose type is flagged as a
                        // serial number; glGetRptPageCount returns 0 pages in the same case.
                        sRptInfoString = Dictionary.gsTranslate(oClientInfo, "Sie müssen einen Artikel angeben, der Dimensionen vom Typ \"Seriennummer\" besitzt.");                    
                    }
                }
            }
            return sRptInfoString;
        }

        public wfRptInterface.clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            wfRptInterface.clsRptHeader oHeader = new wfRptInterface.clsRptHeader();

            // Five visible columns; the Entity, Hidden and RptGroupValue fields selected in the
            // body are extra.
            oHeader.gAddItem("20", "Bew.Art.", wfRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("20", "Pos.Nr.", wfRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsCenter);
            oHeader.gAddItem("140", "Datum", wfRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("90", "Lager", wfRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("*", "Verweis", wfRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);            
            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");

            return oHeader;
        }

        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset oRSCopy, oRS;
            int lPageSize = Settings.glGetPageSize(oClientInfo, PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            string sTables, sClause, sOrderBy;
            
            // Aliasing IdentGroup as RptGroupValue is what the group header later receives.
            string sSelect = "sn.IdentGroup AS RptGroupValue,";
            sSelect += " ssp.PosID AS EntityMovementProof,";
            sSelect += " smt.MovementName,";
            sSelect += " ssp.PosID,";
            sSelect += " sjm.MovementDate,";
            sSelect += " w.WarehouseID AS EntityWarehouses,";
            sSelect += " w.WarehouseDesc,";
            // ReferenceInfo is selected twice: once as the entity link key and once as the column
            // that the loop below replaces with a description.
            sSelect += " ssp.ReferenceInfo AS Entity_hiddenEntityType,";
            sSelect += " ssp.ReferenceInfo,";
            sSelect += " ssp.ReferenceEntity AS HiddenEntityType,";
            sSelect += " sjsn.JournalWarehouseID AS HiddenJW,";
            sSelect += " ssn.StockWarehouseID AS HiddenSW";
            // Serials are inner-joined to their product. Journal entries and stock rows are
            // left-joined, so a serial with no movement still yields one row with NULL movement
            // columns.
            sTables = "tdSerialNumbers As sn";
            sTables += " inner join tdProducts as p on p.ProductID=sn.ProductID";
            sTables += " LEFT OUTER join tdStockJournalSerialNumbers as sjsn";
            sTables += "     left join tdStockJournalWarehouse as sjw";
            sTables += "         left Join tdStockJournalMain as sjm";
            sTables += "             on sjm.JournalMainID = sjw.JournalMainID";
            sTables += "         on sjsn.JournalWarehouseID = sjw.JournalWarehouseID";
            // A journal entry is kept only when its journal main row is for the same product as
            // the serial.
            sTables += " on sn.IdentGroup=sjsn.IdentGroup";
            sTables += "     AND sjm.ProductID=p.ProductID";
            sTables += " LEFT OUTER JOIN tdStockSerialNumbers ssn";
            sTables += "     left join tdStockWarehouses as sw";
            sTables += "         left join tdStockMain as sm on sm.StockMainID = sw.StockMainID";
            sTables += "     on sw.StockWarehouseID = ssn.StockWarehouseID";
            sTables += " ON sn.IdentGroup = ssn.IdentGroup";
            sTables += "     and sm.ProductID=sn.ProductID";
            sTables += "     and sw.VariantID=sn.VariantID";
            // The warehouse comes from the journal entry, not from the current stock row, so each
            // movement shows where it was booked.
            sTables += " left join tdWarehouses as w on w.WarehouseID=sjw.WarehouseID";
            sTables += " left join tdStockSessionPos as ssp on ssp.PosID = sjm.PosID";
            sTables += " left JOIN tdStockMovementTypes as smt ON ssp.MovementType = smt.MovementID";
            sClause = msGetClause(oClientInfo, sParams);

            sOrderBy = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            // An empty or invalid sort falls back to proof position and then movement date.
            if (sOrderBy.bIsNullOrEmpty() || !mbIsColumnList(sOrderBy))
                sOrderBy = "EntityMovementProof, sjm.MovementDate";
            else
            {
                // Movement date is appended as a tie-breaker unless it is already the whole sort.
                if (sOrderBy != "sjm.MovementDate")
                {
                    sOrderBy += ", sjm.MovementDate";
                }
            }  
            // Group value always sorts first, so each serial's rows stay together, and journal IDs
            // give a fixed final order. For example cboOrder "w.WarehouseDesc" becomes "
            // RptGroupValue, w.WarehouseDesc, sjm.MovementDate, sjm.JournalMainID,
            // sjw.JournalWarehouseID".
            sOrderBy = " RptGroupValue, " + sOrderBy + ", sjm.JournalMainID, sjw.JournalWarehouseID";

            oRS = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sSelect, sTables, sClause, "", sOrderBy);
            oRSCopy = DataTools.grsCopyRecordset(oRS);
            // Replaces each non-empty reference with its entity description, looked up by the
            // hidden entity type. Empty references stay as they are.
            while (!oRSCopy.EOF)
            {
                if (oRSCopy.get_Fields("ReferenceInfo").sValue.bIsNotNullOrEmpty())
                    oRSCopy.get_Fields("ReferenceInfo").Value = Entities.gsGetEntityDesc(oClientInfo, oRSCopy.get_Fields("hiddenEntityType").sValue, oRSCopy.get_Fields("ReferenceInfo").sValue, 4);
                oRSCopy.MoveNext();
            }
            return oRSCopy;
        }

        public wfRptInterface.clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        public wfRptInterface.clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {  

            string sTables, sClause;
            int lCount, lPageSize;

            // No serial-number dimension on the product means no pages, and the body query is
            // never counted.
            if (mlGetDimensionCount(oClientInfo, XmlFunctions.gsGetXMLText(sParams, "txtProductNumber", "0").glCInt()) > 0)
            {
                // Must stay identical to the join text in grsGetRptBody, or the page count and the
                // rows diverge.
                sTables = "tdSerialNumbers As sn";
                sTables += " inner join tdProducts as p on p.ProductID=sn.ProductID";
                sTables += " LEFT OUTER join tdStockJournalSerialNumbers as sjsn";
                sTables += "     left join tdStockJournalWarehouse as sjw";
                sTables += "         left Join tdStockJournalMain as sjm";
                sTables += "             on sjm.JournalMainID = sjw.JournalMainID";
                sTables += "         on sjsn.JournalWarehouseID = sjw.JournalWarehouseID";
                sTables += " on sn.IdentGroup=sjsn.IdentGroup";
                sTables += "     AND sjm.ProductID=p.ProductID";
                sTables += " LEFT OUTER JOIN tdStockSerialNumbers ssn";
                sTables += "     left join tdStockWarehouses as sw";
                sTables += "         left join tdStockMain as sm on sm.StockMainID = sw.StockMainID";
                sTables += "     on sw.StockWarehouseID = ssn.StockWarehouseID";
                sTables += " ON sn.IdentGroup = ssn.IdentGroup";
                sTables += "     and sm.ProductID=sn.ProductID";
                sTables += "     and sw.VariantID=sn.VariantID";
                sTables += " left join tdWarehouses as w on w.WarehouseID=sjw.WarehouseID";
                sTables += " left join tdStockSessionPos as ssp on ssp.PosID = sjm.PosID";
                sTables += " left JOIN tdStockMovementTypes as smt ON ssp.MovementType = smt.MovementID";
                sClause = msGetClause(oClientInfo, sParams);
                lCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause);
                if (lCount > 0)
                {
                    lPageSize = Settings.glGetPageSize(oClientInfo, PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                    // Rounds up to whole pages: 41 rows at page size 20 give (40 / 20) + 1 = 3.
                    return ((lCount - 1) / lPageSize) + 1;
                }
                else
                    return 0;
            }
            else
                return 0;
        }

        #region private methods

        /// <summary>
        /// Accepts only comma-separated dotted names, each with an optional ASC or DESC in any
        /// case. Any other text, such as a function call, fails and triggers the default sort.
        /// </summary>
        private static bool mbIsColumnList(string sOrderBy)
        {
            return Regex.IsMatch(sOrderBy,
                @"^\s*\w+(\.\w+)*(\s+(ASC|DESC))?\s*(,\s*\w+(\.\w+)*(\s+(ASC|DESC))?\s*)*$",
                RegexOptions.IgnoreCase);
        }

        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sTables = "";
            // These filters test the joined row itself, not an EXISTS subquery: on stock needs
            // both a current stock row and a journal row, and taken needs a journal row but no
            // stock row. Any other state value adds no condition.
            switch (XmlFunctions.gsGetXMLText(sParams, "cboSerialState", ""))
            {
                case "onstock":
                    sTables = "((ssn.StockWarehouseID IS NOT NULL) AND (sjsn.JournalWarehouseID IS NOT NULL))";
                    break;
                case "taken":
                    sTables = "((ssn.StockWarehouseID IS NULL) AND (sjsn.JournalWarehouseID IS NOT NULL))";
                    break;
            }
            
            string sXMLParamsFormat;
            string[] arrParams;
            string sClause;
            // With no upper bound the lower value is a LIKE pattern with * turned into %;
            // otherwise the From and To values form a string range, either side optional.
            if(XmlFunctions.gsGetXMLText(sParams, "txtSerialTo", "").bIsNullOrEmpty())
            {
                string sSN = XmlFunctions.gsGetXMLText(sParams, "txtSerialFrom", "");
                sSN = StringFunctions.Replace(sSN, "*", "%",true);
                if (sSN.bIsNotNullOrEmpty())
                    sTables = DataTools.gsClauseAnd(sTables, "sn.SerialNumber Like " + DataTools.gsStr2Sql(sSN));
            }
            else
            {
                sXMLParamsFormat = "txtSerialFrom:sn.SerialNumber>='$1';txtSerialTo:sn.SerialNumber<='$1';";
                sTables = DataTools.gsClauseAnd(sTables, XmlFunctions.gsBuildClauseFromXML(sXMLParamsFormat, sParams));
            }

            if (XmlFunctions.gsGetXMLText(sParams, "cboDimension", "").bIsNotNullOrEmpty())
            {
                // The combo value is split on "$::$", and only its first part is used as the
                // dimension ID: "X$::$Y" yields sn.DimensionID = 'X'.
                arrParams = StringFunctions.Split(XmlFunctions.gsGetXMLText(sParams, "cboDimension", ""), "$::$");
                sXMLParamsFormat = "sn.DimensionID = " + Convert.ToString(arrParams[0]).gs2Sql();
                sTables = DataTools.gsClauseAnd(sTables, sXMLParamsFormat);
            }

            // Exact product number match; the entry adds no condition when txtProductNumberExt is
            // absent.
            sXMLParamsFormat = "txtProductNumberExt:p.ProductNumber='$1'";
            sTables = DataTools.gsClauseAnd(sTables, XmlFunctions.gsBuildClauseFromXML(sXMLParamsFormat, sParams));

            // The permission clause for movement types is rewritten to alias smt so it applies to
            // the joined movement type row.
            sClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "StockMovementTypes", "");
            sClause = StringFunctions.Replace(sClause, "tdStockMovementTypes.", "smt.", true);
            sTables = DataTools.gsClauseAnd(sTables, sClause);

            return sTables;
        }

        private int mlGetDimensionCount(ClientInfo oClientInfo, int lProductID)
        {
            int lRet;
            // Counts the product's dimensions whose type has IsSerialNumber = -1; "- 1" is read by
            // SQL as minus one. A result of 0 or less means the product has no serial-number
            // dimension.
            lRet = DataMethods.glGetDBValue(oClientInfo,
                "COUNT(pd.ProductID) AS DimCount", 
                    "tdProductDimensions pd " +
                    "INNER JOIN tdDimensions d ON pd.DimensionID = d.DimensionID " +
                    "INNER JOIN tdDimensionTypes dt ON d.DimensionType = dt.DimensionTypeID", 
                "dt.IsSerialNumber = - 1 AND pd.ProductID = " + Convert.ToString(lProductID));

            return(lRet);
        }
        #endregion
     
    }
}
