using System;
using System.Collections.Generic;
using dorrador.Stubs.PrintServer;
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Print.PdfDocument;
using dorrador.Sys.Tools;
using PrintTools = dorrador.TalsaLor.PrintServices.ToolFunctions;

namespace dorrador.FrontendApp.Print
{
    /// <summary>
    /// Prints order documents: the order (head and positions) rendered with a print form or smart
    /// report, kept as a document of the order or sent to a server printer (setting "ServerPrinter").
    /// </summary>
    public static class ToolFunctions
    {
        public enum wfEnumOrderType { wfSalesOrder = 0, wfOrderTypePurchase = 1 }

        /// <summary>PDF of the order with the form (or smart report); the form engine is the PrintServer stand-in.</summary>
        public static byte[] gabCreateOrderPDF(ClientInfo oClientInfo, int lOrderID, int lFormID, wfEnumOrderType nOrderType, bool bPDF, int lSmartReportID = 0)
        {
            bool bSales = nOrderType == wfEnumOrderType.wfSalesOrder;
            var oParams = new QueryParams().AddParamInt("ID", lOrderID);
            var rsOrder = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", bSales ? "tdSalesOrders" : "tdPurchaseOrders", "OrderID=@ID", oParams);
            if (rsOrder.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Beleg wurde nicht gefunden") + ": " + lOrderID);
                return null;
            }
            string sTitle = lSmartReportID != 0
                ? DataMethods.gsGetDBValuePQ(oClientInfo, "ReportDesc", "tdSmartReports", "ReportID=@Form", new QueryParams().AddParamInt("Form", lSmartReportID))
                : DataMethods.gsGetDBValuePQ(oClientInfo, "FormDesc", "tdPrintForms", "FormID=@Form", new QueryParams().AddParamInt("Form", lFormID));
            if (sTitle.Length == 0) sTitle = Dictionary.gsTranslate(oClientInfo, bSales ? "Auftrag" : "Bestellung");
            var colLines = new List<string>();
            foreach (Field oField in rsOrder.Fields)
                if (oField.sValue.Length > 0) colLines.Add(oField.Name + ": " + oField.sValue);
            var rsPos = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", bSales ? "tdSalesOrderPos" : "tdPurchaseOrderPos", "OrderID=@ID", oParams, "", "PosID");
            while (!rsPos.EOF)
            {
                var colValues = new List<string>();
                foreach (Field oField in rsPos.Fields)
                    if (oField.sValue.Length > 0 && !oField.Name.Equals("OrderID", StringComparison.OrdinalIgnoreCase)) colValues.Add(oField.sValue);
                colLines.Add(string.Join(" | ", colValues));
                rsPos.MoveNext();
            }
            return PdfRenderer.gabRender(sTitle + " " + rsOrder["OrderNumber"].sValue, colLines);
        }

        /// <summary>
        /// Renders the order and stores it as a document (referenced to the order when bAttachToOrder), in
        /// sDocumentGroup and released to sPermissionGroup when given. Returns the DocumentID, 0 on failure.
        /// </summary>
        public static int glCreateOrderDocument(ClientInfo oClientInfo, int lOrderID, int lFormID, wfEnumOrderType nOrderType, bool bAttachToOrder, string sFileName,
            string sDocDesc, string sPermissionGroup, bool bPDF, string sDocumentGroup = "", int lSmartReportID = 0)
        {
            byte[] abyPDF = gabCreateOrderPDF(oClientInfo, lOrderID, lFormID, nOrderType, bPDF, lSmartReportID);
            if (abyPDF == null) return 0;
            bool bSales = nOrderType == wfEnumOrderType.wfSalesOrder;
            string sNumber = DataMethods.gsGetDBValuePQ(oClientInfo, "OrderNumber", bSales ? "tdSalesOrders" : "tdPurchaseOrders", "OrderID=@ID", new QueryParams().AddParamInt("ID", lOrderID));
            int lRefType = bAttachToOrder ? DataMethods.glGetDBValuePQ(oClientInfo, "TypeID", "tsDocumentReferenceTypes", "EntityName=@Entity",
                new QueryParams().AddParamString("Entity", bSales ? "SalesOrders" : "PurchaseOrders")) : 0;
            int lDocumentID = DocumentTools.glBin2PrivateDocument(oClientInfo, string.IsNullOrEmpty(sFileName) ? sNumber + ".pdf" : sFileName, abyPDF,
                string.IsNullOrEmpty(sDocDesc) ? sNumber : sDocDesc, "application/pdf", lRefType, lRefType > 0 ? lOrderID : 0, false);
            if (lDocumentID == 0) return 0;
            if (!string.IsNullOrEmpty(sDocumentGroup))
                DataMethods2.glDBUpdatePQ(oClientInfo, "tdDocuments", "DocumentGroup=@Group", "DocumentID=@Doc", new QueryParams().AddParamString("Group", sDocumentGroup).AddParamInt("Doc", lDocumentID));
            if (!string.IsNullOrEmpty(sPermissionGroup))
                ItemApprovals.gbSetItemApproval(oClientInfo, 6000, lDocumentID, Permissions.wfEnumPermissions.wfPermissionRead, sPermissionGroup);
            return lDocumentID;
        }

