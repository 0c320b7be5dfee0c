/*
 * One tdSCShops row holds a shop's settings. It is keyed by the single ShopID column and loaded by
 * that ID.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Einstellungen eines Shops (tdSCShops).</summary>
    public class ShopConnectorConfig : ShopConnectorEntity
    {
        protected override string msTable => "tdSCShops";
        protected override string msKeys => "ShopID";
        public bool bLoad(ClientInfo oClientInfo, int lShopID) => mbLoadWhere(oClientInfo, "ShopID=" + lShopID);
    }
}
