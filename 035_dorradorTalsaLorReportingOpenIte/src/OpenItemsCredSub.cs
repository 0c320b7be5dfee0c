/*
 * Builds a paged report listing the postings of a single creditor open item, chosen by the
 * txtOpenItemID value in the XML parameter string. The caption, body and page count each read that
 * ID. Body and page count both build their WHERE text through msGetClause, so the number of pages
 * matches the rows being paged. The header's nine columns follow the same order as the nine fields
 * the body selects. No footers or info strings are produced.
 */
using System.Collections.Generic;

using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Reporting.OpenItems
{
    public class OpenItemsCredSub : wfIRptInterface.IRptInterface
    {

        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sCaption = "";
            // The ID is parsed to an integer before being appended to the SQL filter, so only a
            // number ends up in the query text.
            int lParamOpenItemID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtOpenItemID", ""));
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "o.OpenItemNr, s.SupplierNumber, a.Matchcode", 
                    "tdOpenItemsCredMain o " + 
                    " INNER JOIN tdSuppliers s ON o.SupplierID=s.SupplierID " + 
                    " INNER JOIN tdAddresses a ON a.AddressID=s.AddressID ",
                    "o.OpenItemID=" + lParamOpenItemID, "", "", wfEnumDataSources.wfDataSourceDefault);

            // With no matching open item the caption stays empty rather than showing a partial
            // title.
            if(rs.EOF == false)
                sCaption = Dictionary.gsTranslate(oClientInfo, "Offene Posten-Bewegungen") + " " + rs.get_Item("OpenItemNr").sValue + " - " + 
                    rs.get_Item("SupplierNumber").sValue + ", " + rs.get_Item("Matchcode").sValue;

            return sCaption;
        }


        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            // Every info string request gets an empty string, whatever nInfoString asks for.
            return "";
        }


        public wfIRptInterface.clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            wfIRptInterface.clsRptHeader oRptHeader = new wfIRptInterface.clsRptHeader();

            // Column order must stay aligned with the SELECT list in grsGetRptBody (BookingDate,
            // DocumentDate, DocumentNr, CurrUnit, Invoiced, Payed, CashDiscount, AccountNumber,
            // AccountDesc). Reordering one without the other mislabels the data.
            oRptHeader.gAddItem("60", "Buchung",wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("60", "Beleg",wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("*", "Belegnummer",wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("30", "Wkz.",wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("60", "Rechnung",wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptHeader.gAddItem("60", "Zahlung",wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptHeader.gAddItem("60", "Skonto",wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptHeader.gAddItem("80", "Konto",wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("100", "Beschreibung",wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            
            // Benennung der Felder übersetzen
            oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");

            return oRptHeader;
        }


        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset rsRpt;
            int lPageSize;
            string sSQL = "";
            string sSQLSenderClause = "";

            lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);


            // Selektion aufsetzen

            sSQL += "SELECT " +
                "os.BookingDate," +
                "os.DocumentDate," +
                "os.DocumentNr," +
                "om.CurrUnit," +
                "os.Invoiced," +
                "os.Payed," +
                "os.CashDiscount," +
                "ia.AccountNumber, " +
                "ia.AccountDesc ";

            sSQL += " FROM tdOpenItemsCredSub os " + 
                    " INNER JOIN tdOpenItemsCredMain om ON os.OpenItemID=om.OpenItemID " +
                    " LEFT JOIN tdImpersonalAccounts ia ON os.AccountID=ia.AccountID";

            // ggf. Parameterclause aufsetzen
            sSQLSenderClause = msGetClause(oClientInfo, sParams);

            // If msGetClause returns nothing, no WHERE is added and the query runs unfiltered.
            if (Extensions.bIsNotNullOrEmpty(sSQLSenderClause))
                sSQL += " WHERE " + sSQLSenderClause;

            // Sorting by date and then by sub ID gives a fixed order, so the same row lands on the
            // same page across page requests.
            sSQL += " ORDER BY DocumentDate, OpenItemSubID ";

            // Query aufsetzen und ausführen
            rsRpt = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sSQL);

            return rsRpt;
        }


        public wfIRptInterface.clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // No report footer is returned, and sRepeatParam is left unchanged.
            return null;
        }

        public wfIRptInterface.clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            // No group footers are returned.
            return null;
        }

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            Recordset rsRptCount;
            // The count query does not join, which works because msGetClause only refers to the os
            // alias.
            string sSQLSelect = "SELECT COUNT(*) FROM tdOpenItemsCredSub os";
            string sSQLClause;

            // Gesamtzahl der Datensätze erfragen
            sSQLClause = msGetClause(oClientInfo, sParams);

            if (Extensions.bIsNotNullOrEmpty(sSQLClause))
                sSQLSelect += " WHERE " + sSQLClause;

            rsRptCount = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQLSelect);
            int lRecordCount = rsRptCount.get_Fields(0).lValue;

            // Zero records gives zero pages. Without this branch the formula would give (0 - 1) /
            // size + 1 = 1.
            if (lRecordCount > 0)
            {
                int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // This rounds the number of pages up. With a page size of 20, 45 records gives 44
                // / 20 + 1 = 3 pages and 40 records gives 39 / 20 + 1 = 2.
                return (lRecordCount - 1) / lPageSize + 1;
            }
            else
                return 0;
        }


        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sSQLSenderClause;
            int lParamOpenItemID= DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtOpenItemID", ""));

            // A missing or zero ID gives the always-false condition 1=2. The body then has no rows
            // and the page count is 0, instead of every open item's postings being listed.
            if(lParamOpenItemID==0)
                sSQLSenderClause = " 1=2";
            else
                sSQLSenderClause = " os.OpenItemID=" + lParamOpenItemID;

            return sSQLSenderClause;
        }


    }
}
