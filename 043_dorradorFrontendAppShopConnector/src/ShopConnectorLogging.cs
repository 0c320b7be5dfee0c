using dorrador.Sys.Data;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Pflege des Shop-Protokolls.</summary>
    public static class ShopConnectorLogging
    {
        /// <summary>Löscht die Protokolleinträge des Shops, die älter als lDays Tage sind.</summary>
        public static bool bPurgeLogEntries(ClientInfo oClientInfo, int lShopID, int lDays)
        {
            var oParams = new QueryParams().AddParamInt("ShopID", lShopID).AddParamInt("Days", lDays);
            DataMethods2.glDBExecutePQ(oClientInfo, "DELETE FROM tdSCLog WHERE ShopID=@ShopID AND InsertDate<GETDATE()-@Days", oParams);
            return true;
        }
    }
}
