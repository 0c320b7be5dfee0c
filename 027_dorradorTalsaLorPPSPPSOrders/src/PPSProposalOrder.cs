using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>Link of a proposal to the PPS order (PPSOrderID) or purchase order (OrderID) made from it (tdPPSProposalOrders)</summary>
    public class PPSProposalOrder
    {
        public DynamicObject oMember { get; } = new DynamicObject();

        public bool bInsert(ClientInfo oClientInfo)
        {
            oMember.set_Prop("PPSProposalOrderID", RecordID.glGetNextRecordID(oClientInfo, "tdPPSProposalOrders"));
            return DynamicObjectTools.gbInsertTable(oClientInfo, oMember, "tdPPSProposalOrders", "");
        }
    }
}
