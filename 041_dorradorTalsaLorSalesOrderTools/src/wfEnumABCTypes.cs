namespace dorrador.TalsaLor.Sales.OrderTools
{
    /// <summary>The criterion of the ABC analysis.</summary>
    public enum wfEnumABCTypes
    {
        wfEnumABCTypeTurnover = 1,
        wfEnumABCTypeRevenue = 2
    }
}
