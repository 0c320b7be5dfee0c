/*
 * Builds a paged sales report from statistic rows joined to sales orders, order positions,
 * products, combination lines and stock prices, and values each sold quantity at a price chosen in
 * the parameters. All settings arrive as XML in sParams, and the chkDetails flag switches between
 * one row per position (grouped by order) and one summed row per order. The private helpers build
 * the SQL tables, clause, fields, grouping, order and valuation expression, and every public
 * method rebuilds them from sParams. Because of this, the headers, body pages, page count and
 * footer totals all describe the same set of rows. The clause is passed through a "ReportClause"
 * event that may replace it before any query runs.
 */
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
    /// <summary>
    /// Holds no fields, so each interface method depends only on oClientInfo and the XML in
    /// sParams, and the methods can be called in any order.
    /// </summary>
    public class InputJournal : wfIRptInterface.IRptInterface
    {
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string gsGetRptCaptionRet = default;
            gsGetRptCaptionRet = Dictionary.gsTranslate(oClientInfo, "Wareneinsatzbuch");
            return gsGetRptCaptionRet;
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string gsGetRptInfoStringRet = "";

            // Only the group header is filled in; any other nInfoString returns an empty string.
            // The group value is the order ID and goes through glCInt before it is placed in the
            // SQL, so "1234" gives OrderID=1234.
            if (nInfoString == wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                Recordset oRec =  DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,CustomerNumber,Matchcode,BookingDate", "tdSalesOrders", "OrderID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")).ToString(), "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // When no order matches, the empty string is returned. Otherwise the text is the
                // order number, the $entitySalesOrders$ token, the translated word, the booking
                // date, then the customer number and matchcode.
                if (oRec.EOF == false)
                {
                    var vntTranslated = new[] { "vom" };
                    Dictionary.gbTranslateArray(oClientInfo, ref vntTranslated);
                    gsGetRptInfoStringRet = oRec.get_Fields("OrderNumber").sValue + " $entitySalesOrders$ " + vntTranslated[0] + " " + oRec.get_Fields("BookingDate").sValue + "; " + oRec.get_Fields("CustomerNumber").sValue + ", " + oRec.get_Fields("Matchcode").sValue;
                    return gsGetRptInfoStringRet;
                }
            }
            return gsGetRptInfoStringRet;
        }

        public wfIRptInterface.clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            wfIRptInterface.clsRptHeader goGetRptHeaderRet = default;
            // Any non-empty chkDetails value turns on detail mode, and every method tests the flag
            // the same way.
            bool bDetails = Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkDetails", ""));
            goGetRptHeaderRet = new wfIRptInterface.clsRptHeader();

            // Both modes give seven columns against nine body fields. The fields without a heading
            // are the ones aliased rptGroupValue or Entity…, so the remaining fields line up with
            // these columns in order.
            if (bDetails)
            {
                goGetRptHeaderRet.gAddItem("50", "Pos.", wfEnumAligns.wfEnumAlignsLeft, "", 0);
                goGetRptHeaderRet.gAddItem("80", "Artikel", wfEnumAligns.wfEnumAlignsLeft, "", 0);
                goGetRptHeaderRet.gAddItem("*", "Bezeichnung", wfEnumAligns.wfEnumAlignsLeft, "", 0);
                goGetRptHeaderRet.gAddItem("50", "Menge", wfEnumAligns.wfEnumAlignsRight, "", 0);
                goGetRptHeaderRet.gAddItem("40", "ME", wfEnumAligns.wfEnumAlignsLeft, "", 0);
                goGetRptHeaderRet.gAddItem("80", "Umsatz", wfEnumAligns.wfEnumAlignsRight, "", 0);
                goGetRptHeaderRet.gAddItem("80", "Wareneinsatz", wfEnumAligns.wfEnumAlignsRight, "", 0);
            }
            else
            {
                goGetRptHeaderRet.gAddItem("80", "Belegnr.", wfEnumAligns.wfEnumAlignsLeft, "", 0);
                goGetRptHeaderRet.gAddItem("50", "Datum", wfEnumAligns.wfEnumAlignsLeft, "", 0);
                goGetRptHeaderRet.gAddItem("80", "Kunde", wfEnumAligns.wfEnumAlignsLeft, "", 0);
                goGetRptHeaderRet.gAddItem("*", "Kurzbezeichnung", wfEnumAligns.wfEnumAlignsLeft, "", 0);
                goGetRptHeaderRet.gAddItem("30", "Land", wfEnumAligns.wfEnumAlignsLeft, "", 0);
                goGetRptHeaderRet.gAddItem("80", "Umsatz", wfEnumAligns.wfEnumAlignsRight, "", 0);
                goGetRptHeaderRet.gAddItem("80", "Wareneinsatz", wfEnumAligns.wfEnumAlignsRight, "", 0);
            }

            goGetRptHeaderRet.gbTranslateDescriptions(oClientInfo, "", "*");
            return goGetRptHeaderRet;
        }

        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset grsGetRptBodyRet = default;
            // This must be the same page-size setting that glGetRptPageCount uses, or the page
            // numbers handed in would not match the page count.
            int lPageSize =  Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            string sFields =  msGetFields(oClientInfo, sParams);
            string sTables =  msGetTables(oClientInfo, sParams);
            string sClause =  msGetClause(oClientInfo, sParams);
            string sGroup =  msGetGroup(oClientInfo, sParams);
            string sOrder =  msGetOrder(oClientInfo, sParams);
            grsGetRptBodyRet = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, sGroup, sOrder, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return grsGetRptBodyRet;
        }

        public wfIRptInterface.clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            wfIRptInterface.clsRptFooter goGetRptFooterRet = default;
            bool bDetails = Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkDetails", ""));
            goGetRptFooterRet = new wfIRptInterface.clsRptFooter();

            if (bDetails)
            {
                // Five label cells are added ahead of the two totals, so the footer spans the
                // seven header columns. The label falls under the description column in detail
                // mode and under the short-name column in summary mode.
                goGetRptFooterRet.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
                goGetRptFooterRet.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
                goGetRptFooterRet.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), wfEnumAligns.wfEnumAlignsRight, "");
                goGetRptFooterRet.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
                goGetRptFooterRet.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
            }
            else
            {
                goGetRptFooterRet.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
                goGetRptFooterRet.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
                goGetRptFooterRet.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
                goGetRptFooterRet.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), wfEnumAligns.wfEnumAlignsRight, "");
                goGetRptFooterRet.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
            }

            Recordset orsTotals = default;
            // The totals use the body's tables and clause without grouping or paging, so they
            // cover every page rather than only the current one.
            string sFields = "SUM(st.Turnover),SUM(" + msGetValField(oClientInfo, sParams) + ")";
            string sTables = msGetTables(oClientInfo, sParams);
            string sClause = msGetClause(oClientInfo, sParams);
            orsTotals = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause, "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // The EOF check keeps the two total cells from being added when the query returns no
            // row.
            if (orsTotals.EOF == false)
            {
                goGetRptFooterRet.gAddItem(DataTypeFunctions.gsFormatNumber(orsTotals[0].cValue, 2), wfEnumAligns.wfEnumAlignsRight, "");
                goGetRptFooterRet.gAddItem(DataTypeFunctions.gsFormatNumber(orsTotals[1].cValue, 2), wfEnumAligns.wfEnumAlignsRight, "");
            }
            return goGetRptFooterRet;
        }

        public wfIRptInterface.clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            wfIRptInterface.clsRptFooter goGetRptGroupFooterRet = default;
            bool bDetails = Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkDetails", ""));

            // In summary mode each body row is already one order, so no group footer is built and
            // null is returned.
            if (bDetails == false)
                return goGetRptGroupFooterRet;

            goGetRptGroupFooterRet = new wfIRptInterface.clsRptFooter();
            goGetRptGroupFooterRet.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
            goGetRptGroupFooterRet.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
            goGetRptGroupFooterRet.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), wfEnumAligns.wfEnumAlignsRight, "");
            goGetRptGroupFooterRet.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
            goGetRptGroupFooterRet.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
            Recordset orsTotals = default;
            string sFields = "SUM(st.Turnover),SUM(" + msGetValField(oClientInfo, sParams) + ")";
            string sTables = msGetTables(oClientInfo, sParams);
            string sClause = msGetClause(oClientInfo, sParams);
            // The group's order ID is added to the shared clause, so the sums cover only that
            // order's detail rows.
            sClause = DataTools.gsClauseAnd(sClause, "so.OrderID=" + DataTypeFunctions.glCInt(vntGroupValue).ToString());
            orsTotals = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause, "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (orsTotals.EOF == false)
            {
                goGetRptGroupFooterRet.gAddItem(DataTypeFunctions.gsFormatNumber(orsTotals[0].cValue, 2), wfEnumAligns.wfEnumAlignsRight, "");
                goGetRptGroupFooterRet.gAddItem(DataTypeFunctions.gsFormatNumber(orsTotals[1].cValue, 2), wfEnumAligns.wfEnumAlignsRight, "");
            }
            return goGetRptGroupFooterRet;
        }

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int glGetRptPageCountRet = default;
            int lRecordCount = default;
            int lPageSize = default;
            string sTables = default;
            string sClause = default;
            string sCount = default;
            bool bDetails = Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkDetails", ""));
            // Normally there is a leftjoin in the tables to fetch all lines.
            // Therefore our page count should be the number of records.
            // But when not fetching details, we only want one line per order. So we change the count to DISTINCT order
            sTables = msGetTables(oClientInfo, sParams);
            sClause = msGetClause(oClientInfo, sParams);

            if (bDetails)
                sCount = "*";
            else
                sCount = "DISTINCT so.OrderID";

            // Counts the rows returned by the same tables and clause as the body. In summary mode
            // it counts distinct orders, because that mode groups one row per order.
            lRecordCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause, sCount, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (lRecordCount > 0)
            {
                lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Rounds up to whole pages: with 101 rows and a page size of 50, (101-1)/50+1 = 3.
                // Zero rows skips this step and returns 0.
                glGetRptPageCountRet = (lRecordCount - 1) / lPageSize + 1;
                return glGetRptPageCountRet;
            }
            return glGetRptPageCountRet;
        }

        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string msGetClauseRet = default;
            bool bDetails = Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkDetails", ""));
            // Find all order entries
            msGetClauseRet = "";
            // Never fetch combinations lines
            msGetClauseRet = DataTools.gsClauseAnd(msGetClauseRet, "(st.CombinationsMark=0 OR st.CombinationsMark=2)");
            // The combination row comes from a LEFT JOIN, so its mark is NULL when the position
            // has no combination line. Such rows are kept.
            msGetClauseRet = DataTools.gsClauseAnd(msGetClauseRet, "(sopc.CombinationsMark IS NULL OR sopc.CombinationsMark=0)");
            // Restrict to criteria
            string ParamsvalTxtOrderNrFromExt = XmlFunctions.gsGetXMLText(sParams, "txtOrderNrFromExt", "");
            string ParamsvalTxtOrderNrToExt = XmlFunctions.gsGetXMLText(sParams, "txtOrderNrToExt", "");
            // Each bound is added only when its text is non-empty, so either end of the order
            // number range can be left open.
            msGetClauseRet = DataTools.gsClauseAnd(msGetClauseRet, "so.OrderNumber>=" + Extensions.gs2Sql(ParamsvalTxtOrderNrFromExt), Extensions.bIsNotNullOrEmpty(ParamsvalTxtOrderNrFromExt));
            msGetClauseRet = DataTools.gsClauseAnd(msGetClauseRet, "so.OrderNumber<=" + Extensions.gs2Sql(ParamsvalTxtOrderNrToExt), Extensions.bIsNotNullOrEmpty(ParamsvalTxtOrderNrToExt));
            string ParamsvalTxtBookingDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateFrom", "");
            string ParamsvalTxtBookingDateTo = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateTo", "");
            // The booking-date parameters filter st.SalesDate from the statistic rows, not
            // so.BookingDate. A value that IsDate rejects adds no filter at all and raises no
            // error.
            msGetClauseRet = DataTools.gsClauseAnd(msGetClauseRet, "st.SalesDate>=" + DataTools.gsDate2Sql(ParamsvalTxtBookingDateFrom), DataTypeFunctions.IsDate(ParamsvalTxtBookingDateFrom));
            msGetClauseRet = DataTools.gsClauseAnd(msGetClauseRet, "st.SalesDate<=" + DataTools.gsDate2Sql(ParamsvalTxtBookingDateTo), DataTypeFunctions.IsDate(ParamsvalTxtBookingDateTo));

            // Must match the choice in msGetTables: unchecked restricts both the rows and the
            // stock-price join to the client's current division.
            if (Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "")))
                msGetClauseRet = DataTools.gsClauseAnd(msGetClauseRet, "st.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
            // Dynamic event
            var oParams = new DynamicObject();
            oParams.set_Prop("Params", sParams);
            oParams.set_Prop("Clause", msGetClauseRet);
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReport, "", oParams);
            msGetClauseRet = oParams.get_sProp("Clause", "");
            return msGetClauseRet;
        }

        private string msGetTables(ClientInfo oClientInfo, string sParams)
        {
            string msGetTablesRet = default;

            // The inner joins drop statistic rows whose order, position or product is missing. The
            // combination join must match both the position and the combination ID so that each
            // statistic row picks up at most its own combination line.
            msGetTablesRet = "tdStatSalesDetail st " + " INNER JOIN tdSalesOrders so ON st.OrderID=so.OrderID " + " INNER JOIN tdSalesOrderPos sop ON st.OrderPosID=sop.OrderPosID " + " INNER JOIN tdProducts p ON st.ProductID=p.ProductID " + " LEFT JOIN tdSalesOrderPosCombinations sopc ON st.OrderPosID=sopc.OrderPosID " + " AND st.OrderPosCombID=sopc.OrderPosCombID";

            // Stock prices come from the variant-0 row of the current division, or of division 0
            // when all divisions are chosen. Where no such row exists the ps prices are NULL, so
            // valuations 2–7 give NULL for that row, and SUM skips it.
            if (Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "")))
                msGetTablesRet = msGetTablesRet + " LEFT JOIN tdProductStockInfo ps ON st.ProductID=ps.ProductID " + " AND ps.VariantID=0 AND ps.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString();
            else
                msGetTablesRet += " LEFT JOIN tdProductStockInfo ps ON st.ProductID=ps.ProductID " + " AND ps.VariantID=0 AND ps.DivisionNr=0";
            return msGetTablesRet;
        }

        private string msGetGroup(ClientInfo oClientInfo, string sParams)
        {
            string msGetGroupRet = default;
            bool bDetails = Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkDetails", ""));

            // Grouping happens only in summary mode. OrderNumber is grouped because it is selected
            // without an aggregate, and the other order columns in msGetFields are wrapped in MIN
            // for the same reason.
            if (bDetails)
                msGetGroupRet = "";
            else
                msGetGroupRet = "so.OrderID, so.OrderNumber";
            return msGetGroupRet;
        }

        private string msGetFields(ClientInfo oClientInfo, string sParams)
        {
            string msGetFieldsRet = default;
            bool bDetails = Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkDetails", ""));

            if (bDetails)
            {
                // Grouping field (for drilldown)
                msGetFieldsRet = "so.OrderID as rptGroupValue, sop.PosNumber, ISNULL(sopc.ProductID,sop.ProductID) AS EntityProducts, ISNULL(sopc.ProductNumber,sop.ProductNumber), ISNULL(sopc.Name1,sop.Name1),st.Quantity,p.BaseUnit,st.Turnover, ";
                msGetFieldsRet += msGetValField(oClientInfo, sParams);
            }
            else
            {
                // MIN only serves to satisfy GROUP BY, since these columns have a single value per
                // order. The trailing SUM matches the footer's valuation total.
                msGetFieldsRet = "so.OrderID as EntitySalesOrders, so.OrderNumber, MIN(so.BookingDate), MIN(so.CustomerID) as EntityCustomers, MIN(so.CustomerNumber), MIN(so.Matchcode), MIN(so.Country), SUM(st.Turnover), ";
                msGetFieldsRet = msGetFieldsRet + "SUM(" + msGetValField(oClientInfo, sParams) + ")";
            }

            return msGetFieldsRet;
        }

        private string msGetValField(ClientInfo oClientInfo, string sParams)
        {
            // Codes 1 to 7 choose which price to multiply by the sold quantity; any other value
            // yields the literal 0, so the valuation column and its totals are zero. For example,
            // code 3 with quantity 4 and an average purchase price of 2.50 gives 10.00.
            int lValuation = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboValuation", ""));

            switch (lValuation)
            {
                case 1:
                    // Uses the combination line's valuation price when one exists, otherwise the
                    // position's price.
                    return "st.Quantity * ISNULL(sopc.ValuationPrice,sop.ValuationPrice)";

                case 2:
                    return "st.Quantity * ps.LastPurchasePrice";

                case 3:
                    return "st.Quantity * ps.AveragePurchasePrice";

                case 4:
                    return "st.Quantity * ps.LastManufacturingPrice";

                case 5:
                    return "st.Quantity * ps.AverageManufacturingPrice";

                case 6:
                    return "st.Quantity * ps.CalcPurchasePrice";

                case 7:
                    return "st.Quantity * ps.CalcPurchasePrice2";

                default:
                    return "0";
            }
        }

        private string msGetOrder(ClientInfo oClientInfo, string sParams)
        {
            string msGetOrderRet = default;
            bool bDetails = Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkDetails", ""));

            if (bDetails)
                msGetOrderRet = "so.OrderNumber, sop.PosIndex";
            else
                msGetOrderRet = "so.OrderNumber";

            return msGetOrderRet;
        }
    }
}
