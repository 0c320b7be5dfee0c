/*
 * Writes a single img tag for the element. The source comes from DirectPath when set, otherwise
 * from ImagePath appended to the portal image folder, and otherwise src is omitted. The class
 * prefers WPFormatExt over Class. Alt and title come from the element's stored texts, width and
 * height from its properties, and each attribute is written only when its value is non-empty.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class Img : WPElement
    {

        #region Methods 
        public override bool bDraw(FastString osHTML)
        {
            // Nothing is written when the properties cannot be read.
            if (!bReadProps())
            {
                return false;
            }

            string sImgClass, sImgPath, sAlt, sTitle;
            string sWidth, sHeight;
            string sDirectPath;
            string sImagePath;

            DynamicObject oProps = base.oProps;

            // Style
            sImgClass = oProps.get_sProp("WPFormatExt", "");

            if (sImgClass.bIsNullOrEmpty())
            {
                sImgClass = oProps.get_sProp("Class", "");
            }

            // Bild
            sDirectPath = oProps.get_sProp("DirectPath", "");
            sImagePath = oProps.get_sProp("ImagePath", "");

            // Maße
            sWidth = oProps.get_sProp("Width", "");
            sHeight = oProps.get_sProp("Height", "");

            if (sDirectPath.bIsNotNullOrEmpty())
            {
                sImgPath = sDirectPath;
            }
            else if (sImagePath.bIsNotNullOrEmpty())
            {
                // For ImagePath "logo.png", the result is the folder returned by gsGetImagePath
                // followed by "/logo.png".
                sImgPath = Toolfunctions.gsGetImagePath(moPortalInfo, true, false) + "/" + sImagePath;
            }
            else
            {
                sImgPath = "";
            }

            // Alternativtext
            sAlt = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "AltText");

            // Title-Text
            sTitle = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TitleText");

            // Erzeuge Bild
            osHTML.bAppend("<img ");

            osHTML.bAppend(" id=\"" + sElementName + "\"");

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
                // Double quotes are turned into &quot; so the text cannot end the attribute early.
                sAlt = StringFunctions.Replace(sAlt, "\"", "&quot;", true);

                osHTML.bAppend(" alt=\"" + sAlt + "\"");
            }

            if (sTitle.bIsNotNullOrEmpty())
            {
                // Hochkommas raus
                sTitle = StringFunctions.Replace(sTitle, "\"", "&quot;", true);

                osHTML.bAppend(" title=\"" + sTitle + "\"");
            }

            if (moPortalInfo.bXHTML)
            {
                // In XHTML mode the empty element must be self-closed, so the tag ends as " />".
                osHTML.bAppend(" /");
            }

            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            return true;
        }
        #endregion

    }
}
