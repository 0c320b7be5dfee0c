/*
 * Translates a shop's payment method into a payment condition. From that condition it reads the
 * sales order type, the fee product and the fee price for a country.
 */
using dorrador.Sys.Data;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Zahlungsarten des Shops ↔ Zahlungskonditionen (tdSCPaymentMethods, tdSCPaymentConditions).</summary>
    public static class ShopConnectorPayment
    {
        /// <summary>
        /// The shop's method name selects, per shop, the ConditionID that the other three methods
        /// take as input.
        /// </summary>
        public static int glGetPaymentCondition(ClientInfo oClientInfo, int lShopID, string sShopPaymentMethod) =>
            DataMethods.glGetDBValue(oClientInfo, "ConditionID", "tdSCPaymentMethods", "ShopID=" + lShopID + " AND ShopPaymentMethod=" + sShopPaymentMethod.gs2Sql(), 0);

        public static int glGetOrderType(ClientInfo oClientInfo, int lPaymentCondition) =>
            DataMethods.glGetDBValue(oClientInfo, "SalesOrderTypeID", "tdSCPaymentConditions", "ConditionID=" + lPaymentCondition, 0);

        /// <summary>Produkt der Gebührenposition einer Zahlungskondition.</summary>
        public static int glGetPaymentConditionProduct(ClientInfo oClientInfo, int lPaymentCondition) =>
            DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdSCPaymentConditions", "ConditionID=" + lPaymentCondition, 0);

        /// <summary>Gebühr für das Land; ohne Landeseintrag die des Shops ohne Land.</summary>
        public static decimal gcGetPaymentConditionPrice(ClientInfo oClientInfo, string sCountry, int lPaymentCondition, int lShopID)
        {
            // ISNULL lets a NULL CountryID match the empty text, so the second query finds the
            // shop-wide price. Both queries always run, because the fallback is passed as an
            // argument. Example: country AT with no AT row returns the price stored without a
            // country.
            string sWhere = "ShopID=" + lShopID + " AND ConditionID=" + lPaymentCondition + " AND ISNULL(CountryID,'')=";
            return DataMethods.gcGetDBValue(oClientInfo, "Price", "tdSCPaymentConditionPrices", sWhere + sCountry.gs2Sql(),
                DataMethods.gcGetDBValue(oClientInfo, "Price", "tdSCPaymentConditionPrices", sWhere + "''", 0));
        }
    }
}
