/*
 * Writes an img tag whose source is a stored document rather than an image file. The DocumentID
 * property is resolved to a portal path by gsGetDocumentPortalPath. With ID 0 no path is looked up
 * and src is left out. Class, size, alt and title are handled as for a plain image: the class
 * prefers WPFormatExt over Class, quotes in the texts are escaped, and empty values are skipped.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class ImgDoc : WPElement
    {

        #region Methods 
        public override bool bDraw(FastString osHTML)
        {
            string sImgClass;
            string sDiskName = "";

            if (!bReadProps())
            {
                // Nothing is written when the properties cannot be read.
                return false;
            }

            int lDokumentID;
            string sAlt, sTitle;
            string sWidth, sHeight;

            DynamicObject oProps = base.oProps;

            sImgClass = oProps.get_sProp("WPFormatExt", "");

            if (sImgClass.bIsNullOrEmpty())
            {
                sImgClass = oProps.get_sProp("Class", "");
            }

            // Bild
            lDokumentID = oProps.get_lProp("DocumentID", 0);

            // Maße
            sWidth = oProps.get_sProp("Width", "");
            sHeight = oProps.get_sProp("Height", "");


            // DiskName
            if (lDokumentID != 0)
            {
                bool bSSL = false;
                bool bUseVirtualPath = true;

                // With absolute links switched on, the path is built with the portal's SSL setting
                // and without the virtual path. Otherwise SSL stays off and the virtual path is
                // used.
                if (moPortalInfo.bUseAbsoluteLinks)
                {
                    bSSL = moPortalInfo.bSSL;
                    bUseVirtualPath = false;
                }

                string sDownLoadPath = "";

                // The returned path becomes the src value written below.
                sDiskName = Toolfunctions.gsGetDocumentPortalPath(moPortalInfo, bSSL, lDokumentID, false, "", ref sDownLoadPath, "", bUseVirtualPath);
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

            if (sDiskName.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" src=\"" + sDiskName + "\"");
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

            // In XHTML mode the empty element is self-closed with " /".
            if (moPortalInfo.bXHTML)
            {
                osHTML.bAppend(" /");
            }

            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            return true;
        }
        #endregion

    }
}
