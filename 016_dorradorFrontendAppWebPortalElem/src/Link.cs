/*
 * Writes an anchor whose content is the stored text followed by the child elements. The target is
 * the Link property unless PageID is set, in which case a page link is built. When the target is
 * the page being drawn, the active class replaces the normal one. A "#" anchor, alt and title
 * texts and the raw TagText complete the opening tag. A newly created element gets a translated
 * default text.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class Link : WPElement
    {

        #region Methods 

        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
            {
                return false;
            }

            string sClass, sClassActive, sAnchor, sLink, sAltText, sTitleText;
            int lPageID, lCatalogID;
            bool bNewWindow;

            bool bClearCatalog;

            DynamicObject oProps = base.oProps;

            // Class
            sClass = oProps.get_sProp("WPFormatExt", "");

            if (sClass.bIsNullOrEmpty())
            {
                sClass = oProps.get_sProp("Class", "");
            }

            sClassActive = oProps.get_sProp("WPFormatActiveExt", "");

            if (sClassActive.bIsNullOrEmpty())
            {
                sClassActive = oProps.get_sProp("ClassActive", "");
            }

            // Zielseite
            lPageID = oProps.get_lProp("PageID", 0);
            sLink = oProps.get_sProp("Link", "");
            sAnchor = oProps.get_sProp("Anchor", "");
            bNewWindow = oProps.get_bProp("NewWindow", false);

            // Catalog
            lCatalogID = oProps.get_lProp("CatalogID", 0);
            bClearCatalog = oProps.get_bProp("ClearCatalog", false);

            // Informationstexte
            sAltText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "AltText");
            sTitleText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TitleText");

            // ClearCatalog takes precedence over a catalog ID, and only a catalog ID above 0 is
            // passed to the link builder.
            if (lPageID != 0)
            {
                if (bClearCatalog)
                {
                    sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, "CurrentCatalogID=0");
                }
                else if (lCatalogID > 0)
                {
                    sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, string.Empty, 0, 0, lCatalogID);
                }
                else
                {
                    sLink = Links.gsGetPageLink(moPortalInfo, lPageID);
                }

                // A match with the current page marks the link to the page being shown. If no
                // active class is set, the normal class stays.
                if (lPageID == moPage.lCurrentPageID)
                {
                    if (!string.IsNullOrEmpty(sClassActive))
                    {
                        sClass = sClassActive;
                    }
                }
            }

            // do we have an anchor?
            if (StringFunctions.Left(sAnchor, 1) == "#")
            {
                sLink = sLink + sAnchor;
            }

            // Erzeuge Link
            osHTML.bAppend("<a ");
            osHTML.bAppend("id=\"" + sElementName + "\" ");

            if (sClass.bIsNotNullOrEmpty())
            {
                osHTML.bAppend("class=\"" + sClass + "\" ");
            }

            if (sLink.bIsNotNullOrEmpty())
            {
                osHTML.bAppend("href=\"" + sLink + "\" ");
            }

            if (bNewWindow)
            {
                osHTML.bAppend("target=\"_blank\" ");
            }

            if (sAltText.bIsNotNullOrEmpty())
            {
                // Hochkommas raus
                sAltText = StringFunctions.Replace(sAltText, "\"", "&quot;", true);
                osHTML.bAppend(" alt=\"" + sAltText + "\"");
            }

            if (sTitleText.bIsNotNullOrEmpty())
            {
                // Hochkommas raus
                sTitleText = StringFunctions.Replace(sTitleText, "\"", "&quot;", true);
                osHTML.bAppend(" title=\"" + sTitleText + "\"");
            }

            // TagText is written as is inside the opening tag, after the other attributes and
            // before its closing ">".
            osHTML.bAppend(Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TagText"));
            osHTML.bAppend(" >");

            // The link content is the stored Text followed by any child elements, all placed
            // before "</a>".
            osHTML.bAppend(Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text"));

            bDrawChildElements(osHTML);

            osHTML.bAppend("</a>" + StringFunctions.vbCrLf());

            return true;
        }

        /// <summary>
        /// When the element is created, its Text is set through the translation helper with "Link"
        /// as the default.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "Text", "Link");

            return true;
        }

        #endregion
    }
}
