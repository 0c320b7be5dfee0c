/*
 * Holds one bill of materials as a dynamic set of columns plus a list of its top-level positions,
 * which can be loaded from the database, started fresh or written back. gbLoad and gbNew set
 * lComponentID, and gbSave uses it to choose between inserting and updating the bill. A new bill
 * only gets its ID from RecordID when it is saved. gbSave only inserts positions; it never updates
 * or deletes them.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Manufacturing.Components
{
    /// <summary>A bill of materials (tdComponents, columns in oMember) with its top-level positions.</summary>
    public class Component
    {
        public DynamicObject oMember = new DynamicObject();
        public ComponentPositions Positions = new ComponentPositions();
        public int lComponentID { get; private set; }

        /// <summary>Loads the bill and its top-level positions; false when it does not exist.</summary>
        public bool gbLoad(ClientInfo oClientInfo, int lComponentID)
        {
            var oParams = new QueryParams().AddParamInt("ID", lComponentID);
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdComponents", "ComponentID=@ID", oParams);
            if (oRs.EOF) return false;
            // A fresh object, so columns from an earlier load do not linger.
            oMember = new DynamicObject();
            DynamicObjectTools.gbInit(oMember, oRs);
            this.lComponentID = lComponentID;
            Positions = new ComponentPositions();
            // Only positions with ParentID 0 are loaded, in ComponentPosID order; lower levels are
            // left out.
            foreach (DynamicObject oPosMember in DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdComponentPos", "ComponentID=@ID AND ParentID=0", oParams, "", "ComponentPosID").goDynObjectList())
                Positions.bAdd(new ComponentPos { oMember = oPosMember });
            return true;
        }

        /// <summary>A new, unreleased bill (Status 0, version 1) without positions.</summary>
        public bool gbNew(ClientInfo oClientInfo)
        {
            oMember = new DynamicObject();
            oMember["Status"] = 0;
            oMember["VersionID"] = 1;
            Positions = new ComponentPositions();
            lComponentID = 0;
            return true;
        }

        /// <summary>Writes the bill (a new one gets its ComponentID) and, with bWithPositions, adds the positions not stored yet.</summary>
        public bool gbSave(ClientInfo oClientInfo, bool bWithPositions)
        {
            // An ID of 0, as set by gbNew, marks a bill that is not stored yet.
            if (lComponentID == 0)
            {
                lComponentID = RecordID.glGetNextRecordID(oClientInfo, "tdComponents");
                // The key is put into the column set before the insert, so the new row carries it.
                oMember["ComponentID"] = lComponentID;
                if (!DynamicObjectTools.gbInsertTable(oClientInfo, oMember, "tdComponents", "")) return false;
            }
            else if (!DynamicObjectTools.gbUpdateTable(oClientInfo, oMember, "tdComponents", "ComponentID=" + lComponentID, "ComponentID"))
                return false;
            if (!bWithPositions) return true;
            foreach (ComponentPos oPos in Positions)
            {
                // A position with a ComponentPosID counts as stored and is skipped, so edits to it
                // are not written here.
                if (oPos.oMember.get_lProp("ComponentPosID") > 0) continue;
                oPos.oMember["ComponentID"] = lComponentID;
                // The number is queried again for each position, so each insert sees the one
                // before: with positions 1 to 3 stored, two new ones get 4 and then 5.
                oPos.oMember["ComponentPosID"] = DataMethods.glGetDBValuePQ(oClientInfo, "MAX(ComponentPosID)", "tdComponentPos", "ComponentID=@ID", new QueryParams().AddParamInt("ID", lComponentID)) + 1;
                // A failure returns false, but the bill and any positions inserted before it stay
                // written.
                if (!DynamicObjectTools.gbInsertTable(oClientInfo, oPos.oMember, "tdComponentPos", "")) return false;
            }
            return true;
        }
    }
}
