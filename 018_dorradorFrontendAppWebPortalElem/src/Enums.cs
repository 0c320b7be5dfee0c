namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
    /// <summary>Columns that lists fill by computation (names "Sys" + member, as the product record event reads them).</summary>
    public class Enums
    {
        public enum ePriceList { PriceQuant, ProductDiscountQuant, ProductDiscountQuantVariant, ProductPrice2Quant, ProductPrice2QuantVariant, ProductPriceQuant, ProductPriceQuantVariant }

        public static string sColumnName(ePriceList n) { return "Sys" + n.ToString(); }
    }
}
