using System;
using System.Web.UI;
using dorrador.Sys.Data;

namespace dorrador.FrontendSystem.AspTools
{
    /// <summary>
    /// WorkplaceInfoData.aspx: server calls of the workplace page (gsCallServerMethod). Cmd=SetWorkplacePageDefault
    /// answers -1/0, Cmd=SetWorkplacePageCustom the LayoutID of the user's own copy of the page.
    /// </summary>
    public class WorkplaceInfoDataPage : Page
    {
        protected override void OnLoad(EventArgs e)
        {
            ClientInfo oClientInfo = ClientLogin.goGetClientInfo(Request["ClientID"] ?? Request.Cookies["ClientID"]?.Value, Convert.ToString(Application["AppName"]));
            if (oClientInfo == null) { Response.StatusCode = 403; return; }
            string sPage = Request["PageName"] ?? "";
            switch (Request["Cmd"])
            {
                case "SetWorkplacePageDefault": Response.Write(AspWorkplace.gbSetWorkplacePageDefault(oClientInfo, sPage) ? "-1" : "0"); break;
                case "SetWorkplacePageCustom": Response.Write(AspWorkplace.glSetWorkplacePageCustom(oClientInfo, sPage).ToString()); break;
                default: Response.StatusCode = 400; break;
            }
        }
    }
}
