/*
 * Serves a portal page request: it resolves the client session, then the portal state, runs any
 * posted command, finds the page ID, and then either redirects or writes the page's HTML. The
 * redirect link is checked only after the command and page lookup have run, so a link set by
 * either of them takes effect before any HTML is drawn.
 */
using System;
using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Main
{
    /// <summary>Code-behind of web.aspx (?Key=Portal/Page.aspx or ?Key=Portal/&amp;PageID=n): session, portal, command, page, HTML.</summary>
    public class WebPage : System.Web.UI.Page
    {
        protected override void OnLoad(EventArgs e)
        {
            string sErrText = "";
            ClientInfo oClientInfo = MainFunctions.goGetClientInfo(Request, Application, Response, ref sErrText);
            if (oClientInfo == null)
            {
                // Without a session the request ends here with 404 and the error text from
                // goGetClientInfo, HTML-encoded before it is written.
                Response.StatusCode = 404;
                Response.Write(HttpUtility.HtmlEncode(sErrText));
                return;
            }
            PortalInfo oPortalInfo = MainFunctions.goGetPortalInfo(oClientInfo, Request, Response);
            MainFunctions.gbExecuteCommand(oPortalInfo);
            int lPageID = MainFunctions.glGetPage(oPortalInfo, Request);
            if (!string.IsNullOrEmpty(oPortalInfo.sRedirectLink))
            {
                // With false the response is not ended inside Redirect, so the explicit return is
                // what keeps the page from being drawn after the redirect.
                Response.Redirect(oPortalInfo.sRedirectLink, false);
                return;
            }
            FastString osHTML = new FastString();
            PageFunctions.bDrawPage(oPortalInfo, lPageID, osHTML);
            Response.Write(osHTML.sString);
        }
    }
}
