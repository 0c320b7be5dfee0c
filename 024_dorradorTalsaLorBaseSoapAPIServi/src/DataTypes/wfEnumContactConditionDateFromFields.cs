namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    /// <summary>Datumsfelder, auf die ContactCondition.DateFrom wirkt.</summary>
    public enum wfEnumContactConditionDateFromFields
    {
        CreationDate = 0, ChangeDate = 1
    }
}
