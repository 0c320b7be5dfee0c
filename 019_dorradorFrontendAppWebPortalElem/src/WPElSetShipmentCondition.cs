/*
 * Provides four shop elements for the web portal. Each bDraw reads the element's properties and
 * appends HTML. Each bExecuteCmd handles a posted form whose hidden txtWebPortalCmd field holds
 * the element ID, and bOnInsertNewElement seeds default texts or properties. SetShipmentCondition
 * posts the ShipmentCondName portal parameter to the cart, and while drawing it swaps an invalid
 * cart condition for the first allowed one. SetShopOrderCustomer lets a representative pick or
 * clear the ShopOrderCustomer parameter and then recalculates the cart. ShopID sets the current
 * shop, and ShoppingCartForm resolves the cart, loads its data record and wraps child elements in
 * a form.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    public class SetShipmentCondition : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            // When the properties can't be read, nothing is appended and false is returned.
            if (bReadProps() == false) return false;

            string sBtnClass, sBtnCaption, sLnk;
            var oProps = base.oProps;
            // WPFormatButtonExt takes precedence, and ClassButton is used only when it is empty.
            sBtnClass = oProps.sProp("WPFormatButtonExt");
            if (sBtnClass.bIsNullOrEmpty()) sBtnClass = oProps.sProp("ClassButton");

            //snippet to check if the current selected shipment condition is valid
            int lShoppingCartID = WebPortal.Shop.ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo);
            // A cart ID of 0 means there is no current cart, so the validity check is skipped and
            // only the button is drawn.
            if (lShoppingCartID != 0)
            {
                string sShipmentCond = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "ShipmentCondition", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID.ToString(), "");
                decimal dWeight = DataMethods.gcGetDBValue(moPortalInfo.oClientInfo, "WeightS", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID.ToString(), decimal.Zero);
                // Fetches the shipment conditions allowed for the cart's stored WeightS value.
                Recordset rsShipConds = WebPortal.Shop.ShopFunctions.grsGetAllowedShipmentConditions(moPortalInfo, true, dWeight);
                var lstRecord = rsShipConds.goDynObjectList();
                // With no allowed condition, only the local value is cleared, and nothing is
                // written to the cart.
                if (lstRecord.Count == 0)
                {
                    sShipmentCond = string.Empty;
                }
                else if (lstRecord.Exists(x => x.sProp("ShipmentCondName", "").ToLower() == sShipmentCond.ToLower()) == false)
                {
                    // The match above ignores case, so a stored "express" matches a row named
                    // "Express". When no row matches, the first allowed row becomes the cart's
                    // condition.
                    sShipmentCond = lstRecord[0].sProp("ShipmentCondName", "");
                    WebPortal.Shop.ShopFunctions.gbSetShipmentCondition(moPortalInfo, sShipmentCond);
                    // The appended script reloads the page, so the next request renders with the
                    // newly stored condition instead of the one read in this request.
                    osHTML.bAppend("<script>window.location.reload();</script>");
                }
            }

            sBtnCaption = WebPortal.Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "ButtonText", false);
            sLnk = WebPortal.Base.Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID);
            osHTML.bAppend("<form method=\"post\" action=\"" + sLnk + "\">");
            osHTML.bAppend("<input type=\"submit\" value=\"" + sBtnCaption + "\"");  //do not change
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (sBtnClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sBtnClass + "\"");
            osHTML.bAppend(">");
            // The value comes from the ShipmentCondName portal parameter, HTML-encoded, and
            // bExecuteCmd reads it back as txtShipmentCondName.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtShipmentCondName\" value=\"" + System.Net.WebUtility.HtmlEncode(WebPortal.Base.Toolfunctions.gsGetWebPortalParam(moPortalInfo, "ShipmentCondName")) + "\" >");
            // Carries this element's ID so the posted form is handled by this element's
            // bExecuteCmd.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID + "\" >");
            osHTML.bAppend("</form>");
            return true;
        }

        public override bool bExecuteCmd()
        {
            int lTarget;

            if (bReadProps() == false) return false;

            // An empty or missing field leaves the cart's condition unchanged, but the target page
            // is still applied.
            string sShipmentCondName = DataTypeFunctions.gsCStr(moPortalInfo.oRequest.Form["txtShipmentCondName"]);
            if (sShipmentCondName.bIsNotNullOrEmpty())
                WebPortal.Shop.ShopFunctions.gbSetShipmentCondition(moPortalInfo, sShipmentCondName);

            // This element reads the TargetPage property. A value of 0 keeps the current target
            // page.
            lTarget = oProps.lProp("TargetPage");
            if (lTarget != 0) moPortalInfo.lTargetPage = lTarget;
            return true;
        }

        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            // Seeds the default button text when the element is first inserted.
            BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "ButtonText", "Auswählen");
            return true;
        }
    }

    public class SetShopOrderCustomer : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (bReadProps() == false) return false;
            // Drawn only for a login that carries a non-zero representative ID.
            if (moPortalInfo.oLogInInfo.lRepresentativeID == 0) return false;

            string sBtnClass, sBtnText, sBtnTitle;
            int lCustomerID;
            lCustomerID = WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "CustomerID");
            // In normal mode the CustomerID portal parameter must be positive. For example,
            // CustomerID 0 with ResetMode off draws nothing.
            if (lCustomerID <= 0 && oProps.bProp("ResetMode") == false) return false;

            // The reset button appears only while a shop order customer is set, meaning
            // ShopOrderCustomer is non-zero.
            if (oProps.bProp("ResetMode") && WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShopOrderCustomer") == 0) return false;

            sBtnText = WebPortal.Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "ButtonText", false);
            sBtnTitle = WebPortal.Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "ButtonTitle", false);
            sBtnClass = oProps.sProp("WPFormatButtonExt");
            if (sBtnClass.bIsNullOrEmpty()) sBtnClass = oProps.sProp("ClassButton");
            if (oProps.bProp("ResetMode") == false)
            {
                // Marks the button whose customer is the current ShopOrderCustomer, provided
                // ClassButtonActive is set. For example, "btn" plus "active" gives "btn active".
                if (lCustomerID == WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShopOrderCustomer") &
                    oProps.sProp("ClassButtonActive").bIsNotNullOrEmpty())
                {
                    if (sBtnClass.bIsNotNullOrEmpty()) sBtnClass += " ";
                    sBtnClass += oProps.sProp("ClassButtonActive");
                }
            }

            var sAction = WebPortal.Base.Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID);
            osHTML.bAppend("<form method=\"post\" action=\"" + sAction + "\">");
            osHTML.bAppend("<button type=\"submit\"");  //do not change
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (sBtnTitle.bIsNotNullOrEmpty()) osHTML.bAppend(" title=\"" + sBtnTitle + "\"");
            if (sBtnClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sBtnClass + "\"");
            osHTML.bAppend(">");
            osHTML.bAppend(sBtnText);
            osHTML.bAppend("</button>");
            // In ResetMode no customer ID is posted, because bExecuteCmd then writes 0.
            if (oProps.bProp("ResetMode") == false)
                osHTML.bAppend("<input type=\"hidden\" name=\"txtCustomerID\" value=\"" + lCustomerID + "\" >");
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID + "\" >");
            osHTML.bAppend("</form>");

            return true;
        }

        public override bool bExecuteCmd()
        {
            if (bReadProps() == false) return false;
            if (moPortalInfo.oLogInInfo.lRepresentativeID == 0) return false;

            if (oProps.bProp("ResetMode") == false)
            {
                // The posted customer must exist in tdCustomers with Representative equal to the
                // logged-in representative. Otherwise false is returned and ShopOrderCustomer is
                // left unchanged.
                int lRepCustomerID = DataTypeFunctions.glCInt(moPortalInfo.oRequest.Form["txtCustomerID"]);

                if (DataMethods.gbDBExists(moPortalInfo.oClientInfo, "CustomerID", "tdCustomers",
                    "CustomerID=" + lRepCustomerID + " AND " + "Representative=" + moPortalInfo.oLogInInfo.lRepresentativeID) == false
                ) return false;

                WebPortal.Base.Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ShopOrderCustomer", lRepCustomerID);
            }
            else
            {
                // Reset mode clears the selection by storing 0.
                WebPortal.Base.Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ShopOrderCustomer", 0);
            }

            int lShoppingCartID = WebPortal.Shop.ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo);
            int lShopID = WebPortal.Shop.ShopFunctions.glGetCurrentShopID(moPortalInfo);
            // The shop flag is read through a cached lookup. When the shop keeps separate
            // representative customer carts, the current cart is not recalculated here.
            var bSeperateRepCustCarts = DataTypeFunctions.gbCBool(DataMethods.gsGetDBValueCache(moPortalInfo.oClientInfo, "SeperateRepresentativeCustomerCarts", "tdWPShops", "ShopID=" + lShopID, ""));

            if (lShoppingCartID != 0 && !bSeperateRepCustCarts)
            {
                //Shopping Cart neu berechnen
                var oShoppingCart = new WebPortal.Shop.ShoppingCart();
                if (oShoppingCart.bLoad(moPortalInfo, lShoppingCartID))
                {
                    // Addresses are set first, with ResetMode passed through, followed by
                    // conditions, prices, costs and recalculation. lSave runs last, so the stored
                    // cart holds all of these results. If the cart fails to load, it is left
                    // untouched.
                    WebPortal.Shop.ShoppingCartFunctions.gSetDefaultShoppingCartAddressIDs(moPortalInfo, oShoppingCart, true, oProps.bProp("ResetMode"));
                    oShoppingCart.bSetDefaultConditions(moPortalInfo);
                    oShoppingCart.bRefreshPrices(moPortalInfo);
                    oShoppingCart.bRefreshCosts(moPortalInfo);
                    oShoppingCart.bRecalc(moPortalInfo);
                    oShoppingCart.lSave(moPortalInfo);
                }
            }

            // This element reads TargetPageID, and a value of 0 keeps the current target.
            int lTarget = oProps.lProp("TargetPageID");
            if (lTarget != 0) moPortalInfo.lTargetPage = lTarget;

            string sSuccessText = WebPortal.Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "SuccessText", false);
            // An info text is set only when a success text is configured.
            if (sSuccessText.bIsNotNullOrEmpty()) WebPortal.Base.Toolfunctions.gbSetInfoText(moPortalInfo, sSuccessText);

            return true;
        }

        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "ButtonText", "Auswählen");
            // Seeds the default title and success text alongside the button text.
            BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "ButtonTitle", "Kunde für die Bestellung auswählen");
            BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "SuccessText", "Der Kunde wurde erfolgreich gesetzt");
            return true;
        }
    }

    /// <summary>
    /// Appends no markup. Drawing only stores the ShopID property as the current shop ID, and a
    /// value of 0 is passed on unchanged.
    /// </summary>
    public class ShopID : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (bReadProps() == false) return false;

            int lShopID = oProps.lProp("ShopID");
            WebPortal.Shop.ShopFunctions.gbSetCurrentShopID(moPortalInfo, lShopID);
            return true;
        }
    }

    public class ShoppingCartForm : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            string sLnk, sDataSource;
            int lShoppingCartID, lShoppingCartType;

            //whereclause to get equal datarow for every shoppingcart
            string sDataSourceWhereClause = string.Empty;

            if (bReadProps() == false) return false;

            // The cart type is chosen in order: a positive ShoppingCartType property, then the
            // Shop_CurrentShoppingCartType portal parameter, then 1. For example, a property of 0
            // and a parameter of 0 give type 1.
            if (oProps.lProp("ShoppingCartType") > 0)
                lShoppingCartType = oProps.lProp("ShoppingCartType");
            else
                lShoppingCartType = WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "Shop_CurrentShoppingCartType");
            if (lShoppingCartType == 0) lShoppingCartType = 1;

            lShoppingCartID = WebPortal.Shop.ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo, lShoppingCartType);
            // Publishes the resolved cart as the ShoppingCartID portal parameter.
            WebPortal.Base.Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ShoppingCartID", lShoppingCartID);

            var sSource = oProps.sProp("DataSource");
            // InStr > 0 means the lower-cased source name contains "webshopcartsum". The where
            // clause then ties the record to this cart type, for example type 2 gives the
            // placeholder Shop_CurrentShoppingCart_2.
            if (sSource.ToLower().InStr("webshopcartsum") > 0)
                sDataSourceWhereClause = "tdWPShoppingCarts.ShoppingCartID=$WPParam,Shop_CurrentShoppingCart_" + lShoppingCartType.ToString() + "$";

            //check wp dsclause
            var sClauseName = oProps.sProp("DataSourceClause");
            string sClausesDataSourceName = "";
            if (sClauseName.bIsNotNullOrEmpty())
                sClausesDataSourceName = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "DataSourceName", "tdWPDataSourceClauses", "ClauseName=" + sClauseName.gsStr2Sql());
            // A configured clause is dropped when it is stored for a different data source. A
            // clause with no stored data source name is kept.
            if (sClausesDataSourceName.bIsNotNullOrEmpty() && sSource != sClausesDataSourceName)
                sClauseName = "";

            //Datensatz holen
            Elements.Forms.FormTools.gbGetDataSourceRecord(moPortalInfo, sSource, lElementID, sClauseName, sDataSourceWhereClause);

            sLnk = WebPortal.Base.Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID);
            // The form is identified by the element name, and the child elements are drawn inside
            // it.
            osHTML.bAppend("<form method=\"post\" enctype=\"multipart/form-data\" action=\"" + sLnk + "\" ");
            osHTML.bAppend(" id=\"" + sElementName + "\" ");
            osHTML.bAppend(" >");
            bDrawChildElements(osHTML);
            osHTML.bAppend("</form>");
            return true;
        }

        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            // New elements default to cart type 1, which matches the fallback used in bDraw.
            BaseUpdates.EditTools.gbSetElementPropertyValue(oClientInfo, lElementID, "ShoppingCartType", "1");
            return true;
        }
    }
}
