using dorrador.Sys.Data;

namespace dorrador.FrontendSystem.Permission
{
    /// <summary>User-group helpers of the permission pages.</summary>
    public static class ToolFunctions
    {
        /// <summary>The users (field UserInitials) of a group and of all groups nested in it (tsUserGroupMembers, MemberType 0 user, -1 group).</summary>
        public static Recordset grsGetRecursiveGroupUsers(ClientInfo oClientInfo, string sGroup) =>
            DataMethods.grsGetDBRecordsetDirectPQ(oClientInfo,
                "WITH RECURSIVE g(UserGroup) AS (SELECT CAST(@Group AS varchar(255)) UNION SELECT CAST(m.MemberName AS varchar(255)) FROM tsUserGroupMembers m INNER JOIN g ON m.UserGroup=g.UserGroup WHERE m.MemberType=-1) " +
                "SELECT DISTINCT m.MemberName AS UserInitials FROM tsUserGroupMembers m INNER JOIN g ON m.UserGroup=g.UserGroup WHERE m.MemberType=0 ORDER BY 1",
                new QueryParams("Group", sGroup));
    }
}
