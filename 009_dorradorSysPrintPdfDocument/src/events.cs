/*
 * Turns an order page's HTML into an A4 PDF after an event, and saves it under the order's number.
 * OnAfter reads the data source type, order ID and page HTML from the event object. It looks up
 * the order number in the sales or purchase order table, then writes the PDF into a per-database
 * upload folder. OnBefore and OnInfo do nothing.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.FileObjects;

namespace dorrador.Sys.Print.PdfDocument {
    public class Events : ISysEvents2 {
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg) { }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg) { }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg) {
            try {
                DynamicObject oEvent;
                // This default stays when DataSourceType is missing or has any other value, so
                // unknown sources look up sales orders.
                var sOrderName = "tdSalesOrders";
                string sFileName;

                oEvent = ((DynamicObject)oParam);
                switch (oEvent.get_sProp("DataSourceType", "")) {
                    case "Sales":
                    case "SalesOrder":
                        sOrderName = "tdSalesOrders";
                        break;
                    case "Purchase":
                    case "PurchaseOrder":
                        sOrderName = "tdPurchaseOrders";
                        break;
                }

                // The order number becomes the file name. OrderID falls back to 0 when the
                // property is absent.
                sFileName = DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", sOrderName, "OrderID=" + oEvent.get_lProp("OrderID", 0), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                var sHTML = oEvent.get_sProp("PageHTML", "");

                var pdfDoc = new PDFDocument();

                pdfDoc.PageFormat = PDFDocument.wfEnumPageFormats.A4;
                pdfDoc.bWriteHTML(sHTML);

                // The path takes the form <sAppPath>\CustomUpload\<current database>\<order
                // number>.pdf.
                var sPdfName = oClientInfo.sAppPath + @"\CustomUpload\" + oClientInfo.oClientProperties.get_sCurrentDatabase(true) + @"\" + sFileName + ".pdf";
                // An earlier PDF with the same name is deleted first, so the new file replaces it.
                FileSystem.DeleteFile(sPdfName, true);
                pdfDoc.bSaveToFile(sPdfName);

            }
            catch (Exception ex) {
                // The error is logged before being rethrown, so callers still get the exception.
                oClientInfo.LogSysEvent("Error in wfASPpdf.events.OnAfter:" + StringFunctions.vbCrLf() + ex.Message);
                throw ex;
            }
        }
    }
}
