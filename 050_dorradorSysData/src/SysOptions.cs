using System;
using System.Configuration;

namespace dorrador.Sys.Data
{
    /// <summary>Installation options from the appSettings of web.config: "&lt;AppName&gt;.&lt;Option&gt;", else "&lt;Option&gt;".</summary>
    public static class SysOptions
    {
        public static string get_sOption(string sOption, string sAppName) =>
            (string.IsNullOrEmpty(sAppName) ? null : ConfigurationManager.AppSettings[sAppName + "." + sOption]) ?? ConfigurationManager.AppSettings[sOption] ?? "";

        /// <summary>Host name of the web root, "WebRootNameSSL" for SSL calls when it is set.</summary>
        public static string get_sWebRootName(bool bSSL, string sAppName)
        {
            string s = bSSL ? get_sOption("WebRootNameSSL", sAppName) : "";
            return s.Length > 0 ? s : get_sOption("WebRootName", sAppName);
        }

        /// <summary>Option "Inhouse" (-1/true): an in-house installation rather than a hosted one.</summary>
        public static bool get_bInhouse(string sAppName) => get_sOption("Inhouse", sAppName) is string s && (s == "-1" || s.Equals("true", StringComparison.OrdinalIgnoreCase));
    }
}
