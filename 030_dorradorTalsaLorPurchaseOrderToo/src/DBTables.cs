/*
 * Holds the database table names of the purchase tools as constants, so every query refers to each
 * table through one shared spelling.
 */
namespace dorrador.TalsaLor.Purchase.OrderTools
{
    /// <summary>Names of the tables the purchase tools use.</summary>
    public static class DBTables
    {
        public const string tdExternalProductionOrders = "tdExternalProductionOrders";
        public const string tdPriceRequestProducts = "tdPriceRequestProducts";
        public const string tdPriceRequestSuppliers = "tdPriceRequestSuppliers";
        public const string tdProductSuppliers = "tdProductSuppliers";
        public const string tdPurchaseOrderPos = "tdPurchaseOrderPos";
        public const string tdPurchaseOrders = "tdPurchaseOrders";
        public const string tdSuppliers = "tdSuppliers";
    }
}
