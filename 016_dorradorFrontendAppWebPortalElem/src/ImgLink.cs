/*
 * Writes an anchor that wraps an image, optionally with an image swap on mouse-over. The target is
 * the Link property unless PageID is set, in which case a page link is built, optionally with a
 * catalog, and a "#" anchor may be appended. The anchor's class prefers WPFormatExt over Class,
 * and the image's class prefers WPFormatImgExt over ClassImg. The normal and mouse-over image
 * paths are each resolved the same way, and each is empty when neither source is set.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class ImgLink : WPElement
    {

        #region Methods 
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
            {
                return false;
            }

            string sClass, sImgClass, sImgMouseOverPath, sImgPath, sLink, sAlt, sTitle, sAnchor;
            string sWidth, sHeight;
            bool bNewWindow;
            string sDirectPath, sDirectPathMO;
            string sImagePath, sImagePathMO;
            int lPageID, lCatalogID;
            bool bClearCatalog;

            DynamicObject oProps = base.oProps;

            // Style
            sClass = oProps.get_sProp("WPFormatExt", "");

            if (sClass.bIsNullOrEmpty())
            {
                sClass = oProps.get_sProp("Class", "");
            }

            // Link
            lPageID = oProps.get_lProp("PageID", 0);
            sLink = oProps.get_sProp("Link", "");
            sAnchor = oProps.get_sProp("Anchor", "");
            bNewWindow = oProps.get_bProp("NewWindow", false);

            // Bild
            sImgClass = oProps.get_sProp("WPFormatImgExt", "");

            if (sImgClass.bIsNullOrEmpty())
            {
                sImgClass = oProps.get_sProp("ClassImg", "");
            }
            sDirectPath = oProps.get_sProp("DirectPath", "");
            sImagePath = oProps.get_sProp("ImagePath", "");

            // Maße
            sWidth = oProps.get_sProp("Width", "");
            sHeight = oProps.get_sProp("Height", "");

            //MouseOver-Bild
            sDirectPathMO = oProps.get_sProp("DirectPathMO", "");
            sImagePathMO = oProps.get_sProp("ImagePathMO", "");

            //Catalog
            lCatalogID = oProps.get_lProp("CatalogID", 0);
            bClearCatalog = oProps.get_bProp("ClearCatalog", false);

            // Bild-Origin
            if (sDirectPath.bIsNotNullOrEmpty())
            {
                sImgPath = sDirectPath;
            }
            else if (sImagePath.bIsNotNullOrEmpty())
            {
                sImgPath = Toolfunctions.gsGetImagePath(moPortalInfo, true, false) + "/" + sImagePath;
            }
            else
            {
                sImgPath = "";
            }

            // Bild-Mouse-Over
            if (sDirectPathMO.bIsNotNullOrEmpty())
            {
                sImgMouseOverPath = sDirectPathMO;
            }
            else if (sImagePathMO.bIsNotNullOrEmpty())
            {
                sImgMouseOverPath = Toolfunctions.gsGetImagePath(moPortalInfo, true, false) + "/" + sImagePathMO;
            }
            else
            {
                sImgMouseOverPath = "";
            }

            // Alternativtext
            sAlt = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "AltText");
            // Title-Text
            sTitle = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TitleText");

            // Link-Text
            if (lPageID != 0)
            {
                string sAddParams = string.Empty;

                if(bClearCatalog)
                {
                    sAddParams = "CurrentCatalogID=0";
                    lCatalogID = 0;
                }

                sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, sAddParams, 0, 0, lCatalogID);
            }

            // do we have an anchor?
            if (StringFunctions.Left(sAnchor, 1) == "#")
            {
                sLink = sLink + sAnchor;
            }

            // Erzeuge Link
            osHTML.bAppend("<a ");

            osHTML.bAppend(" id=\"" + sElementName + "\"");

            if (sClass.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" class=\"" + sClass + "\"");
            }

            // Erzeuge Link
            if (sLink.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" href=\"" + sLink + "\"");
            }

            // With NewWindow set, the link gets target="_blank".
            if (bNewWindow)
                osHTML.bAppend(" target=\"_blank\" ");

            osHTML.bAppend(">");

            // Erzeuge Bild

            osHTML.bAppend("<img ");

            // The image id is the element name plus "_IMG", e.g. "Banner_IMG", so it differs from
            // the anchor's id.
            osHTML.bAppend(" id=\"" + sElementName + "_IMG\"");

            if (sImgClass.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" class=\"" + sImgClass + "\"");
            }

            if (sImgPath.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" src=\"" + sImgPath + "\"");
            }

            if (sWidth.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" width=\"" + sWidth + "\"");
            }

            if (sHeight.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" height=\"" + sHeight + "\"");
            }

            if (sAlt.bIsNotNullOrEmpty())
            {
                // Hochkommas raus
                sAlt = StringFunctions.Replace(sAlt, "\"", "&quot;", true);

                osHTML.bAppend(" alt=\"" + sAlt + "\"");
            }

            if (sTitle.bIsNotNullOrEmpty())
            {
                // Hochkommas raus
                sTitle = StringFunctions.Replace(sTitle, "\"", "&quot;", true);

                osHTML.bAppend(" title=\"" + sTitle + "\"");
            }

            // MouseOver-Bild und Funktion
            if (sImgMouseOverPath.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" onmouseover=\"this.src='" + sImgMouseOverPath + "'\" onmouseout = \"this.src='" + sImgPath + "'\" ");
            }

            if (moPortalInfo.bXHTML)
            {
                osHTML.bAppend(" /");
            }

            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            // The anchor is closed right after the image, so the image is the link's only content.
            osHTML.bAppend("</a>" + StringFunctions.vbCrLf());

            return true;
        }
        #endregion

    }
}
