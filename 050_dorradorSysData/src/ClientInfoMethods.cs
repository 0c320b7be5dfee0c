using System;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Data
{
    /// <summary>Creating a session (a tsClients row) and setting its database, period and rights.</summary>
    public static class ClientInfoMethods
    {
        /// <summary>Checks the user (tsUsers by UserName or UserInitials; active; password unless
        /// bInternalMode) and registers a new session. sPwd is the encrypted password. Failures are
        /// left in oErrors of the returned ClientInfo (then without a tsClients row).</summary>
        public static ClientInfo goCreateClientInfo(string sUser, string sPwd, string sAppName, bool bInternalMode = false)
        {
            var oClientInfo = new ClientInfo { sAppName = sAppName ?? "" };
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "UserInitials,UserPwd,InActive,UserLanguage", "tsUsers", "UserName=@User OR UserInitials=@User", new QueryParams().AddParamString("User", sUser), "", "UserInitials");
            if (oRs == null) return oClientInfo;
            if (oRs.EOF) { oClientInfo.oErrors.bAdd("Unbekannte Benutzerkennung: " + sUser); return oClientInfo; }
            if (oRs["InActive"].bValue) { oClientInfo.oErrors.bAdd("Der Benutzer ist deaktiviert: " + sUser); return oClientInfo; }
            string sInitials = oRs["UserInitials"].sValue;
            if (!bInternalMode && oRs["UserPwd"].sValue.Length > 0
                && !Sys.Main.UserPwd.gbCheckUserPwd(oClientInfo, sInitials, StringFunctions.gsDecryptString(sPwd), oRs["UserPwd"].sValue))
            {
                oClientInfo.oErrors.bAdd("Fehler bei der Anmeldung: " + sUser);
                return oClientInfo;
            }
            oClientInfo.oClientProperties.sCurrentUser = sInitials;
            oClientInfo.oClientProperties.sCurrentLanguage = oRs["UserLanguage"].sValue;
            oClientInfo.sClientID = Guid.NewGuid().ToString("N").ToUpperInvariant();
            var oParams = new QueryParams().AddParamString("ClientID", oClientInfo.sClientID).AddParamString("AppName", oClientInfo.sAppName)
                .AddParamString("UserInitials", sInitials).AddParamString("ClientInfo", oClientInfo.sClientInfo).AddParamDateTime("Now", DateTime.Now);
            if (DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tsClients (ClientID, AppName, UserInitials, ClientInfo, LoginDate, LastAccess, CMSUsed) VALUES (@ClientID, @AppName, @UserInitials, @ClientInfo, @Now, @Now, 0)", oParams) != 1)
                oClientInfo.sClientID = "";
            return oClientInfo;
        }

        /// <summary>Selects the database (tenant) of the session; it must be listed in tsDatabases.</summary>
        public static bool gbSetClientInfoDatabase(ClientInfo oClientInfo, string sDatabase, string sAppName)
        {
            if (!DataMethods.gbDBExistsPQ(oClientInfo, "DatabaseName", "tsDatabases", "DatabaseName=@DB", new QueryParams().AddParamString("DB", sDatabase)))
            {
                oClientInfo.oErrors.bAdd("Unbekannte Datenbank: " + sDatabase);
                return false;
            }
            oClientInfo.oClientProperties.sCurrentDatabase = sDatabase;
            return true;
        }

        /// <summary>Division, booking date and period of the session; stored at once.</summary>
        public static bool gbSetClientInfoSession(ClientInfo oClientInfo, int lDivisionNr, DateTime dtBookingDate, int lPeriod)
        {
            var o = oClientInfo.oClientProperties;
            o.lDivisionNr = lDivisionNr; o.dtBookingDate = dtBookingDate; o.lCurrentPeriod = lPeriod;
            return ClientLogin.gbUpdateClientInfo(oClientInfo);
        }

        public static bool gbSetEditionFlags(ClientInfo oClientInfo, string sEditionFlags, string sAppName)
        {
            oClientInfo.oClientProperties.sEditionFlags = sEditionFlags ?? "";
            return true;
        }

        public static bool gbSetCommonPermissions(ClientInfo oClientInfo, short nPermissions)
        {
            oClientInfo.oClientProperties.nCommonPermissions = nPermissions;
            return true;
        }

        /// <summary>The user of a stored ClientInfo value (tsClients.ClientInfo).</summary>
        public static string gsGetCurrentUser(string sClientInfo) => new ClientProperties { SetClientInfo = sClientInfo }.sCurrentUser;
    }
}
