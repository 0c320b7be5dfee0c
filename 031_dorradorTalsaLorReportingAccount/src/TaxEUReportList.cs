/*
 * Builds a paged report of the lines stored for one saved list, chosen by the txtListID value in
 * the XML parameters. The caption reads the list's head row for its period and division. The
 * header defines five columns in the same order as the five body fields. The body and the page
 * count both use msGetTables and msGetClause, so they query the same table with the same ListID
 * condition. Footers and info strings are empty, so the report is made up of caption, header and
 * body pages only.
 */
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
namespace dorrador.TalsaLor.Reporting.Accounting
{
    public class TaxEUReportList : IRptInterface
    {
        #region Properties
        #endregion

        #region Method Communication

        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            // The list ID is converted and then concatenated into the filter, so the converted
            // value, not the raw parameter text, reaches the SQL.
            var lListId = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtListID", ""));

            string sCaption;
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdTaxEUReportList", "ListID=" + lListId, "", "",
                Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            var lYear = 0;
            var lQuarter = 0;
            var lDivisionNr = 0;
            var lMonth = 0;
            // When no head row matches, year, quarter, month and division all stay 0, and the
            // caption is still built from those zeros.
            if (!rs.EOF)
            {
                lYear = rs["ListYear"].lValue;
                lQuarter = rs["ListQuarter"].lValue;
                lDivisionNr = rs["DivisionNr"].lValue;
                lMonth = rs["ListMonth"].lValue;
            }
            sCaption = Dictionary.gsTranslate(oClientInfo, "One-Stop-Shop Meldung");

            // A quarter of 0 marks a monthly list and shows the month name. Otherwise the quarter
            // number is shown, so quarter 3 gives '3. Quartal', followed by the year.
            if (lQuarter == 0)
                sCaption = sCaption + "<br>" + Period.gsGetMonthDesc(oClientInfo, false, lMonth);
            else
                sCaption = sCaption + "<br>" + lQuarter + ". " + Dictionary.gsTranslate(oClientInfo, "Quartal");


            sCaption = sCaption + " " + lYear;

            // Division 0 stands for all divisions; any other number is printed after the
            // translated division label.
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

            // Widths are passed as strings. The second column takes '*', the others fixed values,
            // and the three amount columns are right-aligned.
            oHeader.gAddItem("60", "EU Land");
            oHeader.gAddItem("*", "Steuertyp");
            oHeader.gAddItem("80", "Steuersatz", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oHeader.gAddItem("80", "Nettobetrag", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oHeader.gAddItem("80", "Umsatzsteuerbetrag", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);

            // Translation runs once after all columns are added, so any new column must be added
            // before this call.
            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");
            return oHeader;
        }

        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset rs;
            var lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            // The translated labels for the normal and reduced rate are turned into SQL text here,
            // so the CASE below can return them as the VATType column. Type 2 gets the reduced
            // label and every other value gets the normal one.
            var sNormal = Dictionary.gsTranslate(oClientInfo, "Normal").gs2Sql();
            var sReduced = Dictionary.gsTranslate(oClientInfo, "Ermäßigt").gs2Sql();

            string sFields;
            sFields = "TaxEUCountry,CASE VATType WHEN 2 THEN " + sReduced + " ELSE " + sNormal + " END AS VATType,TaxRate,NetAmountInternal,TaxAmountInternal";
            string sSortField;
            sSortField = "";
            var
                sTables = msGetTables();
            string sGroup;
            sGroup = "TaxEUCountry";
            var
                sClause = msGetClause(oClientInfo, sParams);



            // lPage selects which block of lPageSize rows is returned, grouped by TaxEUCountry
            // with no sort field.
            rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause,
                sSortField, sGroup, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return rs;
        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            var lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            int lCount;

            var sTables = msGetTables();
            var sClause = msGetClause(oClientInfo, sParams);

            lCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause, "*",
                Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);


            // Pages are rounded up: 45 rows with a page size of 20 give (44/20)+1 = 3 pages, while
            // 0 rows give 0 pages instead of 1.
            if (lCount > 0)
                return ((lCount - 1)/lPageSize) + 1;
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

        private string msGetTables()
        {
            var sTables = "tdTaxEUReportListPos";

            return (sTables);
        }

        /// <summary>
        /// Shared by the body and the page count; the clause only restricts the position table to
        /// the selected ListID.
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
