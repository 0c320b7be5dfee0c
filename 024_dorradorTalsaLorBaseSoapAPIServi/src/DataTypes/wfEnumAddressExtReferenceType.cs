namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    /// <summary>Bezug der Newsletter-Anmeldung einer Adresse (Spalte NewsletterReferenceType).</summary>
    public enum wfEnumAddressExtReferenceType
    {
        None = 0, ContactPerson = 1, Template = 2
    }
}
