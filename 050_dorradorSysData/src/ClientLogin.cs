/*
 * Manages the tsClients row behind a ClientInfo. goGetClientInfo rebuilds a session from its ID
 * and updates LastAccess, and gbInitLogin and gbUpdateClientInfo write the login time and the
 * serialized properties back. gbLogoff archives the row to tsClientHistory and removes it together
 * with its tsClientValues. A write counts as successful only when exactly one row is affected,
 * since a ClientID picks a single session.
 */
using System;

namespace dorrador.Sys.Data
{
    /// <summary>Restoring, storing and ending sessions (tsClients; ended ones go to tsClientHistory).</summary>
    public static class ClientLogin
    {
        /// <summary>Starts the login of a new session: takes the user's language and stamps the login time.</summary>
        public static bool gbInitLogin(ClientInfo oClientInfo)
        {
            var oParams = new QueryParams().AddParamString("ClientID", oClientInfo.sClientID).AddParamDateTime("Now", DateTime.Now);
            // A session row that does not exist returns false before the language is read.
            if (DataMethods2.glDBUpdatePQ(oClientInfo, "tsClients", "LoginDate=@Now, LastAccess=@Now", "ClientID=@ClientID", oParams) != 1) return false;
            string sLang = DataMethods.gsGetDBValuePQ(oClientInfo, "UserLanguage", "tsUsers", "UserInitials=@User", new QueryParams().AddParamString("User", oClientInfo.oClientProperties.sCurrentUser));
            // An empty UserLanguage keeps the language already set on the properties.
            if (sLang.Length > 0) oClientInfo.oClientProperties.sCurrentLanguage = sLang;
            return true;
        }

        /// <summary>Stores the session values in its tsClients row.</summary>
        public static bool gbUpdateClientInfo(ClientInfo oClientInfo)
        {
            var oParams = new QueryParams().AddParamString("ClientID", oClientInfo.sClientID).AddParamString("ClientInfo", oClientInfo.sClientInfo)
                .AddParamString("DB", oClientInfo.oClientProperties.sCurrentDatabase).AddParamDateTime("Now", DateTime.Now);
            // The database name is written to its own column as well as inside ClientInfo; the
            // DatabaseName column is the one that tsClientHistory copies at logoff.
            return DataMethods2.glDBUpdatePQ(oClientInfo, "tsClients", "ClientInfo=@ClientInfo, DatabaseName=@DB, LastAccess=@Now", "ClientID=@ClientID", oParams) == 1;
        }

        /// <summary>Restores a session from its ID; null when it does not exist (or belongs to another application).</summary>
        public static ClientInfo goGetClientInfo(string sClientID, string sAppName)
        {
            var oClientInfo = new ClientInfo { sClientID = sClientID ?? "", sAppName = sAppName ?? "" };
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "AppName,ClientInfo", "tsClients", "ClientID=@ClientID", new QueryParams().AddParamString("ClientID", oClientInfo.sClientID));
            if (oRs == null || oRs.EOF) return null;
            // The check is skipped when no AppName is given; otherwise a case-insensitive mismatch
            // such as "Portal" against "Portal2" returns null, as if the ID were unknown.
            if (!string.IsNullOrEmpty(sAppName) && !string.Equals(oRs["AppName"].sValue, sAppName, StringComparison.OrdinalIgnoreCase)) return null;
            // The stored AppName is taken, so a lookup made without a name still ends up with the
            // session's own application.
            oClientInfo.sAppName = oRs["AppName"].sValue;
            oClientInfo.oClientProperties.SetClientInfo = oRs["ClientInfo"].sValue;
            // Each restore counts as an access; the outcome of this update does not affect the
            // return value.
            DataMethods2.glDBUpdatePQ(oClientInfo, "tsClients", "LastAccess=@Now", "ClientID=@ClientID", new QueryParams().AddParamString("ClientID", sClientID).AddParamDateTime("Now", DateTime.Now));
            return oClientInfo;
        }

        /// <summary>A second ClientInfo of the same session with its own connection (e.g. for a thread).</summary>
        public static ClientInfo goGetClientInfoCopy(ClientInfo oClientInfo) => new ClientInfo
        {
            sClientID = oClientInfo.sClientID, sAppName = oClientInfo.sAppName, sAppPath = oClientInfo.sAppPath, sDocPath = oClientInfo.sDocPath,
            sWebPageRoot = oClientInfo.sWebPageRoot, sInstanceName = oClientInfo.sInstanceName, bTabletMode = oClientInfo.bTabletMode, bSSLRequest = oClientInfo.bSSLRequest,
            oClientProperties = new ClientProperties { SetClientInfo = oClientInfo.sClientInfo }
        };

        /// <summary>Ends a session: its row goes to tsClientHistory, its values are deleted.</summary>
        public static bool gbLogoff(ClientInfo oClientInfo)
        {
            oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            var oParams = new QueryParams().AddParamString("ClientID", oClientInfo.sClientID).AddParamDateTime("Now", DateTime.Now);
            // History is copied before the delete because the SELECT reads the tsClients row;
            // UserInitials is written to the UserName column.
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tsClientHistory (ClientID, AppName, UserName, DatabaseName, LoginDate, LastAccess, LogoffDate) SELECT ClientID, AppName, UserInitials, DatabaseName, LoginDate, LastAccess, @Now FROM tsClients WHERE ClientID=@ClientID", oParams);
            DataMethods2.glDBDeletePQ(oClientInfo, "tsClientValues", "ClientID=@ClientID", oParams);
            // Only the tsClients delete decides the result, and the cache entry is removed
            // regardless of that result.
            bool b = DataMethods2.glDBDeletePQ(oClientInfo, "tsClients", "ClientID=@ClientID", oParams) == 1;
            SessionCache.gRemoveSession(oClientInfo.sClientID);
            return b;
        }

        /// <summary>
        /// Returns false without any writes when the session cannot be restored for that
        /// application.
        /// </summary>
        public static bool gbLogoff(string sClientID, string sAppName) =>
            goGetClientInfo(sClientID, sAppName) is ClientInfo o && gbLogoff(o);
    }
}
