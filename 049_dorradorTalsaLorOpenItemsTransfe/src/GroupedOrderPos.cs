/*
 * Holds one grouped order position's summed tax and net amounts together with its account, cost
 * and project assignment. SetAccountCost fills an empty cost center or cost object from the
 * account's defaults, but only when the account is cost-relevant. The stock variant also accepts a
 * cost-relevant second account.
 */
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.OpenItems.TransferAccounting.FMS
{
	public class GroupedOrderPos
	{
		public decimal cTaxSum = 0;
		public int lTaxKey = 0;
		public decimal cNetSum = 0;
		public int lAccount = 0;
		public int lCostCenter = 0;
		public int lCostObject = 0;
		public int lProjectID = 0;
		public bool bIsPrePaymentPos = false;


		/// <summary>
		/// Looks up the defaults for lAccount only (even in the stock variant) and copies each
		/// default only where its flag is set and the current value is 0, so nonzero assignments
		/// stay.
		/// </summary>
		protected void mSetAccountCost(ClientInfo oClientInfo, int lDivisionNr, bool bSetDefaultCostCenterOnEmpty, bool bSetDefaultCostObjectiveOnEmpty)
		{
			int lCostObjectResult = 0;
			int lCostCenterResult = 0;

			dorrador.TalsaLor.Accounting.Main.BasicFunctions.gbGetAccountCost(oClientInfo, lDivisionNr, lAccount, ref lCostCenterResult, ref lCostObjectResult);

			if (bSetDefaultCostCenterOnEmpty && this.lCostCenter == 0)
				this.lCostCenter = lCostCenterResult;

			if (bSetDefaultCostObjectiveOnEmpty && this.lCostObject == 0)
				this.lCostObject = lCostObjectResult;
		}

		public void SetAccountCost(ClientInfo oClientInfo, int lDivisionNr, bool bSetDefaultCostCenterOnEmpty, bool bSetDefaultCostObjectiveOnEmpty)
        {
			// Skips the account check unless a flagged field is still 0; e.g. lCostCenter 5,
			// lCostObject 0 with only the cost-center flag set does nothing.
			if ((this.lCostCenter == 0 & bSetDefaultCostCenterOnEmpty)
			|| (this.lCostObject == 0 & bSetDefaultCostObjectiveOnEmpty))
			{
				if (dorrador.TalsaLor.Accounting.Main.BasicFunctions.gbAccountCostAcc(oClientInfo, lAccount))
				{					
					mSetAccountCost(oClientInfo, lDivisionNr, bSetDefaultCostCenterOnEmpty, bSetDefaultCostObjectiveOnEmpty);
				}
			}						
		}
	}

	public class GroupedOrderPosStock : GroupedOrderPos
    {
		public int lAccount2 = 0;
		public int lProductID = 0;

		/// <summary>
		/// Hides rather than overrides, so a call through a GroupedOrderPos reference checks
		/// lAccount only.
		/// </summary>
		public new void SetAccountCost(ClientInfo oClientInfo, int lDivisionNr, bool bSetDefaultCostCenterOnEmpty, bool bSetDefaultCostObjectiveOnEmpty)
        {
			if ((this.lCostCenter == 0 & bSetDefaultCostCenterOnEmpty)
			|| (this.lCostObject == 0 & bSetDefaultCostObjectiveOnEmpty))
            {
				if (dorrador.TalsaLor.Accounting.Main.BasicFunctions.gbAccountCostAcc(oClientInfo, lAccount)
				||  dorrador.TalsaLor.Accounting.Main.BasicFunctions.gbAccountCostAcc(oClientInfo, lAccount2))
                {
					mSetAccountCost(oClientInfo, lDivisionNr, bSetDefaultCostCenterOnEmpty, bSetDefaultCostObjectiveOnEmpty);
				}
			}
        }
    }
}
