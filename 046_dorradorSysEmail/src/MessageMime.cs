/*
 * Turns a raw MIME message, given as text or bytes, into an EMail object and, through gbSaveMail,
 * stores it with gbSaveInfo unless a stored copy is found. Each public entry resets moMail and
 * moClientInfo and calls mbParseMail, which either accepts the MessageMimeRebex result or runs its
 * own parser: choose a header charset, re-decode when header text fails a Chr/Asc round trip, read
 * content type, Message-ID and date, check for duplicates, then read addresses, subject and body.
 * mbParseTag only accepts tags before mlStartBody, so each re-decode must refresh mlStartBody and
 * sMailHeader first.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Tools;
using static dorrador.Sys.Data.PublicEnums;
using static dorrador.Sys.Tools.DataTypeFunctions;

namespace dorrador.Sys.Email
{
    public class MessageMime
    {
        /// <summary>
        /// Client context for database lookups and logging. Every public entry point assigns it
        /// before parsing, because the private helpers and the nested parse in mSetBody all reach
        /// it through this field.
        /// </summary>
        private ClientInfo moClientInfo;
        /// <summary>
        /// Mail being built. Each public entry point creates a fresh instance, so one MessageMime
        /// object holds the state of only the most recent parse; every private m* helper reads and
        /// writes this object.
        /// </summary>
        private EMail moMail;
        /// <summary>
        /// Set by mbParseMail when duplicate detection finds a stored copy, or when that detection
        /// throws. gbSaveMail then hands back mlMailExists and skips saving. Every entry point
        /// resets it to false before parsing.
        /// </summary>
        public bool bExistingMail = false;
        /// <summary>
        /// Caller-set switch; duplicate detection in mbParseMail runs only while this is true, in
        /// both the MessageMimeRebex path and the fallback parser. It defaults to false, so a fresh
        /// instance never queries tdMailInfos for existing copies.
        /// </summary>
        public bool bCheckExists;

        /// <summary>
        /// Cache of known mails handed to moMail.mlCheckPrefetchedMails and mlCheckExists. The
        /// fallback parser consults it only when lPrefetchedFolderID is positive and equals the
        /// folder of the mail being parsed; otherwise it queries the database.
        /// </summary>
        public Dictionary<string, int> oPrefetchedMails = null;
        public int lPrefetchedFolderID = 0;

        /// <summary>
        /// MailID of the stored mail that duplicate detection matched, or 0 when none matched.
        /// gbSaveMail copies it into the caller's lMailID when bExistingMail is set.
        /// </summary>
        private int mlMailExists;
        /// <summary>
        /// Position of the first empty line (CRLF CRLF) in sMailComplete, or the full length when
        /// there is none. mbParseTag refuses any tag found at or after this position, so header
        /// lookups never read body text. It must be recomputed after every re-decode of
        /// sMailComplete.
        /// </summary>
        private int mlStartBody;
        /// <summary>
        /// When true, mSetBody is skipped and only header fields are filled. Set by the goParseMail
        /// overloads; the nested parse of an attached message/rfc822 part uses it to read just the
        /// embedded subject.
        /// </summary>
        private bool mbOnlyHeader;
        /// <summary>
        /// Gates the logging of unrecognised dates in mSetDate and unknown charset names in
        /// moGetEncoding. mbParseMail sets it to false at the start of the fallback parse.
        /// </summary>
        private bool mbWriteLog;
        /// <summary>
        /// Name of the charset currently used to decode sMailComplete. It starts from the
        /// DefaultHeaderEncode property or "utf-7", can switch to the declared charset or "utf-8",
        /// and tells mSetFrom, mSetReplyTo, mSetTo, mSetCC and mSetSubject which other charset
        /// (utf-7 or utf-8) to try when a value fails the round-trip test.
        /// </summary>
        private string msHeaderEncode;
        /// <summary>
        /// Shortest text overload; supplies an empty provider ID. Every text overload of gbSaveMail
        /// forwards step by step to the eleven-parameter version, filling one more default each
        /// time.
        /// </summary>
        public bool gbSaveMail(ClientInfo oClientInfo, string sMailText, int lFolderID)
        {
            return gbSaveMail(oClientInfo, sMailText, lFolderID, "");
        }
        /// <summary>
        /// Forwards with a local mail ID of 0, so the ID that the save produces is not returned to
        /// this caller; only the success flag is.
        /// </summary>
        public bool gbSaveMail(ClientInfo oClientInfo, string sMailText, int lFolderID, string sProviderID)
        {
            ClientInfo oInfo = oClientInfo;
            string sText = sMailText;
            int lFolder = lFolderID;
            string sProvider = sProviderID;

            int lMailID = 0;
            return gbSaveMail(oInfo, sText, lFolder, sProvider, ref lMailID);
        }

        /// <summary>
        /// Speicherung einer MIME-MailMessage
        /// </summary>
        public bool gbSaveMail(ClientInfo oClientInfo, string sMailText, int lFolderID, string sProviderID, ref int lMailID)
        {
            // Defaults bMasterFolder to false, so the mail is saved into lFolderID without routing
            // to main folders.
            return gbSaveMail(oClientInfo, sMailText, lFolderID, sProviderID, ref lMailID, false);
        }

        public bool gbSaveMail(ClientInfo oClientInfo, string sMailText, int lFolderID, string sProviderID, ref int lMailID, bool bMasterFolder)
        {
            // Defaults the extra document permissions to an empty string before forwarding.
            return gbSaveMail(oClientInfo, sMailText, lFolderID, sProviderID, ref lMailID, bMasterFolder, "");
        }

        public bool gbSaveMail(ClientInfo oClientInfo, string sMailText, int lFolderID, string sProviderID, ref int lMailID, bool bMasterFolder, string sAddDocumentPermissions)
        {
            // Defaults bLargeMail to false, so no placeholder body part is added.
            return gbSaveMail(oClientInfo, sMailText, lFolderID, sProviderID, ref lMailID, bMasterFolder, sAddDocumentPermissions, false);
        }

        public bool gbSaveMail(ClientInfo oClientInfo, string sMailText, int lFolderID, string sProviderID, ref int lMailID, bool bMasterFolder, string sAddDocumentPermissions, bool bLargeMail)
        {
            // Passes null raw bytes, so parsing works on sMailText alone and msConvertComplete
            // returns that text unchanged.
            return gbSaveMail(oClientInfo, sMailText, lFolderID, sProviderID, ref lMailID, bMasterFolder, sAddDocumentPermissions, bLargeMail, null);

        }

        public bool gbSaveMail(ClientInfo oClientInfo, string sMailText, int lFolderID, string sProviderID, ref int lMailID, bool bMasterFolder, string sAddDocumentPermissions, bool bLargeMail, byte[] asMailText)
        {
            // Continues the chain with bFromDocument set to false.
            return gbSaveMail(oClientInfo, sMailText, lFolderID, sProviderID, ref lMailID, bMasterFolder, sAddDocumentPermissions, bLargeMail, asMailText, false);
        }

        public bool gbSaveMail(ClientInfo oClientInfo, string sMailText, int lFolderID, string sProviderID, ref int lMailID, bool bMasterFolder, string sAddDocumentPermissions, bool bLargeMail, byte[] asMailText, bool bFromDocument)
        {
            // Forwards to the full overload with an empty large-mail info text and false for the
            // from-document flag.
            return gbSaveMail(oClientInfo, sMailText, lFolderID, sProviderID, ref lMailID, bMasterFolder, sAddDocumentPermissions, bLargeMail, asMailText, false, string.Empty);
        }

        /// <summary>
        /// Full save path: parse, return early for an existing copy, optionally add a size notice,
        /// resolve the folder owner and address information, apply the default permission for
        /// incoming folders, then save either into the matching main folders (bMasterFolder) or
        /// into lFolderID. lMailID carries an ID in and returns the saved or existing ID. Any
        /// exception is logged with the full mail text and yields false.
        /// </summary>
        public bool gbSaveMail(ClientInfo oClientInfo, string sMailText, int lFolderID, string sProviderID,
            ref int lMailID, bool bMasterFolder, string sAddDocumentPermissions, bool bLargeMail,
            byte[] asMailText, bool bFromDocument, string sLargeMailInfoContent)
        {
            try
            {
                bool bParse = false;
                EMailAddress oMasterEmailAddress;
                EMailContent oMailBody;
                string sUserKey;
                string sFolderType;
                bool bIncome;

                // Every field of moMail that the parser and gbSaveInfo rely on is set before
                // mbParseMail runs, because the parser reads lFolderID (for the MessageMimeRebex
                // choice and the prefetch cache) and sMailComplete or asMailComplete.
                moClientInfo = oClientInfo;
                moMail = new EMail();
                moMail.lFolderID = lFolderID;
                moMail.lMailID = lMailID;
                moMail.sMessageIDProvider = sProviderID;
                moMail.sMailComplete = sMailText;
                moMail.asMailComplete = asMailText;
                moMail.sAddDocumentPermissions = sAddDocumentPermissions;
                // Reset here because the field is public and survives between calls on the same
                // instance.
                bExistingMail = false;
                mbParseMail();

                // Duplicate found: nothing is saved and the caller gets the stored MailID, still
                // reported as success.
                if (bExistingMail)
                {
                    lMailID = mlMailExists;
                    return true;
                }

                // For an oversized mail a plain-text body part with the German size notice, a line
                // break and sLargeMailInfoContent is appended after parsing, so it follows any
                // parts the parser already added to colMailBody.
                if (bLargeMail)
                {
                    oMailBody = new EMailContent();
                    oMailBody.sContentBody = "Diese E-Mail konnte nicht abgerufen werden, da sie die erlaubte Größe überschreitet.";
                    oMailBody.sContentBody = oMailBody.sContentBody + StringFunctions.vbCrLf() + sLargeMailInfoContent;

                    oMailBody.sContentType = "text/plain";
                    moMail.colMailBody.Add(oMailBody, "", -1, -1);
                }
                // Folder owner key; it is put into the session cache under Mail/Folder/User before
                // mSetAddressInfo runs, and is reused below as the UserID for the default
                // permission lookup.
                sUserKey = DataMethods.gsGetDBValue(oClientInfo, "Owner", "tdMailFolders",
                    "MailFolderID=" + lFolderID.ToString(),
                    "", wfEnumDataSources.wfDataSourceClient);
                oClientInfo.oSessionCache.gbSetValue("Mail", "Folder", "User", sUserKey);
                mSetAddressInfo(oClientInfo);
                // The folder's type name decides, through the Income flag of tsMailFolderTypes,
                // whether the folder counts as incoming; a missing flag reads as false.
                sFolderType = DataMethods.gsGetDBValue(oClientInfo, "MailFolderType", "tdMailFolders",
                    "MailFolderID=" + lFolderID.ToString(),
                    "", wfEnumDataSources.wfDataSourceClient);
                bIncome = DataMethods.gbGetDBValue(oClientInfo, "Income", "tsMailFolderTypes",
                    "MailFolderTypeName=" + sFolderType.gs2Sql(), false);

                if (bIncome)
                {
                    // For incoming folders the owner's DefaultIncomeMailPermission property is
                    // converted with glCInt and cast to wfEnumMailPermission; it replaces whatever
                    // permission the parser left on moMail.
                    wfEnumMailPermission eDefaultPermission =
                        (wfEnumMailPermission)dorrador.Sys.Tools.DataTypeFunctions.glCInt(
                        DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties",
                        "PropertyName='DefaultIncomeMailPermission' AND UserID=" + DataTools.gsStr2Sql(sUserKey),
                        "", wfEnumDataSources.wfDataSourceClient));
                        moMail.lMailPermission = eDefaultPermission;
                }

                // Master-folder routing: each address in colAllEMailAddresses is mapped to a main
                // folder. For every non-zero result the mail is saved into that folder with
                // lOrigFolderID set to the original folder and lMailID cleared first, so a mail
                // whose three addresses map to main folders goes through three saves. A failed
                // save aborts with false.
                if (bMasterFolder)
                {
                    foreach (EMailAddress oMasterEmailAddress_loopVariable in moMail.colAllEMailAddresses)
                    {
                        oMasterEmailAddress = oMasterEmailAddress_loopVariable;
                        int foldrI = FolderFunctions.glGetMainFolderID(oClientInfo, oMasterEmailAddress, lFolderID);
                        if (foldrI == 0)
                        {
                            foldrI = lFolderID;
                        }
                        else
                        {
                            bParse = true;
                            moMail.lOrigFolderID = lFolderID;
                            moMail.lFolderID = foldrI;
                            moMail.lMailID = 0;
                            if (moMail.gbSaveInfo(oClientInfo) == false)
                            {
                                return false;
                            }
                        }
                    }
                }
                // No address matched a main folder. When MasterIgnoreUnknown is -1 the mail is
                // kept only if an address ends with one of the semicolon-separated
                // MasterIgnoreExeption entries; with no entries nothing is saved and the method
                // still returns true. Any other value saves into the original folder.
                if (!bParse && bMasterFolder)
                {
                    int lMasterIgnoreUnknown = glCInt(DataMethods.gsGetDBValueCache(oClientInfo, "PropertyValue", "tdMailFolderProperties", "PropertyName='MasterIgnoreUnknown'  AND MailFolderID=" + lFolderID.ToString(), "", wfEnumDataSources.wfDataSourceClient));
                    if (lMasterIgnoreUnknown == -1)
                    {
                        string sMasterIgnoreExeption = DataMethods.gsGetDBValueCache(oClientInfo, "PropertyValue", "tdMailFolderProperties", "PropertyName='MasterIgnoreExeption'  AND MailFolderID=" + lFolderID.ToString(), "", wfEnumDataSources.wfDataSourceClient);
                        if (!string.IsNullOrEmpty(sMasterIgnoreExeption))
                        {
                            string[] aMasterIgnoreExeption = StringFunctions.Split(sMasterIgnoreExeption, ";");
                            foreach (string sMasterIgnoreExeption_loopVariable in aMasterIgnoreExeption)
                            {
                                var sMasterIgnoreExeption_item = sMasterIgnoreExeption_loopVariable;
                                foreach (EMailAddress oMasterEmailAddress_loopVariable in moMail.colAllEMailAddresses)
                                {
                                    oMasterEmailAddress = oMasterEmailAddress_loopVariable;
                                    // Suffix test by length: for an entry of 4 characters the last
                                    // 4 characters of the address are compared with == (ordinal,
                                    // case-sensitive). A save is made for every matching address
                                    // and entry pair, so one address matching two entries is saved
                                    // twice.
                                    if (StringFunctions.Right(oMasterEmailAddress.sEMail, sMasterIgnoreExeption_item.Length) == sMasterIgnoreExeption_item)
                                    {
                                        if (moMail.gbSaveInfo(oClientInfo) == false)
                                        {
                                            return false;
                                        }

                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (moMail.gbSaveInfo(oClientInfo) == false)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    // Reached for ordinary folders and also after master-folder routing saved at
                    // least once; in the latter case moMail still carries the last main folder and
                    // ID set in the loop above.
                    if (moMail.gbSaveInfo(oClientInfo) == false)
                    {
                        return false;
                    }
                }
                // Returns the ID held by moMail after the last save, or the incoming ID when the
                // master-folder branch saved nothing.
                lMailID = moMail.lMailID;
                return true;
            }
            catch (Exception)
            {
                // The log entry holds the mail ID and the complete raw text, so it can be large;
                // the method reports failure instead of rethrowing.
                string sProtocol = "unerwarteter Fehler bei der Speicherung der Nachricht mit der ID: " + moMail.lMailID.ToString();
                sProtocol = sProtocol + StringFunctions.vbCrLf() + "MailText der Email: " + sMailText;
                oClientInfo.LogSysEvent(sProtocol);
                return false;
            }
        }
        /// <summary>
        /// Mail archivieren über Private Doc
        /// </summary>
        public bool gbSaveMail(ClientInfo oClientInfo, int lPrivateDocID, int lFolderID)
        {
            // Private-document overload with an empty provider ID.
            return gbSaveMail(oClientInfo, lPrivateDocID, lFolderID, "");
        }
        /// <summary>
        /// Mail archivieren über Private Doc
        /// </summary>
        public bool gbSaveMail(ClientInfo oClientInfo, int lPrivateDocID, int lFolderID, string sProviderID)
        {
            // Looks up the mail already linked to the private document; 0 when there is none.
            // Because duplicate detection only flags mails whose lMailID is 0, a linked document
            // is re-saved under its existing ID instead of being reported as a duplicate.
            var lMailID = DataMethods.glGetDBValue(oClientInfo, "MailID", "tdMailInfos",
            "PrivateDocID=" + lPrivateDocID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);

            moClientInfo = oClientInfo;
            moMail = new EMail();
            moMail.lFolderID = lFolderID;
            moMail.lMailID = lMailID;
            moMail.sMessageIDProvider = sProviderID;
            bExistingMail = false;
            // The document's stored bytes are turned into text with ASCII decoding; asMailComplete
            // stays unset, so msConvertComplete works from this string rather than from bytes.
            byte[] asBinaryData = DocStorage.galGetBinaryData(moClientInfo, lPrivateDocID, true);
            moMail.lPrivateDocID = lPrivateDocID;
            moMail.sMailComplete = new string(System.Text.Encoding.ASCII.GetChars(asBinaryData));

            mbParseMail();

            if (bExistingMail)
            {
                lMailID = mlMailExists;
                return true;
            }

            // Same owner caching and address resolution as the text save, but without the
            // large-mail notice, default permission or master-folder routing.
            string sUserKey = DataMethods.gsGetDBValue(oClientInfo, "Owner", "tdMailFolders",
                "MailFolderID=" + lFolderID.ToString(),
                "", wfEnumDataSources.wfDataSourceClient);
            oClientInfo.oSessionCache.gbSetValue("Mail", "Folder", "User", sUserKey);
            mSetAddressInfo(oClientInfo);

            return moMail.gbSaveInfo(oClientInfo);
        }

        /// <summary>
        /// Parsen einer Mail
        /// </summary>
        public EMail goParseMail(ClientInfo oClientInfo, string sMessageComplete, int lFolderID)
        {
            // Header and body parse without saving; shorthand for the four-argument overload with
            // bOnlyHeader false.
            return goParseMail(oClientInfo, sMessageComplete, lFolderID, false);
        }

        /// <summary>
        /// Parsen einer MIME-MailMessage
        /// </summary>
        public EMail goParseMail(ClientInfo oClientInfo, string sMessageComplete, int lFolderID, bool bOnlyHeader)
        {
            try
            {
                moClientInfo = oClientInfo;
                moMail = new EMail();
                bExistingMail = false;
                mbOnlyHeader = bOnlyHeader;
                moMail.lFolderID = lFolderID;
                moMail.sMailComplete = sMessageComplete;
                mbParseMail();
                return moMail;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parsen einer MIME-MailMessage als ByteArray
        /// </summary>
        public EMail goParseMail(ClientInfo oClientInfo, byte[] abMessage, int lFolderID, bool bOnlyHeader)
        {
            try
            {
                moClientInfo = oClientInfo;
                moMail = new EMail();
                bExistingMail = false;
                mbOnlyHeader = bOnlyHeader;
                moMail.lFolderID = lFolderID;
                moMail.asMailComplete = abMessage;
                mbParseMail();
                return moMail;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Central parse routine. It returns true in all shown paths; callers learn about
        /// duplicates through bExistingMail and mlMailExists rather than through the return value.
        /// </summary>
        private bool mbParseMail()
        {
            bool bCheck = false;
            string sResult;
            int lLen;
            int i;
            // The MessageMimeRebex parser is used only when the folder is configured for it, and
            // its result is accepted only when it succeeds and yields a non-empty Message-ID.
            // Otherwise execution falls through to the hand-written parser below, which rebuilds
            // the fields on the same moMail.
            if (FolderFunctions.gbUseRebex(moClientInfo, moMail.lFolderID))
            {
                MessageMimeRebex oMime = new MessageMimeRebex(moClientInfo, moMail);

                if (oMime.gbParseMail(mbOnlyHeader))
                {
                    if (!string.IsNullOrEmpty(moMail.sMessageID))
                    {
                        if (bCheckExists)
                        {
                            mlMailExists = moMail.mlCheckExists(moClientInfo, oPrefetchedMails);
                            // Only a mail without an ID of its own is treated as an existing copy;
                            // a mail that already carries a MailID is saved again under it.
                            bExistingMail = (moMail.lMailID == 0 && mlMailExists != 0);
                        }
                        return true; 
                    }
                }
            }            
            mbWriteLog = false;
            // Starting charset for the whole message comes from the DefaultHeaderEncode property
            // stored for UserID 'ALL'; "utf-7" is used when that property is empty.
            msHeaderEncode = DataMethods.gsGetDBValueCache(moClientInfo, "PropertyValue", "tdMailDefaultProperties",
                "UserID = 'ALL' AND PropertyName='DefaultHeaderEncode'", "", wfEnumDataSources.wfDataSourceClient);

            if (string.IsNullOrEmpty(msHeaderEncode))
                msHeaderEncode = "utf-7";

            // For byte input this is the first decoding of the raw bytes; for text input
            // msConvertComplete returns sMailComplete unchanged because asMailComplete is null.
            moMail.sMailComplete = msConvertComplete(msHeaderEncode, false);
            // Header ends at the first empty line. With no empty line the whole text counts as
            // header, which also makes every tag position valid for mbParseTag.
            mlStartBody = StringFunctions.InStr(0, moMail.sMailComplete,
                StringFunctions.vbCrLf() + StringFunctions.vbCrLf(), true);
            if (mlStartBody == 0)
                mlStartBody = moMail.sMailComplete.Length;

            moMail.sMailHeader = StringFunctions.Left(moMail.sMailComplete, mlStartBody);
            // Content type is read first because it supplies the boundary and charset checked
            // right below; Message-ID and date follow so they can be re-read after a charset
            // change.
            mSetContentType();
            mSetMessageID();
            mSetDate();
            // Round-trip test: every character is compared with Chr(Asc(c)); a character that
            // changes under this conversion marks the current decoding as unsuitable. Only the
            // boundary is tested here, then the date if the boundary passed.
            if (moMail.sContentBoundary != "")
            {
                lLen = moMail.sContentBoundary.Length;
                for (i = 1; i <= lLen; i++)
                {
                    if (StringFunctions.Mid(moMail.sContentBoundary, i, 1) != StringFunctions.Chr(StringFunctions.Asc(StringFunctions.Mid(moMail.sContentBoundary, i, 1))).ToString())
                    {
                        bCheck = true;
                        break;
                    }
                }
            }

            if (!bCheck)
            {
                lLen = moMail.sDate.Length;
                for (i = 1; i <= lLen; i++)
                {
                    if (StringFunctions.Mid(moMail.sDate, i, 1) != StringFunctions.Chr(StringFunctions.Asc(StringFunctions.Mid(moMail.sDate, i, 1))).ToString())
                    {
                        bCheck = true;
                        break;
                    }
                }
            }

            // A declared charset wins: the message is re-decoded with it and the header boundaries
            // refreshed. If the charset name is unknown, msConvertComplete returns "" and the
            // current text is kept, but the three header readers run again either way.
            if (moMail.sContentTypeCharset != "")
            {
                sResult = msConvertComplete(moMail.sContentTypeCharset, false);
                if (sResult != "")
                {
                    msHeaderEncode = moMail.sContentTypeCharset;
                    moMail.sMailComplete = sResult;
                    mlStartBody = StringFunctions.InStr(0, moMail.sMailComplete,
                        StringFunctions.vbCrLf() + StringFunctions.vbCrLf(), true);
                    if (mlStartBody == 0)
                        mlStartBody = moMail.sMailComplete.Length;
                    moMail.sMailHeader = StringFunctions.Left(moMail.sMailComplete, mlStartBody);
                }
                mSetContentType();
                mSetMessageID();
                mSetDate();
            }
            else
            {
                // No declared charset but a suspicious boundary or date: the whole message is
                // re-decoded as utf-8 and the same three headers are read again.
                if (bCheck)
                {
                    msHeaderEncode = "utf-8";
                    moMail.sMailComplete = msConvertComplete(msHeaderEncode, false);
                    mlStartBody = StringFunctions.InStr(0, moMail.sMailComplete,
                        StringFunctions.vbCrLf() + StringFunctions.vbCrLf(), true);
                    if (mlStartBody == 0)
                        mlStartBody = moMail.sMailComplete.Length;
                    moMail.sMailHeader = StringFunctions.Left(moMail.sMailComplete, mlStartBody);
                    mSetContentType();
                    mSetMessageID();
                    mSetDate();
                }
            }

            // Duplicate detection runs before any address, subject or body parsing, so an existing
            // copy costs only the header reads done so far.
            if (bCheckExists)
            {
                try
                {
                    bool hitCache = false;
                    // The prefetched cache is used only for a mail with both a Message-ID and a
                    // parsed date whose folder equals lPrefetchedFolderID; any other case goes to
                    // the database.
                    if (moMail.sMessageID != "" && DateTime.Compare(moMail.dtDate, System.DateTime.MinValue) != 0)
                    {
                        if (lPrefetchedFolderID > 0 && lPrefetchedFolderID == moMail.lFolderID)
                        {
                            hitCache = true;
                            mlMailExists = moMail.mlCheckPrefetchedMails(oPrefetchedMails);
                        }
                    }

                    if (!hitCache)
                    {
                        Recordset oRs;

                        if (moMail.sMessageID != "")
                        {
                            QueryParams oQParams = new QueryParams();
                            // Lookup by Message-ID, truncated to 800 characters, limited to rows
                            // whose OrigFolderID is 0 or the current folder; the parameters are
                            // passed through QueryParams rather than concatenated into the filter.
                            oQParams.AddParamString("MessageID", StringFunctions.Left(moMail.sMessageID, 800));
                            oQParams.AddParamLong("FolderID", moMail.lFolderID);
                            oRs = DataMethods.grsGetDBRecordsetPQ(moClientInfo, "MailID,MailDate,ReceivedDate,Subject",
                                "tdMailInfos", "MessageID=@MessageID AND (OrigFolderID=0 or OrigFolderID = @FolderID)",
                                oQParams, "", "", wfEnumDataSources.wfDataSourceClient);
                        }
                        else
                        {
                            // Without a Message-ID the match is made on subject and exact
                            // MailDate. The subject is first tested with the round-trip check; on
                            // the first failing character the message is re-decoded as utf-8 and
                            // content type, Message-ID, date and subject are read again, so the
                            // subject used in the query comes from that decoding.
                            mSetSubject();
                            lLen = moMail.sSubject.Length;
                            for (i = 1; i <= lLen; i++)
                            {
                                if (StringFunctions.Mid(moMail.sSubject, i, 1) != StringFunctions.Chr(StringFunctions.Asc(StringFunctions.Mid(moMail.sSubject, i, 1))).ToString())
                                {
                                    msHeaderEncode = "utf-8";
                                    moMail.sMailComplete = msConvertComplete(msHeaderEncode, false);
                                    mlStartBody = StringFunctions.InStr(0, moMail.sMailComplete,
                                        StringFunctions.vbCrLf() + StringFunctions.vbCrLf(), true);
                                    if (mlStartBody == 0)
                                        mlStartBody = moMail.sMailComplete.Length;
                                    moMail.sMailHeader = StringFunctions.Left(moMail.sMailComplete, mlStartBody);
                                    mSetContentType();
                                    mSetMessageID();
                                    mSetDate();
                                    mSetSubject();
                                    break;
                                }
                            }
                            QueryParams oQParams = new QueryParams();
                            oQParams.AddParamString("Subject", moMail.sSubject);
                            oQParams.AddParamDateTime("MailDate", moMail.dtDate);
                            oQParams.AddParamLong("FolderID", moMail.lFolderID);
                            oRs = DataMethods.grsGetDBRecordsetPQ(moClientInfo, "MailID,MailDate,ReceivedDate,Subject",
                                "tdMailInfos", "Subject=@Subject AND MailDate=@MailDate AND (OrigFolderID=0 or OrigFolderID = @FolderID)",
                                oQParams, "", "", wfEnumDataSources.wfDataSourceClient);
                        }

                        // Rows are examined until one sets mlMailExists; a row that does not match
                        // sets it back to 0, so the loop continues with the next row. The first
                        // matching row wins.
                        for (; !(oRs.EOF || mlMailExists != 0); oRs.MoveNext())
                        {
                            if (DateTime.Compare(moMail.dtDate, System.DateTime.MinValue) != 0)
                            {
                                // When the stored MailDate differs from ReceivedDate, a row
                                // matches if calendar date, minute and second agree; the hour is
                                // not compared, so 10:15:30 and 11:15:30 on the same day count as
                                // equal.
                                if (DateTime.Compare(oRs["MailDate"].dtValue, oRs["ReceivedDate"].dtValue) != 0)
                                {
                                    if (DateTime.Compare(oRs["MailDate"].dtValue.Date, moMail.dtDate.Date) == 0 &
                                        oRs["MailDate"].dtValue.Minute == moMail.dtDate.Minute &
                                        oRs["MailDate"].dtValue.Second == moMail.dtDate.Second)
                                    {
                                        mlMailExists = oRs["MailID"].lValue;
                                    }
                                    else
                                    {
                                        mlMailExists = 0;
                                    }
                                }
                                else
                                {
                                    // When the stored MailDate equals ReceivedDate, the subjects
                                    // are compared instead; on a match the stored MailDate is
                                    // overwritten with this mail's parsed date before the row's
                                    // MailID is taken.
                                    mSetSubject();
                                    if (moMail.sSubject == oRs["Subject"].sValue)
                                    {
                                        DataMethods2.glDBUpdate(moClientInfo, "tdMailInfos",
                                            "MailDate=" + DataTools.gsDateTime2Sql(moMail.dtDate),
                                            "MailID=" + oRs["MailID"].lValue.ToString());
                                        mlMailExists = oRs["MailID"].lValue;
                                    }
                                    else
                                    {
                                        mlMailExists = 0;
                                    }
                                }
                            }
                            else
                            {
                                // Without a parsed date the first row returned counts as the
                                // existing copy.
                                mlMailExists = oRs["MailID"].lValue;
                            }
                        }
                    }
                    // As in the MessageMimeRebex path, only a mail without its own ID is flagged;
                    // the remaining headers and the body are then skipped.
                    if (moMail.lMailID == 0 & mlMailExists != 0)
                    {
                        bExistingMail = true;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // A failure during identification is logged and treated as an existing mail,
                    // so gbSaveMail returns success without saving anything.
                    moClientInfo.LogSysEvent("Fehler bei Mailidentifikation:" + ex.Message);
                    bExistingMail = true;
                    return true;
                }
            }

            // Remaining header fields are read only when no duplicate was found; the body is
            // parsed unless mbOnlyHeader is set.
            mSetPriority();
            mSetFrom();
            mSetReplyTo();
            mSetDispositionNotificationTo();
            mSetTo();
            mSetCC();
            mSetSubject();
            mIsAutoSubmitted();
            if (!mbOnlyHeader)
                mSetBody();
            return true;
        }

        private void mSetMessageID()
        {
            try
            {
                string sMessageID = "";
                int lLen;
                int i;
                // The tag includes a leading CRLF so that only a header at the start of a line
                // matches, not the same text inside another header value.
                mbParseTag(ref moMail.sMailHeader,
                    StringFunctions.vbCrLf() + "message-id:", ref sMessageID);
                lLen = sMessageID.Length;
                // At the first character that fails the round-trip test the whole message is
                // re-decoded as utf-8, header boundaries are refreshed, and the Message-ID is read
                // again from the new text; msHeaderEncode keeps "utf-8" for the later header
                // readers.
                for (i = 1; i <= lLen; i++)
                {
                    if (StringFunctions.Mid(sMessageID, i, 1) != StringFunctions.Chr(StringFunctions.Asc(StringFunctions.Mid(sMessageID, i, 1))).ToString())
                    {
                        // Encoding ist falsch > UTF-8 verwenden
                        msHeaderEncode = "utf-8";
                        moMail.sMailComplete = msConvertComplete(msHeaderEncode, false);
                        mlStartBody = StringFunctions.InStr(0, moMail.sMailComplete,
                            StringFunctions.vbCrLf() + StringFunctions.vbCrLf(), true);
                        if (mlStartBody == 0)
                            mlStartBody = moMail.sMailComplete.Length;
                        moMail.sMailHeader = StringFunctions.Left(moMail.sMailComplete, mlStartBody);
                        mbParseTag(ref moMail.sMailHeader,
                            StringFunctions.vbCrLf() + "message-id:", ref sMessageID);
                        break;
                    }
                }

                // NUL characters are stripped because the value is later used as a database
                // parameter and compared with stored IDs.
                sMessageID = StringFunctions.Replace(sMessageID,
                    StringFunctions.Chr(0).ToString(), "", true);

                moMail.sMessageID = sMessageID;
            }
            catch(Exception ex)
            {
                moClientInfo.LogSysEvent("Fehler MessageID:" + ex.Message);
            }
        }

        /// <summary>
        /// Priority is taken from the first header that gives a clear answer: X-Priority 1 or 5,
        /// then Priority Urgent or Non-Urgent, then Importance high or low; otherwise Normal.
        /// X-Priority 3, for example, sets nothing and lets the Priority and Importance headers
        /// decide.
        /// </summary>
        private void mSetPriority()
        {
            string sResult = "";
            try
            {
                bool bSet = false;
                mbParseTag(ref moMail.sMailHeader,
                    StringFunctions.vbCrLf() + "X-Priority:", ref sResult);
                if (sResult != "")
                {
                    switch (glCInt(sResult))
                    {
                        case 1:
                            moMail.lPriority = wfEnumImportance.High;
                            bSet = true;
                            break;
                        case 5:
                            moMail.lPriority = wfEnumImportance.Low;
                            bSet = true;
                            break;
                    }
                }
                if (!bSet)
                {
                    mbParseTag(ref moMail.sMailHeader, StringFunctions.vbCrLf() + "Priority:", ref sResult);
                    // Both sides are upper-cased, so "urgent" and "URGENT" match alike.
                    string sPriority = StringFunctions.UCase(sResult);
                    if (sPriority == StringFunctions.UCase("Urgent"))
                    {
                        moMail.lPriority = wfEnumImportance.High;
                        bSet = true;
                    }
                    else if (sPriority == StringFunctions.UCase("Non-Urgent"))
                    {
                        moMail.lPriority = wfEnumImportance.Low;
                        bSet = true;
                    }
                }
                if (!bSet)
                {
                    mbParseTag(ref moMail.sMailHeader, StringFunctions.vbCrLf() + "Importance:", ref sResult);

                    var sPriority = StringFunctions.UCase(sResult);
                    if (sPriority == StringFunctions.UCase("high"))
                    {
                        moMail.lPriority = wfEnumImportance.High;
                        bSet = true;
                    }
                    else if (sPriority == StringFunctions.UCase("low"))
                    {
                        moMail.lPriority = wfEnumImportance.Low;
                        bSet = true;
                    }
                }
                if (!bSet)
                    moMail.lPriority = wfEnumImportance.Normal;
            }
            catch (Exception ex)
            {
                moClientInfo.LogSysEvent("Fehler Priority:" + ex.Message);
            }
        }

        /// <summary>
        /// A non-empty Auto-Submitted value other than "no" (compared in lower case) marks the mail
        /// as automatic; a missing or empty header leaves bIsAutoSubmitted as it was.
        /// </summary>
        private void mIsAutoSubmitted()
        {
            try
            {
                string sResult = null;
                if (mbParseTag(ref moMail.sMailHeader, 
                    StringFunctions.vbCrLf() + "Auto-Submitted:", ref sResult))
                {
                    if (!string.IsNullOrEmpty(sResult))
                    {
                        moMail.bIsAutoSubmitted = sResult.ToLower() != "no";
                    }
                }
            }
            catch (Exception ex)
            {
                moClientInfo.LogSysEvent("Fehler AutoSubmitted:" + ex.Message);
            }
        }

        /// <summary>
        /// Reads the Disposition-Notification-To header into a new oNotifyAddress. After
        /// mbSetSeperator joins several entries with "$;$", bParseMail takes the first
        /// angle-bracket pair, so only the first address is kept when several are listed.
        /// </summary>
        private void mSetDispositionNotificationTo()
        {
            string sMailHeaderValueTemp = "";

            try
            {
                mbParseTag(ref moMail.sMailHeader, StringFunctions.vbCrLf() + "disposition-notification-to:", ref sMailHeaderValueTemp);
                moMail.oNotifyAddress = new EMailAddress();
                string sCharset = "";
                sMailHeaderValueTemp = gsReplaceQuotedIdentifier(sMailHeaderValueTemp, ref sCharset);
                mbSetSeperator(sMailHeaderValueTemp, ref sMailHeaderValueTemp);
                bParseMail(sMailHeaderValueTemp,
                    ref moMail.oNotifyAddress.sEMail, ref moMail.oNotifyAddress.sEMailAlias);
            }
            catch(Exception ex)
            {
                moClientInfo.LogSysEvent("Fehler disposition-notification-to:" + ex.Message);
            }
        }
        /// <summary>
        /// Reads From into a new oFrom. Encoded words and hex escapes are decoded, line breaks and
        /// NULs removed and escaped parentheses unescaped. If a character fails the round-trip
        /// test, only the header part is decoded again with the other charset (utf-8 when the
        /// current one is utf-7, and the reverse) and From is read from that copy; any other
        /// current charset leaves the value as it is.
        /// </summary>
        private void mSetFrom()
        {
            string sMailHeaderValueTemp = "";
            try
            {
                string sCharsetValue;
                int lLen;
                int i;
                string sCharset = "";
                mbParseTag(ref moMail.sMailHeader,
                    StringFunctions.vbCrLf() + "from:", ref sMailHeaderValueTemp);
                moMail.oFrom = new EMailAddress();
                sMailHeaderValueTemp = gsReplaceQuotedIdentifier(sMailHeaderValueTemp, ref sCharset);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.vbCrLf(), "", true);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.Chr(0).ToString(), "", true);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, "\\(", "(", true);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, "\\)", ")", true);
                lLen = sMailHeaderValueTemp.Length;
                for (i = 1; i <= lLen; i++)
                {
                    if (StringFunctions.Mid(sMailHeaderValueTemp, i, 1) != StringFunctions.Chr(StringFunctions.Asc(StringFunctions.Mid(sMailHeaderValueTemp, i, 1))).ToString())
                    {
                        switch (msHeaderEncode)
                        {
                            case "utf-7":
                                // msConvertComplete is called in header-only mode, so
                                // sMailComplete and sMailHeader stay untouched; only this local
                                // copy is decoded differently.
                                sCharsetValue = msConvertComplete("utf-8", true);
                                break;
                            case "utf-8":
                                sCharsetValue = msConvertComplete("utf-7", true);
                                break;
                            default:
                                sCharsetValue = "";
                                break;
                        }

                        if (sCharsetValue == "")
                        {
                            break;
                        }
                        mbParseTag(ref sCharsetValue, StringFunctions.vbCrLf() + "from:", ref sMailHeaderValueTemp);
                        sCharset = "";
                        sMailHeaderValueTemp = gsReplaceQuotedIdentifier(sMailHeaderValueTemp, ref sCharset);
                        sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.vbCrLf(), "", true);
                        sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.Chr(0).ToString(), "", true);
                        break; 
                    }
                }
                // Entries are normalised to the "$;$" separator before bParseMail splits alias and
                // address.
                mbSetSeperator(sMailHeaderValueTemp, ref sMailHeaderValueTemp);
                bParseMail(sMailHeaderValueTemp, ref moMail.oFrom.sEMail, ref moMail.oFrom.sEMailAlias);
            }
            catch (Exception ex)
            {
                moClientInfo.LogSysEvent("Fehler From:" + ex.Message);
            }
        }
        /// <summary>
        /// Same decoding and retry steps as mSetFrom, applied to the Reply-To header and stored in
        /// a new oReplyTo; only the first address is kept.
        /// </summary>
        private void mSetReplyTo()
        {
              string sMailHeaderValueTemp = "";
            try
            {
                string sCharsetValue;
                int lLen;
                int i;
                string sCharset = "";
                mbParseTag(ref moMail.sMailHeader,
                    StringFunctions.vbCrLf() + "reply-to:", ref sMailHeaderValueTemp);
                moMail.oReplyTo = new EMailAddress();
                sMailHeaderValueTemp = gsReplaceQuotedIdentifier(sMailHeaderValueTemp, ref sCharset);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.vbCrLf(), "", true);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.Chr(0).ToString(), "", true);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, "\\(", "(", true);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, "\\)", ")", true);
                lLen = sMailHeaderValueTemp.Length;
                for (i = 1; i <= lLen; i++)
                {
                    if (StringFunctions.Mid(sMailHeaderValueTemp, i, 1) != StringFunctions.Chr(StringFunctions.Asc(StringFunctions.Mid(sMailHeaderValueTemp, i, 1))).ToString())
                    {
                        switch (msHeaderEncode)
                        {
                            case "utf-7":
                                sCharsetValue = msConvertComplete("utf-8", true);
                                break;
                            case "utf-8":
                                sCharsetValue = msConvertComplete("utf-7", true);
                                break;
                            default:
                                sCharsetValue = "";
                                break;
                        }

                        if (sCharsetValue == "")
                        {
                            break; 
                        }
                        mbParseTag(ref sCharsetValue, StringFunctions.vbCrLf() + "reply-to:", ref sMailHeaderValueTemp);
                        sCharset = "";
                        sMailHeaderValueTemp = gsReplaceQuotedIdentifier(sMailHeaderValueTemp, ref sCharset);
                        sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.vbCrLf(), "", true);
                        sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.Chr(0).ToString(), "", true);
                        break; 
                    }
                }
                mbSetSeperator(sMailHeaderValueTemp, ref sMailHeaderValueTemp);
                bParseMail(sMailHeaderValueTemp,
                    ref moMail.oReplyTo.sEMail, ref moMail.oReplyTo.sEMailAlias);
            }
            catch(Exception ex)
            {
                moClientInfo.LogSysEvent("Fehler replyto:" + ex.Message);
            }
        }
        /// <summary>
        /// Reads the To list with the same decode-and-retry steps as mSetFrom, then splits the
        /// "$;$"-joined entries. Each entry becomes an EMailAddress, and entries whose address part
        /// is empty are not added to colTo. An empty header returns before anything is added.
        /// </summary>
        private void mSetTo()
        {
            string sMailHeaderValueTemp = "";
            try
            {
                string sCharsetValue;
                string[] aMailAddress;
                EMailAddress oEMailAddress;
                int lLen;
                int i;
                string sCharset = "";
                mbParseTag(ref moMail.sMailHeader,
                    StringFunctions.vbCrLf() + "to:", ref sMailHeaderValueTemp);

                sMailHeaderValueTemp = gsReplaceQuotedIdentifier(sMailHeaderValueTemp, ref sCharset);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.vbCrLf(), "", true);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.Chr(0).ToString(), "", true);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, "\\(", "(", true);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, "\\)", ")", true);
                lLen = sMailHeaderValueTemp.Length;
                for (i = 1; i <= lLen; i++)
                {
                    if (StringFunctions.Mid(sMailHeaderValueTemp, i, 1) != StringFunctions.Chr(StringFunctions.Asc(StringFunctions.Mid(sMailHeaderValueTemp, i, 1))).ToString())
                    {
                        switch (msHeaderEncode)
                        {
                            case "utf-7":
                                sCharsetValue = msConvertComplete("utf-8", true);
                                break;
                            case "utf-8":
                                sCharsetValue = msConvertComplete("utf-7", true);
                                break;
                            default:
                                sCharsetValue = "";
                                break;
                        }

                        if (sCharsetValue == "")
                        {
                            break; 
                        }
                        mbParseTag(ref sCharsetValue, StringFunctions.vbCrLf() + "to:", ref sMailHeaderValueTemp);
                        sCharset = "";
                        sMailHeaderValueTemp = gsReplaceQuotedIdentifier(sMailHeaderValueTemp, ref sCharset);
                        sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.vbCrLf(), "", true);
                        sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.Chr(0).ToString(), "", true);
                        break; 
                    }
                }
                mbSetSeperator(sMailHeaderValueTemp, ref sMailHeaderValueTemp);
                if (sMailHeaderValueTemp == "")
                {
                    return;
                }
                // The "$;$" separator is used because a plain ';' or ',' can also appear inside a
                // quoted display name.
                aMailAddress = StringFunctions.Split(sMailHeaderValueTemp, "$;$");
                int topI = aMailAddress.Length - 1;
                for (i = 0; i <= topI; i++)
                {
                    oEMailAddress = new EMailAddress();
                    bParseMail(aMailAddress[i], ref oEMailAddress.sEMail, ref oEMailAddress.sEMailAlias);
                    if (oEMailAddress.sEMail != "")
                        moMail.colTo.Add(oEMailAddress, "", -1, -1);
                }
            }
            catch (Exception ex)
            {
                moClientInfo.LogSysEvent("Fehler To:" + ex.Message);
            }
        }
        /// <summary>
        /// Same as mSetTo, but for the Cc header and colCC.
        /// </summary>
        private void mSetCC()
        {
            string sMailHeaderValueTemp = "";
            try
            {
                string sCharsetValue;
                string[] aMailAddress;
                EMailAddress oEMailAddress;
                int lLen;
                int i;
                string sCharset = "";
                mbParseTag(ref moMail.sMailHeader,
                    StringFunctions.vbCrLf() + "cc:", ref sMailHeaderValueTemp);

                sMailHeaderValueTemp = gsReplaceQuotedIdentifier(sMailHeaderValueTemp, ref sCharset);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.vbCrLf(), "", true);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.Chr(0).ToString(), "", true);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, "\\(", "(", true);
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, "\\)", ")", true);
                lLen = sMailHeaderValueTemp.Length;
                for (i = 1; i <= lLen; i++)
                {
                    if (StringFunctions.Mid(sMailHeaderValueTemp, i, 1) != StringFunctions.Chr(StringFunctions.Asc(StringFunctions.Mid(sMailHeaderValueTemp, i, 1))).ToString())
                    {
                        switch (msHeaderEncode)
                        {
                            case "utf-7":
                                sCharsetValue = msConvertComplete("utf-8", true);
                                break;
                            case "utf-8":
                                sCharsetValue = msConvertComplete("utf-7", true);
                                break;
                            default:
                                sCharsetValue = "";
                                break;
                        }

                        if (sCharsetValue == "")
                        {
                            break; 
                        }
                        mbParseTag(ref sCharsetValue, StringFunctions.vbCrLf() + "cc:", ref sMailHeaderValueTemp);
                        sCharset = "";
                        sMailHeaderValueTemp = gsReplaceQuotedIdentifier(sMailHeaderValueTemp, ref sCharset);
                        sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.vbCrLf(), "", true);
                        sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.Chr(0).ToString(), "", true);
                        break;
                    }
                }
                mbSetSeperator(sMailHeaderValueTemp, ref sMailHeaderValueTemp);
                if (sMailHeaderValueTemp == "")
                {
                    return;
                }
                aMailAddress = StringFunctions.Split(sMailHeaderValueTemp, "$;$");
                int topI = aMailAddress.Length - 1;
                for (i = 0; i <= topI; i++)
                {
                    oEMailAddress = new EMailAddress();
                    bParseMail(aMailAddress[i], ref oEMailAddress.sEMail, ref oEMailAddress.sEMailAlias);
                    if (oEMailAddress.sEMail != "")
                        moMail.colCC.Add(oEMailAddress, "", -1, -1);
                }
            }
            catch (Exception ex)
            {
                moClientInfo.LogSysEvent("Fehler CC:" + ex.Message);
            }
        }
        /// <summary>
        /// Fills sDate and dtDate. The raw value is decoded and parsed with gdtCDate. If dtDate is
        /// still DateTime.MinValue, tokens 1 to 4 of the space-split value (day, month, year, time
        /// after a weekday) are parsed alone, which drops the weekday and anything after the time.
        /// If that fails, the date is read again from the header decoded as utf-8.
        /// </summary>
        private void mSetDate()
        {
            string sMailHeaderValueTemp = "";
            try
            {
                string sCharsetValue;
                string[] aCDate;
                string sCharset = "";

                mbParseTag(ref moMail.sMailHeader,
                    StringFunctions.vbCrLf() + "date:", ref sMailHeaderValueTemp);
                // Vor dem Convert hier UT mit +0100 ersetzen
                sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, " UT", " +0100", true);
                sMailHeaderValueTemp = gsReplaceQuotedIdentifier(sMailHeaderValueTemp, ref sCharset);
                moMail.sDate = sMailHeaderValueTemp;

                try
                {
                    // Parse errors are swallowed; dtDate keeping DateTime.MinValue is the signal
                    // that no date was recognised, and callers test for that value.
                    moMail.dtDate = gdtCDate(sMailHeaderValueTemp);
                }
                catch (Exception) { }

                if (DateTime.Compare(moMail.dtDate, System.DateTime.MinValue) == 0)
                {
                    aCDate = StringFunctions.Split(sMailHeaderValueTemp, " ");
                    try
                    {
                        // For a value with fewer than five tokens the array access throws and the
                        // catch leaves dtDate unchanged, while sDate still takes whatever was
                        // assembled.
                        sMailHeaderValueTemp = aCDate[1] + " " + aCDate[2] + " " + aCDate[3] + " " + aCDate[4];
                        moMail.dtDate = gdtCDate(sMailHeaderValueTemp);
                    }
                    catch (Exception) { }

                    moMail.sDate = sMailHeaderValueTemp;
                }

                // Last attempt: the header part is decoded as utf-8 into a local copy and the date
                // tag is read from it.
                if (sMailHeaderValueTemp != "" & DateTime.Compare(moMail.dtDate, System.DateTime.MinValue) == 0)
                {
                    sCharsetValue = msConvertComplete("utf-8", true);
                    mbParseTag(ref sCharsetValue, StringFunctions.vbCrLf() + "date:", ref sMailHeaderValueTemp);
                    try
                    {
                        moMail.dtDate = gdtCDate(sMailHeaderValueTemp);
                    }
                    catch (Exception) { }
                }
                if (sMailHeaderValueTemp != "" & DateTime.Compare(moMail.dtDate, System.DateTime.MinValue) == 0)
                {
                    if (mbWriteLog)
                        moClientInfo.LogSysEvent("Datum nicht erkannt:" + sMailHeaderValueTemp + StringFunctions.vbCrLf() + moMail.sMailHeader);
                }
            }
            catch (Exception ex)
            {
                moClientInfo.LogSysEvent("Fehler Date:" + ex.Message);
            }
        }

        /// <summary>
        /// Reads the top-level Content-Type: media type in lower case before the first ';', the
        /// boundary from the first parameter that has one, then name and charset (with or without a
        /// space before '='), Content-Transfer-Encoding, and a filename from anywhere in the
        /// header. Each value is cut at ';' and stripped of quotes because mbParseTag returns the
        /// rest of the line for "=" tags.
        /// </summary>
        private void mSetContentType()
        {
            string sResult = "";
            string[] aIn;
            int i;
            string sMailheader = "";

            try
            {
                mbParseTag(ref moMail.sMailHeader,
                    StringFunctions.vbCrLf() + "Content-type:", ref sMailheader, 2);
                sResult = sMailheader;
                aIn = StringFunctions.Split(sResult, ";");
                moMail.sContentType = StringFunctions.LCase(aIn[0]);
                if (StringFunctions.Right(moMail.sContentType, 1) == ";") 
                    moMail.sContentType = StringFunctions.LCase(StringFunctions.Mid(moMail.sContentType, 1, moMail.sContentType.Length - 1));
                moMail.sContentType = StringFunctions.Trim(moMail.sContentType);
                moMail.sContentBoundary = "";
                if (aIn.Length > 1)
                {
                    int topI = aIn.Length - 1;
                    for (i = 1; i <= topI; i++)
                    {
                        // Only the first parameter that yields a boundary is used; later boundary
                        // parameters are ignored.
                        if (moMail.sContentBoundary == "")
                        {
                            mbParseTag(ref aIn[i], "boundary=", ref sResult);
                            moMail.sContentBoundary = StringFunctions.Trim(sResult);
                        }
                    }
                }
                mbParseTag(ref sMailheader, "Name=", ref moMail.sContentTypeName);
                aIn = StringFunctions.Split(moMail.sContentTypeName, ";");
                moMail.sContentTypeName = StringFunctions.Trim(aIn[0]);
                if (StringFunctions.Left(moMail.sContentTypeName, 1) == "\"")
                    moMail.sContentTypeName = StringFunctions.Mid(moMail.sContentTypeName, 1);
                if (StringFunctions.Right(moMail.sContentTypeName, 1) == "\"")
                    moMail.sContentTypeName = StringFunctions.Left(moMail.sContentTypeName, moMail.sContentTypeName.Length - 1);

                mbParseTag(ref sMailheader, "charset=", ref moMail.sContentTypeCharset);
                // Second lookup covers headers written as "charset = value".
                if (moMail.sContentTypeCharset == "")
                    mbParseTag(ref sMailheader, "charset =", ref moMail.sContentTypeCharset);

                aIn = StringFunctions.Split(moMail.sContentTypeCharset, ";");
                moMail.sContentTypeCharset = StringFunctions.Trim(StringFunctions.LCase(aIn[0]));
                if (StringFunctions.Left(moMail.sContentTypeCharset, 1) == "\"")
                    moMail.sContentTypeCharset = StringFunctions.Mid(moMail.sContentTypeCharset, 1);
                if (StringFunctions.Right(moMail.sContentTypeCharset, 1) == "\"")
                    moMail.sContentTypeCharset = StringFunctions.Left(moMail.sContentTypeCharset, moMail.sContentTypeCharset.Length - 1);

                mbParseTag(ref moMail.sMailHeader,
                    StringFunctions.vbCrLf() + "content-transfer-encoding:", ref moMail.sContentTransferEncoding);
                // If no Content-Transfer-Encoding header starts a line, the tag is searched
                // anywhere in the header.
                if (moMail.sContentTransferEncoding == "")
                    mbParseTag(ref moMail.sMailHeader, "content-transfer-encoding:", ref moMail.sContentTransferEncoding);
                aIn = StringFunctions.Split(moMail.sContentTransferEncoding, ";");
                moMail.sContentTransferEncoding = StringFunctions.Trim(StringFunctions.LCase(aIn[0]));

                mbParseTag(ref moMail.sMailHeader,
                    "filename=", ref moMail.sContentDispositionFileName);
                aIn = StringFunctions.Split(moMail.sContentDispositionFileName, ";");
                moMail.sContentDispositionFileName = aIn[0];
                if (StringFunctions.Left(moMail.sContentDispositionFileName, 1) == "\"")
                    moMail.sContentDispositionFileName = StringFunctions.Mid(moMail.sContentDispositionFileName, 1);
                if (StringFunctions.Right(moMail.sContentDispositionFileName, 1) == "\"")
                    moMail.sContentDispositionFileName = StringFunctions.Left(moMail.sContentDispositionFileName, moMail.sContentDispositionFileName.Length - 1);
                string sCharset = "";
                moMail.sContentDispositionFileName = gsReplaceQuotedIdentifier(moMail.sContentDispositionFileName, ref sCharset);
            }
            catch (Exception ex)
            {
                moClientInfo.LogSysEvent("Fehler ContentType:" + ex.Message);
            }
        }

        /// <summary>
        /// Reads the subject from its first line, decodes encoded words and hex escapes, and
        /// removes control characters. msReplaceEnconingText only fills sCharsetValue when a
        /// B-encoded word fails to decode, setting it to "utf-8"; in that case the header part is
        /// decoded with that charset and the subject read again. Otherwise the round-trip test
        /// decides whether to retry with the other charset, as in mSetFrom.
        /// </summary>
        private void mSetSubject()
        {
            string sMailHeaderValueTemp = "";
            string sCharsetValue = "";
            try
            {
                mbParseTag(ref moMail.sMailHeader, StringFunctions.vbCrLf() + "subject:", ref sMailHeaderValueTemp);

                var aSubject = StringFunctions.Split(sMailHeaderValueTemp, StringFunctions.vbCrLf());
                sMailHeaderValueTemp = aSubject[0];
                sMailHeaderValueTemp = gsReplaceQuotedIdentifier(sMailHeaderValueTemp, ref sCharsetValue);
                string sSubject;
                string sCharset;
                if (sCharsetValue != "")
                {
                    sSubject = msConvertComplete(sCharsetValue, true);
                    if (sSubject != "")
                    {
                        mbParseTag(ref sSubject, StringFunctions.vbCrLf() + "subject:", ref sMailHeaderValueTemp);
                        sCharset = "";
                        sMailHeaderValueTemp = gsReplaceQuotedIdentifier(sMailHeaderValueTemp, ref sCharset);
                    }
                }
                else
                {
                    int lLen;
                    int i;
                    lLen = sMailHeaderValueTemp.Length;
                    for (i = 1; i <= lLen; i++)
                    {
                        if (StringFunctions.Mid(sMailHeaderValueTemp, i, 1) != StringFunctions.Chr(StringFunctions.Asc(StringFunctions.Mid(sMailHeaderValueTemp, i, 1))).ToString())
                        {
                            switch (msHeaderEncode)
                            {
                                case "utf-7":
                                    sSubject = msConvertComplete("utf-8", true);
                                    break;
                                case "utf-8":
                                    sSubject = msConvertComplete("utf-7", true);
                                    break;
                                default:
                                    sSubject = "";
                                    break;
                            }

                            if (sSubject == "")
                            {
                                break;
                            }

                            mbParseTag(ref sSubject, StringFunctions.vbCrLf() + "subject:", ref sMailHeaderValueTemp);
                            sCharset = "";
                            sMailHeaderValueTemp = gsReplaceQuotedIdentifier(sMailHeaderValueTemp, ref sCharset);
                            sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.vbCrLf(), "", true);
                            sMailHeaderValueTemp = StringFunctions.Replace(sMailHeaderValueTemp, StringFunctions.Chr(0).ToString(), "", true);

                            break;
                        }
                    }
                }

                // A value that begins with "Thread-Index:" is treated as no subject.
                if (StringFunctions.Left(sMailHeaderValueTemp, 13) == "Thread-Index:")
                    sMailHeaderValueTemp = "";

                sMailHeaderValueTemp = StringFunctions.gsCleanupControlsChars(sMailHeaderValueTemp);
                moMail.sSubject = sMailHeaderValueTemp;
            }
            catch (Exception ex)
            {
                moClientInfo.LogSysEvent("Fehler Subject:" + sMailHeaderValueTemp + StringFunctions.vbCrLf() + moMail.sMailHeader + StringFunctions.vbCrLf() + ex.Message);
            }
        }

        /// <summary>
        /// Cuts the body out of sMailComplete and feeds every part to mAddContent. For multipart
        /// mails, the first part (aBody[0]) and the later parts are each examined: a nested
        /// multipart is split by its own boundary, and a second nested level is split once more.
        /// Each leaf part is first re-read from the raw bytes through msConvertPart; when that
        /// returns "", the text slice after the part's header is used instead. Errors are logged
        /// with the Message-ID and full text, keeping what was added before.
        /// </summary>
        private void mSetBody()
        {
            string sMailBody, sContent, sMailHeaderValueTemp;
            string[] aBody;
            string[] aBodyPart;
            string[] aBodyPart2;
            int i, j, k;
            EMailContent oContentType = null;
            EMailContent oContentPart = null;

            EMailContent oContentPart2 = null;
            EMailContent oContentPart3 = null;
            int lStart, lEnd;
            string sResult = "";
            string sString;
            MessageMime oMail;
            EMail oMailTest;
            byte[] asContentBody = null;

            try
            {
                // Without an empty line there is no body and nothing is added.
                lStart = StringFunctions.InStr(0, moMail.sMailComplete,
                    StringFunctions.vbCrLf() + StringFunctions.vbCrLf(), true);
                if (lStart == 0)
                    return;

                //Mailparsing über Boundary Beginn
                if (moMail.sContentBoundary != "")
                {

                    // With a top-level boundary the body runs from just after the first
                    // "--boundary" to before the closing marker. For boundary XYZ and closing
                    // "--XYZ--", lEnd points at the X, and subtracting 2 drops the leading "--".
                    lStart = StringFunctions.InStr(lStart, moMail.sMailComplete, "--" + moMail.sContentBoundary, false);

                    lStart = lStart + 2 + moMail.sContentBoundary.Length;

                    lEnd = StringFunctions.InStr(lStart, moMail.sMailComplete, moMail.sContentBoundary + "--", false);

                    // No closing marker: everything after the first boundary is kept.
                    if (lEnd == 0)
                        sMailBody = StringFunctions.Mid(moMail.sMailComplete, lStart);
                    else
                    {
                        sMailBody = StringFunctions.Mid(moMail.sMailComplete, lStart, lEnd - lStart - 2);
                    }
                }
                else
                {
                    sMailBody = StringFunctions.Mid(moMail.sMailComplete, lStart);
                }
                // Body in Bodyparts unterteilen
                sMailBody = msRemoveEmptyLines(sMailBody);

                //bodyparts parsen
                switch (moMail.sContentType)
                {
                    case "multipart/mixed":
                    case "multipart/related":
                    case "multipart/alternative":
                    case "multipart/report":
                    case "multipart/appledouble":
                    case "multipart/signed":
                        // oContentType takes the header of the first part; the text is then cut at
                        // that header's empty line and split on "--" plus the top-level boundary,
                        // so aBody[0] is the first part's content and every later element starts
                        // with its own header.
                        mbGetHeader(sMailBody, ref oContentType);

                        lStart = StringFunctions.InStr(0, sMailBody, StringFunctions.vbCrLf() + StringFunctions.vbCrLf(), true);
                        sMailBody = StringFunctions.Mid(sMailBody, lStart);
                        sMailBody = msRemoveEmptyLines(sMailBody);

                        aBody = StringFunctions.Split(sMailBody, "--" + moMail.sContentBoundary);

                        //Parse Hauptbody
                        int topI = aBody.Length - 1;
                        for (i = 0; i <= topI; i++)
                        {
                            //1. Parts aufsplitten
                            if (i == 0)
                            {
                                // The first part is routed by its own Content-Type; nested
                                // multiparts are split by their boundary and element 0, the text
                                // before the first nested boundary, is skipped by starting j at 1.
                                switch (oContentType.sContentType)
                                //Split nach Bodys depending on Contenttype
                                {
                                    case "multipart/alternative":
                                    case "multipart/related":
                                    case "multipart/appledouble":
                                    case "multipart/mixed":
                                    case "multipart/signed":
                                        // For multipart/related the closing marker searched is
                                        // "--boundary--", for the other types "boundary--"; the
                                        // two characters before lEnd are dropped when cutting.
                                        if (oContentType.sContentType == "multipart/related")
                                            lEnd = StringFunctions.InStr(lStart, aBody[i], "--" + oContentType.sContentTypeBoundary + "--", false);
                                        else
                                        {
                                            lEnd = StringFunctions.InStr(lStart, aBody[i], oContentType.sContentTypeBoundary + "--", false);
                                        }
                                        if (lEnd == 0)
                                            sContent = aBody[i];
                                        else
                                        {
                                            sContent = StringFunctions.Left(aBody[i], lEnd - 2);
                                        }
                                        sContent = msRemoveEmptyLines(sContent);
                                        aBodyPart = StringFunctions.Split(sContent, "--" + oContentType.sContentTypeBoundary);
                                        int topJ = aBodyPart.Length - 1;
                                        for (j = 1; j <= topJ; j++)
                                        {
                                            //Hauptbody Part header lesen
                                            mbGetHeader(aBodyPart[j], ref oContentPart);

                                            // A second nested multipart is split once more by its
                                            // boundary, and every piece from index 1 on is added
                                            // as a leaf part.
                                            switch (oContentPart.sContentType)
                                            {
                                                case "multipart/alternative":
                                                case "multipart/related":
                                                case "multipart/appledouble":
                                                case "multipart/signed":
                                                    //Multipart erkannt--> weiterparsen
                                                    if (oContentPart.sContentType == "multipart/related")
                                                        lEnd = StringFunctions.InStr(lStart, aBody[i], "--" + oContentPart.sContentTypeBoundary + "--", false);
                                                    else
                                                    {
                                                        lEnd = StringFunctions.InStr(lStart, aBody[i], oContentPart.sContentTypeBoundary + "--", false);
                                                    }
                                                    if (lEnd == 0)
                                                        sContent = aBody[i];
                                                    else
                                                    {
                                                        sContent = StringFunctions.Left(aBody[i], lEnd - 2);
                                                    }
                                                    sContent = msRemoveEmptyLines(sContent);
                                                    aBodyPart2 = StringFunctions.Split(sContent,
                                                        "--" + oContentPart.sContentTypeBoundary);
                                                    //loop thru multipart
                                                    int topJ2 = aBodyPart2.Length - 1;
                                                    for (k = 1; k <= topJ2; k++)
                                                    {
                                                        //header of multipart bodypart lesen
                                                        mbGetHeader(aBodyPart2[k], ref oContentPart2);

                                                        // The raw-byte re-read counts the k-th occurrence of
                                                        // the nested boundary in the whole message, so it
                                                        // decodes the part with its declared charset instead
                                                        // of the header charset.
                                                        sString =
                                                            msConvertPart(oContentPart2,
                                                                oContentPart.sContentTypeBoundary, k);
                                                        // Fallback when the re-read gives nothing: the
                                                        // piece's text after its first empty line.
                                                        if (sString == "")
                                                            {
                                                                sContent = aBodyPart2[k];
                                                                lStart = StringFunctions.InStr(0, sContent,
                                                                    StringFunctions.vbCrLf() +
                                                                    StringFunctions.vbCrLf(), true);
                                                                if (lStart > 0)
                                                                    sContent = StringFunctions.Mid(sContent, lStart);
                                                                sContent = msRemoveEmptyLines(sContent);
                                                            }
                                                        else
                                                            sContent = sString;
                                                        mAddContent(oContentPart2, sContent);
                                                    }
                                                    break;
                                                default:
                                                        //Kein Multipart nur einzelne BodyParts parsen
                                                        sString =
                                                            msConvertPart(oContentPart, oContentType.sContentTypeBoundary,
                                                                j);
                                                        if (sString == "")
                                                            {
                                                                sResult = aBodyPart[j];
                                                                lStart = StringFunctions.InStr(0, sResult,
                                                                    StringFunctions.vbCrLf() + StringFunctions.vbCrLf(), true);
                                                                if (lStart > 0)
                                                                    sResult = StringFunctions.Mid(sResult, lStart);
                                                                sResult = msRemoveEmptyLines(sResult);
                                                            }
                                                        else
                                                            sResult = sString;
                                                        mAddContent(oContentPart, sResult);
                                                        break;
                                            }
                                        }
                                        break;
                                    // An embedded message as first part: its text is parsed by a
                                    // second MessageMime in header-only mode, and its subject, cut
                                    // to 255 characters, becomes the file name. When the raw-byte
                                    // re-read succeeds, the raw bytes of part 1 with their header
                                    // removed are kept in asContentBody.
                                    case "message/rfc822":
                                        //Eingebettete Mail als Anhang
                                        sString = msConvertPart(oContentType, moMail.sContentBoundary, 1);
                                        if (sString == "")
                                        {
                                            sContent = aBody[i];
                                            lStart = StringFunctions.InStr(0, sContent, StringFunctions.vbCrLf() +
                                                                        StringFunctions.vbCrLf(), true);
                                            if (lStart > 0)
                                                sContent = StringFunctions.Mid(sContent, lStart);
                                            sContent = msRemoveEmptyLines(sContent);
                                        }
                                        else
                                        {
                                            msGetContentPart(moMail.sContentBoundary, oContentType.sContentTransferEncoding,
                                                oContentType.sContentTypeCharSet, i + 1, ref asContentBody);
                                            asContentBody = masRemoveHeader(asContentBody);
                                            sContent = sString;
                                        }
                                        oMail = new MessageMime();
                                        oMailTest = oMail.goParseMail(moClientInfo, sContent, -1, true);

                                        oContentType.sContentDispositionFileName = StringFunctions.Left(oMailTest.sSubject, 255);
                                        oContentType.asContentBody = asContentBody;
                                        mAddContent(oContentType, sContent);
                                        break;
                                    default:
                                    {
                                        // Any other single first part is re-read as occurrence 1
                                        // of the top-level boundary, falling back to the split
                                        // text.
                                        sString = msConvertPart(oContentType, moMail.sContentBoundary, 1);
                                        if (sString == "")
                                            {
                                                sResult = aBody[i];
                                                sResult = msRemoveEmptyLines(sResult);
                                            }
                                        else
                                            sResult = sString;

                                        mAddContent(oContentType, sResult);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                //weitere Parts / Attachments
                                mbGetHeader(aBody[i], ref oContentPart);
                                switch (oContentPart.sContentType)
                                {
                                    //Handle multipart
                                    case "multipart/alternative":
                                    case "multipart/related":
                                    case "multipart/appledouble":
                                    case "multipart/mixed":
                                    case "multipart/signed":
                                        if (oContentPart.sContentType == "multipart/related")
                                            lEnd = StringFunctions.InStr(lStart, aBody[i], "--" + oContentPart.sContentTypeBoundary + "--", false);
                                        else
                                        {
                                            lEnd = StringFunctions.InStr(lStart, aBody[i], oContentPart.sContentTypeBoundary + "--", false);
                                        }
                                        if (lEnd == 0)
                                            sContent = aBody[i];
                                        else
                                        {
                                            sContent = StringFunctions.Left(aBody[i], lEnd - 2);
                                        }
                                        sContent = msRemoveEmptyLines(sContent);
                                        aBodyPart = StringFunctions.Split(sContent, "--" + oContentPart.sContentTypeBoundary);
                                        int topJ = aBodyPart.Length - 1;
                                        for (j = 1; j <= topJ; j++)
                                        {
                                            // Each piece of a nested multipart in a later part is
                                            // routed again; a further nested multipart is split by
                                            // its boundary and its pieces added one by one.
                                            mbGetHeader(aBodyPart[j], ref oContentPart3);

                                            switch (oContentPart3.sContentType)
                                            {
                                                case "multipart/alternative":
                                                case "multipart/related":
                                                case "multipart/appledouble":
                                                case "multipart/signed":
                                                    if (oContentPart3.sContentType == "multipart/related")
                                                    {
                                                        lEnd = StringFunctions.InStr(lStart, aBodyPart[j], "--" + oContentPart3.sContentTypeBoundary + "--", false);
                                                    }
                                                    else
                                                    {
                                                        lEnd = StringFunctions.InStr(lStart, aBodyPart[j], oContentPart3.sContentTypeBoundary + "--", false);
                                                    }
                                                    oContentPart2 = null;
                                                    // Unlike the other branches, this cut does not test
                                                    // lEnd for 0 before using it.
                                                    sMailHeaderValueTemp = StringFunctions.Left(aBodyPart[j], lEnd - 2);
                                                    sMailHeaderValueTemp = msRemoveEmptyLines(sMailHeaderValueTemp);
                                                    aBodyPart2 = StringFunctions.Split(sMailHeaderValueTemp,
                                                        "--" + oContentPart3.sContentTypeBoundary);
                                                    int topK = aBodyPart2.Length - 1;
                                                    for (k = 1; k <= topK; k++)
                                                    {
                                                        mbGetHeader(aBodyPart2[k], ref oContentPart2);
                                                        sString =
                                                            msConvertPart(oContentPart3, oContentPart3.sContentTypeBoundary, k);
                                                        if (sString == "")
                                                        {
                                                            sMailHeaderValueTemp = aBodyPart2[k];
                                                            lStart = StringFunctions.InStr(0, sMailHeaderValueTemp, StringFunctions.vbCrLf() +
                                                                StringFunctions.vbCrLf(), true);
                                                            if (lStart > 0)
                                                                sMailHeaderValueTemp = StringFunctions.Mid(sMailHeaderValueTemp, lStart);
                                                            sMailHeaderValueTemp = msRemoveEmptyLines(sMailHeaderValueTemp);
                                                        }
                                                        else
                                                            sMailHeaderValueTemp = sString;

                                                        mAddContent(oContentPart2, sMailHeaderValueTemp);
                                                    }
                                                    break;
                                                default:
                                                    //Nur ein Multipart
                                                    sString =
                                                        msConvertPart(oContentPart3, oContentPart.sContentTypeBoundary, j);
                                                    if (sString == "")
                                                        {
                                                            sContent = aBodyPart[j];
                                                            lStart = StringFunctions.InStr(0, sContent,
                                                                StringFunctions.vbCrLf() + StringFunctions.vbCrLf(), true);
                                                            if (lStart > 0)
                                                                sContent = StringFunctions.Mid(sContent, lStart);
                                                            sContent = msRemoveEmptyLines(sContent);
                                                        }
                                                    else
                                                        sContent = sString;
                                                    mAddContent(oContentPart3, sContent);
                                                    break;
                                            }
                                        }
                                        break;
                                    // An embedded message in a later part is handled like the
                                    // first-part case, but re-read as occurrence i + 1 of the
                                    // top-level boundary.
                                    case "message/rfc822":
                                        sString =
                                            msConvertPart(oContentPart, moMail.sContentBoundary, i + 1);
                                        if (sString == "")
                                        {
                                            sContent = aBody[i];
                                            lStart = StringFunctions.InStr(0, sContent, StringFunctions.vbCrLf() +
                                                                        StringFunctions.vbCrLf(), true);
                                            if (lStart > 0)
                                                sContent = StringFunctions.Mid(sContent, lStart);
                                            sContent = msRemoveEmptyLines(sContent);
                                        }
                                        else
                                        {
                                            msGetContentPart(moMail.sContentBoundary, oContentType.sContentTransferEncoding,
                                                oContentType.sContentTypeCharSet, i + 1, ref asContentBody);
                                            asContentBody = masRemoveHeader(asContentBody);
                                            sContent = sString;
                                        }
                                        oMail = new MessageMime();

                                        oMailTest = oMail.goParseMail(moClientInfo, sContent, -1, true);

                                        oContentPart.sContentDispositionFileName = StringFunctions.Left(oMailTest.sSubject, 255);
                                        oContentPart.asContentBody = asContentBody;
                                        mAddContent(oContentPart, sContent);
                                        break;
                                    // Any other later part, such as an attachment, is re-read as
                                    // occurrence i + 1, since aBody[i] follows the (i + 1)-th
                                    // boundary line.
                                    default:
                                        sString =
                                                msConvertPart(oContentPart, moMail.sContentBoundary, i + 1);
                                    if (sString == "")
                                        {
                                            sContent = aBody[i];
                                            lStart = StringFunctions.InStr(0, sContent, StringFunctions.vbCrLf() +
                                                                        StringFunctions.vbCrLf(), true);
                                            if (lStart > 0)
                                                sContent = StringFunctions.Mid(sContent, lStart);
                                            sContent = msRemoveEmptyLines(sContent);
                                        }
                                        else
                                            sContent = sString;

                                        mAddContent(oContentPart, sContent);
                                        break;
                                }
                            }
                        }

                        break;
                    // A single-part mail gets one EMailContent built from the top-level header
                    // fields. Part number 0 makes msGetContentPart start at the first empty line
                    // of the raw bytes and run to the end.
                    default:
                        //Kein Multipart einzelne BodyParts parsen
                    {
                        oContentType = new EMailContent();
                        oContentType.sContentTypeBoundary = moMail.sContentBoundary;
                        oContentType.sContentType = moMail.sContentType;
                        oContentType.sContentTransferEncoding =
                            StringFunctions.LCase(moMail.sContentTransferEncoding);
                        oContentType.sContentTypeCharSet = StringFunctions.LCase(moMail.sContentTypeCharset);
                        oContentType.sContentDispositionFileName = moMail.sContentDispositionFileName;
                        oContentType.sContentTypeName = moMail.sContentTypeName;

                        sString = msConvertPart(oContentType, moMail.sContentBoundary, 0);
                                if (sString == "")
                        {
                            sResult = sMailBody;
                            sResult = msRemoveEmptyLines(sResult);
                        }
                        else
                            sResult = sString;

                        mAddContent(oContentType, sResult);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                moClientInfo.LogSysEvent("Fehler Body:" + ex.Message + StringFunctions.vbCrLf() + "MessageID:" + moMail.sMessageID + StringFunctions.vbCrLf() + moMail.sMailComplete);
            }
        }

        /// <summary>
        /// Decodes base64 text into asContentBody, retrying with up to 10 trailing characters cut
        /// off; content with two stray trailing characters decodes on the third attempt (i = 2).
        /// The bytes are then turned into text with UTF-8, except for the three ISO-8859 charsets,
        /// which are read with Encoding.UTF7. If all 11 attempts fail, the undecoded text becomes
        /// the body and asContentBody is left as it was.
        /// </summary>
        private void mHandleBase64(EMailContent oContent, string sContent)
        {
            bool bBase64 = false;
            int i = 0;
            do
            {

                try
                {
                    oContent.asContentBody = System.Convert.FromBase64String(StringFunctions.Left(sContent, sContent.Length - i));
                    bBase64 = true;
                    break;
                }
                catch (Exception)
                {
                }
                i++;
            }
            while (i <= 10);

            if (bBase64)
            {
                switch (StringFunctions.LCase(oContent.sContentTypeCharSet))
                {
                    case "utf-8":
                        oContent.sContentBody = System.Text.Encoding.UTF8.GetString(oContent.asContentBody);
                        break;
                    case "iso-8859-1":
                    case "iso-8859-2":
                    case "iso-8859-15":
                        oContent.sContentBody = System.Text.Encoding.UTF7.GetString(oContent.asContentBody);
                        break;
                    default:
                        oContent.sContentBody = System.Text.Encoding.UTF8.GetString(oContent.asContentBody);
                        break;
                }
            }
            else
            {
                oContent.sContentBody = sContent;
            }
        }

        /// <summary>
        /// Decodes a part and files it. Plain text, HTML and parts without a type are decoded by
        /// transfer encoding and go to colMailBody, unless they carry a file name or type name,
        /// which sends them to colAttachments. Calendar parts and all other types always become
        /// attachments. The finally blocks make sure the part is added even when decoding throws.
        /// </summary>
        private void mAddContent(EMailContent oContent, string sContent)
        {
            string sCharsetValue;

            // Type and encoding are lower-cased here so the comparisons below need not care how
            // the header wrote them.
            oContent.sContentType = StringFunctions.LCase(oContent.sContentType);
            oContent.sContentTransferEncoding = StringFunctions.LCase(oContent.sContentTransferEncoding);

            if ((oContent.sContentType == "text/html")
                | (oContent.sContentType == "text/plain") |
                string.IsNullOrEmpty(oContent.sContentType))
            {
                try
                {
                    switch (oContent.sContentTransferEncoding)
                    {
                        case "base64":
                            mHandleBase64(oContent, sContent);
                            break;
                        // Quoted-printable, 8bit and 7bit all go through the same escape decoding
                        // with the part's charset; only base64 differs, and unknown encodings keep
                        // the text as is.
                        case "quoted-printable":
                            sCharsetValue = StringFunctions.LCase(oContent.sContentTypeCharSet);
                            oContent.sContentBody = gsReplaceQuotedIdentifier(sContent, ref sCharsetValue);
                            break;
                        case "8bit":
                            sCharsetValue = StringFunctions.LCase(oContent.sContentTypeCharSet);
                            oContent.sContentBody = gsReplaceQuotedIdentifier(sContent, ref sCharsetValue);
                            break;
                        case "7bit":
                            sCharsetValue = StringFunctions.LCase(oContent.sContentTypeCharSet);
                            oContent.sContentBody = gsReplaceQuotedIdentifier(sContent, ref sCharsetValue);
                            break;
                        default:
                            oContent.sContentBody = sContent;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    moClientInfo.LogSysEvent("AddContent Fehler 1:" + ex.Message);
                    oContent.sContentBody = sContent;
                }
                finally
                {
                    if (string.IsNullOrEmpty(oContent.sContentDispositionFileName) && string.IsNullOrEmpty(oContent.sContentTypeName))
                        moMail.colMailBody.Add(oContent, "", -1, -1);
                    else
                        moMail.colAttachments.Add(oContent, "", -1, -1);
                }
            }
            else if (oContent.sContentType == "text/calendar")
            {
                // Calendar parts keep raw bytes: base64 fills them directly, otherwise they are
                // produced from the text with UTF-8, or with Encoding.UTF7 for the ISO-8859
                // charsets.
                if (oContent.sContentTransferEncoding == "base64")
                    mHandleBase64(oContent, sContent);
                else
                    oContent.sContentBody = sContent;

                if (oContent.asContentBody == null || oContent.asContentBody.Length == 0)
                {
                    // calendar item before last encoding happened
                    System.Text.Encoding oEncoding;
                    switch (StringFunctions.LCase(oContent.sContentTypeCharSet))
                    {
                        case "utf-8":
                            oEncoding = System.Text.Encoding.UTF8;
                            break;
                        case "iso-8859-1":
                        case "iso-8859-2":
                        case "iso-8859-15":
                            oEncoding = System.Text.Encoding.UTF7;
                            break;
                        default:
                            oEncoding = System.Text.Encoding.UTF8;
                            break;
                    }
                    oContent.asContentBody = oEncoding.GetBytes(sContent);
                }

                // sometimes there is no name. this is a dirty work around to create one
                if (string.IsNullOrEmpty(oContent.sContentTypeName))
                    if (string.IsNullOrEmpty(oContent.sContentDispositionFileName))
                        oContent.sContentTypeName = "calendar.ics";
                    else
                         oContent.sContentTypeName = oContent.sContentDispositionFileName;

                moMail.colAttachments.Add(oContent, "", -1, -1);

            }
            else
            {
                try
                {
                    // Other parts: base64 yields bytes; embedded messages keep decoded text only,
                    // their bytes having been set by mSetBody; everything else keeps decoded text
                    // plus bytes, UTF-8 for quoted-printable and UTF-16 (Encoding.Unicode)
                    // otherwise.
                    if (oContent.sContentTransferEncoding == "base64")
                        mHandleBase64(oContent, sContent);
                    else
                    {
                        if (oContent.sContentType == "message/rfc822")
                        {
                            sCharsetValue = StringFunctions.LCase(oContent.sContentTypeCharSet);
                            sContent = gsReplaceQuotedIdentifier(sContent, ref sCharsetValue);
                            oContent.sContentBody = sContent;
                        }
                        else
                        {
                            sCharsetValue = StringFunctions.LCase(oContent.sContentTypeCharSet);
                            sContent = gsReplaceQuotedIdentifier(sContent, ref sCharsetValue);
                            oContent.sContentBody = sContent;

                            if (oContent.sContentTransferEncoding == "quoted-printable")
                                oContent.asContentBody = System.Text.Encoding.UTF8.GetBytes(sContent);
                            else
                            {
                                oContent.asContentBody = System.Text.Encoding.Unicode.GetBytes(sContent);
                            }
                        }
                    }

                    // A part named smime.p7s sets sSigned to "0" on the mail.
                    if (oContent.sContentTypeName == "smime.p7s")
                        moMail.sSigned = "0";
                }
                catch (Exception ex)
                {
                    moClientInfo.LogSysEvent("AddContent Fehler 2: " + ex.Message);
                    // On a decoding error the undecoded text is kept as body and its UTF-16 bytes
                    // as content.
                    oContent.asContentBody = System.Text.Encoding.Unicode.GetBytes(sContent);
                    oContent.sContentBody = sContent;
                }
                
                finally
                {
                    moMail.colAttachments.Add(oContent, "", -1, -1);
                }
            }
        }

        /// <summary>
        /// Splits one address entry into address and display name: the text between the first
        /// '&lt;' and the next '&gt;' becomes sEMail, the text before '&lt;' the alias with one
        /// pair of double or single quotes removed. For Some Name &lt;box&gt;, sEMail is "box" and
        /// sAlias "Some Name". Without a bracket pair both receive the whole trimmed entry. An
        /// alias of "0" becomes empty. Always returns true.
        /// </summary>
        public static bool bParseMail(string sComplete, ref string sEMail, ref string sAlias)
        {
            int lStart = StringFunctions.InStr(0, sComplete, "<", true);
            int lEnd = StringFunctions.InStr(lStart, sComplete, ">", true);
            if (lStart > 0 & lStart < lEnd)
            {
                sEMail = StringFunctions.Trim(StringFunctions.Mid(sComplete, lStart + 1, lEnd - 1 - lStart));
                sAlias = StringFunctions.Trim(StringFunctions.Left(sComplete, lStart - 1));
                if (StringFunctions.Left(sAlias, 1) == "\"")
                    sAlias = StringFunctions.Mid(sAlias, 2);
                if (StringFunctions.Right(sAlias, 1) == "\"")
                    sAlias = StringFunctions.Mid(sAlias, 1, sAlias.Length - 1);
                if (StringFunctions.Left(sAlias, 1) == "'")
                    sAlias = StringFunctions.Mid(sAlias, 2);
                if (StringFunctions.Right(sAlias, 1) == "'")
                    sAlias = StringFunctions.Mid(sAlias, 1, sAlias.Length - 1);
                if (sAlias == "0")
                    sAlias = "";
            }
            else
            {
                sEMail = sComplete;
                sAlias = sComplete;
            }
            sEMail = StringFunctions.Trim(sEMail);
            sAlias = StringFunctions.Trim(sAlias);
            return true;
        }

        /// <summary>
        /// Returns the value of sTag from sParseString. It gives false and an empty result when the
        /// tag is absent or found at or after mlStartBody. The value is gathered line by line while
        /// the next line is folded (CRLF followed by tab or space), the line before the break ends
        /// with ',', or, for ':' tags, the value ends with ';'. For '=' tags only the rest of the
        /// line is taken, so for boundary="abc"; x=y the result is abc"; x=y with the leading quote
        /// gone, which is why callers split on ';' afterwards. lRows is not read.
        /// </summary>
        private bool mbParseTag(ref string sParseString, string sTag, ref string sResult, int lRows = 1)
        {
            int lStart;
            int lEnd;
            string sString = "<EMPTY>";
            sResult = string.Empty;
            bool bFound = false;
            // '=' tags are parameters inside a header, where a trailing ';' separates parameters
            // rather than continuing the value.
            bool bSimpleEnd = (StringFunctions.Right(sTag, 1) == "="); 
            lStart = StringFunctions.InStr(0, sParseString, sTag, false);
            if (lStart <= 0)
            {
                return bFound;
            }
            if (lStart >= mlStartBody)
            {
                return bFound;
            }
            lStart = lStart + StringFunctions.Len(sTag);
            lEnd = lStart;
            // The "<EMPTY>" marker forces at least one pass so the first line is always read, and
            // it later distinguishes "nothing collected" from an empty value.
            while ((StringFunctions.Right(sString, 1) == ";" & !bSimpleEnd)
                | StringFunctions.Mid(sParseString, lEnd - 1, 1) == "," | sString == "<EMPTY>" | StringFunctions.Mid(sParseString, lEnd, 3) == StringFunctions.vbCrLf() + StringFunctions.vbTab() |
                StringFunctions.Mid(sParseString, lEnd, 3) == StringFunctions.vbCrLf() + " ")
            {
                lEnd = lEnd + 1;
                int lNextEnd = StringFunctions.InStr(lEnd, sParseString, StringFunctions.vbCrLf(), true);
                // Without a further line break the value runs to the end of the string.
                if (lNextEnd <= 0 & sParseString.Length >= lEnd)
                {
                    lEnd = sParseString.Length + 1;
                } else {
                    lEnd = lNextEnd;
                }
                if (lEnd > lStart)
                {
                    sString = StringFunctions.Mid(sParseString, lStart, lEnd - lStart);
                    sString = StringFunctions.Trim(sString);
                }
                else
                {
                    break;
                }
            }
            if (sString == "<EMPTY>")
                sString = string.Empty;
            else
            {
                // A comma before a line break becomes ';' so that folded address lists keep a
                // separator once the breaks are removed; then folding whitespace and NULs are
                // stripped.
                sString = StringFunctions.Replace(sString, "," + StringFunctions.vbCrLf(), ";" + StringFunctions.vbCrLf(), true);
                sString = StringFunctions.Replace(sString, StringFunctions.vbCrLf() + StringFunctions.vbTab(), "", true);
                sString = StringFunctions.Replace(sString, StringFunctions.vbCrLf() + " ", "", true);
                sString = StringFunctions.Replace(sString, StringFunctions.Chr(0).ToString(), "", true);
                sString = StringFunctions.Trim(sString);
                if (StringFunctions.Right(sTag, 1) == "=")
                {
                    if (StringFunctions.Left(sString, 1) == "\"")
                        sString = StringFunctions.Mid(sString, 2);
                    if (StringFunctions.Right(sString, 1) == ";")
                        sString = StringFunctions.Mid(sString, 1, sString.Length - 1);
                    if (StringFunctions.Right(sString, 1) == "\"")
                        sString = StringFunctions.Mid(sString, 1, sString.Length - 1);
                }
                if (StringFunctions.Right(sTag, 1) == ":")
                    if (StringFunctions.Right(sString, 1) == ";")
                        sString = StringFunctions.Mid(sString, 1, sString.Length - 1);
            }
            sResult = StringFunctions.Trim(sString);
            bFound = true;

            return bFound;
        }

        /// <summary>
        /// Rewrites an address list so entries are joined by "$;$". A ';' outside double quotes
        /// always separates; a ',' outside quotes separates only after an '@' has been seen in the
        /// current entry, so the comma in an unquoted Last, First display name does not split it.
        /// Quote characters are dropped from the output. Always returns true.
        /// </summary>
        private bool mbSetSeperator(string sString, ref string sResult)
        {
            char cChar;
            bool bInQuote;
            bool bEMail = false;
            string sString2 = "";
            sResult = "";
            bInQuote = false;
            foreach (var tempLoopVar_cChar in sString)
            {
                cChar = tempLoopVar_cChar;
                if (cChar == '@') bEMail = true;
                if (cChar == '\"')
                    bInQuote = !bInQuote;
                else
                {
                    bool bSeparator = cChar == ';' & !bInQuote | (bEMail & !bInQuote & (cChar == ';' | cChar == ','));
                    if (bSeparator)
                    {
                        if (sResult != "")
                            sResult = sResult + "$;$";
                        sResult = sResult + sString2;
                        bEMail = false;
                        sString2 = "";
                    }
                    else
                    {
                        sString2 += cChar;
                    }
                }
            }
            if (sString2 != "")
            {
                if (sResult != "")
                    sResult = sResult + "$;$";
                sResult = sResult + sString2;
            }
            return true;
        }

        /// <summary>
        /// Removes only leading CRLF pairs; blank lines inside or at the end of the text stay.
        /// </summary>
        private string msRemoveEmptyLines(string sString)
        {
            int lLen = StringFunctions.vbCrLf().Length;
            while (StringFunctions.Left(sString, lLen) == StringFunctions.vbCrLf())
            {
                sString = StringFunctions.Mid(sString, lLen + 1);
            }
            return sString;
        }

        /// <summary>
        /// Reads a part header, the text up to the part's first empty line, into a new EMailContent
        /// assigned to oContentPart. Without an empty line it returns early and oContentPart keeps
        /// whatever it referenced before. Content type is lower-cased, cut to 50 characters and
        /// trimmed; name and filename are taken between quotes when quoted, otherwise through
        /// mbParseTag; charset, boundary, transfer encoding, disposition and Content-ID follow,
        /// each cut at ';'.
        /// </summary>
        private bool mbGetHeader(string sString, ref EMailContent oContentPart)
        {
            EMailContent oContent = new EMailContent();
            string sMailHeader;
            int i;
            string[] aIn;
            int lStart;
            string sCharset;
            lStart = StringFunctions.InStr(0, sString, StringFunctions.vbCrLf() + StringFunctions.vbCrLf(), true);
            sMailHeader = StringFunctions.Left(sString, lStart);
            if (string.IsNullOrEmpty(sMailHeader))
                return true;
            mbParseTag(ref sMailHeader, "content-type:", ref oContent.sContentType);
            aIn = StringFunctions.Split(oContent.sContentType, ";");
            oContent.sContentType = StringFunctions.LCase(aIn[0]);
            oContent.sContentType = StringFunctions.Left(oContent.sContentType, 50);
            oContent.sContentType = StringFunctions.Trim(oContent.sContentType);
            // For a quoted name, i is moved past "name=" and the text up to the next quote is
            // taken; iEnd is that length, and a missing closing quote sends the value to the
            // mbParseTag branch.
            i = sMailHeader.IndexOf("name=", StringComparison.OrdinalIgnoreCase);
            if (i > -1)
            {
                i += 5;
                var iEnd = (sMailHeader.IndexOf("\"", i + 1) - i - 1);
                if (sMailHeader.IndexOf("\"", i) == i && iEnd > -1)
                    oContent.sContentTypeName = sMailHeader.Substring(i + 1, iEnd);
                else
                {
                    mbParseTag(ref sMailHeader, "Name=", ref oContent.sContentTypeName);
                    aIn = StringFunctions.Split(oContent.sContentTypeName, ";");
                    oContent.sContentTypeName = aIn[0];
                    if (StringFunctions.Left(oContent.sContentTypeName, 1) == "\"")
                        oContent.sContentTypeName = StringFunctions.Mid(oContent.sContentTypeName, 1);
                    if (StringFunctions.Right(oContent.sContentTypeName, 1) == "\"")
                        oContent.sContentTypeName = StringFunctions.Left(oContent.sContentTypeName, oContent.sContentTypeName.Length - 1);
                }
                sCharset = "";
                oContent.sContentTypeName = gsReplaceQuotedIdentifier(oContent.sContentTypeName, ref sCharset);
            }
            mbParseTag(ref sMailHeader, "charset=", ref oContent.sContentTypeCharSet);
            if (oContent.sContentTypeCharSet == "")
                mbParseTag(ref sMailHeader, "charset =", ref oContent.sContentTypeCharSet);
            aIn = StringFunctions.Split(oContent.sContentTypeCharSet, ";");
            oContent.sContentTypeCharSet = StringFunctions.LCase(aIn[0]);
            if (StringFunctions.Right(oContent.sContentTypeCharSet, 1) == "\"")
                oContent.sContentTypeCharSet = StringFunctions.Left(oContent.sContentTypeCharSet, oContent.sContentTypeCharSet.Length - 1);

            mbParseTag(ref sMailHeader, "boundary=", ref oContent.sContentTypeBoundary);
            aIn = StringFunctions.Split(oContent.sContentTypeBoundary, ";");
            oContent.sContentTypeBoundary = aIn[0];
            if (StringFunctions.Right(oContent.sContentTypeBoundary, 1) == "\"")
                oContent.sContentTypeBoundary = StringFunctions.Left(oContent.sContentTypeBoundary, oContent.sContentTypeBoundary.Length - 1);

            mbParseTag(ref sMailHeader, "content-transfer-encoding:", ref oContent.sContentTransferEncoding);
            aIn = StringFunctions.Split(oContent.sContentTransferEncoding, ";");
            oContent.sContentTransferEncoding = StringFunctions.LCase(aIn[0]);

            mbParseTag(ref sMailHeader, "content-disposition:", ref oContent.sContentDisposition);
            aIn = StringFunctions.Split(oContent.sContentDisposition, ";");
            oContent.sContentDisposition = aIn[0];
            i = sMailHeader.IndexOf("filename=", StringComparison.OrdinalIgnoreCase);
            if (i > -1)
            {
                i += 9;
                var iEnd = (sMailHeader.IndexOf("\"", i + 1) - i - 1);
                if (sMailHeader.IndexOf("\"", i) == i && iEnd > -1)
                    oContent.sContentDispositionFileName = sMailHeader.Substring(i + 1, iEnd);
                else
                {
                    mbParseTag(ref sMailHeader, "filename=", ref oContent.sContentDispositionFileName);
                    aIn = StringFunctions.Split(oContent.sContentDispositionFileName, ";");
                    oContent.sContentDispositionFileName = aIn[0];
                    if (StringFunctions.Left(oContent.sContentDispositionFileName, 1) == "\"")
                        oContent.sContentDispositionFileName = StringFunctions.Mid(oContent.sContentDispositionFileName, 1);
                    if (StringFunctions.Right(oContent.sContentDispositionFileName, 1) == "\"")
                        oContent.sContentDispositionFileName = StringFunctions.Left(oContent.sContentDispositionFileName, oContent.sContentDispositionFileName.Length - 1);
                }
                sCharset = "";
                oContent.sContentDispositionFileName = gsReplaceQuotedIdentifier(oContent.sContentDispositionFileName, ref sCharset);
            }
            mbParseTag(ref sMailHeader, "Content-ID:", ref oContent.sContentID);
            aIn = StringFunctions.Split(oContent.sContentID, ";");
            oContent.sContentID = aIn[0];
            // Angle brackets around the Content-ID are removed so the value can be compared with
            // cid: references without them.
            if (StringFunctions.Left(oContent.sContentID, 1) == "<")
                oContent.sContentID = StringFunctions.Mid(oContent.sContentID, 2);
            if (StringFunctions.Right(oContent.sContentID, 1) == ">")
                oContent.sContentID = StringFunctions.Mid(oContent.sContentID, 1, oContent.sContentID.Length - 1);

            oContentPart = oContent;
            return true;
        }

        /// <summary>
        /// Decodes a header or body value: encoded words first, then soft line breaks ("=" at line
        /// end) are removed, then hex escapes are decoded with the charset, and "=3D" becomes "="
        /// last. gsReplaceEncoding skips "=3D", and replacing it at the end keeps the produced '='
        /// from being read as the start of another escape. sCharset may come back as "utf-8" when a
        /// B-encoded word failed.
        /// </summary>
        public string gsReplaceQuotedIdentifier(string sContent, ref string sCharset)
        {
            string sReturn = msReplaceEnconingText(sContent, ref sCharset);
            sReturn = StringFunctions.Replace(sReturn, "=" + StringFunctions.vbCrLf(), "", true);
            sReturn = gsReplaceEncoding(sReturn, sCharset);
            sReturn = StringFunctions.Replace(sReturn, "=3D", StringFunctions.Chr(0x3D).ToString(), true);
            sReturn = msRemoveEmptyLines(sReturn);
            return sReturn;
        }

        private string msReplaceEnconingText(string sContent)
        {
            string sText = sContent;           
            var sCharset = "";
            return msReplaceEnconingText(sText, ref sCharset);
        }

        /// <summary>
        /// Decodes RFC 2047 encoded words of the form =?charset?encoding?text?=. Three searches
        /// find the charset '?', the encoding '?' and the closing "?=", and the inner text split on
        /// '?' gives charset, encoding letter and text. B words are base64-decoded with the charset
        /// and NULs stripped; any other letter goes through gsReplaceEncoding and underscores turn
        /// into spaces, since Q encoding writes a space as '_'. Each word is replaced everywhere it
        /// occurs.
        /// </summary>
        private string msReplaceEnconingText(string sContent, ref string sCharset)
        {
            int i;
            string sReturn;
            string sContentTemp;
            string[] aContent;
            string sOldContent;
            string sCharsetTemp;
            System.Text.Encoding oEncoding;
            sReturn = sContent;
            for (i = StringFunctions.InStr(1, sReturn, "=?", true); i > 0; i = StringFunctions.InStr(i + 1, sReturn, "=?", true))
            {
                int j;
                j = StringFunctions.InStr(i + 2, sReturn, "?", true);
                j = StringFunctions.InStr(j + 1, sReturn, "?", true);
                j = StringFunctions.InStr(j + 1, sReturn, "?=", true);
                sContentTemp = StringFunctions.Mid(sReturn, i, j - i + 2);
                aContent = StringFunctions.Split(StringFunctions.Mid(sContentTemp, 3, sContentTemp.Length - 4), "?");
                switch (StringFunctions.LCase(aContent[1]))
                {
                    case "b":
                        try
                        {
                            sCharsetTemp = StringFunctions.LCase(aContent[0]);
                            oEncoding = moGetEncoding(sCharsetTemp);
                            sOldContent = oEncoding.GetString(Convert.FromBase64String(aContent[2]));
                            sOldContent = StringFunctions.Replace(sOldContent, StringFunctions.Chr(0).ToString(), "", true);
                            sReturn = StringFunctions.Replace(sReturn, sContentTemp, sOldContent, true);
                            sReturn = StringFunctions.Replace(sReturn, StringFunctions.Chr(0).ToString(), "", true);
                        }
                        catch (Exception)
                        {
                            // A failed B word stops decoding: the text so far is returned
                            // unchanged from here on and the caller learns "utf-8" through
                            // sCharset.
                            sCharset = "utf-8";
                            return sReturn;
                        }

                        break;
                    default:
                        sReturn = StringFunctions.Replace(sReturn, sContentTemp, gsReplaceEncoding(aContent[2], StringFunctions.LCase(aContent[0])), true);
                        sReturn = StringFunctions.Replace(sReturn, "_", " ", true);
                        break;
                }
            }

            return sReturn;
        }

        /// <summary>
        /// Resolves stored address information for the sender and every To, Cc and Bcc entry; oFrom
        /// must have been created by mSetFrom first.
        /// </summary>
        private void mSetAddressInfo(ClientInfo oclientinfo)
        {
            moMail.oFrom.SetAddressInfo(oclientinfo);
            foreach (EMailAddress oto in moMail.colTo)
                oto.SetAddressInfo(oclientinfo);
            foreach (EMailAddress occ in moMail.colCC)
                occ.SetAddressInfo(oclientinfo);
            foreach (EMailAddress obcc in moMail.colBCC)
                obcc.SetAddressInfo(oclientinfo);
        }

        /// <summary>
        /// Decodes "=XX" hex escapes with the given charset, else the mail's charset, else UTF-7.
        /// At each '=' up to three consecutive escapes are read as bytes. The longest run that
        /// decodes to exactly one character, and that differs from the shorter run's result,
        /// replaces every occurrence of that escape text. Escapes that are "=3D", invalid hex,
        /// zero, or part of a URL are skipped.
        /// </summary>
        private string gsReplaceEncoding(string sContent, string sCharset)
        {
            int lLen;
            byte[] abChar = null, abChar4 = null, abChar6 = null;
            byte b1, b2, b3;
            string sCharReplaceBy, sChar, sChar4, sChar6, sReplacement;
            System.Text.Encoding oEncoding = null;
            string sEncoded = "";
            try
            {
                if (sCharset != "")
                {
                    oEncoding = moGetEncoding(sCharset);
                }
                else
                {
                    if (string.IsNullOrEmpty(moMail.sContentTypeCharset))
                        oEncoding = System.Text.Encoding.UTF7;
                    else
                    {
                        oEncoding = moGetEncoding(StringFunctions.LCase(moMail.sContentTypeCharset));
                    }
                }
            }
            catch (Exception)
            {
            }

            if (oEncoding == null)
                oEncoding = System.Text.Encoding.UTF7;
            sCharReplaceBy = sContent;
            lLen = StringFunctions.InStr(1, sCharReplaceBy, "=", true);
            while (lLen > 0)
            {

                sChar = "";
                sChar4 = "";
                sChar6 = "";
                try
                {
                    if (StringFunctions.Mid(sCharReplaceBy, lLen, 3) != "=3D")
                    {
                        // The escape is converted to a Visual Basic hex literal and parsed, so
                        // "=4F" becomes "&H4F", byte 79; invalid hex throws and is treated as 0.
                        b1 = Microsoft.VisualBasic.CompilerServices.Conversions.ToByte(StringFunctions.Replace(StringFunctions.Mid(sCharReplaceBy, lLen, 3), "=", "&H", true));
                        if (b1 != 0)
                            if (mbIsInURL(StringFunctions.Left(sCharReplaceBy, lLen)))
                                b1 = 0;
                    }
                    else
                    {
                        b1 = 0;
                    }
                }
                catch (Exception)
                {
                    b1 = 0;
                }

                if (b1 != 0)
                {
                    try
                    {
                        if (StringFunctions.Mid(sCharReplaceBy, lLen + 3, 1) == "=")
                            b2 = Microsoft.VisualBasic.CompilerServices.Conversions.ToByte(StringFunctions.Replace(StringFunctions.Mid(sCharReplaceBy, lLen + 3, 3), "=", "&H", true));
                        else
                        {
                            b2 = 0;
                        }
                    }
                    catch (Exception)
                    {
                        b2 = 0;
                    }
                }
                else
                {
                    b2 = 0;
                }

                if (b2 != 0)
                {
                    try
                    {
                        if (StringFunctions.Mid(sCharReplaceBy, lLen + 6, 1) == "=")
                            b3 = Microsoft.VisualBasic.CompilerServices.Conversions.ToByte(StringFunctions.Replace(StringFunctions.Mid(sCharReplaceBy, lLen + 6, 3), "=", "&H", true));
                        else
                        {
                            b3 = 0;
                        }
                    }
                    catch (Exception)
                    {
                        b3 = 0;
                    }
                }
                else
                {
                    b3 = 0;
                }

                // b1, b2 and b3 say how many escapes in a row are valid; the three candidate runs,
                // 9, 6 and 3 characters long, are prepared from them.
                if (b3 != 0)
                {
                    abChar = new byte[] { b1, b2, b3 };
                    abChar4 = new byte[] { b1, b2 };
                    abChar6 = new byte[] { b1 };
                    sChar = StringFunctions.Mid(sCharReplaceBy, lLen, 9);
                    sChar4 = StringFunctions.Mid(sCharReplaceBy, lLen, 6);
                    sChar6 = StringFunctions.Mid(sCharReplaceBy, lLen, 3);
                }
                else
                {
                    if (b2 != 0)
                    {
                        abChar = null;
                        abChar4 = new byte[] { b1, b2 };
                        abChar6 = new byte[] { b1 };
                        sChar = "";
                        sChar4 = StringFunctions.Mid(sCharReplaceBy, lLen, 6);
                        sChar6 = StringFunctions.Mid(sCharReplaceBy, lLen, 3);
                    }
                    else
                    {
                        if (b1 != 0)
                        {
                            abChar = null;
                            abChar4 = null;
                            abChar6 = new byte[] { b1 };
                            sChar = "";
                            sChar4 = "";
                            sChar6 = StringFunctions.Mid(sCharReplaceBy, lLen, 3);
                        }
                    }
                }

                if (sChar6 != "")
                {
                    sReplacement = "";
                    if (sChar != "")
                    {
                        sReplacement = oEncoding.GetString(abChar);
                        if (sReplacement.Length == 1)
                        {
                            sEncoded = sChar;
                        }
                        else
                            sReplacement = "";
                    }
                    // A three-byte result identical to the two-byte one means the third byte adds
                    // nothing, so the shorter run is tried instead; the same test then applies
                    // between two bytes and one.
                    if (sChar4 != "" & sReplacement != "")
                        if (sReplacement == oEncoding.GetString(abChar4))
                            sReplacement = "";
                    if (sChar4 != "" & sReplacement == "")
                    {
                        sReplacement = oEncoding.GetString(abChar4);
                        if (sReplacement.Length == 1)
                        {
                            sEncoded = sChar4;
                        }
                        else
                            sReplacement = "";
                    }
                    if (sChar6 != "" & sReplacement != "")
                        if (sReplacement == oEncoding.GetString(abChar6))
                            sReplacement = "";
                    if (sChar6 != "" & sReplacement == "")
                    {
                        sReplacement = oEncoding.GetString(abChar6);
                        if (sReplacement.Length == 1)
                        {
                            sEncoded = sChar6;
                        }
                        else
                            sReplacement = "";
                    }

                    if (sReplacement != "")
                    {
                        // This specific three-escape sequence is removed instead of replaced by
                        // its character.
                        if (sEncoded == "=EF=BF=BC")
                            sCharReplaceBy = StringFunctions.Replace(sCharReplaceBy, sEncoded, "", true);
                        else
                        {
                            sCharReplaceBy = StringFunctions.Replace(sCharReplaceBy, sEncoded, StringFunctions.Left(sReplacement, 1), true);
                        }
                        // After a replacement the search resumes at the same position, since the
                        // decoded character now sits there and the next escape may follow right
                        // after it.
                        lLen = StringFunctions.InStr(lLen, sCharReplaceBy, "=", true);
                    }
                    else
                    {
                        lLen = StringFunctions.InStr(lLen + 1, sCharReplaceBy, "=", true);
                    }
                }
                else
                {
                    lLen = StringFunctions.InStr(lLen + 1, sCharReplaceBy, "=", true);
                }
            }

            return sCharReplaceBy;
        }

        private bool mbIsInURL(string sContent)
        {
            int i;
            for (i = sContent.Length - 1; i >= 0; i -= 1)
            {
                if (!(sContent.Length > 1))
                    return false;
    
                    var sChar1 = sContent[i].ToString();
                    var sChar2 = StringFunctions.Mid(sContent, i, 2);
                    if (sChar1 == " " | sChar1 == "<" | sChar2 == StringFunctions.vbCrLf())
                        return false;

                    if (i >= 8)
                    { 
                        if (StringFunctions.Mid(sContent, i - 7, 7) == "http://")
                            return true;
                        if (i >= 9)
                            if (StringFunctions.Mid(sContent, i - 8, 8) == "https://")
                                return true;

                    }
                    else
                    {
                        return false;
                    }
            }
            return false;
        }

        private string msGetContentPart(string sBoundary, string sEncoding, string sCharset, int lPart)
        {
            byte[] asArrayBytes = null;
            // Overload for callers that need only the text; the byte copy is discarded.
            return msGetContentPart(sBoundary, sEncoding, sCharset, lPart, ref asArrayBytes);
        }

        /// <summary>
        /// Cuts part lPart out of the raw bytes asMailComplete: it finds the lPart-th occurrence of
        /// "--boundary", starts after it, and ends at the next occurrence or at the end. Part 0
        /// runs from the first occurrence to the end. An empty boundary is replaced by CRLF CRLF,
        /// whose end marker is CRLF CRLF followed by '.'. The bytes are decoded with the part's
        /// charset, UTF-8 for base64, and "" is returned when no encoding is found.
        /// </summary>
        private string msGetContentPart(string sBoundary, string sEncoding, string sCharset, int lPart, ref byte[] asTarget)
        {
            sBoundary = "--" + sBoundary;
            System.Text.Encoding oEncoding;
            byte[] abBoundary;
            int lFirst = 0, lLast;

            try
            {
                if (sCharset != "")
                {
                    oEncoding = moGetEncoding(sCharset);
                }
                else
                {
                    if (string.IsNullOrEmpty(moMail.sContentTypeCharset))
                        oEncoding = System.Text.Encoding.UTF7;
                    else
                    {
                        oEncoding = moGetEncoding(StringFunctions.LCase(moMail.sContentTypeCharset));
                    }
                }

                if (sBoundary == "--")
                    sBoundary = StringFunctions.vbCrLf() + StringFunctions.vbCrLf();
            }
            catch (Exception)
            {
                oEncoding = null;
            }

            if (sEncoding == "base64")
                oEncoding = System.Text.Encoding.UTF8;

            if (oEncoding == null)
                return "";
            
            abBoundary = System.Text.Encoding.UTF8.GetBytes(sBoundary);

            // Each search starts one byte after the previous hit, so lPart 2 finds the first
            // marker at p1 and then the next one from p1 + 1.
            if (lPart > 0)
            {
                for (int i = 1; i <= lPart; i++)
                {
                    if (lFirst != 0)
                        lFirst = lFirst + 1;
                    lFirst = mlGetArrayIndex(moMail.asMailComplete, abBoundary, lFirst);
                }

                lFirst = lFirst + abBoundary.Length;                                                
                if (sBoundary == StringFunctions.vbCrLf() + StringFunctions.vbCrLf())
                {
                    abBoundary = System.Text.Encoding.UTF8.GetBytes(sBoundary + ".");
                    lLast = mlGetArrayIndex(moMail.asMailComplete, abBoundary, lFirst + 1);

                    if (lLast == 0)
                        lLast = moMail.asMailComplete.Length;
                }
                else
                {
                    lLast = mlGetArrayIndex(moMail.asMailComplete, abBoundary, lFirst + 1);

                    if (lLast == 0)
                        lLast = moMail.asMailComplete.Length;
                }
            }
            else
            {
                lFirst = mlGetArrayIndex(moMail.asMailComplete, abBoundary, lFirst);
                lLast = moMail.asMailComplete.Length;
            }


            // The target gets one byte more than is copied, so its last byte stays zero.
            Array.Resize(ref asTarget, (lLast - lFirst) + 1);
            Array.Copy(moMail.asMailComplete, lFirst, asTarget, 0, lLast - lFirst);

            return oEncoding.GetString(asTarget);
        }

        /// <summary>
        /// Returns the whole message decoded with sCharset, or sMailComplete unchanged when there
        /// are no raw bytes. In header-only mode the result is cut at the first empty line; when
        /// there is none, mlStartBody is set to the length and the cut gives "". An unknown charset
        /// also gives "", which callers read as "no alternative decoding".
        /// </summary>
        private string msConvertComplete(string sCharset, bool bOnlyHeader)
        {
            System.Text.Encoding oEncoding;
            string sResult;
            int lStart;
            oEncoding = moGetEncoding(sCharset);
            if (oEncoding == null)
                return "";
            if (moMail.asMailComplete != null)
                sResult = oEncoding.GetString(moMail.asMailComplete);
            else
            {
                sResult = moMail.sMailComplete;
            }
            if (bOnlyHeader)
            {
                lStart = StringFunctions.InStr(0, sResult, StringFunctions.vbCrLf() + StringFunctions.vbCrLf(), true);
                if (lStart == 0)
                    this.mlStartBody = sResult.Length;
                sResult = StringFunctions.Left(sResult, lStart);
            }
            return sResult;
        }

        /// <summary>
        /// Byte-pattern search from lStart; returns the index where value starts, or 0 when it is
        /// not found, so a hit at index 0 cannot be told apart from a miss.
        /// </summary>
        private int mlGetArrayIndex(byte[] array, byte[] value, int lStart)
        {
            int lPos = 0;
            int i;
            for (i = lStart; i <= array.Length - 1; i++)
            {
                if (array[i] == value[lPos])
                {
                    if (value.Length == (lPos + 1))
                        return i - value.Length + 1;
                    lPos = lPos + 1;
                }
                else
                {
                    lPos = 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// Re-reads a part from the raw bytes for text/plain, text/html and message/rfc822, or for
        /// any type sent as base64 or quoted-printable. The part's header in the re-read text
        /// replaces oContentPart through mbGetHeader, and the text after its empty line is
        /// returned. Every other case returns "", telling mSetBody to use its own text slice.
        /// </summary>
        private string msConvertPart(EMailContent oContentPart, string sBoundary, int lPart)
        {
            int lStart;
            string sResult;
            string sConvertPart = "";
            switch (oContentPart.sContentType)
            {
                case "text/plain":
                case "text/html":
                case "message/rfc822":
                    sResult = msGetContentPart(sBoundary,
                        oContentPart.sContentTransferEncoding, oContentPart.sContentTypeCharSet, lPart);
                    if (sResult != "")
                    {
                        mbGetHeader(sResult, ref oContentPart);
                        lStart = StringFunctions.InStr(0, sResult, StringFunctions.vbCrLf() + StringFunctions.vbCrLf(), true);
                        if (lStart > 0)
                            sConvertPart = StringFunctions.Mid(sResult, lStart);
                        else
                        {
                            sConvertPart = sResult;
                        }
                        return msRemoveEmptyLines(sConvertPart);
                    }
                    break;
                default:
                    switch (oContentPart.sContentTransferEncoding)
                    {
                        case "base64":
                        case "quoted-printable":
                            sResult = msGetContentPart(sBoundary,
                                oContentPart.sContentTransferEncoding, oContentPart.sContentTypeCharSet, lPart);
                            if (sResult != "")
                            {
                                mbGetHeader(sResult, ref oContentPart);
                                lStart = StringFunctions.InStr(0, sResult, StringFunctions.vbCrLf() + StringFunctions.vbCrLf(), true);
                                if (lStart > 0)
                                    sConvertPart = StringFunctions.Mid(sResult, lStart);
                                else
                                {
                                    sConvertPart = sResult;
                                }
                            }
                            return msRemoveEmptyLines(sConvertPart);
                    }
                    break;
            }
            return "";
        }

        /// <summary>
        /// Maps a charset name to an Encoding: empty names and "us-ascii" become "utf-7",
        /// "iso-8859-1" becomes "windows-1252". Names that Encoding.GetEncoding rejects give null,
        /// logged only while mbWriteLog is set.
        /// </summary>
        private System.Text.Encoding moGetEncoding(string sEncoding)
        {
            if (string.IsNullOrEmpty(sEncoding))
                sEncoding = "utf-7";
            switch (sEncoding)
            {
                case "iso-8859-1":
                    sEncoding = "windows-1252";
                    break;
                case "us-ascii":
                    sEncoding = "utf-7";
                    break;
            }
            System.Text.Encoding oEncoding;
            try
            {
                oEncoding = System.Text.Encoding.GetEncoding(sEncoding);
            }
            catch (Exception)
            {
                if (mbWriteLog)
                    moClientInfo.LogSysEvent("unbekanntes Encoding: " + sEncoding + ":");
                oEncoding = null;
            }

            return oEncoding;
        }

        /// <summary>
        /// Drops the header of a raw message part: it finds the first empty line, skips all
        /// consecutive CRLF pairs from there, and returns the remaining bytes. Reaching the end of
        /// the array during the skip throws and is ignored. The result array is one byte longer
        /// than the data copied.
        /// </summary>
        private byte[] masRemoveHeader(byte[] asComplete)
        {
            byte[] asSearch = System.Text.Encoding.UTF8.GetBytes(StringFunctions.vbCrLf() + StringFunctions.vbCrLf());
            int lStart = 0;

            lStart = mlGetArrayIndex(asComplete, asSearch, lStart);
            try
            {
                while (asComplete[lStart] == 13 & asComplete[lStart + 1] == 10)
                {
                    lStart = lStart + 2;
                }
            }
            catch(Exception)
            {
            }

            int lLastItem = asComplete.Length;
            byte[] target = new byte[(lLastItem - lStart) + 1];
            Array.Copy(asComplete, lStart, target, 0, lLastItem - lStart);
            return target;
        }

    }
}
