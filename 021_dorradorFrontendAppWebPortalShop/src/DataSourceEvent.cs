/*
 * Builds SQL filter fragments for named WebPortal data sources. On the WebPortal
 * "DataSourceClause" before-event, the data source name arrives in sParams and the PortalInfo
 * arrives inside the DynamicObject argument. The switch derives a where-fragment from the current
 * cart, the login, web portal parameters or shop settings, and writes it into the argument's
 * "ItemClause" or "Clause" property. Names it does not list leave the argument untouched. Where
 * nothing should match, "1=2" is set so the data source returns no rows rather than all of them.
 * The after and info handlers are empty.
 */
using System;
using System.Linq;

using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Shop
{
    public class DataSourceEvent : ISysEvents2
    {
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName,
            string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            // Währungs-Extension des Namens abschneiden
            string sCurrency = "";
            // Names such as "WebshopCartCurr2" carry a currency suffix. One character is taken at
            // position 16, and the name is reduced to "WebshopCartCurr" so it reaches its case
            // below. This runs before the publisher and event checks.
            if (StringFunctions.Left(sParams, 15) == "WebshopCartCurr")
            {
                if (sParams.Length > 15 )
                    sCurrency = StringFunctions.Mid(sParams, 16, 1);
                sParams = "WebshopCartCurr";
            }

            // Sicherheit: alles andere steht nicht zu meiner Verfügung
            if (sPublisher != "WebPortal" || sEventName != "DataSourceClause")
                return;

            DynamicObject oArgs = (DynamicObject)oParam;
            if (oArgs == null)
                return;

            // Without a PortalInfo there is no login or cart to filter by, so nothing is set.
            PortalInfo oPortalInfo = (PortalInfo)oArgs.oProp("PortalInfo");
            if (oPortalInfo == null)
                return;

            // Adresse, falls nichts anderes zurückkommt
            int lAddressID = 0;
            // Aktueller Warenkorb
            int lShoppingCartID = 0;

            int lPaymentCondition = 0;
            string sShipmentCondition = "";

            // Laut alter Gewohnheit von delphi
            string sDataSourceName = sParams;
            if (StringFunctions.LCase(
                StringFunctions.Left(sParams, 17)) == "shopproductclause")
                sParams = "ShopProductClause";
            switch (sParams)
            {

                // ==================================================
                // Lieferadressen-Filterung aus dem Warenkorb heraus
                // ==================================================
                case "CurrentDeliveryAddress":
                    // The Current... address cases fall back to the login address when there is no
                    // cart or the cart stores no address (0), so the clause names a real login or
                    // cart address.
                    lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
                    //Ohne Warenkorb!!
                    if (lShoppingCartID == 0)
                        lAddressID = oPortalInfo.oLogInInfo.lAddressID;
                    else
                    {
                        lAddressID = DataMethods.glGetDBValue(oClientInfo, 
                            "DeliveryAddressID",
                            "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID.ToString());

                        if (lAddressID == 0)
                            lAddressID = oPortalInfo.oLogInInfo.lAddressID;
                    }
                    oArgs.set_Prop("ItemClause", "tdAddresses.AddressID=" + lAddressID.ToString());
                    break;

                case "CurrentPaymentAddress":
                    lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
                    if (lShoppingCartID == 0)
                        lAddressID = oPortalInfo.oLogInInfo.lAddressID;
                    else
                    {
                        // This uses the same fallback as the delivery case, but reads the cart's
                        // PaymentAddressID.
                        lAddressID = DataMethods.glGetDBValue(oClientInfo,
                            "PaymentAddressID",
                            "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID.ToString());

                        if (lAddressID == 0)
                            lAddressID = oPortalInfo.oLogInInfo.lAddressID;
                    }
                    oArgs.set_Prop("ItemClause", "tdAddresses.AddressID=" + lAddressID.ToString());
                    break;
                    // ==================================================
                    // Lieferadressen-Filterung aus einem BK heraus
                    // ==================================================
                case "AddressesLoginAddress":
                    // Filters to the login address without looking at any cart.
                    oArgs.set_Prop("ItemClause", "tdAddresses.AddressID=" + oPortalInfo.oLogInInfo.lAddressID);
                    break;
                case "CartDeliveryAddress":
                    lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
                    // Unlike the Current... cases there is no fallback: without a cart or a stored
                    // address, the clause becomes AddressID=0.
                    if (lShoppingCartID != 0)
                        lAddressID = DataMethods.glGetDBValue(oClientInfo, "DeliveryAddressID",
                            "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID.ToString());
                    oArgs.set_Prop("ItemClause", "tdAddresses.AddressID=" + lAddressID.ToString());
                    break;

                case "CartPaymentAddress":
                    lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
                    if (lShoppingCartID != 0)
                        lAddressID = DataMethods.glGetDBValue(oClientInfo, "PaymentAddressID",
                            "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID.ToString());
                    oArgs.set_Prop("ItemClause", "tdAddresses.AddressID=" + lAddressID.ToString());
                    break;

                    // ==================================================
                    // Lieferadressen im OPM
                    // ==================================================
                case "DeliveryAddresses":
                    // Delivery addresses are offered only to a logged-in user: the login address
                    // itself plus each active address linked to it in tdDeliveryAddresses;
                    // otherwise "1=2" hides all of them.
                    lAddressID = 0;
                    if (oPortalInfo.oLogInInfo.bLoggedIn)
                        lAddressID = oPortalInfo.oLogInInfo.lAddressID;

                    if (lAddressID == 0)
                        oArgs.set_Prop("Clause", "1=2");
                    else
                        oArgs.set_Prop("Clause", "(tdAddresses.AddressID=" + lAddressID.ToString()
                            + " OR tdAddresses.AddressID IN "
                            + "(SELECT DeliveryAddressID " +
                                " FROM  tdDeliveryAddresses da " +
                                " INNER JOIN tdAddresses a2 ON da.DeliveryAddressID=a2.AddressID " +
                                " WHERE a2.InActive=0 AND da.AddressID=" +
                                lAddressID.ToString() + "))");
                    break;

                case "CurrentPaymentCondition":
                    lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
                    // Without a cart no condition is shown; otherwise the cart's numeric
                    // PaymentCondition selects the ConditionID.
                    if (lShoppingCartID == 0)
                        oArgs.set_Prop("ItemClause", "1=2");
                    else
                    {
                        lPaymentCondition = DataMethods.glGetDBValue(oClientInfo,
                            "PaymentCondition", "tdWPShoppingCarts",
                            "ShoppingCartID=" + lShoppingCartID.ToString());
                        oArgs.set_Prop("ItemClause", "tdPaymentConditions.ConditionID=" + lPaymentCondition.ToString());
                    }
                    break;

                case "CurrentShipmentCondition":
                    lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
                    if (lShoppingCartID == 0)
                        oArgs.set_Prop("ItemClause", "1=2");
                    else
                    {
                        // The shipment condition is stored by name, so it is matched against
                        // ShipmentCondName as a quoted string literal.
                        sShipmentCondition = DataMethods.gsGetDBValue(oClientInfo,
                            "ShipmentCondition", "tdWPShoppingCarts",
                            "ShoppingCartID=" + lShoppingCartID.ToString());
                        oArgs.set_Prop("ItemClause", "tdShipmentConditions.ShipmentCondName=" +
                            DataTools.gsStr2Sql(sShipmentCondition));
                    }
                    break;

                    // ==================================================
                    // Letzte besuchte Artikel
                    // ==================================================
                case "LastVisitedProducts":
                case "LastVisitedProductsWithoutCurrentProduct":
                    // Both variants list product IDs logged for the current log ID on this
                    // portal's pages with LogValueID 3. The second variant also drops the product
                    // currently shown, taken from the ProductID portal parameter.
                    string sLPClause = string.Empty;
                    if (sParams == "LastVisitedProducts")
                        sLPClause = "LP.LogValue IS NOT NULL";
                    else
                    {
                        int lcurProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");
                        sLPClause = "LP.LogValue<>" + lcurProductID.ToString();
                    }
                    // GROUP BY collapses repeated views of a product, and ORDER BY MAX(ClickDate)
                    // ranks each product by its latest view before TOP 50 cuts the list.
                    oArgs.set_Prop("Clause", " tdProducts.ProductID IN " +
                        "( SELECT TOP 50 LP.LogValue FROM tdWPLogPos LP WITH (NOLOCK) WHERE " +
                        "LP.PageID IN (SELECT PageID FROM tdWPPages WHERE LogValueID=3 " +
                                      "AND PortalID=" + oPortalInfo.lPortalID.ToString() + ")  " +
                        "AND " + sLPClause +
                            " AND  LP.LogID = " + oPortalInfo.lLogID.ToString() +
                            " GROUP BY LP.LogValue  ORDER BY MAX(LP.ClickDate) DESC  ) ");
                    break;
                case "AdditionalProducts":
                case "AlternativeProducts":
                case "FollowUpProducts":
                case "RepairProducts":
                case "AdditionalMandatoryProducts":
                case "AdditionalProducts_ShopConditions":
                case "AlternativeProducts_ShopConditions":
                case "FollowUpProducts_ShopConditions":
                case "RepairProducts_ShopConditions":
                case "AdditionalMandatoryProducts_ShopConditions":
                    string sPMClause = string.Empty;
                    int lRelationType = 0;
                    // The relation type comes from the name prefix, so each plain name and its
                    // _ShopConditions twin share a type; for example,
                    // "FollowUpProducts_ShopConditions" gives 3.
                    if (sParams.StartsWith("AdditionalProducts")) lRelationType = 1;
                    else if (sParams.StartsWith("AlternativeProducts")) lRelationType = 2;
                    else if (sParams.StartsWith("FollowUpProducts")) lRelationType = 3;
                    else if (sParams.StartsWith("RepairProducts")) lRelationType = 4;
                    else if (sParams.StartsWith("AdditionalMandatoryProducts")) lRelationType = 5;
                    int lMainProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");

                    // Without a current product (ProductID parameter 0), the list is emptied with
                    // "1=2".
                    if (lMainProductID == 0)
                        sPMClause = "1=2";
                    else
                    {
                        // Sub products are read from tdProductProducts where the current product
                        // is the main product and the relation type matches.
                        sPMClause = " tdProducts.ProductID IN (SELECT SubProductID FROM tdProductProducts " +
                            "WHERE MainProductID=" + lMainProductID.ToString() +" AND RelationType=" +
                            lRelationType.ToString() + ")";

                        //Anwendung der Shopzuordnungen / Katalog- und Freigaberechte
                        //sParams darf natürlich nicht null sein!!
                        if (sParams.EndsWith("ShopConditions"))
                        {
                            string sCatalogClause = ShopFunctions.msGetMainCatalogClause(oPortalInfo);
                            if (!string.IsNullOrEmpty(sCatalogClause))
                                sPMClause = sPMClause.gsClauseAnd(sCatalogClause);

                            string sShopClause = ShopFunctions.msGetApprovalClause(oPortalInfo);
                            if (!string.IsNullOrEmpty(sShopClause))
                                sPMClause = sPMClause.gsClauseAnd(sShopClause);

                            //Prüfung Katalogzuordnung tdProductCatalogProducts
                            string sCatalogAssignClause = ShopFunctions.gsGetCatalogAssignClause(oPortalInfo);
                            if (!string.IsNullOrEmpty(sCatalogAssignClause))
                                sPMClause = sPMClause.gsClauseAnd("tdWebshopProducts.ProductID IN (SELECT ProductID FROM tdProductCatalogProducts WHERE tdProductCatalogProducts.CatalogID IN (SELECT tdProductCatalogs.CatalogID FROM tdProductCatalogs WHERE " + sCatalogAssignClause + "))");

                        }
                    }
                    oArgs.set_Prop("Clause", sPMClause);
                    break;

                case "ProductsInOldPriceList":

                    // The shop's OldPriceListID is read through the cached lookup; with 0, no
                    // products are listed.
                    int lCurShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);
                    //Preisliste des Shops abrufen
                    int lPriceListID = DataTypeFunctions.glCInt(
                        DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo,
                            "OldPriceListID", "tdWPShops",
                            "ShopID=" + lCurShopID.ToString()));
                    if (lPriceListID == 0)
                    {
                        oArgs.set_Prop("Clause", "1=2");
                    }
                    else
                    {
                        oArgs.set_Prop("Clause",
                            "EXISTS (SELECT tdPRiceListProducts.ProductID FROM tdPRiceListProducts " +
                            " WHERE tdPRiceListProducts.PriceListID = " + lPriceListID.ToString() +
                            " AND tdPRiceListProducts.ProductID=tdProducts.ProductID) ");
                    }
                    break;
                    // ==================================================
                    // Unterkataloge
                    // ==================================================
                case "SubCatalogs":
                    string sCat1Clause = "";

                    // Subcatalogs are the direct children of the current catalog. Four
                    // single-character wildcards and a dot are appended to its CatalogTree, so a
                    // tree of "0001." gives the LIKE pattern "0001.____.", which matches trees one
                    // level deeper.
                    int lCurCatalogID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "CurrentCatalogID");
                    if (lCurCatalogID != 0)
                    {
                        string sCatTree = DataMethods.gsGetDBValue(oClientInfo, "CatalogTree",
                            "tdProductCatalogs", "CatalogID=" + lCurCatalogID.ToString());
                        if (sCatTree.bIsNotNullOrEmpty())
                        {
                            sCatTree += "____.";
                            sCat1Clause = "tdProductCatalogs.CatalogTree like " + DataTools.gsStr2Sql(sCatTree);
                        }
                    }

                    //Clause aus Shopeinstellungen holen
                    string sClause = ShopFunctions.gsGetCatalogAssignClause(oPortalInfo);
                    sCat1Clause = sCat1Clause.gsClauseAnd(sClause);

                    if (sCat1Clause.bIsNullOrEmpty())
                        oArgs.set_Prop("Clause", "1=2");
                    else
                        oArgs.set_Prop("Clause", sCat1Clause);
                    break;

                case "NoEmptyCatalogs":
                    //Sichtbare "oberste" Zweig lesen-gleiche Logik wie bei gsGetApprovalCatalogBranch
                    int lRootCatalog = Toolfunctions.glGetWebPortalParam(oPortalInfo, "CurrentCatalogID");
                    string sRootExpression = string.Empty;
                    string sApprovalClause = ShopFunctions.gsGetCatalogApprovalClause(oPortalInfo);
                    if (lRootCatalog > 0)
                    {
                        sRootExpression = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "CatalogTree",
                        "tdProductCatalogs", "CatalogID=" + lRootCatalog.ToString());
                    }
                    else
                    {
                        sRootExpression = "____.";
                    }

                    //keine leeren Kataloge anzeigen
                    string sDisplayClause;
                    string sProductApprovalClause = string.Empty;
                    // With portal approvals on, a product must either need no permission or have
                    // an approval for the template customer or that customer's group.
                    if (DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "UseApprovals", "tdWPPortals",
                        "PortalID=" + oPortalInfo.lPortalID.ToString()))
                    {
                        int lTemplateCustomer = ProductFunctions.glGetTemplateCustomer(oPortalInfo);
                        string sCustomerGroup = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo,
                            "CustomerGroup", "tdCustomers", "CustomerID=" + lTemplateCustomer.ToString());
                        sProductApprovalClause = "((tdWebshopProducts.RequiresPermission = 0) OR (tdWebshopProducts.RequiresPermission = -1 AND ";
                        sProductApprovalClause += "((tdWebshopProducts.ProductID IN (SELECT CA.ProductID from tdWebShopProductApprovals CA " +
                            "WHERE CA.ProductID = tdWebshopProducts.ProductID AND (CA.CustomerID = " + lTemplateCustomer.ToString() +
                            " OR CA.CustomerGroupName = " + sCustomerGroup.gs2Sql() + "))))))";
                    }

                    // A catalog row is kept only if an active, not hidden web shop product lies in
                    // it or in a catalog below it. Catalogs below are found because their
                    // CatalogTree starts with this row's tree.
                    sDisplayClause = "EXISTS ( SELECT PCP.ProductID FROM tdProductCatalogProducts PCP " +
                        "INNER JOIN tdWebShopProducts ON tdWebshopProducts.ProductID = PCP.ProductID " +
                        "INNER JOIN tdProducts ON tdProducts.ProductID = PCP.ProductID " +
                        "WHERE tdProducts.InActive=0 AND PCP.CatalogID IN ( SELECT A.CatalogID FROM tdProductCatalogs A " +
                        "WHERE A.CatalogTree like tdProductCatalogs.CatalogTree + '%' ";
                    if (!string.IsNullOrEmpty(sApprovalClause))
                        sDisplayClause += " AND " + sApprovalClause.Replace("tdProductCatalogs.", "A.") + " ";
                    sDisplayClause += ")";
                    if (!string.IsNullOrEmpty(sProductApprovalClause))
                        sDisplayClause += " AND " + sProductApprovalClause + " ";
                    sDisplayClause += " AND tdWebShopProducts.HideProduct=0 ";
                    // The closing parenthesis here ends the EXISTS opened at the start of
                    // sDisplayClause.
                    oArgs.set_Prop("Clause", sDisplayClause + ")");

                    break;
                case "ShopProductClause":
                    // Product list clauses are delegated to ProductFunctions with the caller's
                    // DataSourceName, the full original name and the NoSearch flag. An empty
                    // result becomes "1=1", which matches all rows.
                    oArgs.set_Prop("Clause",
                        ProductFunctions.gsGetProductListClause(oPortalInfo, 
                            oArgs.sProp("DataSourceName", ""),
                            sDataSourceName,
                            oArgs.bProp("NoSearch")));

                    if (oArgs.sProp("Clause").bIsNullOrEmpty())
                        oArgs.set_Prop("Clause", "1=1");
                        
                    break; // Das muss rein! Ist ja keine Speziallösung sondern das standard verhalten 

                case "WebshopCartCurr":
                    // A positive currency suffix selects the current cart for that number;
                    // otherwise the default current cart is used. No cart gives "1=2".
                    if (DataTypeFunctions.glCInt(sCurrency) > 0)
                        lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo, 
                            DataTypeFunctions.glCInt(sCurrency));
                    else
                        lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);

                    if (lShoppingCartID == 0)
                        oArgs.set_Prop("Clause", "1=2");
                    else
                        oArgs.set_Prop("Clause", "tdWPShoppingCartPos.ShoppingCartID=" +
                            lShoppingCartID.ToString());
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// No post-processing is done after the data source runs.
        /// </summary>
        public void OnAfter(ClientInfo oClientInfo,
            string sPublisher, string sEventName, 
            string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }
        public void OnInfo(ClientInfo oClientInfo,
            string sPublisher, string sEventName,
            string sParams, object oParam, ref string sMsg)
        {
        }
    }
}
