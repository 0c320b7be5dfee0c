using System.Text.RegularExpressions;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Permissions
{
    /// <summary>
    /// Editions are lists like "CRM7,WWS145,MIS5": module code plus bit flags. A required list
    /// ("WWS4", "WWS1,KFM") is met when one entry names a held module and, if it has flags, shares one.
    /// </summary>
    public class Editions
    {
        /// <summary>Edition of the user (tsUserEditions).</summary>
        public static string gsGetUserEdition(ClientInfo oClientInfo, string sUser = "")
        {
            if (sUser.bIsNullOrEmpty()) sUser = oClientInfo.oClientProperties.sCurrentUser;
            return DataMethods.gsGetDBValuePQ(oClientInfo, "Edition", "tsUserEditions", "UserName=@UserName", new QueryParams("UserName", sUser), "");
        }

        public static bool gbCheckUserEditions(ClientInfo oClientInfo, string sEditions)
            => gbCheckEditions(gsGetUserEdition(oClientInfo), sEditions);

        /// <summary>Against the edition of the current database (tsDatabases).</summary>
        public static bool gbCheckDBEditions(ClientInfo oClientInfo, string sEditions)
            => gbCheckEditions(DataMethods.gsGetDBValuePQ(oClientInfo, "Edition", "tsDatabases", "DatabaseName=@DatabaseName",
                new QueryParams("DatabaseName", oClientInfo.oClientProperties.get_sCurrentDatabase(false)), ""), sEditions);

        /// <summary>Against the edition flags the login set for the application (ASP1, ASP2 …).</summary>
        public static bool gbCheckAppEditions(ClientInfo oClientInfo, string sEditions)
            => gbCheckEditions(oClientInfo.oClientProperties.sEditionFlags, sEditions);

        /// <summary>
        /// Country restriction of a field or entry: empty or "*" for all, else a list of ISO codes that
        /// must hold the country of the database (tsDatabases.Country).
        /// </summary>
        public static bool gbCheckCountry(ClientInfo oClientInfo, string sCountries)
        {
            if (sCountries.bIsNullOrEmpty() || sCountries.Trim() == "*") return true;
            string sCountry = DataMethods.gsGetDBValuePQ(oClientInfo, "Country", "tsDatabases", "DatabaseName=@DatabaseName",
                new QueryParams("DatabaseName", oClientInfo.oClientProperties.get_sCurrentDatabase(false)), "");
            foreach (string s in sCountries.Split(',', ';'))
                if (StringFunctions.IsEQ(s.Trim(), sCountry)) return true;
            return false;
        }

        public static bool gbCheckEditions(string sHeld, string sRequired)
        {
            if (sRequired.bIsNullOrEmpty()) return true;
            if (sHeld.bIsNullOrEmpty()) return false;
            foreach (string sReq in sRequired.Split(',', ';'))
            {
                Match oReq = Regex.Match(sReq.Trim(), @"^([A-Za-z]+)(\d*)$");
                if (!oReq.Success) continue;
                foreach (string sHas in sHeld.Split(',', ';'))
                {
                    Match oHas = Regex.Match(sHas.Trim(), @"^([A-Za-z]+)(\d*)$");
                    if (!oHas.Success || !StringFunctions.IsEQ(oHas.Groups[1].Value, oReq.Groups[1].Value)) continue;
                    if (oReq.Groups[2].Value == "") return true;
                    if ((long.Parse(oReq.Groups[2].Value) & (oHas.Groups[2].Value == "" ? 0 : long.Parse(oHas.Groups[2].Value))) != 0) return true;
                }
            }
            return false;
        }
    }
}
