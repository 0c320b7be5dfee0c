/*
 * Parses a raw MIME message with Rebex.Mail into an EMail object and saves it to the mail folder
 * tables. A constructor loads the raw bytes into a Rebex MailMessage straight away. gbParseMail
 * then fills the EMail's signature and encryption state, dates, addresses, subject, headers,
 * bodies and attachments, decrypting with a stored certificate when one is given. glSaveMail
 * parses, resolves address details, applies folder-type permissions, and writes the mail either to
 * per-address master folders or to the folder it was given. Parse and save failures are logged and
 * reported as false or 0 instead of being thrown.
 */
using Microsoft.VisualBasic;
using Rebex.Mail;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Email
{
    public class MessageMimeRebex
    {
        /// <summary>
        /// Client context used for database lookups, logging, translation and the session cache.
        /// </summary>
        private ClientInfo moClientInfo;
        /// <summary>
        /// The EMail being filled; it holds the raw message bytes and receives every parsed value.
        /// </summary>
        private EMail moMail;
        /// <summary>
        /// The Rebex message loaded from moMail.asMailComplete when the object is built, then read
        /// by the parse methods.
        /// </summary>
        private Rebex.Mail.MailMessage moMailMessage;

        /// <summary>
        /// Wraps an existing EMail, whose asMailComplete must already hold the raw message; loading
        /// happens here, so a Load failure throws from the constructor rather than being logged.
        /// </summary>
        public MessageMimeRebex(ClientInfo oClientInfo, EMail oMail)
        {
            moClientInfo = oClientInfo;
            moMail = oMail;
            moMailMessage = mGetMailMessage();
        }

        /// <summary>
        /// Builds a fresh EMail from the folder ID, provider message ID, raw bytes and
        /// document-permission text, then loads the raw bytes as the other constructor does.
        /// </summary>
        public MessageMimeRebex(ClientInfo oClientInfo, int lFolderID, string sProviderID, byte[] asMailText, string sAddDocumentPermissions)
        {
            moClientInfo = oClientInfo;
            moMail = new EMail();
            moMail.lFolderID = lFolderID;
            moMail.sMessageIDProvider = sProviderID;
            moMail.asMailComplete = asMailText;
            moMail.sAddDocumentPermissions = sAddDocumentPermissions;
            moMailMessage = mGetMailMessage();
        }

        public EMail Mail
        {
            get
            {
                return moMail;
            }
        }

        public Rebex.Mail.MailMessage MailMessage
        {
            get
            {
                return moMailMessage;
            }
        }

        /// <summary>
        /// The lenient settings must be set before Load so they apply while the bytes are parsed.
        /// The local variable hides the field of the same name, and the caller assigns the result
        /// to that field.
        /// </summary>
        private Rebex.Mail.MailMessage mGetMailMessage()
        {
            Rebex.Mail.MailMessage moMailMessage = new Rebex.Mail.MailMessage();
            moMailMessage.Settings.IgnoreUnparsableHeaders = true;
            moMailMessage.Settings.IgnoreUnparsableSignatures = true;
            moMailMessage.Load(moMail.asMailComplete);
            return moMailMessage;
        }

        /// <summary>
        /// Parses without a certificate; the default pair has Key 0, so no stored certificate is
        /// used for decryption.
        /// </summary>
        public bool gbParseMail(bool bOnlyHeader)
        {
            return this.gbParseMail(bOnlyHeader, default(KeyValuePair<int, string>));
        }
        /// <summary>
        /// Returns true when parsing succeeded. On any exception it logs the provider message ID
        /// and the raw mail text, preferring sMailComplete and otherwise decoding asMailComplete as
        /// UTF-8, then returns false.
        /// </summary>
        public bool gbParseMail(bool bOnlyHeader, KeyValuePair<int, string> oMailCertificate)
        {

            try
            {
                mParseMail(moMailMessage, bOnlyHeader, oMailCertificate);
                return true;
            }
            catch (Exception e)
            {
                Exception ex = e;
                string sText = "Unerwarteter Fehler beim Parsen der Nachricht mit der ID: " + moMail.sMessageIDProvider;
                sText = sText + StringFunctions.vbCrLf() + "MailText der Email: " + BasicFunctions.IIf(string.IsNullOrEmpty(moMail.sMailComplete), Encoding.UTF8.GetString(moMail.asMailComplete), moMail.sMailComplete);
                moClientInfo.LogSysEvent(sText, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                moClientInfo.LogSysEvent(ex.ToString());
                return false;
            }
        }


        /// <summary>
        /// Returns the saved mail ID, or 0 when parsing or any save fails. bLargeMail makes parsing
        /// header-only and adds a placeholder text body. bMasterFolder sends the mail to master
        /// folders resolved per address instead of the given folder.
        /// </summary>
        public int glSaveMail(bool bMasterFolder, bool bLargeMail)
        {
            try
            {
                // The large-mail flag doubles as the header-only flag, so the bodies and
                // attachments of oversized mails are never read.
                if (!this.gbParseMail(bLargeMail))
                    return 0;

                if (bLargeMail)
                {
                    EMailContent oMailContent = new EMailContent();
                    oMailContent.sContentBody = "Diese E-Mail konnte nicht abgerufen werden, da sie die erlaubte Größe überschreitet.";
                    oMailContent.sContentType = "text/plain";
                    moMail.colMailBody.Add(oMailContent);
                }

                // Addresses are resolved before the master-folder lookups below, which read
                // colAllEMailAddresses.
                mSetAddressInfo();

                // Finds the folder's type name, then whether that type is flagged as incoming.
                string sMailFolderTypeName = DataMethods.gsGetDBValue(moClientInfo, "MailFolderType", "tdMailFolders", "MailFolderID=" + moMail.lFolderID.ToString(), "", wfEnumDataSources.wfDataSourceClient);
                bool bIsIncome = DataMethods.gbGetDBValue(moClientInfo, "Income", "tsMailFolderTypes", "MailFolderTypeName=" + sMailFolderTypeName.gs2Sql());

                if (bIsIncome)
                {
                    // Incoming mail takes the owner's DefaultIncomeMailPermission. The current
                    // user is passed where other lookups pass an empty string, so it serves as the
                    // fallback owner; the stored value is converted to an integer and cast to the
                    // permission enum.
                    string sOwner = DataMethods.gsGetDBValueCache(moClientInfo, "Owner", "tdMailFolders", "MailFolderID=" + moMail.lFolderID.ToString(), moClientInfo.oClientProperties.sCurrentUser, wfEnumDataSources.wfDataSourceClient);
                    wfEnumMailPermission lPermission = (wfEnumMailPermission)DataTypeFunctions.glCInt(DataMethods.gsGetDBValue(moClientInfo, "PropertyValue", "tdMailDefaultProperties", "PropertyName='DefaultIncomeMailPermission' AND UserID=" + DataTools.gsStr2Sql(sOwner), "", wfEnumDataSources.wfDataSourceClient));
                    moMail.lMailPermission = lPermission;
                }

                bool bmailSaved = false;
                // Each address that resolves to a master folder gets its own saved copy. lMailID
                // is reset to 0 before every save, and the folder the mail came from is kept in
                // lOrigFolderID. Because lFolderID is overwritten inside the loop, a later address
                // is resolved against, and records as original, the folder of the previous match.
                if (bMasterFolder)
                {
                    foreach (EMailAddress oMailAdr in moMail.colAllEMailAddresses)
                    {
                        int lMAIL_MASTER_FOLDER_ID = FolderFunctions.glGetMainFolderID(moClientInfo, oMailAdr, moMail.lFolderID);
                        if (lMAIL_MASTER_FOLDER_ID != 0)
                        {
                            bmailSaved = true;
                            moMail.lOrigFolderID = moMail.lFolderID;
                            moMail.lFolderID = lMAIL_MASTER_FOLDER_ID;
                            moMail.lMailID = 0;
                            if (!moMail.gbSaveInfo(moClientInfo))
                            {
                                return 0;
                            }
                        }
                    }
                }

                // Reached when no master copy was written, either because master mode is off or
                // because no address resolved to a master folder.
                if (!bmailSaved)
                {
                    if (bMasterFolder)
                    {
                        // The folder property MasterIgnoreUnknown is read as an integer; -1 stands
                        // for true here, as with the -1 flags used elsewhere in this code.
                        int bIgnoreUnknown = DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(moClientInfo, "PropertyValue", "tdMailFolderProperties", "PropertyName='MasterIgnoreUnknown' AND MailFolderID=" + moMail.lFolderID.ToString()));
                        if (bIgnoreUnknown == -1)
                        {
                            // When unknown senders are ignored, the mail is still saved if an
                            // address ends with one of the semicolon-separated suffixes in
                            // MasterIgnoreExeption; an empty list saves nothing.
                            string IgnoreExeption = DataMethods.gsGetDBValueCache(moClientInfo, "PropertyValue", "tdMailFolderProperties", "PropertyName='MasterIgnoreExeption' AND MailFolderID=" + moMail.lFolderID.ToString());
                            if (IgnoreExeption != "")
                            {
                                string[] lstExeptions = StringFunctions.Split(IgnoreExeption, ";");
                                foreach (string sIgnoreDomain in lstExeptions)
                                {
                                    foreach (EMailAddress oMailAdr in moMail.colAllEMailAddresses)
                                    {
                                        if (StringFunctions.Right(oMailAdr.sEMail, sIgnoreDomain.Length) == sIgnoreDomain)
                                            if (!moMail.gbSaveInfo(moClientInfo))
                                            {
                                                return 0;
                                            }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Master mode with unknown senders not ignored: the mail is saved in
                            // its own folder.
                            if (!moMail.gbSaveInfo(moClientInfo))
                            {
                                return 0;
                            }
                        }
                    }
                    else
                    {
                        if (!moMail.gbSaveInfo(moClientInfo))
                        {
                            return 0;
                        }
                    }
                }
                // The ID left on the mail by the last save; in ignore mode with no matching suffix
                // no save runs and the mail's current ID is returned.
                return moMail.lMailID;
            }
            catch (Exception e)
            {
                Exception ex = e;
                string sText = "unerwarteter Fehler bei der Speicherung der Nachricht mit der ID: " + moMail.lMailID.ToString();
                sText = sText + StringFunctions.vbCrLf() + "MailText der Email: " + BasicFunctions.IIf(string.IsNullOrEmpty(moMail.sMailComplete), Encoding.UTF8.GetString(moMail.asMailComplete), moMail.sMailComplete);
                moClientInfo.LogSysEvent(sText, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                moClientInfo.LogSysEvent(ex.ToString());
            }
            return 0;
        }

        /// <summary>
        /// Turns a signer certificate into an attachment holding its raw certificate bytes. The
        /// name comes from the key usage flags: a usage that already contains DigitalSignature
        /// gives smime.p7s, otherwise one containing KeyEncipherment gives smime.p7m, and anything
        /// else gives smime.p7c.
        /// </summary>
        private EMailContent moGetContent(Rebex.Security.Certificates.Certificate oCertificate)
        {
            EMailContent oMailContent = new EMailContent();
            if ((oCertificate.GetIntendedUsage() | Rebex.Security.Certificates.IntendedUsage.DigitalSignature) == oCertificate.GetIntendedUsage())
                oMailContent.sContentTypeName = "smime.p7s";
            else if ((oCertificate.GetIntendedUsage() | Rebex.Security.Certificates.IntendedUsage.KeyEncipherment) == oCertificate.GetIntendedUsage())
                oMailContent.sContentTypeName = "smime.p7m";
            else
                oMailContent.sContentTypeName = "smime.p7c";
            oMailContent.sContentType = "application/pkcs7-mime";
            oMailContent.asContentBody = oCertificate.GetRawCertData();
            return oMailContent;
        }
        /// <summary>
        /// Copies one MIME part into an EMailContent. The given file name wins; when it is null or
        /// empty the Content-Disposition file name is used instead.
        /// </summary>
        private EMailContent moGetContent(AttachmentBase oAttachment, string sFileName)
        {
            EMailContent oMailContent = new EMailContent();
            oMailContent.sContentTypeName = sFileName;
            if (oAttachment.ContentDisposition != null)
            {
                oMailContent.sContentDispositionFileName = oAttachment.ContentDisposition.FileName;
                if (string.IsNullOrEmpty(sFileName))
                    oMailContent.sContentTypeName = oAttachment.ContentDisposition.FileName;
                oMailContent.sContentDisposition = oAttachment.ContentDisposition.Disposition;
            }

            // some calendar versions do not contain fileend
            if (oAttachment.MediaType == "text/calendar")
                if (string.IsNullOrEmpty(oMailContent.sContentTypeName))
                    oMailContent.sContentTypeName = "calendar.ics";

            // Maps the Rebex transfer encoding to its MIME header token, for example Base64 to
            // "base64"; any other value falls back to the enum's own name.
            if (oAttachment.TransferEncoding == Rebex.Mime.TransferEncoding.Base64)
                oMailContent.sContentTransferEncoding = "base64";
            else if (oAttachment.TransferEncoding == Rebex.Mime.TransferEncoding.Binary)
                oMailContent.sContentTransferEncoding = "binary";
            else if (oAttachment.TransferEncoding == Rebex.Mime.TransferEncoding.EightBit)
                oMailContent.sContentTransferEncoding = "8bit";
            else if (oAttachment.TransferEncoding == Rebex.Mime.TransferEncoding.QuotedPrintable)
                oMailContent.sContentTransferEncoding = "quoted-printable";
            else if (oAttachment.TransferEncoding == Rebex.Mime.TransferEncoding.SevenBit)
                oMailContent.sContentTransferEncoding = "7bit";
            else
                oMailContent.sContentTransferEncoding = oAttachment.TransferEncoding.ToString();
            if (oAttachment.ContentId != null)
                oMailContent.sContentID = oAttachment.ContentId.Id;
            if (oAttachment.ContentType != null)
            {
                oMailContent.sContentTypeCharSet = oAttachment.ContentType.CharSet;
                oMailContent.sContentTypeBoundary = oAttachment.ContentType.Boundary;
            }
            // Reads the decoded content into a byte array. A stream longer than int.MaxValue is
            // only logged as a warning and leaves no bytes. Read errors are logged and parsing
            // goes on, so one bad part does not fail the whole mail.
            try
            {
                using (Stream oContentStream = oAttachment.GetContentStream())
                {
                    if (oContentStream is not null)
                    {
                        long num = oContentStream.Length;
                        if (num > int.MaxValue)
                            moClientInfo.LogSysEvent(string.Format(Dictionary.gsTranslate(moClientInfo, "'{0}' Datei ist zu groß"), oMailContent.sContentTypeName), wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning);
                        else
                        {
                            int length = (int)num;
                            var buffer = new byte[length];
                            // One Read call is issued for the whole length and its return value is
                            // discarded.
                            _ = oContentStream.Read(buffer, 0, length);
                            oMailContent.asContentBody = buffer;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Exception ex = e;
                moClientInfo.LogSysEvent(ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            // A text part also gets sContentBody. When no bytes were read, the text is encoded
            // with the part's charset so asContentBody is still filled.
            if (!string.IsNullOrEmpty(oAttachment.ContentString))
            {
                oMailContent.sContentBody = oAttachment.ContentString;
                if (oMailContent.asContentBody == null && oAttachment.Charset != null)
                    oMailContent.asContentBody = oAttachment.Charset.GetBytes(oMailContent.sContentBody);
            }
            oMailContent.sContentType = oAttachment.MediaType;
            return oMailContent;
        }

        /// <summary>
        /// Downloads a page as text with a fresh cookie container. A failed request returns a
        /// translated error line with the URL and exception text instead of throwing. The Uri is
        /// built outside the try, so a malformed URL still throws.
        /// </summary>
        private string msGetHttpContent(string sUrl)
        {
            string sHtml = string.Empty;
            var myUri = new Uri(sUrl.Trim());
            var oHttpWebRequest = (HttpWebRequest)WebRequest.Create(myUri);
            oHttpWebRequest.CookieContainer = new CookieContainer();
            try
            {
                var oReader = new StreamReader(oHttpWebRequest.GetResponse().GetResponseStream());
                sHtml = oReader.ReadToEnd();
                oReader.Close();
            }
            catch (Exception e)
            {
                Exception ex = e;
                sHtml = Dictionary.gsTranslate(moClientInfo, "Fehler beim Auslesen der Seite") + " " + sUrl + StringFunctions.vbCrLf() + ex.ToString();
            }
            return sHtml;
        }

        /// <summary>
        /// Collects certificates that have private keys for the current user, and returns an empty
        /// chain for an empty user, "Shop" or "*". A positive Key loads only that certificate with
        /// the given password. Otherwise every stored certificate the user owns with a private key
        /// and password is tried, each password decrypted first; entries whose password decrypts to
        /// empty are skipped.
        /// </summary>
        private Rebex.Security.Certificates.CertificateChain mGetCertificateChain(KeyValuePair<int, string> oMailCertificate)
        {
            var oCertificates = new Rebex.Security.Certificates.CertificateChain();

            string sUsername = moClientInfo.oClientProperties.sCurrentUser;
            if (sUsername == "" | sUsername == "Shop" | sUsername == "*")
                return oCertificates;

            if (oMailCertificate.Key > 0)
            {
                X509Certificate2 oCertificateX =  MailCertificates.goGetX509Certificate2(moClientInfo, oMailCertificate.Key, oMailCertificate.Value);
                if (oCertificateX is not null)
                    if (oCertificateX.HasPrivateKey)
                        oCertificates.Add(new Rebex.Security.Certificates.Certificate(oCertificateX));
                return oCertificates;
            }

            var oRec = DataMethods.gfrsGetFastRecordsetPQ(moClientInfo, @"ID,aPwd", "tdMailCertificates", "HasPrivateKey=-1 AND aPwd IS NOT NULL and Owner=@Owner", new QueryParams("Owner", sUsername), "", "");
            while (!oRec.EOF)
            {
                string sPwd = MailCertificates.msDecrypt(moClientInfo, oRec[1].abyValue);
                if (!string.IsNullOrEmpty(sPwd))
                {
                    X509Certificate2 oCertificateX = MailCertificates.goGetX509Certificate2(moClientInfo, oRec[0].lValue, sPwd);
                    if (oCertificateX is not null)
                        if (oCertificateX.HasPrivateKey)
                            oCertificates.Add(new Rebex.Security.Certificates.Certificate(oCertificateX));
                }
                oRec.MoveNext();
            }
            return oCertificates;
        }

        /// <summary>
        /// Parses without a certificate; the default pair has Key 0.
        /// </summary>
        private void mParseMail(MailMessage oMailMessage, bool bOnlyHeader)
        {
            this.mParseMail(oMailMessage, bOnlyHeader, default(KeyValuePair<int, string>));
        }
        /// <summary>
        /// Fills moMail from the message in a fixed order: signature, decryption, charset, IDs and
        /// dates, priority, addresses, subject, headers, auto-submitted flag, then bodies and
        /// attachments unless only headers are wanted. Decryption comes first because everything
        /// after it reads the decrypted content.
        /// </summary>
        private void mParseMail(MailMessage oMailMessage, bool bOnlyHeader, KeyValuePair<int, string> oMailCertificate)
        {
            // check if signed
            if (oMailMessage.IsSigned)
            {
                // sSigned becomes "-1" for a valid signature and "0" for an invalid one; it stays
                // unset for unsigned mail, which later decides whether signer certificates are
                // attached.
                Rebex.Mail.MailSignatureValidity oSignatureValidity = oMailMessage.ValidateSignature();
                if (oSignatureValidity.Valid)
                    moMail.sSigned = "-1";
                else
                {
                    moMail.sSigned = "0";
                }
            }
            // Check if encrypted
            moMail.bIsEncrypted = false;
            if (oMailMessage.IsEncrypted)
            {
                // A finder is supplied only when Rebex cannot decrypt on its own. Regular users
                // get a finder over just the passed certificate, which is empty when Key is not
                // positive or the certificate has no private key. Empty, "Shop" and "*" users get
                // the default finder.
                if (!oMailMessage.CanDecrypt)
                {
                    var sUsername = moClientInfo.oClientProperties.sCurrentUser;
                    if (sUsername != "" && sUsername != "Shop" && sUsername != "*")
                    {
                        var oCertificates = new Rebex.Security.Certificates.CertificateChain();
                        if (oMailCertificate.Key > 0)
                        {
                            X509Certificate2 oCertificateX = MailCertificates.goGetX509Certificate2(moClientInfo, oMailCertificate.Key, oMailCertificate.Value);
                            if (oCertificateX is not null)
                                if (oCertificateX.HasPrivateKey)
                                    oCertificates.Add(new Rebex.Security.Certificates.Certificate(oCertificateX));
                        }
                        oMailMessage.CertificateFinder = Rebex.Security.Cryptography.Pkcs.CertificateFinder.CreateFinder(new Rebex.Security.Certificates.CertificateChain[] { oCertificates });
                    }
                    else
                    {
                        oMailMessage.CertificateFinder = Rebex.Security.Cryptography.Pkcs.CertificateFinder.Default;
                    }
                }
                // Checked again after the finder is set. If it still fails, a translated notice
                // becomes the only body added here, but parsing continues with the headers.
                if (oMailMessage.CanDecrypt)
                    oMailMessage.Decrypt();
                else
                {
                    moMail.colMailBody.Add(new EMailContent("text/plain", Dictionary.gsTranslate(moClientInfo, "Diese Nachricht konnte nicht entschlüsselt werden.")));
                    moMail.bIsEncrypted = true;
                }
            }

            if (oMailMessage.DefaultCharset != null)
                moMail.sContentTypeCharset = oMailMessage.DefaultCharset.EncodingName;


            // Get basic infos
            if (oMailMessage.MessageId != null)
                moMail.sMessageID = oMailMessage.MessageId.Id;


            {
                // dtDate prefers the Date header and falls back to the received date;
                // dtServerReceivedDate prefers the received date and falls back to Date. Both are
                // converted to local time, and both stay unset when neither date exists.
                var withBlock = oMailMessage.Date;
                if (withBlock is null)
                    withBlock = oMailMessage.ReceivedDate;
                if (withBlock is not null)
                    moMail.dtDate = withBlock.LocalTime;

                withBlock = oMailMessage.ReceivedDate;
                if (withBlock is null)
                    withBlock = oMailMessage.Date;
                if (withBlock is not null)
                    moMail.dtServerReceivedDate = withBlock.LocalTime;
            }

            // MailPriorities
            switch (oMailMessage.Priority)
            {
                // Only Low and High carry over; every other priority becomes Normal.
                case Rebex.Mail.MailPriority.Low:
                    {
                        moMail.lPriority = wfEnumImportance.Low;
                        break;
                    }

                case Rebex.Mail.MailPriority.High:
                    {
                        moMail.lPriority = wfEnumImportance.High;
                        break;
                    }

                default:
                    {
                        moMail.lPriority = wfEnumImportance.Normal;
                        break;
                    }
            }


            // get emails
            if (oMailMessage.Sender == null)
            {
                if (oMailMessage.From.Count > 0)
                {
                    moMail.oFrom.sEMail = oMailMessage.From[0].Address;
                    moMail.oFrom.sEMailAlias = oMailMessage.From[0].DisplayName;
                }
            }
            else
            {
                moMail.oFrom.sEMail = oMailMessage.Sender.Address;
                moMail.oFrom.sEMailAlias = oMailMessage.Sender.DisplayName;
            }
            if (oMailMessage.ReplyTo.Count > 0)
            {
                moMail.oReplyTo.sEMail = oMailMessage.ReplyTo[0].Address;
                moMail.oReplyTo.sEMailAlias = oMailMessage.ReplyTo[0].DisplayName;
            }
            // When Disposition-Notification-To exists but holds no usable address, the notify
            // address falls back to Reply-To, or to From when Reply-To is empty. Without the
            // header, no notify address is set.
            Rebex.Mime.MimeHeader oHeader = oMailMessage.Headers["Disposition-Notification-To"];
            if (oHeader is not null)
            {
                Rebex.Mime.Headers.MailAddress oMailAddress = null;
                if (!DataTypeFunctions.IsNull(oHeader.Value))
                    oMailAddress = new Rebex.Mime.Headers.MailAddress(oHeader.Value.ToString());

                if (oMailAddress is not null && !string.IsNullOrEmpty(oMailAddress.Address))
                {
                    moMail.oNotifyAddress.sEMail = oMailAddress.Address;
                    moMail.oNotifyAddress.sEMailAlias = oMailAddress.DisplayName;
                }
                else if (string.IsNullOrEmpty(moMail.oReplyTo.sEMail))
                {
                    moMail.oNotifyAddress.sEMail = moMail.oFrom.sEMail;
                    moMail.oNotifyAddress.sEMailAlias = moMail.oFrom.sEMailAlias;
                }
                else
                {
                    moMail.oNotifyAddress.sEMail = moMail.oReplyTo.sEMail;
                    moMail.oNotifyAddress.sEMailAlias = moMail.oReplyTo.sEMailAlias;
                }
            }

            // BCC is not read from the message; only To and CC recipients are collected.
            foreach (Rebex.Mime.Headers.MailAddress oMailAdr in oMailMessage.To)
                moMail.colTo.Add(new EMailAddress(oMailAdr.Address, oMailAdr.DisplayName));

            foreach (Rebex.Mime.Headers.MailAddress oMailAdr in oMailMessage.CC)
                moMail.colCC.Add(new EMailAddress(oMailAdr.Address, oMailAdr.DisplayName));


            // If reading the decoded subject throws, the raw subject header text is used instead.
            // Either value has its control characters cleaned before it is stored.
            string sSubject = null;
            try
            {
                sSubject = oMailMessage.Subject;
            }
            catch (Exception e)
            {
                Exception ex = e;
                oHeader = oMailMessage.Headers["subject"];
                if (oHeader is not null) 
                    sSubject = oHeader.Raw;
            }
            if (!string.IsNullOrEmpty(sSubject))
                moMail.sSubject = StringFunctions.gsCleanupControlsChars(sSubject);

            // All headers are kept as one text block, one header per line.
            var sbHeaders = new StringBuilder();
            foreach (Rebex.Mime.MimeHeader oKey in oMailMessage.Headers)
                sbHeaders.AppendLine(oKey.ToString());
            moMail.sMailHeader = sbHeaders.ToString();

            // Auto submitted?
            oHeader = oMailMessage.Headers["Auto-Submitted"];
            if (oHeader is not null)
            {
                // Any non-empty value other than "no", case-insensitive, marks the mail
                // auto-submitted; for example "auto-replied" gives true.
                string sValue = oHeader.Raw;
                if (!string.IsNullOrEmpty(sValue))
                    moMail.bIsAutoSubmitted = sValue.ToLower() != "no";
            }

            // With both an HTML and a text body present, both are stored, HTML first.
            if (!bOnlyHeader)
            {
                // Get Body
                if (oMailMessage.HasBodyHtml)
                    moMail.colMailBody.Add(new EMailContent("text/html", oMailMessage.BodyHtml));
                if (oMailMessage.HasBodyText)
                    moMail.colMailBody.Add(new EMailContent("text/plain", oMailMessage.BodyText));

                // read attachments
                mParseMailAttachments(oMailMessage);

            }
        }

        /// <summary>
        /// Adds attachments in a fixed order: linked resources, then alternate views, then regular
        /// attachments, then signer certificates.
        /// </summary>
        private void mParseMailAttachments(MailMessage oMailMessage)
        {
            // read attachments
            foreach (LinkedResource oResource in oMailMessage.Resources)
            {
                EMailContent oMailContent = moGetContent(oResource, oResource.FileName);
                moMail.colAttachments.Add(oMailContent);
            }

            foreach (Rebex.Mail.AlternateView oResource in oMailMessage.AlternateViews)
            {
                // HTML and plain-text views are skipped because the bodies already hold them.
                // Other views are added with a null name, so the disposition file name is used.
                string sMIMEType = oResource.MediaType;
                if (sMIMEType == "text/html")
                    continue;
                else if (sMIMEType == "text/plain")
                    continue;
                EMailContent oMailContent = moGetContent(oResource, null);
                moMail.colAttachments.Add(oMailContent);
            }

            foreach (Rebex.Mail.Attachment oResource in oMailMessage.Attachments)
            {
                EMailContent oMailContent = moGetContent(oResource, oResource.FileName);
                moMail.colAttachments.Add(oMailContent);
            }

            // Signer certificates are attached only when a signature was checked, whether it was
            // valid or not.
            if (!string.IsNullOrEmpty(moMail.sSigned))
            {
                SubjectInfoCollection oSubjectInfo = oMailMessage.Signers;
                if (oSubjectInfo is not null)
                {
                    foreach (SubjectInfo oSubject in oSubjectInfo)
                    {
                        var certificate = oSubject.Certificate;
                        if (certificate is not null)
                        {
                            EMailContent oMailContent = moGetContent(certificate);
                            moMail.colAttachments.Add(oMailContent);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the folder owner to the session cache under Mail/Folder/User, ahead of the
        /// SetAddressInfo calls for From and for every To, CC and BCC address.
        /// </summary>
        private void mSetAddressInfo()
        {
            string sUser = DataMethods.gsGetDBValue(moClientInfo, "Owner", "tdMailFolders", "MailFolderID=" + moMail.lFolderID.ToString());
            moClientInfo.oSessionCache.gbSetValue("Mail", "Folder", "User", sUser);
            moMail.oFrom.SetAddressInfo(moClientInfo);

            foreach (EMailAddress oMailAdr in moMail.colTo)
                oMailAdr.SetAddressInfo(moClientInfo);

            foreach (EMailAddress oMailAdr in moMail.colCC)
                oMailAdr.SetAddressInfo(moClientInfo);

            foreach (EMailAddress oMailAdr in moMail.colBCC)
                oMailAdr.SetAddressInfo(moClientInfo);
        }


    }
}
