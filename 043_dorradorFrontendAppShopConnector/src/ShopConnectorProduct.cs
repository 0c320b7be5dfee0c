/*
 * Links products and variants to shop articles in tdSCProducts and resolves shop IDs back to a
 * ProductID and VariantID, falling back to the product number. It also queues stock changes for
 * export in tdSCStocks. It computes the stock sent to the shop either through ShopConnectorTools
 * or as a sum over warehouses. Errors while computing stock are logged for the shop and reported
 * through the ref flag rather than thrown.
 */
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Zuordnung Produkt/Variante ↔ Shop-Artikel (tdSCProducts).</summary>
    public class ShopConnectorProduct : ShopConnectorEntity
    {
        protected override string msTable => "tdSCProducts";
        /// <summary>
        /// There are three key columns, so bInsert never assigns an ID and all three must be set
        /// before saving.
        /// </summary>
        protected override string msKeys => "ShopID,ProductID,VariantID";
        /// <summary>
        /// ISNULL lets rows with a NULL VariantID be found by asking for variant 0.
        /// </summary>
        public bool bLoad(ClientInfo oClientInfo, int lShopID, int lProductID, int lVariantID) =>
            mbLoadWhere(oClientInfo, "ShopID=" + lShopID + " AND ProductID=" + lProductID + " AND ISNULL(VariantID,0)=" + lVariantID);

        public bool bLoad(ClientInfo oClientInfo, int lShopID, string sShopProductID) =>
            mbLoadWhere(oClientInfo, "ShopID=" + lShopID + " AND ShopProductID=" + sShopProductID.gs2Sql());

        /// <summary>
        /// Each shop ID condition is added only when that ID is non-empty. For example, with an
        /// empty product ID and a variant ID of V7, only ShopID and ShopVariantID are tested.
        /// Callers turn null into empty first, because Length would throw on null.
        /// </summary>
        private static string msWhere(int lShopID, string sShopProductID, string sShopVariantID) =>
            ("ShopID=" + lShopID).gsClauseAnd("ShopProductID=" + sShopProductID.gs2Sql(), sShopProductID.Length > 0)
                .gsClauseAnd("ShopVariantID=" + sShopVariantID.gs2Sql(), sShopVariantID.Length > 0);

        /// <summary>Produkt zum Shop-Artikel (ohne Artikel-ID: über die Shop-Varianten-ID); ohne Zuordnung über die Artikelnummer.</summary>
        public static int glGetProductID(ClientInfo oClientInfo, int lShopID, string sShopProductID, string sShopVariantID = "", string sShopProductNumber = "")
        {
            int lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdSCProducts", msWhere(lShopID, sShopProductID ?? "", sShopVariantID ?? ""), 0);
            // Falls back to tdProducts only when no mapping was found and a product number was
            // passed.
            if (lProductID == 0 && !string.IsNullOrEmpty(sShopProductNumber))
                lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + sShopProductNumber.gs2Sql(), 0);
            return lProductID;
        }

        public static int glGetVariantID(ClientInfo oClientInfo, int lShopID, string sShopProductID, string sShopVariantID) =>
            DataMethods.glGetDBValue(oClientInfo, "ISNULL(VariantID,0)", "tdSCProducts", msWhere(lShopID, sShopProductID ?? "", sShopVariantID ?? ""), 0);

        /// <summary>Stellt eine Bestandsänderung für den Export in den Shop ein (tdSCStocks).</summary>
        public static bool addStockTransferPos(ClientInfo oClientInfo, int lShopID, int lProductID, int lVariantID)
        {
            var oParams = new QueryParams().AddParamInt("ShopID", lShopID).AddParamInt("ProductID", lProductID).AddParamInt("VariantID", lVariantID);
            // Returns true only when the execute call reports 1.
            return DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdSCStocks (ShopID, ProductID, VariantID, InsertDate) VALUES (@ShopID, @ProductID, @VariantID, GETDATE())", oParams) == 1;
        }

        /// <summary>Bestand für den Shop in der Verkaufseinheit: ProductStockCalc 0 der verfügbare (Dispo) Bestand,
        /// sonst der Lagerbestand der Lager sWarehouseIDs (Komma-Liste; leer: alle). bSuccess false bei einem Fehler.</summary>
        public static decimal gcGetProductAvailableStock(ClientInfo oClientInfo, int lShopID, int lProductID, int lVariantID, string sWarehouseIDs, int lProductStockCalc,
            int lNegStockConfig, string sNegStockAttr, int lNullStockConfig, string sNullStockAttr, ref bool bSuccess, int lDivisionID = 0, int lStockType = 0)
        {
            try
            {
                string sUnit = DataMethods.gsGetDBValue(oClientInfo, "ISNULL(SalesUnit,BaseUnit)", "tdProducts", "ProductID=" + lProductID, "");
                // Calculation 0 hands the work to ShopConnectorTools with the sales unit, or with
                // the base unit when SalesUnit is NULL.
                if (lProductStockCalc == 0) return ShopConnectorTools.gcGetProductAvailableStock(oClientInfo, lProductID, lVariantID, sUnit, lDivisionID);
                string sWhere = "m.ProductID=" + lProductID + " AND w.VariantID=" + lVariantID;
                // Blank entries are dropped and every other entry is passed through glCInt before
                // joining, so "3,,5" gives two IDs. An empty list means no warehouse filter.
                var aIDs = (sWarehouseIDs ?? "").Split(',').Where(s => s.Trim().Length > 0).Select(s => s.glCInt().ToString()).ToArray();
                if (aIDs.Length > 0) sWhere += " AND w.WarehouseID IN (" + string.Join(",", aIDs) + ")";
                // Sums WarehouseQuantity over the warehouse rows that belong to the product's
                // stock records for that variant.
                return DataMethods.gcGetDBValue(oClientInfo, "SUM(w.WarehouseQuantity)", "tdStockWarehouses w INNER JOIN tdStockMain m ON m.StockMainID=w.StockMainID", sWhere, 0);
            }
            catch (System.Exception ex)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Ermitteln des Bestandes (ProductID " + lProductID + ")", ex, lShopID);
                // bSuccess is only ever set to false here, so callers must start it at true.
                bSuccess = false;
                return 0;
            }
        }
    }
}
