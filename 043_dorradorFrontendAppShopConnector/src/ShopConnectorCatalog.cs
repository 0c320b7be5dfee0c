/*
 * One tdSCCatalogs row links a catalog to a shop category, keyed by ShopID and CatalogID. bLoad
 * fills oMember with the row for one shop and catalog ID.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Zuordnung Katalog ↔ Shop-Kategorie (tdSCCatalogs).</summary>
    public class ShopConnectorCatalog : ShopConnectorEntity
    {
        protected override string msTable => "tdSCCatalogs";
        protected override string msKeys => "ShopID,CatalogID";
        public bool bLoad(ClientInfo oClientInfo, int lShopID, string sCatalogID) => mbLoadWhere(oClientInfo, "ShopID=" + lShopID + " AND CatalogID=" + sCatalogID.glCInt());
    }
}
