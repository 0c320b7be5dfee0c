/*
 * Builds a paged serial-number trace report. For every serial number matched by the filters, it
 * lists stock journal movements with date, warehouse, movement type and a reference, grouped per
 * product and ident group. goGetRptHeader fills the attribute field, table and group-field
 * fragments that grsGetRptBody later appends to its query, so attribute columns reach the body
 * only if the header was built first on the same instance. grsGetRptBody and glGetRptPageCount
 * share the same join chain and the same msGetClause filter, so the page count matches the pages
 * the body returns. gsGetRptInfoString turns the group key produced by the body back into a
 * readable product and serial number caption.
 */
using System;
using System.Collections.Generic;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using static dorrador.Sys.Main.PublicEnums;
using static dorrador.Sys.Xml.XmlFunctions;
using System.Xml;
using System.Data.SqlClient;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;

namespace dorrador.TalsaLor.Reporting.StockInfo
{
    public class StockSerialNumberTraceAll : IRptInterface
    {
        /// <summary>
        /// SQL fragments for attribute columns. goGetRptHeader sets them and reads them back after
        /// the GetReportHeader event, and grsGetRptBody consumes them; they stay null until the
        /// header has been built.
        /// </summary>
        private string sAttrFields;
        private string sAttrGroupFields;
        private string sAttrTables;
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            return Dictionary.gsTranslate(oClientInfo, "Seriennummernverfolgung");
        }

