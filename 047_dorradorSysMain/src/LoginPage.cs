/*
 * Serves the login form and handles its POST. The submitted user, password and database go to the
 * login check, with the configured database used when the field is empty, and a failed login shows
 * the form again with the HTML-encoded error. After a successful login the Login and
 * AdditionalLoginMethod before events are raised. When no handler supplied AddHTML the browser
 * goes to SysLoginComplete.aspx with the session's ClientID; otherwise a page with the handlers'
 * fields is written, and its OK button leads there.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.UI;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// login.aspx: logs a user in (Tools.goLoginUserErrCheck), raises SysLogin/Login and asks the
    /// SysLogin/AdditionalLoginMethod handlers for further fields (AddHTML, AddInclude); the login is
    /// finished by SysLoginComplete.aspx.
    /// </summary>
    public class LoginPage : Page
    {
        protected override void OnLoad(EventArgs e)
        {
            string sAppName = Convert.ToString(Application["AppName"]);
            string sError = "";
            if (Request.HttpMethod == "POST")
            {
                string sDatabase = Request.Form["Database"].bIsNullOrEmpty() ? ConfigurationManager.AppSettings["Database"] : Request.Form["Database"];
                ClientInfo oClientInfo = Tools.goLoginUserErrCheck(Request.Form["User"], Request.Form["Password"], sDatabase, sAppName, ref sError);
                if (oClientInfo != null)
                {
                    string sMsg = "";
                    DynamicObject oParams = new DynamicObject();
                    SysEvents.gbRaiseBeforeEvent(oClientInfo, "SysLogin", "Login", "", ref sMsg);
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SysLogin", "AdditionalLoginMethod", "", oParams, ref sMsg);
                    // The ClientID is URL-encoded because it travels in a query string.
                    string sComplete = "?ClientID=" + HttpUtility.UrlEncode(oClientInfo.sClientID);
                    if (oParams.get_sProp("AddHTML").bIsNullOrEmpty())
                    {
                        // Redirect with endResponse false does not end the request, so the return
                        // is needed to keep the login form from being written after it.
                        Response.Redirect("SysLoginComplete.aspx" + sComplete, false);
                        return;
                    }
                    // The page runs mOnEventLoad when loaded, and its OK button navigates to what
                    // msOnEventOkClick returns for the completion query.
                    Response.Write("<html><head>" + oParams.get_sProp("AddInclude") + "</head><body onload=\"mOnEventLoad()\"><table>" +
                        oParams.get_sProp("AddHTML") + "</table><button onclick=\"location.href=msOnEventOkClick('" + sComplete +
                        "')\">OK</button></body></html>");
                    return;
                }
            }
            Response.Write("<html><body><form method=\"post\" action=\"login.aspx\">" +
                (sError.bIsNullOrEmpty() ? "" : "<p>" + HttpUtility.HtmlEncode(sError) + "</p>") +
                "<input name=\"User\"><input name=\"Password\" type=\"password\"><input name=\"Database\" placeholder=\"" +
                HttpUtility.HtmlAttributeEncode(ConfigurationManager.AppSettings["Database"]) + "\"><input type=\"submit\"></form></body></html>");
        }
    }
}
