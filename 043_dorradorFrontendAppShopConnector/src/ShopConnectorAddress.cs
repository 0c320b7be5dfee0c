/*
 * Links the program's addresses to a shop's address IDs through tdSCAddresses rows keyed by ShopID
 * and AddressID. The static lookup searches by ShopID and ShopAddressID to map a shop address ID
 * back to an AddressID.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Zuordnung Adresse ↔ Shop-Adresse (tdSCAddresses).</summary>
    public class ShopConnectorAddress : ShopConnectorEntity
    {
        protected override string msTable => "tdSCAddresses";
        protected override string msKeys => "ShopID,AddressID";
        public static int glGetAddressID(ClientInfo oClientInfo, int lShopID, string sShopAddressID) =>
            DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSCAddresses", "ShopID=" + lShopID + " AND ShopAddressID=" + sShopAddressID.gs2Sql(), 0);
    }
}
