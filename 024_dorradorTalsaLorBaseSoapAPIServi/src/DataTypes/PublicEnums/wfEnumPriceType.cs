namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes.PublicEnums
{
    /// <summary>Preisart des Belegs (Spalte PriceType: 0 brutto, -1 netto).</summary>
    public enum wfEnumPriceType
    {
        Gross = 0, Net = -1
    }
}
