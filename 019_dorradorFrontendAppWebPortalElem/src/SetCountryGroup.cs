/*
 * Renders a button or link that switches the shop's price country group, and applies the switch.
 * With ShowType 0 bDraw emits a form that posts CountryGroup, and with ShowType 1 it emits a link
 * with CountryGroup in the query string. It adds the active class when the configured group is the
 * current one. bExecuteCmd accepts only a group name present in tdCountryGroups, stores it as
 * ShopPriceCountryGroup and recalculates the current cart.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Web;
using static dorrador.Sys.Tools.BasicFunctions;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Tools.StringFunctions;
using static dorrador.Sys.Main.Dictionary;
using static dorrador.Sys.Main.VBCompatibility;
using static dorrador.Sys.Data.DataMethods;
using dorrador.FrontendApp.WebPortal.Shop;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.FrontendApp.WebPortal.BaseUpdates;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    /// <summary>
    /// Summary description for SetCountryGroup.
    /// </summary>
    public class SetCountryGroup : WPElement
    {


        /// <summary>
        /// Zeichnet das Element
        /// </summary>
        /// <param name="osHTML">HTML-Stream</param>
        /// <returns>true, falls das Element gezeichnet werden kann</returns>
        public override bool bDraw(FastString osHTML)
        {

            var oClientInfo = moPortalInfo.oClientInfo;

            if ((bReadProps() == false))
                return false;

            string sElementGr;
            string sElementGrActive;
            string sCountryGroup;
            int lPageID;
            string sLink;
            string sText;

            DynamicObject oProps = this.oProps;


            sElementGr = oProps.get_sProp("WPFormatElementExt", "");
            if (sElementGr.bIsNullOrEmpty())
                sElementGr = oProps.get_sProp("ClassElement", "");
            sElementGrActive = oProps.get_sProp("WPFormatElementActiveExt", "");
            if (sElementGrActive.bIsNullOrEmpty())
                sElementGrActive = oProps.get_sProp("ClassElementActive", "");
            // Without a configured CountryGroup the element is not drawn.
            sCountryGroup = oProps.get_sProp("CountryGroup", "");
            if (sCountryGroup.bIsNullOrEmpty())
                return false;

            lPageID = moPage.lCurrentPageID;
            // A positive TargetPageID replaces the current page as the destination.
            if (oProps.get_lProp("TargetPageID", 0) > 0)
                lPageID = oProps.get_lProp("TargetPageID", 0);

            sLink = "";
            // ShowType 0 uses the plain page link as the form action. ShowType 1 builds a link
            // with this element's ID and appends the group as a query parameter. Any other
            // ShowType leaves sLink empty and, since the output below covers the same two cases,
            // draws nothing.
            if (oProps.get_lProp("ShowType", 0) == 0)
            {
                sLink = Links.gsGetPageLink(moPortalInfo, lPageID);
            }
            else if (oProps.get_lProp("ShowType", 0) == 1)
            {
                sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, "", this.lElementID);
                sLink += "&CountryGroup=" + sCountryGroup;
            }


            //Hervorheben, wenn die Ländergruppe aktiv ist
            if (sElementGrActive.bIsNotNullOrEmpty())
            {
                // The active group is only looked up when an active class is configured. If
                // ShopPriceCountryGroup is empty, the group comes from the country of the template
                // customer's address through the customer, address and country join.
                string sCurrCountryGroup = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "ShopPriceCountryGroup");
                if (sCurrCountryGroup.bIsNullOrEmpty())
                    sCurrCountryGroup = DataMethods.gsGetDBValue(oClientInfo, "c2.CountryGroup", "tdCustomers c " + "INNER JOIN tdAddresses a ON a.AddressID=c.AddressID " + "INNER JOIN tdCountries c2 ON c2.CountryID=a.Country", "c.CustomerID=" + glCStr(ProductFunctions.glGetTemplateCustomer(moPortalInfo)), "", wfEnumDataSources.wfDataSourceClient);
                
                if (sCountryGroup == sCurrCountryGroup)
                {                    
                    // The active class is appended to the normal class. For example, "btn" and
                    // "on" give "btn on", and without a normal class it is just "on".
                    sElementGr = sElementGr.bIsNotNullOrEmpty() ? sElementGr + " " + sElementGrActive : sElementGrActive;                    
                }
            }

            //Text
            sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TextSetCountryGroup");

            //HTML zeichnen
            if (this.oProps.get_lProp("ShowType", 0) == 0)
            {
                //Form-Eintrag
                osHTML.bAppend("<form method=\"post\" action=\"" + sLink + "\" " + " id=\"" +  sElementName + "_form\""  + ">");

                osHTML.bAppend("<button type=\"submit\"");
                osHTML.bAppend((" id=\"" + (this.sElementName + "\"")));
                
                if (sElementGr.bIsNotNullOrEmpty())
                    osHTML.bAppend((" class=\"" + sElementGr + "\""));
                
                osHTML.bAppend(("" + (">" + (sText + "</button>"))));

                // This hidden field is what bExecuteCmd reads from the form when ShowType 0 posts.
                osHTML.bAppend(("<input type=\"hidden\" name=\"CountryGroup\" value=\"" + (sCountryGroup + ("\" >"))));

                // txtWebPortalCmd posts this element's ID with the form.
                osHTML.bAppend(("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + (this.mlElementID + ("\" >"))));
                osHTML.bAppend("</form>");
            }
            else
            if (this.oProps.get_lProp("ShowType", 0) == 1)
            {
                //Link
                osHTML.bAppend("<a" + " href=\"" + sLink + "\"" + " id=\"" + this.sElementName + "\"");
                if (sElementGr.bIsNotNullOrEmpty())
                    osHTML.bAppend((" class=\"" + sElementGr + "\""));

                osHTML.bAppend(">" + (sText.bIsNotNullOrEmpty() ? sText : ""));

                // Child elements are drawn inside the anchor, after the text, so they become part
                // of the clickable link.
                this.bDrawChildElements(osHTML);

                osHTML.bAppend("</a>");
            }


            return true;
        }

        public override bool bExecuteCmd()
        {
            
            string sCountryGroup;

            // The query string covers the link variant, and the posted form field covers the
            // button variant.
            sCountryGroup = moPortalInfo.oRequest.QueryString["CountryGroup"];
            if (sCountryGroup.bIsNullOrEmpty())
                sCountryGroup = moPortalInfo.oRequest.Form["CountryGroup"];

            // An unknown group name leaves the stored parameter unchanged and reports failure.
            if (!DataMethods.gbDBExists(moPortalInfo.oClientInfo, "CountryGroupName", "tdCountryGroups", "CountryGroupName=" + sCountryGroup.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
                return false;

            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ShopPriceCountryGroup", sCountryGroup);


            //Neu berechnen - auf Basis der Loginbedingungen
            int lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo);
            if (lCartID != 0)
            {
                var oCart = new ShoppingCart();
                if (oCart.bLoad(moPortalInfo, lCartID))
                {
                    if (moPortalInfo.oLogInInfo.bLoggedIn == false)
                        oCart.bSetDefaultConditions(moPortalInfo);
                    oCart.bRefreshPrices(moPortalInfo);
                    oCart.bRefreshCosts(moPortalInfo);
                    oCart.bRecalc(moPortalInfo);
                    oCart.lSave(moPortalInfo);
                }
            }
            return true;

        }

        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {

            // A newly inserted element gets "Auswählen" as its default text.
            EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "TextSetCountryGroup", "Auswählen", false);

            return true;

        }
    }
}
