/*
 * Sends an email either over SMTP with the Rebex library or through a mail-folder provider object
 * that is loaded by name when the outgoing folder is set up for it. bSendDirect stores the message
 * data in inherited fields, and mbInitMsg builds a Rebex MailMessage from them with addresses,
 * body, headers and attachments, then optionally encrypts and signs it. A before-event can stop
 * the send after that. On the SMTP path, mbConnectAndLogin gets a new Smtp instance from
 * mGetOptions, connects, and logs in with a password or an OAuth token. Synchronous sends
 * disconnect and dispose straight away, while asynchronous sends do this in the completion
 * callback, which also raises the after-event.
 */
using Microsoft.VisualBasic.CompilerServices;
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Email.SendAsync;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using Rebex;
using Rebex.Mail;
using Rebex.Mime.Headers;
using Rebex.Net;
using Rebex.Security.Certificates;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace dorrador.Sys.Email
{
	public class EmailClientRebex : EmailClient
	{
		/// <summary>
		/// A new instance is created by mGetOptions for each connection attempt, and it is disposed
		/// after the send or in the async completion callback, so it cannot be reused across sends.
		/// </summary>
		private Smtp moSmtp;

		/// <summary>
		/// Built by mbInitMsg and read by the encrypt, sign, connect and send steps, so mbInitMsg
		/// must run before any of them.
		/// </summary>
		private MailMessage moMailMessage;

		/// <summary>
		/// Set by mbInitMsg, and replaced in mbSendMessageAsync by a freshly fetched instance. The
		/// completion callback uses this field after the calling method has returned.
		/// </summary>
		private ClientInfo moClientInfo;

		/// <summary>
		/// Only assigned when the outgoing folder is configured to send through the provider; SMTP
		/// sends leave it untouched.
		/// </summary>
		private IMailFolderEws moMailProvider;

		/// <summary>
		/// Path of the SMTP protocol log file. It comes from the constructor, or, if that left it
		/// empty, from the general property read in mGetOptions.
		/// </summary>
		private string msLogWriter;

		public EmailClientRebex()
		{
		}

		public EmailClientRebex(string sFile)
		{
			msLogWriter = sFile;
		}

		/// <summary>
		/// Rebuilds the message from the values already held in the instance fields, including the
		/// stored ClientInfo.
		/// </summary>
		private bool mbInitMsg()
		{
			return mbInitMsg(moClientInfo, sTo, sFrom, sSubject, sBody, lMailFormat, bUseSupportAddress, bUseUserAccountAddress, lImportance, sFromAlias, sToAlias, lAddressID);
		}

		/// <summary>
		/// Stores the message data in the inherited fields, builds moMailMessage, and then encrypts
		/// and signs it. Returns false on the first failure; the encryption and signing steps add
		/// their own error text to ClientInfo.
		/// </summary>
		private bool mbInitMsg(ClientInfo oClientInfo, string sTo, string sFrom, string sSubject, string sBody, wfEnumBodyFormat lBodyFormat, bool bUseSupportAddress, bool bUseUserAccountAddress, wfEnumImportance lImportance, string sFromAlias, string sToAlias, int lAddressID)
		{
			moClientInfo = oClientInfo;
			this.bUseSupportAddress = bUseSupportAddress;
			this.bUseUserAccountAddress = bUseUserAccountAddress;
			// With no sender given, the mail is sent from the address msGetEmail returns, and any
			// alias passed in is dropped.
			if (StringType.StrCmp(sFrom, "", false) == 0)
			{
				sFrom = msGetEmail(oClientInfo);
				sFromAlias = string.Empty;
			}
			// Only when To, CC and BCC are all empty does the mail go to that own address. CC and
			// BCC are read from the fields, not from parameters.
			if (StringType.StrCmp(sTo, "", false) == 0 && StringType.StrCmp(sCC, "", false) == 0 && StringType.StrCmp(sBCC, "", false) == 0)
			{
				sTo = msGetEmail(oClientInfo);
				sToAlias = string.Empty;
			}
			if (!gbCheckEmailAddress(oClientInfo, sTo))
			{
				return false;
			}
			this.sTo = sTo;
			this.sToAlias = sToAlias;
			this.sFrom = sFrom;
			this.sFromAlias = sFromAlias;
			this.sSubject = sSubject;
			this.sBody = sBody;
			lMailFormat = lBodyFormat;
			this.lImportance = lImportance;
			this.lAddressID = lAddressID;
			// The message must be built before encryption, because mbEncrypt looks up certificates
			// from the recipients stored on moMailMessage.
			moMailMessage = mGetMailMessage(oClientInfo);
			if (!mbEncrypt())
			{
				return false;
			}
			// Signing runs only when both a certificate id above zero and a non-empty password are
			// set. Because it runs after encryption, an encrypted message is the one that gets
			// signed.
			if (lMailSignCertificate > 0 && !string.IsNullOrEmpty(sCertificatePwd))
			{
				if (!mbSignMail())
				{
					moClientInfo.oErrors.bAdd(Dictionary.gsTranslate(moClientInfo, "Senden der Nachricht fehlgeschlagen. Kann Nachricht nicht signieren."));
					return false;
				}
				return true;
			}
			return true;
		}

		public override bool bSend(ClientInfo oClientInfo)
		{
			return bSendDirect(oClientInfo, sTo, sFrom, sSubject, sBody, lMailFormat, bUseSupportAddress, bUseUserAccountAddress, lImportance, sFromAlias, sToAlias, lAddressID);
		}

		/// <summary>
		/// Returns true when the mail was handed over successfully. For asynchronous sends, that
		/// means the send was started, not that it was delivered. Every exception is caught here,
		/// logged, and added to oErrors, and the method then returns false.
		/// </summary>
		public override bool bSendDirect(ClientInfo oClientInfo, string sTo, string sFrom, string sSubject, string sBody, wfEnumBodyFormat lBodyFormat = wfEnumBodyFormat.HTML, bool bUseSupportAddress = false, bool bUseUserAccountAddress = false, wfEnumImportance lImportance = wfEnumImportance.Normal, string sFromAlias = "", string sToAlias = "", int lAddressID = 0)
		{
			bool function = default;
			try
			{
				if (!mbInitMsg(oClientInfo, sTo, sFrom, sSubject, sBody, lBodyFormat, bUseSupportAddress, bUseUserAccountAddress, lImportance, sFromAlias, sToAlias, lAddressID))
				{
					return false;
				}
				string sReturn = string.Empty;
				// If the before-event returns false, the send is skipped. An empty sReturn is
				// still counted as success, and the after-event is raised for it.
				if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "General", "SendEMail", "", this, ref sReturn))
				{
					if (StringType.StrCmp(sReturn, "", false) == 0)
					{
						function = true;
						SysEvents.gbRaiseAfterEventObject(oClientInfo, "General", "SendEMail", "", this, ref sReturn);
					}
					return function;
				}
				bool flag = false;
				// An explicit outgoing folder of type "mfEWSSub" only uses the provider if the
				// folder named in its RootFolderID property has SendWithEWS set to '-1'.
				if (lOutgoingMailFolder > 0)
				{
					string sTypeName = FolderFunctions.gsGetFolderTypeName(oClientInfo, lOutgoingMailFolder);
					if (StringType.StrCmp(sTypeName, "mfEWSSub", false) == 0)
					{
						int lXMLFolderId = DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdMailFolderProperties", "PropertyName='RootFolderID' AND MailFolderID=" + Conversions.ToString(lOutgoingMailFolder), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
						if (lXMLFolderId > 0)
						{
							flag = DataMethods.gbDBExists(oClientInfo, "1", "tdMailFolderProperties", "PropertyName='SendWithEWS' AND PropertyValue='-1' AND MailFolderID=" + Conversions.ToString(lXMLFolderId), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
						}
					}
				}
				else if (moMailMessage.From.Count > 0)
				{
					// With no folder given, the code looks for an active folder whose SendWithEWS
					// is '-1' and whose User property equals the first From address. The id it
					// finds, or 0, is written back into lOutgoingMailFolder.
					lOutgoingMailFolder = DataMethods.glGetDBValuePQ(oClientInfo, "f.MailFolderID", "tdMailFolders f INNER JOIN tdMailFolderProperties p ON f.MailFolderID=p.MailFolderID AND p.PropertyName='SendWithEWS' AND p.PropertyValue='-1' INNER JOIN tdMailFolderProperties p2 ON f.MailFolderID = p2.MailFolderID AND p2.PropertyName='User' AND p2.PropertyValue=@EMail", "f.InActive=0", new QueryParams("EMail", moMailMessage.From[0].Address), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					flag = lOutgoingMailFolder > 0;
				}
				if (flag)
				{
					mbEWS = true;
					// The provider is created late-bound from an assembly and type name, so a
					// failure here surfaces in the general catch below.
					moMailProvider = (IMailFolderEws)BasicFunctions.CreateObject("wfMailEws", "dorrador.TalsaLor.Base.MailProvider.Ews.EwsClient");
					if (bAllowAsyncTransfer && mbCheckAsyncSendActive(oClientInfo))
					{
						function = moMailProvider.gbSendMessageAsync(oClientInfo, lOutgoingMailFolder, moMailMessage);
					}
					else
					{
						function = moMailProvider.gbSendMessage(oClientInfo, lOutgoingMailFolder, moMailMessage);
					}
				}
				else if (bAllowAsyncTransfer && mbCheckAsyncSendActive(oClientInfo))
				{
					function = mbSendMessageAsync(oClientInfo);
				}
				else
				{
					function = mbSendMessageSync(oClientInfo);
				}
			}
			catch (SmtpException ex)
			{
				ProjectData.SetProjectError(ex);
				SmtpException ex3 = ex;
				oClientInfo.LogSysEvent("Error sending email:" + ex3.ToString());
				// When the server rejected specific recipients, their addresses are listed, each
				// followed by the server's description in parentheses when there is one. For
				// example: "a@x (mailbox unavailable); b@y; ".
				SmtpRejectedRecipient[] array = ex3.GetRejectedRecipients();
				if (array != null && array.Count() > 0)
				{
					StringBuilder stringBuilder = new StringBuilder();
					stringBuilder.AppendLine(Dictionary.gsTranslate(oClientInfo, "Empfänger abgelehnt") + ": ");
					SmtpRejectedRecipient[] array2 = array;
					foreach (SmtpRejectedRecipient smtpRejectedRecipient in array2)
					{
						stringBuilder.Append(smtpRejectedRecipient.Address);
						if (smtpRejectedRecipient.Response != null && !string.IsNullOrEmpty(smtpRejectedRecipient.Response.Description))
						{
							stringBuilder.AppendLine(" (" + smtpRejectedRecipient.Response.Description + "); ");
						}
						else
						{
							stringBuilder.AppendLine("; ");
						}
					}
					oClientInfo.oErrors.bAdd(stringBuilder.ToString());
					oClientInfo.LogSysEvent(stringBuilder.ToString());
				}
				else
				{
					oClientInfo.oErrors.bAdd(ex3.Message);
				}
				ProjectData.ClearProjectError();
			}
			catch (Exception ex2)
			{
				ProjectData.SetProjectError(ex2);
				Exception ex4 = ex2;
				oClientInfo.LogSysEvent("Error sending email:" + ex4.ToString());
				oClientInfo.oErrors.bAdd(ex4.Message);
				function = false;
				ProjectData.ClearProjectError();
			}
			return function;
		}

		/// <summary>
		/// Connects and logs in synchronously, then starts the send without waiting for it. It
		/// returns true as soon as the send has started; delivery errors are reported later by
		/// mSendCompleted.
		/// </summary>
		private bool mbSendMessageAsync(ClientInfo oClientInfo)
		{
			bool function;
			try
			{
				if (mbConnectAndLogin(oClientInfo))
				{
					// Fetches a fresh ClientInfo because the continuation runs after this call has
					// returned, using the moClientInfo field rather than the caller's object.
					moClientInfo = ClientLogin.goGetClientInfo(oClientInfo.sClientID, oClientInfo.sAppName);
					using (new SynchronizationContextSwitcher())
					{
						// The continuation runs whether the send completed, faulted or was
						// cancelled. mSendCompleted checks which one happened.
						moSmtp.SendAsync(moMailMessage, null).ContinueWith(mSendCompleted);
					}
					function = true;
				}
				else
				{
					function = false;
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				// Connect or login failed before any continuation was attached, so the connection
				// is cleaned up here instead.
				if (moSmtp.IsConnected)
				{
					moSmtp.Disconnect();
				}
				moSmtp.Dispose();
				oClientInfo.LogSysEvent("Error sending email:" + ex2.Message);
				function = false;
				ProjectData.ClearProjectError();
			}
			return function;
		}

		/// <summary>
		/// Runs as the continuation of the asynchronous send. It reports the outcome, raises the
		/// after-event, and always disconnects and disposes moSmtp, even if reporting throws.
		/// </summary>
		private void mSendCompleted(Task oTask)
		{
			try
			{
				try
				{
					mOnSendCompleted(moClientInfo, oTask, sSubject);
					string sAfterEventReturn = string.Empty;
					SysEvents.gbRaiseAfterEventObject(moClientInfo, "General", "SendEMail", "", this, ref sAfterEventReturn);
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					Exception ex2 = ex;
					moClientInfo.LogSysEvent("Error sending email:" + ex2.Message);
					ProjectData.ClearProjectError();
				}
			}
			finally
			{
				if (moSmtp.IsConnected)
				{
					moSmtp.Disconnect();
				}
				moSmtp.Dispose();
			}
		}

		/// <summary>
		/// Returns false, without throwing, when the connection or login fails. Exceptions from
		/// Send pass up to bSendDirect after the finally block has closed the connection.
		/// </summary>
		private bool mbSendMessageSync(ClientInfo oClientInfo)
		{
			bool result = default;
			try
			{
				if (mbConnectAndLogin(oClientInfo))
				{
					moSmtp.Send(moMailMessage);
					result = true;
				}
			}
			finally
			{
				if (moSmtp.IsConnected)
				{
					moSmtp.Disconnect();
				}
				moSmtp.Dispose();
			}
			return result;
		}

		/// <summary>
		/// Returns null, after logging the reason, when the Rebex MailAddress constructor rejects
		/// the address; callers skip null results. An alias that is identical to the address once
		/// encoded is dropped.
		/// </summary>
		private MailAddress mGetMailAddress(ClientInfo oClientInfo, string sAddress, string sDisplayName)
		{
			if (!string.IsNullOrEmpty(sDisplayName))
			{
				sDisplayName = gsEncodeAlias(oClientInfo, sDisplayName);
				if (string.Equals(sDisplayName, sAddress))
				{
					sDisplayName = string.Empty;
				}
			}
			MailAddress function;
			try
			{
				function = new MailAddress(sAddress, sDisplayName);
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				oClientInfo.LogSysEvent(ex2.Message);
				function = null;
				ProjectData.ClearProjectError();
			}
			return function;
		}

		/// <summary>
		/// Adds one address per non-empty entry. Aliases are paired by index only when both arrays
		/// have the same length; otherwise every alias is ignored. For example, addresses "a;b"
		/// with alias "A" gives lengths 2 and 1, so both addresses are added without display names.
		/// </summary>
		private void mGetMailAddresses(ClientInfo oClientInfo, MailAddressCollection oAddresses, string[] asAddress, string[] asAddressAlias)
		{
			int num = unchecked(asAddressAlias.Length - 1);
			int num2 = unchecked(asAddress.Length - 1);
			int num3 = num2;
			checked
			{
				for (int i = 0; i <= num3; i++)
				{
					string text = StringFunctions.Trim(asAddress[i]);
					string text2 = string.Empty;
					if (!string.IsNullOrEmpty(text))
					{
						if (num == num2)
						{
							text2 = StringFunctions.Trim(asAddressAlias[i]);
						}
						MailAddress item = mGetMailAddress(oClientInfo, text, text2);
						if (item != null)
						{
							oAddresses.Add(item);
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds the Rebex message from the inherited fields. Sender, recipients, priority,
		/// subject, body, optional headers and attachments are added in that order.
		/// </summary>
		private MailMessage mGetMailMessage(ClientInfo oClientInfo)
		{
			MailMessage mailMessage = new MailMessage();
			MailAddress mailAddress = mGetMailAddress(oClientInfo, sFrom, sFromAlias);
			if (mailAddress != null)
			{
				mailMessage.From.Add(mailAddress);
			}
			mGetMailAddresses(oClientInfo, mailMessage.To, StringFunctions.Split(sTo, ";"), StringFunctions.Split(sToAlias, ";"));
			mGetMailAddresses(oClientInfo, mailMessage.CC, StringFunctions.Split(sCC, ";"), StringFunctions.Split(sCCAlias, ";"));
			mGetMailAddresses(oClientInfo, mailMessage.Bcc, StringFunctions.Split(sBCC, ";"), StringFunctions.Split(sBCCAlias, ";"));
			switch (lImportance)
			{
			case wfEnumImportance.High:
				mailMessage.Priority = MailPriority.High;
				break;
			case wfEnumImportance.Low:
				mailMessage.Priority = MailPriority.Low;
				break;
			default:
				mailMessage.Priority = MailPriority.Normal;
				break;
			}
			mailMessage.Subject = sSubject;
			if (lMailFormat == wfEnumBodyFormat.HTML)
			{
				string text = sBody;
				// Removes the "o:p" paragraph tags before the start of the body is checked.
				text = StringFunctions.Replace(text, "<o:p>", "", true);
				text = StringFunctions.Replace(text, "</o:p>", "", true);
				// The body is wrapped in a full HTML document unless it already starts with
				// "<HTML", "<meta" or "<!DOCTYPE ". The first two checks ignore case. For example,
				// "<p>Hi</p>" starts with "<p>Hi", so it gets wrapped, while "<html>..." does not.
				if (StringType.StrCmp(StringFunctions.UCase(StringFunctions.Left(text, 5)), "<HTML", false) != 0 && StringType.StrCmp(StringFunctions.LCase(StringFunctions.Left(text, 5)), "<meta", false) != 0 && StringType.StrCmp(StringFunctions.UCase(StringFunctions.Left(text, 10)), "<!DOCTYPE ", false) != 0)
				{
					text = "<HTML><HEAD><meta HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; CHARSET=utf-8\"></HEAD><BODY>" + text + "</BODY></HTML>";
				}
				mailMessage.BodyHtml = text;
				// Unless the client-wide HTMLWithoutTextBody property is true, a plain-text
				// alternative is generated from the final HTML.
				bool flag = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties", "UserID = 'ALL' AND PropertyName='HTMLWithoutTextBody'", false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (!flag)
				{
					mailMessage.BodyText = StringFunctions.gsConvertHTML2Plain(text);
				}
			}
			else
			{
				mailMessage.BodyText = sBody;
			}
			if (bDispositionNotification)
			{
				mailMessage.Headers.Add("Disposition-Notification-To", mailMessage.From.ToString());
			}
			if (!string.IsNullOrEmpty(sMessageID))
			{
				mailMessage.MessageId = (MessageId)sMessageID;
			}
			// When the matching system settings are on, the current database name and the
			// application name are each sent as an encrypted custom header.
			if (DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='EmailClient_AddHeader_DBName'", false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem))
			{
				string value = StringFunctions.gsEncryptString(oClientInfo.oClientProperties.get_sCurrentDatabase(false));
				mailMessage.Headers.Add("DBName", value);
			}
			if (DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='EmailClient_AddHeader_AppName'", false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem))
			{
				string value2 = StringFunctions.gsEncryptString(oClientInfo.sAppName);
				mailMessage.Headers.Add("AppName", value2);
			}
			IEnumerator enumerator = default;
			try
			{
				// colAttachments holds System.Net.Mail attachments, and each one is converted into
				// a Rebex attachment that reuses the same content stream.
				enumerator = colAttachments.GetEnumerator();
				while (enumerator.MoveNext())
				{
					System.Net.Mail.Attachment attachment = (System.Net.Mail.Attachment)enumerator.Current;
					// Calendar files, detected by the .ics or .vcs extension or by the
					// text/calendar media type, are parsed as VCalendar. A file that parses
					// correctly becomes a text/calendar alternate view carrying its method
					// parameter, and is not added as an attachment.
					if (attachment.Name.EndsWith(".ics", StringComparison.InvariantCultureIgnoreCase) || attachment.Name.EndsWith(".vcs", StringComparison.InvariantCultureIgnoreCase) || (attachment.ContentType != null && StringType.StrCmp(attachment.ContentType.MediaType, "text/calendar", false) == 0))
					{
						try
						{
							VCalendar vCalendar = new VCalendar(oClientInfo, attachment.ContentStream);
							// Parsing moves the stream forward, so its position is reset before
							// the stream is reused either as the view or as a normal attachment.
							attachment.ContentStream.Position = 0L;
							if (vCalendar.bInitialized)
							{
								AlternateView alternateView = new AlternateView();
								alternateView.SetContent(attachment.ContentStream, "text/calendar");
								alternateView.ContentType.Parameters.Add("method", vCalendar.Method.ToString());
								mailMessage.AlternateViews.Add(alternateView);
								continue;
							}
						}
						catch (Exception ex)
						{
							ProjectData.SetProjectError(ex);
							attachment.ContentStream.Position = 0L;
							ProjectData.ClearProjectError();
						}
					}
					bool flag2 = default;
					if (attachment.ContentType != null)
					{
						// PDFs, whether sent as application/pdf or as application/octet-stream
						// with a .pdf name, get an explicit application/pdf content type.
						flag2 = (string.Equals(attachment.ContentType.MediaType, "application/pdf", StringComparison.InvariantCultureIgnoreCase) || (string.Equals(attachment.ContentType.MediaType, "application/octet-stream", StringComparison.InvariantCultureIgnoreCase) && attachment.Name.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase)));
					}
					Attachment attachment2 = (!flag2) ? new Attachment(attachment.ContentStream, attachment.Name) : new Attachment(attachment.ContentStream, attachment.Name, "application/pdf");
					// An attachment whose content id is referenced as "cid:" in the body keeps
					// that id and is marked inline, so the HTML can show it embedded.
					if (StringFunctions.InStr(0, sBody, "cid:" + attachment.ContentId, true) > 0)
					{
						attachment2.ContentId = (MessageId)attachment.ContentId;
						attachment2.ContentDisposition.Inline = true;
					}
					mailMessage.Attachments.Add(attachment2);
				}
			}
			finally
			{
				if (enumerator is IDisposable)
				{
					(enumerator as IDisposable).Dispose();
				}
			}
			return mailMessage;
		}

		/// <summary>
		/// Adds one certificate per non-empty address. Each certificate comes from the highest
		/// PrivateDocID among stored mail contents of type 'smime.p7_' for that address. A
		/// recipient with no match throws, which aborts the whole encryption.
		/// </summary>
		private void mGetRecipients(MailAddressCollection oMailAddresses, List<Certificate> oRecipients)
		{
			IEnumerator enumerator = default;
			try
			{
				enumerator = oMailAddresses.GetEnumerator();
				while (enumerator.MoveNext())
				{
					MailAddress mailAddress = (MailAddress)enumerator.Current;
					if (string.IsNullOrEmpty(mailAddress.Address))
					{
						continue;
					}
					int num = DataMethods.glGetDBValuePQ(moClientInfo, "MAX(PrivateDocID)", "tdMailContents c inner join tdMailAddresses a on a.MailID=c.MailID", "PrivateDocID<>0 AND ContentTypeName like 'smime.p7_' and AddressEMail=@EMail", new QueryParams("EMail", mailAddress.Address), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					if (num == 0)
					{
						throw new Exception(Dictionary.gsTranslate(moClientInfo, "Das Zertifikat für Email") + " " + mailAddress.Address + " " + Dictionary.gsTranslate(moClientInfo, "wurde nicht gefunden"));
					}
					oRecipients.Add(new Certificate(DocStorage.galGetBinaryData(moClientInfo, num, true)));
				}
			}
			finally
			{
				if (enumerator is IDisposable)
				{
					(enumerator as IDisposable).Dispose();
				}
			}
		}

		private List<Certificate> mGetRecipients()
		{
			List<Certificate> list = new List<Certificate>();
			mGetRecipients(moMailMessage.To, list);
			mGetRecipients(moMailMessage.CC, list);
			mGetRecipients(moMailMessage.Bcc, list);
			return list;
		}

		/// <summary>
		/// Encrypts only when bEncryptMessage is set, using the certificates of all To, CC and BCC
		/// recipients. Any failure returns false with a translated error and the exception message.
		/// </summary>
		private bool mbEncrypt()
		{
			bool function;
			try
			{
				if (bEncryptMessage)
				{
					moMailMessage.Encrypt(mGetRecipients());
				}
				function = true;
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				moClientInfo.oErrors.bAdd(Dictionary.gsTranslate(moClientInfo, "Senden der Nachricht fehlgeschlagen. Kann Nachricht nicht verschlüsseln. Senden nur möglich, wenn alle Empfänger ein Zertifikat besitzen."));
				moClientInfo.oErrors.bAdd(ex2.Message);
				function = false;
				ProjectData.ClearProjectError();
			}
			return function;
		}

		/// <summary>
		/// Loads the PFX for lMailSignCertificate with sCertificatePwd and signs the message. It
		/// then marks the tdMailInfos row for lMailID as signed with that certificate. Any failure,
		/// including a wrong password, returns false.
		/// </summary>
		private bool mbSignMail()
		{
			bool function;
			try
			{
				Certificate item = Certificate.LoadPfx(MailCertificates.goGetCertificateData(moClientInfo, lMailSignCertificate), sCertificatePwd, KeySetOptions.PersistKeySet | KeySetOptions.MachineKeySet | KeySetOptions.Exportable);
				moMailMessage.Sign(new Certificate[1]
				{
				item
				});
				DataMethods2.glDBUpdate(moClientInfo, "tdMailInfos", "IsSigned=-1,SignCertificate=" + Conversions.ToString(lMailSignCertificate), "MailID=" + Conversions.ToString(lMailID));
				function = true;
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				moClientInfo.oErrors.bAdd(Dictionary.gsTranslate(moClientInfo, "Das angeforderte Zertifikat wurde nicht gefunden oder das angegebene Kennwort ist falsch"));
				moClientInfo.LogSysEvent(ex2.ToString());
				function = false;
				ProjectData.ClearProjectError();
			}
			return function;
		}

		/// <summary>
		/// Must run before connecting, because it reads the stored options and creates the Smtp
		/// instance with a certificate check, a timeout and an optional log file.
		/// </summary>
		private void mGetOptions(ClientInfo oClientInfo)
		{
			mGetRegistryOptions(oClientInfo, true);
			if (moMailMessage.IsSigned)
			{
				// A signed message forces SSL, whatever the stored option says.
				bSMTPUseSSL = true;
			}
			moSmtp = new Smtp();
			moSmtp.ValidatingCertificate += ServerCertificateVerifier.ValidatingCertificate;
			moSmtp.Timeout = glGetSyncTimeoutValue(oClientInfo);
			if (string.IsNullOrEmpty(msLogWriter))
			{
				msLogWriter = GeneralProperties.gsGetGeneralProperty(oClientInfo, "SMTPSend_LogWriterFile", null, 0, 0);
			}
			if (!string.IsNullOrEmpty(msLogWriter))
			{
				moSmtp.LogWriter = new FileLogWriter(msLogWriter, LogLevel.Info);
			}
		}

		/// <summary>
		/// Returns false when the connection is not established. It returns true without logging in
		/// when no SMTP user is set; otherwise it returns whether the server accepted the login.
		/// </summary>
		private bool mbConnectAndLogin(ClientInfo oClientInfo)
		{
			mGetOptions(oClientInfo);
			SslMode sslMode;
			if (bSMTPUseSSL)
			{
				// Port 465 uses implicit TLS, where the connection is encrypted from the start;
				// any other port, such as 587, upgrades the connection explicitly after
				// connecting.
				sslMode = ((lSMTPPort != 465) ? SslMode.Explicit : SslMode.Implicit);
				if (bAcceptAllCertificates)
				{
					moSmtp.Settings.SslAcceptAllCertificates = true;
				}
			}
			else
			{
				sslMode = SslMode.None;
			}
			moSmtp.Connect(sSMTPServer, lSMTPPort, sslMode);
			if (moSmtp.IsConnected)
			{
				if (StringType.StrCmp(sSMTPUser, "", false) != 0)
				{
					string text = null;
					if (bAuthMethod)
					{
						// For servers whose host name ends in one of the two listed domains, for
						// example "smtp.gmail.com", the newest stored access-token entry is used:
						// the latest Date1 among folders whose User property matches the SMTP
						// user.
						if (sSMTPServer.EndsWith(".gmail.com", StringComparison.InvariantCultureIgnoreCase) || sSMTPServer.EndsWith(".office365.com", StringComparison.InvariantCultureIgnoreCase))
						{
							QueryParams oQueryParams = new QueryParams("TempType", "MailAccessToken");
							oQueryParams.AddParamString("mail", sSMTPUser);
							string sWhere = "t.Text1 IS NOT NULL AND t.Text2 IS NOT NULL AND p.PropertyName='User' AND p.PropertyValue=@mail";
							FastRecordset fastRecordset = DataMethods.gfrsGetFastRecordsetPQ(moClientInfo, "TOP 1 MainID", "tsTempGeneral t INNER JOIN tdMailFolderProperties p ON p.MailFolderID=t.MainID AND TempType=@TempType", sWhere, oQueryParams, "", "Date1 desc", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
							if (!fastRecordset.EOF)
							{
								TokenService tokenService = new TokenService(oClientInfo, fastRecordset[0].lValue);
								text = tokenService.gsGetToken();
							}
						}
						// For the second domain, with a password set and no stored token, a token
						// for the SMTP.Send scope is requested instead.
						if (string.IsNullOrEmpty(text) && sSMTPServer.EndsWith(".office365.com", StringComparison.InvariantCultureIgnoreCase) && StringType.StrCmp(sSMTPPwd, "", false) != 0)
						{
							text = gsGetTokenForApplication(moClientInfo, lFolder, sClientId, sSMTPUser, sSMTPPwd, new string[1]
							{
							"https://outlook.office365.com/SMTP.Send"
							});
						}
					}
					// XOAuth2 is used only when a token was obtained; otherwise the login falls
					// back to user name and password.
					if (string.IsNullOrEmpty(text))
					{
						moSmtp.Login(sSMTPUser, sSMTPPwd);
					}
					else
					{
						moSmtp.Login(text, SmtpAuthentication.XOAuth2);
					}
					return moSmtp.IsAuthenticated;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// A cancelled send is only logged. A faulted send adds the error to oErrors, logs the
		/// subject with the full exception text, and creates a task holding the translated subject
		/// and error message.
		/// </summary>
		private static void mOnSendCompleted(ClientInfo oClientInfo, Task oTask, string sMailSubject)
		{
			if (oTask.IsCanceled)
			{
				oClientInfo.LogSysEvent("Error sending email async: " + StringFunctions.vbCrLf() + sMailSubject + StringFunctions.vbCrLf() + "Async send was cancelled.");
			}
			else if (oTask.IsFaulted)
			{
				string sMessage = sMailSubject;
				oClientInfo.oErrors.bAdd(oTask.Exception.Message);
				sMessage = sMessage + StringFunctions.vbCrLf() + oTask.Exception.ToString();
				sMessage = sMessage + StringFunctions.vbCrLf() + oTask.Exception.Message;
				if (oTask.Exception.InnerException != null)
				{
					sMessage = sMessage + StringFunctions.vbCrLf() + oTask.Exception.InnerException.Message;
				}
				oClientInfo.LogSysEvent("Error sending email async: " + StringFunctions.vbCrLf() + sMessage);
				string sMessage2 = Dictionary.gsTranslate(oClientInfo, "Betreff") + ": " + sMailSubject + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, "Fehler") + ": " + oTask.Exception.Message;
				CreateTask(oClientInfo, sMessage2);
			}
		}
	}
}
