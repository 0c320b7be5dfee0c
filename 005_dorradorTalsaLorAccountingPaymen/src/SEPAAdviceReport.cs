/*
 * Builds a one-page HTML cover sheet for a SEPA direct-debit batch through the reporting
 * interface. Every entry point first reads the batch ID from the txtBatchID element of the sParams
 * XML. The page count and info string use that ID to decide whether there is anything to print.
 * The body then loads the batch's stored XML from tdDebitAdviceBatches and renders selected fields
 * as HTML lines.
 */
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Accounting.PaymentSEPA
{
    public class SEPAAdviceReport: dorrador.TalsaLor.Reporting.wfIRptInterface.IRptInterface
    {
        public string gsGetRptCaption(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
        {
            return "";
        }
        
        /// <summary>
        /// The result depends only on the batch ID, not on nInfoString. A batch ID of 0 yields the
        /// translated prompt asking for a SEPA direct-debit batch, and any other ID yields an empty
        /// string.
        /// </summary>
        public string gsGetRptInfoString(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            int batchID = this.mlGetBatchID(oClientInfo, sParams);
            if (batchID == 0) {
                return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen SEPA-Lastschriftenstapel an.");
            } else {
                return "";
            }
        }


        public clsRptHeader goGetRptHeader(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
        {
            // The header holds a single left-aligned "*" item, so the report gets a header object
            // with no real column layout.
            clsRptHeader myRptHeader = new dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader();

            // dummy:
			myRptHeader.gAddItem("*", "", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumPrintType.wfPlain);

            return myRptHeader;
        }


        /// <summary>
        /// lPage is not used because the report has at most one page. The returned recordset is the
        /// database row itself, with its first field replaced by the rendered HTML.
        /// </summary>
        public Recordset grsGetRptBody(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, int lPage)
        {
            int lBatchID = this.mlGetBatchID(oClientInfo, sParams);
            Recordset rs = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "OutputReportData", 
                                    "tdDebitAdviceBatches", "BatchID=" + lBatchID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster);
            // If no row matches the batch ID, the empty recordset is returned unchanged.
            if (!rs.EOF)
            {
                FastString sTempBody = new dorrador.Sys.Tools.FastString();
                string sData = rs[0].sValue;
                // SumEUR is divided by 100, so the stored value is treated as cents; for example,
                // "12345" becomes 123.45 before being formatted as EUR with two decimals.
                decimal mAmount = dorrador.Sys.Tools.DataTypeFunctions.gcCCur(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sData, "SumEUR")) / 100;

                sTempBody.bAppend("<br><font size=\"4\" >");
                
                sTempBody.bAppend("SEPA-Begleitzettel<br>");
                sTempBody.bAppend("Belegloser Datenträgeraustausch<br>");
                sTempBody.bAppend("Sammeleinziehungsauftrag<br><br>");

                sTempBody.bAppend("Name der XML-Datei: " + dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sData, "FileName") + "<br>");
                sTempBody.bAppend("Name der Diskette: " + dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sData, "BatchNumber") + "<br>");
                sTempBody.bAppend("Datei-ID: " + dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sData, "MessageID") + "<br>");
                string sDate = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sData, "DueDate");
                // The execution date falls back to BookingDate when DueDate is missing or empty.
                if (sDate.bIsNullOrEmpty()) sDate = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sData, "BookingDate");
                // The creation date is always BookingDate, even when the execution date above came
                // from DueDate.
                sTempBody.bAppend("Erstellungsdatum: " + dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sData, "BookingDate") + "<br>");
                sTempBody.bAppend("Ausführungsdatum: " + sDate + "<br>");               
                sTempBody.bAppend("Anzahl Lastschriften: " + dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sData, "Count") + "<br>");
                sTempBody.bAppend("Summe der Beträge (EUR): " + dorrador.Sys.Main.Currencies.gsCurrFormat(oClientInfo, mAmount, "EUR", 2) + "<br>");
                sTempBody.bAppend("<br><br><br><br><br>");
                sTempBody.bAppend("BIC des Absenders: " + dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sData, "BIC") + "<br>");
                sTempBody.bAppend("IBAN des Absenders: " + dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sData, "IBAN") + "<br>");
                sTempBody.bAppend("CI des Absenders: " + dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sData, "CI") + "<br>");
                sTempBody.bAppend("<br><br><br><br><br>Ort, Datum<br>");
                sTempBody.bAppend("<br><br><br><br><br>Firma, Unterschrift<br>");

                // The raw XML in the first field is overwritten with the HTML, so the report
                // engine renders the cover sheet instead of the stored data.
                rs[0].Value = sTempBody.sString;
           }
            return rs;
        }


        public clsRptFooter goGetRptFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }


        /// <summary>
        /// Returns 1 only when a nonzero batch ID has non-empty OutputReportData. This uses the
        /// same table and filter as the body, so a count of 1 means the body will find a row.
        /// </summary>
        public int glGetRptPageCount(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {          
            int lBatchID = this.mlGetBatchID(oClientInfo, sParams);
            if (lBatchID == 0) return 0;
            else
            {
                string sData = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "OutputReportData", 
                                    "tdDebitAdviceBatches", "BatchID=" + lBatchID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                if (sData.bIsNullOrEmpty()) return 0;
                else return 1; 
            }
        }


        public clsRptFooter goGetRptGroupFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        /// <summary>
        /// glCInt converts the txtBatchID text to an int. The callers treat a result of 0 as
        /// meaning no batch was given.
        /// </summary>
        private int mlGetBatchID(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams) 
        {
            return dorrador.Sys.Tools.DataTypeFunctions.glCInt(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtBatchID"));
        }
    }
}
