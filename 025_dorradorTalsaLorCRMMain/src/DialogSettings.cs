/*
 * Works out which pages of a dialog a user sees and which page opens first. Settings rows are
 * matched by dialog name and either the user directly or one of the user's groups. A user may
 * point to another user through OverrideUserName, and that chain is followed before any page value
 * is read. If the user's settings are not flagged as overridden, the default CRM dialog tries the
 * user's stored preferences first, then the stored settings row. The last fallback is every page
 * registered for the dialog, or an empty default page.
 */
using dorrador.TalsaLor;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using System.Collections.Generic;

namespace dorrador.TalsaLor.CRM.Main
{
    public class DialogSettings
    {
        // Tabellen
        private static string msTableDialogPageSettings = "tdDialogPageSettings";
        private static string msTableMainDialogPages = "tsMainDialogPages";

        // Werte
        private static string msDialogName = "CRMContactManager";
        /// <summary>
        /// Appended to the page lookups so that only rows holding page values themselves are read,
        /// not rows that redirect to another user.
        /// </summary>
        private static string msOverrideUserNameIsNull = "OverrideUserName IS NULL";
        /// <summary>
        /// Stored user preferences number pages one lower than the PageIndex column; e.g.
        /// preference index 2 is looked up as PageIndex 3.
        /// </summary>
        private static int mlPageIndexOffset = 1;

        // Hilfsfunktionen

        private static void mCheckParameters(
            ClientInfo oClientInfo,
            ref string sUser,
            ref string sDialogName)
        {
            // Empty arguments fall back to the session's current user and to the CRM contact
            // manager dialog, and the ref parameters carry these replacements back to the caller's
            // locals.
            if (sUser.bIsNullOrEmpty())
                sUser = oClientInfo.oClientProperties.sCurrentUser;
            if (sDialogName.bIsNullOrEmpty())
                sDialogName = msDialogName;
        }

        private static string msGetDefaultClause(
            ClientInfo oClientInfo,
            string sUser = "",
            string sDialogName = "",
            bool bWithGroups = true)
        {
            mCheckParameters(oClientInfo, ref sUser, ref sDialogName);
            // The groups come back as a ready-made list for the IN clause. When there are none,
            // the group branch is dropped so that no empty IN() is produced.
            string sUserGroups = PermissionInfos.gsGetUserGroups(oClientInfo, sUser, true, true);
            if (string.IsNullOrWhiteSpace(sUserGroups))
                bWithGroups = false;
            // The result has the form DialogName = <dialog> AND ((UserType = 0 AND UserName =
            // <user>) OR (UserType = -1 AND UserName IN(<groups>))), with the values rendered by
            // gs2Sql.
            return $@" DialogName = {sDialogName.gs2Sql()} AND ((UserType = 0 AND UserName = {sUser.gs2Sql()})" +
                        (bWithGroups ? $@" OR (UserType = -1 AND UserName IN({sUserGroups}))" : "") + ")";
        }

        /// <summary>
        /// Follows the OverrideUserName chain: the first step also matches group rows, later steps
        /// only the user's own rows. It stops when a lookup gives an empty name or the previous
        /// name, or after 200 further steps, and returns the last name reached. Example: A
        /// overrides to B, B to C, and C has none; the first lookup gives B, the loop reads C, the
        /// next result ends it, and C is returned. If the first lookup is empty, the empty string
        /// is returned.
        /// </summary>
        public static string msGetOverrideUserName(
            ClientInfo oClientInfo,
            string sUser = "",
            string sDialogName = "")
        {
            string sUserBefore = "";
            int lLimiter = 0;
            sUser = DataMethods.gsGetDBValue(
                oClientInfo,
                "OverrideUserName",
                msTableDialogPageSettings,
                msGetDefaultClause(oClientInfo, sUser, sDialogName, true),
                sUser);
            while (sUser.bIsNotNullOrEmpty())
            {
                sUserBefore = sUser;
                sUser = DataMethods.gsGetDBValue(
                    oClientInfo,
                    "OverrideUserName",
                    msTableDialogPageSettings,
                    msGetDefaultClause(oClientInfo, sUser, sDialogName, false),
                    sUser);
                if (sUser.bIsNullOrEmpty() || sUser == sUserBefore)
                {
                    break;
                }
                lLimiter += 1;
                if (lLimiter > 200)
                {
                    break; // Sicherung gegen evtl. endlose Schleifen
                }
            }
            return sUserBefore;
        }

        /// <summary>
        /// Returns the names of every page registered for the dialog, ordered by PageIndex and
        /// joined with ';', or an empty string when none exist.
        /// </summary>
        private static string msGetAllPages(
            ClientInfo oClientInfo,
            string sDialogName = "")
        {
            if (sDialogName.bIsNullOrEmpty())
                sDialogName = msDialogName;

            string sFields = "PageName";
            string sClause = $"MainDialogName = {sDialogName.gs2Sql()}";
            string sOrderClause = "PageIndex";

            List<string> results = new List<string>();

            Recordset rs = DataMethods.grsGetDBRecordset(
                oClientInfo,
                sFields,
                msTableMainDialogPages,
                sClause, "", sOrderClause);

            while (!rs.EOF)
            {
                results.Add(rs.get_Fields(0).sValue);
                rs.MoveNext();
            }

            return string.Join(";", results);
        }

