/*
 * Builds a paged report of sales orders whose OrderCompleted or OrderCompleted1 flag is -1, with
 * column headings, a caption and a "nothing found" text. glGetRptPageCount and grsGetRptBody both
 * take their WHERE clause from msGetClause. That method combines the XML parameters, division,
 * permissions and any event-handler changes into that clause, so the page count and the page rows
 * match. The page size is stored in mlPageSize only by glGetRptPageCount. If grsGetRptBody runs
 * before it, the page size is still 0.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using dorrador.TalsaLor.Reporting.wfIRptInterface;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

using dorrador.Sys.Data;

using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using static dorrador.Sys.Main.PublicEnums;

using dorrador.Sys.Permissions;

using dorrador.Sys.Tools;

using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
    class SalesCompletedOrders : IRptInterface
    {

        /// <summary>
        /// Page size for reporting, set in glGetRptPageCount and read by grsGetRptBody.
        /// </summary>
        int mlPageSize;

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {

            // Counting and paging must use the same size. Otherwise the page count and the pages
            // actually read would not match.
            mlPageSize = Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting);

            // Alle Datensätze zählen
            int lAll = DataMethods.glGetDBCount(oClientInfo, "tdSalesOrders AS so ", msGetClause(oClientInfo, sParams), "*", wfEnumDataSources.wfDataSourceClient);

            // Wieviele Seiten werden gebraucht
            if (lAll > 0)
                return (lAll - 1) / mlPageSize + 1;
            else
                return 0;

        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;                // Kein Footer
        }

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, Object vntGroupValue)
        {
            return null;                // Kein Footer
        }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {

            // Rückgabeobjekt anlegen
            clsRptHeader oRptHeader = new clsRptHeader();

            // Felddefinition hinzufügen
            oRptHeader.gAddItem("60", "Belegdatum", wfEnumAligns.wfEnumAlignsLeft);
            // Only the columns given a wfEnumHeaderOptions flag get underline or bold. The rest
            // pass 0, a raw 512, or nothing.
            oRptHeader.gAddItem("90", "Belegnummer", wfEnumAligns.wfEnumAlignsLeft, "", (int)wfEnumHeaderOptions.wfEnHdOptFontUnderLined);
            oRptHeader.gAddItem("100", "Belegart");
            oRptHeader.gAddItem("80", "Kundennummer");
            oRptHeader.gAddItem("*", "Kurzbezeichnung");
            oRptHeader.gAddItem("100", "Bearbeiter");
            oRptHeader.gAddItem("60", "Status", wfEnumAligns.wfEnumAlignsLeft, "", (int)wfEnumHeaderOptions.wfEnHdOptFontUnderLined);
            oRptHeader.gAddItem("60", "Zustand");
            oRptHeader.gAddItem("100", "Wunschtermin", wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oRptHeader.gAddItem("50", "Bruttobetrag", wfEnumAligns.wfEnumAlignsRight, "", (int)wfEnumHeaderOptions.wfEnHdOptFontBold);
            oRptHeader.gAddItem("30", "WKZ");

            oRptHeader.gAddItem("50", "Belegherkunft", wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oRptHeader.gAddItem("30", "Lieferung erfüllt", wfEnumAligns.wfEnumAlignsCenter, "", 0);
            oRptHeader.gAddItem("30", "Vollständig erfüllt", wfEnumAligns.wfEnumAlignsCenter, "", 0);
            oRptHeader.gAddItem("250", "Memotext", wfEnumAligns.wfEnumAlignsLeft, "", 512);

            // Die Überschriften in der aktuellen Sprache benennen
            oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");
            return oRptHeader;
        }

        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {

            // Ergebnisobjekt
            Recordset rsRecords = null;

            // Variablen
            string sFields;
            string sTable;
            string sClause;
            string sOrderBy;

            // The LEFT JOIN keeps orders that have no matching row in tdSalesOrderStates. For
            // those, sos.StateDesc comes back NULL.
            sTable = "tdSalesOrders AS so LEFT JOIN tdSalesOrderStates AS sos ON so.ManualOrderState = sos.StateID";

            // The OrderState labels are translated and quoted as SQL literals on each call. The
            // CASE has no ELSE, so any OrderState outside 0 to 3 yields NULL. Each IIF shows 'x'
            // only when its completion flag is exactly -1.
            sFields = "so.OrderDate" +
                     ",so.OrderID as EntitySalesOrders" +
                     ",so.OrderNumber" +
                     ",so.OrderTypeDesc" +
                     ",so.CustomerID as EntityCustomers" +
                     ",so.CustomerNumber" +
                     ",so.Matchcode" +
                     ", CONVERT(NVARCHAR(50),UserName) AS UserName" +
                     ", sos.StateDesc" +
                     ", CASE OrderState WHEN 0 THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Neu")) + " WHEN 1 THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Verarbeitet")) + " WHEN 2 THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Geändert")) + " WHEN 3 THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Gedruckt")) + "END" +
                     ", so.DeliveryRequestDate" +
                     ",so.OrderSumGross" +
                     ", so.CurrUnit" +
                     ", so.OrderSource" +
                     ", IIF(so.OrderCompleted1=-1,'x','')" +
                     ", IIF(so.OrderCompleted=-1,'x','')" +
                     ",so.MemoText";


            // Selektion aus den XML-Parametern erzeugen
            sClause = msGetClause(oClientInfo, sParams);

            // Sortierung
            sOrderBy = XmlFunctions.gsGetXMLText(sParams, "cboOrder");
            // The sort text comes straight from the XML and is pasted into ORDER BY. Anything
            // containing characters other than letters, digits, underscore, dot, comma, brackets
            // and space is dropped.
            if (!Regex.IsMatch(sOrderBy ?? "", @"^[A-Za-z0-9_.,\[\] ]*$"))
            {
                sOrderBy = "";
            }
            // The table is aliased as so, so full table prefixes must be rewritten. Replace
            // changes every occurrence, e.g. "tdSalesOrders.OrderDate,tdSalesOrders.OrderNumber"
            // becomes "so.OrderDate,so.OrderNumber".
            if (sOrderBy.StartsWith("tdSalesOrders"))
            {
                sOrderBy = sOrderBy.Replace("tdSalesOrders", "so");
            }
            // " desc" is appended once at the end. With a multi-column sort, only the last column
            // is descending.
            if (DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkOrderDesc")))
            {
                sOrderBy = sOrderBy + " desc";
            }

            // Daten lesen
            rsRecords = DataMethods.grsGetDBRecordsetPage(oClientInfo,
                                                        lPage,
                                                        mlPageSize,
                                                        sFields,
                                                        sTable,
                                                        sClause,
                                                        "",
                                                        sOrderBy,
                                                        wfEnumDataSources.wfDataSourceClient);

            return rsRecords;

        }

        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sDescription;
            // The caption is a fixed dictionary key, translated for the client. sParams does not
            // affect it.
            sDescription = Dictionary.gsTranslate(oClientInfo, "Manuell erledigte Belege");

            return sDescription;
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
        {
            // The same message is returned whatever nInfoString asks for.
            return Dictionary.gsTranslate(oClientInfo, "Es wurden keine Belege für diese Selektion gefunden.");
        }

        /// <summary>
        /// Selektion aus den Abfrageparametern erzeugen
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {

            // Each filter below is ANDed onto sClause in turn, starting from the completion
            // condition.
            string sClause = string.Empty;
            string sDateFrom = string.Empty;
            string sDateTo = string.Empty;
            string sTemp = string.Empty;
            DateTime dtDate;
            string sClauseAddendum = string.Empty;

            // immer nur manuell erledigte
            sClause = "(so.OrderCompleted = -1 or so.OrderCompleted1 = -1)";

            // Von ... Bis Belegdatum
            sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom");
            sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo");
            // The third argument makes gsClauseAnd add the condition only when the text is a valid
            // date. An empty or bad date leaves that bound open. The filter is on BookingDate, not
            // on the OrderDate column shown.
            sClause = DataTools.gsClauseAnd(sClause, "so.BookingDate>=" + DataTools.gsDate2Sql(sDateFrom), DataTypeFunctions.IsDate(sDateFrom));
            sClause = DataTools.gsClauseAnd(sClause, "so.BookingDate<=" + DataTools.gsDate2Sql(sDateTo), DataTypeFunctions.IsDate(sDateTo));


            // Nur der angemeldete Mandant
            bool bAllDivisions = XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions") == "-1";
            // Only the exact text "-1" selects all divisions. A missing or other value limits the
            // report to the logged-in division.
            if (!bAllDivisions)
            {
                sClause = DataTools.gsClauseAnd(sClause, "so.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
            }

            // Belegart
            sTemp = XmlFunctions.gsGetXMLText(sParams, "cboOrderType");
            if (sTemp.bIsNotNullOrEmpty())
            {
                // The value goes through glCInt, so only its integer form reaches the SQL text.
                sClause = DataTools.gsClauseAnd(sClause, "so.OrderType=" + DataTypeFunctions.glCInt(sTemp).ToString());
            }

            // Benutzer
            sTemp = XmlFunctions.gsGetXMLText(sParams, "cboUserName");
            if (sTemp.bIsNotNullOrEmpty())
            {
                // UserName is not qualified with an alias. The value is quoted through gsStr2Sql.
                sClause = DataTools.gsClauseAnd(sClause, "UserName=" + DataTools.gsStr2Sql(sTemp));
            }

            // Kundennummer, Matchcode, Belegnummer
            sTemp = "txtCustomerFromExt:CustomerNumber>='$1';" +
                    "txtCustomerToExt:CustomerNumber<='$1';" +
                    "txtMatchcodeFrom:Matchcode>='$1';" +
                    "txtMatchcodeTo:Matchcode<='$1';" +
                    "txtOrderNumberFromExt:OrderNumber>='$1';" +
                    "txtOrderNumberToExt:OrderNumber<='$1'";
            // Each semicolon-separated entry pairs an XML element name with a condition template
            // in which $1 marks where that element's value goes.
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sTemp, sParams));


            /* 
             * Berechtigungen hinzufügen
             */
            string sPermClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "SalesOrders");
            if (sPermClause.bIsNotNullOrEmpty())
            {
                // The permission clause refers to tdSalesOrders, but the FROM uses the alias so.
                // Without this rewrite, the table name would not resolve.
                sPermClause = StringFunctions.Replace(sPermClause, "tdSalesOrders.", "so.", false);
                sClause = DataTools.gsClauseAnd(sClause, sPermClause);
            }

            // ev. Selektion innerhalb des aufrufenden Moduls erweitern
            DynamicObject dyn = new DynamicObject();
            // Handlers for the ReportClause event get the parameters and the finished clause,
            // permissions included. They may replace the clause.
            dyn.set_Prop("Params", sParams);
            dyn.set_Prop("Clause", sClause);
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report");
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReport, "", dyn);
            // Whatever Clause a handler leaves is used. If the property is missing, the default ""
            // means no filter at all.
            sClause = dyn.get_sProp("Clause", "");

            return sClause;
        }

    }

}
