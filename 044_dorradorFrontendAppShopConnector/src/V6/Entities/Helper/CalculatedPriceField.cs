/*
 * Holds a computed price: nullable unit price, total price and quantity, plus per-tax entries.
 * Order line items, shipping costs and transaction amounts use it.
 */
namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Helper
{
    public class CalculatedPriceField
    {
        public decimal? unitPrice { get; set; }
        public decimal? totalPrice { get; set; }
        public int? quantity { get; set; }
        public calculatedTaxes[] calculatedTaxes { get; set; }
    }

    public class calculatedTaxes
    {
        public decimal? tax { get; set; }
        public decimal? price { get; set; }
    }
}
