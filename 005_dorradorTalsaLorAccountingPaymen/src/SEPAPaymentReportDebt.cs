/*
 * Produces a one-page HTML cover sheet for a stored SEPA payment batch through the reporting
 * interface. The batch ID is read from the txtBatchID element of the XML sParams. That ID selects
 * the batch's OutputReportData XML in tdPaymentDebtBatches. The page count is 0 when there is no
 * batch ID or no stored data, and the info string asks for a batch when the ID is 0. The body
 * replaces the stored XML with formatted text. The header has a single "*" column, and both
 * footers are null.
 */
using System.Data.SqlClient;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Accounting.PaymentSEPA
{
	public class SEPAPaymentReportDebt : dorrador.TalsaLor.Reporting.wfIRptInterface.IRptInterface
	{
		public dorrador.Sys.Data.Recordset grsGetRptBody(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, int lPage)
		{
			int lBatchID = mlGetBatchID(oClientInfo, sParams);
			// Only the first field of the recordset is used. It is overwritten in place, so the
			// caller gets HTML rather than the stored XML.
			Recordset rsResult = DataMethods.grsGetDBRecordset(oClientInfo, "OutputReportData", "tdPaymentDebtBatches", 
				"BatchID=" + lBatchID,
				"", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			
			if (!rsResult.EOF)
			{
				FastString fsxmlMessageHeader = new FastString();
				string sxmlMessageHeader = rsResult[0].sValue;
				// SumEUR is divided by 100 before it is formatted, so a stored "123456" is shown
				// as 1234.56 EUR.
				decimal dSumEUR = DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLText(sxmlMessageHeader, "SumEUR", "")) / 100;
				fsxmlMessageHeader.bAppend("<br><font size=\"4\" >");
				fsxmlMessageHeader.bAppend("SEPA-Begleitzettel<br>");
				fsxmlMessageHeader.bAppend("Belegloser Datenträgeraustausch<br>");
				fsxmlMessageHeader.bAppend("Sammelüberweisungsauftrag<br><br>");
				fsxmlMessageHeader.bAppend("Name der XML-Datei: " + XmlFunctions.gsGetXMLText(sxmlMessageHeader, "FileName", "") + "<br>");
				fsxmlMessageHeader.bAppend("Name der Diskette: " + XmlFunctions.gsGetXMLText(sxmlMessageHeader, "BatchNumber", "") + "<br>");
				fsxmlMessageHeader.bAppend("Datei-ID: " + XmlFunctions.gsGetXMLText(sxmlMessageHeader, "MessageID", "") + "<br>");
				// The execution date falls back to BookingDate when DueDate is empty. The creation
				// date always shows BookingDate.
				string sExecDate = XmlFunctions.gsGetXMLText(sxmlMessageHeader, "DueDate", "");
				if (sExecDate.bIsNullOrEmpty()) sExecDate = XmlFunctions.gsGetXMLText(sxmlMessageHeader, "BookingDate", "");
				fsxmlMessageHeader.bAppend("Erstellungsdatum: " + XmlFunctions.gsGetXMLText(sxmlMessageHeader, "BookingDate", "") + "<br>");				
				fsxmlMessageHeader.bAppend("Ausführungsdatum: " + sExecDate + "<br>");
				fsxmlMessageHeader.bAppend("Anzahl überweisungen: " + XmlFunctions.gsGetXMLText(sxmlMessageHeader, "Count", "") + "<br>");
				fsxmlMessageHeader.bAppend("Summe der Beträge (EUR): " + Currencies.gsCurrFormat(oClientInfo, dSumEUR, "EUR", 2) + "<br>");
				fsxmlMessageHeader.bAppend("<br><br><br><br><br>");
				fsxmlMessageHeader.bAppend("BIC des Absenders: " + XmlFunctions.gsGetXMLText(sxmlMessageHeader, "BIC", "") + "<br>");
				fsxmlMessageHeader.bAppend("IBAN des Absenders: " + XmlFunctions.gsGetXMLText(sxmlMessageHeader, "IBAN", "") + "<br>");
				fsxmlMessageHeader.bAppend("<br><br><br><br><br>Ort, Datum<br>");
				fsxmlMessageHeader.bAppend("<br><br><br><br><br>Firma, Unterschrift<br>");
				rsResult[0].Value = fsxmlMessageHeader.sString;
			};
			
			// When the batch has no row, the empty recordset is returned unchanged.
			return rsResult;
		}

		public string gsGetRptInfoString(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			int lBatchID = mlGetBatchID(oClientInfo, sParams);
			if (lBatchID==0) 
				return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen SEPA-Zahlungsstapel an.");
			else
				return "";
		}

		public string gsGetRptCaption(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
		{
			return "";
		}

		public dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader goGetRptHeader(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
		{
			dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader oClsRptHeader = new dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader();
			oClsRptHeader.gAddItem("*", "", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			return oClsRptHeader;
		}

		public dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter goGetRptGroupFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			return null;
		}

		public int glGetRptPageCount(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int lBatchID = mlGetBatchID(oClientInfo, sParams);
			if (lBatchID==0) return 0;
			// Returning 0 here tells the report there is nothing to print. Any non-empty stored
			// data gives exactly one page.
			string sxmlMessageHeader = DataMethods.gsGetDBValue(oClientInfo, "OutputReportData", "tdPaymentDebtBatches", "BatchID=" + lBatchID, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (sxmlMessageHeader.bIsNullOrEmpty()) 
			{
				return 0;
			};
			return 1;
		}

		public dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter goGetRptFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			return null;
		}

		private int mlGetBatchID(ClientInfo oClientInfo, string sParams)
		{
			// A missing txtBatchID element yields "", which the callers treat as the batch ID 0
			// case.
			return DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtBatchID", ""));
		}
	}
}
