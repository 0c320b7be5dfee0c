/*
 * Copies a work process under a new ID and name, then copies its rows from the four detail tables
 * and, when asked, its attribute values, pointing each copy at the new ID. The main row is
 * inserted first so that the detail rows have a row to belong to. If the main insert fails, the
 * copy stops and returns 0. The outcome of each detail or attribute insert does not change the
 * returned ID.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Manufacturing.Workprocesses
{
    /// <summary>Work processes (tdWorkProcesses) with their times and costs.</summary>
    public static class Functions
    {
        /// <summary>
        /// Each row of these tables is copied with only WorkProcessID changed, so a table added
        /// here is copied too.
        /// </summary>
        private static readonly string[] masDetailTables = { "tdWorkProcessTimes", "tdWorkProcessCosts", "tdWorkProcessResourceTimes", "tdWorkProcessResourceCosts" };

        /// <summary>
        /// Copies the work process under the name sName1 with its time and cost rows (and, with
        /// bWithAttributes, its attribute values, entity 2510); returns the new WorkProcessID, 0 on failure.
        /// </summary>
        public static int mlCopyWorkprocess(ClientInfo oClientInfo, int lWorkProcessID, string sName1, bool bWithAttributes)
        {
            var oParams = new QueryParams().AddParamInt("ID", lWorkProcessID);
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdWorkProcesses", "WorkProcessID=@ID", oParams);
            if (oRs == null || oRs.EOF) return 0;
            // The new ID is taken once, before any insert, and the same value is reused for every
            // copied detail and attribute row.
            int lNewID = RecordID.glGetNextRecordID(oClientInfo, "tdWorkProcesses");
            var oMember = oRs.goDynObjectList()[0];
            oMember["WorkProcessID"] = lNewID;
            oMember["Name1"] = sName1;
            if (!DynamicObjectTools.gbInsertTable(oClientInfo, oMember, "tdWorkProcesses", "")) return 0;
            foreach (string sTable in masDetailTables)
                foreach (DynamicObject oRow in DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", sTable, "WorkProcessID=@ID", oParams).goDynObjectList())
                {
                    oRow["WorkProcessID"] = lNewID;
                    DynamicObjectTools.gbInsertTable(oClientInfo, oRow, sTable, "");
                }
            if (bWithAttributes)
                foreach (DynamicObject oRow in DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdAttributeValues", "EntityID=2510 AND RecordID=@ID", oParams).goDynObjectList())
                {
                    // Only RecordID is rewritten; the entity filter value stays as read, so the
                    // copies belong to the same entity as the source rows.
                    oRow["RecordID"] = lNewID;
                    DynamicObjectTools.gbInsertTable(oClientInfo, oRow, "tdAttributeValues", "");
                }
            return lNewID;
        }
    }
}
