/*
 * Static helpers for mail folders of the EWS kind. They change a folder's place in the mail tree,
 * find a sub-folder below a main folder, and read per-folder flags and IDs from
 * tdMailFolderProperties, where each fact is one row keyed by PropertyName and MailFolderID. The
 * two methods with try blocks add failures to oClientInfo.oErrors and return false or 0 rather
 * than throwing.
 */
using System;
using System.Linq;
using dorrador.Sys.Tools;
using Microsoft.VisualBasic.CompilerServices;
using dorrador.Sys.Data;
using dorrador.Sys.Permissions;
using static dorrador.Sys.Data.Extensions;

namespace dorrador.Sys.Email
{
    public class FolderFunctionsEws
    {
        public FolderFunctionsEws()
        {
        }

        /// <summary>
        /// Converts the numeric insert type and folder IDs to strings and hands the work to
        /// FolderFunctionsImap.fbChangeMailTree. It returns true only when that call succeeds.
        /// Otherwise it adds the error text that the call returned through sError, or the exception
        /// message, and returns false.
        /// </summary>
        public static bool gbChangeMailTree(ClientInfo oClientInfo, string sOwner, int lParentFolderID, int lNewFolderID, int lInsertType)
        {
            try
            {
                string sError = string.Empty;
                if (FolderFunctionsImap.fbChangeMailTree(oClientInfo, DataTypeFunctions.gsCStr(lInsertType), ref sError, sOwner, DataTypeFunctions.gsCStr(lParentFolderID), DataTypeFunctions.gsCStr(lNewFolderID)))
                {
                    return true;
                }

                oClientInfo.oErrors.bAdd(sError);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var exception = ex;
                oClientInfo.oErrors.bAdd(exception.Message);
                ProjectData.ClearProjectError();
            }

            return false;
        }

        /// <summary>
        /// Finds one folder of type mfEWSSub that has the same owner as the main folder and lies
        /// under it in the tree, narrowed further by the caller's sFolderClause. The main folder's
        /// FolderTree value is used as a LIKE prefix: if it is T, any tree value starting with T
        /// matches, including T itself. Returns 0 when an exception is caught.
        /// </summary>
        public static int glGetSubFolderID(ClientInfo oClientInfo, int lMainFolderID, string sFolderClause)
        {
            int glGetSubFolderID = default;
            try
            {
                string sFolderOwner = FolderFunctions.gsGetFolderOwner(oClientInfo, lMainFolderID);
                string sMainFolderTree = DataMethods.gsGetDBValue(oClientInfo, "FolderTree", "tdMailFolderTrees",
                    "MailFolderID=" + Conversions.ToString(lMainFolderID) + " AND Owner=" + sFolderOwner.gs2Sql());
                string sClause = "tdMailFolders.Owner=" + sFolderOwner.gs2Sql();
                sClause = DataTools.gsClauseAnd(sClause, "tdMailFolderTrees.FolderTree like " + (sMainFolderTree + "%").gs2Sql());
                sClause = DataTools.gsClauseAnd(sClause, "tdMailFolders.MailFolderType='mfEWSSub'");
                sClause = DataTools.gsClauseAnd(sClause, sFolderClause);
                glGetSubFolderID = DataMethods.glGetDBValue(oClientInfo, "tdMailFolders.MailFolderID",
                    "tdMailFolders INNER JOIN tdMailFolderTrees ON tdMailFolders.MailFolderID=tdMailFolderTrees.MailFolderID AND tdMailFolders.Owner=tdMailFolderTrees.Owner",
                    sClause);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var exception = ex;
                oClientInfo.oErrors.bAdd(exception.Message);
                ProjectData.ClearProjectError();
            }

            return glGetSubFolderID;
        }

        public static bool gbIsDeletedFolder(ClientInfo oClientInfo, int lFolderID)
        {
            // A flag counts as set only when its row holds the value -1. Any other value, or no
            // row at all, gives false.
            return DataMethods.gbDBExists(oClientInfo, "1", "tdMailFolderProperties", "PropertyName='EwsDeletedFolder' AND PropertyValue=-1 AND MailFolderID=" + Conversions.ToString(lFolderID));
        }

        public static bool gbIsOutgoingFolder(ClientInfo oClientInfo, int lFolderID)
        {
            return DataMethods.gbDBExists(oClientInfo, "1", "tdMailFolderProperties", "PropertyName='EwsOutgoingFolder' AND PropertyValue=-1 AND MailFolderID=" + Conversions.ToString(lFolderID));
        }

        public static string gsGetEwsFolderId(ClientInfo oClientInfo, int lFolderID)
        {
            return DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdMailFolderProperties",
                "PropertyName='EwsFolderId' AND MailFolderID=" + Conversions.ToString(lFolderID));
        }

        /// <summary>
        /// Finds the folder that carries an EwsDeletedFolder row and whose RootFolderID property
        /// equals the given root. The subquery tests only that the flag row exists, not its value,
        /// unlike gbIsDeletedFolder.
        /// </summary>
        public static int glGetDeletedFolderId(ClientInfo oClientInfo, int lRootFolderID)
        {
            return DataMethods.glGetDBValue(oClientInfo, "MailFolderID", "tdMailFolderProperties",
                "MailFolderID in (select MailFolderID from tdMailFolderProperties where PropertyName='EwsDeletedFolder') AND PropertyName='RootFolderID' and PropertyValue=" +
                Conversions.ToString(lRootFolderID));
        }

        /// <summary>
        /// Same lookup as the overload above, with the root ID read from the RootFolderID entry of
        /// the loaded folder info.
        /// </summary>
        public static int glGetDeletedFolderId(ClientInfo oClientInfo, DynamicObject oFolderInfo)
        {
            return DataMethods.glGetDBValue(oClientInfo, "MailFolderID", "tdMailFolderProperties",
                "MailFolderID in (select MailFolderID from tdMailFolderProperties where PropertyName='EwsDeletedFolder') AND PropertyName='RootFolderID' and PropertyValue=" +
                Conversions.ToString(oFolderInfo.get_lProp("RootFolderID")));
        }
    }
}
