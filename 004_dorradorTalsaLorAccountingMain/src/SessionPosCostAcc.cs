using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>A cost assignment of a session position (tdBookingSessionPosCostAcc): cost centre/objective, project, debit/credit amounts.</summary>
    public class SessionPosCostAcc
    {
        public static class Properties
        {
            public const string CostCenter = "CostCenter", CostObjective = "CostObjective";
        }

        public DynamicObject oMember { get; } = new DynamicObject();

        /// <summary>
        /// Takes the net amount of the position on the side of its impersonal account
        /// (debit when the debit account is impersonal, else credit).
        /// </summary>
        public bool bInitCreation(ClientInfo oClientInfo, SessionPos oSessionPos)
        {
            var o = oSessionPos.oMember;
            bool bDebit = o.get_lProp("DebitAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal;
            decimal c = o.get_cProp("BookingAmount", 0) - o.get_cProp("TaxAmount", 0), cInt = o.get_cProp("BookingAmountInternal", 0) - o.get_cProp("TaxAmountInternal", 0);
            oMember.set_Prop("SessionPosID", o.get_lProp("PosID", 0));
            oMember.set_Prop("DebitAmount", bDebit ? c : 0m);
            oMember.set_Prop("DebitAmountInternal", bDebit ? cInt : 0m);
            oMember.set_Prop("CreditAmount", bDebit ? 0m : c);
            oMember.set_Prop("CreditAmountInternal", bDebit ? 0m : cInt);
            oMember.set_Prop("CostCenter", 0);
            oMember.set_Prop("CostObjective", 0);
            oMember.set_Prop("ProjectID", 0);
            return true;
        }
    }
}
