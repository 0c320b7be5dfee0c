/*
 * Specializes the base Shopware 6 product adapter for API 6.4 by handing its four product
 * operations (lookup by number, create, update, stock update) to ProductResource. Each call builds
 * a new ProductResource over the inherited restService, so no resource state carries from one call
 * to the next.
 */
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Product;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using dorrador.FrontendApp.ShopConnectorShopware.V6_4.Resource;
using dorrador.Sys.Data;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6_4.Adapter
{
    /// <summary>Produkt-Adapter von Shopware 6 über die Pfade der API 6.4.</summary>
    public class ProductAdapter : V6.Adapter.ProductAdapter
    {
        /// <summary>
        /// The REST service goes to the base class; the overrides below reach it as restService.
        /// </summary>
        public ProductAdapter(RestService restService) : base(restService) { }

        protected override ProductEntity GetByNumber(ClientInfo oClientInfo, int lShopID, string sNumber) => new ProductResource(restService).GetByNumber(oClientInfo, lShopID, sNumber);
        protected override ProductEntity Create(ClientInfo oClientInfo, int lShopID, ProductEntity oProduct) => new ProductResource(restService).Create(oClientInfo, lShopID, oProduct);
        protected override ProductEntity Update(ClientInfo oClientInfo, int lShopID, ProductEntity oProduct) => new ProductResource(restService).Update(oClientInfo, lShopID, oProduct);
        /// <summary>
        /// Stock is changed by product ID and the new value only, and the result is a success flag
        /// rather than the entity.
        /// </summary>
        protected override bool UpdateStock(ClientInfo oClientInfo, int lShopID, string sID, int lStock) => new ProductResource(restService).UpdateStock(oClientInfo, lShopID, sID, lStock);
    }
}
