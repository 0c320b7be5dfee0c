using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>A booking session (tdBookingSessions): division, period, date, journal, type, user; IsFixed once journalised.</summary>
    public class Session
    {
        public DynamicObject oMember { get; } = new DynamicObject();

        /// <summary>Inserts the session; it gets the next SessionID and starts open (IsFixed 0).</summary>
        public bool bInsert(ClientInfo oClientInfo)
        {
            int lSessionID = RecordID.glGetNextRecordID(oClientInfo, "tdBookingSessions");
            if (lSessionID <= 0) return false;
            oMember.set_Prop("SessionID", lSessionID);
            oMember.set_Prop("IsFixed", 0);
            foreach (DynamicObjectProperty p in oMember) if (p.vntValue is System.Enum e) oMember.set_Prop(p.sName, System.Convert.ToInt32(e));
            if (DynamicObjectTools.gbInsertTable(oClientInfo, oMember, "tdBookingSessions", "")) return true;
            oMember.set_Prop("SessionID", 0);
            return false;
        }
    }
}