        // Öffentliche Custom-Funktionen
        public static bool gbUserSettingsOverriden(
            ClientInfo oClientInfo,
            string sUser = "",
            string sDialogName = "")
        {
            // True when the row matched for the given user itself (not the override target), group
            // rows included, has OverrideUserSettings set; the stored values then take precedence
            // over personal preferences.
            return DataMethods.gbGetDBValue(
                oClientInfo,
                "OverrideUserSettings",
                msTableDialogPageSettings,
                msGetDefaultClause(oClientInfo, sUser, sDialogName, true));
        }

        public static string gsGetUserVisiblePages(
            ClientInfo oClientInfo,
            string sUser = "",
            string sDialogName = "")
        {
            // The page list is read for the user at the end of the override chain. If the chain
            // yields no name, the clause falls back to the session's current user.
            string sPages = DataMethods.gsGetDBValue(
                oClientInfo,
                "VisiblePages",
                msTableDialogPageSettings,
                msGetDefaultClause(oClientInfo,
                                   msGetOverrideUserName(oClientInfo, sUser, sDialogName), sDialogName)
                    .gsClauseAnd(msOverrideUserNameIsNull));
            // An overridden setting is returned as stored, even when it is empty.
            if (gbUserSettingsOverriden(oClientInfo, sUser, sDialogName))
                return sPages;

            if (sDialogName.bIsNullOrEmpty())
                sDialogName = msDialogName;
            // Personal preferences and the stored list apply only to the default CRM dialog; other
            // dialogs go straight to the list of all pages.
            if (sDialogName == msDialogName) // Nur sonstige Einstellungen
            {
                string sUserPreference = User.gsGetUserPreference(oClientInfo, "CRMMainPages_Pages");
                if (sUserPreference.bIsNotNullOrEmpty())
                {
                    // A value starting with N holds page names directly, and everything after the
                    // N is returned unchanged.
                    if (sUserPreference.StartsWith("N"))
                        return sUserPreference.Substring(1);

                    // Otherwise the value is a ';'-separated list of indexes. For example, "0;2"
                    // looks up PageIndex 1 and 3, and indexes without a matching page are skipped.
                    List<string> NewPages = new List<string>(sUserPreference.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries));
                    List<string> PagesToDisplay = new List<string>();
                    foreach (string Page in NewPages)
                    {
                        int Index = DataTypeFunctions.glCInt(Page) + mlPageIndexOffset;
                        string PageName = DataMethods.gsGetDBValue(oClientInfo, "PageName", msTableMainDialogPages, $"PageIndex = {Index} AND MainDialogName = {sDialogName.gs2Sql()}", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                        if (PageName.bIsNotNullOrEmpty())
                            PagesToDisplay.Add(PageName);
                    }
                    return string.Join(";", PagesToDisplay);
                }

                // The stored list is used only when the user has no preference.
                if (sPages.bIsNotNullOrEmpty())
                    return sPages;
            }

            // Zuletzt auf Standard zurückfallen
            return msGetAllPages(oClientInfo, sDialogName);
        }

        public static string gsGetUserDefaultPage(
            ClientInfo oClientInfo,
            string sUser = "",
            string sDialogName = "")
        {
            // Reads the default page for the user at the end of the override chain, in the same
            // way as gsGetUserVisiblePages.
            string sPageToDisplay = DataMethods.gsGetDBValue(
                oClientInfo,
                "DefaultPage",
                msTableDialogPageSettings,
                msGetDefaultClause(oClientInfo,
                                   msGetOverrideUserName(oClientInfo, sUser, sDialogName), sDialogName)
                    .gsClauseAnd(msOverrideUserNameIsNull));
            if (gbUserSettingsOverriden(oClientInfo, sUser, sDialogName))
                return sPageToDisplay;

            if (sDialogName.bIsNullOrEmpty())
                sDialogName = msDialogName;
            if (sDialogName == msDialogName) // Nur sonstige Einstellungen
            {
                string sUserPreference = User.gsGetUserPreference(oClientInfo, "CRMMainPages_Std");
                if (sUserPreference.bIsNotNullOrEmpty())
                {
                    if (sUserPreference.StartsWith("N"))
                        return sUserPreference.Substring(1);

                    // A single index shifted by the offset; e.g. preference "1" reads the page at
                    // PageIndex 2, and whatever that lookup yields is returned, even when empty.
                    int Index = DataTypeFunctions.glCInt(sUserPreference);
                    return DataMethods.gsGetDBValue(oClientInfo, "PageName", msTableMainDialogPages, $"PageIndex = {Index + mlPageIndexOffset} AND MainDialogName = {sDialogName.gs2Sql()}", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                }

                if (sPageToDisplay.bIsNotNullOrEmpty())
                    return sPageToDisplay;
            }

            // Zuletzt auf Standard zurückfallen
            return "";
        }
    }
}
