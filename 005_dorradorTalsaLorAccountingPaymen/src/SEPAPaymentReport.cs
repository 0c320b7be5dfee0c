/*
 * Renders a one-page HTML slip for a SEPA transfer batch from the OutputReportData XML that
 * SEPAPayment.OnBefore stores on the batch row. Every entry point gets the batch ID from the
 * txtBatchID element of sParams through mlGetBatchID. The page count is 1 only when summary data
 * exists, and the body returns the batch recordset with its single column replaced by the HTML
 * text.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;

namespace dorrador.TalsaLor.Accounting.PaymentSEPA
{
    public class SEPAPaymentReport : IRptInterface
    {
		public string gsGetRptCaption(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
		{
			return "";
		}
		
		public string gsGetRptInfoString(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			int lBatchID = mlGetBatchID(oClientInfo, sParams);
			
			// A batch ID of 0 means none was chosen, so the user gets a prompt instead of an empty
			// report.
			if (lBatchID == 0)
				return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen SEPA-Zahlungsstapel an.");
			
			return "";
		}
		
		public clsRptHeader goGetRptHeader(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oHeader = new clsRptHeader();
			// A single column, matching the one OutputReportData field the body returns.
			oHeader.gAddItem("*", "", (dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns) 0, "", 0);
			return oHeader;
		}
		
		public dorrador.Sys.Data.Recordset grsGetRptBody(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, int lPage)
		{
			int lBatchID = mlGetBatchID(oClientInfo, sParams);
			
			// When the batch has no row, the empty recordset is returned as is.
			Recordset rsBatch = DataMethods.grsGetDBRecordset(oClientInfo, "OutputReportData", "tdPaymentBatches", "BatchID=" + lBatchID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (! rsBatch.EOF) {
				FastString myReportData = new FastString();
				
				string sXML = rsBatch[0].sValue;
				
				// The stored SumEUR value is divided by 100 before formatting, so 12345 is shown
				// as 123.45.
				decimal dSum = DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLText(sXML, "SumEUR", "")) / 100;
				
				myReportData.bAppend("<br><font size=\"4\" >");
				myReportData.bAppend("SEPA-Begleitzettel<br>");
				myReportData.bAppend("Belegloser Datenträgeraustausch<br>");
				myReportData.bAppend("Sammelüberweisungsauftrag<br><br>");
				
				myReportData.bAppend("Name der XML-Datei: " + XmlFunctions.gsGetXMLText(sXML, "FileName", "") + "<br>");
				myReportData.bAppend("Name der Diskette: " + XmlFunctions.gsGetXMLText(sXML, "BatchNumber", "") + "<br>");
				myReportData.bAppend("Datei-ID: " + XmlFunctions.gsGetXMLText(sXML, "MessageID", "") + "<br>");
				
				// The execution date falls back to the stored BookingDate when DueDate is empty.
				string sDueDate = XmlFunctions.gsGetXMLText(sXML, "DueDate", "");
				if (sDueDate.bIsNullOrEmpty())
					sDueDate = XmlFunctions.gsGetXMLText(sXML, "BookingDate", "");
				
				myReportData.bAppend("Erstellungsdatum: " + XmlFunctions.gsGetXMLText(sXML, "BookingDate", "") + "<br>");
				myReportData.bAppend("Ausf" + "üh" + "rungsdatum: " + sDueDate + "<br>");
				myReportData.bAppend("Anzahl " + "ü" + "berweisungen: " + XmlFunctions.gsGetXMLText(sXML, "Count", "") + "<br>");
				myReportData.bAppend("Summe der Betr" + "äg" + "e (EUR): " + Currencies.gsCurrFormat(oClientInfo, dSum, "EUR", 2) + "<br>");
				
				myReportData.bAppend("<br><br><br><br><br>");
				
				myReportData.bAppend("BIC des Absenders: " + XmlFunctions.gsGetXMLText(sXML, "BIC", "") + "<br>");
				myReportData.bAppend("IBAN des Absenders: " + XmlFunctions.gsGetXMLText(sXML, "IBAN", "") + "<br>");
				
				myReportData.bAppend("<br><br><br><br><br>Ort, Datum<br>");
				myReportData.bAppend("<br><br><br><br><br>Firma, Unterschrift<br>");
				
				// The XML in the first field is replaced by the HTML, so the report shows the slip
				// instead of the raw data.
				rsBatch[0].Value = myReportData.sString;
			}
			
			return rsBatch;
		}
		
		public clsRptFooter goGetRptFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			return null;
		}
		
		public int glGetRptPageCount(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int lBatchID = mlGetBatchID(oClientInfo, sParams);
			
			if (lBatchID == 0)
				return 0;
			
			string sReport = DataMethods.gsGetDBValue(oClientInfo, "OutputReportData", "tdPaymentBatches", "BatchID=" + lBatchID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			
			// No stored summary means the SEPA file was never generated for this batch, so no page
			// is produced.
			if (sReport.bIsNullOrEmpty())
				return 0;
			else
				return 1;
		}
		
		public clsRptFooter goGetRptGroupFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			return null;
		}
		
		private int mlGetBatchID(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
		{
			// Reads the number in the txtBatchID element of sParams; the callers treat 0 as no
			// batch selected.
			return DataTypeFunctions.glCInt(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtBatchID", ""));
		}
	}
}
