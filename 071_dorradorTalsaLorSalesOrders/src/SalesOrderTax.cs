/*
 * One tax line, holding key, rate, taxable base and tax amount, kept in SalesOrderTaxes.
 */
namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Steuerzeile je Steuerschlüssel (tdSalesOrderTaxes).</summary>
    public class SalesOrderTax
    {
        public int lTaxKey;
        public decimal cTaxRate;
        public decimal cTaxBase;
        public decimal cTaxValue;
    }
}