        /// <summary>
        /// Only the group header gets text; every other info string request returns an empty
        /// string.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
        {
            string sValue;
            string[] aVal;
            string sRV = "";
            if (nInfoString == wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // The group value has the form ProductID_IdentGroup as built in grsGetRptBody,
                // e.g. "17_4" gives product 17 in aVal[0] and ident group 4 in aVal[1].
                sValue = gsGetXMLText(sParams, "RptGroupValue");
                aVal = StringFunctions.Split(sValue, "_");
                Recordset rsInfo = DataMethods.grsGetDBRecordset(oClientInfo, "p.ProductNumber, sn.SerialNumber",
                    "tdSerialNumbers sn INNER JOIN tdProducts p ON sn.ProductID = p.ProductID",
                    "(sn.IdentGroup=" + aVal[1].gs2Sql() + ") AND (p.ProductID=" + aVal[0].gs2Sql() + ")");
                // Product and serial number are taken from the current row of the lookup, which
                // filters on both ident group and product.
                sRV = Dictionary.gsTranslate(oClientInfo, "Artikelnummer") + ": " + rsInfo.get_Fields("ProductNumber").sValue +
                    "; " + Dictionary.gsTranslate(oClientInfo, "Seriennummer") + ": " + rsInfo.get_Fields("SerialNumber").sValue;
            }
            return sRV;
        }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oRV = new clsRptHeader();
            oRV.gAddItem("20", "Bew.Art.");
            oRV.gAddItem("140", "Datum");
            oRV.gAddItem("90", "Lager");
            oRV.gAddItem("*", "Verweis");
            // Attribute columns are added after the fixed ones, keyed on snr.ReferenceID; the
            // helper fills the three attribute fragments through the ref parameters.
            ReportingTools.gAddAttributeColumns(oClientInfo, 2310, oRV,
                true, "snr.ReferenceID", ref sAttrFields, ref sAttrTables, ref sAttrGroupFields);
            // The header and the attribute fragments are handed to GetReportHeader handlers for
            // the report named in the Report parameter, which may change them. The fragments are
            // read back afterwards, so the body query uses the changed values.
            DynamicObject oParams = new DynamicObject();
            oParams.set_Prop("Params", sParams);
            oParams.set_Prop("Header", oRV);
            oParams.set_Prop("AttrFields", sAttrFields);
            oParams.set_Prop("AttrTables", sAttrTables);
            oParams.set_Prop("AttrGroupFields", sAttrGroupFields);
            string sEvent = gsGetXMLText(sParams, "Report");
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportHeader", sEvent, "", oParams);
            sAttrFields = oParams.get_sProp("AttrFields");
            sAttrTables = oParams.get_sProp("AttrTables");
            sAttrGroupFields = oParams.get_sProp("AttrGroupFields");
            // Translation runs last, so columns added by the helper or by event handlers are
            // translated too.
            oRV.gbTranslateDescriptions(oClientInfo);
            return oRV;
        }

        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset rsRV;
            int lPageSize = Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting);
            string sFields;
            string sTables;
            string sClause;
            string sSort;
            // The group key joins product id and ident group with an underscore;
            // gsGetRptInfoString splits it again, so the separator and the order must stay in
            // step.
            sFields = "Convert(nvarchar,p.ProductID) + '_' + Convert(nvarchar,sn.IdentGroup) AS RptGroupValue,";
            sFields = sFields + " ssp.PosID AS EntityMovementProof,";
            sFields = sFields + " smt.MovementName,";
            sFields = sFields + " sjm.MovementDate,";
            sFields = sFields + " w.WarehouseID AS EntityWarehouses,";
            sFields = sFields + " w.WarehouseDesc,";
            // ReferenceInfo is selected twice: the Entity_ alias keeps the raw reference value,
            // while the plain ReferenceInfo column is replaced by a description in the loop below.
            sFields = sFields + " ssp.ReferenceInfo AS Entity_hiddenEntityType,";
            sFields = sFields + " ssp.ReferenceInfo,";
            sFields = sFields + " ssp.ReferenceEntity AS HiddenEntityType,";
            sFields = sFields + " sjsn.JournalWarehouseID AS HiddenJW,";
            sFields = sFields + " ssn.StockWarehouseID AS HiddenSW ";
            // Appended as is; it adds nothing when the header was not built or added no attribute
            // columns.
            sFields = sFields + sAttrFields;
            sTables = "tdSerialNumbers As sn";
            sTables = sTables + " INNER JOIN tdProducts as p on p.ProductID=sn.ProductID";
            sTables = sTables + " LEFT JOIN tdSerialNumberReferences AS snr ON sn.IdentGroup = snr.IdentGroup AND sn.ProductID = snr.ProductID";
            // Nested join: journal serial rows are joined through journal warehouse to journal
            // main, and the outer ON also requires sjm.ProductID to equal the product, so only
            // journal entries of the serial's own product attach. Serials without journal entries
            // still appear because of the LEFT JOIN.
            sTables = sTables + " LEFT JOIN tdStockJournalSerialNumbers as sjsn";
            sTables = sTables + "     LEFT JOIN tdStockJournalWarehouse as sjw";
            sTables = sTables + "         LEFT JOIN tdStockJournalMain as sjm";
            sTables = sTables + "             on sjm.JournalMainID = sjw.JournalMainID";
            sTables = sTables + "         on sjsn.JournalWarehouseID = sjw.JournalWarehouseID";
            sTables = sTables + " on sn.IdentGroup=sjsn.IdentGroup";
            sTables = sTables + "     AND sjm.ProductID=p.ProductID";
            // Current stock rows attach the same way, matched by ident group, and through stock
            // warehouse and stock main also by product and variant.
            sTables = sTables + " LEFT OUTER JOIN tdStockSerialNumbers ssn";
            sTables = sTables + "     LEFT JOIN tdStockWarehouses as sw";
            sTables = sTables + "         LEFT JOIN tdStockMain as sm on sm.StockMainID = sw.StockMainID";
            sTables = sTables + "     on sw.StockWarehouseID = ssn.StockWarehouseID";
            sTables = sTables + " ON sn.IdentGroup = ssn.IdentGroup";
            sTables = sTables + "     and sm.ProductID=sn.ProductID";
            sTables = sTables + "     and sw.VariantID=sn.VariantID";
            // Warehouse, session position and movement type all hang off the journal rows, so they
            // are null for serials without movements.
            sTables = sTables + " LEFT JOIN tdWarehouses as w on w.WarehouseID=sjw.WarehouseID";
            sTables = sTables + " LEFT JOIN tdStockSessionPos as ssp on ssp.PosID = sjm.PosID";
            sTables = sTables + " LEFT JOIN tdStockMovementTypes as smt ON ssp.MovementType = smt.MovementID ";
            sTables = sTables + sAttrTables;
            // Same filter as glGetRptPageCount, so the body pages line up with the computed page
            // count.
            sClause = msGetClause(oClientInfo, sParams);
            // Sorting by the group key first keeps each serial's rows together; within it,
            // movements appear by date, then by journal main and journal warehouse id for a fixed
            // order on equal dates.
            sSort = " RptGroupValue, sjm.MovementDate, sjm.JournalMainID, sjw.JournalWarehouseID";
            rsRV = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, "", sSort);
            // Walks the page rows and replaces a non-empty reference key with the description of
            // the referenced entity, using the entity type from the hidden column.
            while (!rsRV.EOF)
            {
                if (rsRV.get_Fields("ReferenceInfo").sValue.bIsNotNullOrEmpty())
                    rsRV.get_Fields("ReferenceInfo").Value = Entities.gsGetEntityDesc(oClientInfo, rsRV.get_Fields("hiddenEntityType").sValue, rsRV.get_Fields("ReferenceInfo").sValue, wfEnumEntityDescType.wfEntityDescTypeRecordIndex);
                rsRV.MoveNext();
            }
            return rsRV;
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
        /// Counts rows over the same joins and filter as grsGetRptBody, but without the attribute
        /// tables, then rounds up to whole pages.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lRecordCount;
            int lPageSize;
            string sTables;
            string sClause;
            // This join chain repeats the one in grsGetRptBody; a change to one must also be made
            // to the other, or the page count drifts from the body.
            sTables = "tdSerialNumbers As sn";
            sTables = sTables + " inner join tdProducts as p on p.ProductID=sn.ProductID";
            sTables = sTables + " LEFT JOIN tdSerialNumberReferences AS snr ON sn.IdentGroup = snr.IdentGroup AND sn.ProductID = snr.ProductID";
            sTables = sTables + " LEFT OUTER join tdStockJournalSerialNumbers as sjsn";
            sTables = sTables + "     LEFT JOIN tdStockJournalWarehouse as sjw";
            sTables = sTables + "         LEFT JOIN tdStockJournalMain as sjm";
            sTables = sTables + "             on sjm.JournalMainID = sjw.JournalMainID";
            sTables = sTables + "         on sjsn.JournalWarehouseID = sjw.JournalWarehouseID";
            sTables = sTables + " on sn.IdentGroup=sjsn.IdentGroup";
            sTables = sTables + "     AND sjm.ProductID=p.ProductID";
            sTables = sTables + " LEFT JOIN tdStockSerialNumbers ssn";
            sTables = sTables + "     LEFT JOIN tdStockWarehouses as sw";
            sTables = sTables + "         LEFT JOIN tdStockMain as sm on sm.StockMainID = sw.StockMainID";
            sTables = sTables + "     on sw.StockWarehouseID = ssn.StockWarehouseID";
            sTables = sTables + " ON sn.IdentGroup = ssn.IdentGroup";
            sTables = sTables + "     and sm.ProductID=sn.ProductID";
            sTables = sTables + "     and sw.VariantID=sn.VariantID";
            sTables = sTables + " LEFT JOIN tdWarehouses as w on w.WarehouseID=sjw.WarehouseID";
            sTables = sTables + " LEFT JOIN tdStockSessionPos as ssp on ssp.PosID = sjm.PosID";
            sTables = sTables + " LEFT JOIN tdStockMovementTypes as smt ON ssp.MovementType = smt.MovementID";
            sClause = msGetClause(oClientInfo, sParams);
            lRecordCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause);
            if (lRecordCount > 0)
            {
                lPageSize = Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting);
                // Integer ceiling division, e.g. 101 rows with page size 50 gives (100 / 50) + 1 =
                // 3 pages, and 100 rows give 2; no rows give 0 pages.
                return ((lRecordCount - 1) / lPageSize) + 1;
            }
            else
                return 0;
        }

        /// <summary>
        /// Builds the WHERE clause from the report parameters, combining every condition with
        /// gsClauseAnd.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = "";
            string sValue;
            string sCat;
            string sEntityClause;
            // Without an upper serial bound, the lower field is used as a pattern. "*" becomes the
            // SQL wildcard, so "AB*" filters with LIKE 'AB%', while a value without "*" matches
            // exactly through LIKE.
            if (gsGetXMLText(sParams, "txtSerialTo").bIsNullOrEmpty())
            {
                string sSerial = gsGetXMLText(sParams, "txtSerialFrom");
                sSerial = StringFunctions.Replace(sSerial, "*", "%");
                if (sSerial.bIsNotNullOrEmpty())
                    sClause = sClause.gsClauseAnd("sn.SerialNumber Like " + sSerial.gsStr2Sql());
            }
            else
            {
                // With an upper bound, both fields form an inclusive range; each template entry
                // maps a parameter name to an expression in which $1 stands for its value.
                sValue = "txtSerialFrom:sn.SerialNumber>='$1';txtSerialTo:sn.SerialNumber<='$1';";
                sClause = sClause.gsClauseAnd(gsBuildClauseFromXML(sValue, sParams));
            }
            sValue = "txtProductFromExt:p.ProductNumber>='$1';txtProductToExt:p.ProductNumber<='$1';";
            sClause = sClause.gsClauseAnd(gsBuildClauseFromXML(sValue, sParams));
            // Product group filter: without chkSubGroups, only the exact group matches.
            sCat = gsGetXMLText(sParams, "cboProductGroup");
            if (sCat.bIsNotNullOrEmpty())
            {
                if (gsGetXMLText(sParams, "chkSubGroups").bIsNullOrEmpty())
                    sClause = sClause.gsClauseAnd("p.ProductGroup=" + sCat.gs2Sql());
                else
                {
                    // With subgroups, the group's ProductGroupTree path is looked up, and every
                    // group whose path starts with it matches; if no path is found, the filter
                    // falls back to the exact group.
                    sValue = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + sCat.gs2Sql());
                    if (sValue.bIsNotNullOrEmpty())
                        sClause = sClause.gsClauseAnd("p.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + (sValue + "%").gs2Sql() + ")");
                    else
                        sClause = sClause.gsClauseAnd("p.ProductGroup=" + sCat.gs2Sql());
                }
            }
            // The permission clause for movement types is written against the full table name, so
            // its prefix is rewritten to the smt alias used in both queries.
            sEntityClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "StockMovementTypes");
            sEntityClause = StringFunctions.Replace(sEntityClause, "tdStockMovementTypes.", "smt.");
            sClause = sClause.gsClauseAnd(sEntityClause);
            return sClause;
        }
    }
}
