namespace dorrador.TalsaLor.Sales.OrderTools
{
    /// <summary>What the ABC analysis ranks: products, customers (sales statistics) or suppliers (purchase statistics).</summary>
    public enum wfEnumABCTargets
    {
        wfEnumABCTargetProducts = 1,
        wfEnumABCTargetCustomers = 2,
        wfEnumABCTargetSuppliers = 3
    }
}
