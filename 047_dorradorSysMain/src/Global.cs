using System;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Web;
using dorrador.Sys.Data;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// The web application's start (Global.asax): sets the application values that the pages and the SOAP API hand
    /// to each session (AppName, AppPath, DocPath, WebPageRoot) from web.config, and raises the timer event every
    /// TimerInterval seconds in a session of TimerUser on Database; portal addresses are handed to web.aspx.
    /// </summary>
    public class Global : HttpApplication
    {
        private static Timer moTimer;
        private static int mlTimerBusy;

        protected void Application_Start(object sender, EventArgs e)
        {
            string sAppPath = HttpRuntime.AppDomainAppPath;
            Application["AppName"] = ConfigurationManager.AppSettings["AppName"];
            Application["AppPath"] = sAppPath;
            Application["DocPath"] = Path.Combine(sAppPath, ConfigurationManager.AppSettings["DocPath"] ?? "docs");
            Application["WebPageRoot"] = ConfigurationManager.AppSettings["WebPageRoot"];
            int lSeconds = Convert.ToInt32(ConfigurationManager.AppSettings["TimerInterval"] ?? "60");
            if (lSeconds > 0) moTimer = new Timer(mTimerTick, Application["AppName"], lSeconds * 1000, lSeconds * 1000);
        }

        /// <summary>Portal addresses /web/&lt;Portal&gt;/&lt;Page&gt;.aspx go to web.aspx?Key=&lt;Portal&gt;/&lt;Page&gt;.aspx (with the query string).</summary>
        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            string sPath = Request.Path;
            if (!sPath.StartsWith("/web/", StringComparison.OrdinalIgnoreCase)) return;
            string sQuery = Request.Url.Query.TrimStart('?');
            Context.RewritePath("/web.aspx", "", "Key=" + HttpUtility.UrlEncode(sPath.Substring(5)) + (sQuery.Length > 0 ? "&" + sQuery : ""));
        }

        private static void mTimerTick(object oAppName)
        {
            if (Interlocked.Exchange(ref mlTimerBusy, 1) == 1) return;
            try
            {
                ClientInfo oClientInfo = Tools.goLoginUser(ConfigurationManager.AppSettings["TimerUser"], "", ConfigurationManager.AppSettings["Database"],
                    Convert.ToString(oAppName), 0, DateTime.Today, 0, true);
                if (oClientInfo == null) return;
                SysEvents.gbRaiseTimerEvent(oClientInfo);
                ClientLogin.gbLogoff(oClientInfo);
            }
            finally { mlTimerBusy = 0; }
        }
    }
}
