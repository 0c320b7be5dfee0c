namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    /// <summary>Filter auf aktive/inaktive Adressen.</summary>
    public enum wfEnumAddressStateFilter
    {
        All = 0, ActiveOnly = 1, InActiveOnly = 2
    }
}
