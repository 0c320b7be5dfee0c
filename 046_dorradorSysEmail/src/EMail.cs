/*
 * Holds one e-mail message in memory (sender, To/CC/BCC collections, body parts, attachments and
 * flags) and moves it to and from the mail tables tdMailInfos, tdMailAddresses and tdMailContents.
 * gbSaveInfo writes it, gbLoadInfo reads it back with permission checks and content filtering, and
 * gbDeleteInfo, gbMoveToTrash, gbDeleteComplete and gbMoveMail delete, trash or relocate it. The
 * recipient string builders can expand mailing-list entries from tdMailingListPos recursively, and
 * one HashSet of sub-list IDs per call stops cycles. Attachments are stored as documents whose
 * read permissions are derived from lMailPermission and sAddDocumentPermissions. Most persisting
 * operations are wrapped in before/after SysEvents hooks that can veto them, and failures are
 * reported through oClientInfo.oErrors.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Collection = dorrador.Sys.Tools.Collection;

namespace dorrador.Sys.Email
{
    /// <summary>
    /// Mutable holder whose public fields are read and written directly by callers and by the save,
    /// load and delete methods. An lMailID of 0 means the instance is not yet tied to a tdMailInfos
    /// row: gbSaveInfo then draws a new ID, while gbDeleteInfo reports an error and gbMoveMail
    /// returns false.
    /// </summary>
    public class EMail
    {
        /// <summary>
        /// Reference type number passed to DocDocumentsT both when attachments are registered as
        /// documents of this mail in gbSaveInfo and when they are removed in gbDeleteComplete; the
        /// two uses must stay equal so deletion finds the references created on save.
        /// </summary>
        const int mlDocRefType = 14;
        /// <summary>
        /// Primary key of the tdMailInfos row. gbSaveInfo assigns it when it is 0 and may replace
        /// an existing value with a new ID; gbLoadInfo sets it from the loaded row.
        /// </summary>
        public int lMailID;
        /// <summary>
        /// Folder containing the mail. gbSaveInfo refuses to save when a positive ID names a folder
        /// that no longer exists, while 0 or negative values skip that check; gbMoveMail updates it
        /// after a successful move.
        /// </summary>
        public int lFolderID;
        public int lPrivateDocID;
        /// <summary>
        /// Owner initials. Loaded from tdMailInfos, defaulted in memory to the saving user after
        /// insert when empty, and overwritten with the folder owner by mSetDocumentPermissions and
        /// by gbMoveMail for folder-permission mails.
        /// </summary>
        public string sOwner;

        /// <summary>
        /// Display label for lPriority; the three known importance values map to fixed German
        /// words, and any other value falls to the default branch, e.g. a stored priority of 7
        /// yields "unbekannt:7".
        /// </summary>
        public string sPriority
        {
            get
            {
                switch (lPriority)
                {
                    case wfEnumImportance.High:
                        return "Hoch";
                    case wfEnumImportance.Low:
                        return "Niedrig";
                    case wfEnumImportance.Normal:
                        return "Normal";
                    default:
                        return "unbekannt:" + Conversions.ToString((int)lPriority);
                }
            }
        }

        /// <summary>
        /// Display label for lMailPermission with the same scheme: four known values map to fixed
        /// words, and anything else becomes "unbekannt:" followed by the number.
        /// </summary>
        public string sMailPermission
        {
            get
            {
                switch (lMailPermission)
                {
                    case wfEnumMailPermission.MailDetail:
                        {
                            return "Detailliert";
                        }

                    case wfEnumMailPermission.MailFolder:
                        {
                            return "Standard";
                        }

                    case wfEnumMailPermission.MailPrivate:
                        {
                            return "Privat";
                        }

                    case wfEnumMailPermission.MailPublic:
                        {
                            return "Öffentlich";
                        }

                    default:
                        {
                            return "unbekannt:" + Conversions.ToString((int)lMailPermission);
                        }
                }
            }
        }
        /// <summary>
        /// Raw message as text; together with asMailComplete it is handed to EMailLog on save, and
        /// MailSize is taken from the byte array's length when the array is present, otherwise from
        /// this string's character count.
        /// </summary>
        public string sMailComplete;
        public string sMailHeader;
        public byte[] asMailComplete;
        /// <summary>
        /// Message-ID header value used for duplicate detection in mlCheckExists and
        /// mlCheckPrefetchedMails, which try it both with and without surrounding angle brackets.
        /// </summary>
        public string sMessageID;
        /// <summary>
        /// Server-side identifier. A new mail is rejected when the same folder already has a row
        /// with this value, and gbMoveMail passes it so the server copy in the old folder can be
        /// deleted.
        /// </summary>
        public string sMessageIDProvider;
        /// <summary>
        /// Extra text placed into the failure message built in gbSaveInfo's catch block;
        /// gbDeleteInfo also writes it. gbLoadInfo declares a local of the same name, so it leaves
        /// this field untouched.
        /// </summary>
        public string sErr;
        public EMailAddress oFrom;

        /// <summary>
        /// Reads through oFrom, so a caller that sets oFrom to null makes this throw a
        /// NullReferenceException; the constructor and gbLoadInfo always leave an instance there.
        /// </summary>
        public string sFrom
        {
            get
            {
                return oFrom.sEMail;
            }
        }

        /// <summary>
        /// Returns the msEMailAlias member, the same member the alias builders append when an alias
        /// differs from the address.
        /// </summary>
        public string sFromAlias
        {
            get
            {
                return oFrom.msEMailAlias;
            }
        }
        public EMailAddress oReplyTo;
        /// <summary>
        /// A non-empty sEMail here makes gbSaveInfo write -1 into ToSendNotification and store this
        /// as the notify-type address row; an empty one writes 0 and stores nothing.
        /// </summary>
        public EMailAddress oNotifyAddress;
        /// <summary>
        /// Filled from ToSendNotification on load only; gbSaveInfo derives that column from
        /// oNotifyAddress instead of from this flag.
        /// </summary>
        public bool bToSendNotification;
        /// <summary>
        /// Collections of EMailAddress objects; every getter casts each element in its foreach, so
        /// adding any other type makes those getters throw an InvalidCastException.
        /// </summary>
        public Collection colTo;

        /// <summary>
        /// Joins the plain addresses with ';'. The separator is added only once the result is
        /// non-empty, so an empty first address leaves no leading ';', but an empty later address
        /// produces two separators in a row.
        /// </summary>
        public string sTo
        {
            get
            {
                string returnString = string.Empty;
                foreach (EMailAddress oEMailAddress in colTo)
                {
                    if (!string.IsNullOrEmpty(returnString))
                        returnString += ";";
                    returnString += oEMailAddress.sEMail;

                }

                return returnString;
            }

            set
            {
                string[] asTemp;
                string[] asTemp1;
                asTemp = StringFunctions.Split(value, "$;$");
                int ubound = asTemp.Length - 1;
                for (int i = 0; i <= ubound; i++)
                {
                    if (!string.IsNullOrEmpty(asTemp[i]))
                    {
                        asTemp1 = StringFunctions.Split(asTemp[i], ";");
                        int ubound1 = asTemp1.Length - 1;
                        for (int j = 0; j <= ubound1; j++)
                        {
                            if (!string.IsNullOrEmpty(asTemp1[j]))
                            {
                                var oTemp = new EMailAddress(asTemp1[j]);
                                if (oTemp.bValid)
                                {
                                    colTo.Add(oTemp);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// CC and BCC recipients with the same element rules as colTo; gbSaveInfo numbers each
        /// list's OrderIndex from 0 separately.
        /// </summary>
        public Collection colCC;
        public Collection colBCC;
        public string sSubject;
        public string sDate;
        /// <summary>
        /// Date taken from the message. gbSaveInfo replaces it with the receive time when gbDate
        /// rejects it, and the duplicate checks treat DateTime.MinValue as "no date".
        /// </summary>
        public DateTime dtDate;
        /// <summary>
        /// Written as ServerReceivedDate on save; gbLoadInfo does not read it back.
        /// </summary>
        public DateTime dtServerReceivedDate;
        /// <summary>
        /// Always overwritten with DateTime.Now inside gbSaveInfo before the insert, so a caller's
        /// value is not kept.
        /// </summary>
        public DateTime dtReceivedDate;
        /// <summary>
        /// Saved as OrigFolderID, falling back to lFolderID when 0; mlCheckExists accepts rows
        /// whose OrigFolderID is 0 or the current folder.
        /// </summary>
        public int lOrigFolderID;
        /// <summary>
        /// Read from AnswerState on load; gbSaveInfo does not write this column.
        /// </summary>
        public int lAnswerState;
        public int lAnswerMailID;
        public string sContentType;
        public string sContentTypeCharset;
        public string sContentTypeName;
        public string sContentBoundary;
        public string sContentTransferEncoding;
        public string sContentDispositionFileName;
        /// <summary>
        /// Body parts and attachments. gbLoadInfo splits content rows by DocumentID: a row with 0
        /// becomes a body part and any other becomes an attachment, which is why gbSaveInfo writes
        /// DocumentID 0 for body parts.
        /// </summary>
        public Collection colMailBody;
        public Collection colAttachments;
        /// <summary>
        /// Folder type name; "mfDraft" marks drafts on load, and the "mfIMAP"/"mfEWS" prefixes
        /// switch gbMoveMail and gbDeleteInfo to server operations.
        /// </summary>
        public string sFolderTypeName;

        public string sFromAdd;
        /// <summary>
        /// Set on load when either the folder type is mfDraft or the IsDraft column is true.
        /// </summary>
        public bool bIsDraft;

        /// <summary>
        /// Both enums are cast to int when saved and cast back from the stored int on load, so
        /// undefined numbers survive the round trip and show up as "unbekannt:" labels.
        /// </summary>
        public wfEnumImportance lPriority;
        public wfEnumMailPermission lMailPermission;

        public Collection colPermissionGroups;
        /// <summary>
        /// Serialized permission list in the form "user$,$type$;$user$,$type…", parsed by
        /// mbSetPermissions and granted Read on each stored attachment. gbSaveInfo also checks the
        /// type of the second entry: when it is "-1", the mail-level permissions from
        /// mSetDocumentPermissions are not applied.
        /// </summary>
        public string sAddDocumentPermissions;
        public string sAddionalInfo;

        public string sMailType;
        public string sMailTypeParam;

        /// <summary>
        /// Only "-1" and "0" are written as IsSigned values; any other content, including the empty
        /// default, is saved as NULL.
        /// </summary>
        public string sSigned;
        /// <summary>
        /// On save a true value becomes -1 and false becomes NULL, never 0; bIsAutoSubmitted
        /// follows the same rule.
        /// </summary>
        public bool bIsEncrypted;
        public bool bIsAutoSubmitted;

        /// <summary>
        /// True when any attachment's content type equals "text/calendar" exactly; unlike
        /// bAddCalendarToBody it ignores TNEF parts and .ics names, and the comparison is
        /// case-sensitive.
        /// </summary>
        public bool bHasCalendar
        {
            get
            {
                foreach (EMailContent oEMailContent in colAttachments)
                {
                    if (oEMailContent.sContentType == "text/calendar")
                        return true;
                }

                return false;
            }
        }

        public void RemoveOwnAddress()
        {
            if (colTo != null)
            {
                // An empty list gives -1 here, so the loop body never runs.
                int itemcount = checked(colTo.Count() - 1);
                for (int i = itemcount; i >= 0; i -= 1)
                {
                    EMailAddress oTo = (EMailAddress)colTo.get_Item(i);
                    if (string.Equals(this.sFrom, oTo.sEMail, StringComparison.CurrentCultureIgnoreCase))
                        colTo.Remove(i);
                }
            }
            if (colCC != null)
            {
                int itemcount = checked(colCC.Count() - 1);
                for (int i = itemcount; i >= 0; i -= 1)
                {
                    EMailAddress oTo = (EMailAddress)colCC.get_Item(i);
                    if (string.Equals(this.sFrom, oTo.sEMail, StringComparison.CurrentCultureIgnoreCase))
                        colCC.Remove(i);
                }
            }
            if (colBCC != null)
            {
                int itemcount = checked(colBCC.Count() - 1);
                for (int i = itemcount; i >= 0; i -= 1)
                {
                    EMailAddress oTo = (EMailAddress)colBCC.get_Item(i);
                    if (string.Equals(this.sFrom, oTo.sEMail, StringComparison.CurrentCultureIgnoreCase))
                        colBCC.Remove(i);
                }
            }
        }
        /// <summary>
        /// Case-insensitive membership test over To, then CC, then BCC, returning at the first
        /// match; a mailing-list entry is compared only by its own sEMail and is not expanded.
        /// </summary>
        public bool bHasEMailAddress(string sEMailAddress)
        {
            foreach (EMailAddress oMailAddress in colTo)
            {
                if (string.Equals(sEMailAddress, oMailAddress.sEMail, StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }

            foreach (EMailAddress oMailAddress in colCC)
            {
                if (string.Equals(sEMailAddress, oMailAddress.sEMail, StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }

            foreach (EMailAddress oMailAddress in colBCC)
            {
                if (string.Equals(sEMailAddress, oMailAddress.sEMail, StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Convenience overload for callers that do not need the parsed calendar object; it passes
        /// a throwaway local by ref.
        /// </summary>
        public bool bAddCalendarToBody(ClientInfo oClientinfo)
        {
            ClientInfo argoClientinfo = oClientinfo;
            VCalendar loCalendarWork = null;
            return bAddCalendarToBody(argoClientinfo, ref loCalendarWork);
        }
        /// <summary>
        /// Scans attachments in order for calendar data, splits the content into lines and builds a
        /// VCalendar. When that initializes and yields appointment HTML (or, failing that, the
        /// current error text), the HTML is added as a new text/html body part and true is
        /// returned. Parts that fail to initialize or yield no text are skipped and the scan
        /// continues; the ref argument holds the last VCalendar constructed, even when false is
        /// returned.
        /// </summary>
        public bool bAddCalendarToBody(ClientInfo oClientinfo, ref VCalendar oCalendar)
        {
            string[] asTemp;
            foreach (EMailContent oEMailContent in colAttachments)
            {
                // Uses non-short-circuit '|', so all three tests run; the file-name test tolerates
                // a null name through ?? and ignores case, while the two content-type tests are
                // exact.
                if (oEMailContent.sContentType == "text/calendar" | oEMailContent.sContentType == "application/ms-tnef" | (oEMailContent.sContentTypeName ?? "").EndsWith(".ics", StringComparison.OrdinalIgnoreCase))
                {
                    asTemp = null;
                    // The binary body takes precedence; StreamReader detects a byte order mark and
                    // otherwise decodes as UTF-8. The string body is used only when no bytes are
                    // present.
                    if (oEMailContent.asContentBody != null && oEMailContent.asContentBody.Length > 0)
                    {
                        using (MemoryStream oBaseMemoryStream = new MemoryStream(oEMailContent.asContentBody))
                        {
                            using (StreamReader oBaseStreamreader = new StreamReader(oBaseMemoryStream))
                            {
                                asTemp = StringFunctions.Split(oBaseStreamreader.ReadToEnd(), StringFunctions.vbCr());
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(oEMailContent.sContentBody))
                        asTemp = StringFunctions.Split(oEMailContent.sContentBody, StringFunctions.vbCr());
                    if (asTemp != null)
                    {
                        oCalendar = new VCalendar(oClientinfo, asTemp);
                        if (oCalendar.bInitialized)
                        {
                            // The appointment is written with this mail's ID, so lMailID should
                            // already be set when this runs.
                            string lsTemp = oCalendar.gbWriteAspAppointment(lMailID);
                            if (string.IsNullOrEmpty(lsTemp))
                                lsTemp = oClientinfo.oErrors.sErrText(dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                            if (!string.IsNullOrEmpty(lsTemp))
                            {
                                EMailContent oMailContent = new EMailContent();
                                oMailContent.sContentBody = lsTemp;
                                oMailContent.sContentType = "text/html";
                                // Each successful call adds another part, so calling this twice
                                // shows the appointment twice in the HTML body.
                                colMailBody.Add(oMailContent);
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Indexer exposed under the name sToWithMailingList. It builds the To string with mailing
        /// lists expanded: only To entries are appended directly (bAll true), while lists found in
        /// CC or BCC contribute their members with address type 1, the number gAddTemplateAdresses
        /// maps to To.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("sToWithMailingList")]
        public string this[ClientInfo oClientinfo]
        {
            get
            {
                string sTemp = string.Empty;
                // One set is shared by all three loops, so a sub-list is expanded at most once per
                // call, whichever entry reaches it first; only sub-list IDs are recorded in it,
                // not the IDs of the lists held directly in the collections.
                var MailingListIDs = new HashSet<int>(); // prevent infinite loops
                foreach (EMailAddress oAddress in colTo)
                {
                    mbAddAddresses(oClientinfo, oAddress, true, ref sTemp, 1, MailingListIDs);
                }

                foreach (EMailAddress oAddress in colCC)
                {
                    mbAddAddresses(oClientinfo, oAddress, false, ref sTemp, 1, MailingListIDs);
                }

                foreach (EMailAddress oAddress in colBCC)
                {
                    mbAddAddresses(oClientinfo, oAddress, false, ref sTemp, 1, MailingListIDs);
                }

                return sTemp;
            }
        }
        /// <summary>
        /// For each To address the comparison uses sEMailAlias (nulls treated as empty) but the
        /// appended text is msEMailAlias; when the alias equals the address, the bare address is
        /// used instead.
        /// </summary>
        public string sToAlias
        {
            get
            {
                string returnString = string.Empty;
                foreach (EMailAddress oEMailAddress in colTo)
                {
                    if (!string.IsNullOrEmpty(returnString))
                        returnString += ";";
                    if ((oEMailAddress.sEMailAlias ?? "") != (oEMailAddress.sEMail ?? ""))
                        returnString += oEMailAddress.msEMailAlias;
                    else
                        returnString += oEMailAddress.sEMail;
                }

                return returnString;
            }
        }

        /// <summary>
        /// Alias counterpart of the sToWithMailingList indexer: same traversal and address type 1,
        /// but list members are resolved with SetEMailAlias and appended as msEMailAlias.
        /// </summary>
        public string get_sToAliasWithMailingList(ClientInfo oClientinfo)
        {
            string sTemp = string.Empty;
            var MailingListIDs = new HashSet<int>(); // prevent infinite loops
            foreach (EMailAddress oAddress in colTo)
            {
                mbAddAddressesAlias(oClientinfo, oAddress, true, ref sTemp, 1, MailingListIDs);
            }

            foreach (EMailAddress oAddress in colCC)
            {
                mbAddAddressesAlias(oClientinfo, oAddress, false, ref sTemp, 1, MailingListIDs);
            }

            foreach (EMailAddress oAddress in colBCC)
            {
                mbAddAddressesAlias(oClientinfo, oAddress, false, ref sTemp, 1, MailingListIDs);
            }

            return sTemp;
        }

        /// <summary>
        /// Joins sAliasWithEMail of every To address with ';', including addresses that have no
        /// distinct alias.
        /// </summary>
        public string sToAliasWithEMail
        {
            get
            {
                string returnString = string.Empty;
                foreach (EMailAddress oEMailAddress in colTo)
                {
                    if (!string.IsNullOrEmpty(returnString))
                        returnString += ";";
                    returnString += oEMailAddress.sAliasWithEMail;
                }

                return returnString;
            }
        }

        public string sCC
        {
            get
            {
                string returnString = string.Empty;
                foreach (EMailAddress oEMailAddress in colCC)
                {
                    if (!string.IsNullOrEmpty(returnString))
                        returnString += ";";
                    returnString += oEMailAddress.sEMail;

                }

                return returnString;
            }
        }

        /// <summary>
        /// Address type 2: CC entries are appended directly, lists anywhere in To, CC or BCC add
        /// their type-2 members, and a CC list flagged NoDissolveWithSend is appended as its own
        /// address.
        /// </summary>
        public string get_sCCWithMailingList(ClientInfo oClientinfo)
        {
            string sTemp = string.Empty;
            var MailingListIDs = new HashSet<int>(); // prevent infinite loops
            foreach (EMailAddress oAddress in colTo)
            {
                mbAddAddresses(oClientinfo, oAddress, false, ref sTemp, 2, MailingListIDs);
            }

            foreach (EMailAddress oAddress in colCC)
            {
                mbAddAddresses(oClientinfo, oAddress, true, ref sTemp, 2, MailingListIDs);
            }

            foreach (EMailAddress oAddress in colBCC)
            {
                mbAddAddresses(oClientinfo, oAddress, false, ref sTemp, 2, MailingListIDs);
            }

            return sTemp;
        }

        /// <summary>
        /// Address type 3 with the same scheme: only BCC entries are appended directly, and lists
        /// in all three collections contribute their type-3 members.
        /// </summary>
        public string get_sBCCWithMailingList(ClientInfo oClientinfo)
        {
            string sTemp = string.Empty;
            var MailingListIDs = new HashSet<int>(); // prevent infinite loops
            foreach (EMailAddress oAddress in colTo)
            {
                mbAddAddresses(oClientinfo, oAddress, false, ref sTemp, 3, MailingListIDs);
            }

            foreach (EMailAddress oAddress in colCC)
            {
                mbAddAddresses(oClientinfo, oAddress, false, ref sTemp, 3, MailingListIDs);
            }

            foreach (EMailAddress oAddress in colBCC)
            {
                mbAddAddresses(oClientinfo, oAddress, true, ref sTemp, 3, MailingListIDs);
            }

            return sTemp;
        }

        /// <summary>
        /// Same alias rule as sToAlias applied to CC entries.
        /// </summary>
        public string sCCAlias
        {
            get
            {
                string returnString = string.Empty;
                foreach (EMailAddress oEMailAddress in colCC)
                {
                    if (!string.IsNullOrEmpty(returnString))
                        returnString += ";";
                    if ((oEMailAddress.sEMailAlias ?? "") != (oEMailAddress.sEMail ?? ""))
                        returnString += oEMailAddress.msEMailAlias;
                    else
                        returnString += oEMailAddress.sEMail;

                }

                return returnString;
            }
        }

        /// <summary>
        /// Alias counterpart of get_sCCWithMailingList, using address type 2 and appending aliases
        /// instead of bare addresses.
        /// </summary>
        public string get_sCCAliasWithMailingList(ClientInfo oClientinfo)
        {
            string sTemp = string.Empty;
            var MailingListIDs = new HashSet<int>(); // prevent infinite loops
            foreach (EMailAddress oAddress in colTo)
            {
                mbAddAddressesAlias(oClientinfo, oAddress, false, ref sTemp, 2, MailingListIDs);
            }

            foreach (EMailAddress oAddress in colCC)
            {
                mbAddAddressesAlias(oClientinfo, oAddress, true, ref sTemp, 2, MailingListIDs);
            }

            foreach (EMailAddress oAddress in colBCC)
            {
                mbAddAddressesAlias(oClientinfo, oAddress, false, ref sTemp, 2, MailingListIDs);
            }

            return sTemp;
        }

        /// <summary>
        /// Alias counterpart of get_sBCCWithMailingList with address type 3.
        /// </summary>
        public string get_sBCCAliasWithMailingList(ClientInfo oClientinfo)
        {
            string sTemp = string.Empty;
            var MailingListIDs = new HashSet<int>(); // prevent infinite loops
            foreach (EMailAddress oAddress in colTo)
            {
                mbAddAddressesAlias(oClientinfo, oAddress, false, ref sTemp, 3, MailingListIDs);
            }

            foreach (EMailAddress oAddress in colCC)
            {
                mbAddAddressesAlias(oClientinfo, oAddress, false, ref sTemp, 3, MailingListIDs);
            }

            foreach (EMailAddress oAddress in colBCC)
            {
                mbAddAddressesAlias(oClientinfo, oAddress, true, ref sTemp, 3, MailingListIDs);
            }

            return sTemp;
        }

        /// <summary>
        /// Joins sAliasWithEMail of every CC address with ';'.
        /// </summary>
        public string sCCAliasWithEMail
        {
            get
            {
                string returnString = string.Empty;
                foreach (EMailAddress oEMailAddress in colCC)
                {
                    if (!string.IsNullOrEmpty(returnString))
                        returnString += ";";
                    returnString += oEMailAddress.sAliasWithEMail;

                }

                return returnString;
            }
        }

        public string sBCC
        {
            get
            {
                string returnString = string.Empty;
                foreach (EMailAddress oEMailAddress in colBCC)
                {
                    if (!string.IsNullOrEmpty(returnString))
                        returnString += ";";
                    returnString += oEMailAddress.sEMail;

                }

                return returnString;
            }
        }

        /// <summary>
        /// Returns a new collection of the distinct addresses from To, CC and BCC in that order,
        /// keyed by sEMail, where a later duplicate keeps the first object. Because the collection
        /// is new, adding to it leaves the mail's own lists unchanged, which gAddTemplateAdresses
        /// relies on.
        /// </summary>
        public Collection colAllEMailAddresses
        {
            get
            {
                var oReturnValue = new Collection();
                foreach (EMailAddress oAddress in colTo)
                {
                    if (!oReturnValue.get_bItemExists(oAddress.sEMail))
                        oReturnValue.Add(oAddress, oAddress.sEMail);
                }

                foreach (EMailAddress oAddress in colCC)
                {
                    if (!oReturnValue.get_bItemExists(oAddress.sEMail))
                        oReturnValue.Add(oAddress, oAddress.sEMail);
                }

                foreach (EMailAddress oAddress in colBCC)
                {
                    if (!oReturnValue.get_bItemExists(oAddress.sEMail))
                        oReturnValue.Add(oAddress, oAddress.sEMail);
                }

                return oReturnValue;
            }
        }

        /// <summary>
        /// Entry point without a visited set; the set is created lazily on the first sub-list.
        /// </summary>
        public static bool gbGetMailingListAddresses(ClientInfo oClientinfo, int lMailingListID, ref string sTemp, int lAddressType)
        {
            return gbGetMailingListAddresses(oClientinfo, lMailingListID, ref sTemp, lAddressType, null);
        }

        /// <summary>
        /// Appends to sTemp every tdMailingListPos row of the list with the given AddressType. A
        /// row naming a sub-list is expanded recursively when that sub-list's NoDissolveWithSend is
        /// false, or appended as one address when it is true; rows without a sub-list are always
        /// resolved through SetEMail and appended. The method returns true whenever it completes.
        /// </summary>
        public static bool gbGetMailingListAddresses(ClientInfo oClientinfo, int lMailingListID, ref string sTemp, int lAddressType, HashSet<int> oMailingListIDs)
        {
            Recordset oRecordset = DataMethods.grsGetDBRecordset(oClientinfo, "*", "tdMailingListPos", "MailingListID=" + lMailingListID + " AND AddressType=" + lAddressType, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!oRecordset.EOF)
            {
                var oEMailAddress = new EMailAddress();
                oEMailAddress.lAddressID = oRecordset.get_Item("AddressID").lValue;
                oEMailAddress.lContactID = oRecordset.get_Item("ContactID").lValue;
                oEMailAddress.lMailingListID = oRecordset.get_Item("SubMailingListID").lValue;
                bool bUseEMailAddress = true;
                if (oEMailAddress.lMailingListID != 0)
                {
                    bool NoDissolveWithSend = DataTypeFunctions.gbCBool(DataMethods.gsGetDBValueCache(oClientinfo, "NoDissolveWithSend", "tdMailingLists", "MailingListID=" + oEMailAddress.lMailingListID, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
                    if (!NoDissolveWithSend)
                    {
                        // Creating the set here gives the short overload, which passes null, the
                        // same cycle protection once recursion starts.
                        if (oMailingListIDs == null)
                            oMailingListIDs = new HashSet<int>();
                        // HashSet.Add returns false for an ID already seen, which ends cycles.
                        // With A containing B and B containing A, a call on A adds and expands B,
                        // then adds A from inside B and expands A a second time, and then skips B.
                        if (oMailingListIDs.Add(oEMailAddress.lMailingListID))
                        {
                            // prevent infinite loops
                            gbGetMailingListAddresses(oClientinfo, oEMailAddress.lMailingListID, ref sTemp, lAddressType, oMailingListIDs);
                        }
                    }

                    // A dissolved sub-list contributes only its members and never its own address;
                    // a non-dissolving one contributes only its own address.
                    bUseEMailAddress = NoDissolveWithSend;
                }

                if (bUseEMailAddress)
                {
                    // The separator is added even if SetEMail leaves sEMail empty, which yields a
                    // trailing ';' or ";;" for such rows.
                    oEMailAddress.SetEMail(oClientinfo);
                    if (!string.IsNullOrEmpty(sTemp))
                        sTemp += ";";
                    sTemp += oEMailAddress.sEMail;
                }

                oRecordset.MoveNext();
            }

            return true;
        }

        /// <summary>
        /// Entry point without a visited set, mirroring the non-alias overload.
        /// </summary>
        public static bool gbGetMailingListAddressesAlias(ClientInfo oClientinfo, int lMailingListID, ref string sTemp, int lAddressType)
        {
            return gbGetMailingListAddressesAlias(oClientinfo, lMailingListID, ref sTemp, lAddressType, null);
        }

        /// <summary>
        /// Mirror of gbGetMailingListAddresses that resolves entries with SetEMailAlias and appends
        /// msEMailAlias instead of sEMail; the recursion and cycle rules are identical, so the two
        /// methods need to change together.
        /// </summary>
        public static bool gbGetMailingListAddressesAlias(ClientInfo oClientinfo, int lMailingListID, ref string sTemp, int lAddressType, HashSet<int> oMailingListIDs)
        {
            Recordset oRecordset = DataMethods.grsGetDBRecordset(oClientinfo, "*", "tdMailingListPos", "MailingListID=" + lMailingListID + " AND AddressType=" + lAddressType, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!oRecordset.EOF)
            {
                var oEMailAddress = new EMailAddress();
                oEMailAddress.lAddressID = oRecordset.get_Item("AddressID").lValue;
                oEMailAddress.lContactID = oRecordset.get_Item("ContactID").lValue;
                oEMailAddress.lMailingListID = oRecordset.get_Item("SubMailingListID").lValue;
                bool bUseEMailAddress = true;
                if (oEMailAddress.lMailingListID != 0)
                {
                    bool NoDissolveWithSend = DataTypeFunctions.gbCBool(DataMethods.gsGetDBValueCache(oClientinfo, "NoDissolveWithSend", "tdMailingLists", "MailingListID=" + oEMailAddress.lMailingListID, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
                    if (!NoDissolveWithSend)
                    {
                        if (oMailingListIDs == null)
                            oMailingListIDs = new HashSet<int>();
                        if (oMailingListIDs.Add(oEMailAddress.lMailingListID))
                        {
                            // to prevent infinite loops.
                            gbGetMailingListAddressesAlias(oClientinfo, oEMailAddress.lMailingListID, ref sTemp, lAddressType, oMailingListIDs);
                        }
                    }

                    bUseEMailAddress = NoDissolveWithSend;
                }

                if (bUseEMailAddress)
                {
                    oEMailAddress.SetEMailAlias(oClientinfo);
                    if (!string.IsNullOrEmpty(sTemp))
                        sTemp += ";";
                    sTemp += oEMailAddress.msEMailAlias;
                }

                oRecordset.MoveNext();
            }

            return true;
        }

        /// <summary>
        /// Adds one collection entry to sTemp for the *WithMailingList builders. bAll is true only
        /// for entries of the collection that matches the target field; other entries contribute
        /// only by expanding a dissolving list. E.g. for the CC string, a plain To address adds
        /// nothing, while a dissolving list in To adds its type-2 members.
        /// </summary>
        private bool mbAddAddresses(ClientInfo oClientinfo, EMailAddress oAddress, bool bAll, ref string sTemp, int lAddressType, HashSet<int> oMailingListIDs)
        {
            if (oAddress.lMailingListID != 0)
            {
                // NoDissolveWithSend true means the list is sent to as one address and is treated
                // like a plain recipient.
                bool bSingle = DataTypeFunctions.gbCBool(DataMethods.gsGetDBValueCache(oClientinfo, "NoDissolveWithSend", "tdMailingLists", "MailingListID=" + oAddress.lMailingListID, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
                if (bSingle)
                {
                    if (bAll)
                    {
                        if (!string.IsNullOrEmpty(sTemp))
                            sTemp += ";";
                        sTemp += oAddress.sEMail;
                    }
                }
                else
                {
                    // The set is passed on, but this top-level list ID is not added to it; only
                    // sub-lists reached inside are recorded.
                    gbGetMailingListAddresses(oClientinfo, oAddress.lMailingListID, ref sTemp, lAddressType, oMailingListIDs);
                }
            }
            else if (bAll)
            {
                if (!string.IsNullOrEmpty(sTemp))
                    sTemp += ";";
                sTemp += oAddress.sEMail;
            }

            return true;
        }

        /// <summary>
        /// Alias counterpart of mbAddAddresses with the same bAll and dissolve rules.
        /// </summary>
        private bool mbAddAddressesAlias(ClientInfo oClientinfo, EMailAddress oAddress, bool bAll, ref string sTemp, int lAddressType, HashSet<int> oMailingListIDs)
        {
            if (oAddress.lMailingListID != 0)
            {
                bool bSingle = DataTypeFunctions.gbCBool(DataMethods.gsGetDBValueCache(oClientinfo, "NoDissolveWithSend", "tdMailingLists", "MailingListID=" + oAddress.lMailingListID, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
                if (bSingle)
                {
                    if (bAll)
                    {
                        if (!string.IsNullOrEmpty(sTemp))
                            sTemp += ";";
                        // The alias is used only when sEMailAlias differs from sEMail (nulls
                        // treated as empty); otherwise the bare address is appended.
                        if ((oAddress.sEMailAlias ?? "") != (oAddress.sEMail ?? ""))
                            sTemp += oAddress.msEMailAlias;
                        else
                            sTemp += oAddress.sEMail;
                    }
                }
                else
                {
                    // to prevent infinite loops.
                    gbGetMailingListAddressesAlias(oClientinfo, oAddress.lMailingListID, ref sTemp, lAddressType, oMailingListIDs);
                }
            }
            else if (bAll)
            {
                if (!string.IsNullOrEmpty(sTemp))
                    sTemp += ";";
                if ((oAddress.sEMailAlias ?? "") != (oAddress.sEMail ?? ""))
                    sTemp += oAddress.msEMailAlias;
                else
                    sTemp += oAddress.sEMail;
            }

            return true;
        }

        /// <summary>
        /// Unlike sToAlias and sCCAlias, a BCC entry is included only when its alias differs from
        /// its address; entries without a distinct alias are left out entirely and add no
        /// separator.
        /// </summary>
        public string sBCCAlias
        {
            get
            {
                string returnString = string.Empty;
                foreach (EMailAddress oEMailAddress in colBCC)
                {
                    if ((oEMailAddress.sEMailAlias ?? "") != (oEMailAddress.sEMail ?? ""))
                    {
                        if (!string.IsNullOrEmpty(returnString))
                            returnString += ";";
                        returnString += oEMailAddress.msEMailAlias;
                    }
                }

                return returnString;
            }
        }

        /// <summary>
        /// Uses the same filter as sBCCAlias: only entries with a distinct alias appear, each as
        /// sAliasWithEMail.
        /// </summary>
        public string sBCCAliasWithEMail
        {
            get
            {
                string returnString = string.Empty;
                foreach (EMailAddress oEMailAddress in colBCC)
                {
                    if ((oEMailAddress.sEMailAlias ?? "") != (oEMailAddress.sEMail ?? ""))
                    {
                        if (!string.IsNullOrEmpty(returnString))
                            returnString += ";";
                        returnString += oEMailAddress.sAliasWithEMail;
                    }
                }

                return returnString;
            }
        }

        /// <summary>
        /// Attachment descriptions joined with "; " (semicolon and space), unlike the address
        /// strings, which use a bare ';'.
        /// </summary>
        public string sDocuments
        {
            get
            {
                string returnString = string.Empty;
                foreach (EMailContent oEMailContent in colAttachments)
                {
                    if (!string.IsNullOrEmpty(returnString))
                        returnString += "; ";
                    returnString += oEMailContent.sAttachmantDesc;

                }

                return returnString;
            }
        }

        /// <summary>
        /// Comma-separated lDocID of every attachment with no filtering, so an attachment that
        /// never became a document contributes a 0.
        /// </summary>
        public string sDocumentIDs
        {
            get
            {
                string returnString = string.Empty;
                foreach (EMailContent oEMailContent in colAttachments)
                {
                    if (!string.IsNullOrEmpty(returnString))
                        returnString += ",";
                    returnString += Conversions.ToString(oEMailContent.lDocID);

                }

                return returnString;
            }
        }

        /// <summary>
        /// Uses the current user and client ID from oClientinfo.
        /// </summary>
        public string get_sDocumentsLinks(ClientInfo oClientinfo)
        {
            return get_sDocumentsLinks(oClientinfo, oClientinfo.oClientProperties.sCurrentUser, oClientinfo.sClientID);
        }

        /// <summary>
        /// Builds HTML anchors for the attachments the user may open. A private document requires
        /// Read permission for sUserInitals, while any other document is linked without a check.
        /// The link uses SSL when the session cache holds a true General/Request/SSL value, the
        /// description is HTML-encoded, and anchors are joined with "; ".
        /// </summary>
        public string get_sDocumentsLinks(ClientInfo oClientinfo, string sUserInitals, string sClientID)
        {
            string returnString = string.Empty;
            foreach (EMailContent oEMailContent in colAttachments)
            {
                bool CheckDocAccess = false;
                {
                    if (DocDocumentsT.gbCheckDocIsPrivate(oClientinfo, oEMailContent.lDocID))
                        CheckDocAccess = DocPermissions.gbCheckDocPermission(oClientinfo, oEMailContent.lDocID, DocPermissions.AccessRightsEnum.Read, sUserInitals);
                    else
                    {
                        CheckDocAccess = true;
                    }

                }

                if (CheckDocAccess)
                {
                    string sTarget = "_blank";
                    string sDocLink = DocDocumentsT.gsGetDocumentLink(oClientinfo, DataTypeFunctions.gbCBool(oClientinfo.oSessionCache.glGetValue("General", "Request", "SSL", 0)), oEMailContent.lDocID, false, "", ref sTarget, "", false, sClientID);
                    if (!string.IsNullOrEmpty(returnString))
                        returnString += "; ";
                    returnString = returnString + "<A HREF='" + sDocLink + "' TARGET='_blank'  BORDER=0>" + WebUtility.HtmlEncode(oEMailContent.sAttachmantDesc) + "</A>";
                }
            }

            return returnString;
        }

        /// <summary>
        /// Prefers the HTML body and falls back to plain text when the HTML result is null or
        /// empty.
        /// </summary>
        public string sContentBody()
        {
            string s;
            s = sContentBody("text/html");
            if (string.IsNullOrEmpty(s))
                s = sContentBody("text/plain");
            return s;
        }

        /// <summary>
        /// Finds the first body part of exactly this content type and, for text/html or text/plain,
        /// appends the bodies of all other parts of that type with a different lPrivateDocID, in
        /// colMailBody order. E.g. parts html(P1), text(P2), html(P3) asked for text/html give P1
        /// followed by P3. If text/plain finds no match, a delivery-status or
        /// disposition-notification attachment is used next, then a body part with no content type.
        /// Null characters are stripped, and no match returns an empty string.
        /// </summary>
        public string sContentBody(string sContentType)
        {
            string sTemp;
            foreach (EMailContent oEMailContent in colMailBody)
            {
                if (oEMailContent.sContentType == sContentType)
                {
                    sTemp = oEMailContent.sContentBody;
                    // Other types return only the first matching part without merging.
                    if (oEMailContent.sContentType == "text/html" | oEMailContent.sContentType == "text/plain")
                    {
                        foreach (EMailContent EMailContentLoopVar in colMailBody)
                        {
                            if (EMailContentLoopVar.lPrivateDocID != oEMailContent.lPrivateDocID && EMailContentLoopVar.sContentType == oEMailContent.sContentType)
                                sTemp += EMailContentLoopVar.sContentBody;
                        }
                    }

                    mConvertContentBody(ref sTemp);
                    return sTemp;
                }
            }

            if (sContentType == "text/plain")
            {
                foreach (EMailContent oEMailContent in colAttachments)
                {
                    // These two types are compared after LCase, so they match in any casing,
                    // unlike the exact comparison used for body parts.
                    if (StringFunctions.LCase(oEMailContent.sContentType) == "message/delivery-status" | StringFunctions.LCase(oEMailContent.sContentType) == "message/disposition-notification")
                    {
                        sTemp = oEMailContent.sContentBody;
                        mConvertContentBody(ref sTemp);
                        return sTemp;
                    }
                }

                foreach (EMailContent oEMailContent in colMailBody)
                {
                    if (string.IsNullOrEmpty(oEMailContent.sContentType))
                    {
                        sTemp = oEMailContent.sContentBody;
                        mConvertContentBody(ref sTemp);
                        return sTemp;
                    }
                }
            }

            sTemp = string.Empty;
            return sTemp;
        }

        /// <summary>
        /// Strips every '\0' character in place; null or empty input is left as is.
        /// </summary>
        private void mConvertContentBody(ref string sContentBody)
        {
            if (!string.IsNullOrEmpty(sContentBody))
                if (sContentBody.Contains("\0"))
                    sContentBody = sContentBody.Replace("\0", string.Empty);
        }

        /// <summary>
        /// An empty sSigned makes gbSaveInfo write NULL into IsSigned; mInit then creates the
        /// collections and address objects that every getter enumerates.
        /// </summary>
        public EMail()
        {
            sFolderTypeName = string.Empty;
            sSigned = string.Empty;
            mInit();
        }

        /// <summary>
        /// Creates empty collections and fresh address objects. gbLoadInfo calls it again so a
        /// reused instance drops earlier recipients and contents; scalar fields such as lMailID are
        /// not reset here.
        /// </summary>
        private void mInit()
        {
            colTo = new Collection();
            colCC = new Collection();
            colBCC = new Collection();
            colMailBody = new Collection();
            colAttachments = new Collection();
            colPermissionGroups = new Collection();
            oFrom = new EMailAddress();
            oReplyTo = new EMailAddress();
            oNotifyAddress = new EMailAddress();
        }

        /// <summary>
        /// Takes the owner from the folder's Owner column, with the current user passed as the
        /// default for the lookup.
        /// </summary>
        public bool gbSaveInfo(ClientInfo oClientInfo)
        {
            string sUserInitials = DataMethods.gsGetDBValueCache(oClientInfo, "Owner", "tdMailFolders", "MailFolderID=" + lFolderID, oClientInfo.oClientProperties.sCurrentUser, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return gbSaveInfo(oClientInfo, sUserInitials);
        }

        /// <summary>
        /// Writes the mail as new rows: fixes lMailID, logs the raw message, raises the before
        /// event, inserts tdMailInfos, stores the addresses, stores every attachment as a document
        /// with permissions plus a tdMailContents row, stores the body parts, and raises the after
        /// event. Any exception is logged, recorded as an error and returns false; rows written
        /// before the failure stay, since this method opens no transaction.
        /// </summary>
        public bool gbSaveInfo(ClientInfo oClientInfo, string sUserInitials)
        {
            int lContentIDInternal;
            string sErrText = string.Empty;
            try
            {
                // Errors are cleared first, so after a false return oErrors holds only messages
                // from this call.
                oClientInfo.oErrors.bClear();
                if (lFolderID > 0)
                {
                    if (!FolderFunctions.gbMailFolderExists(oClientInfo, lFolderID))
                    {
                        sErrText = "Fehler beim Speichern der Nachricht:";
                        sErrText += " Der Ordner '" + Conversions.ToString(lFolderID) + "' wurde gelöscht.";
                        oClientInfo.oErrors.bAdd(0, sErrText, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                        return false;
                    }
                }

                if (lMailID == 0)
                {
                    if (!string.IsNullOrEmpty(sMessageIDProvider))
                    {
                        // Duplicate check by server ID within the same folder; the COLLATE
                        // Latin1_General_CS_AS clause makes the comparison case- and
                        // accent-sensitive, so IDs differing only in case count as distinct.
                        if (DataMethods.gbDBExists(oClientInfo, "MailID", "tdMailInfos", "FolderID=" + lFolderID + " AND MessageProviderID=" + sMessageIDProvider.gs2Sql() + " COLLATE Latin1_General_CS_AS", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        {
                            sErrText = "Fehler beim Speichern der Nachricht: Die Nachricht mit der Server-ID " + sMessageIDProvider;
                            sErrText += " ist bereits vorhanden.";
                            oClientInfo.oErrors.bAdd(0, sErrText, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                            return false;
                        }
                    }

                    lMailID = RecordID.glGetNextRecordID(oClientInfo, "tdMailInfos");
                }
                else
                {
                    // For an existing ID, the stored row is deleted and reinserted under the same
                    // ID only when subject, message ID (both cut to 255 characters) and folder all
                    // match; otherwise a new ID is drawn and the old row stays, so this object now
                    // refers to a copy. If no row exists for the ID, the mail is inserted under
                    // that ID.
                    Recordset rstTemp = DataMethods.grsGetDBRecordset(oClientInfo, "Subject,MessageID,FolderID,IsDraft", "tdMailInfos", "MailID=" + lMailID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!rstTemp.EOF)
                    {
                        bool Ok = false;
                        if (rstTemp.get_Item("Subject").sValue == StringFunctions.Left(sSubject, 255) && // limit the string that it compares 
                        rstTemp.get_Item("MessageID").sValue == StringFunctions.Left(sMessageID, 255))
                        {
                            // limit the string that it compares 
                            if (lFolderID == rstTemp.get_Item("FolderID").lValue)
                                Ok = true;
                        }

                        if (Ok)
                            DataMethods2.glDBDelete(oClientInfo, "tdMailInfos", "MailID=" + lMailID);
                        else
                        {
                            lMailID = RecordID.glGetNextRecordID(oClientInfo, "tdMailInfos");
                        }
                    }
                }

                // Logged after the ID is settled but before the before event, so the raw message
                // is logged even when a handler vetoes the save.
                EMailLog.mSaveMailLog(oClientInfo, lMailID, sMailComplete, asMailComplete);
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Mail", "SaveInfo", Conversions.ToString(lMailID), this, ref sErrText))
                {
                    oClientInfo.oErrors.bAdd(0, sErrText, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                    return false;
                }

                // The 26 columns listed here are matched by position with the values appended
                // below; a new column has to be added at the same position in both.
                var sbQuery = new StringBuilder("INSERT tdMailInfos (MailID,FolderID,MessageID,MessageProviderID,Subject,MailDate,");
                sbQuery.Append("ContentType,ContentBoundary,PrivateDocID,Priority,MailPermission,Owner,IsDraft,OrigFolderID,");
                sbQuery.Append("ReceivedDate,ToSendNotification,AddionalInfo,AnswerMailID,MailType,MailTypeParam,FromAdd,IsSigned,IsEncrypted,ServerReceivedDate,IsAutoSubmitted,MailSize)");
                sbQuery.Append("Values(");
                sbQuery.Append(lMailID);
                sbQuery.Append(",");
                sbQuery.Append(lFolderID);
                sbQuery.Append(",");
                sbQuery.Append(sMessageID.gs2Sql(800));
                sbQuery.Append(",");
                sbQuery.Append(sMessageIDProvider.gs2Sql());
                sbQuery.Append(",");
                sbQuery.Append(sSubject.gs2Sql(255));
                sbQuery.Append(",");

                dtReceivedDate = System.DateTime.Now;
                // When gbDate rejects dtDate, MailDate and ReceivedDate end up identical, which
                // mlCheckExists later uses to fall back to subject matching.
                if (!DataTypeFunctions.gbDate(dtDate))
                    dtDate = dtReceivedDate; // Date ist falsch formatiert (Server...): verwende ReceivedDate

                sbQuery.Append(DataTools.gsDateTime2Sql(dtDate));
                sbQuery.Append(",");
                sbQuery.Append(sContentType.gs2Sql());
                sbQuery.Append(",");
                sbQuery.Append(sContentBoundary.gs2Sql());
                sbQuery.Append(",");
                sbQuery.Append(lPrivateDocID);
                sbQuery.Append(",");
                sbQuery.Append((int)lPriority);
                sbQuery.Append(",");
                sbQuery.Append((int)lMailPermission);
                sbQuery.Append(",");
                sbQuery.Append(sUserInitials.gs2Sql());
                sbQuery.Append(",");
                sbQuery.Append(DataTypeFunctions.glCInt(bIsDraft));
                sbQuery.Append(",");
                // OrigFolderID falls back to the current folder, so it is never stored as 0 by
                // this method.
                if (lOrigFolderID != 0)
                    sbQuery.Append(lOrigFolderID);
                else
                {
                    sbQuery.Append(lFolderID);
                }

                sbQuery.Append(",");
                sbQuery.Append(DataTools.gsDateTime2Sql(dtReceivedDate));
                sbQuery.Append(",");
                // ToSendNotification is -1 when a notify address exists and 0 otherwise,
                // independent of bToSendNotification.
                if (!string.IsNullOrEmpty(oNotifyAddress.sEMail))
                    sbQuery.Append(-1);
                else
                {
                    sbQuery.Append(0);
                }

                sbQuery.Append(",");
                sbQuery.Append(sAddionalInfo.gs2Sql());
                sbQuery.Append(",");
                sbQuery.Append(lAnswerMailID);
                sbQuery.Append(",");
                sbQuery.Append(sMailType.gs2Sql(50));
                sbQuery.Append(",");
                sbQuery.Append(sMailTypeParam.gs2Sql(255));
                sbQuery.Append(",");
                sbQuery.Append(sFromAdd.gs2Sql(255));
                switch (sSigned)
                {
                    case "-1":
                        {
                            sbQuery.Append(",-1");
                            break;
                        }

                    case "0":
                        {
                            sbQuery.Append(",0");
                            break;
                        }

                    default:
                        {
                            sbQuery.Append(",NULL");
                            break;
                        }
                }

                // Encrypted and auto-submitted flags store -1 or NULL, never 0.
                if (bIsEncrypted)
                    sbQuery.Append(",-1");
                else
                {
                    sbQuery.Append(",NULL");
                }

                sbQuery.Append(",");
                sbQuery.Append(DataTools.gsDateTime2Sql(dtServerReceivedDate));
                if (bIsAutoSubmitted)
                    sbQuery.Append(",-1");
                else
                {
                    sbQuery.Append(",NULL");
                }

                sbQuery.Append(",");
                // MailSize is the byte count when bytes exist, else the string's character count;
                // e.g. a 2048-byte array gives 2048 even when sMailComplete is also set, and
                // neither gives NULL.
                if (asMailComplete != null)
                    sbQuery.Append(asMailComplete.Length);
                else if (!string.IsNullOrEmpty(sMailComplete))
                    sbQuery.Append(sMailComplete.Length);
                else
                {
                    sbQuery.Append("NULL");
                }

                sbQuery.Append(")");
                DataMethods2.glDBExecute(oClientInfo, sbQuery.ToString());
                // Only the in-memory field is defaulted here; the Owner column always receives
                // sUserInitials regardless of sOwner.
                if (string.IsNullOrEmpty(sOwner))
                    sOwner = sUserInitials;
                // The header is written as a separate memo update after the insert, because the
                // update needs the row for this MailID to exist.
                if (!string.IsNullOrEmpty(sMailHeader))
                    DataMethods2.gbUpdateMemo(oClientInfo, "tdMailInfos", "MailHeader", sMailHeader, "MailID=" + lMailID);
                // From and ReplyTo are passed to bSaveAddress unconditionally, whereas the notify
                // address below is saved only when it has an address.
                oFrom.bSaveAddress(oClientInfo, lMailID, wfEnumMailAddressTyes.wfMailAddressTyesFrom);
                oReplyTo.bSaveAddress(oClientInfo, lMailID, wfEnumMailAddressTyes.wfMailAddressTyesReplyTo);
                // OrderIndex restarts at 0 for each address type; gbLoadInfo sorts all address
                // rows by OrderIndex and then dispatches them by type, so the order within each
                // type is preserved.
                int lOrderIndex = 0;
                foreach (EMailAddress oEMailAddress in colTo)
                {
                    oEMailAddress.lOrderIndex = lOrderIndex;
                    oEMailAddress.bSaveAddress(oClientInfo, lMailID, wfEnumMailAddressTyes.wfMailAddressTyesTo);
                    lOrderIndex = checked(lOrderIndex + 1);
                }

                lOrderIndex = 0;
                foreach (EMailAddress oEMailAddress in colCC)
                {
                    oEMailAddress.lOrderIndex = lOrderIndex;
                    oEMailAddress.bSaveAddress(oClientInfo, lMailID, wfEnumMailAddressTyes.wfMailAddressTyesCC);
                    lOrderIndex = checked(lOrderIndex + 1);
                }

                lOrderIndex = 0;
                foreach (EMailAddress oEMailAddress in colBCC)
                {
                    oEMailAddress.lOrderIndex = lOrderIndex;
                    oEMailAddress.bSaveAddress(oClientInfo, lMailID, wfEnumMailAddressTyes.wfMailAddressTyesBCC);
                    lOrderIndex = checked(lOrderIndex + 1);
                }

                lOrderIndex = 0;
                if (!string.IsNullOrEmpty(oNotifyAddress.sEMail))
                {
                    oNotifyAddress.lOrderIndex = lOrderIndex;
                    oNotifyAddress.bSaveAddress(oClientInfo, lMailID, wfEnumMailAddressTyes.wfMailAddressTyesNotify);
                    lOrderIndex = checked(lOrderIndex + 1);
                }

                // Global switch read from the rows with UserID 'ALL'; when it is off, attachment
                // bytes are stored unchanged.
                bool bQuotedPrintableCorrection = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties", "UserID = 'ALL' " + "AND PropertyName='WithQuotedPrintableCorrection'", false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                StringBuilder sbQuery1 = new StringBuilder("INSERT tdMailContents (");
                sbQuery1.Append("MailID,");
                sbQuery1.Append("ContentID,");
                sbQuery1.Append("ContentIDProvider,");
                sbQuery1.Append("ContentType,");
                sbQuery1.Append("ContentTypeCharset,");
                sbQuery1.Append("ContentTypeName,");
                sbQuery1.Append("ContentTypeBoundary,");
                sbQuery1.Append("ContentTransferEncoding,");
                sbQuery1.Append("ContentDisposition,");
                sbQuery1.Append("ContentDispositionFileName,");
                sbQuery1.Append("PrivateDocID,");
                sbQuery1.Append("DocumentID) ");
                sbQuery1.Append("Values(");
                string sInsertQuery = sbQuery1.ToString();
                // lParams[0] is the next ContentID, shared by attachments and body parts so IDs
                // stay unique within the mail: two stored attachments get 0 and 1 and the first
                // body part gets 2.
                var lParams = new int[3];
                bool bAddPermission = true;
                // bAddPermission turns false only when the second "$;$" entry has at least two
                // "$,$" fields and the second of them is "-1"; e.g. "AB$,$0$;$CD$,$-1" skips
                // mSetDocumentPermissions for every attachment.
                string[] sPermissions = StringFunctions.Split(sAddDocumentPermissions, "$;$");
                if (sPermissions.Length > 1)
                {
                    string[] sPermissionsFirst = StringFunctions.Split(sPermissions[1], "$,$");
                    if (sPermissionsFirst.Length > 1)
                        bAddPermission = sPermissionsFirst[1] != "-1";
                }

                // Attachments with content are stored as a binary and registered as a document;
                // attachments without content but with an existing lDocID skip storage and are
                // only linked and given permissions.
                foreach (EMailContent oEMailContent in colAttachments)
                {
                    lContentIDInternal = lParams[0];
                    oEMailContent.lContentIDInternal = lContentIDInternal;
                    if (oEMailContent.asContentBody != null | !string.IsNullOrEmpty(oEMailContent.sContentBody))
                    {
                        byte[] bBytes;
                        if (oEMailContent.asContentBody != null)
                            bBytes = oEMailContent.asContentBody;
                        else
                        {
                            // String content is stored as UTF-16 bytes (Encoding.Unicode), while
                            // binary content is stored as given.
                            bBytes = Encoding.Unicode.GetBytes(oEMailContent.sContentBody);
                        }

                        // Runs only when the global setting is on and the part's transfer encoding
                        // is quoted-printable in any casing.
                        if (bQuotedPrintableCorrection && oEMailContent.sContentTransferEncoding.ToLower() == "quoted-printable")
                        {
                            // Rebuilds the byte stream: a byte of 194 or 195 is decoded as UTF-8
                            // together with the following byte, every other byte is decoded on its
                            // own, and the collected text is encoded again with Encoding.Default,
                            // which is the system ANSI code page on .NET Framework and UTF-8 on
                            // .NET Core.
                            int x, y;
                            var bNewBytes = new byte[2];
                            var oTemp = new FastString();
                            int ubound = checked(bBytes.Length - 4);
                            for (x = 0; x <= ubound; x++)
                            {
                                y = Convert.ToByte(bBytes[x]);
                                if (y == 194 | y == 195)
                                {
                                    bNewBytes = new byte[2];
                                    bNewBytes[0] = Convert.ToByte(y);
                                    bNewBytes[1] = Convert.ToByte(bBytes[x + 1]);
                                    // Advances past the second byte of the pair so it is not
                                    // decoded again on its own.
                                    x = x + 1;
                                }
                                else
                                {
                                    bNewBytes = new byte[1];
                                    bNewBytes[0] = Convert.ToByte(y);
                                }

                                oTemp.bAppend(Encoding.UTF8.GetString(bNewBytes));
                            }

                            bBytes = Encoding.Default.GetBytes(oTemp.sString);
                        }

                        // The local sSubject shadows the field, which is why the mail subject is
                        // read through this.sSubject. The document title falls back from the
                        // disposition file name to the mail subject to the translated "--Ohne
                        // Name--".
                        string sSubject = "";
                        oEMailContent.lPrivateDocID = DocStorage.glStoreBinary(oClientInfo, bBytes);
                        sSubject = oEMailContent.sContentDispositionFileName;
                        if (string.IsNullOrEmpty(sSubject))
                            sSubject = this.sSubject;
                        if (string.IsNullOrEmpty(sSubject))
                            sSubject = Dictionary.gsTranslate(oClientInfo, "--Ohne Name--");
                        // The file name comes from the disposition file name, or else from the
                        // content type name; glGetDocType uses it together with the content type.
                        string sFileName = oEMailContent.sContentDispositionFileName;
                        if (string.IsNullOrEmpty(sFileName))
                            sFileName = oEMailContent.sContentTypeName;
                        int lDocType = DocDocumentsT.glGetDocType(oClientInfo, oEMailContent.sContentType, sFileName);
                        // The size is passed in kilobytes as a decimal; e.g. 1536 bytes give 1.5.
                        decimal cVersionSize = DataTypeFunctions.gcCCur(bBytes.Length / 1024.0);
                        // Registers the document against this mail's ID with mlDocRefType; the
                        // returned ID is what links the content row and what the cid replacement
                        // below uses.
                        oEMailContent.lDocID = DocDocumentsT.glAddDocument(oClientInfo, "", sFileName, sSubject, oEMailContent.sContentType, ref lDocType, mlDocRefType, lMailID, true, oEMailContent.lPrivateDocID, false, "", 1, cVersionSize);
                    }

                    if (oEMailContent.lDocID != 0)
                    {
                        // Every linked document is flagged FromMail, and its UserName becomes the
                        // folder owner unless that owner is empty or "*".
                        string sQuery = "FromMail=-1";
                        var sFolderOwner = FolderFunctions.gsGetFolderOwner(oClientInfo, lFolderID);
                        if (!string.IsNullOrEmpty(sFolderOwner) && sFolderOwner != "*")
                            sQuery += ",UserName=" + sFolderOwner.gs2Sql();
                        DataMethods2.glDBUpdate(oClientInfo, "tdDocuments", sQuery, "DocumentID=" + oEMailContent.lDocID);
                        // Mail-level permissions come first (unless bAddPermission is false), then
                        // the entries of sAddDocumentPermissions are always granted Read.
                        if (bAddPermission)
                            mSetDocumentPermissions(oClientInfo, oEMailContent.lDocID);
                        mbSetPermissions(oClientInfo, sAddDocumentPermissions, oEMailContent.lDocID, (int)DocPermissions.AccessRightsEnum.Read);
                        sbQuery1 = new StringBuilder(sInsertQuery);
                        sbQuery1.Append(lMailID);
                        sbQuery1.Append(",");
                        sbQuery1.Append(oEMailContent.lContentIDInternal);
                        sbQuery1.Append(",");
                        sbQuery1.Append(oEMailContent.sContentID.gs2Sql());
                        sbQuery1.Append(",");
                        sbQuery1.Append(oEMailContent.sContentType.gs2Sql(100));
                        sbQuery1.Append(",");
                        sbQuery1.Append(oEMailContent.sContentTypeCharSet.gs2Sql(50));
                        sbQuery1.Append(",");
                        sbQuery1.Append(oEMailContent.sContentTypeName.gs2Sql(255));
                        sbQuery1.Append(",");
                        sbQuery1.Append(oEMailContent.sContentTypeBoundary.gs2Sql(255));
                        sbQuery1.Append(",");
                        sbQuery1.Append(oEMailContent.sContentTransferEncoding.gs2Sql(50));
                        sbQuery1.Append(",");
                        sbQuery1.Append(oEMailContent.sContentDisposition.gs2Sql(50));
                        sbQuery1.Append(",");
                        sbQuery1.Append(oEMailContent.sContentDispositionFileName.gs2Sql(255));
                        sbQuery1.Append(",");
                        sbQuery1.Append(oEMailContent.lPrivateDocID);
                        sbQuery1.Append(",");
                        sbQuery1.Append(oEMailContent.lDocID);
                        sbQuery1.Append(")");
                        // Any existing row with the same MailID and ContentID is deleted first, so
                        // saving again under a reused ID does not leave two rows with one key.
                        string strQuery = "MailID=" + lMailID + " AND ContentID=" + oEMailContent.lContentIDInternal;
                        if (DataMethods.gbDBExists(oClientInfo, "ContentID", "tdMailContents", strQuery, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                            DataMethods2.glDBDelete(oClientInfo, "tdMailContents", strQuery);
                        DataMethods2.glDBExecute(oClientInfo, sbQuery1.ToString());
                        // The counter advances only for rows actually written, so an attachment
                        // without a document does not consume a ContentID.
                        lContentIDInternal = lParams[0];
                        lContentIDInternal = checked(lContentIDInternal + 1);
                        lParams[0] = lContentIDInternal;
                    }
                }

                // Body parts are handled after attachments because "cid:" references are rewritten
                // to "$DocMail,<docID>$" tokens, which need the attachments' lDocID values
                // assigned above.
                foreach (EMailContent oMailContent in colMailBody)
                {
                    foreach (EMailContent oAttachment in colAttachments)
                    {
                        if (!string.IsNullOrEmpty(oAttachment.sContentID))
                            oMailContent.sContentBody = StringFunctions.Replace(oMailContent.sContentBody, "cid:" + oAttachment.sContentID, "$DocMail," + oAttachment.lDocID + "$", true);
                    }

                    // A null body is replaced with "" because Encoding.GetBytes throws on a null
                    // string.
                    if (oMailContent.sContentBody == null)
                        oMailContent.sContentBody = "";
                    byte[] bBytes = Encoding.Unicode.GetBytes(oMailContent.sContentBody);

                    oMailContent.lPrivateDocID = DocStorage.glStoreBinary(oClientInfo, bBytes);
                    // Body binaries are flagged FromMail by PrivateDocID, since body parts have no
                    // DocumentID of their own.
                    DataMethods2.glDBUpdate(oClientInfo, "tdDocuments", "FromMail=-1", "PrivateDocID=" + oMailContent.lPrivateDocID);
                    oMailContent.lContentIDInternal = lParams[0];
                    sbQuery1 = new StringBuilder(sInsertQuery);
                    sbQuery1.Append(lMailID);
                    sbQuery1.Append(",");
                    sbQuery1.Append(oMailContent.lContentIDInternal);
                    sbQuery1.Append(",");
                    sbQuery1.Append(oMailContent.sContentID.gs2Sql());
                    sbQuery1.Append(",");
                    sbQuery1.Append(oMailContent.sContentType.gs2Sql(100));
                    sbQuery1.Append(",");
                    sbQuery1.Append(oMailContent.sContentTypeCharSet.gs2Sql(50));
                    sbQuery1.Append(",");
                    sbQuery1.Append(oMailContent.sContentTypeName.gs2Sql(255));
                    sbQuery1.Append(",");
                    sbQuery1.Append(oMailContent.sContentTypeBoundary.gs2Sql(255));
                    sbQuery1.Append(",");
                    sbQuery1.Append(oMailContent.sContentTransferEncoding.gs2Sql(50));
                    sbQuery1.Append(",");
                    sbQuery1.Append(oMailContent.sContentDisposition.gs2Sql(50));
                    sbQuery1.Append(",");
                    sbQuery1.Append(oMailContent.sContentDispositionFileName.gs2Sql(255));
                    sbQuery1.Append(",");
                    sbQuery1.Append(oMailContent.lPrivateDocID);
                    sbQuery1.Append(",");
                    // DocumentID 0 is what gbLoadInfo uses to recognise a body part.
                    sbQuery1.Append("0");
                    sbQuery1.Append(")");
                    string strQuery = "MailID=" + lMailID + " AND ContentID=" + oMailContent.lContentIDInternal;
                    if (DataMethods.gbDBExists(oClientInfo, "ContentID", "tdMailContents", strQuery, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        DataMethods2.glDBDelete(oClientInfo, "tdMailContents", strQuery);
                    DataMethods2.glDBExecute(oClientInfo, sbQuery1.ToString());
                    lContentIDInternal = lParams[0];
                    lContentIDInternal = checked(lContentIDInternal + 1);
                    lParams[0] = lContentIDInternal;
                }

                // A veto here returns false even though all rows have already been written.
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "Mail", "SaveInfo", Conversions.ToString(lMailID), this, ref sErrText))
                {
                    oClientInfo.oErrors.bAdd(0, sErrText, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // The failure text combines the sErr field with the exception message, separated
                // by vbCr, and the full exception is written to the system event log.
                System.Exception loEx = ex;
                oClientInfo.LogSysEvent(loEx.ToString());
                sErrText = "Fehler beim Speichern der Nachricht: " + sErr + StringFunctions.vbCr() + loEx.Message;
                oClientInfo.oErrors.bAdd(0, sErrText, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                return false;
            }
        }

        /// <summary>
        /// Grants attachment permissions according to lMailPermission: Detail copies the item
        /// approvals recorded for this mail, Folder grants the folder owner Read plus the folder's
        /// approvals, Private grants sOwner Read, and Public grants the "*" entry Read. Other
        /// values grant nothing. Each grant goes through mbSetPermissions as "user$,$type".
        /// </summary>
        private void mSetDocumentPermissions(ClientInfo oClientInfo, int lDocID)
        {
            switch (lMailPermission)
            {
                case wfEnumMailPermission.MailDetail:
                    {
                        Recordset rstTemp = DataMethods.grsGetDBRecordset(oClientInfo, "UserName,UserType,Permission", "tsSecItemApprovals", "EntityID=9700 AND ItemID=" + lMailID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        while (!rstTemp.EOF)
                        {
                            mbSetPermissions(oClientInfo, rstTemp.get_Item("UserName").sValue + "$,$" + rstTemp.get_Item("UserType").sValue, lDocID, rstTemp.get_Item("Permission").lValue);
                            rstTemp.MoveNext();
                        }

                        break;
                    }

                case wfEnumMailPermission.MailFolder:
                    {
                        // Overwrites the sOwner field with the folder owner; an empty result skips
                        // the owner grant, but the folder's approval rows are still copied.
                        sOwner = DataMethods.gsGetDBValue(oClientInfo, "Owner", "tdMailFolders", "MailFolderID=" + lFolderID, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (!string.IsNullOrEmpty(sOwner))
                            mbSetPermissions(oClientInfo, sOwner + "$,$0", lDocID, (int)DocPermissions.AccessRightsEnum.Read);
                        Recordset rstTemp = DataMethods.grsGetDBRecordset(oClientInfo, "UserName,UserType,Permission", "tsSecItemApprovals", "EntityID=9800 AND ItemID=" + lFolderID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        while (!rstTemp.EOF)
                        {
                            mbSetPermissions(oClientInfo, rstTemp.get_Item("UserName").sValue + "$,$" + rstTemp.get_Item("UserType").sValue, lDocID, rstTemp.get_Item("Permission").lValue);
                            rstTemp.MoveNext();
                        }

                        break;
                    }

                case wfEnumMailPermission.MailPrivate:
                    {
                        mbSetPermissions(oClientInfo, sOwner + "$,$0", lDocID, (int)DocPermissions.AccessRightsEnum.Read);
                        break;
                    }

                case wfEnumMailPermission.MailPublic:
                    {
                        // The "*" entry is turned into a fixed user name with type -1 inside
                        // mbSetPermissions.
                        mbSetPermissions(oClientInfo, "*$,$-1", lDocID, (int)DocPermissions.AccessRightsEnum.Read);
                        break;
                    }
            }
        }

        /// <summary>
        /// Defaults: not from the log, current user, XSS filter on, content loaded.
        /// </summary>
        public bool gbLoadInfo(ClientInfo oClientInfo, int lID)
        {
            return gbLoadInfo(oClientInfo, lID, false);
        }

        public bool gbLoadInfo(ClientInfo oClientInfo, int lID, bool bFromLog)
        {
            return gbLoadInfo(oClientInfo, lID, bFromLog, oClientInfo.oClientProperties.sCurrentUser);
        }

        public bool gbLoadInfo(ClientInfo oClientInfo, int lID, bool bFromLog, string sUserInitials)
        {
            return gbLoadInfo(oClientInfo, lID, bFromLog, sUserInitials, false);
        }

        public bool gbLoadInfo(ClientInfo oClientInfo, int lID, bool bFromLog, string sUserInitials, bool bNoXSSFilter)
        {
            return gbLoadInfo(oClientInfo, lID, bFromLog, sUserInitials, bNoXSSFilter, false);
        }

        /// <summary>
        /// Loads mail lID into this instance: before event, reset, optional restore from the log,
        /// the tdMailInfos row, a read check by lMailPermission, the address rows and, unless
        /// bWithoutContent, the content rows with XSS and link filtering, then the after event.
        /// When no row exists it returns true with one empty address in each of To, CC and BCC, and
        /// lMailID keeps its previous value.
        /// </summary>
        public bool gbLoadInfo(ClientInfo oClientInfo, int lID, bool bFromLog, string sUserInitials, bool bNoXSSFilter, bool bWithoutContent)
        {
            bool bNoPermission = false;
            // Local variables that shadow the sErr field, so load errors never reach that field.
            string sErr = string.Empty;
            string sErrText = string.Empty;
            try
            {
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Mail", "LoadMail", Conversions.ToString(lID), this, ref sErr))
                {
                    oClientInfo.oErrors.bAdd(0, sErr, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                    return false;
                }

                // The reset comes after the before event, so handlers still see the instance's
                // previous state.
                mInit();
                // "*" or an empty value means the current user.
                if (sUserInitials == "*" || string.IsNullOrEmpty(sUserInitials))
                    sUserInitials = oClientInfo.oClientProperties.sCurrentUser;
                // The mail is restored from the log before the row is read, so the read sees the
                // restored data.
                if (bFromLog)
                    EMailLog.mResaveMailFromLog(oClientInfo, lID);
                Recordset rstTemp = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdMailInfos", "MailID=" + Conversions.ToString(lID), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (rstTemp.EOF)
                {
                    oFrom = new EMailAddress();
                    oReplyTo = new EMailAddress();
                    colTo.Add(new EMailAddress());
                    colCC.Add(new EMailAddress());
                    colBCC.Add(new EMailAddress());
                    oNotifyAddress = new EMailAddress();
                    return true;
                }

                lFolderID = rstTemp.get_Fields("FolderID").lValue;
                sFolderTypeName = FolderFunctions.gsGetFolderTypeName(oClientInfo, lFolderID);
                sOwner = rstTemp.get_Fields("Owner").sValue;
                lMailPermission = (wfEnumMailPermission)rstTemp.get_Fields("MailPermission").lValue;
                bool bCheckPermissions = true;
                // For the user "Shop" (any casing), the permission check is skipped only when the
                // session value AllowSystemUser is non-zero.
                if (string.Equals(sUserInitials, "Shop", StringComparison.InvariantCultureIgnoreCase))
                    bCheckPermissions = oClientInfo.oSessionCache.glGetValue("EMail", "LoadInfo", "AllowSystemUser", 0) == 0;
                if (bCheckPermissions)
                {
                    // Detail checks read on this mail's own approvals, Folder checks read on the
                    // folder, Private requires sOwner to equal the user exactly (case-sensitive),
                    // and Public needs nothing; any other value is not checked.
                    switch (lMailPermission)
                    {
                        case wfEnumMailPermission.MailDetail:
                            {
                                if (!ItemApprovals.gbCheckItemPermission(oClientInfo, 9700, lID, Permissions.Permissions.wfEnumPermissions.wfPermissionRead, sUserInitials, 0, true, true))
                                {
                                    sErr = "Sie haben keine Leseberechtigungen.";
                                    sErrText = Dictionary.gsTranslate(oClientInfo, sErr);
                                    bNoPermission = true;
                                }

                                break;
                            }

                        case wfEnumMailPermission.MailFolder:
                            {
                                if (lID != 0)
                                {
                                    if (DataMethods.gbDBExists(oClientInfo, "MailID", "tdMailInfos", "MailID=" + lID, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                                    {
                                        if (!ItemApprovals.gbCheckItemPermission(oClientInfo, 9800, lFolderID, Permissions.Permissions.wfEnumPermissions.wfPermissionRead, sUserInitials, 0, true, true))
                                        {
                                            sErr = "Sie haben keine Leseberechtigungen.";
                                            sErrText = Dictionary.gsTranslate(oClientInfo, sErr);
                                            bNoPermission = true;
                                        }
                                    }
                                }

                                break;
                            }

                        case wfEnumMailPermission.MailPrivate:
                            {
                                if ((sOwner ?? "") != (sUserInitials ?? ""))
                                {
                                    sErr = "Sie haben keine Leseberechtigungen.";
                                    sErrText = Dictionary.gsTranslate(oClientInfo, sErr);
                                    bNoPermission = true;
                                }

                                break;
                            }

                        case wfEnumMailPermission.MailPublic:
                            {
                                break;
                            }
                    }
                }

                // On denial the folder, owner and permission are reset to neutral values before
                // returning false, so a caller cannot use them to reach the mail; the collections
                // are already empty from mInit.
                if (bNoPermission)
                {
                    lFolderID = 0;
                    sOwner = "";
                    lMailPermission = wfEnumMailPermission.MailFolder;
                    oClientInfo.oErrors.bAdd(sErrText);
                    return false;
                }

                lMailID = rstTemp.get_Fields("MailID").lValue;
                sMessageID = rstTemp.get_Fields("MessageID").sValue;
                sMessageIDProvider = rstTemp.get_Fields("MessageProviderID").sValue;
                sSubject = rstTemp.get_Fields("Subject").sValue;
                // The subject is always cleaned, even when bNoXSSFilter is set; that flag only
                // affects content bodies.
                StringFunctions.gbRemoveXSS(ref sSubject);
                dtDate = rstTemp.get_Fields("MailDate").dtValue;
                sContentType = rstTemp.get_Fields("ContentType").sValue;
                sContentBoundary = rstTemp.get_Fields("ContentBoundary").sValue;
                lPriority = (wfEnumImportance)rstTemp.get_Fields("Priority").lValue;
                lMailPermission = (wfEnumMailPermission)rstTemp.get_Fields("MailPermission").lValue;
                dtReceivedDate = rstTemp.get_Fields("ReceivedDate").dtValue;
                lOrigFolderID = rstTemp.get_Fields("OrigFolderID").lValue;
                bIsDraft = sFolderTypeName == "mfDraft" || rstTemp.get_Fields("IsDraft").bValue;
                bToSendNotification = rstTemp.get_Fields("ToSendNotification").bValue;
                sAddionalInfo = rstTemp.get_Fields("AddionalInfo").sValue;
                lAnswerMailID = rstTemp.get_Fields("AnswerMailID").lValue;
                lAnswerState = rstTemp.get_Fields("AnswerState").lValue;
                sMailType = rstTemp.get_Fields("MailType").sValue;
                sMailTypeParam = rstTemp.get_Fields("MailTypeParam").sValue;
                sFromAdd = rstTemp.get_Fields("FromAdd").sValue;
                sSigned = rstTemp.get_Item("IsSigned").sValue;
                bIsEncrypted = rstTemp.get_Item("IsEncrypted").bValue;
                bIsAutoSubmitted = rstTemp.get_Item("IsAutoSubmitted").bValue;
                // Address rows are sorted by OrderIndex and dispatched by type; unknown types are
                // ignored, and when several From, ReplyTo or notify rows exist, the last one wins.
                rstTemp = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdMailAddresses", "MailID=" + lMailID, "", "OrderIndex", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                while (!rstTemp.EOF)
                {
                    var oEMailAddress = new EMailAddress(rstTemp);
                    switch ((int)rstTemp.get_Fields("AddressType").lValue)
                    {
                        case (int)wfEnumMailAddressTyes.wfMailAddressTyesFrom:
                            {
                                oFrom = oEMailAddress;
                                break;
                            }

                        case (int)wfEnumMailAddressTyes.wfMailAddressTyesReplyTo:
                            {
                                oReplyTo = oEMailAddress;
                                break;
                            }

                        case (int)wfEnumMailAddressTyes.wfMailAddressTyesTo:
                            {
                                colTo.Add(oEMailAddress);
                                break;
                            }

                        case (int)wfEnumMailAddressTyes.wfMailAddressTyesCC:
                            {
                                colCC.Add(oEMailAddress);
                                break;
                            }

                        case (int)wfEnumMailAddressTyes.wfMailAddressTyesBCC:
                            {
                                colBCC.Add(oEMailAddress);
                                break;
                            }

                        case (int)wfEnumMailAddressTyes.wfMailAddressTyesNotify:
                            {
                                oNotifyAddress = oEMailAddress;
                                break;
                            }
                    }

                    rstTemp.MoveNext();
                }

                if (bWithoutContent == false)
                {
                    rstTemp = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdMailContents", "MailID=" + lMailID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    while (!rstTemp.EOF)
                    {
                        // Attachments of type application/applefile are dropped, and a repeated
                        // DocumentID keeps the first content row.
                        var oEMailContent = new EMailContent(oClientInfo, rstTemp);
                        if (oEMailContent.lDocID == 0)
                        {
                            // Add body part
                            colMailBody.Add(oEMailContent);
                        }
                        else
                        {
                            // Add attachment
                            if ((oEMailContent.sContentType ?? "") != "application/applefile")
                            {
                                if (!colAttachments.get_bItemExists(oEMailContent.lDocID.ToString()))
                                    colAttachments.Add(oEMailContent, oEMailContent.lDocID.ToString());
                            }
                        }

                        // When gbRemoveXSS returns true, a styled, translated notice is appended
                        // to that part's body; the filter also runs on parts that were not kept,
                        // such as applefile rows.
                        if (!bNoXSSFilter)
                        {
                            if (StringFunctions.gbRemoveXSS(ref oEMailContent.sContentBody))
                            {
                                oEMailContent.sContentBody += "<div style='margin: 20px; color: #666; font-style: italic; font-family: Arial; font-size: 10px;'>" + Dictionary.gsTranslate(oClientInfo, "In dieser E-Mail wurde potentiell gefährlicher Quellcode entdeckt und entfernt.") + "</div>";
                            }
                        }

                        // Base-tag rewriting and the optional https rewrite run for every content
                        // row, attachments included, after the XSS step.
                        mFilterContentBody(oClientInfo, oEMailContent);
                        if (DataTypeFunctions.gbCBool(oClientInfo.oSessionCache.glGetValue("Mail", "LoadInfo", "FilterUnsecureLinks", 0)))
                            gFilterUnsecureLinks(oClientInfo, oEMailContent);
                        rstTemp.MoveNext();
                    }
                }

                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "Mail", "LoadMail", Conversions.ToString(lID), this, ref sErr))
                {
                    oClientInfo.oErrors.bAdd(0, sErr, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes an error entry plus a system event log line, and false is
                // returned.
                System.Exception loEx = ex;
                oClientInfo.oErrors.bAdd(0, loEx.Message, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                oClientInfo.LogSysEvent(loEx.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Defaults: trash instead of complete delete, not from the system, current user, full
        /// document delete, no server action.
        /// </summary>
        public bool gbDeleteInfo(ClientInfo oClientInfo)
        {
            return gbDeleteInfo(oClientInfo, false);
        }

        public bool gbDeleteInfo(ClientInfo oClientInfo, bool bComplete)
        {
            return gbDeleteInfo(oClientInfo, bComplete, false);
        }

        public bool gbDeleteInfo(ClientInfo oClientInfo, bool bComplete, bool bFromSystem)
        {
            return gbDeleteInfo(oClientInfo, bComplete, bFromSystem, oClientInfo.oClientProperties.sCurrentUser);
        }

        public bool gbDeleteInfo(ClientInfo oClientInfo, bool bComplete, bool bFromSystem, string sUserInitials)
        {
            return gbDeleteInfo(oClientInfo, bComplete, bFromSystem, sUserInitials, false);
        }

        public bool gbDeleteInfo(ClientInfo oClientInfo, bool bComplete, bool bFromSystem, string sUserInitials, bool bOnlyDocRef)
        {
            return gbDeleteInfo(oClientInfo, bComplete, bFromSystem, sUserInitials, bOnlyDocRef, false);
        }

        /// <summary>
        /// Chooses between moving to the trash and deleting completely. IMAP folders use the
        /// mailbox's configured deleted folder and count as complete when the mail already sits
        /// there; EWS folders are always complete; other folder types are complete when their type
        /// row has the Deleted flag. With bDeleteFromServer, the server copy is deleted or moved
        /// first, and a server failure returns false before any local change.
        /// </summary>
        public bool gbDeleteInfo(ClientInfo oClientInfo, bool bComplete, bool bFromSystem, string sUserInitials, bool bOnlyDocRef, bool bDeleteFromServer)
        {
            if (lMailID != 0)
            {
                // A missing folder ID is read from the stored row, so the permission check and
                // folder type refer to where the mail actually lives.
                if (lFolderID == 0)
                    lFolderID = DataMethods.glGetDBValue(oClientInfo, "FolderID", "tdMailInfos", "MailID=" + lMailID, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // Folder 0 or negative skips the delete-permission check; on denial lFolderID is
                // reset to 0 and false is returned.
                if (lFolderID > 0 && !ItemApprovals.gbCheckItemPermission(oClientInfo, 9800, lFolderID, Permissions.Permissions.wfEnumPermissions.wfPermissionDelete, sUserInitials, 0, true, false))
                {
                    lFolderID = 0;
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Sie haben keine ausreichenden Berechtigungen."));
                    return false;
                }

                string sFolderType = DataMethods.gsGetDBValue(oClientInfo, "MailFolderType", "tdMailfolders", "MailFolderID=" + lFolderID, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                bool bIsIMAP = sFolderType.StartsWith("mfIMAP");
                bool bIsEWS = sFolderType.StartsWith("mfEWS");
                // The ternary equals bIsIMAP || bIsEWS: server deletion is requested only for
                // these two folder types.
                if (bDeleteFromServer)
                    bDeleteFromServer = bIsIMAP ? true : bIsEWS;
                // Ende ist der Ordner, der in der gleichen Mailbox liegt (für IMAP standard: "Gelöscht")
                int lMailDeleteFolderID = 0;
                bool bIsDeletedForMailBox = false;
                if (bIsIMAP)
                {
                    int lTopMainFolderID = FolderFunctionsImap.glGetMainFolder(oClientInfo, lFolderID);
                    lMailDeleteFolderID = FolderFunctions.glGetMailFolderProperty(oClientInfo, lTopMainFolderID, "IMAPDeletedFolderID");
                    // A configured deleted folder that no longer exists counts as none.
                    if (lMailDeleteFolderID > 0 && !FolderFunctions.gbMailFolderExists(oClientInfo, lMailDeleteFolderID))
                        lMailDeleteFolderID = 0;
                    // A mail already in the mailbox's deleted folder is deleted completely instead
                    // of being moved again.
                    bIsDeletedForMailBox = lMailDeleteFolderID == lFolderID;
                }
                else if (bIsEWS)
                {
                    bComplete = true;
                }
                else
                {
                    // For ordinary folders the Deleted flag of the folder type in the system data
                    // decides whether deletion is complete.
                    bIsDeletedForMailBox = DataMethods.gbGetDBValue(oClientInfo, "Deleted", "tsMailFolderTypes", "MailFolderTypeName=" + sFolderType.gs2Sql(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                }

                if (bIsDeletedForMailBox)
                    bComplete = true;
                if (bDeleteFromServer)
                {
                    if (bComplete)
                    {
                        // The server copy is deleted before the local rows, so a server failure
                        // leaves the local mail untouched.
                        if (!ImapTools.gbDeleteMail(oClientInfo, lFolderID, lMailID))
                        {
                            return false;
                        }
                    }
                    else if (lMailDeleteFolderID > 0)
                    {
                        // lMailDeleteFolderID zeigt nicht automatisch auf die Del.Items des Mailboxes!

                        // Es ist leider nicht ausreichend, den FolderTypeName von Quell-Ordner zu Ziel
                        // zu vergleichen, da es mehrere Mailboxes mit mfIMAP geben kann!!
                        bool bMoveInMailbox = FolderFunctionsImap.gbArePartOfSameMailbox(oClientInfo, lFolderID, lMailDeleteFolderID);
                        // gbMoveMails takes the mail ID as a string, while gbMoveMail takes it as
                        // an int.
                        if (bMoveInMailbox)
                        {
                            if (!ImapTools.gbMoveMails(oClientInfo, lFolderID, lMailDeleteFolderID, Conversions.ToString(lMailID)))
                            {
                                return false;
                            }
                        }
                        else if (!ImapTools.gbMoveMail(oClientInfo, lFolderID, lMailDeleteFolderID, lMailID))
                        {
                            return false;
                        }
                    }
                }

                if (bComplete)
                {
                    return gbDeleteComplete(oClientInfo, bFromSystem, sUserInitials, bOnlyDocRef);
                }
                else
                {
                    // The local trash move runs only when no server move into a deleted folder was
                    // done; when the owner is unknown it is taken from the folder, and that
                    // owner's deleted folder is the target.
                    if (!bDeleteFromServer || lMailDeleteFolderID == 0)
                    {
                        // Die Nachricht auf dem Server zu verschieben bzw wann sie von "Gelöscht" endgültig
                        // gelöscht wird, ist nicht in dieser Funktion zu behandeln!

                        if (string.IsNullOrEmpty(sOwner))
                            sOwner = FolderFunctions.gsGetFolderOwner(oClientInfo, lFolderID);
                        int lDeleteFolder = FolderFunctions.glGetDeletedFolder(oClientInfo, sOwner);
                        return gbMoveToTrash(oClientInfo, sUserInitials, lDeleteFolder);
                    }
                }
            }
            else
            {
                // Writes the translated message into the sErr field and into oErrors.
                sErr = "Beim Löschen der Nachricht ist ein Fehler aufgetreten.";
                sErr = Dictionary.gsTranslate(oClientInfo, sErr);
                oClientInfo.oErrors.bAdd(sErr);
            }

            return false;
        }

        /// <summary>
        /// Moves the mail row to the trash folder and records the deleting user, the time and the
        /// folder it came from; the in-memory lFolderID keeps the old value.
        /// </summary>
        public bool gbMoveToTrash(ClientInfo oClientInfo, string sUserInitials, int lTrashFolderID)
        {
            string sErrText = string.Empty;
            if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Mail", "DeleteMail", Conversions.ToString(lMailID), this, ref sErrText))
            {
                oClientInfo.oErrors.bAdd(0, sErrText, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                return false;
            }

            // 0 means the deleted folder of sUserInitials is used.
            if (lTrashFolderID == 0)
                lTrashFolderID = FolderFunctions.glGetDeletedFolder(oClientInfo, sUserInitials);

            // DeleteFolderID wird gebraucht, wenn die "Gelöschte E-Mails" endgültig gelöscht werden sollen
            DataMethods2.glDBUpdate(oClientInfo, "tdMailInfos", "FolderID=" + Conversions.ToString(lTrashFolderID) + ",DeleteUserInitials=" + sUserInitials.gs2Sql() + ",DeleteDate=" + DataTools.gsDateTime2Sql(DateTime.Now) + ",DeleteFolderID=" + Conversions.ToString(lFolderID), "MailID=" + Conversions.ToString(lMailID));
            if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "Mail", "DeleteMail", Conversions.ToString(lMailID), this, ref sErrText))
            {
                oClientInfo.oErrors.bAdd(0, sErrText, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Defaults to deleting the attachment documents themselves rather than only their
        /// references.
        /// </summary>
        public bool gbDeleteComplete(ClientInfo oClientInfo, bool bFromSystem, string sUserInitials)
        {
            return gbDeleteComplete(oClientInfo, bFromSystem, sUserInitials, false);
        }

        /// <summary>
        /// Works from the in-memory colAttachments and colMailBody, so the mail must have been
        /// loaded with content; otherwise no documents or body binaries are removed. With
        /// bFromSystem the info row is deleted, otherwise it is kept with FolderID -2 and deletion
        /// data. Reads, addresses and contents rows are removed and references in sales contacts
        /// and support cases are cleared.
        /// </summary>
        public bool gbDeleteComplete(ClientInfo oClientInfo, bool bFromSystem, string sUserInitials, bool bOnlyDocRef)
        {
            string sErrText = string.Empty;
            if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Mail", "DeleteCompleteMail", Conversions.ToString(lMailID), this, ref sErrText))
            {
                oClientInfo.oErrors.bAdd(0, sErrText, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                return false;
            }
            else
            {
                foreach (EMailContent oContent in colAttachments)
                {
                    // bOnlyDocRef removes only this mail's reference to each document and leaves
                    // the documents themselves.
                    if (bOnlyDocRef)
                    {
                        DocDocumentsT.gbDeleteDocumentRef(oClientInfo, oContent.lDocID, lMailID, mlDocRefType, bOnlyDocRef);
                    }
                    else
                    {
                        DocDocumentsT.gbDeleteDocument(oClientInfo, oContent.lDocID, lMailID, mlDocRefType, true);
                    }
                }

                foreach (EMailContent oBody in colMailBody)
                {
                    // Body binaries are removed from tdDocumentBinary by their PrivateDocID in the
                    // default data source.
                    DataMethods2.glDBDelete(oClientInfo, "tdDocumentBinary", "DocumentID=" + oBody.lPrivateDocID, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
                }

                if (bFromSystem)
                    DataMethods2.glDBDelete(oClientInfo, "tdMailInfos", "MailID=" + Conversions.ToString(lMailID));
                else
                    DataMethods2.glDBUpdate(oClientInfo, "tdMailInfos", "FolderID=-2,DeleteUserInitials=" + sUserInitials.gs2Sql() + ",DeleteDate=" + DataTools.gsDateTime2Sql(DateTime.Now) + ",DeleteFolderID=" + Conversions.ToString(lFolderID), "MailID=" + Conversions.ToString(lMailID));
                DataMethods2.glDBDelete(oClientInfo, "tdMailReads", "MailID=" + Conversions.ToString(lMailID));
                DataMethods2.glDBDelete(oClientInfo, "tdMailAddresses", "MailID=" + Conversions.ToString(lMailID));
                DataMethods2.glDBDelete(oClientInfo, "tdMailContents", "MailID=" + Conversions.ToString(lMailID));
                DataMethods2.glDBUpdate(oClientInfo, "tdSalesContacts", "ReferenceType = null,ReferenceID = null", "ReferenceType='EMail' and  ReferenceID=" + Conversions.ToString(lMailID));
                DataMethods2.glDBUpdate(oClientInfo, "tdSupportCasePos", "MailID = null", "MailID=" + Conversions.ToString(lMailID));
                DataMethods2.glDBUpdate(oClientInfo, "tdSupportCasePos", "SendMailID = null", "SendMailID=" + Conversions.ToString(lMailID));
                // A veto here returns false after all deletions have already run.
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "Mail", "DeleteCompleteMail", Conversions.ToString(lMailID), this, ref sErrText))
                {
                    oClientInfo.oErrors.bAdd(0, sErrText, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Passes From, ReplyTo and each To, CC and BCC address to its own gbReAssignAddresses with
        /// the mail ID and address type; From and ReplyTo are skipped when null, and the result is
        /// true whenever the calls complete.
        /// </summary>
        public bool gbReAssignAddresses(ClientInfo oClientInfo)
        {
            if (oFrom != null)
                oFrom.gbReAssignAddresses(oClientInfo, lMailID, wfEnumMailAddressTyes.wfMailAddressTyesFrom);
            if (oReplyTo != null)
                oReplyTo.gbReAssignAddresses(oClientInfo, lMailID, wfEnumMailAddressTyes.wfMailAddressTyesReplyTo);
            foreach (EMailAddress oEMailAddress in colTo)
            {
                oEMailAddress.gbReAssignAddresses(oClientInfo, lMailID, wfEnumMailAddressTyes.wfMailAddressTyesTo);
            }

            foreach (EMailAddress oEMailAddress in colCC)
            {
                oEMailAddress.gbReAssignAddresses(oClientInfo, lMailID, wfEnumMailAddressTyes.wfMailAddressTyesCC);
            }

            foreach (EMailAddress oEMailAddress in colBCC)
            {
                oEMailAddress.gbReAssignAddresses(oClientInfo, lMailID, wfEnumMailAddressTyes.wfMailAddressTyesBCC);
            }

            return true;
        }

        /// <summary>
        /// Requires lMailID and an existing target folder; otherwise, or when the before event
        /// vetoes, false is returned. IMAP/EWS targets receive an uploaded copy, other targets get
        /// a local FolderID update. A source IMAP/EWS copy is then deleted permanently by provider
        /// ID, and document permissions are applied again for the target folder.
        /// </summary>
        public bool gbMoveMail(ClientInfo oClientInfo, int lTargetFolderID)
        {
            bool returnValue = default;
            if (lMailID != 0)
            {
                string sErrText = string.Empty;
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Mail", "MoveMail", Conversions.ToString(lMailID), this, ref sErrText))
                {
                    oClientInfo.oErrors.bAdd(0, sErrText, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                }
                else
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "MailFolderID", "tdMailFolders", "MailFolderID=" + lTargetFolderID, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        returnValue = false;
                    else
                    {
                        // The previous folder is kept for the upload script, the local update and
                        // the server delete.
                        int lPrevFolderID = lFolderID;

                        // The source type is looked up when it is unknown, because the delete step
                        // below depends on it.
                        if (string.IsNullOrEmpty(sFolderTypeName))
                            sFolderTypeName = FolderFunctions.gsGetFolderTypeName(oClientInfo, lPrevFolderID);
                        string sTargetFolderTypeName = FolderFunctions.gsGetFolderTypeName(oClientInfo, lTargetFolderID);
                        Recordset rstTemp;
                        if (sTargetFolderTypeName.StartsWith("mfIMAP") || sTargetFolderTypeName.StartsWith("mfEWS"))
                        {
                            var oScript = new Tools.DynamicObject();
                            oScript.set_Prop("Move", lTargetFolderID);
                            oScript.set_Prop("SourceFolderID", lPrevFolderID);
                            if (!ImapTools.gbUploadMail(oClientInfo, lTargetFolderID, lMailID, oScript))
                            {
                                return false;
                            }
                            // Kopie bleibt im alten Ordner und wird zu einem späteren Zeitpunkt
                            // verschoben, sobald ein übergreifendes Einordnen starten
                        }

                        else
                        {
                            FolderFunctions.gbUpdateMailFolderID(oClientInfo, lMailID, lTargetFolderID, lPrevFolderID);
                        }

                        // Folder-permission mails take the owner of the target folder, which the
                        // permission fallback below uses.
                        if (lMailPermission == wfEnumMailPermission.MailFolder)
                            sOwner = DataMethods.gsGetDBValue(oClientInfo, "Owner", "tdMailFolders", "MailFolderID=" + lTargetFolderID, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                        // sFolderTypeName still holds the source type here; it must be read before
                        // it is replaced with the target type below.
                        if (sFolderTypeName.StartsWith("mfIMAP") || sFolderTypeName.StartsWith("mfEWS"))
                        {
                            var loScript = new dorrador.Sys.Tools.DynamicObject();
                            loScript.set_Prop("MailMessageProviderID", sMessageIDProvider);
                            loScript.set_Prop("Permanent", true);
                            ImapTools.gbDeleteMail(oClientInfo, lPrevFolderID, lMailID, loScript);
                        }

                        sFolderTypeName = sTargetFolderTypeName;
                        lFolderID = lTargetFolderID;
                        // Only content rows with a document, i.e. attachments, get new
                        // permissions.
                        rstTemp = DataMethods.grsGetDBRecordset(oClientInfo, "DocumentID", "tdMailContents", "DocumentID>0 AND MailID=" + lMailID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (!rstTemp.EOF)
                        {
                            string sPermission = string.Empty;
                            // When the target folder has no permission string, the owner gets Read
                            // with type 0.
                            if (!DBFunctions.gsGetFolderPermission(oClientInfo, lTargetFolderID, ref sPermission))
                                sPermission = sOwner + "$,$0";
                            bool bRemoveMailDocPermissionsOnMove = GeneralProperties.gbGetGeneralProperty(oClientInfo, "RemoveMailDocPermissionsOnMove", false);
                            while (!rstTemp.EOF)
                            {
                                int lDocID = rstTemp.get_Fields("DocumentID").lValue;
                                // Clears the document's existing approvals under the same EntityID
                                // that mbSetPermissions inserts, so only the new grants remain.
                                if (bRemoveMailDocPermissionsOnMove)
                                    DataMethods2.glDBExecute(oClientInfo, "DELETE tsSecItemApprovals WHERE EntityID=6000 AND ItemID=" + lDocID);
                                mSetDocumentPermissions(oClientInfo, lDocID);
                                mbSetPermissions(oClientInfo, sPermission, lDocID, (int)DocPermissions.AccessRightsEnum.Read);
                                rstTemp.MoveNext();
                            }
                        }

                        if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "Mail", "MoveMail", Conversions.ToString(lMailID), this, ref sErrText))
                        {
                            oClientInfo.oErrors.bAdd(0, sErrText, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                            returnValue = false;
                        }
                        else
                        {
                            returnValue = true;
                        }
                    }
                }
            }
            else
            {
                returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Grants lPermission on lDocID to each "user$,$type" entry of a "$;$"-separated string,
        /// inserting a row only when the same document, user and type does not already exist. "*"
        /// is mapped to a fixed user name with type -1. E.g. "AB$,$0$;$*$,$-1" checks AB/type 0 and
        /// then the wildcard user/type -1. The parameter shadows the field of the same name, and an
        /// empty string returns true at once.
        /// </summary>
        private bool mbSetPermissions(ClientInfo oClientinfo, string sAddDocumentPermissions, int lDocID, int lPermission)
        {
            if (string.IsNullOrEmpty(sAddDocumentPermissions))
                return true;
            string[] sPermissions = StringFunctions.Split(sAddDocumentPermissions, "$;$");
            var oQueryParams = new QueryParams("Permission", lPermission);
            oQueryParams.AddParamInt("ItemID", lDocID);
            string sInsertQuery = "INSERT tsSecItemApprovals(EntityID,ItemID,UserName,UserType,Permission) Values(6000,@ItemID,@UserName,@UserType,@Permission)";
            foreach (var sPermission in sPermissions)
            {
                string[] sEntry = StringFunctions.Split(sPermission, "$,$");
                if (sEntry[0] != "*")
                {
                    oQueryParams.AddParamString("UserName", sEntry[0]);
                    oQueryParams.AddParamInt("UserType", DataTypeFunctions.glCInt(sEntry[1]));
                }
                else
                {
                    oQueryParams.AddParamString("UserName", "AL001");
                    oQueryParams.AddParamInt("UserType", -1);
                }

                if (!DataMethods.gbDBExistsPQ(oClientinfo, "EntityID", "tsSecItemApprovals", "EntityID=6000 AND ItemID=@ItemID AND UserName=@UserName AND UserType=@UserType", oQueryParams, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    try
                    {
                        DataMethods2.glDBExecutePQ(oClientinfo, sInsertQuery, oQueryParams);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// For clients that are not IE, "&lt;base href=" tags are renamed so the browser no longer
        /// treats them as base elements, which would otherwise change how every link on the
        /// surrounding page resolves.
        /// </summary>
        private void mFilterContentBody(ClientInfo oClientInfo, EMailContent oEMailContent)
        {
            if (!Main.Tools.gbIsIE(oClientInfo))
                oEMailContent.sContentBody = StringFunctions.Replace(oEMailContent.sContentBody, "<base href=", "<xxbasexx href=", false);
        }

        /// <summary>
        /// Only relevant for SSL requests; true when any body part contains http links.
        /// </summary>
        public bool gbHasUnsecureLinks(ClientInfo oClientInfo)
        {
            if (!oClientInfo.bSSLRequest)
                return false;
            foreach (EMailContent oEMailContent in colMailBody)
            {
                if (gbHasUnsecureLinks(oClientInfo, oEMailContent))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks a single part; outside an SSL request it always returns false.
        /// </summary>
        public bool gbHasUnsecureLinks(ClientInfo oClientInfo, EMailContent oEMailContent)
        {
            if (!oClientInfo.bSSLRequest)
                return false;
            return StringFunctions.gbContainsHttp(oEMailContent.sContentBody);
        }

        /// <summary>
        /// Rewrites http links to https in one part and appends a translated notice with a link
        /// that opens this mail through the print output report named by the 'EMail' form template
        /// (0 when none exists). Nothing happens outside SSL requests or when no http link is
        /// found.
        /// </summary>
        public void gFilterUnsecureLinks(ClientInfo oClientInfo, EMailContent oEMailContent)
        {
            if (!oClientInfo.bSSLRequest)
                return;
            if (!gbHasUnsecureLinks(oClientInfo, oEMailContent))
                return;
            oEMailContent.sContentBody = StringFunctions.gsReplaceHttpToHttps(oEMailContent.sContentBody);
            int lReportID = DataMethods.glGetDBValue(oClientInfo, "CustomReportID", "tdFormTemplates", "FormTemplateName='EMail'", 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            string sUrl = oClientInfo.sWebPageRoot + "/ie50/system/printvariants/print_output.aspx?OrderType=Report&ClientID=" + oClientInfo.sClientID + "&OrderID=" + Conversions.ToString(lReportID) + "&Preview=True&amp;ReportParams=txtCompareValue=" + Conversions.ToString(lMailID) + "&MailPreviewMode=-1&NoHttpFilter=-1";
            string sInfo = Dictionary.gsTranslate(oClientInfo, "In dieser E-Mail wurden unverschlüsselte Links ersetzt. Sollte die Mail nicht richtig dargestellt werden, kann sie über diesen $1 angezeigt werden.");
            sInfo = StringFunctions.Replace(sInfo, "$1", "<a href='" + sUrl + "' target='_blank'>Link</a>", true);
            oEMailContent.sContentBody += "<div style='margin: 20px; color: #666; font-style: italic; font-family: Arial; font-size: 10px;'>" + sInfo + "</div>";
        }

        /// <summary>
        /// Creates a contact for every address that has an AddressID. With bUseFromAddFirst,
        /// oColAddresses is shared across calls and keyed by AddressID, so an address found in
        /// several lists gets only one contact; otherwise each occurrence gets its own.
        /// </summary>
        private void mAddContact(ClientInfo oClientInfo, Collection oEMailAddresses, Collection oColAddresses, bool bUseFromAddFirst, int lContactType, int lContactTopic, int lContactResult, string sContactDesc, string sContactDescText, string sDocumentIDs)
        {
            foreach (EMailAddress oAddress in oEMailAddresses)
            {
                if (oAddress.lAddressID != 0)
                {
                    if (!bUseFromAddFirst || !oColAddresses.get_bItemExists(oAddress.lAddressID.ToString()))
                    {
                        if (bUseFromAddFirst)
                            oColAddresses.Add(oAddress.lAddressID, oAddress.lAddressID.ToString());
                        oAddress.lAddContact(oClientInfo, lContactType, lContactTopic, sContactDesc, lContactResult, lMailID, 0, 0, sContactDescText, 0, sDocumentIDs);
                    }
                }
            }
        }

        internal bool gbAddContacts(ClientInfo oClientinfo)
        {
            bool returnValue = false;
            // Contact creation settings come from the mail's folder row.
            Recordset rstTemp = DataMethods.grsGetDBRecordset(oClientinfo, "CreateContact,ContactResult,ContactTopic,ContactType", "tdMailFolders", "MailFolderID=" + lFolderID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!rstTemp.EOF)
            {
                int lCreateContact = rstTemp.get_Item("CreateContact").lValue;
                if (lCreateContact > 0)
                {
                    int lContactType = rstTemp.get_Item("ContactType").lValue;
                    int lContactResult = rstTemp.get_Item("ContactResult").lValue;
                    int lContactTopic = rstTemp.get_Item("ContactTopic").lValue;
                    // The contact description is the subject cut to 100 characters, and the text
                    // is the preferred body from sContentBody().
                    string sContactDesc = sSubject;
                    sContactDesc = StringFunctions.Left(sContactDesc, 100);
                    string sContactDescText = sContentBody();
                    string sDocIDs = sDocumentIDs;
                    // The global OnlyOneContact setting turns on per-address de-duplication in
                    // mAddContact across To, CC and BCC.
                    bool bOnlyOneContact = DataMethods.gbGetDBValue(oClientinfo, "PropertyValue", "tdMailDefaultProperties", "UserID = 'ALL' AND PropertyName='OnlyOneContact'", false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    var colAddresses = new Collection();
                    if (lCreateContact == -1)
                    {
                        mAddContact(oClientinfo, colTo, colAddresses, bOnlyOneContact, lContactType, lContactTopic, lContactResult, sContactDesc, sContactDescText, sDocIDs);
                        mAddContact(oClientinfo, colCC, colAddresses, bOnlyOneContact, lContactType, lContactTopic, lContactResult, sContactDesc, sContactDescText, sDocIDs);
                        mAddContact(oClientinfo, colBCC, colAddresses, bOnlyOneContact, lContactType, lContactTopic, lContactResult, sContactDesc, sContactDescText, sDocIDs);
                    }
                    else if (lCreateContact == -2)
                    {
                        var colFrom = new Collection();
                        colFrom.Add(oFrom);
                        mAddContact(oClientinfo, colFrom, colAddresses, bOnlyOneContact, lContactType, lContactTopic, lContactResult, sContactDesc, sContactDescText, sDocIDs);
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Looks the mail up in a dictionary keyed by message ID (first 800 characters) followed by
        /// dtDate.ToString(), which follows the current culture, so the keys must be built the same
        /// way. The ID is tried as is, then with angle brackets removed or added: "&lt;abc@x&gt;"
        /// also tries "abc@x". Without an ID or with DateTime.MinValue it returns 0.
        /// </summary>
        internal int mlCheckPrefetchedMails(Dictionary<string, int> oPrefetchedMails)
        {
            int lMailIDFound = 0;
            if (!string.IsNullOrEmpty(sMessageID) && DateTime.Compare(dtDate, DateTime.MinValue) != 0)
            {
                if (oPrefetchedMails.TryGetValue(StringFunctions.Left(sMessageID, 800) + dtDate.ToString(), out lMailIDFound))
                    return lMailIDFound;
                if (sMessageID.StartsWith("<"))
                {
                    if (sMessageID.Length > 2 && oPrefetchedMails.TryGetValue(StringFunctions.Left(sMessageID.TrimStart('<').TrimEnd('>'), 800) + dtDate.ToString(), out lMailIDFound))
                        return lMailIDFound;
                }
                else
                {
                    if (oPrefetchedMails.TryGetValue(StringFunctions.Left("<" + sMessageID + ">", 800) + dtDate.ToString(), out lMailIDFound))
                        return lMailIDFound;
                }
            }

            return lMailIDFound;
        }

        /// <summary>
        /// Returns the MailID of an already stored copy, or 0. With a prefetched dictionary and a
        /// message ID, only the dictionary is used. Otherwise rows in this folder (or with
        /// OrigFolderID 0) are queried by message ID in either bracket form, or by subject and
        /// exact date when there is no ID.
        /// </summary>
        internal int mlCheckExists(ClientInfo oClientinfo, Dictionary<string, int> oPrefetchedMails)
        {
            if (oPrefetchedMails != null && !string.IsNullOrEmpty(sMessageID))
                return mlCheckPrefetchedMails(oPrefetchedMails);

            var oQueryParams = new QueryParams("FolderID", lFolderID);
            string sWhere = "(OrigFolderID=0 OR OrigFolderID=@FolderID)";
            if (string.IsNullOrEmpty(sMessageID))
            {
                sWhere += " AND Subject=@Subject AND MailDate=@MailDate";
                oQueryParams.AddParamString("Subject", sSubject);
                oQueryParams.AddParamDateTime("MailDate", dtDate);
            }
            else
            {
                oQueryParams.AddParamString("MessageID", StringFunctions.Left(sMessageID, 800));
                if (sMessageID.StartsWith("<"))
                {
                    if (sMessageID.Length > 2)
                    {
                        oQueryParams.AddParamString("MessageID2", StringFunctions.Left(sMessageID.TrimStart('<').TrimEnd('>'), 800));
                        sWhere += " AND (MessageID=@MessageID OR MessageID=@MessageID2)";
                    }
                    else
                    {
                        sWhere += " AND MessageID=@MessageID";
                    }
                }
                else
                {
                    oQueryParams.AddParamString("MessageID2", StringFunctions.Left("<" + sMessageID + ">", 800));
                    sWhere += " AND (MessageID=@MessageID OR MessageID=@MessageID2)";
                }
            }

            Recordset rstTemp = DataMethods.grsGetDBRecordsetPQ(oClientinfo, "MailID,MailDate,ReceivedDate,Subject", "tdMailInfos", sWhere, oQueryParams, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!rstTemp.EOF)
            {
                // Without a date, the first matching row wins. With a date, a row whose MailDate
                // differs from ReceivedDate matches on the same calendar day, minute and second,
                // with the hour not compared; a row whose two dates are equal, as gbSaveInfo
                // stores them after rejecting a bad date, matches on subject instead.
                if (DateTime.Compare(dtDate, DateTime.MinValue) != 0)
                {
                    DateTime dtMailDate = rstTemp.get_Item("MailDate").dtValue;
                    if (DateTime.Compare(dtMailDate, rstTemp.get_Item("ReceivedDate").dtValue) != 0)
                    {
                        if (DateTime.Compare(dtMailDate.Date, dtDate.Date) == 0 && dtMailDate.Minute == dtDate.Minute && dtMailDate.Second == dtDate.Second)
                            return rstTemp.get_Item("MailID").lValue;
                    }
                    else
                    {
                        if ((sSubject ?? "") == (rstTemp.get_Item("Subject").sValue ?? ""))
                            return rstTemp.get_Item("MailID").lValue;
                    }
                }
                else
                {
                    return rstTemp.get_Item("MailID").lValue;
                }

                rstTemp.MoveNext();
            }

            return 0;
        }

        /// <summary>
        /// Adds the template's addresses: each row is resolved to an address and alias, rows with
        /// no address are skipped, and the rest are grouped by AddressType 1, 2 and 3 into To, CC
        /// and BCC, each group de-duplicated by address. Only addresses not already anywhere in the
        /// mail are added, checking To before CC before BCC, so an address in both To and CC rows
        /// ends up in To only.
        /// </summary>
        public void gAddTemplateAdresses(ClientInfo oClientInfo, int lTemplateID)
        {
            if (lTemplateID == 0)
                return;

            var colToAdd = new Collection();
            var colCCAdd = new Collection();
            var colBCCAdd = new Collection();
            Recordset rstTemp = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdMailTemplateAddressListPos", "MailTemplateID=" + lTemplateID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!rstTemp.EOF)
            {
                var oEMailAddress = new EMailAddress();
                oEMailAddress.lAddressID = rstTemp.get_Item("AddressID").lValue;
                oEMailAddress.lContactID = rstTemp.get_Item("ContactID").lValue;
                oEMailAddress.lMailingListID = rstTemp.get_Item("SubMailingListID").lValue;
                // Template addresses are resolved from AddressID, ContactID and SubMailingListID
                // only.
                oEMailAddress.lPrivateMailAddressID = 0;
                oEMailAddress.SetEMail(oClientInfo);
                oEMailAddress.SetEMailAlias(oClientInfo);
                if (!string.IsNullOrEmpty(oEMailAddress.sEMail))
                {
                    switch (rstTemp.get_Item("AddressType").lValue)
                    {
                        case 1:
                            if (!colToAdd.get_bItemExists(oEMailAddress.sEMail))
                                colToAdd.Add(oEMailAddress, oEMailAddress.sEMail);
                            break;
                        case 2:
                            if (!colCCAdd.get_bItemExists(oEMailAddress.sEMail))
                                colCCAdd.Add(oEMailAddress, oEMailAddress.sEMail);
                            break;
                        case 3:
                            if (!colBCCAdd.get_bItemExists(oEMailAddress.sEMail))
                                colBCCAdd.Add(oEMailAddress, oEMailAddress.sEMail);
                            break;
                    }
                }

                rstTemp.MoveNext();
            }

            if (colToAdd.Count() > 0 || colCCAdd.Count() > 0 || colBCCAdd.Count() > 0)
            {
                // colExisting is a fresh collection, so recording new addresses in it prevents
                // duplicates across the three loops without altering the mail's lists twice.
                Collection colExisting = colAllEMailAddresses;
                foreach (EMailAddress oEMailAddress in colToAdd)
                {
                    if (!colExisting.get_bItemExists(oEMailAddress.sEMail))
                    {
                        colExisting.Add(oEMailAddress, oEMailAddress.sEMail);
                        colTo.Add(oEMailAddress);
                    }
                }

                foreach (EMailAddress oEMailAddress in colCCAdd)
                {
                    if (!colExisting.get_bItemExists(oEMailAddress.sEMail))
                    {
                        colExisting.Add(oEMailAddress, oEMailAddress.sEMail);
                        colCC.Add(oEMailAddress);
                    }
                }

                foreach (EMailAddress oEMailAddress in colBCCAdd)
                {
                    if (!colExisting.get_bItemExists(oEMailAddress.sEMail))
                    {
                        colExisting.Add(oEMailAddress, oEMailAddress.sEMail);
                        colBCC.Add(oEMailAddress);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the mail to a file through EmailClient: HTML body or plain-text fallback,
        /// recipients with mailing lists expanded, attachments by document ID, and importance.
        /// Returns the path of the single file written into a new temporary directory, or an empty
        /// string when sending fails, the file count is not one, or an exception occurs, which is
        /// logged. The directory and file are left for the caller.
        /// </summary>
        public string gsSaveMailToDisk(ClientInfo oClientInfo, bool bIgnoreInvalidMailAddresses)
        {
            try
            {
                var oEmailClient = new EmailClient();
                string sBody = sContentBody("text/html");
                if (string.IsNullOrEmpty(sBody))
                {
                    oEmailClient.lMailFormat = wfEnumBodyFormat.Text;
                    sBody = sContentBody("text/plain");
                }
                else
                {
                    oEmailClient.lMailFormat = wfEnumBodyFormat.HTML;
                }

                oEmailClient.sFrom = sFrom;
                oEmailClient.sTo = this[oClientInfo];
                oEmailClient.sCC = get_sCCWithMailingList(oClientInfo);
                oEmailClient.sBCC = get_sBCCWithMailingList(oClientInfo);
                oEmailClient.sSubject = sSubject;
                oEmailClient.sFromAlias = sFromAlias;
                oEmailClient.sToAlias = get_sToAliasWithMailingList(oClientInfo);
                oEmailClient.sCCAlias = get_sCCAliasWithMailingList(oClientInfo);
                oEmailClient.sBody = sBody;
                string sDocIDs = "";
                foreach (EMailContent oAttachment in colAttachments)
                {
                    if (!string.IsNullOrEmpty(sDocIDs))
                        sDocIDs = sDocIDs + "," + oAttachment.lDocID.ToString();
                    else
                        sDocIDs = oAttachment.lDocID.ToString();
                }

                oEmailClient.bAddDocuments(oClientInfo, sDocIDs);
                oEmailClient.lImportance = lPriority;
                // The directory name is a new GUID, so the clean-up loop below normally finds
                // nothing to delete.
                DirectoryInfo oDirectory = Directory.CreateDirectory(Path.GetTempPath() + BasicFunctions.gsGetGUID() + "\\");
                string sPath = oDirectory.FullName;
                string[] asFiles = Directory.GetFiles(sPath);
                foreach (string sFile in asFiles)
                    File.Delete(sFile);
                if (oEmailClient.bSendToFile(oClientInfo, sPath, bIgnoreInvalidMailAddresses))
                {
                    asFiles = Directory.GetFiles(sPath);
                    // Exactly one file is expected; zero or several files lead to the empty-string
                    // result.
                    if (asFiles.Length == 1)
                        return asFiles[0];
                }
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.ToString());
            }

            return string.Empty;
        }
    }
}
