/*
 * Lets a shopper adopt an address as the delivery or payment address of the shop. bDraw emits a
 * one-button form that posts the address ID held in the portal parameter AddressID, together with
 * this element's ID. bExecuteCmd checks that the address may be used, sets it as delivery or
 * payment address according to the AddressType property, and optionally switches the target page.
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
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    /// <summary>
    /// Summary description for SetDeliveryAddress.
    /// </summary>
    public class SetDeliveryAddress : WPElement
    {


        /// <summary>
        /// Zeichnet das Element
        /// </summary>
        /// <param name="osHTML">HTML-Stream</param>
        /// <returns>true, falls das Element gezeichnet werden kann</returns>
        public override bool bDraw(FastString osHTML)
        {



            string sCaption = "";

            string sLink;

            if ((bReadProps() == false))
                return false;

            string sWPClassButtonExt;

            DynamicObject oProps = this.oProps;

            //Format
            sWPClassButtonExt = oProps.get_sProp("WPFormatButtonExt", "");
            // WPFormatButtonExt takes precedence, and ClassButton is used only when it is empty.
            if (sWPClassButtonExt.bIsNullOrEmpty())
                sWPClassButtonExt = oProps.get_sProp("ClassButton", "");

            sCaption = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "ButtonText");

            sLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID);

            osHTML.bAppend("<form method=\"post\" action=\"" + sLink + "\">");

            osHTML.bAppend("<input type=\"submit\" value=\"" + sCaption + "\"");
            osHTML.bAppend((" id=\"" + (this.sElementName + "\"")));
            if (sWPClassButtonExt.bIsNotNullOrEmpty())
                osHTML.bAppend((" class=\"" + sWPClassButtonExt + "\""));
            osHTML.bAppend(">");

            // The posted address ID is taken from the portal parameter AddressID at draw time.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtAddressID\" value=\"" + Toolfunctions.glGetWebPortalParam(moPortalInfo, "AddressID") + "\" >");

            // txtWebPortalCmd posts this element's ID with the form.
            osHTML.bAppend(("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + (this.mlElementID + ("\" >"))));
            osHTML.bAppend("</form>");

            return true;
        }

        public override bool bExecuteCmd()
        {

            // The properties have to be loaded here as well, since AddressType and TargetPage are
            // read from them.
            if ((this.bReadProps() == false))
                return false;

            int lAddressType;
            int lTargetPage;
            int lAddressID;

            lAddressType = oProps.get_lProp("AddressType", 0);

            // The posted txtAddressID field is converted to an integer with glCInt.
            lAddressID = glCInt(moPortalInfo.oRequest.Form["txtAddressID"]);


            //Vorhandenseins prüfen
            if ((moPortalInfo.oLogInInfo.lRepresentativeID == 0
                 && DataMethods.gbDBExists(moPortalInfo.oClientInfo, "1", "tdDeliveryAddresses",
                     "AddressID=" + glCStr(moPortalInfo.oLogInInfo.lAddressID) +
                     " AND DeliveryAddressID=" + glCStr(lAddressID),
                     PublicEnums.wfEnumDataSources.wfDataSourceClient) == false
                 && lAddressID != moPortalInfo.oLogInInfo.lAddressID))
            {
                // The address is refused only if three things hold. No representative is logged
                // in, no tdDeliveryAddresses row links the login's address to the chosen ID, and
                // the chosen ID is not the login's own address. A refusal records a translated
                // error and still returns true, without setting an address or a target page.
                moPortalInfo.oClientInfo.oErrors.bAdd(
                    Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo,
                        "Die gewählte Adresse kann nicht als Lieferadresse gesetzt werden."));
                return true;
            }

            // AddressType 0 sets the delivery address and 1 sets the payment address. Any other
            // value returns without changing anything.
            if ((lAddressType == 0))
                ShoppingCartFunctions.gbSetDeliveryAddressID(moPortalInfo, lAddressID);
            else
            if ((lAddressType == 1))
                ShoppingCartFunctions.gbSetPaymentAddressID(moPortalInfo, lAddressID);
            else
                return true;

            //Ziel
            lTargetPage = oProps.get_lProp("TargetPage", 0);
            // The target page is switched only after an address was set, and a TargetPage of 0
            // keeps the current page.
            if ((lTargetPage != 0))
                moPortalInfo.lTargetPage = lTargetPage;

            return true;
        }

        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            // A newly inserted element gets "Auswählen" as its default button caption.
            dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "ButtonText", "Auswählen", false);

            return true;

        }

    }
}
