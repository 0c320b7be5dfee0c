/*
 * Reacts to mail events by importing e-invoice attachments into accounting. OnAfter only handles
 * mails in folders flagged as invoice folders, and first records the mail in tdBookingMails so
 * each mail is processed once. Each attachment with a stored document is then parsed as an
 * XRechnung XML or a ZUGFeRD PDF. Invoices whose number is already linked to a booking session
 * position are skipped; the others are imported, booked, and announced through an
 * AccountImportInvoiceMail/OnAfterZugferd event. OnBefore and OnInfo do nothing, and
 * glGetSupplierID only delegates to EMailAddress.
 */
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Sales.OrderTools;
using System.Linq;
using System;
using dorrador.Sys.Document;

namespace dorrador.TalsaLor.Accounting.AccountingImport
{
    public class EventInvoiceMails : ISysEvents2
    {
        public void OnAfter(
            ClientInfo oClientInfo // wird von wf1 autom. gesetzt
            , string sPublisher
            , string sEventName
            , string sParams
            , object oParam
            , ref bool bError
            , ref string sMsg
            )
        {
            EMail oMail = (EMail)oParam;
            // The folder's Invoice column decides whether the mail is processed. It defaults to
            // false when no row is found.
            if (DataMethods.gbGetDBValue(oClientInfo, "Invoice", "tdMailFolders", $"MailFolderID={oMail.lFolderID}", false))
            {
                // Mails with ID 0 are not processed.
                if (oMail.lMailID != 0)
                {
                    // A row in tdBookingMails marks a mail as handled, so repeated events for the
                    // same mail do not import it again.
                    if (!DataMethods.gbDBExists(oClientInfo, "MailID", "tdBookingMails", string.Concat("MailID=", oMail.lMailID)))
                    {
                        try
                        {
                            // The marker row is inserted before the attachments are processed. If
                            // processing later throws, the mail stays marked and this handler does
                            // not retry it.
                            if (DataMethods2.glDBExecute(oClientInfo, string.Format("INSERT tdBookingMails(MailID) VALUES({0})", oMail.lMailID)) > 0)
                            {
                                foreach (EMailContent Content in oMail.colAttachments)
                                {
                                    // An attachment needs a stored document ID and a description,
                                    // because the description's extension chooses the parser.
                                    if (Content.lDocID > 0 && !string.IsNullOrEmpty(Content.sAttachmantDesc))
                                    {
                                        string attchmentDescription = Content.sAttachmantDesc;
                                        Sales.OrderTools.IDocument document = null;
                                        // The when guards test the extension case-insensitively.
                                        // Any other extension leaves document null, and the
                                        // attachment is skipped.
                                        switch (true)
                                        {
                                            case bool _ when attchmentDescription.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase):
                                                // Parse failures are swallowed, so an unreadable XML
                                                // attachment is simply skipped.
                                                try
                                                {
                                                    document = new dorrador.TalsaLor.Sales.OrderTools.XRechnung20.Document(DocumentTools.galGetDocumentBinaryData(oClientInfo, Content.lDocID));
                                                }
                                                catch
                                                {
                                                }
                                                break;
                                            case bool _ when attchmentDescription.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase):
                                                // The ZUGFeRD helper fills document by reference. If
                                                // it leaves document null, the attachment is
                                                // skipped.
                                                ZUGFeRDImport.bZUGFeRDDocument(oClientInfo, Content.lDocID, ref document);
                                                break;
                                        }

                                        if (document != null)
                                        {
                                            string invoiceNumber = document.GetInvoiceNumber();
                                            // The duplicate check matches the invoice number,
                                            // passed through gs2Sql, against ZUGFeRD imports that
                                            // already have a booking session position.
                                            if (!DataMethods.gbDBExists(oClientInfo,
                                                        "1",
                                                        "tdZUGFeRDImport i inner join tdBookingSessionPos sp on sp.PosID=i.SessionPosID",
                                                        "i.ZugferdInvoiceNumber=" + invoiceNumber.gs2Sql(255)))
                                            {
                                                int lSupplierID = ZUGFeRDHelper.lGetSupplierId(oClientInfo, document);
                                                // When the document yields no supplier, the sender's
                                                // mail address is used to find one.
                                                if (lSupplierID == 0)
                                                    lSupplierID = oMail.oFrom.glGetSupplierID(oClientInfo);

                                                int SegmentDebitsRowToSelect = 0;
                                                // SegmentDebitsRowToSelect is an output of the
                                                // import and is passed on to the booking step.
                                                int lOpenItemAccountingImportLogID = ZUGFeRDImport.glZUGFeRDAccountingImport(oClientInfo, oClientInfo.oClientProperties.sCurrentUser, oMail.lMailID, Content.lDocID, lSupplierID, document, ref SegmentDebitsRowToSelect);
                                                // Only a positive import log ID leads to a booking
                                                // and the follow-up event.
                                                if (lOpenItemAccountingImportLogID > 0)
                                                {
                                                    // The booking's division comes from the mail
                                                    // folder's EmailInvoice_DivisionNr property.
                                                    int DivisionNr = FolderFunctions.glGetMailFolderProperty(oClientInfo, oMail.lFolderID, "EmailInvoice_DivisionNr");

                                                    int lSessionPosID = ZUGFeRD.glCreateZUGFeRDAccountingBooking(
                                                        oClientInfo
                                                        , SegmentDebitsRowToSelect
                                                        , lOpenItemAccountingImportLogID
                                                        , 0
                                                        , DivisionNr
                                                        , oMail.lFolderID
                                                    );

                                                    // A session position ID of 0 means the booking
                                                    // failed. The error text is logged as an audit
                                                    // event, and the errors are cleared so they do not
                                                    // carry over to later work on this ClientInfo.
                                                    if (lSessionPosID == 0)
                                                    {
                                                        string ActualErr = oClientInfo.oErrors.sErrText();
                                                        if (string.IsNullOrEmpty(ActualErr))
                                                            ActualErr = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler bei ZUGFeRD-EMail-Buchung.");
                                                        else
                                                            ActualErr = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler bei ZUGFeRD-EMail-Buchung") + ": " + ActualErr;

                                                        oClientInfo.LogSysEvent(ActualErr, Sys.Tools.wfEnumEventLogEntryTypes.wfEventLogEntryTypeAudit);
                                                        oClientInfo.oErrors.bClear();
                                                    }

                                                    // The event is raised even after a failed booking,
                                                    // in which case SessionPosID is 0.
                                                    DynamicObject oParameters = new DynamicObject();
                                                    oParameters.set_Prop("ImportID", lOpenItemAccountingImportLogID);
                                                    oParameters.set_Prop("EMail", oMail);
                                                    oParameters.set_Prop("Content", Content);
                                                    oParameters.set_Prop("Document", document);
                                                    oParameters.set_Prop("SessionPosID", lSessionPosID);

                                                    Sys.Main.SysEvents.gbRaiseAfterEventObject(
                                                        oClientInfo,
                                                        "AccountImportInvoiceMail",
                                                        "OnAfterZugferd",
                                                        "",
                                                        oParameters
                                                    );
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // An exception stops processing of this mail's remaining attachments
                            // and is only logged.
                            oClientInfo.LogSysEvent(exc.ToString());
                        }
                    }
                }
            }
        }

        public void OnBefore(
            ClientInfo oClientInfo,
            string sPublisher,
            string sEventName,
            string sParams,
            object oParam,
            ref bool bCancel,
            ref string sMsg
            )
        {
        }

        public void OnInfo(
            ClientInfo oClientInfo,
            string sPublisher,
            string sEventName,
            string sParams,
            object oParam,
            ref string sMsg
            )
        {
        }
        [Obsolete("glGetSupplierID is deprecated, please use EMailAddress.glGetSupplierID instead.")]
        public static int glGetSupplierID(ClientInfo oClientInfo, EMailAddress oAddress)
        {
            // Kept for existing callers and delegates to the EMailAddress method.
            return oAddress.glGetSupplierID(oClientInfo);
        }
    } // class EventInvoiceMails

} // namespace dorrador.TalsaLor.Accounting.AccountingImport
