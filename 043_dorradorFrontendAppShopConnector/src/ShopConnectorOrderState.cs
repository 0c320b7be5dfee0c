using dorrador.Sys.Data;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Auftragsstatus ↔ Status im Shop (tdSCOrderStates).</summary>
    public static class ShopConnectorOrderState
    {
        /// <summary>Status im Shop zum Auftragsstatus (leer: keine Verknüpfung).</summary>
        public static string sGetOrderState(ClientInfo oClientInfo, int lShopID, int lOrderStateID) =>
            DataMethods.gsGetDBValue(oClientInfo, "ShopOrderState", "tdSCOrderStates", "ShopID=" + lShopID + " AND OrderStateID=" + lOrderStateID, "");
    }
}
