/*
 * Holds everything one session carries: identity and paths, the restored ClientProperties, its
 * database connection and caches, and an error list that stands in for user dialogs. Most methods
 * are shortcuts that pass this object to DataMethods, the Dictionary or the system log. oDBHelpers
 * and oSysEvent return the object itself, so calls written against those helpers land here.
 * Dispose releases only the data connection.
 */
using System;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Data
{
    /// <summary>Session and tenant context of a client (one tsClients row).</summary>
    public class ClientInfo : IDisposable
    {
        /// <summary>
        /// String fields start empty rather than null, so callers can read Length without a null
        /// check.
        /// </summary>
        public string sClientID = "";
        public string sAppName = "";
        public string sAppPath = "";
        public string sDocPath = "";
        public string sWebPageRoot = "";
        public string sInstanceName = "";
        public bool bTabletMode;
        public bool bSSLRequest;
        /// <summary>
        /// Collects messages and errors for the caller; bMessageBox and bAddUserError also write
        /// here, and pages read them back with sErrText.
        /// </summary>
        public Errors oErrors = new Errors();
        public ClientProperties oClientProperties = new ClientProperties();
        /// <summary>
        /// Assigned in the constructor rather than inline, because DataConnection and SessionCache
        /// take this object and a field initializer cannot refer to it.
        /// </summary>
        public DataConnection oDataConn;
        public SessionCache oSessionCache;
        public GlobalMemoryCache oGlobalMemoryCache = new GlobalMemoryCache();
        public ClientApplication oClientApplication = new ClientApplication();

        public ClientInfo()
        {
            oDataConn = new DataConnection(this);
            oSessionCache = new SessionCache(this);
        }

        /// <summary>The session values as stored in tsClients.ClientInfo.</summary>
        public string sClientInfo => oClientProperties.SetClientInfo;

        /// <summary>The value readers of DataMethods on this session.</summary>
        public ClientInfo oDBHelpers => this;
        /// <summary>Event log access (LogSysEvent).</summary>
        public ClientInfo oSysEvent => this;

        /// <summary>Writes a message to the system log.</summary>
        public void LogSysEvent(string sMsg, wfEnumEventLogEntryTypes nType = wfEnumEventLogEntryTypes.wfEventLogEntryTypeError) =>
            BasicFunctions.LogSysEvent(sMsg, sAppName.Length > 0 ? sAppName : "dorrador", nType, 0);

        /// <summary>
        /// The source label comes before the exception text, e.g. "Import: System.IO.IOException:
        /// …", and the default error entry type is used.
        /// </summary>
        public void LogSysEvent(Exception oEx, string sSource) => LogSysEvent(sSource + ": " + oEx);

        public string gsTranslate(string s) => Sys.Main.Dictionary.gsTranslate(this, s);
        public string gsTranslate(string s, string sLanguage) => Sys.Main.Dictionary.gsTranslateUserLanguage(this, s, sLanguage);
        /// <summary>
        /// translate performs the same lookup as gsTranslate under a second name.
        /// </summary>
        public string translate(string s) => gsTranslate(s);

        /// <summary>A user is logged in on this session.</summary>
        public bool bLogin => oClientProperties.sCurrentUser.Length > 0;
        /// <summary>A message for the user; the server has no dialog, so it goes to oErrors.</summary>
        public bool bMessageBox(string sText) => oErrors.bAdd(sText);
        /// <summary>A message for the user (title and text) in oErrors.</summary>
        public bool bAddUserError(string sTitle, string sText) => oErrors.bAdd(0, sText, sTitle);

        /// <summary>
        /// These readers supply this session themselves, so callers pass only the query parts.
        /// </summary>
        public string gsGetDBValue(string sField, string sTable, string sWhere, string sDefault = "", PublicEnums.wfEnumDataSources nDataSource = default(PublicEnums.wfEnumDataSources)) => DataMethods.gsGetDBValue(this, sField, sTable, sWhere, sDefault);
        public int glGetDBValue(string sField, string sTable, string sWhere, int lDefault = 0, PublicEnums.wfEnumDataSources nDataSource = default(PublicEnums.wfEnumDataSources)) => DataMethods.glGetDBValue(this, sField, sTable, sWhere, lDefault);
        public bool gbGetDBValue(string sField, string sTable, string sWhere, bool bDefault = false) => DataMethods.gbGetDBValue(this, sField, sTable, sWhere, bDefault);
        public decimal gcGetDBValue(string sField, string sTable, string sWhere, decimal cDefault = 0) => DataMethods.gcGetDBValue(this, sField, sTable, sWhere, cDefault);
        public bool gbDBExists(string sField, string sTable, string sWhere) => DataMethods.gbDBExists(this, sField, sTable, sWhere);
        public bool gbDBExistsPQ(string sField, string sTable, string sWhere, QueryParams oParams) => DataMethods.gbDBExistsPQ(this, sField, sTable, sWhere, oParams);
        public Recordset grsGetDBRecordset(string sFields, string sFrom, string sWhere = "", string sGroup = "", string sOrder = "") => DataMethods.grsGetDBRecordset(this, sFields, sFrom, sWhere, sGroup, sOrder);

        /// <summary>
        /// Only the connection is released; the caches, properties and errors stay on the object.
        /// </summary>
        public void Dispose() => oDataConn.Dispose();
    }
}
