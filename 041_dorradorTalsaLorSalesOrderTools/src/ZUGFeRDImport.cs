/*
 * Imports electronic invoices as purchase orders or accounting invoices. The invoices are ZUGFeRD,
 * Factur-X or XRechnung XML, either embedded in a PDF or stored as a plain XML document. The
 * public entry points take a stored document ID or a file name and load the bytes or file. For
 * PDFs they pull out the embedded XML and try a chain of format-specific Document parsers, chosen
 * by the embedded file name, until one accepts it. The resulting IDocument then creates the order
 * or the accounting record, and the import is written as a row in tdZUGFeRDImport, which
 * gbZUGFeRDExists queries to detect earlier imports. Internal static helpers copy prices, tax
 * rates, variants, addresses and names from the XML types onto DynamicObject members and order
 * positions. Failures are reported through oClientInfo.oErrors and the system event log rather
 * than thrown, with -1 or 0 as the return value.
 */
#pragma warning disable 1591

using dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1;
using dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2;
using dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21;
using dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211;
using dorrador.TalsaLor.Sales.OrderTools.XRechnung20;
using dorrador.TalsaLor.Sales.OrderTools.XRechnung21;
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;

using dorrador.Sys.Print.PdfDocument;
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.TalsaLor.Purchase.Orders;

namespace dorrador.TalsaLor.Sales.OrderTools
{
    /// <summary>
    /// Stellt Methoded für den ZUGFeRD-Import bereit.
    /// </summary>
    public class ZUGFeRDImport
    {
        /// <summary>
        /// Instance state filled only by the four-argument constructor; the static methods below
        /// cannot read it.
        /// </summary>
        private ClientInfo moClientInfo;
        private int mlTradePartyId = 0;
        private ZUGFeRDEnums.wfOrderType mlOrderType = ZUGFeRDEnums.wfOrderType.Undefined;
        private ZUGFeRDHelper.PaymentConditions moPaymentConditions = null;

        /// <summary>
        /// Leaves the fields at their initial values: no client, trade party 0, order type
        /// Undefined and no payment conditions.
        /// </summary>
        public ZUGFeRDImport()
        {
        }

        /// <summary>
        /// Stores the client context, trade party, order type and payment conditions as given,
        /// without checking them.
        /// </summary>
        public ZUGFeRDImport(ClientInfo oClientInfo, int lTradePartyId, ZUGFeRDEnums.wfOrderType lOrderType, ZUGFeRDHelper.PaymentConditions oPaymentConditions)
        {
            moClientInfo = oClientInfo;
            mlTradePartyId = lTradePartyId;
            mlOrderType = lOrderType;
            moPaymentConditions = oPaymentConditions;
        }

