/*
 * Renders a container tag, a div unless the HTMLTag property names another tag, that holds the
 * element's child elements, optionally wrapped in an anchor to a linked page. Its style attribute
 * combines a designer border in edit mode with the ElemStyle short text after web portal
 * parameters in it are replaced. The TagText short text is inserted into the opening tag as is.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class PosField : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            // Div-Tag

            string sFormat, sFormatLink;
            string sStyle = "";
            string sAdditionalStyle = "";

            int lLinkPageID;
            string sLink = string.Empty;
            string sHTMLTag = string.Empty;

            if (!bReadProps()) return false;

            lLinkPageID = oProps.get_lProp("LinkPageID", 0);

            sFormat = oProps.get_sProp("WPFormatExt", "");
            if (sFormat.bIsNullOrEmpty())
                sFormat = oProps.get_sProp("Class", "");

            sFormatLink = oProps.get_sProp("WPFormatLinkExt", "");
            if (string.IsNullOrEmpty(sFormatLink))
                sFormatLink = oProps.get_sProp("ClassLink", "");

            sHTMLTag = oProps.get_sProp("HTMLTag", "");
            if (sHTMLTag.bIsNullOrEmpty()) sHTMLTag = "div";


            // Only positive page IDs produce a link. The anchor is opened before and closed after
            // the container, so it wraps the whole block.
            if (lLinkPageID > 0) sLink = Links.gsGetPageLink(moPortalInfo, lLinkPageID);

            if (!string.IsNullOrEmpty(sLink)) osHTML.bAppend("<a href=\"" + sLink + "\" " + (string.IsNullOrEmpty(sFormatLink) ? "" : " class=\"" + sFormatLink + "\" ") + " >");

            osHTML.bAppend($"<{sHTMLTag}");

            osHTML.bAppend($" id=\"{sElementName}\"");

            if (moPortalInfo.bInEditMode)
            {
                // The dotted border is added first, so declarations from ElemStyle follow it in
                // the style attribute.
                if (GeneralProperties.gbGetGeneralProperty(moPortalInfo.oClientInfo, "WebportalDesignerShowPosBorder"))
                    sAdditionalStyle += "border:1px dotted black;";
            }

            // Get style information and properties from the element's text field
            sStyle = gsGetShortText("ElemStyle");
            if (sStyle.bIsNotNullOrEmpty())
            {
                // WP Parameters are replaced first
                sStyle = Toolfunctions.gsReplaceWPParams(moPortalInfo, sStyle);

                sAdditionalStyle += sStyle;
            }

            if (sFormat.bIsNotNullOrEmpty())
                osHTML.bAppend($" class=\"{sFormat}\"");

            if (sAdditionalStyle.bIsNotNullOrEmpty())
                osHTML.bAppend($" style=\"{sAdditionalStyle}\" ");

            // TagText is placed after class and style, but before the closing bracket of the
            // opening tag.
            osHTML.bAppend(gsGetShortText("TagText"));

            osHTML.bAppend($">{StringFunctions.vbCrLf()}");

            // Children are drawn between the opening and closing tags, so they nest inside this
            // container.
            bDrawChildElements(osHTML);

            osHTML.bAppend($"</{sHTMLTag}>{StringFunctions.vbCrLf()}");

            if (!string.IsNullOrEmpty(sLink)) osHTML.bAppend("</a>");

            return true;
        }

    }
}
