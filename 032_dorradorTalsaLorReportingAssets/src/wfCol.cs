/*
 * Gives names to column positions 0 to 20, numbered in order, for an asset listing with a year,
 * group, account, value columns, division, note, cost center and cost objective.
 */
namespace dorrador.TalsaLor.Reporting.Assets
{
	#region enum wfCol
	public enum wfCol
	{
		Year = 0,
		AssetGroupName = 1,
		AccountNumber = 2,
		AssetID = 3,
		AssetNumber= 4,
		AssetDesc = 5,
		AssetAccrualVariantName = 6,
		Currency = 7,
		PurchasePrice = 8,
		Value = 9,
		ValueR = 10,
		Linear = 11,
		LinearR = 12,
		Degr = 13,
		DegrR = 14,
		DegrLin = 15,
		DegrLinR = 16,
		DivisionNr = 17,
		Note = 18,
		CostCenterNumber = 19,
		CostObjectiveNumber = 20,
	}
	#endregion
}
