namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    /// <summary>Datumsfelder, auf die SalesContactCondition.DateFrom wirkt.</summary>
    public enum wfEnumSalesContactConditionDateFromFields
    {
        ContactDate = 0, CreationDate = 1, ChangeDate = 2
    }
}
