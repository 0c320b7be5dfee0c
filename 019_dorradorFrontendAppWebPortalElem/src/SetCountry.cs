/*
 * Renders a drop-down of shop countries and applies the visitor's choice as the price country.
 * bDraw builds the select from tdCountries, optionally limited by the AllowedCountries property.
 * It preselects the current ShopPriceCountry, or else the webshop default country. With ShowType 0
 * a change navigates at once with SetCountry in the query string, and with ShowType 1 a form with
 * a submit button posts it. bExecuteCmd stores the chosen code and recalculates the open carts,
 * and bOnInsertNewElement seeds the button caption.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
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
using static dorrador.Sys.Data.PublicEnums;
using DateTime = System.DateTime;
using dorrador.FrontendApp.WebPortal.Shop;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    /// <summary>
    /// Summary description for SetCountry.
    /// </summary>
    public class SetCountry : WPElement
    {


        /// <summary>
        /// Zeichnet das Element
        /// </summary>
        /// <param name="osHTML">HTML-Stream</param>
        /// <returns>true, falls das Element gezeichnet werden kann</returns>
        public override bool bDraw(FastString osHTML)
        {


            string sHTML;
            string sCountryCode;

            ClientInfo oClientInfo = moPortalInfo.oClientInfo;

            if ((bReadProps() == false))
                return false;

            string sWPClassExt;
            string sWPClassButtonExt;
            string sLink;

            DynamicObject oProps = this.oProps;
            int lShowType;

            // The WPFormat property wins, and the older Class property is only a fallback when it
            // is empty.
            sWPClassExt = oProps.get_sProp("WPFormatExt", "");
            if (sWPClassExt.bIsNullOrEmpty() == true)
                sWPClassExt = oProps.get_sProp("Class", "");

            sWPClassButtonExt = oProps.get_sProp("WPFormatButtonExt", "");
            if (sWPClassButtonExt.bIsNullOrEmpty() == true)
                sWPClassButtonExt = oProps.get_sProp("ClassButton", "");

            lShowType = oProps.get_lProp("ShowType", 0);
            if ((lShowType == 0))
            {
                
                // The link carries this element's ID, and the onchange script below appends
                // &SetCountry= plus the selected value before navigating.
                sLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, false, "", this.lElementID);
                sHTML = (" onchange=\"window.location='" + (sLink + ("&SetCountry=' + document.getElementById(\'" + (this.sElementName + "\').value;\" "))));
            }
            else
            {
                sLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID);
                sHTML = "";
            }
            // Only ShowType 1 wraps the select in a form. Any ShowType other than 0 or 1 yields a
            // bare select with no onchange and no form.
            if ((lShowType == 1))
            {
                osHTML.bAppend(("<form method=\"post\" action=\"" + (sLink + ("\" " + (" id=\"" + (this.sElementName + ("_form\" " + " >")))))));
            }

            osHTML.bAppend("<select" + " id=\"" + this.sElementName + "\""
                            + " name=\"SetCountry\""
                            + (sWPClassExt.bIsNotNullOrEmpty() ? " class=\"" + sWPClassExt + "\"" : "")
                            + sHTML + ">");
                
            // The current price country decides which option is preselected. If it is empty, the
            // country flagged WebshopDefault=-1 is used.
            sCountryCode = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "ShopPriceCountry");
            if ((sCountryCode.bIsNullOrEmpty() == true))

                //Kein Lieferland, dann Standardland des Webshops
                sCountryCode = DataMethods.gsGetDBValue(oClientInfo, "CountryID", "tdCountries", "WebshopDefault=-1", "", wfEnumDataSources.wfDataSourceClient);

            //Verfügbare Länder ermitteln
            var sClause = "";
            // AllowedCountries is a semicolon-separated list of codes. Empty entries are skipped,
            // and each remaining code is quoted with gsStr2Sql and joined by commas. For example,
            // "DE;;AT" gives an IN list with two quoted codes. A list with only empty entries adds
            // no IN filter at all.
            var sAllowedCountries = this.oProps.get_sProp("AllowedCountries", "");
            if (sAllowedCountries.bIsNotNullOrEmpty())
            {
                var sCountryCodes = Split(sAllowedCountries, ";");
                sAllowedCountries = "";
                for (int i = 0; i <= UBound(sCountryCodes); i++)
                {
                    if (sCountryCodes[i].bIsNotNullOrEmpty())
                    {
                        if (sAllowedCountries.bIsNotNullOrEmpty()) sAllowedCountries += ",";
                        sAllowedCountries += sCountryCodes[i].gsStr2Sql();
                    }
                }

                if (sAllowedCountries.bIsNotNullOrEmpty()) sClause = sClause.gsClauseAnd("CountryID IN (" + sAllowedCountries + ")");
            }
            // Only countries flagged Webshop=-1 are offered, whether or not an allow-list was set.
            sClause = sClause.gsClauseAnd("Webshop=-1");

            var oRs = DataMethods.grsGetDBRecordset(oClientInfo, "CountryID,CountryDesc", "tdCountries", sClause, "", "CountryDesc", wfEnumDataSources.wfDataSourceClient);

            // For any language other than "D", each description is translated in place, which
            // leaves the cursor at EOF. The recordset is then re-sorted on column 1 so the options
            // follow the translated names, and MoveFirst rewinds it for the output loop.
            if (moPortalInfo.sLanguage != "D")
            {
                while (!oRs.EOF)
                {
                    oRs[1].Value = Dictionary.gsTranslateUserLanguage(oClientInfo, oRs[1].sValue, moPortalInfo.sLanguage);
                    oRs.MoveNext();
                }
                DataTools.gbReOrderRs(ref oRs, 1);
                oRs.MoveFirst();
            }
            string sCountryText;
            string sOptionCode;
            while ((!oRs.EOF))
            {


                sOptionCode = oRs[0].sValue;
                sCountryText = oRs[1].sValue;

                //Sonderzeichen escapen
                sCountryText = Replace(sCountryText, "<", "&lt;");
                // Angle brackets in the country name are replaced by entities before it is written
                // into the option text.
                sCountryText = Replace(sCountryText, ">", "&gt;");

                //Ausgabe
                osHTML.bAppend("   <option value=\"" + sOptionCode + "\"");

                // Codes are compared case-insensitively, and no option is marked selected when
                // there is no current country.
                if (sCountryCode.bIsNotNullOrEmpty())
                    if ((UCase(sCountryCode) == UCase(sOptionCode)))
                        osHTML.bAppend(" selected ");

                osHTML.bAppend(" >" + (sCountryText + ("</option>" + StringFunctions.vbCrLf())));

                oRs.MoveNext();
            }

            osHTML.bAppend("</select>");

            // ShowType 1 completes the form. It adds a submit button captioned with the TextButton
            // element text and closes the form.
            if ((lShowType == 1))
            {
                string sCaption;

                sCaption = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TextButton");
                osHTML.bAppend(("<input type=\"submit\" value=\"" + (sCaption + "\"")));
                osHTML.bAppend((" id=\"" + (this.sElementName + "_button\"")));
                if ((sWPClassButtonExt.bIsNotNullOrEmpty() == true))
                    osHTML.bAppend((" class=\"" + (sWPClassButtonExt + "\"")));
                osHTML.bAppend(">");

                // The hidden txtWebPortalCmd field posts this element's ID with the form.
                osHTML.bAppend(("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + (this.mlElementID + ("\" >"))));
                osHTML.bAppend("</form>");
            }

            return true;
        }

        public override bool bExecuteCmd()
        {
            string sCountryCode;

            // The query string from the onchange navigation is checked first, and the posted form
            // field is the fallback.
            sCountryCode = moPortalInfo.oRequest.QueryString["SetCountry"];
            if (sCountryCode.bIsNullOrEmpty())
                sCountryCode = moPortalInfo.oRequest.Form["SetCountry"];

            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ShopPriceCountry", sCountryCode);

            //Neu berechnen - auf Basis der Loginbedingungen
            var oRs = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "TypeID", "tdWPShoppingCartTypes", "TypeID<>4", "", "TypeID", wfEnumDataSources.wfDataSourceClient);
            while (!oRs.EOF)
            {
                // A cart ID of 0 means there is no current cart of that type, so it is skipped.
                int lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo, oRs[0].lValue);
                if (lCartID != 0)
                {
                    var oCart = new ShoppingCart();
                    if (oCart.bLoad(moPortalInfo, lCartID))
                    {
                        // Anonymous visitors first get default conditions. Then prices, costs and
                        // the totals are recomputed in that order before the cart is saved.
                        if (moPortalInfo.oLogInInfo.bLoggedIn == false)
                            oCart.bSetDefaultConditions(moPortalInfo);
                        oCart.bRefreshPrices(moPortalInfo);
                        oCart.bRefreshCosts(moPortalInfo);
                        oCart.bRecalc(moPortalInfo);
                        oCart.lSave(moPortalInfo);
                    }
                }
                oRs.MoveNext();
            }

            return true;

        }

        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            // A newly inserted element gets "Auswählen" as its default button caption.
            dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "TextButton", "Auswählen", false);

            return true;

        }

    }
}
