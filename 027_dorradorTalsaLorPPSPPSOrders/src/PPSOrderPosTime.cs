using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>Plan time of a work process position (tdPPSOrderPosTimes)</summary>
    public class PPSOrderPosTime
    {
        public DynamicObject oMember { get; } = new DynamicObject();

        /// <summary>Inserts the time with a new PPSOrderPosTimeID.</summary>
        public bool bInsert(ClientInfo oClientInfo)
        {
            oMember.set_Prop("PPSOrderPosTimeID", RecordID.glGetNextRecordID(oClientInfo, "tdPPSOrderPosTimes"));
            return DynamicObjectTools.gbInsertTable(oClientInfo, oMember, "tdPPSOrderPosTimes", "");
        }
    }
}
