using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>A split line of a session position (tdBookingSessionPosSplit): account, amount, tax and cost assignment.</summary>
    public class SessionPosSplit
    {
        public static class Properties
        {
            public const string AccountID = "AccountID", BookingAmount = "BookingAmount", TaxKey = "TaxKey", CostCenter = "CostCenter", CostObjective = "CostObjective";
        }

        public const string sSplitPosID = "SplitPosID", sAccountID = "AccountID", sBookingAmount = "BookingAmount", sBookingAmountInternal = "BookingAmountInternal";
        public const string sTaxKey = "TaxKey", sTaxAmount = "TaxAmount", sTaxAmountInternal = "TaxAmountInternal", sSplitBookingText = "SplitBookingText", sSplitPosFlags = "SplitPosFlags";

        public DynamicObject oMember { get; } = new DynamicObject();

        /// <summary>Takes over the division, tax key and currency of the session position.</summary>
        public bool bInitCreation(ClientInfo oClientInfo, SessionPos oSessionPos)
        {
            oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
            oMember.set_Prop("TaxKey", oSessionPos.oMember.get_lProp("TaxKey", 0));
            oMember.set_Prop("BookingAmount", 0m);
            oMember.set_Prop("BookingAmountInternal", 0m);
            oMember.set_Prop("TaxAmount", 0m);
            oMember.set_Prop("TaxAmountInternal", 0m);
            return true;
        }

        /// <summary>The tax key of the split's impersonal account.</summary>
        public bool bInitTaxKey(ClientInfo oClientInfo)
        {
            oMember.set_Prop("TaxKey", SessionPos.glGetAccountTaxKey(oClientInfo, oMember.get_lProp("AccountID", 0)));
            return true;
        }

        /// <summary>The cost centre and objective of the split's account.</summary>
        public bool bInitCostAcc(ClientInfo oClientInfo)
        {
            int lCostCenter = 0, lCostObjective = 0;
            BasicFunctions.gbGetAccountCost(oClientInfo, oMember.get_lProp("AccountID", 0), ref lCostCenter, ref lCostObjective);
            return bInitCostAcc(oClientInfo, lCostCenter, lCostObjective, 0);
        }

        /// <summary>Sets the given cost assignment; a missing centre/objective falls back to the account's.</summary>
        public bool bInitCostAcc(ClientInfo oClientInfo, int lCostCenter, int lCostObjective, int lProjectID)
        {
            int lCC = 0, lCO = 0;
            if (lCostCenter == 0 || lCostObjective == 0) BasicFunctions.gbGetAccountCost(oClientInfo, oMember.get_lProp("AccountID", 0), ref lCC, ref lCO);
            oMember.set_Prop("CostCenter", lCostCenter != 0 ? lCostCenter : lCC);
            oMember.set_Prop("CostObjective", lCostObjective != 0 ? lCostObjective : lCO);
            oMember.set_Prop("ProjectID", lProjectID);
            return true;
        }
    }
}
