/*
 * Builds one email from the instance's fields and delivers it through System.Net.Mail. Callers
 * either set the properties and call bSend, or pass everything to bSendDirect. Both raise a
 * "SendEMail" before-event that can take over the send, then call the private mbSend. mbSend turns
 * the stored strings into a MailMessage, fills SMTP settings through mGetRegistryOptions, and
 * sends it synchronously, asynchronously with a completion callback, or into a pickup directory.
 * gbSetUpClient loads server settings from an outgoing folder or from the global defaults.
 * Attachment file paths are recorded so gbDeleteAttachments can release and remove private copies
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.FileObjects;
using dorrador.Sys.Document;
using System.Net.Mail;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using System.IO;
using dorrador.Sys.Email.SendAsync;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
using System.Reflection;
using System.Net;
using System.Net.Security;
using Microsoft.Identity.Client;

namespace dorrador.Sys.Email
{

    /// <summary>
    /// Holds the state of one message between calls. After a send, mbWasSend makes the next bSend
    /// call bInitMsg, but that call clears neither the attachments nor the address fields.
    /// </summary>
    public class EmailClient
    {

        private string msBody;
        private string msTo;
        private string msFrom;
        private string msCC;
        private string msBCC;
        private string msSubject;
        private bool mbUseSupportAddress;
        private bool mbUseUserAccountAddress;
        /// <summary>
        /// Aliases are kept as semicolon-separated lists that parallel the address lists.
        /// mGetMailAddresses pairs them by position only when both lists have the same number of
        /// entries.
        /// </summary>
        private string msAliasFrom;
        private string msAliasTo;
        private string msAliasCC;
        private string msAliasBCC;
        /// <summary>
        /// mbSend sets this after an SMTP hand-off, on both the synchronous and the asynchronous
        /// path, and bInitMsg resets it. Writing to a pickup directory does not set it.
        /// </summary>
        private bool mbWasSend;
        private int mlAddressID;
        private bool mbDispositionNotification;
        private wfEnumBodyFormat mlBodyFormat;
        private wfEnumImportance mlImportance;
        /// <summary>
        /// A bit mask that mbSend casts straight to System.Net.Mail.DeliveryNotificationOptions. It
        /// starts at 0 (None), and the three bDeliveryNotification setters add or remove single
        /// flags.
        /// </summary>
        private int mlDeliveryNotificationOptions;

        private string msSMTPUser;
        private string msSMTPPwd;
        private string msSMTPDomain;
        private string msClientId;
        private bool mbAuthMethod;
        private string msSMTPServer;
        /// <summary>
        /// 0 means unset; mGetRegistryOptions then replaces it with the SMTPPort option, or with
        /// 25.
        /// </summary>
        private int mlSMTPPort;
        private bool mbSMTPUseSSL;
        private bool mbAllowAsyncTransfer;
        private int mlMailID;

        /// <summary>
        /// The certificates that mbValidateRecipientCertificates checks. The list is not created
        /// here, so it stays null until a caller assigns one.
        /// </summary>
        private List<X509Certificate2> moRecipients;

        /// <summary>
        /// Attachment objects that mbSend adds to msg.Attachments or turns into calendar alternate
        /// views. The collection is created lazily by colAttachments and bInitMsg.
        /// </summary>
        private Collection mcolAttachments;
        /// <summary>
        /// Paths of the files behind attachments, recorded by bAttachFile and bAddDocuments so that
        /// gbDeleteAttachments can remove the ones inside the private document folder.
        /// </summary>
        private Collection mcolFiles;
        /// <summary>
        /// This value is in minutes, not milliseconds; glGetSyncTimeoutValue multiplies it by
        /// 60000.
        /// </summary>
        private const int lSyncTransferTimeoutDefault = 20;

        public EmailClient()
        {
            msSMTPUser = "";
            msSMTPPwd = "";
            msSMTPDomain = "";
            mbEWS = false;
            mlImportance = wfEnumImportance.Normal;

            // ServicePointManager.SecurityProtocol is process-wide. OR-ing in Tls12 enables TLS
            // 1.2 for every later connection in the process and keeps the protocols already
            // enabled.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.ServicePointManager.SecurityProtocol | System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Returns mbEWS, which the constructor sets to false. Nothing in this class sets it to
        /// true.
        /// </summary>
        public bool EWS
        {
            get
            {
                return mbEWS;
            }
        }

        public List<X509Certificate2> Recipients
        {
            get
            {
                return moRecipients;
            }

            set
            {
                moRecipients = value;
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool _bAcceptAllCertificates;

        /// <summary>
        /// When true, mbSend installs the ServerCertificateVerifier callback for the send.
        /// gbSetUpClient can set it from folder properties, default properties or the general
        /// SMTPSend_NoCertCheck property.
        /// </summary>
        public bool bAcceptAllCertificates
        {
            get
            {
                return _bAcceptAllCertificates;
            }

            set
            {
                _bAcceptAllCertificates = value;
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _sMessageID;

        /// <summary>
        /// When set, mbSend adds this as the message-id header inside angle brackets, so "abc@host"
        /// is sent as "&lt;abc@host&gt;".
        /// </summary>
        public string sMessageID
        {
            get
            {
                return _sMessageID;
            }

            set
            {
                _sMessageID = value;
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _sSender;

        /// <summary>
        /// gbSetUpClient fills this from the EMail or DefaultOutgoingEMail property. mbSend does
        /// not read it; the From address comes from sFrom.
        /// </summary>
        public string sSender
        {
            get
            {
                return _sSender;
            }

            set
            {
                _sSender = value;
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int _lOutgoingMailFolder;
        protected bool mbEWS;

        public int lOutgoingMailFolder
        {
            get
            {
                return _lOutgoingMailFolder;
            }

            set
            {
                _lOutgoingMailFolder = value;
            }
        }


        /// <summary>
        /// Picks a fallback address in this order: the EMail_Support setting when
        /// bUseSupportAddress is set, then EMail_UserAccounts when bUseUserAccountAddress is set,
        /// then the current user's UserEMail from tsUsers, with a fixed address passed as the
        /// lookup's default argument. It is used wherever a sender or all recipients are missing.
        /// </summary>
        protected string msGetEmail(ClientInfo oClientInfo)
        {
            if (bUseSupportAddress)
                return DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='EMail_Support'", "", wfEnumDataSources.wfDataSourceDefault);
            else if (bUseUserAccountAddress)
                return DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='EMail_UserAccounts'", "", wfEnumDataSources.wfDataSourceDefault);
            else
                return DataMethods.gsGetDBValue(oClientInfo, "UserEMail", "tsUsers", "UserInitials=" + Extensions.gs2Sql(oClientInfo.oClientProperties.sCurrentUser), "Support@dorraDor.example", wfEnumDataSources.wfDataSourceDefault);
        }


        // Send email directly
        //
        // BodyFormat: wfEnumBODYFORMAT
        // Importance: wfEnumImportance
        public virtual bool bSendDirect(ClientInfo oClientInfo, string sTo, string sFrom, string sSubject, string sBody, wfEnumBodyFormat lBodyFormat = wfEnumBodyFormat.HTML,
        bool bUseSupportAddress = false, bool bUseUserAccountAddress = false, wfEnumImportance lImportance = wfEnumImportance.Normal, string sFromAlias = "", string sToAlias = "", int lAddressID = 0)
        {
            bool functionReturnValue = default;

            string sMsg = "";

            try
            {
                // The flags are stored first because msGetEmail, which runs below for an empty
                // sender or empty recipients, reads them.
                this.bUseSupportAddress = bUseSupportAddress;
                this.bUseUserAccountAddress = bUseUserAccountAddress;

                // bInitMsg makes sure the attachment collection exists and clears mbWasSend, so
                // this call counts as a new send; it returns true.
                if (bInitMsg() == false)
                    return functionReturnValue;
                // An empty sender is replaced by msGetEmail's address and the caller's alias is
                // dropped, so an alias is never paired with a substituted address.
                if ((sFrom ?? "") == "")
                {
                    sFrom = msGetEmail(oClientInfo);
                    sFromAlias = string.Empty;
                }
                // To falls back to msGetEmail only when To and the CC and BCC already set on the
                // instance are all empty. A message that has only CC is sent as it is.
                if ((sTo ?? "") == "" & (msCC ?? "") == "" & (msBCC ?? "") == "")
                {
                    sTo = msGetEmail(oClientInfo);
                    sToAlias = string.Empty;
                }
                // Only the To string is validated here. The two-argument overload adds the error
                // to oClientInfo.oErrors, and the method returns false without sending.
                if (gbCheckEmailAddress(oClientInfo, sTo) == false)
                    return functionReturnValue;

                msTo = sTo;
                msAliasTo = sToAlias;
                msFrom = sFrom;
                msAliasFrom = sFromAlias;
                msSubject = sSubject;
                msBody = sBody;
                mlBodyFormat = lBodyFormat;
                mlImportance = lImportance;
                mlAddressID = lAddressID;
                // The before-event can take over the send. If it returns false with sMsg empty,
                // the handler counts as having sent the mail: the after-event fires and true is
                // returned. If it returns false with sMsg set, false is returned and nothing is
                // sent.
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "General", "SendEMail", "", this, ref sMsg))
                {
                    // Test, if Event handler has set this flag:
                    if ((sMsg ?? "") == "")
                    {
                        functionReturnValue = true;
                        SysEvents.gbRaiseAfterEventObject(oClientInfo, "General", "SendEMail", "", this, ref sMsg);
                    }
                    return functionReturnValue;
                }

                // Goes through the shared send path with no pickup directory, so mbSend talks to
                // the SMTP server.
                functionReturnValue = mbSend(oClientInfo);
                // Send email
            }
            catch (Exception ex)
            {
                // Any exception is logged and the method returns false. This includes a
                // MailAddress exception from mbSend for a malformed address.
                oClientInfo.LogSysEvent("Error sending email:" + ex.Message);
            }

            return functionReturnValue;
        }

        // Send email - uses the EmailClient properties that must be set by the caller
        public virtual bool bSend(ClientInfo oClientInfo)
        {
            bool functionReturnValue = default;

            string sMsg = "";

            try
            {
                // To is always validated here; CC and BCC are validated only when they are
                // non-empty. Each failure stops the send with false.
                if (gbCheckEmailAddress(oClientInfo, msTo) == false)
                    return functionReturnValue;
                if ((msCC ?? "") != "")
                {
                    if (gbCheckEmailAddress(oClientInfo, msCC) == false)
                        return functionReturnValue;
                }
                if ((msBCC ?? "") != "")
                {
                    if (gbCheckEmailAddress(oClientInfo, msBCC) == false)
                        return functionReturnValue;
                }
                // A reused instance is re-initialised only after a completed send, and attachments
                // already in colAttachments stay.
                if (mbWasSend)
                {
                    if (bInitMsg() == false)
                        return functionReturnValue;
                }
                // The fallbacks run after validation, so an address substituted from msGetEmail is
                // not checked by gbCheckEmailAddress.
                if ((msFrom ?? "") == "")
                    msFrom = msGetEmail(oClientInfo);
                if ((msTo ?? "") == "" & (msCC ?? "") == "" & (msBCC ?? "") == "")
                    msTo = msGetEmail(oClientInfo);
                // Same before-event rule as in bSendDirect: false with an empty sMsg counts as
                // success, false with sMsg set counts as failure.
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "General", "SendEMail", "", this, ref sMsg))
                {
                    // Test, if Event handler has set this flag:
                    if ((sMsg ?? "") == "")
                    {
                        functionReturnValue = true;
                        SysEvents.gbRaiseAfterEventObject(oClientInfo, "General", "SendEMail", "", this, ref sMsg);
                    }
                    return functionReturnValue;
                }

                functionReturnValue = mbSend(oClientInfo);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("Error sending email:" + ex.Message);
            }

            return functionReturnValue;
        }


        // Send email to directory defined in sDiskDirectory
        public bool bSendToFile(ClientInfo oClientInfo, string sDiskDirectory)
        {
            // Writes the message as a file into sDiskDirectory in pickup-directory mode and
            // connects to no server. It skips the before-event and the address checks. With false,
            // a malformed address makes mGetMailAddress throw out of mbSend to the caller.
            return mbSend(oClientInfo, sDiskDirectory, false);
        }

        public bool bSendToFile(ClientInfo oClientInfo, string sDiskDirectory, bool bIgnoreInvalidMailAddresses)
        {
            // With bIgnoreInvalidMailAddresses true, each malformed address is logged and left out
            // instead of throwing.
            return mbSend(oClientInfo, sDiskDirectory, bIgnoreInvalidMailAddresses);
        }

        /// <summary>
        /// Disposes all attachments and deletes the uploaded files that lie in the private document storage
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <returns></returns>
        public bool gbDeleteAttachments(ClientInfo oclientinfo)
        {
            try
            {
                // Release the streams of all attachments:
                if (mcolAttachments != null)
                {
                    // Disposing releases the file or memory streams behind each attachment. The
                    // Attachment objects themselves stay in the collection.
                    foreach (Attachment oAttachment in mcolAttachments)
                        oAttachment.Dispose();
                }

                // Delete the physical files of uploaded documents:
                if (mcolFiles != null)
                {
                    foreach (string sPath in mcolFiles)
                    {
                        // Only files in the private storage may be deleted:
                        string sPrivatePath = oclientinfo.sDocPath + "\\" + oclientinfo.oClientProperties.get_sCurrentDatabase(true) + @"\Private\";
                        // The prefix test is an exact, case-sensitive comparison against
                        // <sDocPath>\<database>\Private\. Paths outside that folder, such as
                        // public documents from bAddDocuments, are kept on disk.
                        if ((StringFunctions.Left(sPath, StringFunctions.Len(sPrivatePath)) ?? "") == sPrivatePath)
                        {
                            if (FileSystem.FileExists(sPath))
                                FileSystem.DeleteFile(sPath, true);
                        }
                    }
                }
                // Returns true even when nothing was recorded. A failure while disposing or
                // deleting ends the loops, is logged, and returns false.
                return true;
            }
            catch (Exception ex)
            {
                oclientinfo.LogSysEvent("Error deleting private Document: " + StringFunctions.vbCrLf() + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Attach any file
        /// </summary>
        /// <param name="sPath"></param>
        /// <param name="sDesc"></param>
        /// <returns></returns>
        public bool bAttachFile(string sPath, string sDesc)
        {
            // The Attachment(string) constructor opens the file at once and throws if it cannot be
            // read. The path is also recorded in mcolFiles for gbDeleteAttachments. Otherwise the
            // method returns true.
            colAttachments.Add(new Attachment(sPath));

            if (mcolFiles == null)
                mcolFiles = new Collection();
            mcolFiles.Add(sPath);
            return true;
        }

        /// <summary>
        /// Sends documents by Email, when the ID was stored previously with gbDocLink() in the DocID memo
        /// ID $ Version if Version other than latest masterversion (if Version is 0, then take latest version link)
        /// </summary>
        /// <param name="oClientinfo"></param>
        /// <param name="sDocIDs"></param>
        /// <returns></returns>
        public bool bAddDocuments(ClientInfo oClientinfo, string sDocIDs)
        {
            // The keys are the raw comma parts, so "7" and "7$0" count as different entries even
            // though both resolve to the latest version.
            var oAddedDocIDs = new HashSet<string>();

            // For example, "12,15$3" gives document 12 at version 0, which means the latest, and
            // document 15 at version 3.
            var sDocIDParts = StringFunctions.Split(sDocIDs, ",");
            for (int i = 0, loopTo = sDocIDParts.Length - 1; i <= loopTo; i++)
            {
                var sDocIDParts2 = StringFunctions.Split(sDocIDParts[i], "$");
                int lDocID = DataTypeFunctions.glCInt(sDocIDParts2[0]);
                int lVersion = 0;
                // If Version was set, we need a fixpoint, not the latest
                if (sDocIDParts2.Length > 1)
                    lVersion = DataTypeFunctions.glCInt(sDocIDParts2[1]);
                if (oAddedDocIDs.Contains(sDocIDParts[i]) == false)
                {
                    var oDocInfo = new EMailContent(oClientinfo, lDocID, lVersion);
                    // Entries whose EMailContent reports an lDocID of 0 or less are skipped
                    // without an error and are not recorded as added.
                    if (oDocInfo.lDocID > 0)
                    {
                        oAddedDocIDs.Add(sDocIDParts[i]);

                        Attachment ctx = null;
                        int lDocumentType = oDocInfo.lDocumentType;
                        string sContentType = oDocInfo.sContentType;
                        string sContentDispositionFileName = oDocInfo.sContentDispositionFileName;
                        // Missing or unknown content types, and document type -1, fall back to
                        // application/octet-stream. The shorthand "html" becomes text/html, and
                        // any other value passes through unchanged.
                        if (string.IsNullOrEmpty(sContentType) || lDocumentType == -1 || sContentType.ToLower() == "unknown")
                            sContentType = "application/octet-stream";
                        else if (sContentType == "html")
                            sContentType = "text/html";
                        // Without a disposition file name, the content type name from EMailContent
                        // is used in its place.
                        if ((sContentDispositionFileName ?? "") == "")
                            sContentDispositionFileName = oDocInfo.sContentTypeName;

                        try
                        {
                            // Is it a private document?
                            if (oDocInfo.lPrivateDocID == 0 || oDocInfo.lPrivateDocID == -1)
                            {
                                // If shortcut, then we export the filename into a mail content
                                if (lDocumentType == 24)
                                {
                                    // For document type 24 the attachment is a UTF-8 link.txt that
                                    // holds the disposition file name, not the document content.
                                    var oLinkStream = new MemoryStream(Encoding.UTF8.GetBytes(sContentDispositionFileName));
                                    ctx = new Attachment(oLinkStream, "link.txt", "text/plain");
                                }
                                // If no shortcut, just get the document itself
                                else
                                {
                                    string sFile = oClientinfo.sDocPath + "\\" + oClientinfo.oClientProperties.get_sCurrentDatabase(true) + @"\" + sContentDispositionFileName;
                                    ctx = new Attachment(sFile, sContentType);

                                    // We are using files, so we need to get rid of those later, but only after mail was send with attachment
                                    // This is why we need to store a final reference to the filename we used for this attachment
                                    if (mcolFiles == null)
                                        mcolFiles = new Collection();
                                    mcolFiles.Add(sFile);
                                }
                            }
                            else
                            {
                                // It is a private document, so its content is loaded from the document storage
                                byte[] Content = DocStorage.galGetBinaryData(oClientinfo, oDocInfo.lPrivateDocID, true);
                                var source = new MemoryStream(Content);

                                // Since some characters in file names cause problems in Attachments, we are filtering the file name here
                                sContentDispositionFileName = dorrador.Sys.FileObjects.File.gsCleanFileName(sContentDispositionFileName);

                                // Private content is held in memory, so no file path is recorded
                                // for it.
                                ctx = new Attachment(source, sContentDispositionFileName, sContentType);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing document is reported in oErrors and in the event log and
                            // then skipped. The remaining IDs are still processed, and the method
                            // still returns true.
                            oClientinfo.oErrors.bAdd(ex.Message);
                            oClientinfo.LogSysEvent("E-Mail attachment format error: " + StringFunctions.vbCrLf() + ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                            ctx = null;
                        }
                        if (ctx != null)
                        {
                            // A body placeholder "$DocMail,12$" is rewritten to "cid:" plus this
                            // attachment's generated ContentId, so inline HTML references point to
                            // it. mbSend later marks such attachments inline.
                            msBody = StringFunctions.Replace(msBody, "$DocMail," + oDocInfo.lDocID + "$", "cid:" + ctx.ContentId, true);
                            colAttachments.Add(ctx);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Test, if an email address seems to be valid
        /// </summary>
        /// <param name="oClientinfo"></param>
        /// <param name="sEmailAddress"></param>
        /// <returns></returns>
        public static bool gbCheckEmailAddress(ClientInfo oClientinfo, string sEmailAddress)
        {
            string invalidEmailMsg;
            invalidEmailMsg = BasicFunctions.gsCheckEmailAdress(sEmailAddress);
            // An empty or null message from gsCheckEmailAdress means the address passed.
            if ((invalidEmailMsg ?? "") == "")
                return true;
            // The German template is translated first, then $1$ is replaced by the checker's
            // message, and the result is added to oErrors as an error.
            string Msg = "Folgende E-Mail-Adresse ist ungültig:$1$";
            Msg = Dictionary.gsTranslate(oClientinfo, Msg);
            Msg = StringFunctions.Replace(Msg, "$1$", invalidEmailMsg, true);
            oClientinfo.oErrors.bAdd(0, Msg, "", wfEnumErrorTypes.wfErrorTypeError);
            return false;
        }

        public static bool gbCheckEmailAddress(string sEmailAddress)
        {
            // The same check without error reporting; it returns gbCheckEmailAdress's result
            // directly.
            return BasicFunctions.gbCheckEmailAdress(sEmailAddress);
        }

        // Converts addresses to RFC compliant entries in the form alias<address>
        public string gsGetToAddresses(string sTo, string sAlias)
        {
            try
            {
                string[] saTo;
                string[] saToAlias;
                // saTo holds the split aliases and saToAlias holds the split addresses, which
                // produces the alias<address> order below.
                saTo = StringFunctions.Split(sAlias, ";");
                saToAlias = StringFunctions.Split(sTo, ";");
                int ubTo = BasicFunctions.UBound(saTo);
                int ubAlias = BasicFunctions.UBound(saToAlias);
                // Pairs entries only when both lists have the same count. For example, sTo
                // "a@x;b@y" with sAlias "A;B" gives "A<a@x>;B<b@y>". A count mismatch returns sTo
                // unchanged, and an exception returns an empty string.
                if (ubTo == ubAlias)
                {
                    sTo = string.Empty;
                    int loopTo = ubTo;
                    for (int i = 0; i <= loopTo; i++)
                        sTo = sTo + BasicFunctions.IIf((sTo ?? "") != "", ";", "") + saTo[i] + "<" + saToAlias[i] + ">";
                }
                return sTo;
            }
            catch (Exception Ex)
            {
                BasicFunctions.LogSysEvent("Error creating email alias:" + Ex.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning);
                return string.Empty;
            }
        }

        private bool mbSend(ClientInfo oClientInfo)
        {
            return mbSend(oClientInfo, string.Empty);
        }

        private bool mbSend(ClientInfo oClientInfo, string sDiskDirectory)
        {
            return mbSend(oClientInfo, sDiskDirectory, false);
        }

        private MailAddress mGetMailAddress(ClientInfo oClientInfo, string sAddress, string sDisplayName, System.Text.Encoding displayNameEncoding, bool bIgnoreInvalidMailAddress)
        {
            // The display name is cleaned by gsEncodeAlias. If it then equals the address, it is
            // dropped so the header shows the bare address.
            if (!string.IsNullOrEmpty(sDisplayName))
            {
                sDisplayName = gsEncodeAlias(oClientInfo, sDisplayName);
                if (string.Equals(sDisplayName, sAddress))
                    sDisplayName = string.Empty;
            }
            // With the flag set, a malformed address is logged and null is returned so callers
            // skip it. Without the flag, MailAddress's FormatException propagates.
            if (bIgnoreInvalidMailAddress)
            {
                try
                {
                    return new MailAddress(sAddress, sDisplayName, displayNameEncoding);
                }
                catch (Exception ex)
                {
                    oClientInfo.LogSysEvent(ex.Message);
                    return null;
                }
            }
            else
            {
                return new MailAddress(sAddress, sDisplayName, displayNameEncoding);
            }
        }

        private void mGetMailAddresses(ClientInfo oClientInfo, MailAddressCollection oAddresses, string[] asAddress, string[] asAddressAlias, bool bIgnoreInvalidMailAddresses)
        {
            // Aliases are used only when both arrays end at the same index. So "a@x;b@y" with the
            // aliases "A" gets no display names at all.
            int ubAlias = BasicFunctions.UBound(asAddressAlias);
            int ub = BasicFunctions.UBound(asAddress);
            int loopTo = ub;
            for (int i = 0; i <= loopTo; i++)
            {
                string sAddress = StringFunctions.Trim(asAddress[i]);
                string sAlias = string.Empty;
                // Blank entries are skipped, such as the one a trailing semicolon leaves behind.
                if (!string.IsNullOrEmpty(sAddress))
                {
                    if (ubAlias == ub)
                        sAlias = StringFunctions.Trim(asAddressAlias[i]);
                    var oAddress = mGetMailAddress(oClientInfo, sAddress, sAlias, System.Text.Encoding.UTF8, bIgnoreInvalidMailAddresses);
                    if (oAddress != null)
                        oAddresses.Add(oAddress);
                }
            }
        }

        private bool mbSend(ClientInfo oClientInfo, string sDiskDirectory, bool bIgnoreInvalidMailAddresses)
        {
            bool functionReturnValue = default;
            // The synchronous branch disposes msg itself; on the asynchronous branch
            // SmtpClient_OnSendAsyncCompleted disposes it.
            var msg = new MailMessage();

            // default encoding for all aspects of message
            string charset = "utf-8";
            // UTF-8 is used for the subject, the body and the display names. The charset string
            // also goes into the HTML meta tag and the alternate view's content type.
            var encoding = System.Text.Encoding.GetEncoding(charset);

            // get rid of leading aliases
            int pos = StringFunctions.InStr(1, msFrom, ";", true);
            // Only the first of several semicolon-separated senders and sender aliases is kept, so
            // "a@x;b@y" becomes "a@x". The fields are changed in place, and the instance keeps the
            // shortened values.
            if (pos > 0)
                msFrom = StringFunctions.Left(msFrom, pos - 1);
            pos = StringFunctions.InStr(1, msAliasFrom, ";", true);
            if (pos > 0)
                msAliasFrom = StringFunctions.Left(msAliasFrom, pos - 1);

            // Sender of mail (From)
            var from = mGetMailAddress(oClientInfo, sFrom, sFromAlias, System.Text.Encoding.UTF8, bIgnoreInvalidMailAddresses);
            if (from != null)
                msg.From = from;

            // Recipients (To)
            mGetMailAddresses(oClientInfo, msg.To, StringFunctions.Split(sTo, ";"), StringFunctions.Split(sToAlias, ";"), bIgnoreInvalidMailAddresses);

            // CC 
            mGetMailAddresses(oClientInfo, msg.CC, StringFunctions.Split(sCC, ";"), StringFunctions.Split(sCCAlias, ";"), bIgnoreInvalidMailAddresses);

            // BCC
            mGetMailAddresses(oClientInfo, msg.Bcc, StringFunctions.Split(sBCC, ";"), StringFunctions.Split(sBCCAlias, ";"), bIgnoreInvalidMailAddresses);

            // A message with no usable recipient goes as BCC to the sender, or to msGetEmail's
            // address when no sender could be built.
            if (msg.To.Count == 0 && msg.CC.Count == 0 && msg.Bcc.Count == 0)
            {
                if (from != null)
                {
                    msg.Bcc.Add(from);
                }
                else
                {
                    var defaultTo = mGetMailAddress(oClientInfo, msGetEmail(oClientInfo), "", System.Text.Encoding.UTF8, bIgnoreInvalidMailAddresses);
                    if (defaultTo != null)
                        msg.Bcc.Add(defaultTo);
                }
            }

            // Any importance value other than High or Low maps to Normal priority.
            switch (mlImportance)
            {
                case wfEnumImportance.High:
                    {
                        msg.Priority = System.Net.Mail.MailPriority.High;
                        break;
                    }
                case wfEnumImportance.Low:
                    {
                        msg.Priority = System.Net.Mail.MailPriority.Low;
                        break;
                    }
                default:
                    {
                        msg.Priority = System.Net.Mail.MailPriority.Normal;
                        break;
                    }
            }

            // Subject
            msg.Subject = msSubject;
            msg.SubjectEncoding = encoding;

            // Message body
            msg.BodyEncoding = encoding;

            // html body
            if (mlBodyFormat == wfEnumBodyFormat.HTML)
            {
                var body = msBody;
                // <o:p> paragraph tags are removed from the body before sending.
                body = StringFunctions.Replace(body, "<o:p>", "", true);
                body = StringFunctions.Replace(body, "</o:p>", "", true);

                // A body that does not start with <HTML, <meta or <!DOCTYPE (case-insensitive) is
                // wrapped in a minimal HTML document with a UTF-8 meta tag. For example,
                // "<p>Hi</p>" ends up inside <BODY>…</BODY>.
                if (StringFunctions.UCase(StringFunctions.Left(body, 5)) != "<HTML" && StringFunctions.LCase(StringFunctions.Left(body, 5)) != "<meta" && StringFunctions.UCase(StringFunctions.Left(body, 10)) != "<!DOCTYPE ")
                    body = "<HTML><HEAD><meta HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; CHARSET=" + charset + "\"></HEAD><BODY>" + body + "</BODY></HTML>";

                string mailoption = "tdMailDefaultProperties";
                string myquery = "UserID = 'ALL' AND PropertyName='HTMLWithoutTextBody'";

                // A global tdMailDefaultProperties switch read on every send. A missing row gives
                // the default false, which leads to the multipart layout below.
                bool bHTMLWithoutTextBody = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", mailoption, myquery, false, wfEnumDataSources.wfDataSourceGlobal);

                if (bHTMLWithoutTextBody)
                {
                    // try HTML only filled body first since some email clients (or spam filter) do not support multipart equivalent mail
                    msg.Body = body;
                    msg.IsBodyHtml = true;
                }
                else
                {
                    // plain text body as fallback
                    msg.Body = StringFunctions.gsConvertHTML2Plain(msBody);
                    msg.IsBodyHtml = false;

                    // also add HTML as alternative body - doing this results in MAPI clients to show the message as plain text
                    var contentType = new System.Net.Mime.ContentType("text/html; charset=" + charset + "; content-transfer-encoding=quoted-printable");
                    var mem = new MemoryStream(encoding.GetBytes(body));
                    var htmlView = new AlternateView(mem, "text/html");
                    htmlView.ContentType = contentType;
                    msg.AlternateViews.Add(htmlView);
                }
            }
            // plain text body
            else
            {
                msg.Body = msBody;
                msg.IsBodyHtml = false;
            }

            // default Failure / Success / Delay notification options
            msg.DeliveryNotificationOptions = (System.Net.Mail.DeliveryNotificationOptions)mlDeliveryNotificationOptions;

            // request receipt notification on reading
            if (mbDispositionNotification)
                msg.Headers.Add("Disposition-Notification-To", msg.From.ToString());

            // Not validated here; the value is added as given, inside angle brackets.
            if (!string.IsNullOrEmpty(sMessageID))
                msg.Headers.Add("message-id", "<" + sMessageID + ">");

            // Add database name in encrypted form (if setting is found)
            bool bAddDBName = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='EmailClient_AddHeader_DBName'", false, wfEnumDataSources.wfDataSourceDefault);
            // The database name and application name headers are added only when their tsSettings
            // flags are true, and the values pass through gsEncryptString first.
            if (bAddDBName)
            {
                string encryptedDBName = StringFunctions.gsEncryptString(oClientInfo.oClientProperties.get_sCurrentDatabase(false));
                msg.Headers.Add("DBName", encryptedDBName);
            }

            // Add application name in encrypted form (if setting is found)
            bool bAddAppName = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='EmailClient_AddHeader_AppName'", false, wfEnumDataSources.wfDataSourceDefault);
            if (bAddAppName)
            {
                string encryptedAppName = StringFunctions.gsEncryptString(oClientInfo.sAppName);
                msg.Headers.Add("AppName", encryptedAppName);
            }

            // Attachments
            foreach (Attachment ctx in colAttachments)
            {
                // Files ending in .ics or .vcs, and attachments typed text/calendar, are tried as
                // calendar invitations. If VCalendar parses the stream, it is sent as a
                // text/calendar alternate view with a method parameter instead of an attachment.
                if (ctx.Name.EndsWith(".ics", System.StringComparison.InvariantCultureIgnoreCase) || ctx.Name.EndsWith(".vcs", System.StringComparison.InvariantCultureIgnoreCase) || ctx.ContentType != null && ctx.ContentType.MediaType == "text/calendar")
                {
                    try
                    {
                        var cal = new VCalendar(oClientInfo, ctx.ContentStream);
                        // The rewind is needed because VCalendar has read the stream, and the
                        // alternate view or the attachment must send it from the start.
                        ctx.ContentStream.Position = 0;
                        if (cal.bInitialized)
                        {
                            var ct = new System.Net.Mime.ContentType("text/calendar");
                            var bav = new AlternateView(ctx.ContentStream, ct);
                            bav.ContentType.Parameters.Add("method", cal.Method.ToString());
                            msg.AlternateViews.Add(bav);
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        // After a parse failure the stream is rewound so the file is still
                        // attached in full.
                        ctx.ContentStream.Position = 0;
                        // ignore exceptions, just attach the file
                    }
                }

                // Attachments referenced as cid:<ContentId> in the body, such as those from
                // bAddDocuments, are marked inline so mail clients show them inside the HTML.
                if (StringFunctions.InStr(0, msBody, "cid:" + ctx.ContentId, true) > 0)
                    ctx.ContentDisposition.Inline = true;
                // Uses the quoted name parameter of the content type when there is one, otherwise
                // the URL-encoded attachment name.
                string fileName = gsGetAttachmentEncName(ctx);
                if (string.IsNullOrEmpty(fileName))
                    fileName = System.Web.HttpUtility.UrlEncode(ctx.Name);
                ctx.ContentDisposition.FileName = fileName;
                msg.Attachments.Add(ctx);
            }

            // Sending mail
            try
            {
                // Server settings load only at this point, so values set earlier by gbSetUpClient
                // or by the caller take precedence. The configuration is logged only for real SMTP
                // sends, not for pickup-directory writes.
                mGetRegistryOptions(oClientInfo, string.IsNullOrEmpty(sDiskDirectory));

                // The callback is static on ServicePointManager. It is reset before each send and
                // set again only when bAcceptAllCertificates is true, and it stays in place for
                // the process until the next reset.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = null;
                if (bAcceptAllCertificates)
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ServerCertificateVerifier.gbCustomCertValidation);

                // set up SMTP client
                var smtp = new SmtpClient(msSMTPServer, mlSMTPPort);
                smtp.Host = msSMTPServer;
                smtp.Port = mlSMTPPort;
                // The timeout is in milliseconds from glGetSyncTimeoutValue; 20 minutes gives
                // 1,200,000.
                smtp.Timeout = glGetSyncTimeoutValue(oClientInfo);

                // user authentication
                if ((msSMTPUser ?? "") != "" | (msSMTPPwd ?? "") != "" | (msSMTPDomain ?? "") != "")
                {
                    // Credentials and EnableSsl are applied only when a user, password or domain
                    // is set. Without them, bSMTPUseSSL is not applied to the client.
                    var credential = new NetworkCredential(msSMTPUser, msSMTPPwd, msSMTPDomain);
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = credential;
                    smtp.EnableSsl = mbSMTPUseSSL;
                }

                bool bSMTPSend_DisableNegotiateAndNTLM = false;
                // The general property is read only when a current database is known.
                if ((oClientInfo.oClientProperties.get_sCurrentDatabase(false) ?? "") != "")
                    bSMTPSend_DisableNegotiateAndNTLM = (dorrador.Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "SMTPSend_DisableNegotiateAndNTLM", false, 0, 0));
                if (bSMTPSend_DisableNegotiateAndNTLM)
                {
                    // https://rewind.io/blog/fix-auth-failed-negotiate-failed-not-supported-smtp-system-net-mail/
                    FieldInfo transportField = smtp.GetType().GetField("transport", BindingFlags.NonPublic | BindingFlags.Instance);
                    // Uses reflection to reach the SmtpClient's private transport object and
                    // copies the entry at index 2 of its authenticationModules array into slots 0
                    // and 1. If those private fields are absent, the null results make the next
                    // calls throw, and the send is logged as failed.
                    FieldInfo authenticationModulesField = transportField.GetValue(smtp).GetType().GetField("authenticationModules", BindingFlags.NonPublic | BindingFlags.Instance);
                    var authenticationModules = authenticationModulesField.GetValue(transportField.GetValue(smtp)) as System.Array;
                    authenticationModules.SetValue(authenticationModules.GetValue(2), 0); // NTLM
                    authenticationModules.SetValue(authenticationModules.GetValue(2), 1); // Negotiate
                }

                // Send (to file or mail)
                if (sDiskDirectory != string.Empty)
                {
                    // Pickup mode writes the message as a file into sDiskDirectory. This branch
                    // raises no events and leaves mbWasSend unchanged.
                    smtp.EnableSsl = false;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                    smtp.PickupDirectoryLocation = sDiskDirectory;
                    smtp.Send(msg);
                    functionReturnValue = true;
                }
                else
                {
                    // Handlers of the SysEMail before-event receive the MailMessage and this
                    // client in a DynamicObject and can change the message. Its return value is
                    // ignored, so they cannot cancel the send.
                    var oMailparams = new DynamicObject();
                    oMailparams.set_Prop("Mail", msg);
                    oMailparams.set_Prop("MailClient", this);
                    string sEventMsg = "";
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SysEMail", "SendEMail", "", oMailparams, ref sEventMsg);

                    // Asynchronous transfer may be allowed by preference,
                    // so there is less chance of an SMTP timeout
                    if (mbAllowAsyncTransfer && mbCheckAsyncSendActive(oClientInfo))
                    {
                        using (new SynchronizationContextSwitcher())
                        {
                            // We need a seperate Client, since the Shell gets lost in case of an asynchronous transfer
                            ClientInfo oClient = ClientLogin.goGetClientInfo(oClientInfo.sClientID, oClientInfo.sAppName);

                            // Async Send
                            var @params = new object[] { oClient, msg }; // Params for SendAsyncCompleted event interception

                            // Register callback (which is fired when async send has finished)
                            smtp.SendCompleted += new SendCompletedEventHandler(SmtpClient_OnSendAsyncCompleted);    // SendAsyncCompleted event handler for event interception
                            // SendAsync returns at once. The user state carries a separate
                            // ClientInfo for the same client ID and app, plus the message, and
                            // SmtpClient_OnSendAsyncCompleted later reports errors and disposes
                            // msg and smtp.
                            smtp.SendAsync(msg, @params);
                        }
                    }
                    else
                    {
                        // Send (default)
                        smtp.Send(msg);

                        // Raise After event on custom send method when it is done (before disabling attachment because
                        // code could use attachment)
                        string sMsg = string.Empty;
                        // The SendEMail1 after-event gets the message while its attachments are
                        // still present.
                        var oMailparams2 = new DynamicObject();
                        oMailparams2.set_Prop("Mail", msg);
                        oMailparams2.set_Prop("MailClient", this);
                        SysEvents.gbRaiseAfterEventObject(oClientInfo, "General", "SendEMail1", "", oMailparams2, ref sMsg);

                        // clean up
                        if (msg.Attachments != null)
                            msg.Attachments.Clear();
                        msg.Dispose();
                        msg = null;
                        smtp.Dispose();
                        // Here the General SendEMail after-event fires only for synchronous sends;
                        // on the async path the completion callback raises it.
                        SysEvents.gbRaiseAfterEventObject(oClientInfo, "General", "SendEMail", "", this, ref sMsg);
                    }

                    sEventMsg = "";
                    // This fires right after SendAsync returns, so on the async path it can run
                    // before delivery finishes. On the synchronous path, the message in
                    // oMailparams has already been disposed.
                    SysEvents.gbRaiseAfterEventObject(oClientInfo, "SysEMail", "SendEMail", "", oMailparams, ref sEventMsg);

                    mbWasSend = true;
                    // On the async path, true and mbWasSend are set before the delivery outcome is
                    // known.
                    functionReturnValue = true;
                }
            }
            catch (SmtpFailedRecipientException ex)
            {
                // Failed SMTP-Sending
                string sSubject = this.sSubject + StringFunctions.vbCrLf();
                // The log entry shows the subject, then the character code of each subject
                // character separated by spaces, which reveals exactly which characters it holds.
                int lLen = StringFunctions.Len(this.sSubject);
                for (int i = 1, loopTo = lLen; i <= loopTo; i++)
                    sSubject = sSubject + StringFunctions.Asc(StringFunctions.Mid(this.sSubject, i, 1)) + " ";
                sSubject = sSubject + StringFunctions.vbCrLf();
                oClientInfo.oErrors.bAdd(ex.Message);
                oClientInfo.LogSysEvent("Error sending email(1): " + StringFunctions.vbCrLf() + sSubject + ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            catch (SmtpException ex)
            {
                string sSubject = this.sSubject + StringFunctions.vbCrLf();
                int lLen = StringFunctions.Len(this.sSubject);
                for (int i = 1, loopTo1 = lLen; i <= loopTo1; i++)
                    sSubject = sSubject + StringFunctions.Asc(StringFunctions.Mid(this.sSubject, i, 1)) + " ";
                sSubject = sSubject + StringFunctions.vbCrLf();
                oClientInfo.oErrors.bAdd(ex.Message);
                // Inner IOException, WebException and SocketException messages are each added to
                // oErrors as separate entries, so the underlying network cause shows up as well.
                if (ex.InnerException != null && ex.InnerException is IOException)
                {
                    var ex2 = (IOException)ex.InnerException;
                    oClientInfo.oErrors.bAdd(ex2.Message);
                }
                if (ex.InnerException != null && ex.InnerException is WebException)
                {
                    var ex3 = (WebException)ex.InnerException;
                    oClientInfo.oErrors.bAdd(ex3.Message);
                    if (ex3.InnerException != null && ex3.InnerException is System.Net.Sockets.SocketException)
                    {
                        var exSocketException = (System.Net.Sockets.SocketException)ex3.InnerException;
                        oClientInfo.oErrors.bAdd(exSocketException.Message);
                    }
                }
                oClientInfo.LogSysEvent("Error sending email(2): " + StringFunctions.vbCrLf() + sSubject + ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            catch (Exception ex)
            {

                // Other Exceptions
                string sSubject = this.sSubject + StringFunctions.vbCrLf();
                int lLen = StringFunctions.Len(this.sSubject);
                for (int i = 1, loopTo2 = lLen; i <= loopTo2; i++)
                    sSubject = sSubject + StringFunctions.Asc(StringFunctions.Mid(this.sSubject, i, 1)) + " ";
                sSubject = sSubject + StringFunctions.vbCrLf();
                oClientInfo.oErrors.bAdd(ex.Message);
                oClientInfo.LogSysEvent("Error sending email(3): " + StringFunctions.vbCrLf() + sSubject + ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            // True only after a pickup-directory write or a completed SMTP hand-off; any exception
            // leaves it false.
            return functionReturnValue;
        }

        protected void mGetRegistryOptions(ClientInfo oClientInfo, bool bLogUsedMailConfig)
        {
            // Load options
            if ((sSMTPServer ?? "") == "")
            {
                // SysOptions are read only when no server is set yet; a missing SMTPServer option
                // falls back to localhost.
                sSMTPServer = SysOptions.get_sOption("SMTPServer", oClientInfo.sAppName);
                if ((sSMTPServer ?? "") == "")
                    sSMTPServer = "localhost";
                // The user, password, domain and SSL options are read only when all three
                // credentials are empty. One credential set by the caller therefore blocks all
                // four options, SSL included.
                if ((sSMTPUser ?? "") == "" & (sSMTPPwd ?? "") == "" & (sSMTPDomain ?? "") == "")
                {
                    sSMTPUser = SysOptions.get_sOption("SMTPUser", oClientInfo.sAppName);
                    sSMTPPwd = SysOptions.get_sOption("SMTPPwd", oClientInfo.sAppName);
                    sSMTPDomain = SysOptions.get_sOption("SMTPDomain", oClientInfo.sAppName);
                    bSMTPUseSSL = DataTypeFunctions.gbCBool(SysOptions.get_sOption("SMTPUseSSL", oClientInfo.sAppName));
                }
            }
            if (lSMTPPort == 0)
            {
                // A port of 0 takes the SMTPPort option, and if that is also 0, port 25.
                lSMTPPort = DataTypeFunctions.glCInt(SysOptions.get_sOption("SMTPPort", oClientInfo.sAppName));
                if (lSMTPPort == 0)
                    lSMTPPort = 25;
            }

            if (bLogUsedMailConfig)
            {
                if ((oClientInfo.oClientProperties.get_sCurrentDatabase(false) ?? "") != "")
                {
                    // Logging needs a current database and the global LogUsedMailConfig property.
                    if (DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties", "UserID='ALL' AND PropertyName='LogUsedMailConfig'", false, wfEnumDataSources.wfDataSourceGlobal))
                    {
                        string sLogPassword = string.Empty;
                        // Even with LogUsedMailPassword on, only asterisks are logged, and only
                        // when a password exists.
                        if (DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties", "UserID='ALL' AND PropertyName='LogUsedMailPassword'", false, wfEnumDataSources.wfDataSourceGlobal))
                            sLogPassword = "PWD:" + (string.IsNullOrEmpty(sSMTPPwd) ? "" : "********") + StringFunctions.vbCrLf();

                        oClientInfo.LogSysEvent("Used EMail configuration:" + sFrom + StringFunctions.vbCrLf() + "Server:" + sSMTPServer + StringFunctions.vbCrLf() + "Port:" + lSMTPPort + StringFunctions.vbCrLf()
                                                  + "User:" + sSMTPUser + StringFunctions.vbCrLf() + sLogPassword + "SSL:" + bSMTPUseSSL + StringFunctions.vbCrLf() + "Domain:" + sSMTPDomain, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                    }
                }
            }
        }

        public static string gsGetTokenForApplication(string sClientId, string sUserName, string sPassword, string[] scopes)
        {
            // Returns null without contacting the service when the client ID, user name or
            // password is empty.
            if (string.IsNullOrEmpty(sClientId) || string.IsNullOrEmpty(sUserName) || string.IsNullOrEmpty(sPassword))
                return null;

            IPublicClientApplication pca;

            // Builds an MSAL public client for the multi-tenant Azure AD authority with authority
            // validation on. It gets a token through the username/password flow and blocks on the
            // async call; a failure throws to the caller.
            pca = PublicClientApplicationBuilder.Create(sClientId).WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs, true).Build();
            var result = pca.AcquireTokenByUsernamePassword(scopes, sUserName, new NetworkCredential("", sPassword).SecurePassword).ExecuteAsync().GetAwaiter().GetResult();
            // The token goes into the SASL XOAUTH2 string user=<name>, \x01, auth=Bearer <token>,
            // \x01\x01, encoded as ASCII and then Base64. This overload requests a new token on
            // every call.
            string accessToken = string.Format("user={0}{1}auth=Bearer {2}{1}{1}", sUserName, '\x1', result.AccessToken);
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(accessToken));
        }

        public static string gsGetTokenForApplication(ClientInfo oClientInfo, int lFolderID, string sClientId, string sUserName, string sPassword, string[] scopes)
        {
            if (string.IsNullOrEmpty(sClientId) || string.IsNullOrEmpty(sUserName) || string.IsNullOrEmpty(sPassword))
                return null;

            // Cached tokens live in tsTempGeneral, one row per TempType MailAccessToken, current
            // user and folder ID. Text1 holds the token and Date1 its expiry.
            var qp = new QueryParams();
            qp.AddParamString("TempType", "MailAccessToken");
            qp.AddParamString("User", oClientInfo.oClientProperties.sCurrentUser);
            qp.AddParamInt("MainID", lFolderID);
            string sQuery = "TempType=@TempType AND UserInitials=@User AND MainID=@MainID";

            var rs = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, "Text1,Date1", "tsTempGeneral", sQuery, qp, "", "", wfEnumDataSources.wfDataSourceGlobal);
            DateTime dtExpires = DateTime.MinValue;
            string AccessToken = string.Empty;
            if (!rs.EOF)
            {
                AccessToken = rs[0].sValue;
                dtExpires = rs[1].dtValue;
            }

            // A new token is requested when none is stored or the stored expiry is less than 10
            // seconds after UtcNow. A missing row leaves dtExpires at MinValue, which always
            // triggers a request.
            if (DateTime.Compare(dtExpires, DateTime.UtcNow.AddSeconds(10)) < 0 || string.IsNullOrEmpty(AccessToken))
            {
                // We need a new token
                var pca = PublicClientApplicationBuilder.Create(sClientId).WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs, true).Build();
                var result = pca.AcquireTokenByUsernamePassword(scopes, sUserName, new NetworkCredential("", sPassword).SecurePassword).ExecuteAsync().GetAwaiter().GetResult();

                // We store the token in the client's DB
                AccessToken = result.AccessToken;
                // ExpiresOn.DateTime drops the offset, and later calls compare the stored value
                // against UtcNow.
                dtExpires = result.ExpiresOn.DateTime;
                // Date1 is added after the lookup, so one parameter set serves the key filter, the
                // update and the insert.
                qp.AddParamDateTime("Date1", dtExpires);
                // Updates the expiry when the row exists and inserts the row otherwise. The token
                // text is then written as a memo in both cases.
                if (DataMethods.gbDBExistsPQ(oClientInfo, "MainID", "tsTempGeneral", sQuery, qp, wfEnumDataSources.wfDataSourceGlobal))
                    DataMethods2.glDBUpdatePQ(oClientInfo, "tsTempGeneral", "Date1=@Date1", sQuery, qp);
                else
                {
                    string sQueryInsert = "INSERT INTO tsTempGeneral(TempType,UserInitials,MainID,Date1) VALUES (@TempType,@User,@MainID,@Date1)";
                    DataMethods2.glDBExecutePQ(oClientInfo, sQueryInsert, qp);
                }
                DataMethods2.gbUpdateMemoPQ(oClientInfo, "tsTempGeneral", "Text1", AccessToken, sQuery, qp);
            }

            // Same XOAUTH2 packing as the other overload, using the cached or newly fetched token.
            string accessToken = string.Format("user={0}{1}auth=Bearer {2}{1}{1}", sUserName, '\x1', AccessToken);
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(accessToken));
        }

        private void mSignMessage(ClientInfo oClientInfo, MailMessage Msg)
        {
            // Signing needs a certificate ID above 0 and a non-empty password; otherwise the
            // message is left unchanged.
            if (lMailSignCertificate > 0 && !string.IsNullOrEmpty(sCertificatePwd))
            {
                var cert = MailCertificates.goGetX509Certificate2(oClientInfo, lMailSignCertificate, sCertificatePwd);
                if (cert != null)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("Content-Type: text/html; charset=\"iso-8859-1\"");
                    sb.AppendLine("Content-Transfer-Encoding: 7bit");
                    sb.AppendLine(Msg.Body);
                    // The body is prefixed with MIME headers declaring ISO-8859-1 HTML in 7bit,
                    // and the whole text is converted to ASCII bytes for signing.
                    byte[] encodedMessage = Encoding.ASCII.GetBytes(sb.ToString());
                    var signedCms = new SignedCms(SubjectIdentifierType.IssuerAndSerialNumber, new ContentInfo(encodedMessage));
                    var sign = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert);
                    // ComputeSignature builds a CMS signature identified by issuer and serial
                    // number. The encoded CMS blob replaces the body as an alternate view, and
                    // Msg.Body is cleared.
                    signedCms.ComputeSignature(sign);
                    var signedMsg = new MemoryStream(signedCms.Encode());
                    var signedAV = new AlternateView(signedMsg, "multipart/signed; smime-type=signed-data;name=smime.p7s");
                    Msg.Body = null;
                    Msg.AlternateViews.Add(signedAV);
                }
            }
        }

        public string gsGetAttachmentEncName(Attachment oAttachment)
        {
            string sFileName = string.Empty;
            try
            {
                if (oAttachment == null) return sFileName;
                // ContentType.ToString() yields text such as application/pdf; name="report.pdf".
                string sContentType = oAttachment.ContentType.ToString();
                if (sContentType == string.Empty) return sFileName;
                // Keeps everything after the first "name=". If that text is absent, IndexOf
                // returns -1 and the cut starts at index 4.
                int i = sContentType.IndexOf("name=");
                sContentType = sContentType.Substring(i + 5);

                // first char must be a "
                string QuotaChar = StringFunctions.Chr(34);
                // The remainder must start and end with a double quote. For example, "report.pdf"
                // in quotes yields report.pdf, while an unquoted name returns empty, so mbSend
                // URL-encodes Name instead.
                if (!(sContentType.StartsWith(QuotaChar.ToString()) & sContentType.EndsWith(QuotaChar.ToString())))
                {
                    return string.Empty;
                }
                sContentType = sContentType.Remove(0, 1);
                sContentType = sContentType.Remove(sContentType.Length - 1);
                sFileName = sContentType;
            }
            catch (Exception ex)
            {
            }

            // Empty when the attachment is null, has no quoted name, or parsing throws.
            return sFileName;
        }

        // Get sync timeout value from DB (if setting is not found the program default 20 minutes is used)
        public int glGetSyncTimeoutValue(ClientInfo oClientInfo)
        {
            int glSyncTimeoutDefault;
            try
            {
                // A stored 5 becomes 300,000 ms; 0, a negative value or a missing row uses the
                // 20-minute constant.
                glSyncTimeoutDefault = DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties", "UserID = 'ALL' AND PropertyName='DefaultOutgoingSyncTransferTimeout'", 0, wfEnumDataSources.wfDataSourceGlobal);

                // Prüfen, ob die Option datenbankseitig gesetzt wurde, wenn nicht dann Default-Option einsetzen.
                if (glSyncTimeoutDefault <= 0)
                    glSyncTimeoutDefault = lSyncTransferTimeoutDefault;

                // Wert umrechnen, ist in Millisekunden anzugeben.
                glSyncTimeoutDefault = glSyncTimeoutDefault * 60000;
            }
            catch (Exception ex)
            {
                glSyncTimeoutDefault = 1200000; // 20 Minuten ist default Timeout-Wert.                    
            }
            return glSyncTimeoutDefault;
        }

        // Check, if async send should be used
        protected bool mbCheckAsyncSendActive(ClientInfo oClientInfo)
        {
            try
            {
                // Async sending needs both bAllowAsyncTransfer and this global
                // DefaultOutgoingAsyncTransfer property; a failed lookup counts as off.
                return DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties", "UserID = 'ALL' AND PropertyName='DefaultOutgoingAsyncTransfer'", false, wfEnumDataSources.wfDataSourceGlobal);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        // Event handler for asynchronous post send processes
        private void SmtpClient_OnSendAsyncCompleted(object sender, AsyncCompletedEventArgs e)
        {
            string sBody = string.Empty;
            string sMsg = string.Empty;
            int index;
            // UserState is the object array built in mbSend: index 0 holds the separate ClientInfo
            // and index 1 the MailMessage.
            var arrUserData = (Array)e.UserState;

            // Get original params
            var oClient = (ClientInfo)arrUserData.GetValue(0);
            var msg = (MailMessage)arrUserData.GetValue(1);

            if (e.Cancelled)
            {
                sBody = msg.Subject + StringFunctions.vbCrLf();
                // The first line uses the message's subject, while the character codes come from
                // this instance's sSubject.
                int lLen = StringFunctions.Len(sSubject);
                for (index = 1; index <= lLen; index++)
                    sBody = sBody + StringFunctions.Asc(StringFunctions.Mid(sSubject, index, 1)) + " ";
                oClient.LogSysEvent("Error sending email async: " + StringFunctions.vbCrLf() + sBody + StringFunctions.vbCrLf() + "Async send was cancelled.");
            }

            if (e.Error != null)
            {
                sBody = msg.Subject + StringFunctions.vbCrLf();
                int lLen = StringFunctions.Len(sSubject);
                for (index = 1; index <= lLen; index++)
                    sBody = sBody + StringFunctions.Asc(StringFunctions.Mid(sSubject, index, 1)) + " ";
                // The error goes to oErrors of the separate ClientInfo, not of the client that
                // started the send.
                oClient.oErrors.bAdd(e.Error.Message);
                sBody = sBody + StringFunctions.vbCrLf() + e.Error.ToString();
                sBody = sBody + StringFunctions.vbCrLf() + e.Error.Message;
                if (e.Error.InnerException != null)
                    sBody = sBody + StringFunctions.vbCrLf() + e.Error.InnerException.Message;
                oClient.LogSysEvent("Error sending email async: " + StringFunctions.vbCrLf() + sBody);

                string sTaskText = Dictionary.gsTranslate(oClient, "Betreff") + ": " + msg.Subject + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClient, "Fehler") + ": " + e.Error.Message;
                // A failed async send also becomes a task for that client's current user, holding
                // the translated labels, the subject and the error text.
                CreateTask(oClient, sTaskText);
            }

            // Clean up
            if (msg.Attachments != null)
                msg.Attachments.Clear();
            msg.Dispose();
            msg = null;
            // sender is the SmtpClient that raised SendCompleted. It is disposed here because
            // mbSend does not dispose it on the async path.
            var smtp = (SmtpClient)sender;
            smtp.Dispose();

            // The General SendEMail after-event for the async path, raised on the separate client
            // after cleanup whether or not the send succeeded.
            SysEvents.gbRaiseAfterEventObject(oClient, "General", "SendEMail", "", this, ref sMsg);
        }

        public static void CreateTask(ClientInfo oClientInfo, string sTaskText)
        {
            // Builds the INSERT from literal values: the next tsTasks record ID, a translated
            // description, the current user as assignee and creator, and the current local time as
            // task, due and creation date. Text values pass through gsStr2Sql.
            string sqlInsertTests = "INSERT INTO tsTasks (TaskID, TaskDesc, UserName, CreatorName, TaskDate, " + "TaskText, TaskDueDate, CreationDate)  VALUES(" + RecordID.glGetNextRecordID(oClientInfo, "tsTasks") + "," + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Fehler bei Mailversand")) + "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," + DataTools.gsDateTime2Sql(System.DateTime.Now) + "," + DataTools.gsStr2Sql(sTaskText) + "," + DataTools.gsDateTime2Sql(System.DateTime.Now) + ", " + DataTools.gsDateTime2Sql(System.DateTime.Now) + ") ";
            DataMethods2.glDBExecute(oClientInfo, sqlInsertTests);
        }

        private bool bInitMsg()
        {
            // Creates the attachment collection if it is missing but does not clear existing
            // attachments or address fields. The method always returns true.
            if (mcolAttachments == null)
                mcolAttachments = new Collection();
            bool functionReturnValue = true;
            mbWasSend = false;
            return functionReturnValue;
        }

        public string sSubject
        {
            get
            {
                return msSubject;
            }

            set
            {
                msSubject = value;
            }
        }

        public string sFrom
        {
            get
            {
                return msFrom;
            }

            set
            {
                // The setter keeps only the first entry, so "a@x;b@y" stores "a@x". mbSend repeats
                // this for values written directly to msFrom.
                int pos = StringFunctions.InStr(1, value, ";", true);
                if (pos > 0)
                    value = StringFunctions.Left(value, pos - 1);
                msFrom = value;
            }
        }

        public string sTo
        {
            get
            {
                return msTo;
            }

            set
            {
                msTo = value;
            }
        }

        public string sCC
        {
            get
            {
                return msCC;
            }

            set
            {
                msCC = value;
            }
        }

        public string sBCC
        {
            get
            {
                return msBCC;
            }

            set
            {
                msBCC = value;
            }
        }

        public string sBody
        {
            get
            {
                return msBody;
            }

            set
            {
                msBody = value;
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool _bIgnoreInvalidMailAddresses;

        public bool bIgnoreInvalidMailAddresses
        {
            get
            {
                return _bIgnoreInvalidMailAddresses;
            }

            set
            {
                _bIgnoreInvalidMailAddresses = value;
            }
        }

        public wfEnumBodyFormat lMailFormat
        {
            get
            {
                return mlBodyFormat;
            }

            set
            {
                mlBodyFormat = value;
            }
        }

        public wfEnumImportance lImportance
        {
            get
            {
                return mlImportance;
            }

            set
            {
                mlImportance = value;
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int _lMailSignCertificate;

        /// <summary>
        /// mSignMessage hands this ID to MailCertificates.goGetX509Certificate2; 0 or less turns
        /// signing off.
        /// </summary>
        public int lMailSignCertificate
        {
            get
            {
                return _lMailSignCertificate;
            }

            set
            {
                _lMailSignCertificate = value;
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _sCertificatePwd;

        public string sCertificatePwd
        {
            get
            {
                return _sCertificatePwd;
            }

            set
            {
                _sCertificatePwd = value;
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool _bEncryptMessage;

        public bool bEncryptMessage
        {
            get
            {
                return _bEncryptMessage;
            }

            set
            {
                _bEncryptMessage = value;
            }
        }

        public int lMailID
        {
            get
            {
                return mlMailID;
            }

            set
            {
                mlMailID = value;
            }
        }

        public bool bUseSupportAddress
        {
            get
            {
                return mbUseSupportAddress;
            }

            set
            {
                mbUseSupportAddress = value;
            }
        }

        public bool bUseUserAccountAddress
        {
            get
            {
                return mbUseUserAccountAddress;
            }

            set
            {
                mbUseUserAccountAddress = value;
            }
        }

        public string sFromAlias
        {
            get
            {
                return msAliasFrom;
            }

            set
            {
                msAliasFrom = value;
            }
        }

        public string sToAlias
        {
            get
            {
                return msAliasTo;
            }

            set
            {
                msAliasTo = value;
            }
        }

        public string sCCAlias
        {
            get
            {
                return msAliasCC;
            }

            set
            {
                msAliasCC = value;
            }
        }

        public string sBCCAlias
        {
            get
            {
                return msAliasBCC;
            }

            set
            {
                msAliasBCC = value;
            }
        }

        public int lAddressID
        {
            get
            {
                return mlAddressID;
            }

            set
            {
                mlAddressID = value;
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int _lFolder;

        public int lFolder
        {
            get
            {
                return _lFolder;
            }

            set
            {
                _lFolder = value;
            }
        }

        public Collection colAttachments
        {
            get
            {
                // Created on first access, so this never returns null, and bAttachFile and
                // bAddDocuments can add to it before bInitMsg has run.
                if (mcolAttachments == null)
                    mcolAttachments = new Collection();
                return mcolAttachments;
            }
        }



        public bool bDispositionNotification
        {
            set
            {
                mbDispositionNotification = value;
            }

            get
            {
                return mbDispositionNotification;
            }
        }



        /// <summary>
        /// Write-only. true ORs OnSuccess (1) into the mask and false clears it with a complemented
        /// mask. For example, setting OnSuccess and then OnFailure gives 1 | 2 = 3.
        /// </summary>
        public bool bDeliveryNotificationOnSuccess
        {
            set
            {
                if (value)
                {
                    mlDeliveryNotificationOptions = mlDeliveryNotificationOptions | (int)System.Net.Mail.DeliveryNotificationOptions.OnSuccess;
                }
                else
                {
                    unchecked
                    {
                        mlDeliveryNotificationOptions = mlDeliveryNotificationOptions & ~(int)System.Net.Mail.DeliveryNotificationOptions.OnSuccess;
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern for the Delay flag (4).
        /// </summary>
        public bool bDeliveryNotificationDelay
        {
            set
            {
                if (value)
                {
                    mlDeliveryNotificationOptions = mlDeliveryNotificationOptions | (int)System.Net.Mail.DeliveryNotificationOptions.Delay;
                }
                else
                {
                    unchecked
                    {
                        mlDeliveryNotificationOptions = mlDeliveryNotificationOptions & ~(int)System.Net.Mail.DeliveryNotificationOptions.Delay;
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern for the OnFailure flag (2).
        /// </summary>
        public bool bDeliveryNotificationOnFailure
        {
            set
            {
                if (value)
                {
                    mlDeliveryNotificationOptions = mlDeliveryNotificationOptions | (int)System.Net.Mail.DeliveryNotificationOptions.OnFailure;
                }
                else
                {
                    unchecked
                    {
                        mlDeliveryNotificationOptions = mlDeliveryNotificationOptions & ~(int)System.Net.Mail.DeliveryNotificationOptions.OnFailure;
                    }
                }
            }
        }

        // SMTP

        public string sSMTPUser
        {
            get
            {
                return msSMTPUser;
            }

            set
            {
                msSMTPUser = value;
            }
        }

        public string sClientId
        {
            get
            {
                return msClientId;
            }

            set
            {
                msClientId = value;
            }
        }

        public bool bAuthMethod
        {
            get
            {
                return mbAuthMethod;
            }

            set
            {
                mbAuthMethod = value;
            }
        }

        public string sSMTPPwd
        {
            get
            {
                return msSMTPPwd;
            }

            set
            {
                msSMTPPwd = value;
            }
        }

        public string sSMTPDomain
        {
            get
            {
                return msSMTPDomain;
            }

            set
            {
                msSMTPDomain = value;
            }
        }

        public string sSMTPServer
        {
            get
            {
                return msSMTPServer;
            }

            set
            {
                msSMTPServer = value;
            }
        }

        public int lSMTPPort
        {
            get
            {
                return mlSMTPPort;
            }

            set
            {
                mlSMTPPort = value;
            }
        }

        public bool bSMTPUseSSL
        {
            get
            {
                return mbSMTPUseSSL;
            }

            set
            {
                mbSMTPUseSSL = value;
            }
        }

        public bool bAllowAsyncTransfer
        {
            get
            {
                return mbAllowAsyncTransfer;
            }

            set
            {
                mbAllowAsyncTransfer = value;
            }
        }

        public bool gbSetUpClient(ClientInfo oClientInfo, string sEMailSender)
        {
            string sCurrentUser = oClientInfo.oClientProperties.sCurrentUser;
            string sFolderSender = null;

            // Looks up the outgoing folder for the current user and sender, both passed by ref. If
            // none is found, the lookup is repeated with the user's default address.
            int lFolderId = FolderFunctions.glGetOutgoingFolder(oClientInfo, ref sCurrentUser, ref sEMailSender, ref sFolderSender);
            if (lFolderId == 0)
            {
                sEMailSender = EMailAddress.GetDefaultEMail(oClientInfo, sCurrentUser);
                sFolderSender = null;
                lFolderId = FolderFunctions.glGetOutgoingFolder(oClientInfo, ref sCurrentUser, ref sEMailSender, ref sFolderSender);
            }
            // A folder ID of 0 is passed on as well, and the overload then relies on the global
            // defaults.
            return gbSetUpClient(oClientInfo, lFolderId);
        }

        public bool gbSetUpClient(ClientInfo oClientInfo, int lFolderId)
        {
            Recordset rst;
            string sPropertyName;

            if (lFolderId != 0)
            {
                // Reads name/value rows only for a folder of type mfOutgoing; property names not
                // listed below are ignored.
                rst = DataMethods.grsGetDBRecordset(oClientInfo, "tdMailFolderProperties.*", "tdMailFolderProperties INNER JOIN tdMailFolders on tdMailFolders.MailFolderID = tdMailFolderProperties.MailFolderID", "MailFolderType='mfOutgoing' AND tdMailFolderProperties.MailFolderID=" + lFolderId, "", "", wfEnumDataSources.wfDataSourceGlobal);
                // lFolder is set even when no rows match.
                lFolder = lFolderId;

                for (; !rst.EOF; rst.MoveNext())
                {
                    sPropertyName = rst["PropertyName"].sValue;
                    switch (sPropertyName)
                    {
                        case "EMail":
                            {
                                sSender = rst["PropertyValue"].sValue;
                                break;
                            }

                        case "Server":
                            {
                                sSMTPServer = rst["PropertyValue"].sValue;
                                break;
                            }

                        case "Port":
                            {
                                lSMTPPort = rst["PropertyValue"].lValue;
                                break;
                            }

                        case "User":
                            {
                                sSMTPUser = rst["PropertyValue"].sValue;
                                break;
                            }

                        case "PWD":
                            {
                                // The password does not come from the row's value; it is decrypted
                                // separately by folder ID.
                                sSMTPPwd = PasswordHandler.gsGetDecryptedPasswordEncryptTable(oClientInfo, lFolderId, true);
                                break;
                            }

                        case "Domain":
                            {
                                sSMTPDomain = rst["PropertyValue"].sValue;
                                break;
                            }

                        case "UseSSL":
                            {
                                bSMTPUseSSL = rst["PropertyValue"].bValue;
                                break;
                            }

                        case "IMAP_AcceptAllCert":
                            {
                                bAcceptAllCertificates = rst["PropertyValue"].bValue;
                                break;
                            }

                        case "Client":
                            {
                                sClientId = rst["PropertyValue"].sValue;
                                break;
                            }

                        case "AuthMethod":
                            {
                                bAuthMethod = rst["PropertyValue"].bValue;
                                break;
                            }
                    }
                }
            }


            // if no folder is defined by user (is vbNullString) or the settings in table tdMaildFolders were empty
            // then use general settings; else folder settings have priority
            if (string.IsNullOrEmpty(sSMTPServer))
            {
                // Defaults load only when neither the folder nor an earlier setting supplied a
                // server, and only when DefaultOutgoingServer is configured. Every ALL-user row is
                // then applied and lFolder becomes 0.
                if (!string.IsNullOrEmpty(DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties", "UserID = 'ALL' AND PropertyName='DefaultOutgoingServer'", "", wfEnumDataSources.wfDataSourceGlobal)))
                {
                    rst = DataMethods.grsGetDBRecordset(oClientInfo, "PropertyName,PropertyValue", "tdMailDefaultProperties", "UserID='ALL'", "", "", wfEnumDataSources.wfDataSourceGlobal);
                    lFolder = 0;
                    for (; !rst.EOF; rst.MoveNext())
                    {
                        sPropertyName = rst["PropertyName"].sValue;
                        switch (sPropertyName)
                        {
                            case "DefaultOutgoingEMail":
                                {
                                    sSender = rst["PropertyValue"].sValue;
                                    break;
                                }

                            case "DefaultOutgoingPort":
                                {
                                    lSMTPPort = rst["PropertyValue"].lValue;
                                    break;
                                }

                            case "DefaultOutgoingUser":
                                {
                                    sSMTPUser = rst["PropertyValue"].sValue;
                                    break;
                                }

                            case "DefaultOutgoingDefaultPWD":
                                {
                                    // Decrypts the stored value of this same row, located by its
                                    // property name.
                                    sSMTPPwd = PasswordHandler.gsGetDecryptedPasswordEncryptDBEntry(oClientInfo, "tdMailDefaultProperties", "PropertyValue", "UserID='ALL' AND PropertyName=" + rst["PropertyName"].sValue.gs2Sql());
                                    break;
                                }

                            case "DefaultOutgoingDomaine":
                                {
                                    sSMTPDomain = rst["PropertyValue"].sValue;
                                    break;
                                }

                            case "DefaultOutgoingServer":
                                {
                                    sSMTPServer = rst["PropertyValue"].sValue;
                                    break;
                                }

                            case "DefaultOutgoingUseSSL":
                                {
                                    bSMTPUseSSL = rst["PropertyValue"].bValue;
                                    break;
                                }

                            case "IMAP_AcceptAllCert":
                                {
                                    bAcceptAllCertificates = rst["PropertyValue"].bValue;
                                    break;
                                }

                            case "Client":
                                {
                                    sClientId = rst["PropertyValue"].sValue;
                                    break;
                                }

                            case "AuthMethod":
                                {
                                    bAuthMethod = rst["PropertyValue"].bValue;
                                    break;
                                }
                        }
                    }
                }
            }

            // Global settings allways superior
            if (bAcceptAllCertificates == false)
                bAcceptAllCertificates = dorrador.Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "SMTPSend_NoCertCheck", false, 0, 0);

            // Always returns true. The general SMTPSend_NoCertCheck property can only turn
            // certificate acceptance on, never off.
            return true;
        }

        public string gsEncodeAlias(ClientInfo oClientInfo, string sAlias)
        {
            // A NoMailAliasReplace setting of "-1" turns the replacement off.
            if (Settings.gsGetSetting(oClientInfo, "NoMailAliasReplace", "") == "-1")
                return sAlias;
            // Commas, semicolons and colons become dots, so "Doe, John" becomes "Doe. John".
            // Semicolons split the lists in this class, and commas and colons are delimiters in
            // address headers.
            sAlias = StringFunctions.Replace(sAlias, ",", ".", true);
            sAlias = StringFunctions.Replace(sAlias, ";", ".", true);
            sAlias = StringFunctions.Replace(sAlias, ":", ".", true);
            return sAlias;
        }

        /// <summary>
        /// Check if all recipient certificates are valid.
        /// See for details http://www.techrepublic.com/blog/microsoft-office/enterprise-it-using-certificates-for-e-mail-encryption-and-digital-signatures/3723
        /// </summary>
        /// <returns></returns>
        private bool mbValidateRecipientCertificates()
        {
            var ch = new X509Chain();
            // One chain object serves every recipient, with online revocation checks and up to one
            // minute per URL retrieval.
            ch.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            ch.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromMinutes(1);
            foreach (var cert in Recipients)
            {
                // Check if cert is valid
                if (ch.Build(cert) == false)
                    return false;

                // Check if cert is valid for encryption
                foreach (var ext in cert.Extensions)
                {
                    if (ext is X509KeyUsageExtension)
                    {
                        var keyUsage = (X509KeyUsageExtension)ext;
                        // A certificate that has a key-usage extension must allow data or key
                        // encipherment. Certificates without that extension pass this test.
                        if ((keyUsage.KeyUsages & (X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment)) == 0)
                            return false;
                    }
                }
            }
            // Also true for an empty list.
            return true;
        }

        private static string msGetEmailFromCert(X509Certificate2 cert)
        {

            // Get Mail Address from Cert

            // See http://www.pkisolutions.com/signing-and-encrypting-emails-in-outlook-with-certificates-from-certificate-authority/
            // We try to get the email address from the subject name

            string name = cert.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines);
            // Splitting on the characters \r and \n leaves empty entries between lines, and these
            // simply fail the prefix test.
            string[] names = name.Split("\r\n".ToCharArray());
            foreach (string prop in names)
            {
                // The test is case-insensitive through ToUpper, so "e=" matches too. The method
                // returns the text after the first E= entry, or null if there is none.
                if (prop.ToUpper().StartsWith("E="))
                    return prop.Substring("E=".Length);
            }
            return null;
        }
    }
}
