namespace dorrador.Sys.Data
{
	/// <summary>
	/// SEPA sequence type of a mandate (tdBankData.SEPASequenceType): 1 first, 2 recurring.
	/// </summary>
	public enum wfEnumBankDataSEPASequenceType
	{
		SEPA_ONE_OFF = 3
	}
}
