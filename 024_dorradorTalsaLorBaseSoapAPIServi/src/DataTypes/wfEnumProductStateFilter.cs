/*
 * The default value 0 is All; these members use underscores, unlike the other state filters.
 */
namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    /// <summary>Filter auf aktive/inaktive Artikel.</summary>
    public enum wfEnumProductStateFilter
    {
        All = 0, Only_Active = 1, Only_Inactive = 2
    }
}
