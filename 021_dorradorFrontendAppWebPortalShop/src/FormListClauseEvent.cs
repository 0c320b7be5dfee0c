/*
 * Extends the product list query for the two last-visited-products clauses before the web portal
 * runs it. OnBefore checks the publisher, the event, PortalInfo and that the data source is
 * webshopproducts. It then adds a join to tdWPLastProducts, a visitor filter and a newest-first
 * order to the Tables, Clause and Order properties of the shared DynamicObject. Other clause names
 * leave the object untouched.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Shop
{
    public class FormListClauseEvent : ISysEvents2
    {
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            if (sPublisher != "WebPortal")
                return;
            if (sEventName != "FormListClause")
                return;

            DynamicObject oParams = (DynamicObject)oParam;
            if (oParams == null)
                return;
            PortalInfo oPortalInfo = (PortalInfo)oParams.get_oProp("PortalInfo", null);
            if (oPortalInfo == null)
                return;

            // The data source name is compared case-insensitively below; the clause name must
            // match exactly.
            string sDataSourceName = oParams.get_sProp("DataSourceName", "");
            string sDataSourceClause = oParams.get_sProp("DataSourceClause", "");

            // Bedingung wird nur für Artikeldaten ausgeführt
            if (sDataSourceName.ToLower() != "webshopproducts")
                return;

            string sWhere, sTables, sOrder, sClause;

            // Letztes besuchtes Product, kein Log
            // ################################

            switch (sDataSourceClause)
            {
                case "LastVisitedProductsNoLogWithoutCurrentProduct":
                case "LastVisitedProductsNoLog":
                    sClause = oParams.get_sProp("Clause", "");
                    sTables = oParams.get_sProp("Tables", "");
                    sWhere = string.Empty;

                    // The INNER JOIN drops every product not in the visitor's last-products list,
                    // and the order puts the most recent EntryDate first.
                    sTables += " INNER JOIN tdWPLastProducts ON tdWPLastProducts.ProductID = tdProducts.ProductID ";
                    sOrder = "tdWPLastProducts.EntryDate DESC";

                    // Filterung der letzte angesehenen Artikel
                    sWhere = "Type=0 AND PortalID=" + oPortalInfo.lPortalID.ToString();
                    // A logged-in visitor is matched by ContactID when one is set, otherwise by
                    // AddressID, and a guest by the session ClientID; a login with ContactID 0 and
                    // AddressID 17 gives Type=0 AND PortalID=n AND AddressID=17.
                    if (oPortalInfo.oLogInInfo.bLoggedIn)
                        if (oPortalInfo.oLogInInfo.lContactID > 0)
                            sWhere = sWhere.gsClauseAnd("ContactID=" + oPortalInfo.oLogInInfo.lContactID.ToString());
                        else
                            sWhere = sWhere.gsClauseAnd("AddressID=" + oPortalInfo.oLogInInfo.lAddressID.ToString());
                    else
                        sWhere = sWhere.gsClauseAnd("ClientID=" + oPortalInfo.oClientInfo.sClientID.gs2Sql());


                    // This variant excludes the product and variant pair currently shown, taken
                    // from the ProductID and VariantID portal parameters.
                    if (sDataSourceClause == "LastVisitedProductsNoLogWithoutCurrentProduct")
                    {
                        int lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");
                        int lVariantID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "VariantID");
                        sWhere = sWhere.gsClauseAnd(" NOT (tdWPLastProducts.ProductID=" + lProductID.ToString() 
                        + " AND tdWPLastProducts.VariantID=" + lVariantID.ToString() + ")");
                    }



                    // The filter is ANDed onto the caller's existing clause, so earlier
                    // restrictions are kept.
                    sClause = sClause.gsClauseAnd(sWhere);

                    oParams.set_Prop("Tables", sTables);
                    oParams.set_Prop("Clause", sClause);
                    oParams.set_Prop("Order", sOrder);

                    break;
            }
            // ################################
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }
    }
}
