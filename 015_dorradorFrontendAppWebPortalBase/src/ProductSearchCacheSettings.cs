using dorrador.Sys.Data;

namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
    /// <summary>
    /// Enthält Eigenschaften um den Cache für die Produktsuche zu verwalten
    /// </summary>
    public class ProductSearchCacheSettings
    {
        public string sSearchFields { get; set; }
        public int lStartCatalog { get; set; }
        /// <summary>
        /// Stored as an int flag rather than a bool, matching the database column.
        /// </summary>
        public int lIsEnabled { get; set; }
        public int lPortalID { get; set; }

        // Konstruktor ohne Parameter, für globale Cache Einstellungen
        public ProductSearchCacheSettings()
        {
        }

        // Konstruktor mit PortalID Parameter, für Portalspezifische Cache Einstellungen
        public ProductSearchCacheSettings(int lPortalID)
        {
            this.lPortalID = lPortalID;
        }

        /// <summary>
        /// Initialisiert die aktuellen Eigenschaften. Setzt PortalID auf 0 bei Fehlschlag
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <returns>Gibt bei Erfolg True zurück</returns>
        public bool gbInit(ClientInfo oClientInfo)
        {
            // PortalID 0 means the global settings, which this method does not load; it returns
            // false for them.
            if (lPortalID == 0) return false;

            FastRecordset oRec = DataMethods.gfrsGetFastRecordset(oClientInfo, "UseProductSearchCache,ProductSearchCacheStartCatalog,ProductSearchCacheFields", "tdWPPortals",
                "PortalID="+ lPortalID);

            if (oRec.EOF) return false;

            // The columns are read by position, so their order must match the select list above.
            lIsEnabled = oRec[0].lValue;
            lStartCatalog = oRec[1].lValue;
            sSearchFields = oRec[2].sValue;

            return true;
        }

        /// <summary>
        /// Gibt die Update-String passend zur PortalID zurück
        /// </summary>
        public string gsGetUpdateString()
        {
            // The fragment contains no PortalID; the caller supplies the WHERE clause.
            return "UseProductSearchCache="+ lIsEnabled+
                ", ProductSearchCacheStartCatalog="+ lStartCatalog+
                ", ProductSearchCacheFields=" + sSearchFields.gs2Sql();
        }

        public bool gbSave(ClientInfo oClientInfo)
        {
            // As with loading, saving the global settings (PortalID 0) is not supported and
            // returns false.
            if (lPortalID == 0) return false;

            DataMethods2.glDBUpdate(oClientInfo, "tdWPPortals", gsGetUpdateString(), "PortalID=" + lPortalID);

            return true;
        }

        /// <summary>
        /// Alle Produkte im gegebenen Katalog mit Unterkatalogen wird der Suchcache zurück gesetzt
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lStartCatalog"></param>
        /// <returns></returns>
        public static bool gbMarkProductsToRenewCache(ClientInfo oClientInfo, int lStartCatalog)
        {
            string sUpdates = "LastSearchCache=NULL";
            string sTable = "tdWebshopProducts";
            string sClause = string.Empty;

            string sCatalogPathFilter = string.Empty;


            // A start catalog of 0 or below, or one with no CatalogTree, leaves the clause empty,
            // so every web-shop product is marked.
            if (lStartCatalog > 0)
                sCatalogPathFilter= DataMethods.gsGetDBValue(oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lStartCatalog);

            if (!string.IsNullOrEmpty(sCatalogPathFilter))
            {
                // The prefix match on CatalogTree covers the catalog together with all of its
                // subcatalogs.
                sClause = "ProductID IN (SELECT CP.ProductID FROM tdProductCatalogProducts CP INNER JOIN tdProductCatalogs C ON " +
                    "C.CatalogID = CP.CatalogID WHERE C.CatalogTree like " + (sCatalogPathFilter + "%").gs2Sql() + ")";
            }

            DataMethods2.glDBUpdate(oClientInfo, sTable, sUpdates, sClause);

            return true;
        }
    }
}
