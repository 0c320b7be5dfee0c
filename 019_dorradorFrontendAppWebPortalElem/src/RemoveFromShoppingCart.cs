/*
 * Renders a control that removes one shopping-cart position and handles the command it sends back.
 * In link mode, bDraw emits a plain link whose query appendix carries ShoppingCartPosID and whose
 * link includes this element's ID. Otherwise it emits a small POST form with the position ID in
 * txtShoppingCartPosID and the element ID in txtWebPortalCmd. bExecuteCmd later reads the position
 * ID from either source, removes that position and optionally sets the target page.
 * bOnInsertNewElement seeds the button text for newly inserted elements.
 */
using dorrador.Sys;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    public class RemoveFromShoppingCart : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        /// <summary>
        /// Returns false without output when the element properties cannot be read; otherwise
        /// appends the markup to osHTML and returns true.
        /// </summary>
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            if (! bReadProps()) return false;
            else
            {
                string sLink;
                string sText;
                string sClass;
                bool bLinkMode;
                dorrador.Sys.Tools.DynamicObject oProps = this.oProps;
                // The extended format property takes precedence and ClassButton is only the
                // fallback; with both empty, no class attribute is written.
                sClass = oProps.get_sProp("WPFormatButtonExt", "");
                if ( sClass.bIsNullOrEmpty()) sClass = oProps.get_sProp("ClassButton","");
                bLinkMode = oProps.get_bProp("LinkMode", false);
                sText = Toolfunctions.gsGetElementText( moPortalInfo, mlElementID, "RemoveText", false); // Text aus der Übersetzungstabelle

                if (bLinkMode)
                {
                    //Hier wird ein Link generiert
                    string sAppendix = "ShoppingCartPosID=" + Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartPosID").ToString();
                    // The position ID comes from the current web-portal parameter, so the link
                    // targets whichever position is current while this element draws; a value of 0
                    // still produces a link, but bExecuteCmd then removes nothing.
                    sLink = Links.gsGetPageLink(this.moPortalInfo, this.moPage.lCurrentPageID, 0, this.oProps.get_bProp("SSL", false), sAppendix, this.lElementID);
                    osHTML.bAppend("<a href=\"" + sLink + "\" ");
                    osHTML.bAppend(" id=\"" + this.sElementName + "\"");
                    if (sClass.bIsNotNullOrEmpty())
                        osHTML.bAppend(" class=\"" + sClass + "\"");
                    osHTML.bAppend(">");
                    osHTML.bAppend(sText);
                    osHTML.bAppend("</a>");
                }
                else
                {
                    // Es wird ein Button generiert
                    sLink = Links.gsGetPageLink(this.moPortalInfo, this.moPage.lCurrentPageID, 0, this.oProps.get_bProp("SSL", false));
                    // The form posts back to the current page, and the hidden txtWebPortalCmd
                    // holding this element's ID is what routes the post to bExecuteCmd.
                    osHTML.bAppend("<form method=\"post\" action=\"" + sLink + "\">");
                    osHTML.bAppend("<input type=\"submit\" value=\"" + sText + "\"");
                    osHTML.bAppend(" id=\"" + this.sElementName + "\"");
                    if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");
                    osHTML.bAppend(">");
                    // Nun die Informationen
                    osHTML.bAppend("<input type=\"hidden\" name=\"txtShoppingCartPosID\" value=\"" + Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartPosID").ToString() + "\" >");
                    osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + this.mlElementID.ToString() + "\" >");
                    osHTML.bAppend("</form>");
                }
                return true;
            }
        }

        public override bool bExecuteCmd()
        {
            if (!bReadProps()) return false;
            else
            {
                int lTargetPage;

                // Aktionsdaten holen:
                int lShoppingCartPosID = dorrador.Sys.Tools.DataTypeFunctions.glCInt(moPortalInfo.oRequest.Form["txtShoppingCartPosID"]);
                if (lShoppingCartPosID == 0)
                    lShoppingCartPosID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartPosID");
                //Eine bestimmte Position aus dem Warenkorb entfernen
                if (lShoppingCartPosID != 0) ShopFunctions.gbRemovePos(this.moPortalInfo, lShoppingCartPosID);

                //Ist eine Ziel-Seite angegeben worden?
                lTargetPage = this.oProps.get_lProp("TargetPage", 0);
                // A TargetPage of 0 leaves the portal's target page unchanged.
                if (lTargetPage != 0) this.moPortalInfo.lTargetPage = lTargetPage;

                return true;
            }
        }
        /// <summary>
        /// Writes the default text "x" into the RemoveText translation so a freshly inserted
        /// element has a visible label; always returns true.
        /// </summary>
        public override bool bOnInsertNewElement(dorrador.Sys.Data.ClientInfo oClientInfo)
        {
            //Voreinstellung einer Übersetzung
            BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "RemoveText", "x", false);
            return true;
        }    
  
    }
}
