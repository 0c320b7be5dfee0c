using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using static dorrador.Sys.Permissions.Permissions;

namespace dorrador.Sys.Permissions
{
    /// <summary>
    /// Permissions on single records: tsSecItemApprovals (EntityID, ItemID, UserName, UserType 0 = user /
    /// -1 = group, Permission bits).
    /// </summary>
    public class ItemApprovals
    {
        /// <summary>
        /// True when the user (or, with lUserType -1, the group sUser) holds the bits on the item.
        /// An item without rows gives bNoEntriesAllowed; bWithGroups counts the user's groups.
        /// </summary>
        public static bool gbCheckItemPermission(ClientInfo oClientInfo, int lEntityID, int lItemID, wfEnumPermissions nPermission, string sUser = "", int lUserType = 0,
            bool bNoEntriesAllowed = true, bool bWithGroups = true)
        {
            sUser = gsUser(oClientInfo, sUser);
            if (!gbRestricted(oClientInfo, sUser)) return true;
            QueryParams oParams = new QueryParams("EntityID", lEntityID);
            oParams.AddParamInt("ItemID", lItemID);
            oParams.AddParamInt("Permission", (int)nPermission);
            string sWhere = "a.EntityID=@EntityID AND a.ItemID=@ItemID";
            if (!DataMethods.gbDBExistsPQ(oClientInfo, "a.ItemID", "tsSecItemApprovals a", sWhere, oParams)) return bNoEntriesAllowed;
            string sMember = lUserType == -1 ? "(a.UserType=-1 AND a.UserName=" + DataTools.gsStr2Sql(sUser) + ")" : gsMemberClause(oClientInfo, "a", sUser, bWithGroups);
            return DataMethods.gbDBExistsPQ(oClientInfo, "a.ItemID", "tsSecItemApprovals a", sWhere + " AND (a.Permission & @Permission)=@Permission AND " + sMember, oParams);
        }

        /// <summary>Sets the bits of a user (lUserType 0) or group (-1) on the item.</summary>
        public static bool gbSetItemApproval(ClientInfo oClientInfo, int lEntityID, int lItemID, wfEnumPermissions nPermission, string sUserName, int lUserType = -1)
        {
            QueryParams oParams = new QueryParams("EntityID", lEntityID);
            oParams.AddParamInt("ItemID", lItemID);
            oParams.AddParamString("UserName", sUserName);
            oParams.AddParamInt("UserType", lUserType);
            oParams.AddParamInt("Permission", (int)nPermission);
            string sWhere = "EntityID=@EntityID AND ItemID=@ItemID AND UserName=@UserName AND UserType=@UserType";
            if (DataMethods2.glDBUpdatePQ(oClientInfo, "tsSecItemApprovals", "Permission=@Permission", sWhere, oParams) > 0) return true;
            return DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tsSecItemApprovals (EntityID, ItemID, UserName, UserType, Permission) VALUES (@EntityID, @ItemID, @UserName, @UserType, @Permission)", oParams) > 0;
        }
    }
}
