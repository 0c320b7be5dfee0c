using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using System.Web;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    /// <summary>
    /// Merkt die aktuelle Seite als Zielseite nach einem erfolgreichen Login
    /// </summary>
    public class SetLoginSucesPage : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        /// <summary>
        /// Erzeugt den HTML-Code
        /// </summary>
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            // letzte Seite vor dem Login Aufruf merken
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "LoginSucessPage", moPage.lCurrentPageID);

            // The element writes no HTML; it only stores the current page ID under
            // "LoginSucessPage" as the target after login.
            return true;
        }
    }
}
