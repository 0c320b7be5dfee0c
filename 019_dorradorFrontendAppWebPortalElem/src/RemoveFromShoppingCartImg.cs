/*
 * Renders an image wrapped in a link that removes the current shopping-cart position, and performs
 * that removal when the command comes back. bDraw builds the link from the current page with a
 * ShoppingCartPosID appendix and this element's ID. It then writes an anchor around an img whose
 * classes, source, size, alt and title come from the element properties and element texts.
 * bExecuteCmd takes the position ID only from the portal parameter, removes the position when the
 * ID is non-zero and applies an optional target page.
 */
using System;
using dorrador.Sys;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    public class RemoveFromShoppingCartImg : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            string sLink;

            string sAltText;
            string sTitleText;
            string sClass;
            string sClassImg;
            string sPath;
            string sImagePath;
            string sWidth;
            string sHeight;
            string sAppendix;

            // Nothing is drawn and false is returned when the properties cannot be read.
            if (!bReadProps()) return false;
            else
            {

                // Einstellungen:
                DynamicObject oProps = this.oProps;
                // For both the anchor class and the image class, the WPFormat...Ext property wins
                // and the plain class property is only the fallback.
                sClass = oProps.get_sProp("WPFormatExt", "");
                if (sClass.bIsNullOrEmpty()) sClass = oProps.get_sProp("Class", "");
                sClassImg = oProps.get_sProp("WPFormatImgExt", "");
                if (sClassImg.bIsNullOrEmpty()) sClassImg = oProps.get_sProp("ClassImg", "");
                sPath = oProps.get_sProp("ImagePath", "");
                sWidth = oProps.get_sProp("Width", "");
                sHeight = oProps.get_sProp("Height", "");
                // ImagePath is relative and is appended to the portal image directory with a
                // slash, e.g. "icons/del.png" becomes "<image dir>/icons/del.png"; an empty
                // ImagePath leaves src out entirely.
                if (sPath.bIsNotNullOrEmpty()) sImagePath = Toolfunctions.gsGetImagePath(moPortalInfo, true, false) + "/" + sPath; else sImagePath = "";
                sAppendix = "ShoppingCartPosID=" + Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartPosID").ToString();
                sLink = Links.gsGetPageLink(this.moPortalInfo, this.moPage.lCurrentPageID, 0, this.oProps.get_bProp("SSL", false), sAppendix, this.lElementID);
                sAltText = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "AltText", false);
                sTitleText = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "TitleText", false);

                // Link HTML:
                osHTML.bAppend("<a ");
                osHTML.bAppend(" id=\"" + this.sElementName + "\"");
                if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");
                if (sLink.bIsNotNullOrEmpty()) osHTML.bAppend(" href=\"" + sLink + "\"");
                osHTML.bAppend(">");

                // Bild HTML:
                osHTML.bAppend("<img ");
                // The image id is the element name plus "Img", which keeps it distinct from the
                // anchor's id.
                osHTML.bAppend(" id=\"" + this.sElementName + "Img\"");
                if (sClassImg.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassImg + "\"");
                if (sImagePath.bIsNotNullOrEmpty()) osHTML.bAppend(" src=\"" + sImagePath + "\"");
                if (sWidth.bIsNotNullOrEmpty()) osHTML.bAppend(" width=\"" + sWidth + "\"");
                if (sHeight.bIsNotNullOrEmpty()) osHTML.bAppend(" height=\"" + sHeight + "\"");
                if (sAltText.bIsNotNullOrEmpty())
                {
                    // Double quotes are turned into &quot; so the translated text cannot close the
                    // alt attribute early.
                    sAltText = StringFunctions.Replace(sAltText, "\"", "&quot;", true);
                    osHTML.bAppend(" alt=\"" + sAltText + "\"");
                }
                if (sTitleText.bIsNotNullOrEmpty())
                {
                    // Same quote escaping as the alt text, so the title attribute cannot be closed
                    // early either.
                    sTitleText = StringFunctions.Replace(sTitleText, "\"", "&quot;", true);
                    osHTML.bAppend(" title=\"" + sTitleText + "\"");
                }
                // In XHTML mode the img tag is written self-closing.
                if (moPortalInfo.bXHTML) osHTML.bAppend(" /");
                osHTML.bAppend(">");

                // Schliesen der Elemente:
                osHTML.bAppend("</a>" + StringFunctions.vbCrLf());

                return true;
            }
        }

        /// <summary>
        /// Unlike the button variant, no form field is read: the position ID comes only from the
        /// portal parameter, and a value of 0 removes nothing.
        /// </summary>
        public override bool bExecuteCmd()
        {
            if (!bReadProps()) return false;
            else
            {
                int lTargetPage;

                // Aktionsdaten holen:
                int lShoppingCartPosID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartPosID"); ;
                //Eine bestimmte Position aus dem Warenkorb entfernen
                if (lShoppingCartPosID != 0) ShopFunctions.gbRemovePos(this.moPortalInfo, lShoppingCartPosID);

                //Ist eine Ziel-Seite angegeben worden?
                lTargetPage = this.oProps.get_lProp("TargetPage", 0);
                // A TargetPage of 0 keeps the current target page.
                if (lTargetPage != 0) this.moPortalInfo.lTargetPage = lTargetPage;

                return true;
            }
        }
    }
}
