/*
 * Renders the element's "Text" entry inside a div with the element name as id and an optional
 * format class, optionally wrapped in an inner tag named by HTMLTag. Only in editorial mode and
 * without an inner tag does the div carry an editor command, and an empty text can then be shown
 * as a translated placeholder.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using System.Collections.Generic;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class PosText : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            string sFormat;
            string sText;
            string sHTMLTag;


            if (!bReadProps()) return false;

            DynamicObject oProps = base.oProps;

            sHTMLTag = oProps.get_sProp("HTMLTag", "");

            sFormat = oProps.get_sProp("WPFormatExt", "");
            if (sFormat.bIsNullOrEmpty())
                sFormat = oProps.get_sProp("Class", "");

            sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text");

            osHTML.bAppend("<div");
            osHTML.bAppend(" maxlength=\"255\" ");

            osHTML.bAppend($" id=\"{sElementName}\"");

            // When an inner tag is set, no editor command or placeholder is added, even in
            // editorial mode.
            if (string.IsNullOrEmpty(sHTMLTag) && moPortalInfo.bTextEditorialMode)
            {
                osHTML.bAppend(Toolfunctions.gsGetEditorialEditorCmd(moPortalInfo, lElementID, "Text"));
                // Highlight empty texts
                if (string.IsNullOrEmpty(sText) && ClientValues.glGetClientValue(moPortalInfo.oClientInfo, "WebportalEditorialModeShowEmpty") == -1)
                    sText = "{ " + Dictionary.gsTranslate(moPortalInfo.oClientInfo, "leerer Text") + " }";
            }


            if (sFormat.bIsNotNullOrEmpty())
                osHTML.bAppend($" class=\"{sFormat}\"");

            osHTML.bAppend($">{StringFunctions.vbCrLf()}");

            // The inner tag is opened and closed only around the text, inside the div.
            if (!string.IsNullOrEmpty(sHTMLTag)) osHTML.bAppend($"<{sHTMLTag}>");
            osHTML.bAppend(sText);
            if (!string.IsNullOrEmpty(sHTMLTag)) osHTML.bAppend($"</{sHTMLTag}>");

            osHTML.bAppend($"</div>{StringFunctions.vbCrLf()}");


            return true;


        }
    }
}
