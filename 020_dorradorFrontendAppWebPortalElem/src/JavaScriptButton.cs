/*
 * Renders an HTML button whose onclick runs a script command taken from the element's "Command"
 * text, after gsReplaceWPParams has substituted portal parameters. The caption comes from the
 * "Text" element text, and an optional image inside the button uses a direct path or a path under
 * the portal image folder. A newly inserted element gets a default caption and command from
 * bOnInsertNewElement.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
	public class JavaScriptButton : WPElement
    {
        #region "Standardmethoden"
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            // All classes, paths and sizes below come from the properties, so they must be loaded
            // first.
            if (!this.bReadProps())  return false;
            
            string sLinkCSS, sImageCSS, sText, sCommand, sPath, sDirectPath, sImagePath, sWidth, sHeight, sTitle, sAlt, sLegend;
            
            DynamicObject oProps = this.oProps;
            sLinkCSS = oProps.get_sProp("WPFormatExt");
            // The "...Ext" format property wins; the "Class" property is used only when it is null
            // or empty.
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sLinkCSS)) sLinkCSS = oProps.get_sProp("Class");

            sImageCSS = oProps.get_sProp("WPFormatImgExt");
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sImageCSS)) sImageCSS = oProps.get_sProp("ClassImg");

            sDirectPath = oProps.get_sProp("DirectPath");
            sImagePath = oProps.get_sProp("ImagePath");
            sWidth = oProps.get_sProp("Width");
            sHeight = oProps.get_sProp("Height");
            
            sText = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "Text", false);
            sCommand = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "Command", true);
            sCommand = Toolfunctions.gsReplaceWPParams(moPortalInfo, sCommand);

            // <button type="button" style="widht:200px;height:100px;">Weiter</button>

            osHTML.bAppend("<button type=\"button\" ");
            osHTML.bAppend(" id=\"" + this.sElementName + "\"");
            if (sLinkCSS.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sLinkCSS + "\"");
            // The onclick attribute is written only for a non-empty command, and each double quote
            // in it is preceded by a backslash first.
            if (sCommand.bIsNotNullOrEmpty()) osHTML.bAppend(" onclick=\"" + dorrador.Sys.Tools.StringFunctions.Replace(sCommand, "\"", "\\\"") + "\" ");
            osHTML.bAppend(">");
            osHTML.bAppend(sText);

            // DirectPath is used as given and wins over ImagePath, which is prefixed with the
            // portal image path and a slash; with neither set no img tag is written.
            if (sDirectPath.bIsNotNullOrEmpty()) sPath = sDirectPath;
            else if (sImagePath.bIsNotNullOrEmpty()) sPath = Toolfunctions.gsGetImagePath(this.moPortalInfo, true, false) + "/" + sImagePath;
            else sPath = "";

            if (sPath.bIsNotNullOrEmpty())
            {
                // Alt and title texts are read only when an image will be drawn.
                sLegend = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "AltText");
                sTitle = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "TitleText");
                
                osHTML.bAppend("<img ");
                osHTML.bAppend(" id=\"" + this.sElementName + "_Img\"");
                if (sImageCSS.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sImageCSS + "\"");
                if (sPath.bIsNotNullOrEmpty()) osHTML.bAppend(" src=\"" + sPath + "\"");
                if (sWidth.bIsNotNullOrEmpty()) osHTML.bAppend(" width=\"" + sWidth + "\"");
                if (sHeight.bIsNotNullOrEmpty()) osHTML.bAppend(" height=\"" + sHeight + "\"");
                
                if (sLegend.bIsNotNullOrEmpty()){
                    // Double quotes become &quot; so the text stays inside the attribute value.
                    sLegend = StringFunctions.Replace(sLegend, "\"", "&quot;");
                    osHTML.bAppend(" alt=\"" + sLegend+ "\"");
                }

                if (sTitle.bIsNotNullOrEmpty()) {
                    sTitle = StringFunctions.Replace(sTitle, "\"", "&quot;");
                    osHTML.bAppend(" title=\"" + sTitle + "\"");
                }

                // In XHTML mode the img tag is self-closed.
                if (moPortalInfo.bXHTML) osHTML.bAppend(" /");
                osHTML.bAppend(">" + StringFunctions.vbCrLf());
            }
            osHTML.bAppend("</button>" + StringFunctions.vbCrLf());

            return true;
        }

        /// <summary>
        /// Seeds a new element with the caption "Ausführen" and an alert command, so a freshly
        /// inserted button shows text and does something visible when clicked.
        /// </summary>
        public override bool bOnInsertNewElement(dorrador.Sys.Data.ClientInfo oClientInfo)
        {
            EditTools.gbSetElementTextTrans(oClientInfo, this.mlElementID, "Text", "Ausführen", false);
            EditTools.gbSetElementTextTrans(oClientInfo, this.mlElementID, "Command", "alert('Click!');", true);
            
            return true;
        }

        #endregion
    }
}
