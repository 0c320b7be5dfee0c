/*
 * Draws one of two other elements depending on the visitor's language. The ThenElementID element
 * is drawn when the current language is in LanguageIDs, and the ElseElementID element otherwise.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Tools;
using System;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class LanguageDeflector : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
            {
                return false;
            }

            int lThenID = oProps.get_lProp("ThenElementID", 0);
            int lElseID = oProps.get_lProp("ElseElementID", 0);
            // Wrapping the list in ";" makes the match exact and case-insensitive. For example,
            // "D;E" matches "e" but not "DE".
            string sLanguages = ";" + oProps.get_sProp("LanguageIDs", "") + ";";

            if (sLanguages.ToUpper().Contains(";" + moPortalInfo.sLanguage.ToUpper() + ";"))
            {
                bDrawElement(osHTML, lThenID);
            }
            else
            {
                bDrawElement(osHTML, lElseID);
            }

            return true;
        }

    }
}
