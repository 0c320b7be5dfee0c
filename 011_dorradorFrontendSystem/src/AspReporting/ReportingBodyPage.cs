using System;
using System.Web.UI;
using dorrador.Sys.Data;

namespace dorrador.FrontendSystem.AspReporting
{
    /// <summary>
    /// ReportingBody.aspx: the report page (frmReportBody posts txtReportParam, txtReportPage, txtReportTask,
    /// txtReportAssembly and ClientID); restores the caller's session and hands the request to MainReporting.
    /// </summary>
    public class ReportingBodyPage : Page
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
            MainReporting.gbWriteAspReport(oClientInfo, sClientID, Request, Response);
        }
    }
}
