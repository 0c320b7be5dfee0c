/*
 * Supplies the parts of a paged table report that lists the movements of one open item, chosen by
 * the txtOpenItemID value read from the XML parameter string. The body and the page count both
 * take their WHERE condition from msGetClause, so the number of pages matches the rows the body is
 * paged over. Most steps raise an after-event with a DynamicObject holding the value built so far,
 * and a handler's value replaces it when the event returns true. Both footer methods return null.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
#region customizable
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
#endregion

namespace dorrador.TalsaLor.Reporting.OpenItems
{
    /// <summary>
    /// Report Object for RptDemo - Offene Posten Bewegungen (Sub)
    /// </summary>
    public class OpenItemsDebtSub : IRptInterface
    {
        /// <summary>
        /// Liefert die Kopfzeile
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sCaption = "";
            // The open item ID is read from the XML parameters and put into the SQL condition as
            // an integer.
            int lOpenItemID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtOpenItemID", ""));
            Recordset oRs = DataMethods.grsGetDBRecordset(oClientInfo, "o.OpenItemNr, c.CustomerNumber, a.Matchcode", "tdOpenItemsDebtMain o " +
                " INNER JOIN tdCustomers c ON o.CustomerID=c.CustomerID " +
                " INNER JOIN tdAddresses a ON a.AddressID=c.AddressID ", "o.OpenItemID=" + lOpenItemID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // If no open item matches the ID, the caption stays an empty string.
            if (!oRs.EOF)
                sCaption = Dictionary.gsTranslate(oClientInfo, "Offene Posten-Bewegungen") + " " + oRs["OpenItemNr"].sValue + " - " + oRs["CustomerNumber"].sValue + ", " + oRs["Matchcode"].sValue;

            return sCaption;
        }
        /// <summary>
        /// Liefert die Text für die Kopfzeile
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            #region Customizing
            // The info string starts empty, and only a customizing handler can fill it.
            DynamicObject oCustomProperties = new DynamicObject();
            oCustomProperties.set_Prop("Params", sParams);
            oCustomProperties.set_Prop("InfoString", "");
            oCustomProperties.set_Prop("Type", nInfoString);
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            // A handler's InfoString is returned only when the event returns true; otherwise the
            // method ends with an empty string.
            if (SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetInfoString", sReport, "", oCustomProperties))
                return oCustomProperties.get_sProp("InfoString", "");
            #endregion
            return "";
        }
        /// <summary>
        /// Liefert die Header für Tabellenreports (Tabular)
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oRptHeader = new clsRptHeader();
            // These nine columns follow the order of the nine fields selected in grsGetRptBody,
            // and the three amount columns are right-aligned.
            oRptHeader.gAddItem("60", "Buchung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("60", "Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("*", "Belegnummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("30", "Wkz.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("60", "Rechnung", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);
            oRptHeader.gAddItem("60", "Zahlung", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);
            oRptHeader.gAddItem("60", "Skonto", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);
            oRptHeader.gAddItem("80", "Konto", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("100", "Beschreibung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);

            #region Customizing
            DynamicObject oCustomProperties = new DynamicObject();
            oCustomProperties.set_Prop("Params", sParams);
            oCustomProperties.set_Prop("Header", oRptHeader);
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            // The event result is ignored here, unlike the other hooks, and the same oRptHeader
            // instance is returned afterwards.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportHeader", sReport, "", oCustomProperties);
            #endregion

            // Descriptions are translated after the customizing event, so the translation covers
            // the descriptions the header holds at that point.
            oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");
            return oRptHeader;
        }
        /// <summary>
        /// Liefert dein Body 
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset oRs;
            int lPageSize;
            //hier liegt die Ausgabeseiten-Länge
            lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            string sQry = "";
            string sClause = "";
            sQry = sQry + "SELECT os.BookingDate,os.DocumentDate, os.DocumentNr, om.CurrUnit, os.Invoiced, os.Payed, os.CashDiscount, ia.AccountNumber, ia.AccountDesc FROM tdOpenItemsDebtSub os " +
                " INNER JOIN tdOpenItemsDebtMain om ON os.OpenItemID=om.OpenItemID " +
                " LEFT JOIN tdImpersonalAccounts ia ON os.AccountID=ia.AccountID";
            #region wfINI-Abfragebedingungen
            // This is the same condition that glGetRptPageCount uses, which keeps the body and the
            // page count in line.
            sClause = msGetClause(oClientInfo, sParams);
            if (sClause.bIsNotNullOrEmpty())
                sQry += " WHERE " + sClause;

            #endregion
            // OpenItemSubID is the second sort key, so rows with the same DocumentDate keep a
            // fixed order from one page request to the next.
            sQry += " ORDER BY DocumentDate, OpenItemSubID ";
            #region Customizing
            DynamicObject oCustomProperties = new DynamicObject();
            oCustomProperties.set_Prop("Params", sParams);
            oCustomProperties.set_Prop("Qry", sQry);
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            // When the event returns true, the handler's Qry replaces the whole statement,
            // including the WHERE and ORDER BY parts.
            if (SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportBody", sReport, "", oCustomProperties))
                sQry = oCustomProperties.get_sProp("Qry", "");
            #endregion
            // Only page lPage is fetched, with lPageSize rows per page, the same page size used in
            // the page count.
            oRs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sQry);
            return oRs;
        }
        /// <summary>
        /// Liefert die Fuß
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }
        /// <summary>
        /// Liefert die Fuß für eine Gruppe
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }
        /// <summary>
        /// Liefert die Anzahl der Seiten (kann auch gleich ein Seite sein)
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            Recordset oRs;
            // Only the sub table is counted, and the shared condition refers only to its os alias.
            string sQry = "SELECT COUNT(*) FROM tdOpenItemsDebtSub os";
            string sClause = msGetClause(oClientInfo, sParams);
            if (sClause.bIsNotNullOrEmpty())
                sQry = sQry + " WHERE " + sClause;

            oRs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQry);
            int lAllRecords = oRs.get_Fields(0).lValue;
            if (lAllRecords > 0)
            {
                int lPageSize;
                lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Ceiling division: with a page size of 20, 45 rows give 44/20+1 = 3 pages, and 40
                // rows give 39/20+1 = 2 pages.
                return (lAllRecords - 1) / lPageSize + 1;
            }
            else
            {
                // With no matching rows the report has zero pages.
                return 0;
            }
        }
        /// <summary>
        /// Where-Clause bilden
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause;
            int lOpenItemID = DataTypeFunctions.glCInt(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtOpenItemID", ""));
            // When the ID is 0, the condition 1=2 is never true, so the body is empty and the page
            // count is 0.
            if (lOpenItemID == 0)
                sClause = " 1=2";
            else
                sClause = " os.OpenItemID=" + lOpenItemID.ToString();
            #region Customizing
            DynamicObject oCustomProperties = new DynamicObject();
            oCustomProperties.set_Prop("Params", sParams);
            oCustomProperties.set_Prop("Clause", sClause);
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            // A handler may replace the condition; if it returns an empty one, both callers leave
            // out the WHERE clause.
            if (SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReport, "", oCustomProperties))
                sClause = oCustomProperties.get_sProp("Clause", "");
            #endregion
            return sClause;
        }
    }
}
