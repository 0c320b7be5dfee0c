using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>Plan cost of a work process position (tdPPSOrderPosCosts)</summary>
    public class PPSOrderPosCost
    {
        public DynamicObject oMember { get; } = new DynamicObject();

        /// <summary>Inserts the cost with a new PPSOrderPosCostID.</summary>
        public bool bInsert(ClientInfo oClientInfo)
        {
            oMember.set_Prop("PPSOrderPosCostID", RecordID.glGetNextRecordID(oClientInfo, "tdPPSOrderPosCosts"));
            return DynamicObjectTools.gbInsertTable(oClientInfo, oMember, "tdPPSOrderPosCosts", "");
        }
    }
}
