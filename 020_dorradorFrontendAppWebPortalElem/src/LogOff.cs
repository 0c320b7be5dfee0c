/*
 * Renders a one-button form that posts back to the current page, and on the resulting command logs
 * the user out and clears the saved login cookie. bDraw and bExecuteCmd are linked through the
 * hidden txtWebPortalCmd field, which carries mlElementID so the post is routed back to this
 * element.
 */
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    public class LogOff: WPElement {
        public override bool bDraw(FastString osHTML)
        {
            string sClass;
            string sPageLink;
            string sText;
            
            if (!bReadProps()) return false;
            //----- Element zeichnen


            // Style Class holen
            sClass = oProps.get_sProp("WPFormatButtonExt", "");
            // The extended button format wins over the plain ClassButton property; with neither
            // set, no class attribute is written.
            if (sClass.bIsNullOrEmpty()) sClass = oProps.get_sProp("ClassButton", "");


            // Link auf die aktuelle Seite aufbauen
            sPageLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID);
            // Drucken eins Formulars
            osHTML.bAppend("<form method=\"post\" action=\"" + sPageLink + "\">");

            sText = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "CmdLogoff");
            // With no "CmdLogoff" element text configured, the German default label is translated
            // for the portal language.
            if (sText.bIsNullOrEmpty()) sText = dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Abmelden", moPortalInfo.sLanguage);
            osHTML.bAppend("<input type=\"submit\" value=\"" + sText + "\"");            
            osHTML.bAppend(" id=\"" + this.sElementName + "\"");
            if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");
            osHTML.bAppend(">");
            // Hidden-Feld für WebPortalParameter
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + this.mlElementID + "\" >");

            // Formular abschließen
            osHTML.bAppend("</form>");

            
            return true;


        }
        public override bool bExecuteCmd()
        {
            if (!this.bReadProps()) return false;


            // Logout durchführen
            if (LogInFunctions.gbLogout(this.moPortalInfo))
            {
                // The target page changes only after a successful logout and only when
                // TargetPageLogoff is non-zero; otherwise the portal's current target stays.
                if (this.oProps.get_lProp("TargetPageLogoff", 0) != 0) this.moPortalInfo.lTargetPage = this.oProps.get_lProp("TargetPageLogoff", 0);                            
            }


            // Login-Daten zurücksetzen
            Toolfunctions.gbSaveLoginParamsCookie(this.moPortalInfo, "", "", 0);

            // The login cookie is overwritten with empty values whether or not gbLogout succeeded,
            // and the command always reports success.
            return true;


        }
    }
}
