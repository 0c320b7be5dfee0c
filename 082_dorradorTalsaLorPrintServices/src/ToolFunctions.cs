using System;
using System.Collections.Generic;
using dorrador.Stubs.PrintServer;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using OrderPrint = dorrador.FrontendApp.Print.ToolFunctions;

namespace dorrador.TalsaLor.PrintServices
{
    /// <summary>Print forms to use for orders, and print batches (Belegstapel) printed on a printer definition.</summary>
    public static class ToolFunctions
    {
        /// <summary>Form types of tdPrintForms/tdSmartReports.FormType; AndExcel = every type.</summary>
        public enum wfEnumPrintFormTypes { AndExcel = 0, wfFormTypeOrderForm = 1, wfFormTypeConfirmation = 2, wfFormTypeDeliveryNote = 3, wfPrintormInvoice = 4 }

        /// <summary>
        /// The forms of the area (e.g. "Sales", "SalesOrders", "PurchaseOrders": forms whose FormArea starts
        /// with it) and type, default form first: "FormID;…", then smart reports as "SR&lt;ReportID&gt;;" when
        /// bWithSmartReports. With bOnlyDefault just the default ones. "" when none.
        /// </summary>
        public static string gsGetFormsToPrint(ClientInfo oClientInfo, string sOrderIDs, string sArea, bool bOnlyDefault, wfEnumPrintFormTypes nFormType, bool bWithSmartReports)
        {
            var oParams = new QueryParams().AddParamString("Area", sArea + "%").AddParamInt("Type", (int)nFormType);
            string sWhere = "FormArea LIKE @Area" + (nFormType == wfEnumPrintFormTypes.AndExcel ? "" : " AND FormType=@Type") + (bOnlyDefault ? " AND IsDefault<>0" : "");
            string sResult = "";
            var rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "FormID", "tdPrintForms", sWhere, oParams, "", "IsDefault, FormID");
            for (; !rs.EOF; rs.MoveNext()) sResult += rs[0].lValue + ";";
            if (!bWithSmartReports) return sResult;
            rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "ReportID", "tdSmartReports", sWhere, oParams, "", "IsDefault, ReportID");
            for (; !rs.EOF; rs.MoveNext()) sResult += "SR" + rs[0].lValue + ";";
            return sResult;
        }

        /// <summary>Opens a new print batch of the type for the division; returns its BatchID.</summary>
        public static int glGetNewPrintBatchID(ClientInfo oClientInfo, string sBatchLabel, int lBatchType, int lDivisionNr)
        {
            int lBatchID = RecordID.glGetNextRecordID(oClientInfo, "tdPrintBatches");
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdPrintBatches (BatchID, BatchLabel, BatchType, DivisionNr, UserName, CreationDate, Printed) VALUES (@ID, @Label, @Type, @Div, @User, @Now, 0)",
                new QueryParams().AddParamInt("ID", lBatchID).AddParamString("Label", sBatchLabel).AddParamInt("Type", lBatchType).AddParamInt("Div", lDivisionNr)
                .AddParamString("User", oClientInfo.oClientProperties.sCurrentUser).AddParamDateTime("Now", DateTime.Now));
            return lBatchID;
        }

        /// <summary>
        /// Adds one document to a batch from the call document (Call/Params: BatchID, OrderType, RecordID,
        /// FormID, BatchDataDesc, …); returns the new DataID.
        /// </summary>
        public static int gnAddBatchData(ClientInfo oClientInfo, int lBatchType, XmlDocument oDoc)
        {
            XmlNode oParams = oDoc.selectSingleNode("//Params");
            string Get(string sName) => XmlFunctions.gsGetXMLSubNodeText(oParams, sName, "");
            int lDataID = RecordID.glGetNextRecordID(oClientInfo, "tdPrintBatchData");
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdPrintBatchData (DataID, BatchID, BatchType, OrderType, RecordID, FormID, DataDesc, Params) " +
                "VALUES (@ID, @Batch, @Type, @OrderType, @Rec, @Form, @Desc, @Params)", new QueryParams().AddParamInt("ID", lDataID)
                .AddParamInt("Batch", DataTypeFunctions.glCInt(Get("BatchID"))).AddParamInt("Type", lBatchType).AddParamString("OrderType", Get("OrderType"))
                .AddParamInt("Rec", DataTypeFunctions.glCInt(Get("RecordID"))).AddParamString("Form", Get("FormID")).AddParamString("Desc", Get("BatchDataDesc"))
                .AddParamString("Params", oDoc.xml));
            return lDataID;
        }

        /// <summary>
        /// Prints every document of the batch on the printer of the printer definition as one job titled
        /// sTitle; rows without an order type count as sOrderType ("Sales…"/"Purchase…"). Marks the batch printed.
        /// </summary>
        public static bool gbCreatBatchPrint(ClientInfo oClientInfo, int lBatchID, int lPrinterDefID, string sTitle, string sOrderType)
        {
            string sPrinter = DataMethods.gsGetDBValuePQ(oClientInfo, "PrinterName", "tdPrinterDefinitions", "PrinterDefID=@ID", new QueryParams().AddParamInt("ID", lPrinterDefID));
            if (sPrinter.Length == 0)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Die Druckerdefinition wurde nicht gefunden") + ": " + lPrinterDefID);
                return false;
            }
            var colLines = new List<string>();
            var rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "OrderType, RecordID, FormID", "tdPrintBatchData", "BatchID=@Batch", new QueryParams().AddParamInt("Batch", lBatchID), "", "DataID");
            for (; !rs.EOF; rs.MoveNext())
            {
                string sType = rs["OrderType"].sValue.Length > 0 ? rs["OrderType"].sValue : sOrderType;
                string sForm = rs["FormID"].sValue;
                bool bSmart = sForm.StartsWith("SR");
                int lForm = DataTypeFunctions.glCInt(bSmart ? sForm.Substring(2) : sForm);
                var nType = sType.StartsWith("Purchase", StringComparison.OrdinalIgnoreCase) ? OrderPrint.wfEnumOrderType.wfOrderTypePurchase : OrderPrint.wfEnumOrderType.wfSalesOrder;
                byte[] abyPDF = OrderPrint.gabCreateOrderPDF(oClientInfo, rs["RecordID"].lValue, bSmart ? 0 : lForm, nType, true, bSmart ? lForm : 0);
                if (abyPDF == null || !ServerPrinter.gbPrint(sPrinter, sTitle, abyPDF)) return false;
            }
            DataMethods2.glDBUpdatePQ(oClientInfo, "tdPrintBatches", "Printed=-1, PrinterDefID=@Def, PrintDate=@Now", "BatchID=@Batch",
                new QueryParams().AddParamInt("Def", lPrinterDefID).AddParamDateTime("Now", DateTime.Now).AddParamInt("Batch", lBatchID));
            return true;
        }
    }
}
