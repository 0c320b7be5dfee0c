/*
 * Builds the SQL filter that limits which shipment conditions the web portal offers, answering the
 * WebPortal "DataSourceGeneralClause" event for the "ShipmentConditions" data source. It starts
 * from conditions whose Webshop column equals -1. It then narrows them step by step: by the
 * shipment country, dropping conditions hidden for that country or its country group; by the
 * current cart's weight; by the shop's own list of conditions; and by the customer's or customer
 * group's list. Each step is AND-ed onto the clause with gsClauseAnd, and the result is written
 * back to the event parameters as "Clause".
 */
using System.Linq;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists {
	public class EventShipmentConditionsSource : ISysEvents2 {
		public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg) {
        }
        /// <summary>
        /// Returns early, leaving oParams untouched, for other events, other data sources, or when
        /// the parameters or the PortalInfo are missing.
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg) {
            if (sPublisher != "WebPortal" || sEventName != "DataSourceGeneralClause")
                return;
            if (sParams != "ShipmentConditions")
                return;

            DynamicObject oParams = (DynamicObject) oParam;
            if (oParams == null)
                return;

            PortalInfo oPortalInfo = (PortalInfo) oParams.oProp("PortalInfo");
            if (oPortalInfo == null)
                return;

            string lsClause = string.Empty;

            // With a country, a condition is removed when its tdShipmentCountries row for that
            // country, or its tdShipmentCountryGroups row for the country's group, has
            // HideInPortal = -1. Without a country, only the Webshop test applies.
            string lsCountry = ShopFunctions.gsGetShipmentConditionCountry(oPortalInfo);
            if (lsCountry.bIsNotNullOrEmpty()) {
                lsClause = "tdShipmentConditions.Webshop=-1 AND ShipmentCondName NOT IN (Select ShipmentCondName FROM tdShipmentCountries WHERE tdShipmentCountries.ShipmentCondName = tdShipmentConditions.ShipmentcondName AND tdShipmentCountries.CountryID = " + lsCountry.gs2Sql() +
                    " AND tdShipmentCountries.HideInPortal = -1) " +
                    "AND ShipmentCondName NOT IN (SELECT ShipmentCondName FROM tdShipmentCountryGroups INNER JOIN tdCountries ON tdCountries.CountryGroup=tdShipmentCountryGroups.CountryGroupName WHERE tdShipmentCountryGroups.ShipmentCondName = tdShipmentConditions.ShipmentCondName AND tdShipmentCountryGroups.HideInPortal = -1 AND tdCountries.CountryID = " + lsCountry.gs2Sql() + ") ";
            } else
                lsClause = "tdShipmentConditions.Webshop=-1";

            int laShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo, 1);
            // The weight tests run only when a cart ID above 0 comes back.
            if (laShoppingCartID > 0) {
                // Reads the cart's WeightS, falling back to 0 when no value is found.
                decimal lcCartWeight = DataMethods.gcGetDBValue(oClientInfo, "WeightS", "tdWPShoppingCarts", "ShoppingCartID=" + laShoppingCartID.ToString(), (decimal) 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // The maximum is checked only for a positive cart weight, and a MaxWeight of NULL
                // or 0 counts as no limit. Example: a cart of 12.5 drops a condition with
                // MaxWeight 10 and keeps one with MaxWeight 0 or 15.
                if (lcCartWeight > (decimal) 0)
                    lsClause = lsClause.gsClauseAnd("(tdShipmentConditions.MaxWeight IS NULL OR tdShipmentConditions.MaxWeight = 0 OR tdShipmentConditions.MaxWeight >= " + lcCartWeight.gs2Sql() + ")");

                // MinWeight of NULL or 0 counts as no minimum. Example: a cart of 3 drops a
                // condition with MinWeight 5 and keeps one with MinWeight 2.
                lsClause = lsClause.gsClauseAnd("(tdShipmentConditions.MinWeight IS NULL OR tdShipmentConditions.MinWeight = 0 OR tdShipmentConditions.MinWeight <= " + lcCartWeight.gs2Sql() + ")");
            }

            int liShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);
            if (liShopID > 0) {
                // The shop list restricts only when the shop has at least one row in
                // tdWPShopShipmentConditions; a shop with none keeps every condition that passed
                // so far.
                if (DataMethods.gbDBExists(oClientInfo, "*", "tdWPShopShipmentConditions", "ShopID=" + liShopID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient)) {
                    lsClause = lsClause.gsClauseAnd("tdShipmentConditions.ShipmentCondName IN " +
                                                    "(SELECT ShipmentCondName from tdWPShopShipmentConditions WHERE ShopID=" +
                                                    liShopID.ToString() + " )");
                }
            }

            //Shipment conditions defined for customer or customer group (only if defined for customer)
            int liCustomerID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);
            // The customer's own list takes precedence: when it has rows, the customer group is
            // never consulted. The group's list restricts only when the customer has no rows of
            // its own and the group has some. With rows at neither level, this step adds nothing.
            if (liCustomerID > 0) {
                if (DataMethods.gbDBExists(oClientInfo, "ShipmentCondName", "tdCustomerShipmentConditions", "CustomerID=" + liCustomerID.ToString(),
                    PublicEnums.wfEnumDataSources.wfDataSourceClient)) {
                    lsClause = lsClause.gsClauseAnd("tdShipmentConditions.ShipmentCondName IN " +
                                                    "(SELECT ShipmentCondName FROM tdCustomerShipmentConditions " +
                                                    "WHERE CustomerID=" + liCustomerID.ToString() + ")");
                } else {

                    // Cached lookup of the customer's group; an empty group skips the group test.
                    string lsCustomerGroup =
                        DataMethods.gsGetDBValueCache(oClientInfo, "CustomerGroup", "tdCustomers", "CustomerID=" + liCustomerID.ToString(), "",
                            PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!string.IsNullOrEmpty(lsCustomerGroup)) {
                        if (DataMethods.gbDBExists(oClientInfo, "ShipmentCondName", "tdCustomerGroupShipmentConditions",
                            "CustomerGroupName=" + lsCustomerGroup.gs2Sql(),
                            PublicEnums.wfEnumDataSources.wfDataSourceClient)) {
                            lsClause = lsClause.gsClauseAnd("tdShipmentConditions.ShipmentCondName IN " +
                                                            "(SELECT ShipmentCondName FROM tdCustomerGroupShipmentConditions " +
                                                            "WHERE CustomerGroupName=" + lsCustomerGroup.gs2Sql() + ")");
                        }
                    }
                }
            }

            // Written back in every handled case, even when the clause is only the Webshop test.
            oParams.Prop("Clause", lsClause);

        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg) {
        }
    }
}
