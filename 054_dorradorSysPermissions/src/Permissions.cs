/*
 * Resolves named permissions by OR-ing the bit masks that tsSecPermissions grants to a user and to
 * every group it belongs to, directly or through parent groups. Each check first resolves the
 * effective user (given, else simulated, else current). It then asks gbRestricted, which reads
 * tsSecBaseData, and checks that the name has any rows. Only after that does mnGranted collect the
 * grants. The public wrappers differ only in the permission name and the required bit.
 * gsMemberClause also builds the user-or-group condition for item approvals.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Permissions
{
    /// <summary>
    /// Named permissions (tasks, data, fields, years, menu items): rows of tsSecPermissions grant bits
    /// to a user (UserType 0) or group (UserType -1). A name without rows is not restricted. With
    /// tsSecBaseData UsePermissions off, or for its AdminUser, everything is allowed.
    /// </summary>
    public class Permissions
    {
        /// <summary>
        /// Values combine as bits: UpdateDelete is 1|4|8 = 13, and All = 127 covers the seven
        /// single bits 1 to 64.
        /// </summary>
        [Flags]
        public enum wfEnumPermissions
        {
            /// <summary>
            /// As an int, -1 has every bit set, so a bit test against Error succeeds; only an
            /// equality check detects it.
            /// </summary>
            wfPermissionError = -1,
            wfPermissionRead = 1,
            wfPermissionInsert = 2,
            wfPermissionUpdate = 4,
            wfPermissionDelete = 8,
            wfPermissionSpecial1 = 16,
            wfPermissionSpecial2 = 32,
            wfPermissionSpecial3 = 64,
            wfPermissionUpdateDelete = wfPermissionRead | wfPermissionUpdate | wfPermissionDelete,
            wfPermissionAll = 127
        }

        /// <summary>
        /// Common permissions of the user (permission name "Common"); error for an unknown or inactive user.
        /// </summary>
        public static wfEnumPermissions gnCheckCommonPermissions(ClientInfo oClientInfo, string sUser, int lDivisionNr = 0)
        {
            // An empty user here falls back straight to the current user, not to the simulated one
            // as gsUser does.
            if (sUser.bIsNullOrEmpty()) sUser = oClientInfo.oClientProperties.sCurrentUser;
            Recordset oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "InActive", "tsUsers", "UserInitials=@User", new QueryParams("User", sUser), "", "");
            // A user name with no tsUsers row counts as inactive.
            bool bActive = !oRs.EOF && !oRs["InActive"].bValue;
            oRs.Close();
            if (!bActive) return wfEnumPermissions.wfPermissionError;
            // If "Common" has no rows at all, nothing is withheld, just as for an unrestricted
            // user.
            if (!gbRestricted(oClientInfo, sUser) || !DataMethods.gbDBExistsPQ(oClientInfo, "PermissionName", "tsSecPermissions", "PermissionName='Common'", new QueryParams()))
                return wfEnumPermissions.wfPermissionAll;
            // Otherwise the union of the matching grants, which is 0 when no row matches the user
            // or its groups.
            return mnGranted(oClientInfo, "Common", sUser);
        }

        public static bool gbCheckTaskPermission(ClientInfo oClientInfo, string sTask, string sUser = "", string sDesc = "")
            => gbCheckPermission(oClientInfo, sTask, wfEnumPermissions.wfPermissionRead, sUser);

        /// <summary>
        /// Menu items are stored under "WorkPlace_" plus the item id, such as "WorkPlace_17".
        /// </summary>
        public static bool gbCheckMenuTreeItemPermission(ClientInfo oClientInfo, string sItemID, string sUser, bool bDefault)
            => gbCheckPermission(oClientInfo, "WorkPlace_" + sItemID, wfEnumPermissions.wfPermissionRead, sUser);

        public static bool gbCheckDataPermissionRead(ClientInfo oClientInfo, string sName, string sUser = "")
            => gbCheckPermission(oClientInfo, sName, wfEnumPermissions.wfPermissionRead, sUser);

        public static bool gbCheckDataPermissionInsert(ClientInfo oClientInfo, string sName, string sUser = "")
            => gbCheckPermission(oClientInfo, sName, wfEnumPermissions.wfPermissionInsert, sUser);

        public static bool gbCheckDataPermissionUpdate(ClientInfo oClientInfo, string sName, string sUser = "")
            => gbCheckPermission(oClientInfo, sName, wfEnumPermissions.wfPermissionUpdate, sUser);

        public static bool gbCheckDataPermissionDelete(ClientInfo oClientInfo, string sName, string sUser = "")
            => gbCheckPermission(oClientInfo, sName, wfEnumPermissions.wfPermissionDelete, sUser);

        public static bool gbCheckFieldPermissionRead(ClientInfo oClientInfo, string sName, string sUser = "", string sDesc = "")
            => gbCheckPermission(oClientInfo, sName, wfEnumPermissions.wfPermissionRead, sUser);

        public static bool gbCheckFieldPermissionUpdate(ClientInfo oClientInfo, string sName, string sUser = "", string sDesc = "")
            => gbCheckPermission(oClientInfo, sName, wfEnumPermissions.wfPermissionUpdate, sUser);

        /// <summary>Postings into a fiscal year (permission "Year_2024").</summary>
        public static bool gbCheckYearPermissionWrite(ClientInfo oClientInfo, int lYear, string sUser = "")
            => gbCheckPermission(oClientInfo, "Year_" + lYear.ToString(), wfEnumPermissions.wfPermissionUpdate, sUser);

        /// <summary>User simulated by an administrator (client value SimUser), else "".</summary>
        public static string gsGetSimUser(ClientInfo oClientInfo) => ClientValues.gsGetClientValue(oClientInfo, "SimUser", "");

        /// <summary>
        /// Reads the UseListViewPrintPermissions property from tsSecBaseData and converts it with
        /// gbCBool.
        /// </summary>
        public static bool gbUseListViewPrintPermissions(ClientInfo oClientInfo)
            => DataTypeFunctions.gbCBool(msGetBaseData(oClientInfo, "UseListViewPrintPermissions"));

        public static bool gbCheckPermission(ClientInfo oClientInfo, string sName, wfEnumPermissions nPermission, string sUser)
        {
            sUser = gsUser(oClientInfo, sUser);
            if (!gbRestricted(oClientInfo, sUser)) return true;
            // A name without any rows is open to everyone, even when permissions are on.
            if (!DataMethods.gbDBExistsPQ(oClientInfo, "PermissionName", "tsSecPermissions", "PermissionName=@Name", new QueryParams("Name", sName))) return true;
            // Every required bit must be granted. With granted 5 (read and update), required 4
            // gives 5 & 4 = 4, which is true; required 8 gives 0, which is false.
            return (mnGranted(oClientInfo, sName, sUser) & nPermission) == nPermission;
        }

        /// <summary>The given user, else the simulated, else the current one.</summary>
        public static string gsUser(ClientInfo oClientInfo, string sUser)
        {
            // A user passed in explicitly takes priority over the simulated and current user.
            if (sUser.bIsNotNullOrEmpty()) return sUser;
            sUser = gsGetSimUser(oClientInfo);
            return sUser.bIsNotNullOrEmpty() ? sUser : oClientInfo.oClientProperties.sCurrentUser;
        }

        /// <summary>False when permissions are off (UsePermissions) or the user is the AdminUser.</summary>
        public static bool gbRestricted(ClientInfo oClientInfo, string sUser)
            => DataTypeFunctions.gbCBool(msGetBaseData(oClientInfo, "UsePermissions")) && !StringFunctions.IsEQ(msGetBaseData(oClientInfo, "AdminUser"), sUser);

        /// <summary>SQL condition on a row (alias) with UserName/UserType: the user or one of its groups.</summary>
        public static string gsMemberClause(ClientInfo oClientInfo, string sAlias, string sUser, bool bWithGroups = true)
        {
            // Groups include parent groups and come as an SQL literal list; with bWithGroups false
            // only direct user rows match.
            string sGroups = bWithGroups ? PermissionInfos.gsGetUserGroups(oClientInfo, sUser, true, true) : "";
            // For alias "p" and groups G1 and G2 this gives ((p.UserType=0 AND p.UserName=user) OR
            // (p.UserType=-1 AND p.UserName IN (G1,G2))). Without groups the OR part is left out,
            // so an empty IN () never appears.
            return "((" + sAlias + ".UserType=0 AND " + sAlias + ".UserName=" + DataTools.gsStr2Sql(sUser) + ")"
                + (sGroups.bIsNotNullOrEmpty() ? " OR (" + sAlias + ".UserType=-1 AND " + sAlias + ".UserName IN (" + sGroups + "))" : "") + ")";
        }

        private static wfEnumPermissions mnGranted(ClientInfo oClientInfo, string sName, string sUser)
        {
            int lGranted = 0;
            Recordset oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "Permission", "tsSecPermissions p",
                "p.PermissionName=@Name AND " + gsMemberClause(oClientInfo, "p", sUser), new QueryParams("Name", sName), "", "");
            while (!oRs.EOF)
            {
                // Grants from the user row and group rows are OR-ed, so rows with 1 and 4 give 5.
                lGranted |= oRs["Permission"].lValue;
                oRs.MoveNext();
            }
            oRs.Close();
            return (wfEnumPermissions)lGranted;
        }

        /// <summary>
        /// A missing property yields "", which gbRestricted and gbUseListViewPrintPermissions pass
        /// to gbCBool.
        /// </summary>
        private static string msGetBaseData(ClientInfo oClientInfo, string sProperty)
            => DataMethods.gsGetDBValuePQ(oClientInfo, "PropertyValue", "tsSecBaseData", "PropertyName=@Name", new QueryParams("Name", sProperty), "");
    }
}
