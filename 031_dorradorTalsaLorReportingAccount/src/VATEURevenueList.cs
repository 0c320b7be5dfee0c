/*
 * Produces a paged report of revenue per EU country and EU VAT number for one saved list chosen by
 * txtListID. The caption is taken from the list's head row. The body sums the Revenue of the
 * list's positions per country and VAT number, then fills a RevenueType text from the hidden
 * EUTriangularTrade value. The page count runs its own distinct-row query on the same position
 * table, using the shared ListID clause from msGetClause. Footers and info strings are left empty.
 */
using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
namespace dorrador.TalsaLor.Reporting.Accounting
{
    public class VATEURevenueList : IRptInterface
    {
        #region Properties
        #endregion

        #region Method Communication

        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            var lListId = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtListID", ""));

            string sCaption;
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdVATEURevenueList", "ListID=" + lListId, "", "",
                Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            var lYear = 0;
            var lQuarter = 0;
            var lDivisionNr = 0;
            var lMonth = 0;
            // Without a matching head row all period and division values stay 0, so the caption
            // takes the month branch with month 0.
            if (!rs.EOF)
            {
                lYear = rs["ListYear"].lValue;
                lQuarter = rs["ListQuarter"].lValue;
                lDivisionNr = rs["DivisionNr"].lValue;
                lMonth = rs["ListMonth"].lValue;
            }
            sCaption = Dictionary.gsTranslate(oClientInfo, "Zusammenfassende Meldung");

            // A quarter of 0 means the list covers a single month; otherwise quarter 2, for
            // example, is shown as '2. Quartal' before the year.
            if (lQuarter == 0)
                sCaption = sCaption + "<br>" + Period.gsGetMonthDesc(oClientInfo, false, lMonth);
            else
                sCaption = sCaption + "<br>" + lQuarter + ". " + Dictionary.gsTranslate(oClientInfo, "Quartal");


            sCaption = sCaption + " " + lYear;

            // Division 0 is shown as all divisions.
            if (lDivisionNr == 0)
                sCaption = sCaption + "<br>" + Dictionary.gsTranslate(oClientInfo, "Alle Betriebsstätten");
            else
                sCaption = sCaption + "<br>" + Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + " " + lDivisionNr;
            return sCaption;
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings
            nInfoString)
        {
            return "";
        }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            var oHeader = new clsRptHeader();

            // The four columns line up with the four visible body fields; hiddenType is returned
            // as well but has no header column.
            oHeader.gAddItem("60", "EU Land");
            oHeader.gAddItem("*", "EU USt.ID");
            oHeader.gAddItem("80", "Umsatz", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oHeader.gAddItem("80", "Art");


            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");
            return oHeader;
        }

        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset rs;
            var lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            string sFields;
            // RevenueType is selected as an empty string only to reserve a column that the loop
            // below fills in.
            sFields = "TaxEUCountry,EUVATNumber,SUM(Revenue) AS Revenue,'' AS RevenueType,EUTriangularTrade as hiddenType";
            string sSortField;
            sSortField = "TaxEUCountry,EUVATNumber,Revenue,EUTriangularTrade";
            var sTables = msGetTables(oClientInfo);
            string sGroup;
            sGroup = "TaxEUCountry, EUVATNumber";
            var sClause = msGetClause(oClientInfo, sParams);

            rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, sSortField,
                sGroup, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Each row of the current page is rewritten: a hiddenType of 1 becomes '2 - Dreieck',
            // 100 becomes '1 - Leistung', and any other value leaves RevenueType empty. After the
            // loop the cursor stands at the end of the recordset.
            while (!rs.EOF)
            {
                if (rs["hiddenType"].lValue == 1)
                    rs["RevenueType"].Value = "2 - " + Dictionary.gsTranslate(oClientInfo, "Dreieck");
                else if (rs["hiddenType"].lValue == 100)
                    rs["RevenueType"].Value = "1 - " + Dictionary.gsTranslate(oClientInfo, "Leistung");
                rs.MoveNext();
            }
            return rs;
        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            var sClause = msGetClause(oClientInfo, sParams);

            // The count wraps a DISTINCT over country, VAT number, revenue and triangular flag in
            // a derived table named m and counts its rows, with 0 as the default.
            int lCount = DataMethods.glGetDBValue(oClientInfo, "COUNT(1)",
                "(select DISTINCT TaxEUCountry, EUVATNumber, Revenue, EUTriangularTrade from tdVATEURevenueListPos where " +
                sClause + ") m", "", 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (lCount > 0)
            {
                // The page size is read only when there is at least one row; 21 rows at 10 per
                // page give (20/10)+1 = 3 pages.
                var lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                return ((lCount - 1)/lPageSize) + 1;
            }
            else
                return 0;
        }

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        #endregion

        #region Methods

        #region Tables and Clause

        private string msGetTables(ClientInfo oClientInfo)
        {
            var sTables = "tdVATEURevenueListPos";

            return (sTables);
        }

        /// <summary>
        /// Used by both the body and the page count. The count inserts it inside its subquery after
        /// 'where', so it must stay a plain condition on tdVATEURevenueListPos.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            var lListId = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtListID", ""));
            var sClause = "ListID=" + lListId;


            return (sClause);
        }

        #endregion

        #endregion
    }
}
