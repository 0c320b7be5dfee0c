/*
 * One tdSCShopProperties row holds extra settings for a shop. It is keyed by ShopID alone, and
 * bLoad reads the row for one shop ID.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Zusatzeinstellungen eines Shops (tdSCShopProperties: RequestLogging, StoreviewID, …).</summary>
    public class ShopConnectorConfigProperties : ShopConnectorEntity
    {
        protected override string msTable => "tdSCShopProperties";
        protected override string msKeys => "ShopID";
        public bool bLoad(ClientInfo oClientInfo, int lShopID) => mbLoadWhere(oClientInfo, "ShopID=" + lShopID);
    }
}
