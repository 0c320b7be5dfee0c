using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Permissions
{
    /// <summary>
    /// Group memberships from tsUserGroupMembers (UserGroup, MemberName, MemberType 0 = user, -1 = group).
    /// </summary>
    public class PermissionInfos
    {
        /// <summary>
        /// Groups of the user (default current user), ";"-separated or, with bSQLFormat, as a SQL list
        /// of literals. bWithParentGroups adds the groups that hold those groups, over all levels.
        /// </summary>
        public static string gsGetUserGroups(ClientInfo oClientInfo, string sUser = "", bool bWithParentGroups = false, bool bSQLFormat = false)
        {
            if (sUser.bIsNullOrEmpty()) sUser = oClientInfo.oClientProperties.sCurrentUser;
            List<string> colGroups = mcolGetGroups(oClientInfo, "MemberName=@Name AND MemberType=0", sUser, "UserGroup");
            for (int i = 0; bWithParentGroups && i < colGroups.Count; i++)
                foreach (string s in mcolGetGroups(oClientInfo, "MemberName=@Name AND MemberType=-1", colGroups[i], "UserGroup"))
                    if (!colGroups.Contains(s)) colGroups.Add(s);
            string sGroups = string.Join(";", colGroups);
            return bSQLFormat ? gsGroupsSQLFormat(sGroups) : sGroups;
        }

        /// <summary>
        /// Groups held by the group (members of type group), over all levels, ";"-separated.
        /// </summary>
        public static string gsGetGroupGroupMembers(ClientInfo oClientInfo, string sUserGroup)
        {
            List<string> colGroups = mcolGetGroups(oClientInfo, "UserGroup=@Name AND MemberType=-1", sUserGroup, "MemberName");
            for (int i = 0; i < colGroups.Count; i++)
                foreach (string s in mcolGetGroups(oClientInfo, "UserGroup=@Name AND MemberType=-1", colGroups[i], "MemberName"))
                    if (!colGroups.Contains(s) && s != sUserGroup) colGroups.Add(s);
            return string.Join(";", colGroups);
        }

        /// <summary>"G;A;B" → "'G','A','B'" for IN (…).</summary>
        public static string gsGroupsSQLFormat(string sGroups)
            => string.Join(",", (sGroups ?? "").Split(';').Where(s => s.bIsNotNullOrEmpty()).Select(s => DataTools.gsStr2Sql(s)));

        private static List<string> mcolGetGroups(ClientInfo oClientInfo, string sWhere, string sName, string sField)
        {
            List<string> colGroups = new List<string>();
            Recordset oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, sField, "tsUserGroupMembers", sWhere, new QueryParams("Name", sName), "", sField);
            while (!oRs.EOF)
            {
                colGroups.Add(oRs[sField].sValue);
                oRs.MoveNext();
            }
            oRs.Close();
            return colGroups;
        }
    }
}
