/*
 * Decides whether a user may see or change records of a named entity. The entity name is looked up
 * in tsEntities, and its item approvals are then consulted. gsGetEntityPermissionClause returns
 * SQL that filters a whole query, while the read and write checks test one record through
 * ItemApprovals.gbCheckItemPermission. An unrestricted user gets an empty clause or true.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using static dorrador.Sys.Permissions.Permissions;

namespace dorrador.Sys.Permissions
{
    /// <summary>
    /// Record permissions of an entity (tsEntities: EntityID, DBTableName, DBIndexField) through its
    /// item approvals: a record without approvals is open, one with approvals needs a read grant.
    /// </summary>
    public class EntityPermissions
    {
        /// <summary>
        /// WHERE condition that limits the entity's table (or sAlias) to readable records; "" when nothing is restricted.
        /// </summary>
        public static string gsGetEntityPermissionClause(ClientInfo oClientInfo, string sEntity, string sAlias = "")
        {
            // Passing "" makes gsUser fall back to the simulated user, then the current user.
            string sUser = gsUser(oClientInfo, "");
            if (!gbRestricted(oClientInfo, sUser)) return "";
            Recordset oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "EntityID,DBTableName,DBIndexField", "tsEntities", "EntityName=@Entity", new QueryParams("Entity", sEntity), "", "");
            // An unknown entity name adds no restriction; the recordset is closed on both paths.
            if (oRs.EOF) { oRs.Close(); return ""; }
            int lEntityID = oRs["EntityID"].lValue;
            // Gives the outer query's key column, such as alias "c" and index field "ID" giving
            // "c.ID"; both subqueries correlate on it.
            string sItem = (sAlias.bIsNullOrEmpty() ? oRs["DBTableName"].sValue : sAlias) + "." + oRs["DBIndexField"].sValue;
            oRs.Close();
            // If the entity has no approval rows at all, no subqueries are added.
            if (!DataMethods.gbDBExistsPQ(oClientInfo, "ItemID", "tsSecItemApprovals", "EntityID=@EntityID", new QueryParams("EntityID", lEntityID))) return "";
            string sItemRows = "SELECT * FROM tsSecItemApprovals sia WHERE sia.EntityID=" + lEntityID.ToString() + " AND sia.ItemID=" + sItem;
            // A row passes when it has no approval rows, or has a row with read bit 1 for the user
            // or any of its direct or parent groups.
            return "(NOT EXISTS(" + sItemRows + ") OR EXISTS(" + sItemRows + " AND (sia.Permission & 1)<>0 AND " + gsMemberClause(oClientInfo, "sia", sUser) + "))";
        }

        public static bool gbGetEntityPermission(ClientInfo oClientInfo, string sEntity, int lID, string sUser = "")
            => mbCheck(oClientInfo, sEntity, lID, wfEnumPermissions.wfPermissionRead, sUser);

        /// <summary>
        /// The read check requires bit 1 and this write check requires the update bit 4.
        /// </summary>
        public static bool gbGetEntityWritePermission(ClientInfo oClientInfo, string sEntity, int lID, string sUser = "")
            => mbCheck(oClientInfo, sEntity, lID, wfEnumPermissions.wfPermissionUpdate, sUser);

        private static bool mbCheck(ClientInfo oClientInfo, string sEntity, int lID, wfEnumPermissions nPermission, string sUser)
        {
            // An unknown entity name yields EntityID 0, which is passed on unchanged.
            int lEntityID = DataMethods.glGetDBValuePQ(oClientInfo, "EntityID", "tsEntities", "EntityName=@Entity", new QueryParams("Entity", sEntity), 0);
            // The default arguments apply, so a record without approval rows is allowed and group
            // grants count.
            return ItemApprovals.gbCheckItemPermission(oClientInfo, lEntityID, lID, nPermission, sUser);
        }
    }
}
