/*
 * Builds a paged report over the tdAmazonOrdersUpload table through the IRptInterface contract: a
 * translated caption, a fixed column header, no footers and one page of rows sorted newest upload
 * first. glGetRptPageCount and grsGetRptBody both filter with the same clause from msGetClause, so
 * page count and page content agree. msGetClause turns optional XML parameters into a date range,
 * a carrier match and an error-state filter. grsGetRptBody reads the page size that
 * glGetRptPageCount stores, so the count call must come first on the same instance.
 */
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System;

namespace dorrador.TalsaLor.Reporting.Amazon {
    public class AmazonUploadOrdersLog : IRptInterface {
        /// <summary>
        /// Assigned only in glGetRptPageCount and read by grsGetRptBody to size each page.
        /// </summary>
        private int mlPageSize;

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText) {
            mlPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            int lCount = DataMethods.glGetDBCount(oClientInfo, "tdAmazonOrdersUpload as aou", msGetClause(oClientInfo, sParams), "*");
            // Rounds up without floating point: 45 rows with a page size of 20 give 44 / 20 + 1 =
            // 3 pages, and 40 rows give 2; no rows give 0 pages.
            if (lCount > 0) return (lCount - 1) / mlPageSize + 1; else return 0;
        }
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam) {
            return null;
        }
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue) {
            return null;
        }
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams) {
            clsRptHeader oReturnValue = new clsRptHeader();

            oReturnValue.gAddItem("100", "Amazon-Bestellnummer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oReturnValue.gAddItem("40", "Marktplatz");
            oReturnValue.gAddItem("20", "Bestellnummer");
            oReturnValue.gAddItem("20", "Dokumenttyp");
            oReturnValue.gAddItem("20", "Upload Datum", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 32);
            oReturnValue.gAddItem("20", "Upload Status");
            oReturnValue.gAddItem("*", "Fehlermeldung");
            oReturnValue.gAddItem("30", "Benutzer");
            oReturnValue.gbTranslateDescriptions(oClientInfo, "", "*");
            return oReturnValue;
        }
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage) {
            Recordset oReturnValue = null;
            string sFields;
            string sFields2;
            string sTables = "tdAmazonOrdersUpload as aou";

            sFields = "*";
            sFields2 = msGetClause(oClientInfo, sParams);
            // lPage is passed straight to the paging helper, and the same mlPageSize keeps pages
            // consistent with the computed page count.
            oReturnValue = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, mlPageSize, sFields, sTables, sFields2, "", "aou.UploadDateTime DESC");

            return oReturnValue;
        }
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams) {
            string sReturnValue = string.Empty;

            sReturnValue = Dictionary.gsTranslate(oClientInfo, $"Protokoll");

            return sReturnValue;
        }
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString) {
            // The same no-records message is returned whatever nInfoString asks for.
            return Dictionary.gsTranslate(oClientInfo, $"Es wurden keine Datensätze für diese Selektion gefunden.");
        }
        /// <summary>
        /// Each filter is added only when its parameter is present and valid, so empty parameters
        /// give an empty clause and no filtering.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams) {
            string sClause = string.Empty;
            string sText = string.Empty;
            DateTime dateTime;

            // Date
            string sDate = string.Empty;
            sText = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
            if (DataTypeFunctions.gbDate(sText)) {
                sDate = sText;

                // Time
                sText = XmlFunctions.gsGetXMLText(sParams, "txtTimeFrom", "");
                // A valid start time is appended to the date; without one, DateTime.Parse yields
                // midnight, so the whole start day is included.
                if (DataTypeFunctions.gbTime(sText)) sDate += " " + sText;

                dateTime = DateTime.Parse(sDate);
                sClause = DataTools.gsClauseAnd(sClause, $"EntryDate>={DataTools.gsDateTime2Sql(dateTime)}");
            }

            // Date to
            sText = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
            if (DataTypeFunctions.gbDate(sText)) {
                sDate = sText;

                // Time
                sText = XmlFunctions.gsGetXMLText(sParams, "txtTimeTo", "");
                // With a time, the end bound is that exact moment; without one, the bound moves to
                // midnight of the next day, so the strict less-than still includes the whole end
                // date.
                if (DataTypeFunctions.gbTime(sText)) {
                    sDate += " " + sText;
                    dateTime = DateTime.Parse(sDate);
                }
                else dateTime = DateTime.Parse(sDate).AddDays(1);

                sClause = DataTools.gsClauseAnd(sClause, $"EntryDate<{DataTools.gsDateTime2Sql(dateTime)}");
            }

            string sShipmentCarrier = XmlFunctions.gsGetXMLText(sParams, "txtShipmentCarrier", "");
            if( sShipmentCarrier != string.Empty ) {
                sClause = DataTools.gsClauseAnd(sClause, "sclog.ShipmentCarrier = " + DataTools.gsStr2Sql(sShipmentCarrier));
            }

            // A value of 1 keeps only rows with a non-empty error code, 2 keeps only rows without
            // one, and 0 or any other value adds no error filter.
            int lErrorCode = XmlFunctions.glGetXMLTextValue(sParams, "cboErrorCode", 0);
            if(lErrorCode == 1) {
                sClause = DataTools.gsClauseAnd(sClause, $"sclog.ErrorCode not like '' and sclog.ErrorCode is not null");
            }
            else if( lErrorCode == 2) {
                sClause = DataTools.gsClauseAnd(sClause, $"(sclog.ErrorCode='' or sclog.ErrorCode is null)");
            }

            return sClause;
        }
    }
}
