/*
 * Writes the element's stored text inside one HTML tag (P by default) with the element's id and
 * optional class, turning line breaks into `<br>` tags. In editorial mode it also adds the editor
 * command to the opening tag and can show a translated placeholder for empty text.
 * bOnInsertNewElement gives a newly inserted element its starting text.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.Sys.Main;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    /// <summary>
    /// Webelement: Paragraph (Textabsatz)
    /// </summary>
    public class Paragraph : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps()) { return false; }
            string HTMLTag;
            string sFormat;
            DynamicObject oProps = base.oProps;
            HTMLTag = oProps.get_sProp("HTMLTag", "");
            // The same tag name closes the element, so an empty HTMLTag property yields
            // `<P>`…`</P>`.
            if (string.IsNullOrEmpty(HTMLTag)) { HTMLTag = "P"; }
            sFormat = oProps.get_sProp("WPFormatExt", "");
            if (sFormat.bIsNullOrEmpty()) { sFormat = oProps.get_sProp("Class", ""); }
            string sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text");
            osHTML.bAppend("<" + HTMLTag);
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (sFormat.bIsNotNullOrEmpty()) { osHTML.bAppend(" class=\"" + sFormat + "\""); }
            if (moPortalInfo.bTextEditorialMode)
            {
                // The editor command is appended before the closing ">", so it lands inside the
                // opening tag.
                osHTML.bAppend(Toolfunctions.gsGetEditorialEditorCmd(moPortalInfo, base.lElementID, "Text"));

                // Anzeige im Editorial Mode wenn kein Text erfasst ist
                var lShowEmpty = ClientValues.glGetClientValue(moPortalInfo.oClientInfo, "WebportalEditorialModeShowEmpty");
                // Only a client value of exactly -1 turns on the placeholder, and it replaces only
                // empty text.
                var bShowEmpty = lShowEmpty == -1;
                if (string.IsNullOrEmpty(sText) && bShowEmpty == true)
                {
                    var sNewText = "{ " + Dictionary.gsTranslate(moPortalInfo.oClientInfo, "leerer Text") + " }";
                    sText = sNewText;
                }
            }
            osHTML.bAppend(">");

            //Der <br /> - Tag ist in XHTML nötig
            if (moPortalInfo.bXHTML)
                sText = StringFunctions.Replace(sText, StringFunctions.vbCrLf(), "<br />", true);
            else
                sText = StringFunctions.Replace(sText, StringFunctions.vbCrLf(), "<br>", true);

            osHTML.bAppend(sText);
            osHTML.bAppend("</" + HTMLTag + ">" + StringFunctions.vbCrLf());
            return true;
        }

        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            // Stores the default starting text for the new element's Text field.
            EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "Text", "Neuer Textabsatz", true);
            return true;
        }
    }
}
