using System;
using System.Web;
using System.Web.UI;
using dorrador.Sys.Data;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// serverprocess.aspx?ProcessName=…&amp;Params=…: runs a registered server process in the caller's
    /// session (ClientID from the request or its cookie) through ProcessFunctions.
    /// </summary>
    public class ServerProcessPage : Page
    {
        protected override void OnLoad(EventArgs e)
        {
            string sClientID = Request["ClientID"] ?? Request.Cookies["ClientID"]?.Value;
            ClientInfo oClientInfo = ClientLogin.goGetClientInfo(sClientID, Convert.ToString(Application["AppName"]));
            if (oClientInfo == null)
            {
                Response.StatusCode = 403;
                return;
            }
            string sMsg = "";
            bool bOK = ProcessFunctions.gbRunServerProcess(oClientInfo, Request["ProcessName"], Request["Params"], ref sMsg);
            if (!bOK) Response.StatusCode = 500;
            Response.Write(HttpUtility.HtmlEncode(bOK ? "OK " + sMsg : sMsg));
        }
    }
}
