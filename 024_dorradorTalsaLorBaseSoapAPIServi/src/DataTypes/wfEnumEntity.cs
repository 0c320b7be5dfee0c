namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    /// <summary>Entitaeten der Kennzeichen (AttributeEntity).</summary>
    public enum wfEnumEntity
    {
        EnumAddress = 1000, EnumContact = 1050
    }
}