        /// <summary>
        /// Archives the order ("Sales…"/"Purchase…") as PDF document attached to it: oPDF when given, else
        /// rendered with the form or smart report.
        /// </summary>
        public static bool gbCreateOrderArchiveDocument(ClientInfo oClientInfo, string sOrderType, int lOrderID, PDFDocument oPDF, int lFormID, int lSmartReportID)
        {
            if (oPDF == null)
                return glCreateOrderDocument(oClientInfo, lOrderID, lFormID, sOrderType.StartsWith("Purchase", StringComparison.OrdinalIgnoreCase) ? wfEnumOrderType.wfOrderTypePurchase
                    : wfEnumOrderType.wfSalesOrder, true, "", "", "", true, "Archiv", lSmartReportID) > 0;
            bool bSales = !sOrderType.StartsWith("Purchase", StringComparison.OrdinalIgnoreCase);
            int lRefType = DataMethods.glGetDBValuePQ(oClientInfo, "TypeID", "tsDocumentReferenceTypes", "EntityName=@Entity", new QueryParams().AddParamString("Entity", bSales ? "SalesOrders" : "PurchaseOrders"));
            return DocumentTools.glBin2PrivateDocument(oClientInfo, lOrderID + ".pdf", oPDF.oPDFStream(), sOrderType + " " + lOrderID, "application/pdf", lRefType, lRefType > 0 ? lOrderID : 0, false) > 0;
        }

        /// <summary>Copies a designer section (layout of a list/page, tdDesignerSections) under a new description; returns the new SectionID, 0 when there is none to copy.</summary>
        public static int gnCopySection(ClientInfo oClientInfo, string sSectionID, string sSectionDesc)
        {
            int lNewID = RecordID.glGetNextRecordID(oClientInfo, "tdDesignerSections");
            return DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdDesignerSections (SectionID, SectionDesc, SectionDefinition) SELECT @New, @Desc, SectionDefinition FROM tdDesignerSections WHERE SectionID=@ID",
                new QueryParams().AddParamInt("New", lNewID).AddParamString("Desc", sSectionDesc).AddParamInt("ID", DataTypeFunctions.glCInt(sSectionID))) == 1 ? lNewID : 0;
        }

        /// <summary>The sales order printed with its invoice form (else its order form) as PDF document.</summary>
        public static PDFDocument goGetSalesOrderPDF(ClientInfo oClientInfo, int lOrderID)
        {
            string sForm = PrintTools.gsGetFormsToPrint(oClientInfo, lOrderID.ToString(), "SalesOrders", false, PrintTools.wfEnumPrintFormTypes.wfPrintormInvoice, true);
            if (sForm.Length == 0) sForm = PrintTools.gsGetFormsToPrint(oClientInfo, lOrderID.ToString(), "SalesOrders", false, PrintTools.wfEnumPrintFormTypes.wfFormTypeOrderForm, true);
            sForm = sForm.Split(';')[0];
            bool bSmart = sForm.StartsWith("SR");
            int lFormID = DataTypeFunctions.glCInt(bSmart ? sForm.Substring(2) : sForm);
            byte[] abyPDF = gabCreateOrderPDF(oClientInfo, lOrderID, bSmart ? 0 : lFormID, wfEnumOrderType.wfSalesOrder, true, bSmart ? lFormID : 0);
            if (abyPDF == null) return null;
            var oPDF = new PDFDocument();
            oPDF.bRead(abyPDF);
            return oPDF;
        }

        /// <summary>
        /// Prints the custom report (its reporting page with the client value "ReportParams") on the server
        /// printer and keeps it as document; returns the DocumentID as text ("" on failure).
        /// </summary>
        public static string gsCreateServerPrint(ClientInfo oClientInfo, int lCustomReportID, int lFormID, string sOrderType)
        {
            string sPage = DataMethods.gsGetDBValuePQ(oClientInfo, "ReportingPage", "tdCustomReports", "ReportID=@ID", new QueryParams().AddParamInt("ID", lCustomReportID));
            PDFDocument oPDF = FrontendSystem.AspReporting.MainReporting.goGetReportPDF(oClientInfo, sPage, ClientValues.gsGetClientValue(oClientInfo, "ReportParams"));
            byte[] abyPDF = oPDF?.oPDFStream();
            if (abyPDF == null || !ServerPrinter.gbPrint(msServerPrinter(oClientInfo, ""), sOrderType + " " + sPage, abyPDF)) return "";
            int lDocumentID = DocumentTools.glBin2PrivateDocument(oClientInfo, sPage + ".pdf", abyPDF, sPage, "application/pdf", 0, 0, false);
            return lDocumentID == 0 ? "" : lDocumentID.ToString();
        }

        /// <summary>Prints the PPS order's documents (';'-separated DocumentIDs) on the printer; returns the IDs printed, ';'-separated.</summary>
        public static string gsCreateServerPrintPPSOrderDocuments(ClientInfo oClientInfo, int lPPSOrderID, string sPrinterName, string sDocumentIDs, string sTitle)
        {
            var colPrinted = new List<string>();
            foreach (string sID in (sDocumentIDs ?? "").Split(';'))
                if (DataTypeFunctions.glCInt(sID) > 0 && gbCreateServerPrintDocument(oClientInfo, DataTypeFunctions.glCInt(sID), string.IsNullOrEmpty(sTitle) ? "PPS " + lPPSOrderID : sTitle, sPrinterName))
                    colPrinted.Add(sID);
            return string.Join(";", colPrinted);
        }

        /// <summary>Sends a stored document to the printer (the server printer when sPrinterName is empty).</summary>
        public static bool gbCreateServerPrintDocument(ClientInfo oClientInfo, int lDocumentID, string sTitle, string sPrinterName) =>
            ServerPrinter.gbPrint(msServerPrinter(oClientInfo, sPrinterName), string.IsNullOrEmpty(sTitle) ? DocDocumentsT.gsGetDocumentName(oClientInfo, lDocumentID, false) : sTitle,
                DocumentTools.galGetDocumentBinaryData(oClientInfo, lDocumentID));

        private static string msServerPrinter(ClientInfo oClientInfo, string sPrinterName) =>
            string.IsNullOrEmpty(sPrinterName) ? Settings.gsGetSetting(oClientInfo, "ServerPrinter", "") : sPrinterName;
    }
}
