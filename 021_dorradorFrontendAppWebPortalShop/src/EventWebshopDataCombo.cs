/*
 * Supplies the SQL for two generic combo boxes before they load, chosen by sParams. OnBefore
 * writes the query into the Qry property of the DynamicObject in oParam; any other sParams leaves
 * Qry unset. Both queries look for a PortalInfo in the session cache and fall back to a simpler
 * query when none is cached.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Shop
{
    public class EventWebshopDataCombo : ISysEvents2
    {
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, 
            ref bool bCancel, ref string sMsg)
        {
            DynamicObject oParams = (DynamicObject)oParam;
            string sQry = string.Empty;

            switch (sParams)
            {
                case "WPAvailableProductManufacturers":
                    // Generische Combo"WPAvailableProductManufacturers": Liste aller verfügbaren Hersteller im WebShop
                    // ######################################
                    sQry = string.Empty;
                    // PortalInfo is taken from the FilterTreeValue session slot, not from the
                    // event parameters; without it every manufacturer is listed without filtering.
                    PortalInfo oPortalInfo = (PortalInfo)oClientInfo.oSessionCache.gvntGetValue("WebPortal", "FilterTreeValue", "PortalInfo", null);
                    if (oPortalInfo == null)
                    {
                        sQry = "SELECT  " +
                        "tdManufacturers.ManufacturerID, " +
                        "tdManufacturers.ManufacturerName " +
                        "FROM tdManufacturers ";
                    }
                    else
                    {
                        string sSearchString = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "CurrentProductSearchString");
                        string sSearchStringSQL = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "CurrentProductSearchStringSQL");
                        string sCurrentProductSearchCatalogReset = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "CurrentProductSearchCatalogReset");
                        string sCatalogWasResettedByProductSearch = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "CatalogWasResettedByProductSearch");
                        // The four search values are read before the product list clause is built
                        // and written back right after it, so they hold the same values after
                        // gsGetProductListClause runs, whatever that call does with them.
                        string CondProduct = ProductFunctions.gsGetProductListClause(oPortalInfo);

                        // CurrentProductSearchString wieder setzen
                        Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductSearchString", sSearchString);
                        Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductSearchStringSQL", sSearchStringSQL);
                        Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductSearchCatalogReset", sCurrentProductSearchCatalogReset);
                        Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CatalogWasResettedByProductSearch", sCatalogWasResettedByProductSearch);

                        // The inner joins keep only manufacturers with at least one web shop
                        // product; the LEFT JOINs on descriptions in the portal language,
                        // attribute values and product states make those columns available to the
                        // WHERE clause.
                        sQry = "SELECT  " +
                    "tdManufacturers.ManufacturerID, " +
                    "tdManufacturers.ManufacturerName " +
                    "FROM tdManufacturers " +
                    "INNER JOIN tdProducts ON tdProducts.ManufacturerID = tdManufacturers.ManufacturerID " +
                    "INNER JOIN tdWebShopProducts ON tdProducts.ProductID=tdWebShopProducts.ProductID " +
                    "LEFT JOIN tdWebShopProductDesc ON tdProducts.ProductID=tdWebShopProductDesc.ProductID AND tdWebShopProductDesc.Language=" + oPortalInfo.sLanguage.gs2Sql() +
                    " LEFT JOIN tdProductDesc ON tdProducts.ProductID=tdProductDesc.ProductID AND tdProductDesc.Language=" + oPortalInfo.sLanguage.gs2Sql() +
                    " LEFT JOIN tdAttributeValues ON tdProducts.ProductID=tdAttributeValues.RecordID AND tdAttributeValues.EntityID=2000 " +
                    "LEFT JOIN tdProductStates ON tdProducts.ProductState=tdProductStates.StateID";

                        // An empty product clause leaves the query without WHERE, listing every
                        // manufacturer that has a web shop product.
                        if (!string.IsNullOrEmpty(CondProduct))
                            sQry += " WHERE " + CondProduct;

                        // GROUP BY collapses the one-row-per-product join result to one row per
                        // manufacturer ID and name.
                        sQry += " GROUP BY tdManufacturers.ManufacturerID, tdManufacturers.ManufacturerName";

                        sQry += " ORDER BY tdManufacturers.ManufacturerName ";
                    }
                    oParams.set_Prop("Qry", sQry);
                    // ######################################

                    break;

                case "DevicesSupportCase":
                    string sQry1 = string.Empty;
                    // This combo reads PortalInfo from the PortalInfo session slot, a different
                    // slot than the manufacturer combo uses.
                    PortalInfo oPortalInfo1 = (PortalInfo)oClientInfo.oSessionCache.gvntGetValue("WebPortal", "PortalInfo", "PortalInfo", null);
                    if (oPortalInfo1 == null)
                    {
                        // Without a portal session only the first ten devices by DeviceNumber are
                        // offered, each shown as number and description joined by a comma.
                        sQry1 = "select top 10 DeviceID,concat(DeviceNumber,',',DeviceDesc) as Device from vwDevices  order by DeviceNumber";
                    }
                    else
                    {
                        int lCustomerID = oPortalInfo1.oLogInInfo.lCustomerID;
                        // With a session, all devices of the logged-in customer are listed; a
                        // customer ID of 0 selects the devices whose CustomerID is 0.
                        sQry1 = "select  DeviceID,concat(DeviceNumber,',',DeviceDesc) as Device from vwDevices where CustomerID=" + lCustomerID + "  order by DeviceNumber";
                    }
                    oParams.set_Prop("Qry", sQry1);
                    break;
                default:
                    break;
            }
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, 
            ref string sMsg)
        {
        }
    }
}
