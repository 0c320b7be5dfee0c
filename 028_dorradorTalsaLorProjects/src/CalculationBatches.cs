/*
 * Supplies a paged report of calculation batch items through the IRptInterface members, with rows
 * grouped by batch. It provides a caption, a five-column header, a page count and one page of rows
 * at a time. The page count and the body build their FROM and WHERE text from the same two private
 * helpers, so the number of pages matches the rows returned. Filters come from the XML in sParams:
 * either a single batch ID, or a date range and user, plus an optional status filter.
 */
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using static dorrador.Sys.Main.Dictionary;
using static dorrador.Sys.Data.Extensions;

namespace dorrador.TalsaLor.Projects
{
    public class CalculationBatches : IRptInterface
    {
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sRptCaption = gsTranslate(oClientInfo, "Abrechnungsprotokoll");
            return sRptCaption;
        }

        /// <summary>
        /// Only the group header gets text: the group value in sParams is read as a batch ID and
        /// its description is looked up. Every other info string, and a batch without a
        /// description, yields an empty string.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            if (nInfoString == Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                int lBatchID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue"));
                string sBatchDesc = DataMethods.gsGetDBValue(oClientInfo, "BatchDesc", "tdHRMCalculationBatches", "BatchID=" + lBatchID);
                if (sBatchDesc.bIsNotNullOrEmpty())
                    return gsTranslate(oClientInfo, "Abrechnungsstapel:") + " " + sBatchDesc;
            }
            return "";
        }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oRptHeader = new clsRptHeader();
            oRptHeader.gAddItem("80", "Lieferschein");
            oRptHeader.gAddItem("80", "Rechnung");
            oRptHeader.gAddItem("80", "Status");
            oRptHeader.gAddItem("80", "Datum");
            oRptHeader.gAddItem("*", "Fehlermeldung");
            oRptHeader.gbTranslateDescriptions(oClientInfo);
            return oRptHeader;
        }

        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset oRS;
            int lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            string sSelect = "abi.BatchID AS rptGroupValue, ";
            sSelect += " abi.OrderID AS EntitySalesOrders, ";
            sSelect += " (SELECT so.OrderNumber FROM tdSalesOrders so WHERE abi.OrderID=so.OrderID) AS OrderNumber, ";
            sSelect += " abi.OrderID2 AS EntitySalesOrders, ";
            sSelect += " (SELECT so.OrderNumber FROM tdSalesOrders so WHERE abi.OrderID2=so.OrderID) AS OrderNumber, ";
            // Statuses 1 and 2 show the same translated text, as do -1 and -2. The CASE has no
            // ELSE, so any other status yields NULL.
            sSelect += " CASE abi.CalculationStatus " +
                              " WHEN 1 THEN " + DataTools.gsStr2Sql(gsTranslate(oClientInfo, "erstellt")) +
                              " WHEN 2 THEN " + DataTools.gsStr2Sql(gsTranslate(oClientInfo, "erstellt")) +
                              " WHEN -1 THEN " + DataTools.gsStr2Sql(gsTranslate(oClientInfo, "fehlerhaft")) +
                              " WHEN -2 THEN " + DataTools.gsStr2Sql(gsTranslate(oClientInfo, "fehlerhaft")) +
                         " END, ";
            sSelect += " abi.CalculationDate,abi.ErrorMessage";
            string sTab = msGetTables(oClientInfo);
            // Sorting by BatchID first keeps each batch's items together, in line with the BatchID
            // returned as rptGroupValue.
            oRS = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sSelect, sTab, msGetClause(oClientInfo, sParams), "", "abi.BatchID,abi.BatchItemID");
            return oRS;
        }

        /// <summary>
        /// No report footer or group footer is produced; both footer methods return null.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            int lCount = DataMethods.glGetDBCount(oClientInfo, msGetTables(oClientInfo), msGetClause(oClientInfo, sParams));
            // Rounds up to whole pages. With 45 rows and a page size of 20, (45 - 1) / 20 + 1 = 3;
            // with 40 rows, 39 / 20 + 1 = 2. No rows give zero pages.
            if (lCount > 0)
                return (lCount - 1) / lPageSize + 1;
            else
                return 0;
        }

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        private string msGetTables(ClientInfo oClientInfo)
        {
            string sTab = "tdHRMCalculationBatchItems abi ";
            // This is a LEFT JOIN, but msGetClause always requires ab.BatchType=1, so items
            // without a batch row are filtered out.
            sTab += " LEFT JOIN tdHRMCalculationBatches ab ON abi.BatchID = ab.BatchID ";
            return sTab;
        }

        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = "";
            int lBatchID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtBatchID"));
            // A non-zero batch ID takes precedence, and the date and user filters are then
            // ignored.
            if (lBatchID != 0)
                sClause = "ab.BatchID=" + lBatchID + " AND abi.BatchID=" + lBatchID;
            else
            {
                string sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom");
                string sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo");
                // Each date bound is added only when its text is recognised as a date.
                if (DataTypeFunctions.gbDate(sDateFrom))
                    sClause = DataTools.gsClauseAnd(sClause, "abi.CalculationDate>=" + DataTools.gsDate2Sql(sDateFrom));
                if (DataTypeFunctions.gbDate(sDateTo))
                    sClause = DataTools.gsClauseAnd(sClause, "abi.CalculationDate<=" + DataTools.gsDate2Sql(sDateTo));
                string sUserID = XmlFunctions.gsGetXMLText(sParams, "txtUserID");
                sClause = DataTools.gsClauseAnd(sClause, "ab.UserID=" + sUserID.gs2Sql(), sUserID.bIsNotNullOrEmpty());
            }
            string sCalculationStatus = XmlFunctions.gsGetXMLText(sParams, "cboCalculationStatus");
            // A status selection of 1 keeps items with a positive status, and 2 keeps those with a
            // negative one. Any other value applies no status filter.
            sClause = DataTools.gsClauseAnd(sClause, "abi.CalculationStatus>0", DataTypeFunctions.Val(sCalculationStatus) == 1);
            sClause = DataTools.gsClauseAnd(sClause, "abi.CalculationStatus<0", DataTypeFunctions.Val(sCalculationStatus) == 2);
            sClause = DataTools.gsClauseAnd(sClause, "ab.BatchType=1");
            return sClause;
        }
    }
}
