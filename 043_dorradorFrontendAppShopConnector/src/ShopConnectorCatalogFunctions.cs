using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Katalogbaum (tdProductCatalogs.CatalogTree: 5 Zeichen je Ebene) ↔ Kategorien im Shop.</summary>
    public static class ShopConnectorCatalogFunctions
    {
        private const int mlLevelLen = 5;

        /// <summary>Position des Katalogs in seiner Ebene (letzte Stelle des Baums), z. B. "0000200003" → 3.</summary>
        public static int glGetCatalogLevelPosition(string sCatalogTree) =>
            (sCatalogTree ?? "").Length < mlLevelLen ? 0 : sCatalogTree.Substring(sCatalogTree.Length - mlLevelLen).glCInt();

        /// <summary>Baum der nächsten Position derselben Ebene ("0000200003" → "0000200004"): obere Grenze der Unterkataloge.</summary>
        public static string gsBuildNextPositionCatalogTree(string sCatalogTree) =>
            sCatalogTree.Substring(0, sCatalogTree.Length - mlLevelLen) + (glGetCatalogLevelPosition(sCatalogTree) + 1).ToString().PadLeft(mlLevelLen, '0');

        /// <summary>Shop-Kategorie des übergeordneten Katalogs (leer: oberste Ebene oder Elternkatalog nicht im Shop).</summary>
        public static string gsGetShopCatalogParentID(ClientInfo oClientInfo, int lShopID, string sCatalogTree, int lCatalogID)
        {
            if ((sCatalogTree ?? "").Length <= mlLevelLen) return "";
            string sParentTree = sCatalogTree.Substring(0, sCatalogTree.Length - mlLevelLen);
            int lParentID = DataMethods.glGetDBValue(oClientInfo, "CatalogID", "tdProductCatalogs", "CatalogTree=" + sParentTree.gs2Sql() + " AND CatalogID<>" + lCatalogID, 0);
            return DataMethods.gsGetDBValue(oClientInfo, "ShopCatalogID", "tdSCCatalogs", "ShopID=" + lShopID + " AND CatalogID=" + lParentID, "");
        }

        public static int glGetShopCatalogParentID(ClientInfo oClientInfo, int lShopID, string sCatalogTree, int lCatalogID) =>
            gsGetShopCatalogParentID(oClientInfo, lShopID, sCatalogTree, lCatalogID).glCInt();
    }
}
