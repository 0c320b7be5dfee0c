/*
 * Turns a shop's shipping method into a shipment condition name. From that condition it reads the
 * shipping cost product and the price for a country, falling back to the shop's price without a
 * country.
 */
using dorrador.Sys.Data;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Versandarten des Shops ↔ Versandkonditionen (tdSCShipmentMethods, tdSCShipmentConditions).</summary>
    public static class ShopConnectorShipment
    {
        /// <summary>
        /// The condition is identified by its name text, and the other two methods take that name
        /// as input.
        /// </summary>
        public static string gsGetShipmentCondition(ClientInfo oClientInfo, int lShopID, string sShopShippingMethod) =>
            DataMethods.gsGetDBValue(oClientInfo, "ShipmentCondName", "tdSCShipmentMethods", "ShopID=" + lShopID + " AND ShopShippingMethod=" + sShopShippingMethod.gs2Sql(), "");

        /// <summary>Produkt der Versandkostenposition einer Versandkondition.</summary>
        public static int glGetShipmentConditionProduct(ClientInfo oClientInfo, string sShipmentCondition) =>
            DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdSCShipmentConditions", "ShipmentCondName=" + sShipmentCondition.gs2Sql(), 0);

        /// <summary>Versandkosten für das Land; ohne Landeseintrag die des Shops ohne Land.</summary>
        public static decimal gcGetShipmentConditionPrice(ClientInfo oClientInfo, string sCountry, string sShipmentCondition, int lShopID)
        {
            // Through ISNULL, a NULL CountryID counts as empty. The fallback query runs on every
            // call because it is passed as an argument. Example: country CH without its own row
            // gives the shop's price stored without a country.
            string sWhere = "ShopID=" + lShopID + " AND ShipmentCondName=" + sShipmentCondition.gs2Sql() + " AND ISNULL(CountryID,'')=";
            return DataMethods.gcGetDBValue(oClientInfo, "Price", "tdSCShipmentConditionPrices", sWhere + sCountry.gs2Sql(),
                DataMethods.gcGetDBValue(oClientInfo, "Price", "tdSCShipmentConditionPrices", sWhere + "''", 0));
        }
    }
}
