/*
 * Links customers to shop customer IDs through tdSCCustomers rows keyed by ShopID and CustomerID.
 * The static lookup searches by ShopID and ShopCustomerID to map a shop's customer ID back to a
 * CustomerID.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Zuordnung Kunde ↔ Shop-Kunde (tdSCCustomers).</summary>
    public class ShopConnectorCustomer : ShopConnectorEntity
    {
        protected override string msTable => "tdSCCustomers";
        protected override string msKeys => "ShopID,CustomerID";
        public static int glGetCustomerID(ClientInfo oClientInfo, int lShopID, string sShopCustomerID) =>
            DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdSCCustomers", "ShopID=" + lShopID + " AND ShopCustomerID=" + sShopCustomerID.gs2Sql(), 0);
    }
}
