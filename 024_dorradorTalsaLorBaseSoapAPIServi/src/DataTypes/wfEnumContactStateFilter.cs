/*
 * All is 0, so an unset filter defaults to all contacts.
 */
namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    /// <summary>Filter auf aktive/inaktive Ansprechpartner.</summary>
    public enum wfEnumContactStateFilter
    {
        All = 0, ActiveOnly = 1, InActiveOnly = 2
    }
}
