/*
 * Sends products to a shop through RestService. Export fills a ProductEntity from the profile's
 * field mapping. It finds the shop product through tdSCProducts or the product number, or creates
 * a new one, and then saves the link. ExportProductLinks sends each linked product's shop
 * categories, and UpdateStock sends the computed stock for one product or variant. Every shop call
 * goes through four protected virtual methods, which a subclass can replace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.FrontendApp.ShopConnector;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Helper;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Product;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Helper;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Resource;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Adapter
{
    /// <summary>Produkte in den Shop: Export nach Feldmapping des Profils, Katalogzuordnung, Bestand.</summary>
    public class ProductAdapter
    {
        /// <summary>
        /// Passed to a new ProductResource on each shop call.
        /// </summary>
        protected RestService restService;

        public ProductAdapter(RestService restService) { this.restService = restService; }

        /// <summary>
        /// Each wrapper builds a fresh ProductResource; overriding them redirects all shop traffic
        /// of this adapter.
        /// </summary>
        protected virtual ProductEntity GetByNumber(ClientInfo oClientInfo, int lShopID, string sNumber) => new ProductResource(restService).GetByNumber(oClientInfo, lShopID, sNumber);
        protected virtual ProductEntity Create(ClientInfo oClientInfo, int lShopID, ProductEntity oProduct) => new ProductResource(restService).Create(oClientInfo, lShopID, oProduct);
        protected virtual ProductEntity Update(ClientInfo oClientInfo, int lShopID, ProductEntity oProduct) => new ProductResource(restService).Update(oClientInfo, lShopID, oProduct);
        protected virtual bool UpdateStock(ClientInfo oClientInfo, int lShopID, string sID, int lStock) => new ProductResource(restService).UpdateStock(oClientInfo, lShopID, sID, lStock);

        /// <summary>Setzt die Felder des Profil-Mappings (Shopfeld = Eigenschaft von ProductEntity), legt das Produkt
        /// im Shop an (über tdSCProducts oder die Artikelnummer gefunden: aktualisiert) und merkt die Zuordnung.</summary>
        public ProductEntity Export(ClientInfo oClientInfo, ProductEntity oProduct, int lProductProfileID, int lProductID)
        {
            // The profile decides the shop; every later lookup and save uses this ShopID.
            int lShopID = DataMethods.glGetDBValue(oClientInfo, "ShopID", "tdSCProductProfiles", "ProductProfileID=" + lProductProfileID, 0);
            oProduct = oProduct ?? new ProductEntity();
            var asErrors = new List<string>();
            foreach (var o in ShopConnectorTools.goGetProductFieldMapping(oClientInfo, lProductID, 0, lProductProfileID))
            {
                // Mapping keys that are not a property of ProductEntity are collected as errors
                // instead of stopping the export.
                if (typeof(ProductEntity).GetProperty(o.Key) == null) asErrors.Add("Unbekanntes Shopfeld: '" + o.Key + "'");
                else MappingHelper.moMapValue(oProduct, o.Key, o.Value, ref asErrors);
            }
            // Collected errors are logged as one warning, and the export still goes on.
            if (asErrors.Count > 0) ShopConnectorGeneral.CreateLogEntry(oClientInfo, string.Join("; ", asErrors), null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning);

            var oSCProduct = new ShopConnectorProduct();
            bool bMapped = oSCProduct.bLoad(oClientInfo, lShopID, lProductID, 0);
            // A mapping row for variant 0 supplies the shop ID. Without a row, the ID becomes
            // null, so the next step searches the shop.
            oProduct.Id = bMapped ? oSCProduct.oMember.get_sProp("ShopProductID") : null;
            if (oProduct.Id == null)
            {
                // Uses the mapped ProductNumber, or the number from tdProducts when the mapping
                // did not set one.
                string sNumber = oProduct.ProductNumber ?? DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + lProductID, "");
                oProduct.Id = GetByNumber(oClientInfo, lShopID, sNumber)?.Id;
            }
            if (oProduct.Id == null)
            {
                // A new ID is a GUID written as 32 hex digits without hyphens, set before Create
                // so that the mapping can store it.
                oProduct.Id = Guid.NewGuid().ToString("N");
                Create(oClientInfo, lShopID, oProduct);
            }
            else Update(oClientInfo, lShopID, oProduct);

            // The link row is filled in full because the load may have failed; bSave then updates
            // or inserts by the three key columns.
            oSCProduct.oMember.set_Prop("ShopID", lShopID);
            oSCProduct.oMember.set_Prop("ProductID", lProductID);
            oSCProduct.oMember.set_Prop("VariantID", 0);
            oSCProduct.oMember.set_Prop("ShopProductID", oProduct.Id);
            oSCProduct.oMember.set_Prop("SyncDate", DateTime.Now);
            // A failed save of the link throws even though the shop call already happened.
            if (!oSCProduct.bSave(oClientInfo)) throw new Exception("Fehler beim Speichern der Produktzuordnung.");
            return oProduct;
        }

        /// <summary>Ordnet die Shop-Produkte des Katalogs (mit Unterkatalogen) den Shop-Kategorien ihrer Kataloge zu.</summary>
        public bool ExportProductLinks(ClientInfo oClientInfo, int lShopID, int lProductProfileID, int lCatalogID, bool bIncludeSubCatalogs)
        {
            string sTree = DataMethods.gsGetDBValue(oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lCatalogID, "");
            // The subcatalog range uses the tree text. For example, "0000200003" up to but not
            // including "0000200004" also covers its children, such as "000020000300001". Without
            // subcatalogs, or when the catalog has no tree, only the catalog itself is used.
            string sWhere = bIncludeSubCatalogs && sTree.Length > 0
                ? "c.CatalogTree>=" + sTree.gs2Sql() + " AND c.CatalogTree<" + ShopConnectorCatalogFunctions.gsBuildNextPositionCatalogTree(sTree).gs2Sql()
                : "c.CatalogID=" + lCatalogID;
            // The inner joins keep only products and catalogs that are already mapped for this
            // shop.
            Recordset oRs = DataMethods.grsGetDBRecordset(oClientInfo, "p.ShopProductID, sc.ShopCatalogID",
                "tdProductCatalogProducts cp INNER JOIN tdProductCatalogs c ON c.CatalogID=cp.CatalogID INNER JOIN tdSCProducts p ON p.ProductID=cp.ProductID AND p.ShopID=" + lShopID
                + " INNER JOIN tdSCCatalogs sc ON sc.CatalogID=cp.CatalogID AND sc.ShopID=" + lShopID, sWhere, "", "p.ShopProductID");
            var oLinks = new Dictionary<string, List<IDOnly>>();
            for (; !oRs.EOF; oRs.MoveNext())
            {
                string sID = oRs["ShopProductID"].sValue;
                // Groups the shop category IDs under each shop product ID.
                if (!oLinks.ContainsKey(sID)) oLinks[sID] = new List<IDOnly>();
                oLinks[sID].Add(new IDOnly(oRs["ShopCatalogID"].sValue));
            }
            // Each product gets one Update holding only its ID and its categories, with duplicates
            // removed by IDOnlyComparer. The method returns true without checking these calls.
            foreach (var o in oLinks)
                Update(oClientInfo, lShopID, new ProductEntity { Id = o.Key, CategoryIds = o.Value.Distinct(new IDOnlyComparer()).ToList() });
            return true;
        }

        /// <summary>Sendet den verfügbaren Bestand (abgerundet) an das Shop-Produkt; false, wenn es nicht übertragen ist
        /// oder der Bestand nach Konfiguration nicht gesendet wird (negativ/0 mit Einstellung 1).</summary>
        public bool UpdateStock(ClientInfo oClientInfo, int lProductID, int lVariantID, int lShopID, string sWarehouseIDs, int lProductStockCalc,
            int lNegStockConfig, string sNegStockAttr, int lNullStockConfig, string sNullStockAttr, bool bOverrideStockBackorderOnLowStock)
        {
            var oSCProduct = new ShopConnectorProduct();
            // Products or variants with no mapping row are not sent.
            if (!oSCProduct.bLoad(oClientInfo, lShopID, lProductID, lVariantID)) return false;
            bool bSuccess = true;
            decimal cStock = ShopConnectorProduct.gcGetProductAvailableStock(oClientInfo, lShopID, lProductID, lVariantID, sWarehouseIDs, lProductStockCalc,
                lNegStockConfig, sNegStockAttr, lNullStockConfig, sNullStockAttr, ref bSuccess);
            // Because && binds tighter than ||, there are three reasons to skip the send: a failed
            // stock calculation, negative stock with DontSend, or zero stock with setting 1.
            if (!bSuccess || cStock < 0 && lNegStockConfig == (int)wfEnumNegativeProductStockConfig.DontSend || cStock == 0 && lNullStockConfig == 1) return false;
            // A mapped shop variant ID takes precedence over the shop product ID.
            string sID = oSCProduct.oMember.get_sProp("ShopVariantID");
            if (sID.Length == 0) sID = oSCProduct.oMember.get_sProp("ShopProductID");
            // Rounds down, so 2.7 becomes 2 and -0.5 becomes -1.
            int lStock = (int)Math.Floor(cStock);
            // With the override set and stock at 0 or below, a full Update sends the stock with
            // IsCloseout false instead of the stock call, and its result is not checked.
            if (bOverrideStockBackorderOnLowStock && lStock <= 0) Update(oClientInfo, lShopID, new ProductEntity { Id = sID, Stock = lStock, IsCloseout = false });
            else if (!UpdateStock(oClientInfo, lShopID, sID, lStock)) return false;
            // SyncDate is written only after a send that did not report failure.
            oSCProduct.oMember.set_Prop("SyncDate", DateTime.Now);
            return oSCProduct.bSave(oClientInfo);
        }
    }
}
