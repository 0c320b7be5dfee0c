/*
 * Stores a planning reference for a proposal. bInsert always draws a fresh ID, so each call adds a
 * new row.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>Planning entry (PlanningType, OrderPosID) a proposal was made for (tdPPSProposalReferences)</summary>
    public class PPSProposalReference
    {
        public DynamicObject oMember { get; } = new DynamicObject();

        public bool bInsert(ClientInfo oClientInfo)
        {
            // Overwrites any PPSProposalReferenceID already set in oMember.
            oMember.set_Prop("PPSProposalReferenceID", RecordID.glGetNextRecordID(oClientInfo, "tdPPSProposalReferences"));
            return DynamicObjectTools.gbInsertTable(oClientInfo, oMember, "tdPPSProposalReferences", "");
        }
    }
}