        /// <summary>
        /// Central PDF-to-IDocument step shared by every loading path. It extracts the embedded XML
        /// and its attachment name, then picks a parser chain by that name. It returns null after
        /// recording an error when no XML is found or no parser accepts it.
        /// </summary>
        private static IDocument mGetZUGFeRDDocument(ClientInfo oClientInfo, PDFDocument oPdf)
        {
            IDocument oDocument = null;
            string xmlString = null;
            string fileName = null;

            try
            {
                // The call returns the XML text and sets fileName through the ref parameter to the
                // name of the embedded file; both stay null if it throws.
                xmlString = oPdf.sGetZUGFeRDContent(ref fileName);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("ZUGFeRDImport: " + ex.ToString());
            }

            // Covers both a failed extraction and a PDF without an embedded invoice, so callers
            // see one error message for either case.
            if (string.IsNullOrEmpty(xmlString))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "ZUGFeRD Datei nicht gefunden"));
                return null;
            }

            try
            {
                // The switch compares the exact attachment name, so it is case-sensitive; a null
                // or unknown name falls to the default branch.
                switch (fileName)
                {
                    // For an XRechnung attachment the parsers are tried in the order XRechnung20,
                    // XRechnung21, ZUGFeRD211. Each one's exception moves to the next, and only
                    // the last one's exception reaches the outer catch.
                    case "xrechnung.xml":
                        try
                        {
                            oDocument = new XRechnung20.Document(xmlString, new System.Text.UTF8Encoding());
                        }
                        catch
                        {
                            try
                            {
                                oDocument = new XRechnung21.Document(xmlString, new System.Text.UTF8Encoding());
                            }
                            catch
                            {
                                oDocument = new ZUGFeRD211.Document(xmlString, new System.Text.UTF8Encoding());
                            }
                        }
                        break;
                    // For a Factur-X attachment the order is ZUGFeRD21, XRechnung20, ZUGFeRD211
                    // and finally ZUGFeRD2.
                    case "factur-x.xml":
                        try
                        {
                            oDocument = new ZUGFeRD21.Document(xmlString, new System.Text.UTF8Encoding());
                        }
                        catch
                        {
                            try
                            {
                                oDocument = new XRechnung20.Document(xmlString, new System.Text.UTF8Encoding());
                            }
                            catch
                            {
                                try
                                {
                                    oDocument = new ZUGFeRD211.Document(xmlString, new System.Text.UTF8Encoding());
                                }
                                catch
                                {
                                    oDocument = new ZUGFeRD2.Document(xmlString, new System.Text.UTF8Encoding());
                                }
                            }
                        }
                        break;
                    // Any other attachment name starts with the oldest format: ZUGFeRD1, then
                    // ZUGFeRD2, XRechnung20 and ZUGFeRD211.
                    default:
                        try
                        {
                            oDocument = new ZUGFeRD1.Document(xmlString, new System.Text.UTF8Encoding());
                        }
                        catch
                        {
                            try
                            {
                                oDocument = new ZUGFeRD2.Document(xmlString, new System.Text.UTF8Encoding());
                            }
                            catch
                            {
                                try
                                {
                                    oDocument = new XRechnung20.Document(xmlString, new System.Text.UTF8Encoding());
                                }
                                catch
                                {
                                    oDocument = new ZUGFeRD211.Document(xmlString, new System.Text.UTF8Encoding());
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Reached only when every parser in the chosen chain has thrown.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim ZUGFeRD Format Überprüfen"));
                oClientInfo.LogSysEvent("ZUGFeRDImport: " + ex.ToString());
                // Also clears the stored client values whose names match the pattern ZUGFeRD_%
                // before giving up.
                ClientValues.gbClearClientValue(oClientInfo, "ZUGFeRD_%");
                return null;
            }

            return oDocument;

        }

        /// <summary>
        /// Reads a PDF from a full path and hands it to the shared parser step; an unreadable PDF
        /// adds the unknown-document-type error and yields null.
        /// </summary>
        private static IDocument mgGetZUGFeRDDocument(ClientInfo oClientInfo, string sFileFullName)
        {
            PDFDocument oPdf = new PDFDocument();
            if (!oPdf.bRead(sFileFullName))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Nicht erkannte Dokumenttyp"));
                return null;
            }

            return mGetZUGFeRDDocument(oClientInfo, oPdf);

        }

        /// <summary>
        /// Loads the invoice either from a stored document or from a file and always treats the
        /// source as a PDF.
        /// </summary>
        public static IDocument GetZUGFeRDDocument(ClientInfo oClientInfo, string sFileName, int lDocumentID)
        {

            // A positive document ID wins over the file name; when neither is given the result is
            // null with no error added.
            if (lDocumentID > 0)
            {
                byte[] oData = DocumentTools.galGetDocumentBinaryData(oClientInfo, lDocumentID);
                return mGetZUGFeRDDocument(oClientInfo, oData);
            }
            else if (!string.IsNullOrEmpty(sFileName))
            {
                // The bare file name is turned into a full path by ZUGFeRDHelper.sGetFileFullName
                // before reading.
                return mgGetZUGFeRDDocument(oClientInfo, ZUGFeRDHelper.sGetFileFullName(oClientInfo, sFileName));
            }

            return null;
        }

        /// <summary>
        /// Chooses the parser by file extension, compared case-insensitively. Only .xml and .pdf
        /// are handled; any other extension, or an empty name, returns null without an error.
        /// </summary>
        public static IDocument GetDocument(ClientInfo oClientInfo, string sFileName)
        {

            if (!string.IsNullOrEmpty(sFileName))
            {
                if (sFileName.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        // A plain XML file is parsed only as XRechnung20 from its raw bytes, with
                        // no fallback to the other formats.
                        return new XRechnung20.Document(File.ReadAllBytes(ZUGFeRDHelper.sGetFileFullName(oClientInfo, sFileName)));
                    }
                    catch
                    {
                        // The failure only records the error; control then falls through to the
                        // final return of null.
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Nicht erkannte Dokumenttyp"));
                    }
                }
                else if (sFileName.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A PDF goes through the full extraction and parser chain.
                    return mgGetZUGFeRDDocument(oClientInfo, ZUGFeRDHelper.sGetFileFullName(oClientInfo, sFileName));
                }
            }

            return null;
        }

        /// <summary>
        /// Variant for stored documents: the document type stored in tdDocuments decides whether
        /// the bytes are parsed directly as XML or treated as a PDF.
        /// </summary>
        public static IDocument GetDocument(ClientInfo oClientInfo, int lDocumentID)
        {

            if (lDocumentID > 0)
            {
                // The ID is appended to the condition as text; a missing row yields the default 0.
                int lDocumentType = DataMethods.glGetDBValue(oClientInfo, "DocumentType", "tdDocuments", "DocumentID=" + lDocumentID.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                byte[] oData = DocumentTools.galGetDocumentBinaryData(oClientInfo, lDocumentID);
                // Only this one stored document type is parsed as bare XRechnung20 XML; every
                // other type, including 0, takes the PDF path.
                if (lDocumentType == 29)
                {
                    try
                    {
                        return new XRechnung20.Document(oData);
                    }
                    catch
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Nicht erkannte Dokumenttyp"));
                    }
                }
                else
                {
                    return mGetZUGFeRDDocument(oClientInfo, oData);
                }
            }

            return null;
        }
        /// <summary>
        /// Byte-array counterpart of the file-path loader: it reads the PDF from memory and then
        /// runs the shared extraction step.
        /// </summary>
        private static IDocument mGetZUGFeRDDocument(ClientInfo oClientInfo, byte[] oData)
        {
            PDFDocument oPdf = new PDFDocument();
            if (!oPdf.bRead(oData))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Nicht erkannte Dokumenttyp"));
                return null;
            }

            return mGetZUGFeRDDocument(oClientInfo, oPdf);
        }

        /// <summary>
        /// Reports whether an invoice was imported before. It finds the import protocol row by
        /// document ID, or by the invoice number read from the file, and returns the matching
        /// purchase order's supplier through lSupplierID.
        /// </summary>
        public static bool gbZUGFeRDExists(ClientInfo oClientInfo, int lDocumentID, string sFileName, ref int lSupplierID)
        {
            string sWhere = null;
            if (lDocumentID > 0)
            {
                // The document ID has priority; the file is opened only when no ID is given.
                sWhere = "i.DocumentID=" + lDocumentID.ToString();
            }

            else if (!string.IsNullOrEmpty(sFileName))
            {
                IDocument oDocument = GetDocument(oClientInfo, sFileName);
                if (oDocument != null)
                {
                    // gs2Sql with 255 formats the invoice number as an SQL value for the
                    // comparison. If the file cannot be parsed, sWhere stays empty and the method
                    // returns false.
                    sWhere = "i.ZugferdInvoiceNumber=" + oDocument.GetInvoiceNumber().gs2Sql(255);
                }
            }

            if (!string.IsNullOrEmpty(sWhere))
            {
                // The inner join means that only protocol rows linked to an existing purchase
                // order count. A supplier ID of 0, including the default when no row matches, is
                // reported as not found.
                lSupplierID = DataMethods.glGetDBValue(oClientInfo, "p.SupplierID", "tdZUGFeRDImport i inner join tdPurchaseOrders p on p.OrderID=i.OrderID", sWhere, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                return lSupplierID != 0;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Tries to parse a stored document as a PDF invoice. It returns true only when a document
        /// was produced, which is then passed out through oDocument. Exceptions are logged and
        /// yield false.
        /// </summary>
        public static bool bZUGFeRDDocument(ClientInfo oClientInfo, int lDocumentID, ref IDocument oDocument)
        {
            try
            {
                PDFDocument oPdf = new PDFDocument();
                // oDocument is left untouched when the bytes are not a readable PDF.
                if (oPdf.bRead(DocumentTools.galGetDocumentBinaryData(oClientInfo, lDocumentID)))
                {
                    oDocument = mGetZUGFeRDDocument(oClientInfo, oPdf);
                    return oDocument != null;
                }
            }
            catch(Exception ex)
            {
                oClientInfo.LogSysEvent(ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Convenience overload that imports for the currently logged-in user.
        /// </summary>
        public static int glZUGFeRDAccountingImport(ClientInfo oClientInfo, int lDocumentID, string sFileName, ref int lProtocolID)
        {
            return glZUGFeRDAccountingImport(oClientInfo, oClientInfo.oClientProperties.sCurrentUser, lDocumentID, sFileName, ref lProtocolID);
        }

        /// <summary>
        /// Loads the invoice, resolves the supplier from its content and runs the accounting
        /// import. It returns -1 when no invoice could be read, otherwise the result of the final
        /// overload.
        /// </summary>
        public static int glZUGFeRDAccountingImport(ClientInfo oClientInfo, string sUser, int lDocumentID, string sFileName, ref int lProtocolID)
        {
            IDocument oDocument = null;
            if (lDocumentID > 0)
            {
                byte[] oData = DocumentTools.galGetDocumentBinaryData(oClientInfo, lDocumentID);
                oDocument = mGetZUGFeRDDocument(oClientInfo, oData);
            }
            else if (!string.IsNullOrEmpty(sFileName))
            {
                string sFullName = ZUGFeRDHelper.sGetFileFullName(oClientInfo, sFileName);
                oDocument = mgGetZUGFeRDDocument(oClientInfo, sFullName);

                // A file that parsed successfully is also stored as a private document, so the
                // import and its protocol refer to a real document ID instead of 0.
                if (oDocument != null)
                    lDocumentID = DocumentTools.glFile2PrivateDocument(oClientInfo, sFileName, sFullName, sFileName, "application/pdf", 0, 0, true);
            }

            if (oDocument == null)
                return -1;

            // The supplier comes from the invoice content itself, not from a caller parameter.
            int lSupplier = oDocument.lGetSupplierId(oClientInfo);

            // Mail ID 0 is passed, so the protocol row gets NULL in MailID.
            return glZUGFeRDAccountingImport(oClientInfo, sUser, 0, lDocumentID, lSupplier, oDocument, ref lProtocolID);
        }

        /// <summary>
        /// Final accounting step. It falls back to the current user, asks the document to create
        /// the accounting invoice, and writes a protocol row only when an invoice ID comes back. It
        /// returns that ID, which is 0 on failure.
        /// </summary>
        public static int glZUGFeRDAccountingImport(ClientInfo oClientInfo, string sUser, int lMailID, int lDocumentID, int lSupplierID, IDocument oDocument, ref int lProtocolID)
        {
            if (string.IsNullOrEmpty(sUser))
                sUser = oClientInfo.oClientProperties.sCurrentUser;

            int lInvoiceID = 0;
            try
            {
                // A return of 0 means nothing was created, so no protocol row is written and
                // lProtocolID keeps its incoming value.
                lInvoiceID = oDocument.lProcessZUGFeRDAccountingImport(oClientInfo, sUser, lSupplierID, lDocumentID, lMailID);
                // OrderID is written as 0 because this path creates an accounting record, not a
                // purchase order.
                if (lInvoiceID != 0)
                    lProtocolID = mlCreateImportProtocol(oClientInfo, sUser, 0, lDocumentID, oDocument.GetInvoiceNumber(), 0, lMailID);

            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("ZUGFeRDImport: " + ex.ToString());
                // The generic save error is added only when nothing more specific was recorded
                // before the exception.
                if (oClientInfo.oErrors.lCount() == 0)
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern der Daten"));
            }
            return lInvoiceID;
        }

        /// <summary>
        /// Main order import. It loads the invoice unless one is passed in, works out the supplier
        /// and the order type, and creates the order. It then attaches the source document, applies
        /// the configured group, permission and system-flag settings, and writes the protocol. It
        /// returns -1 without an invoice, 0 when order creation failed, otherwise the new order ID.
        /// </summary>
        public static int glZUGFeRDImport(ClientInfo oClientInfo, string sFileName, int lSupplier, ZUGFeRDEnums.wfOrderType wfOrderType, int lOrderType, int lDocumentID, IDocument oDocument, int lMailId, int lFolderID)
        {
            int lID = 0;
            string sFullName = null;
            // A caller that already parsed the invoice, for example from a mail, skips loading
            // entirely. In that case sFullName stays null.
            if (oDocument == null)
            {
                if (lDocumentID > 0)
                {
                    byte[] oData = DocumentTools.galGetDocumentBinaryData(oClientInfo, lDocumentID);
                    oDocument = mGetZUGFeRDDocument(oClientInfo, oData);
                }
                else if (!string.IsNullOrEmpty(sFileName))
                {
                    sFullName = ZUGFeRDHelper.sGetFileFullName(oClientInfo, sFileName);
                    oDocument = mgGetZUGFeRDDocument(oClientInfo, sFullName);
                }
            }

            // -1 marks a source that could not be read, unlike 0 from a failed order creation.
            if (oDocument == null)
                return -1;

            // 0 means no supplier was given, so it is resolved from the invoice for the requested
            // order type.
            if (lSupplier == 0)
                lSupplier = oDocument.lGetTradePartyId(oClientInfo, wfOrderType);

            // The order type is resolved in three stages: the mail folder property, then the
            // general property, then a fixed value. Each stage runs only while the type is still
            // 0.
            if (lOrderType == 0)
            {

                // The sign of the grand total selects the property name. For example, a total of
                // -50 with no folder and no general setting reads the Neg property, gets 0 and
                // ends with type 6; a total of 120 in the same setup ends with 8.
                bool NegativeAmount = oDocument.GrandTotalAmount < decimal.Zero;
                string MailOption;
                if (NegativeAmount)
                {
                    MailOption = "EmailPurchaseOrder_StandardReceiptTypeNeg";
                }
                else
                {
                    MailOption = "EmailPurchaseOrder_StandardReceiptType";
                }

                // The folder property is consulted only for a positive folder ID and can still
                // return 0, which leads on to the general property.
                if (lFolderID > 0)
                {
                    lOrderType = FolderFunctions.glGetMailFolderProperty(oClientInfo, lFolderID, MailOption); ;
                }

                if (lOrderType == 0)
                {

                    lOrderType = GeneralProperties.glGetGeneralProperty(oClientInfo, MailOption, null);
                    if (lOrderType == 0)
                    {
                        if (NegativeAmount)
                        {
                            lOrderType = 6;
                        }
                        else
                        {
                            lOrderType = 8;
                        }
                    }
                }
            }

            // Creation errors are logged and reported but not rethrown, so lID stays 0 and the
            // follow-up block is skipped.
            try
            {
                lID = oDocument.lCreateOrder(oClientInfo, lSupplier, lOrderType);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("ZUGFeRDImport: " + ex.ToString());
                if (oClientInfo.oErrors.lCount() == 0)
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern der Daten"));
            }

            // Everything below runs only for a created order. Failures there are logged, but the
            // order ID is still returned.
            if (lID > 0)
            {
                try
                {

                    int lProcessID = 12;
                    // An already stored document only gets a reference to the new order. A file
                    // source is stored now as a private document linked to the order, and its new
                    // ID is used for the steps below.
                    if (lDocumentID > 0)
                    {

                        DocDocumentsT.gbAddDocumentRef(oClientInfo, lDocumentID, lID, lProcessID);
                    }
                    else
                    {
                        string sMimeType = "application/pdf";
                        lDocumentID = DocumentTools.glFile2PrivateDocument(oClientInfo, sFileName, sFullName, sFileName, sMimeType, lProcessID, lID, true);
                    }

                    // An optional document group from the general properties; a name that does not
                    // exist in tdDocumentGroups is discarded.
                    string sDocDocumentGroup = GeneralProperties.gsGetGeneralProperty(oClientInfo, "EmailPurchaseOrder_DocumentGroup", null);

                    QueryParams oQueryParams = null;
                    if (!string.IsNullOrEmpty(sDocDocumentGroup))
                    {
                        oQueryParams = new QueryParams("Group", sDocDocumentGroup);

                        if (!DataMethods.gbDBExistsPQ(oClientInfo,
                            "1",
                            "tdDocumentGroups", "DocumentGroupName=@Group",
                            oQueryParams, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        {
                            //Die interne Group existiert nicht
                            sDocDocumentGroup = null;
                        }
                    }

                    // oQueryParams is non-null here because the group is non-empty only after the
                    // block above created it. The same parameter set then carries both Group and
                    // DocumentID.
                    if (!string.IsNullOrEmpty(sDocDocumentGroup))
                    {
                        oQueryParams.AddParamInt("DocumentID", lDocumentID);
                        // The condition DocumentGroup IS NULL means an existing group on the
                        // document is never overwritten.
                        DataMethods2.glDBUpdatePQ(oClientInfo,
                            "tdDocuments",
                            "DocumentGroup=@Group",
                            "DocumentGroup IS NULL AND DocumentID=@DocumentID", oQueryParams);
                    }

                    // When a permission user group is configured, it is given owner rights on the
                    // document record.
                    string sDocPermissionUserGroup = GeneralProperties.gsGetGeneralProperty(oClientInfo, "EmailPurchaseOrder_PermissionUserGroup", null);
                    if (!string.IsNullOrEmpty(sDocPermissionUserGroup))
                    {
                        ItemApprovals.gbSetItemApproval(oClientInfo,
                            (int)wfTableTypes.TDDocuments,
                            lDocumentID, Permissions.wfEnumPermissions.AT_Owner, sDocPermissionUserGroup, -1);
                    }


                    // Off by default; when enabled, the document's SystemDoc flag is set to 0.
                    if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "EmailPurchaseOrder_SetDocumentsNotSystem", false))
                    {
                        DataMethods2.glDBUpdatePQ(oClientInfo,
                            "tdDocuments",
                            "SystemDoc=0",
                            "DocumentID=@DocumentID", new QueryParams("DocumentID", lDocumentID));
                    }

                    // The protocol row stores the current user, the order, the document, the
                    // invoice number and the mail ID. Its ID is not returned to the caller.
                    mlCreateImportProtocol(oClientInfo, oClientInfo.oClientProperties.sCurrentUser, lID, lDocumentID, oDocument.GetInvoiceNumber(), 0, lMailId);

                }
                catch (Exception ex)
                {
                    oClientInfo.LogSysEvent("ZUGFeRDImport: " + ex.ToString());
                }
            }

            return lID;
        }

        /// <summary>
        /// Overload without a preloaded invoice, mail or folder, so the document is always loaded
        /// and the order type falls back to the general property and fixed values.
        /// </summary>
        public static int glZUGFeRDImport(ClientInfo oClientInfo, string sFileName, int lSupplier, ZUGFeRDEnums.wfOrderType wfOrderType, int lOrderType, int lDocumentID)
        {
            return glZUGFeRDImport(oClientInfo, sFileName, lSupplier, wfOrderType, lOrderType, lDocumentID, null, 0, 0);
        }

        /// <summary>
        /// Overload with a preloaded invoice and a mail ID but no folder, so the folder stage of
        /// the order type resolution is skipped.
        /// </summary>
        public static int glZUGFeRDImport(ClientInfo oClientInfo, string sFileName, int lSupplier, ZUGFeRDEnums.wfOrderType wfOrderType, int lOrderType, int lDocumentID, IDocument oDocument, int lMailId)
        {
            return glZUGFeRDImport(oClientInfo, sFileName, lSupplier, wfOrderType, lOrderType, lDocumentID, oDocument, lMailId, 0);
        }

        /// <summary>
        /// Writes one row into tdZUGFeRDImport and returns its new PosID. This row is what
        /// gbZUGFeRDExists later looks up.
        /// </summary>
        private static int mlCreateImportProtocol(ClientInfo oClientInfo, string sUser, int lOrderID, int lDocumentID, string sZugferdInvoiceNumber, int lSessionPosID, int lMailID)
        {
            // The next record ID is taken before the insert and used as PosID.
            int lID = RecordID.glGetNextRecordID(oClientInfo, "tdZUGFeRDImport");

            if (string.IsNullOrEmpty(sUser))
                sUser = oClientInfo.oClientProperties.sCurrentUser;

            // Text values pass through gs2Sql and the date is DateTime.Now. For example, with
            // session 0 and mail 17 the last two values become NULL and 17.
            string s = string.Format("INSERT tdZUGFeRDImport(PosID,UserName,ImportDate,DocumentID,OrderID,ZugferdInvoiceNumber,SessionPosID,MailID) VALUES({0},{1},{2},{3},{4},{5},{6},{7})",
                new object[] {lID, sUser.gs2Sql(), DateTime.Now.gs2Sql(true), lDocumentID, lOrderID, sZugferdInvoiceNumber.gs2Sql(255), lSessionPosID == 0 ? "NULL" : lSessionPosID.ToString(), lMailID == 0 ? "NULL" : lMailID.ToString() });

            DataMethods2.glDBExecute(oClientInfo, s);
            return lID;
        }

        /// <summary>
        /// Reads only the trade party ID from an invoice without importing it. It returns 0 when
        /// nothing can be loaded.
        /// </summary>
        public static int glGetTradePartyId(ClientInfo oClientInfo, string sFileName, ZUGFeRDEnums.wfOrderType wfOrderType, int lDocumentID)
        {
            // Stored ZUGFeRD_% client values are cleared before parsing, so earlier values do not
            // carry over to this document.
            ClientValues.gbClearClientValue(oClientInfo, "ZUGFeRD_%");
            IDocument oDocument = null;
            if (lDocumentID > 0)
            {
                oDocument = GetDocument(oClientInfo, lDocumentID);
            }
            else if (!string.IsNullOrEmpty(sFileName))
            {
                oDocument = GetDocument(oClientInfo, sFileName);
            }

            if (oDocument == null)
                return 0;

            int lTradePartyID = oDocument.lGetTradePartyId(oClientInfo, wfOrderType);

            return lTradePartyID;
        }

        /// <summary>
        /// Sets the price and the line total, then derives the discount when the net price differs
        /// from a non-zero gross price. For example, gross 10, net 8 and quantity 3 give DiscountS
        /// = (8 - 10) * 3 = -6 and Discount = gcRound(100 - 800 / 10) = 20.
        /// </summary>
        internal static void mSetPosPrice(ClientInfo oClientInfo, DynamicObject oMember, decimal cGrossPrice, decimal cNetPrice, decimal cQuantity, decimal cPriceUnit)
        {
            mSetPosPrice(oClientInfo, oMember, cGrossPrice, cQuantity);
            // The zero check keeps the percentage formula from dividing by a zero gross price.
            if (cGrossPrice != decimal.Zero 
                && cGrossPrice != cNetPrice)
            {
                decimal cDiscountS = (cNetPrice - cGrossPrice) * cQuantity;
                oMember.set_Prop("DiscountS", cDiscountS);

                decimal cDiscount = DataTypeFunctions.gcRound(100 - cNetPrice * 100 / cGrossPrice);
                oMember.set_Prop("Discount", cDiscount);
            }

            
        }

        /// <summary>
        /// Same as the basic overload and additionally stores the price unit on the member.
        /// </summary>
        internal static void mSetPosPrice(ClientInfo oClientInfo, DynamicObject oMember, decimal cGrossPrice, decimal cQuantity, decimal cPriceUnit)
        {
            mSetPosPrice(oClientInfo, oMember, cGrossPrice, cQuantity);
            oMember.set_Prop("PriceUnit", cPriceUnit);
        }

        /// <summary>
        /// Base overload: PriceS is the plain product of price and quantity, without any price-unit
        /// scaling.
        /// </summary>
        internal static void mSetPosPrice(ClientInfo oClientInfo, DynamicObject oMember, decimal cGrossPrice, decimal cQuantity)
        {
            oMember.set_Prop("Price", cGrossPrice);
            oMember.set_Prop("Quantity", cQuantity);
            oMember.set_Prop("PriceS", cGrossPrice * cQuantity);
        }

        /// <summary>
        /// Returns the percentage of the first tax entry only, or zero for an empty list; passing
        /// null makes the foreach throw.
        /// </summary>
        internal static decimal cGetTaxRate(ClientInfo oClientInfo, List<dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradeTaxType> oTradeTax)
        {
            foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradeTaxType oTax in oTradeTax)
                return oTax.ApplicablePercent.Value;

            return decimal.Zero;
        }

        /// <summary>
        /// ZUGFeRD2 array variant: like the list version, it takes the first entry's
        /// RateApplicablePercent and returns zero for an empty array.
        /// </summary>
        internal static decimal cGetTaxRate(ClientInfo oClientInfo, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradeTaxType[] oTradeTax)
        {
            foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradeTaxType oTax in oTradeTax)
                return oTax.RateApplicablePercent.Value;

            return decimal.Zero;
        }

        /// <summary>
        /// ZUGFeRD21 array variant with the same first-entry rule.
        /// </summary>
        internal static decimal cGetTaxRate(ClientInfo oClientInfo, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradeTaxType[] oTradeTax)
        {
            foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradeTaxType oTax in oTradeTax)
                return oTax.RateApplicablePercent.Value;

            return decimal.Zero;
        }

        /// <summary>
        /// ZUGFeRD211 array variant with the same first-entry rule.
        /// </summary>
        internal static decimal cGetTaxRate(ClientInfo oClientInfo, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradeTaxType[] oTradeTax)
        {
            foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradeTaxType oTax in oTradeTax)
                return oTax.RateApplicablePercent.Value;

            return decimal.Zero;
        }

        /// <summary>
        /// The loop asks ZUGFeRDHelper.lGetTaxKey, with an empty first argument, for a key for each
        /// tax percentage in order. It writes the first key above -1 to TaxKey and leaves the loop.
        /// </summary>
        internal static void mSetTaxKey(ClientInfo oClientInfo, List<dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradeTaxType> oTradeTax, DynamicObject oMember)
        {
            foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradeTaxType oTax in oTradeTax)
            {
                decimal cTaxPercent = (decimal)oTax.ApplicablePercent.Value;

                int lTaxKey = ZUGFeRDHelper.lGetTaxKey(oClientInfo, "", cTaxPercent);
                if (lTaxKey > -1)
                {
                    oMember.set_Prop("TaxKey", lTaxKey);
                    break;
                }
            }
            oMember.set_Prop("TaxKey", 0);
        }

        /// <summary>
        /// Splits a position into variant rows when the product has variants. A known variant ID
        /// takes the position's whole quantity. Otherwise each referenced product is resolved to a
        /// variant and gets its own quantity, as long as the running total stays within the
        /// position quantity.
        /// </summary>
        internal static void mCreateVariants(ClientInfo oClientInfo, PurchaseOrderPos oPos, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.ReferencedProductType[] oReferencedProducts, int lProductId, int lID, int lVariantID)
        {
            bool HasVariants = oPos.oMember.get_bProp("HasVariants", false);
            // Both conditions are plain bools, so the non-short-circuit & gives the same result as
            // &&.
            if ((lProductId > 0) & HasVariants)
            {
                decimal cQuantity = oPos.oMember.get_cProp("Quantity", decimal.Zero);
                // A variant already resolved by the caller takes the full position quantity; no
                // referenced products are examined.
                if (lVariantID > 0)
                {
                    PurchaseOrderPosVar oVarPos = new PurchaseOrderPosVar();
                    oVarPos.oMember.set_Prop("VariantID", lVariantID);
                    oVarPos.oMember.set_Prop("Quantity", cQuantity);
                    oPos.Variants.Add(oVarPos);
                }
                else if (cQuantity > decimal.Zero)
                {
                    // With quantity 10 and referenced quantities 4, 5 and 3, the running sums are
                    // 4, 9 and 12. The third exceeds 10 and stops the loop, so only two variant
                    // rows totalling 9 are added. Referenced products without a matching variant
                    // are skipped and do not count.
                    decimal cSumVariants = decimal.Zero;
                    foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.ReferencedProductType oReferencedProduct in oReferencedProducts)
                    {
                        ZUGFeRDHelper.ReferencedProductType oCurrentReferencedProduct = new ZUGFeRDHelper.ReferencedProductType(oReferencedProduct);
                        lVariantID = ZUGFeRDHelper.lGetVariantID(oClientInfo, lProductId, oCurrentReferencedProduct, lID);
                        if (lVariantID > 0)
                        {
                            decimal cVarQuantity = decimal.Zero;
                            if (oReferencedProduct.UnitQuantity != null)
                                cVarQuantity = oReferencedProduct.UnitQuantity.Value;
                            cSumVariants += cVarQuantity;
                            if (cSumVariants > cQuantity)
                            {
                                break;
                            }
                            PurchaseOrderPosVar oVarPos = new PurchaseOrderPosVar();
                            oVarPos.oMember.set_Prop("VariantID", lVariantID);
                            oVarPos.oMember.set_Prop("Quantity", cVarQuantity);
                            oPos.Variants.Add(oVarPos);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ZUGFeRD211 counterpart of the variant split, with the same rules and the same stop when
        /// the running total exceeds the position quantity.
        /// </summary>
        internal static void mCreateVariants(ClientInfo oClientInfo, PurchaseOrderPos oPos, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.ReferencedProductType[] oReferencedProducts, int lProductId, int lID, int lVariantID)
        {
            bool HasVariants = oPos.oMember.get_bProp("HasVariants", false);
            if ((lProductId > 0) & HasVariants)
            {
                decimal cQuantity = oPos.oMember.get_cProp("Quantity", decimal.Zero);
                if (lVariantID > 0)
                {
                    PurchaseOrderPosVar oVarPos = new PurchaseOrderPosVar();
                    oVarPos.oMember.set_Prop("VariantID", lVariantID);
                    oVarPos.oMember.set_Prop("Quantity", cQuantity);
                    oPos.Variants.Add(oVarPos);
                }
                else if (cQuantity > decimal.Zero)
                {
                    decimal cSumVariants = decimal.Zero;
                    foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.ReferencedProductType oReferencedProduct in oReferencedProducts)
                    {
                        ZUGFeRDHelper.ReferencedProductType oCurrentReferencedProduct = new ZUGFeRDHelper.ReferencedProductType(oReferencedProduct);
                        lVariantID = ZUGFeRDHelper.lGetVariantID(oClientInfo, lProductId, oCurrentReferencedProduct, lID);
                        if (lVariantID > 0)
                        {
                            decimal cVarQuantity = decimal.Zero;
                            if (oReferencedProduct.UnitQuantity != null)
                                cVarQuantity = oReferencedProduct.UnitQuantity.Value;
                            cSumVariants += cVarQuantity;
                            if (cSumVariants > cQuantity)
                            {
                                break;
                            }
                            PurchaseOrderPosVar oVarPos = new PurchaseOrderPosVar();
                            oVarPos.oMember.set_Prop("VariantID", lVariantID);
                            oVarPos.oMember.set_Prop("Quantity", cVarQuantity);
                            oPos.Variants.Add(oVarPos);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// ZUGFeRD2 counterpart of the variant split, with identical rules.
        /// </summary>
        internal static void mCreateVariants(ClientInfo oClientInfo, PurchaseOrderPos oPos, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.ReferencedProductType[] oReferencedProducts, int lProductId, int lID, int lVariantID)
        {
            bool HasVariants = oPos.oMember.get_bProp("HasVariants", false);
            if ((lProductId > 0) & HasVariants)
            {
                decimal cQuantity = oPos.oMember.get_cProp("Quantity", decimal.Zero);
                if (lVariantID > 0)
                {
                    PurchaseOrderPosVar oVarPos = new PurchaseOrderPosVar();
                    oVarPos.oMember.set_Prop("VariantID", lVariantID);
                    oVarPos.oMember.set_Prop("Quantity", cQuantity);
                    oPos.Variants.Add(oVarPos);
                }
                else if (cQuantity > decimal.Zero)
                {
                    decimal cSumVariants = decimal.Zero;
                    foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.ReferencedProductType oReferencedProduct in oReferencedProducts)
                    {
                        ZUGFeRDHelper.ReferencedProductType oCurrentReferencedProduct = new ZUGFeRDHelper.ReferencedProductType(oReferencedProduct);
                        lVariantID = ZUGFeRDHelper.lGetVariantID(oClientInfo, lProductId, oCurrentReferencedProduct, lID);
                        if (lVariantID > 0)
                        {
                            decimal cVarQuantity = decimal.Zero;
                            if (oReferencedProduct.UnitQuantity != null)
                                cVarQuantity = oReferencedProduct.UnitQuantity.Value;
                            cSumVariants += cVarQuantity;
                            if (cSumVariants > cQuantity)
                            {
                                break;
                            }
                            PurchaseOrderPosVar oVarPos = new PurchaseOrderPosVar();
                            oVarPos.oMember.set_Prop("VariantID", lVariantID);
                            oVarPos.oMember.set_Prop("Quantity", cVarQuantity);
                            oPos.Variants.Add(oVarPos);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// ZUGFeRD1 counterpart. Here each referenced product may carry several unit quantities,
        /// which are summed into one variant quantity.
        /// </summary>
        internal static void mCreateVariants(ClientInfo oClientInfo, PurchaseOrderPos oPos, List<dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.ReferencedProductType> oReferencedProducts, int lProductId, int lID, int lVariantID)
        {
            bool HasVariants = oPos.oMember.get_bProp("HasVariants", false);
            if ((lProductId > 0) & HasVariants)
            {
                decimal cQuantity = oPos.oMember.get_cProp("Quantity", decimal.Zero);
                if (lVariantID > 0)
                {
                    PurchaseOrderPosVar oVarPos = new PurchaseOrderPosVar();
                    oVarPos.oMember.set_Prop("VariantID", lVariantID);
                    oVarPos.oMember.set_Prop("Quantity", cQuantity);
                    oPos.Variants.Add(oVarPos);
                }
                else if (cQuantity > decimal.Zero)
                {
                    decimal cSumVariants = decimal.Zero;
                    foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.ReferencedProductType oReferencedProduct in oReferencedProducts)
                    {
                        ZUGFeRDHelper.ReferencedProductType oCurrentReferencedProduct = new ZUGFeRDHelper.ReferencedProductType(oReferencedProduct);
                        lVariantID = ZUGFeRDHelper.lGetVariantID(oClientInfo, lProductId, oCurrentReferencedProduct, lID);
                        if (lVariantID > 0)
                        {
                            decimal cVarQuantity = decimal.Zero;
                            // For example, unit quantities 2 and 3 on one referenced product make
                            // a single variant row with quantity 5.
                            if (oReferencedProduct.UnitQuantity != null)
                                foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.QuantityType oQuantity in oReferencedProduct.UnitQuantity)
                                    cVarQuantity += oQuantity.Value;
                            cSumVariants += cVarQuantity;
                            if (cSumVariants > cQuantity)
                            {
                                break;
                            }
                            PurchaseOrderPosVar oVarPos = new PurchaseOrderPosVar();
                            oVarPos.oMember.set_Prop("VariantID", lVariantID);
                            oVarPos.oMember.set_Prop("Quantity", cVarQuantity);
                            oPos.Variants.Add(oVarPos);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Adds a new position to the order and returns whether that worked. Every failure,
        /// including an unsupported order type or an exception, increments the caller's lError
        /// counter, so it can accumulate over many positions.
        /// </summary>
        internal static bool mbCreateNewPosition(ClientInfo oClientInfo, object oOrder, ZUGFeRDEnums.wfOrderType wfOrderType, int lPosIndex, int lProductId, int lPosType, ref int lError)
        {
            bool bSuccess = false;
            int lPosID = 0;
            try
            {

                // Only purchase orders are handled, and oOrder must then be a PurchaseOrder. Every
                // other type leaves bSuccess false. The new position's ID is not passed back.
                switch (wfOrderType)
                {
                    case ZUGFeRDEnums.wfOrderType.Purchase:
                        bSuccess = PurchaseOrderPosMethods2.gbNewPos2(oClientInfo, (Purchase.Orders.PurchaseOrder)oOrder, lPosIndex, (dorrador.TalsaLor.Purchase.Orders.PublicEnums.wfEnumPurchasePosTypes)lPosType, lProductId, ref lPosID);
                        break;
                    default:
                        break;
                }

            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.ToString());
            }

            if (!bSuccess)
                lError += 1;
            return bSuccess;

        }

        /// <summary>
        /// Links a new position to a position of a reference order that has the same product. This
        /// happens only when both IDs are positive and exactly one such position exists.
        /// </summary>
        internal static void mSetMainPosProperty(ClientInfo oClientInfo, ZUGFeRDEnums.wfOrderType lOrderType, DynamicObject oMember, int lReferenceOrderID, int lProductId)
        {
            if ((lReferenceOrderID > 0) && (lProductId > 0))
            {
                switch (lOrderType)
                {
                    case ZUGFeRDEnums.wfOrderType.Purchase:
                        string sGetFields = "MainPosID,OrderPosID";
                        string sTableOrView = "tdPurchaseOrderPos";
                        string sWhere = "OrderID=" + lReferenceOrderID.ToString() + " AND ProductID=" + lProductId.ToString();
                        FastRecordset oParentRS =
                            DataMethods.gfrsGetFastRecordset(oClientInfo, sGetFields, sTableOrView, sWhere, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        // With several matching positions nothing is set, so an ambiguous match
                        // never picks one at random. Column 0 is MainPosID and column 1 is
                        // OrderPosID, in the order of sGetFields.
                        if (!oParentRS.EOF && oParentRS.RecordCount == 1)
                        {
                            oMember.set_Prop("MainPosID", oParentRS[0].lValue);
                            oMember.set_Prop("ReferencePosID", oParentRS[1].lValue);
                        }

                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Typed wrapper that writes a string property; the DateTime and decimal overloads below do
        /// the same for their types.
        /// </summary>
        private static void mSetProperty(DynamicObject oMember, string sPropertyName, string sValue)
        {
            oMember.set_Prop(sPropertyName, sValue);
        }

        private static void mSetProperty(DynamicObject oMember, string sPropertyName, DateTime dtValue)
        {
            oMember.set_Prop(sPropertyName, dtValue);
        }

        private static void mSetProperty(DynamicObject oMember, string sPropertyName, decimal cValue)
        {
            oMember.set_Prop(sPropertyName, cValue);
        }

        /// <summary>
        /// Maps payment condition IDs to the invoice's payment terms by matching each term
        /// description exactly against ConditionDesc in tdPaymentConditions. A null or empty list
        /// gives an empty dictionary.
        /// </summary>
        private static Dictionary<int, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePaymentTermsType> mGetPaymentConditions(ClientInfo oClientInfo, List<dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePaymentTermsType> oTradePaymentTerms)
        {
            Dictionary<int, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePaymentTermsType> oPaymentConditions = new Dictionary<int, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePaymentTermsType>();
            if (oTradePaymentTerms == null || oTradePaymentTerms.Count == 0)
                return oPaymentConditions;

            foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePaymentTermsType oTradePaymentTerm in oTradePaymentTerms)
            {
                foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TextType oTradeTerm in oTradePaymentTerm.Description)
                {
                    // Descriptions without a matching condition return 0 and are ignored.
                    int lConditionID = DataMethods.glGetDBValue(oClientInfo, "ConditionID", "tdPaymentConditions", "ConditionDesc=" + oTradeTerm.Value.gs2Sql(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // The indexer overwrites, so when two terms match the same condition the later
                    // term wins.
                    if (lConditionID > 0)
                        oPaymentConditions[lConditionID] = oTradePaymentTerm;
                }
            }

            return oPaymentConditions;
        }

        /// <summary>
        /// Copies a trade party's name and postal address to properties named by the prefix, for
        /// example "Delivery" giving DeliveryName1 and DeliveryCity. A null party is a no-op, and
        /// address parts are written only when present.
        /// </summary>
        internal static void mSetTradeParty(DynamicObject oMember, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradePartyType oTradePartyType, string sPrefix)
        {
            if (oTradePartyType == null)
                return;

            if (sPrefix == null)
                sPrefix = string.Empty;

            if (oTradePartyType.Name != null && oTradePartyType.Name.Value != null)
            {
                string sName = StringFunctions.Trim(oTradePartyType.Name.Value);
                if (!string.IsNullOrEmpty(sName))
                {
                    string sName1 = null;
                    string sName2 = null;

                    // The name is split at the first CR, or at the first LF if there is no CR. For
                    // example, "Firma\nAbteilung" gives Name1 "Firma" and Name2 the trimmed rest.
                    int lPos = sName.IndexOf(StringFunctions.vbCr());
                    if (lPos == -1)
                    {
                        lPos = sName.IndexOf(StringFunctions.vbLf());
                    }
                    // A break at index 0, or no break at all, keeps the whole name in Name1.
                    if (lPos > 0)
                    {
                        sName1 = StringFunctions.Trim(sName.Substring(0, lPos));
                        sName2 = StringFunctions.Trim(sName.Substring(lPos));
                    }
                    else
                    {
                        sName1 = sName;
                    }
                    oMember.set_Prop(sPrefix + "Name1", sName1);
                    // Name2 is written even when it is null, so a one-line name also replaces any
                    // earlier Name2.
                    oMember.set_Prop(sPrefix + "Name2", sName2);
                }
            }
            if (oTradePartyType.PostalTradeAddress != null)
            {
                if (oTradePartyType.PostalTradeAddress.CityName != null) oMember.set_Prop(sPrefix + "City", oTradePartyType.PostalTradeAddress.CityName.Value);
                if (oTradePartyType.PostalTradeAddress.LineOne != null) oMember.set_Prop(sPrefix + "Street", oTradePartyType.PostalTradeAddress.LineOne.Value);
                if (oTradePartyType.PostalTradeAddress.LineTwo != null) oMember.set_Prop(sPrefix + "Street2", oTradePartyType.PostalTradeAddress.LineTwo.Value);
                if (oTradePartyType.PostalTradeAddress.CountryID != null)
                {
                    // The country code value is converted with ToString before it is stored.
                    string sCountry = oTradePartyType.PostalTradeAddress.CountryID.Value.ToString();
                    oMember.set_Prop(sPrefix + "Country", sCountry);
                }
                if (oTradePartyType.PostalTradeAddress.PostcodeCode != null) oMember.set_Prop(sPrefix + "PostalCode", oTradePartyType.PostalTradeAddress.PostcodeCode.Value);
            }
        }

        /// <summary>
        /// ZUGFeRD211 counterpart of the trade party copy, with the same null checks and the same
        /// name splitting.
        /// </summary>
        internal static void mSetTradeParty(DynamicObject oMember, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradePartyType oTradePartyType, string sPrefix)
        {
            if (oTradePartyType == null)
                return;

            if (sPrefix == null)
                sPrefix = string.Empty;

            if (oTradePartyType.Name != null && oTradePartyType.Name.Value != null)
            {
                string sName = StringFunctions.Trim(oTradePartyType.Name.Value);
                if (!string.IsNullOrEmpty(sName))
                {
                    string sName1 = null;
                    string sName2 = null;

                    int lPos = sName.IndexOf(StringFunctions.vbCr());
                    if (lPos == -1)
                    {
                        lPos = sName.IndexOf(StringFunctions.vbLf());
                    }
                    if (lPos > 0)
                    {
                        sName1 = StringFunctions.Trim(sName.Substring(0, lPos));
                        sName2 = StringFunctions.Trim(sName.Substring(lPos));
                    }
                    else
                    {
                        sName1 = sName;
                    }
                    oMember.set_Prop(sPrefix + "Name1", sName1);
                    oMember.set_Prop(sPrefix + "Name2", sName2);
                }
            }
            if (oTradePartyType.PostalTradeAddress != null)
            {
                if (oTradePartyType.PostalTradeAddress.CityName != null) oMember.set_Prop(sPrefix + "City", oTradePartyType.PostalTradeAddress.CityName.Value);
                if (oTradePartyType.PostalTradeAddress.LineOne != null) oMember.set_Prop(sPrefix + "Street", oTradePartyType.PostalTradeAddress.LineOne.Value);
                if (oTradePartyType.PostalTradeAddress.LineTwo != null) oMember.set_Prop(sPrefix + "Street2", oTradePartyType.PostalTradeAddress.LineTwo.Value);
                if (oTradePartyType.PostalTradeAddress.CountryID != null)
                {
                    string sCountry = oTradePartyType.PostalTradeAddress.CountryID.Value.ToString();
                    oMember.set_Prop(sPrefix + "Country", sCountry);
                }
                if (oTradePartyType.PostalTradeAddress.PostcodeCode != null) oMember.set_Prop(sPrefix + "PostalCode", oTradePartyType.PostalTradeAddress.PostcodeCode.Value);
            }
        }

        /// <summary>
        /// ZUGFeRD2 counterpart of the trade party copy, with the same null checks and the same
        /// name splitting.
        /// </summary>
        internal static void mSetTradeParty(DynamicObject oMember, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradePartyType oTradePartyType, string sPrefix)
        {
            if (oTradePartyType == null)
                return;

            if (sPrefix == null)
                sPrefix = string.Empty;

            if (oTradePartyType.Name != null && oTradePartyType.Name.Value != null)
            {
                string sName = StringFunctions.Trim(oTradePartyType.Name.Value);
                if (!string.IsNullOrEmpty(sName))
                {
                    string sName1 = null;
                    string sName2 = null;

                    int lPos = sName.IndexOf(StringFunctions.vbCr());
                    if (lPos == -1)
                    {
                        lPos = sName.IndexOf(StringFunctions.vbLf());
                    }
                    if (lPos > 0)
                    {
                        sName1 = StringFunctions.Trim(sName.Substring(0, lPos));
                        sName2 = StringFunctions.Trim(sName.Substring(lPos));
                    }
                    else
                    {
                        sName1 = sName;
                    }
                    oMember.set_Prop(sPrefix + "Name1", sName1);
                    oMember.set_Prop(sPrefix + "Name2", sName2);
                }
            }
            if (oTradePartyType.PostalTradeAddress != null)
            {
                if (oTradePartyType.PostalTradeAddress.CityName != null) oMember.set_Prop(sPrefix + "City", oTradePartyType.PostalTradeAddress.CityName.Value);
                if (oTradePartyType.PostalTradeAddress.LineOne != null) oMember.set_Prop(sPrefix + "Street", oTradePartyType.PostalTradeAddress.LineOne.Value);
                if (oTradePartyType.PostalTradeAddress.LineTwo != null) oMember.set_Prop(sPrefix + "Street2", oTradePartyType.PostalTradeAddress.LineTwo.Value);
                if (oTradePartyType.PostalTradeAddress.CountryID != null)
                {
                    string sCountry = oTradePartyType.PostalTradeAddress.CountryID.Value.ToString();
                    oMember.set_Prop(sPrefix + "Country", sCountry);
                }
                if (oTradePartyType.PostalTradeAddress.PostcodeCode != null) oMember.set_Prop(sPrefix + "PostalCode", oTradePartyType.PostalTradeAddress.PostcodeCode.Value);
            }
        }

        /// <summary>
        /// ZUGFeRD1 variant. The name is handled like the other versions, but the party and its
        /// address are used without null checks, so callers must pass a party whose address parts
        /// are all present.
        /// </summary>
        internal static void mSetTradeParty(DynamicObject oMember, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePartyType oTradePartyType, string sPrefix)
        {
            if (sPrefix == null)
                sPrefix = string.Empty;

            if (oTradePartyType.Name != null && oTradePartyType.Name.Value != null)
            {
                string sName = StringFunctions.Trim(oTradePartyType.Name.Value);
                if (!string.IsNullOrEmpty(sName))
                {
                    string sName1 = null;
                    string sName2 = null;

                    int lPos = sName.IndexOf(StringFunctions.vbCr());
                    if (lPos == -1)
                    {
                        lPos = sName.IndexOf(StringFunctions.vbLf());
                    }
                    if (lPos > 0)
                    {
                        sName1 = StringFunctions.Trim(sName.Substring(0, lPos));
                        sName2 = StringFunctions.Trim(sName.Substring(lPos));
                    }
                    else
                    {
                        sName1 = sName;
                    }
                    oMember.set_Prop(sPrefix + "Name1", sName1);
                    oMember.set_Prop(sPrefix + "Name2", sName2);
                }
            }

            // PostalTradeAddress and its CityName, LineOne, LineTwo and CountryID are dereferenced
            // directly, so a missing one throws NullReferenceException.
            oMember.set_Prop(sPrefix + "City", oTradePartyType.PostalTradeAddress.CityName.Value);
            oMember.set_Prop(sPrefix + "Street", oTradePartyType.PostalTradeAddress.LineOne.Value);
            oMember.set_Prop(sPrefix + "Street2", oTradePartyType.PostalTradeAddress.LineTwo.Value);
            string sCountry = oTradePartyType.PostalTradeAddress.CountryID.Value;
            oMember.set_Prop(sPrefix + "Country", sCountry);
            // The postcode is a list here; only its first entry is used, and an empty list leaves
            // PostalCode unchanged.
            if (oTradePartyType.PostalTradeAddress.PostcodeCode.Count > 0)
            {
                string sPostalCode = oTradePartyType.PostalTradeAddress.PostcodeCode[0].Value;
                oMember.set_Prop(sPrefix + "PostalCode", sPostalCode);
            }
        }


        /// <summary>
        /// Writes the first name to Name1 and the second to Name2; any further entries are ignored
        /// and an empty array writes nothing.
        /// </summary>
        internal static void mSetNames(DynamicObject oMember, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TextType[] Names)
        {
            // The condition !(i > Length - 1) is the same as i < Length.
            for (int i = 0; !(i > Names.Length - 1); i++)
            {
                switch (i)
                {
                    case 0:
                        oMember.set_Prop("Name1", Names[i].Value);
                        break;

                    case 1:
                        oMember.set_Prop("Name2", Names[i].Value);
                        break;
                }
            }
        }

        /// <summary>
        /// List variant. It walks the names backwards, but since each index maps to its own
        /// property, the result is the same as the array version: index 0 goes to Name1, index 1 to
        /// Name2, and the rest are ignored.
        /// </summary>
        internal static void mSetNames(DynamicObject oMember, List<dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TextType> Names)
        {
            for (int i = Names.Count - 1, loopTo = 0; i >= loopTo; i += -1)
            {
                switch (i)
                {
                    case 0:
                        oMember.set_Prop("Name1", Names[i].Value);
                        break;

                    case 1:
                        oMember.set_Prop("Name2", Names[i].Value);
                        break;
                }
            }
        }
    }
}
