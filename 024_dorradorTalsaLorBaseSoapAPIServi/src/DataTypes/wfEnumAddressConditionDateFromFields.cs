/*
 * The explicit values 0 to 4 fix each member's number, so reordering the members keeps the stored
 * values.
 */
namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    /// <summary>Datumsfelder, auf die AddressCondition.DateFrom wirkt.</summary>
    public enum wfEnumAddressConditionDateFromFields
    {
        CreationDate = 0, ChangeDate = 1, ContactCreationDate = 2, ContactChangeDate = 3, ContactDate = 4
    }
}
