/*
 * Emits an inline script that sets the JavaScript globals msWebPageRoot and msClientID, then
 * registers wfWebPortalTools.js as a header include under that same root. The root is the client's
 * relative web page root unless absolute links are on. In that case it is prefixed by the
 * configured SSL or plain link URL. When that URL is empty, it is replaced by the web root name
 * that SysOptions returns for the protocol and app name.
 */
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using System.Web;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    /// <summary>
    /// Methode zur Erzeugung allgemeiner JS-Funktionen für den lokalen Server
    /// </summary>
    public class ServerMethod : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        /// <summary>
        /// Erzeugt den HTML-Code
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            // The relative root is the default and is kept whenever bUseAbsoluteLinks is false.
            string sServerName = moPortalInfo.oClientInfo.sWebPageRoot;

            if (moPortalInfo.bUseAbsoluteLinks)
            {
                if (moPortalInfo.bSSL)
                {
                    if (moPortalInfo.sLinkURLSSL.bIsNotNullOrEmpty())
                    {
                        sServerName = moPortalInfo.sLinkURLSSL + moPortalInfo.oClientInfo.sWebPageRoot;
                    }
                    else
                    {
                        sServerName = SysOptions.get_sWebRootName(true, moPortalInfo.oClientInfo.sAppName);
                    }
                }
                else if (moPortalInfo.sLinkURL.bIsNotNullOrEmpty())
                {
                    sServerName = moPortalInfo.sLinkURL + moPortalInfo.oClientInfo.sWebPageRoot;
                }
                else
                {
                    sServerName = SysOptions.get_sWebRootName(false, moPortalInfo.oClientInfo.sAppName);
                }
            }

            osHTML.bAppend("<script type=\"text/javascript\">" +
                "msWebPageRoot='" + sServerName + "';" +
                "msClientID='" + moPortalInfo.oClientInfo.sClientID + "';" +
                "</script>" +
                StringFunctions.vbCrLf());

            // Uses the same sServerName as msWebPageRoot, so the script loads from the root the
            // page was told about.
            moPortalInfo.gbAddHeaderScriptInclude(sServerName + "/web/wfWebPortalTools.js");

            // OK
            return true;
        }
    }
}
