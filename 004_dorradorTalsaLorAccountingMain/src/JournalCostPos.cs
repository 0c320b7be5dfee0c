using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>Cost accounting line of a journal line (tdBookingJournalCostAcc: cost centre/objective and amounts).</summary>
    public class JournalCostPos
    {
        public DynamicObject oMember { get; } = new DynamicObject();

        public bool bSave(ClientInfo oClientInfo) => JournalRecords.gbSave(oClientInfo, oMember, "tdBookingJournalCostAcc");
    }
}
