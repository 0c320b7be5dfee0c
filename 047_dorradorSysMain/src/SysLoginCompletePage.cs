/*
 * Completes a login on the server side: the page restores the session named by the ClientID
 * request value and lets SysLogin handlers vet it. It then either ends the session and shows an
 * error page, or answers with the user and the ClientID.
 */
using System;
using System.Web;
using System.Web.UI;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// SysLoginComplete.aspx: restores the session of login.aspx and raises SysLogin/LoginCompleteCheckData
    /// with the request; a handler that sets Cancel ends the session, else the ClientID is kept as a cookie.
    /// </summary>
    public class SysLoginCompletePage : Page
    {
        protected override void OnLoad(EventArgs e)
        {
            ClientInfo oClientInfo = ClientLogin.goGetClientInfo(Request["ClientID"], Convert.ToString(Application["AppName"]));
            // An unknown ClientID, or one stored for another AppName, gives null. The false flag
            // lets the response continue, so the return is what stops the page.
            if (oClientInfo == null)
            {
                Response.Redirect("login.aspx", false);
                return;
            }
            string sMsg = "";
            DynamicObject oParams = new DynamicObject();
            oParams.set_Prop("Request", Request);
            // Handlers answer through oParams: Cancel stops the login, and Message is shown after
            // the user name on success.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SysLogin", "LoginCompleteCheckData", "", oParams, ref sMsg);
            if (oParams.get_bProp("Cancel"))
            {
                // The error text is read before gbLogoff ends the session that this object
                // describes.
                string sError = oClientInfo.oErrors.sErrText();
                ClientLogin.gbLogoff(oClientInfo);
                Response.Write("<html><body><p>" + HttpUtility.HtmlEncode(sError) + "</p><a href=\"login.aspx\">Login</a></body></html>");
                return;
            }
            Response.Cookies.Add(new HttpCookie("ClientID", oClientInfo.sClientID) { HttpOnly = true });
            Response.Write("<html><body><p>" + HttpUtility.HtmlEncode(oClientInfo.oClientProperties.sCurrentUser + " " + oParams.get_sProp("Message")) +
                "</p><p id=\"ClientID\">" + oClientInfo.sClientID + "</p></body></html>");
        }
    }
}
