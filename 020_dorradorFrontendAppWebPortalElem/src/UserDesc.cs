/*
 * Renders a label whose text depends on whether a user is logged in. A logged-in user sees the
 * TextLogin element text with $1 replaced by the user description; otherwise the TextNoLogin text
 * is shown. A newly inserted element receives the translated default TextLogin "Willkommen $1",
 * and only that text is preset.
 */
using System;

using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using System.Web;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    /// <summary>
    /// Zeigt die Nachricht an ob ein Anwender angemeldet ist
    /// </summary>
    public class UserDesc : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        /// <summary>
        /// Erzeugt den HTML-Code
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
            {
                return false;
            }

            string sClass;
            string sText;

            DynamicObject oProps;
            oProps = oProps = this.oProps;

            // WPFormatExt wins over Class; when both are empty, no class attribute is written.
            sClass = oProps.get_sProp("WPFormatExt", "");

            if (sClass.bIsNullOrEmpty())
            {
                sClass = oProps.get_sProp("Class", "");
            }

            osHTML.bAppend("<" + moPortalInfo.sLabelTag);
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");
            osHTML.bAppend(">");

            if (moPortalInfo.oLogInInfo.bLoggedIn)
            {
                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TextLogin");
                // Example: TextLogin "Willkommen $1" renders the welcome word followed by the
                // string that gsGetUserDesc returns.
                sText = StringFunctions.Replace(sText, "$1", Toolfunctions.gsGetUserDesc(moPortalInfo), true);
            }
            else
            {
                // Anonymous visitors see TextNoLogin unchanged; no placeholder is replaced.
                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TextNoLogin");
            }

            osHTML.bAppend(sText);
            osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());

            // OK
            return true;
        }

        /// <summary>
        /// Wird ausgeführt wenn die Elemnet mittel Drag and Drop erzeugt wird
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            // Sets the default TextLogin through the translating text setter, leaving $1 to be
            // filled with the user description.
            EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "TextLogin", "Willkommen $1", false);
            return true;
        }
    }
}
