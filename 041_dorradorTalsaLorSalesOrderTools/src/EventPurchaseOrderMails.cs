/*
 * Event handler that, after a mail event, creates purchase orders from electronic invoices
 * attached to mails in folders flagged as purchase-order folders. Mails with an import row linked
 * to an order are skipped. Each attachment with a stored document and a name is parsed as XML
 * (XRechnung20) or PDF (ZUGFeRDImport) according to its extension. Invoice numbers already
 * imported for an existing purchase order are skipped. Import failures are logged as warnings, and
 * the last one becomes a task for a configured management user. OnBefore and OnInfo do nothing.
 */
using dorrador.TalsaLor.Purchase.Orders;
using dorrador.Sys.Data;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Linq;
using System.Text;

namespace dorrador.TalsaLor.Sales.OrderTools
{
	public class EventPurchaseOrderMails : ISysEvents2
	{
		#region ISysEvents2 Member

		/// <summary>
		/// oParam must be an EMail. The cast happens before the try block.
		/// </summary>
		public void OnAfter(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
		{
			var oMail = (EMail)oParam;
			// Processing continues only when the PurchaseOrder column of the mail's folder reads
			// true. The last argument, false, is the value used otherwise.
			if ( Sys.Data.DataMethods.gbGetDBValue(oClientInfo, "PurchaseOrder", "tdMailFolders", "MailFolderID=" + oMail.lFolderID.ToString(), false) ) {
				// A mail with ID 0 is ignored. So is a mail that already has a tdZUGFeRDImport row
				// with OrderID greater than 0, so a mail that produced an order is not imported
				// twice.
				if ( oMail.lMailID != 0 && !Sys.Data.DataMethods.gbDBExists(oClientInfo, "MailID", "tdZUGFeRDImport", "OrderID>0 AND MailID=" + oMail.lMailID.ToString()) ) {
					try {
						// sError keeps only the latest failure, because each failing attachment
						// overwrites it. The task built below therefore describes the last one.
						string sError = null;
						foreach ( EMailContent oContent in oMail.colAttachments ) {
							// Attachments without a document ID or without a name are skipped. The
							// extension test ignores case.
							if ( oContent.lDocID > 0 && !string.IsNullOrEmpty(oContent.sAttachmantDesc) ) {
								IDocument oZUGFeRD = null;
								if ( oContent.sAttachmantDesc.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase) ) {
									try {
										// A parse failure is swallowed, leaving oZUGFeRD null so
										// the attachment is skipped.
										oZUGFeRD = new XRechnung20.Document(Sys.Document.DocumentTools.galGetDocumentBinaryData(oClientInfo, oContent.lDocID));
									}
									catch { }
								}
								else if ( oContent.sAttachmantDesc.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase) ) {
									// The invoice object comes back through the ref parameter. The
									// return value is not used.
									ZUGFeRDImport.bZUGFeRDDocument(oClientInfo, oContent.lDocID, ref oZUGFeRD);
								}
								if ( oZUGFeRD != null ) {
									// An invoice whose number is already recorded in an import
									// linked to an existing purchase order is skipped.
									if ( !Sys.Data.DataMethods.gbDBExists(oClientInfo, "1", "tdZUGFeRDImport i inner join tdPurchaseOrders p on p.OrderID=i.OrderID", "i.ZugferdInvoiceNumber=" + oZUGFeRD.GetInvoiceNumber().gs2Sql(255)) ) {
										// The supplier is taken from the invoice data first. If
										// that gives 0, the sender's address is looked up instead.
										int lSupplierId = ZUGFeRDHelper.lGetSupplierId(oClientInfo, oZUGFeRD);
										if ( lSupplierId == 0 ) {
											lSupplierId = oMail.oFrom.glGetSupplierID(oClientInfo);
										}
										var lPurchaseOrderID = ZUGFeRDImport.glZUGFeRDImport(oClientInfo, null, lSupplierId, ZUGFeRDEnums.wfOrderType.Purchase, 0, oContent.lDocID, oZUGFeRD, oMail.lMailID, oMail.lFolderID);
										// A result below 1 counts as a failed import.
										if ( lPurchaseOrderID < 1 ) {
											// Collected error text is folded into the message,
											// then cleared so the next attachment starts with an
											// empty error list. With no text the message ends in
											// "."; otherwise it ends in ": " followed by the text.
											string sMsgEMptyOnly = oClientInfo.oErrors.sErrText();
											sError = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler bei ZUGFeRD-EMail-Rechnung");
											if ( string.IsNullOrEmpty(sMsgEMptyOnly) ) {
												sError = sError + ".";
											}
											else {
												sError = sError + ": " + sMsgEMptyOnly;
											}
											oClientInfo.LogSysEvent(sError, Sys.Tools.wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning);
											oClientInfo.oErrors.bClear();
										}
									}
								}
							}
						}
						if ( !string.IsNullOrEmpty(sError) ) {
							// The folder's own setting takes precedence over the general property.
							// If neither names a user, the error is only logged and no task is
							// created.
							var sUser = Sys.Email.FolderFunctions.gsGetMailFolderProperty(oClientInfo, oMail.lFolderID, "EmailPurchaseOrder_ManagementUser");
							if ( string.IsNullOrEmpty(sUser) ) {
								sUser = dorrador.Sys.Main.GeneralProperties.gsGetGeneralProperty(oClientInfo, "EmailPurchaseOrder_ManagementUser");
							}
							if ( !string.IsNullOrEmpty(sUser) ) {
								// The task text is a tab-aligned block with sender, recipients and
								// subject. The received date is added only when it is later than
								// DateTime.MinValue.
								StringBuilder sbText = new StringBuilder();
								sbText.AppendLine("E-Mail" + StringFunctions.vbTab());
								sbText.AppendLine();
								sbText.Append(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Von") + ": ");
								sbText.Append(StringFunctions.vbTab());
								sbText.Append(StringFunctions.vbTab());
								sbText.AppendLine(oMail.oFrom.sAliasWithEMail);

								sbText.Append(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "An") + ": ");
								sbText.Append(StringFunctions.vbTab());
								sbText.Append(StringFunctions.vbTab());
								sbText.Append(StringFunctions.vbTab());
								sbText.AppendLine(oMail.sToAliasWithEMail);

								sbText.Append(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Betreff") + ": ");
								sbText.Append(StringFunctions.vbTab());
								sbText.Append(StringFunctions.vbTab());
								sbText.AppendLine(oMail.sSubject);

								if ( oMail.dtDate > DateTime.MinValue ) {
									sbText.Append(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Erhalten am") + ": ");
									sbText.Append(StringFunctions.vbTab());
									sbText.AppendLine(oMail.dtDate.ToString());
								}

								// The task is assigned to the management user, dated and due now,
								// has an empty command, and names the current user as its creator.
								var oTask = new dorrador.TalsaLor.Base.General.Task();
								oTask.gbNew(oClientInfo);
								oTask.oMember.set_Prop("UserName", sUser);
								oTask.oMember.set_Prop("TaskDesc", sError);
								oTask.oMember.set_Prop("TaskText", sbText.ToString());
								oTask.oMember.set_Prop("TaskDate", DateTime.Now);
								oTask.oMember.set_Prop("TaskDueDate", DateTime.Now);
								oTask.oMember.set_Prop("TaskCommand", "");
								oTask.oMember.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
								oTask.glSave(oClientInfo, false, false);
							}
						}
					}
					catch (Exception ex) {
						oClientInfo.LogSysEvent(ex.ToString());
					}
				}
			}
		}

		public void OnBefore(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
		{

		}

		public void OnInfo(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
		{

		}
		#endregion
	}
}
