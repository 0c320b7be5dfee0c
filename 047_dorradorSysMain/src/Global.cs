using System;
using System.Configuration;
using System.IO;
using System.Web;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// The web application's start (Global.asax): sets the application values that the pages and the SOAP API hand
    /// to each session (AppName, AppPath, DocPath, WebPageRoot) from web.config.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            string sAppPath = HttpRuntime.AppDomainAppPath;
            Application["AppName"] = ConfigurationManager.AppSettings["AppName"];
            Application["AppPath"] = sAppPath;
            Application["DocPath"] = Path.Combine(sAppPath, ConfigurationManager.AppSettings["DocPath"] ?? "docs");
            Application["WebPageRoot"] = ConfigurationManager.AppSettings["WebPageRoot"];
        }
    }
}
