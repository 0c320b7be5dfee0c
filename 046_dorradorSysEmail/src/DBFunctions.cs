/*
 * Static helpers read and update mail and mail-folder rows through DataMethods lookups, with WHERE
 * clauses built by string concatenation. They also drive EMail objects to move mail to the trash
 * or delete it fully. Deleting a folder runs three steps in order: the IMAP folder removal,
 * gbDeleteMailComplete for each mail row, then an after-delete system event. The update helpers
 * report success only when exactly one row changed. gsGetUserInitials decides which initials act
 * on a mail: the owner's when the current user is Shop, otherwise the current user's.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;

namespace dorrador.Sys.Email
{
    public class DBFunctions
    {
        /// <summary>
        /// Latin1_General_CS_AS is a case- and accent-sensitive SQL Server collation, so provider
        /// IDs that differ only in letter case count as different.
        /// </summary>
        public const string sCollate = " COLLATE Latin1_General_CS_AS ";

        #region Mails

        public static string gsGetMailFolderOwner(ClientInfo oClientInfo, DynamicObject oFolderInfo)
        {
            // A folder object without a FolderID property falls back to 0, so the lookup then
            // queries MailFolderID=0.
            return gsGetMailFolderOwner(oClientInfo, oFolderInfo.get_lProp("FolderID", 0));
        }

        public static string gsGetMailFolderOwner(ClientInfo oClientInfo, int lMailFolderID)
        {
            return DataMethods.gsGetDBValue(oClientInfo, "Owner", "tdMailFolders", "MailFolderID=" + lMailFolderID);
        }

        public static bool gbMoveToTrash(ClientInfo oClientInfo, int lMailID, int lTrashFolderID, string sMailFolderOwner)
        {
            try
            {
                EMail oMail = new EMail();

                // If the mail cannot be loaded, nothing is moved and the method falls through to
                // return false.
                if (oMail.gbLoadInfo(oClientInfo, lMailID, false, sMailFolderOwner))
                    return oMail.gbMoveToTrash(oClientInfo, sMailFolderOwner, lTrashFolderID);
            }
            catch (Exception ex)
            {
                oClientInfo.oErrors.bAdd(ex.Message);
            }
            return false;
        }

        public static bool gbDeleteFolderComplete(ClientInfo oClientInfo, int lMailFolderID)
        {
            try
            {
                // The IMAP folder is removed before any mail rows are touched, so a later failure
                // can leave the mail rows without their server folder.
                if (FolderFunctionsImap.gbDeleteFolder(oClientInfo, lMailFolderID))
                {
                    Recordset oRs = FolderFunctions.grsGetFolderMailIDs(oClientInfo, lMailFolderID);

                    while (!oRs.EOF)
                    {
                        int lMailID = oRs.get_Fields("MailID").lValue;
                        // The first mail that fails to delete ends the loop with false, and the
                        // remaining mails and the event are skipped.
                        if (!DBFunctions.gbDeleteMailComplete(oClientInfo, lMailID, oRs.get_Fields("Owner").sValue))
                            return false;

                        oRs.MoveNext();
                    }

                    string sFailedEvents = string.Empty;
                    if (!Main.SysEvents.gbRaiseAfterEvent(oClientInfo, "EntityDelete", "IncomeFolders", lMailFolderID.ToString(), ref sFailedEvents))
                    {
                        oClientInfo.oErrors.bAdd(sFailedEvents);
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions here go to the system event log rather than into oErrors, unlike the
                // other helpers.
                oClientInfo.LogSysEvent(ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            return false;
        }

        public static bool gbDeleteMailComplete(ClientInfo oClientInfo, int lMailID, string sMailOwner)
        {
            try
            {
                // Clearing first discards messages from earlier calls, so after the call oErrors
                // holds only this deletion's errors.
                oClientInfo.oErrors.bClear();
                EMail oMail = new EMail();

                // The same initials serve both for loading and for deleting, so a Shop caller acts
                // as the mail's owner.
                string sInitials = gsGetUserInitials(oClientInfo, sMailOwner);
                if (oMail.gbLoadInfo(oClientInfo, lMailID, false, sInitials))
                    return oMail.gbDeleteComplete(oClientInfo, true, sInitials);
            }
            catch (Exception ex)
            {
                oClientInfo.oErrors.bAdd(ex.Message);
            }

            return false;
        }

        public static string gsGetMailMessageProviderID(ClientInfo oClientInfo, int lMailID)
        {
            return DataMethods.gsGetDBValue(oClientInfo, "MessageProviderID", "tdMailInfos", "MailID=" + lMailID);
        }

        public static long glGetMaxMailSize(ClientInfo oClientInfo)
        {
            // The value is read from the shared ALL-users default row and is 0 when no MaxMailSize
            // entry exists.
            return DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties", $"UserID='ALL' AND PropertyName='MaxMailSize'", 0);
        }

        public static string gsGetMailOwner(ClientInfo oClientInfo, int lMailID)
        {
            return DataMethods.gsGetDBValue(oClientInfo, "Owner", "tdMailInfos", "MailID=" + lMailID);
        }

        public static bool gbMailExists(ClientInfo oClientInfo, string sUniqueID, int lFolderID)
        {
            // The COLLATE clause makes the comparison case-sensitive. For example, IDs "Ab1" and
            // "ab1" do not match.
            string sWhere = $"MessageProviderID=" + sUniqueID.gs2Sql() + " COLLATE Latin1_General_CS_AS";

            // A folder ID of 0 means the search covers the mail in every folder.
            if (lFolderID != 0)
                sWhere = sWhere.gsClauseAnd("FolderID=" + lFolderID);

            return DataMethods.gbDBExists(oClientInfo, "1", "tdMailInfos", sWhere);
        }
        public static bool gbGetMailReadState(ClientInfo oClientInfo, int lMailID, string sUserInitials = "")
        {
            string sFilter = "MailID=" + lMailID;

            // With no initials, the check is true when any user has a read row for the mail.
            if (!string.IsNullOrEmpty(sUserInitials))
                sFilter = DataTools.gsClauseAnd(sFilter, "UserInitials=" + sUserInitials.gs2Sql());

            return DataMethods.gbDBExists(oClientInfo, "ReadDate", "tdMailReads", sFilter);
        }

        public static bool gbIsMailDraft(ClientInfo oClientInfo, int lMailID)
        {
            return DataMethods.gbGetDBValue(oClientInfo, "IsDraft", "tdMailInfos", "MailID=" + lMailID, false);
        }
        #endregion

        public static bool gbMailFolderExists(ClientInfo oClientInfo, int lMailFolderID)
        {
            return DataMethods.gbDBExists(oClientInfo, "1", "tdMailFolders", "MailFolderID=" + lMailFolderID);
        }

        public static string gsGetUserInitials(ClientInfo oClientInfo, string sMailOwner)
        {
            // When the caller is the Shop account, it acts for the mail owner, so the owner's
            // initials are returned.
            if (oClientInfo.oClientProperties.sCurrentUser == "Shop")
                return sMailOwner;

            return oClientInfo.oClientProperties.sCurrentUser;
        }

        public static bool gsGetFolderPermission(ClientInfo oClientInfo, DynamicObject oFolderInfo, ref string sFolderPermission)
        {
            string sFolderOwner = gsGetMailFolderOwner(oClientInfo, oFolderInfo);
            if (string.IsNullOrEmpty(sFolderOwner))
                return false;

            string sDefaultPermission = oFolderInfo.get_sProp("DefaultPermission", "");

            // Entries are joined by "$;$", and each name is joined to its value by "$,$". For
            // example, owner "ABC" with default "Staff" gives "ABC$,$0$;$Staff$,$-1".
            sFolderPermission = $"{sFolderOwner}$,$0";
            
            if (sDefaultPermission != "")
                sFolderPermission += $"$;${sDefaultPermission}$,$-1";

            return true;
        }

        public static bool gsGetFolderPermission(ClientInfo oClientInfo, int lFolderID, ref string sFolderPermission)
        {
            string sFolderOwner = gsGetMailFolderOwner(oClientInfo, lFolderID);
            // A folder with no owner returns false and leaves sFolderPermission unchanged.
            if (string.IsNullOrEmpty(sFolderOwner))
                return false;

            // Unlike the overload above, this one reads DefaultPermission from the stored folder
            // properties instead of the passed object.
            string sDefaultPermission = FolderFunctions.gsGetMailFolderProperty(oClientInfo, lFolderID, "DefaultPermission");

            sFolderPermission = sFolderOwner + "$,$0";
            if (sDefaultPermission != "")
                sFolderPermission = sFolderPermission + "$;$" + sDefaultPermission + "$,$-1";

            return true;
        }

        public static DateTime gdtGetMailDate(ClientInfo oClientInfo, int lMailID)
        {
            string sWhere = "MailID=" + lMailID;

            DateTime dtMaildate = DataMethods.gdtGetDBValue(oClientInfo, "MailDate", "tdMailInfos", sWhere, DateTime.MinValue);

            // A missing or empty MailDate yields the current time, so callers never get
            // DateTime.MinValue back.
            if (DateTime.Compare(dtMaildate, DateTime.MinValue) == 0)
                return DateTime.Now;

            return dtMaildate;
        }

        public static bool gbUpdateMailServerIDs(ClientInfo oClientInfo, int lMailID, string sFromMessageProviderID, string sToMessageProviderID, string sToMessageID)
        {
            string sWhere = "MailID=" + lMailID;
            // When a source provider ID is given, the row is updated only if it still holds that
            // ID, compared case-sensitively. A mismatch updates 0 rows and returns false.
            if (!string.IsNullOrEmpty(sFromMessageProviderID))
                sWhere = sWhere + " AND MessageProviderID=" + sFromMessageProviderID.gs2Sql() + sCollate;

            string sUpdate = "MessageProviderID=" + sToMessageProviderID.gs2Sql();
            // An empty sToMessageID leaves MessageID as it is.
            if (!string.IsNullOrEmpty(sToMessageID))
                sUpdate = sUpdate + ",MessageID=" + sToMessageID.gs2Sql();

            // The result is true only when exactly one row changed, so a missing MailID also
            // returns false.
            return DataMethods2.glDBUpdate(oClientInfo, "tdMailInfos", sUpdate, sWhere) == 1;
        }

        public static bool gbUpdateMailMessageProviderID(ClientInfo oClientInfo, int lMailID, string sMessageProviderID)
        {
            return DataMethods2.glDBUpdate(oClientInfo, "tdMailInfos", "MessageProviderID=" + sMessageProviderID.gs2Sql(), "MailID=" + lMailID) == 1;
        }

        public static bool gbUpdateMailServerIDs(ClientInfo oClientInfo, int lMailID, string sMessageID, string sMessageProviderID)
        {
            // Both IDs are overwritten without any guard on the current values, and success again
            // requires exactly one updated row.
            return DataMethods2.glDBUpdate(oClientInfo, "tdMailInfos", "MessageID=" + sMessageID.gs2Sql() + ",MessageProviderID=" + sMessageProviderID.gs2Sql(), "MailID=" + lMailID) == 1;
        }
    }
}
