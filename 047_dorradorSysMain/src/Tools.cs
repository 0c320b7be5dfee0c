/*
 * Handles user login and the checks around it for this system. The login paths build a ClientInfo
 * session through ClientInfoMethods and ClientLogin, attach a database, division, date, period and
 * permissions, and return null after cleaning up when any step fails. goLoginUserErrCheck wraps
 * the core login with a temporary helper session that checks the account, the failure counter, the
 * password, database access and password expiry. goLoginChangeDBDivision logs an existing session
 * off and logs the same user in again for another database and division. The remaining helpers
 * cover password rules, failure locking and alert mails, reflection calls, browser detection, the
 * UI version, the temp folder path and web service access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web;

using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys;
using dorrador.Sys.FileObjects;
using dorrador.Sys.Permissions;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// Stateless holder of static helpers. Every method gets what it needs through its arguments,
    /// mostly through the ClientInfo session, so the methods can be called in any order.
    /// </summary>
    public class Tools
    {
        /// <summary>
        /// Convenience wrapper around the defaulting goLoginUser overload that returns only the
        /// session identifier.
        /// </summary>
        public static string gsLoginUser(string sUser, string sPwd, string sDatabase, string sAppName, int lDivision = 0, DateTime dtDate = new DateTime(),
           int lPeriod = 0)
  {

            ClientInfo oClientInfo = goLoginUser(sUser, sPwd, sDatabase, sAppName, lDivision, dtDate, lPeriod);

            // An empty string is the only failure signal here, because no error text reaches the
            // caller.
            if (oClientInfo == null) return "";
            else return oClientInfo.sClientID;

        }
        /// <summary>
        /// Opens a session for the fixed built-in WebShop account. The account's password is
        /// encrypted here with gsEncryptString before the session is created. No database or
        /// division is attached, so the result only serves system-level queries.
        /// </summary>
        public static ClientInfo goGetWebShopUserLogin(string sAppName)
        {
            string sUser = "WebShop";
            string sPwd = StringFunctions.gsEncryptString("<webshop-password>");

            ClientInfo oClientInfo = ClientInfoMethods.goCreateClientInfo(sUser, sPwd, sAppName);

            if (oClientInfo == null) return null;
            // Creation can return a session that already carries errors. The errors are logged,
            // and if a client row was already written, it is deleted from tsClients so that no
            // orphaned session record remains.
            if (oClientInfo.oErrors.lCount() > 0)
            {
                BasicFunctions.LogSysEvent(sAppName + ": " + oClientInfo.oErrors.sErrText(), "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                if (oClientInfo.sClientID.bIsNotNullOrEmpty())
                {
                    string sWhere = "ClientID=" + DataTools.gsStr2Sql(oClientInfo.sClientID);
                    DataMethods2.glDBDelete(oClientInfo, "tsClients", sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                }

                return null;
            }

            // In this path a failed gbInitLogin is fatal. The client row is removed in the same
            // way as above before null is returned.
            if (ClientLogin.gbInitLogin(oClientInfo) != true)
            {
                if (oClientInfo.sClientID.bIsNotNullOrEmpty())
                {
                    string sWhere = "ClientID=" + DataTools.gsStr2Sql(oClientInfo.sClientID);
                    DataMethods2.glDBDelete(oClientInfo, "tsClients", sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                }

                return null;
            }

            return oClientInfo;


        }

        /// <summary>
        /// Public entry point with optional arguments. It always passes false for bInternalMode, so
        /// callers of this overload cannot reach the internal mode.
        /// </summary>
        public static ClientInfo goLoginUser(string sUser, string sPwd, string sDatabase, string sAppName, int lDivision = 0, DateTime dtDate = new DateTime(),
            int lPeriod = 0)
        {
            return goLoginUser(sUser, sPwd, sDatabase, sAppName, lDivision, dtDate, lPeriod, false);

        }

        /// <summary>
        /// Core login. The steps run in order: create the session, init login, set edition flags,
        /// attach the database, persist, apply defaults for division, date and period, set the
        /// session values, set permissions, persist again. Whenever it returns null after the
        /// client row exists, it first deletes that row from tsClients. Only the period step also
        /// disposes the session.
        /// </summary>
        public static ClientInfo goLoginUser(string sUser, string sPwd, string sDatabase, string sAppName, int lDivision, DateTime dtDate, int lPeriod, bool bInternalMode)
        {
            string sWhere;

            // Only this method encrypts the plain password passed in before the session is
            // created. bInternalMode is handed through unchanged.
            ClientInfo oClientInfo = ClientInfoMethods.goCreateClientInfo(sUser, StringFunctions.gsEncryptString(sPwd), sAppName, bInternalMode);

            if (oClientInfo == null) return null;

            if (oClientInfo.oErrors.lCount() > 0)
            {
                BasicFunctions.LogSysEvent(sAppName + ": " + oClientInfo.oErrors.sErrText(), "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                if (oClientInfo.sClientID.bIsNotNullOrEmpty())
                {
                    sWhere = "ClientID=" + DataTools.gsStr2Sql(oClientInfo.sClientID);
                    DataMethods2.glDBDelete(oClientInfo, "tsClients", sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                }

                return null;
            }

            // The boolean result is ignored here, unlike in goGetWebShopUserLogin. Any failure has
            // to show up later in oErrors to stop the login.
            ClientLogin.gbInitLogin(oClientInfo);
            // Edition flags are set before the database is attached, and the user's edition is
            // read through the session as it stands at this point.
            ClientInfoMethods.gbSetEditionFlags(oClientInfo, Editions.gsGetUserEdition(oClientInfo), sAppName);
            ClientInfoMethods.gbSetClientInfoDatabase(oClientInfo, sDatabase, sAppName);

            // Only entries of the error type count here, so warnings collected while attaching the
            // database do not block the login.
            if (oClientInfo.oErrors.lCount(dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError) > 0)
            {
                BasicFunctions.LogSysEvent(oClientInfo.oErrors.sErrText() + " " + sDatabase + " " + sAppName, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                if (oClientInfo.sClientID.bIsNotNullOrEmpty())
                {
                    sWhere = "ClientID=" + DataTools.gsStr2Sql(oClientInfo.sClientID);
                    DataMethods2.glDBDelete(oClientInfo, "tsClients", sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                }

                return null;
            }

            // Persists the session before the period is computed. Period.glDate2Period works on
            // the session that already has its database.
            ClientLogin.gbUpdateClientInfo(oClientInfo);

            // Division 0 means "not given" and falls back to division 1.
            if (lDivision == 0) lDivision = 1;

            // A missing or invalid date, for example the default new DateTime() of year 1, and any
            // date in 1900 or earlier are replaced by today.
            if (dtDate.gbDate() == false)
            {
                dtDate = DateTime.Today;
            }
            else
            {
                if (dtDate.Year <= 1900) dtDate = DateTime.Today;
            }

            try
            {
                // A period of 0 is derived from the final date. A period the caller passes in is
                // kept as is, even if it does not contain dtDate.
                if (lPeriod == 0) lPeriod = Period.glDate2Period(oClientInfo, dtDate);
            }
            catch (Exception oEx)
            {
                BasicFunctions.LogSysEvent(oEx.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                if (oClientInfo.sClientID.bIsNotNullOrEmpty())
                {
                    sWhere = "ClientID=" + DataTools.gsStr2Sql(oClientInfo.sClientID);
                    DataMethods2.glDBDelete(oClientInfo, "tsClients", sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                }

                // Only this failure path disposes the session, after its client row has been
                // deleted.
                oClientInfo.Dispose();
                return null;
            }
            ClientInfoMethods.gbSetClientInfoSession(oClientInfo, lDivision, dtDate, lPeriod);

            // gnCheckCommonPermissions returns an enum, which is narrowed to Int16 for
            // gbSetCommonPermissions. An empty string is passed as the second argument.
            ClientInfoMethods.gbSetCommonPermissions(oClientInfo, Convert.ToInt16(Permissions.Permissions.gnCheckCommonPermissions(oClientInfo, "")));

            ClientLogin.gbUpdateClientInfo(oClientInfo);

            // sAppName is assigned only after the second gbUpdateClientInfo call, and the caller
            // gets the object with this value set.
            oClientInfo.sAppName = sAppName;

            return oClientInfo;
        }

        /// <summary>
        /// Validated login for callers that need a readable reason. On failure it returns null and
        /// sErrText holds the message. On success sErrText may still hold a password-expiry
        /// warning, so callers must test the return value, not the text.
        /// </summary>
        public static ClientInfo goLoginUserErrCheck(string sUser, string sPwd, string sDatabase, string sAppName, ref string sErrText, int lDivisionNr = 0, DateTime dtDate = new DateTime(),
        int lPeriod = 0)
        {
            // The empty checks run before any session is created, so missing input never touches
            // the database.
            if (sUser.bIsNullOrEmpty())
            {
                sErrText = "Bitte geben Sie einen Benutzernamen an!";
                return null;
            }

            if (sPwd.bIsNullOrEmpty())
            {
                sErrText = "Bitte geben Sie ein Kennwort an!";
                return null;
            }

            // The built-in WebShop account cannot log in through this path. The comparison is
            // lowercased, so any spelling in capitals is rejected as well.
            if (StringFunctions.LCase(sUser) == "webshop")
            {
                sErrText = "Diese Benutzerkennung ist nicht zugelassen";
                return null;
            }

            string sWhere;
            // A helper session for the WebShop account is used to read tsUsers before the real
            // user is authenticated. The password literal goes in already encrypted, unlike the
            // gsEncryptString calls in the other WebShop paths. Every exit below logs this helper
            // session off.
            ClientInfo oClientInfo = ClientInfoMethods.goCreateClientInfo("Webshop", "<encrypted-webshop-password>", sAppName);

            if (oClientInfo == null)
            {
                sErrText = "Interner Fehler beim Anmelden des Portalusers";
                return null;
            }

            // Reads the state, failure counter, initials and stored password hash of the account.
            // Lookups elsewhere use the initials as the key.
            Recordset oRec = DataMethods.grsGetDBRecordset(oClientInfo, "InActive,LoginFailures,UserInitials,UserPwd", "tsUsers", "UserName=" + DataTools.gsStr2Sql(sUser), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            if (oRec.EOF)
            {
                ClientLogin.gbLogoff(oClientInfo);
                sErrText = "Unbekannte Benutzerkennung";
                return null;
            }

            if (oRec["InActive"].bValue)
            {
                ClientLogin.gbLogoff(oClientInfo);
                sErrText = "Der Benutzer ist deaktiviert";
                return null;
            }

            // Fehlschläge beim Login-Check
            if (oRec["LoginFailures"].lValue > 2)
            {
                // The detailed lock check runs only from the third recorded failure on, which
                // matches the early exit in gbLoginFailureCheck for counts below 3.
                string sMsg = "";
                if (gbLoginFailureCheck(oClientInfo, sUser, ref sMsg) == false)
                {
                    ClientLogin.gbLogoff(oClientInfo);
                    sErrText = sMsg;
                    return null;
                }
            }

            // The check gets the initials, the password as typed and the stored value. On a
            // mismatch gbAddLoginFailure raises the counter, which can trigger the alert mail at
            // 10 failures.
            if (UserPwd.gbCheckUserPwd(oClientInfo, oRec["UserInitials"].sValue, sPwd, oRec["UserPwd"].sValue) == false)
            {
                // The error text for a wrong password is generic, so it does not reveal whether
                // the account exists and only the password was wrong.
                gbAddLoginFailure(oClientInfo, sUser);
                ClientLogin.gbLogoff(oClientInfo);
                sErrText = "Fehler bei der Anmeldung";
                return null;
            }

            string sDatabaseName = sDatabase;

            // Überprüfen, ob der Benutzer Zugriff auf die DB hat
            sWhere = "ud.UserID=" + DataTools.gsStr2Sql(oRec["UserInitials"].sValue) + " AND ud.DatabaseName=" + DataTools.gsStr2Sql(sDatabaseName);

            // The inner join also requires the database to be registered in tsDatabases, so a
            // leftover user assignment to a removed database fails here.
            if (DataMethods.gbDBExists(oClientInfo, "UserID", "tsUserDatabases ud INNER JOIN tsDatabases d ON ud.DatabaseName=d.DatabaseName", sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem) != true)
            {
                ClientLogin.gbLogoff(oClientInfo);
                sErrText = "Zugriff auf die Datenbank nicht zugelassen";
                return null;
            }


            // The real login uses the defaulting overload, so bInternalMode is false and the
            // password is checked again during session creation.
            ClientInfo oClientInfoDB = goLoginUser(sUser, sPwd, sDatabaseName, sAppName, lDivisionNr, dtDate, lPeriod);

            if (oClientInfoDB == null)
            {
                ClientLogin.gbLogoff(oClientInfo);
                sErrText = "Fehler beim Anmelden an der Datenbank";
                return null;
            }

            // The helper session is only released after the real session exists, because the
            // failure branch above still needed it for the logoff.
            ClientLogin.gbLogoff(oClientInfo);

            // A successful login resets the failure counter. The write goes through the new
            // session against the system data source.
            DataMethods2.glDBUpdate(oClientInfoDB, "tsUsers", "LoginFailures=0", "UserName=" + DataTools.gsStr2Sql(sUser), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // glGetExpireDays returns -1 when no expiry applies, 0 when expired, and otherwise the
            // days left.
            int expireDays = glGetExpireDays(oClientInfoDB);
            // An expired password blocks this login completely, and the new session is logged off
            // before null is returned.
            if (expireDays == 0)
            {
                sErrText = Dictionary.gsTranslate(oClientInfoDB,"Ihr Kennwort ist abgelaufen, bitte melden Sie sich an der Hauptanwendung an, um es zu ändern.");
                ClientLogin.gbLogoff(oClientInfoDB);
                return null;
            }else if (expireDays < 11 && expireDays != -1)
            { 
                             
                    // From 1 to 10 days left only a warning is produced and the session is still
                    // returned. For example, 7 days left gives the message with $1 replaced by 7.
                    sErrText = Dictionary.gsTranslate(oClientInfoDB,"Ihr Kennwort läuft in $1 Tagen ab, bitte melden Sie sich an der Hauptanwendung an, um es zu ändern.");
                sErrText = sErrText.Replace("$1", expireDays, true);
                
            }


            return oClientInfoDB;

        }


        /// <summary>
        /// True when tsClientHistory has no row at all for the current user, in any database.
        /// </summary>
        public static bool gbFirstLogin(ClientInfo oClientInfo)
        {
            string sWhere = "UserName = " + oClientInfo.oClientProperties.sCurrentUser.gsStr2Sql();

            if (DataMethods.gbDBExists(oClientInfo, "UserName", "tsClientHistory", sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Same test, narrowed to the current database, so a user with history elsewhere still
        /// counts as new in this database.
        /// </summary>
        public static bool gbFirstLoginDB(ClientInfo oClientInfo)
        {
            string sWhere = "UserName = " + oClientInfo.oClientProperties.sCurrentUser.gsStr2Sql() + " AND " +
                     "DatabaseName=" + oClientInfo.oClientProperties.get_sCurrentDatabase(false).gsStr2Sql();


            if (DataMethods.gbDBExists(oClientInfo, "UserName", "tsClientHistory", sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem))
            {
                return false;
            }
            else
            {
                return true;
            }
        }


        /// <summary>
        /// Creates sClass from sAssembly through BasicFunctions.CreateObject and calls sMethod with
        /// the arguments (oClientInfo, sParams, oParams). The target's return value is discarded
        /// and sResult is left unchanged.
        /// </summary>
        public static bool gbExecuteMethod(ClientInfo oClientInfo, string sAssembly, string sClass, string sMethod, string sParams, object oParams, ref string sResult)
        {
            try
            {
                object oObject = BasicFunctions.CreateObject(sAssembly, sClass);
                Type oType = oObject.GetType();
                // GetMethod by name alone throws AmbiguousMatchException when the type has
                // overloads of that name. It returns null when the name is missing, and the call
                // below then throws. Both land in the catch block.
                MethodInfo oMethodInfo = oType.GetMethod(sMethod);
                object[] oMethodParams = { oClientInfo, sParams, oParams };
                oMethodInfo.Invoke(oObject, oMethodParams);
                return true;
            }
            catch (Exception oEx)
            {
                // Exceptions thrown inside the target arrive wrapped in TargetInvocationException,
                // so the logged message is the wrapper's and not the inner one.
                oClientInfo.LogSysEvent("Fehler in gbExecuteMethod" + oEx.Message);
                return false;
            }
        }
        /// <summary>
        /// Two-argument variant: the target must take (ClientInfo, string).
        /// </summary>
        public static bool gbExecuteMethod(ClientInfo oClientInfo, string sAssembly, string sClass, string sMethod, string sParams, ref string sResult)
        {
            try
            {
                object oObject = BasicFunctions.CreateObject(sAssembly, sClass);
                Type oType = oObject.GetType();
                MethodInfo oMethodInfo = oType.GetMethod(sMethod);
                object[] oMethodParams = { oClientInfo, sParams };
                oMethodInfo.Invoke(oObject, oMethodParams);
                return true;
            }
            catch (Exception oEx)
            {
                oClientInfo.LogSysEvent("Fehler in gbExecuteMethod" + oEx.Message);
                return false;
            }
        }


        /// <summary>
        /// One-argument variant: the target must take only the ClientInfo.
        /// </summary>
        public static bool gbExecuteMethod(ClientInfo oClientInfo, string sAssembly, string sClass, string sMethod, ref string sResult)
        {
            try
            {
                object oObject = BasicFunctions.CreateObject(sAssembly, sClass);
                Type oType = oObject.GetType();
                MethodInfo oMethodInfo = oType.GetMethod(sMethod);
                object[] oMethodParams = { oClientInfo };
                oMethodInfo.Invoke(oObject, oMethodParams);
                return true;
            }
            catch (Exception oEx)
            {
                oClientInfo.LogSysEvent("Fehler in gbExecuteMethod" + oEx.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens a WebShop session bound to the database and division configured for sAccessArea in
        /// tsBusinessLinkAccess. Unlike goLoginUser, it attaches the database before setting the
        /// session and permissions, and sets edition flags last.
        /// </summary>
        public static ClientInfo goBusinessLinkAccess(string sAccessArea, string sAppName)
        {
            string sUser = "WebShop";
            string sPwd = StringFunctions.gsEncryptString("<webshop-password>");


            ClientInfo oClientInfo = ClientInfoMethods.goCreateClientInfo(sUser, sPwd, sAppName);

            if (oClientInfo == null) return null;
            if (oClientInfo.oErrors.lCount() > 0)
            {
                // Unlike the other WebShop path, this failure only logs. No tsClients row is
                // deleted.
                BasicFunctions.LogSysEvent(oClientInfo.oErrors.sErrText(), "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return null;
            }

            ClientLogin.gbInitLogin(oClientInfo);

            // Division and database are read from the same row by two separate queries. The
            // defaults 0 and "" mark a missing row.
            int lDiv = DataMethods.glGetDBValue(oClientInfo, "DivisionNr", "tsBusinessLinkAccess", "AccessArea=" + DataTools.gsStr2Sql(sAccessArea), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            string sDB = DataMethods.gsGetDBValue(oClientInfo, "DatabaseName", "tsBusinessLinkAccess", "AccessArea=" + DataTools.gsStr2Sql(sAccessArea), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // A missing division or database name ends the call with null.
            if ((lDiv == 0) || (sDB.bIsNullOrEmpty())) return null;


            ClientInfoMethods.gbSetClientInfoDatabase(oClientInfo, sDB, sAppName);

            if (oClientInfo.oErrors.lCount() > 0)
            {
                BasicFunctions.LogSysEvent(oClientInfo.oErrors.sErrText(), "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return null;
            }
            ClientLogin.gbUpdateClientInfo(oClientInfo);

            // The date is always today and the period is derived from it. There is no exception
            // handling here as in goLoginUser.
            ClientInfoMethods.gbSetClientInfoSession(oClientInfo, lDiv, DateTime.Today, Period.glDate2Period(oClientInfo, DateTime.Today));

            ClientInfoMethods.gbSetCommonPermissions(oClientInfo, Convert.ToInt16(Permissions.Permissions.gnCheckCommonPermissions(oClientInfo, "")));

            ClientInfoMethods.gbSetEditionFlags(oClientInfo, Editions.gsGetUserEdition(oClientInfo), sAppName);
            ClientLogin.gbUpdateClientInfo(oClientInfo);
            oClientInfo.sAppName = sAppName;
            return oClientInfo;
        }

        /// <summary>
        /// Compares the version list held in the global database with the versions installed in the
        /// system and client databases. The first missing version adds an error to
        /// oClientInfo.oErrors and returns false. It returns true only when every listed version
        /// exists.
        /// </summary>
        public static bool gbCheckDatabaseVersion(ClientInfo oClientInfo)
        {
            // Überprüfen, ob die Versionen mit der GDB übereinstimmen

            FastRecordset oFRec = DataMethods.gfrsGetFastRecordset(oClientInfo, "VersionID", "tsDBVersions", "DataSource=" + (int)dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem, "", "VersionIndex", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
            // First pass: every version that the global tsDBVersions registers for the system data
            // source, in VersionIndex order, must exist in the system database's own tsDBVersions.
            string sText;

            while (oFRec.EOF == false)
            {
                // For example, if the global list holds three system versions and the second is
                // missing locally, the loop stops there and $1 in the message becomes that version
                // ID.
                if (DataMethods.gbDBExists(oClientInfo, "VersionID", "tsDBVersions", "VersionID=" + oFRec[0].sValue.gsStr2Sql(), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem) != true)
                {
                    sText = Dictionary.gsTranslate(oClientInfo,"Die Globale Datenbank ist nicht aktuell ($1). Bitte wenden Sie sich an Ihren Systemadministrator.");
                    sText = sText.Replace("$1", oFRec[0].sValue, true);
                    oClientInfo.oErrors.bAdd(0, sText, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                    return false;
                }
                oFRec.MoveNext();
            }

            // Überprüfen, ob die Versionen mit der genannten DB übereinstimmen

            oFRec = DataMethods.gfrsGetFastRecordset(oClientInfo, "VersionID", "tsDBVersions", "DataSource=" + (int)dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient, "", "VersionIndex", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);

            // Second pass: the versions the global list registers for the client data source are
            // checked against the client database attached to the session.
            while (oFRec.EOF == false)
            {
                if (DataMethods.gbDBExists(oClientInfo, "VersionID", "tsDBVersions", "VersionID=" + oFRec[0].sValue.gsStr2Sql(), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) != true)
                {
                    sText = Dictionary.gsTranslate(oClientInfo,"Die angegebene Datenbank ist nicht aktuell ($1). Bitte wenden Sie sich an Ihren Systemadministrator.");
                    sText = sText.Replace("$1", oFRec[0].sValue, true);
                    oClientInfo.oErrors.bAdd(0, sText, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                    return false;
                }
                oFRec.MoveNext();
            }


            return true;
        }


        /// <summary>
        /// Writes one tdLogSendPwd row describing a password mail that was sent. Any exception,
        /// including from ID generation, makes it return false instead of throwing.
        /// </summary>
        public static bool gbLogSendPwd(ClientInfo oClientInfo, string sUserInitials, string sDatabaseName, int lAddressID, int lContactID, int lType, string sEMail, string sLogIP)
        {
            string sSql;

            try
            {
                // The next LogID comes from RecordID.glGetNextRecordID for the table in the system
                // data source.
                int lLogID = RecordID.glGetNextRecordID(oClientInfo, "tdLogSendPwd", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                sSql = "INSERT tdLogSendPwd(LogID,UserInitials,DatabaseName,AddressID,ContactID,Email,SendDate,SendType,LogIP)";
                // Placeholders $1$ to $9$ follow the column list in order. Text values are quoted
                // with gsStr2Sql before they are inserted, numbers are replaced directly.
                sSql = sSql + " VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$,$9$)";
                sSql = sSql.Replace("$1$", lLogID, true);
                sSql = sSql.Replace("$2$", sUserInitials.gsStr2Sql(), true);
                sSql = sSql.Replace("$3$", sDatabaseName.gsStr2Sql(), true);
                sSql = sSql.Replace("$4$", lAddressID, true);
                sSql = sSql.Replace("$5$", lContactID, true);
                sSql = sSql.Replace("$6$", sEMail.gsStr2Sql(), true);
                sSql = sSql.Replace("$7$", DateTime.Now.gsDateTime2Sql(), true);
                sSql = sSql.Replace("$8$", lType, true);
                sSql = sSql.Replace("$9$", sLogIP.gsStr2Sql(), true);

                DataMethods2.glDBExecute(oClientInfo, sSql, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks a new password against the blacklist, the minimum length and the character-class
        /// rules from the general properties. The first failing rule sets sMsg and returns false.
        /// </summary>
        public static bool gbCheckPasswordSecurity(ClientInfo oClientInfo, string sPassword, ref string sMsg)
        {

            int i, j;
            bool bHasNumber = false;
            bool bHasAlpha = false;
            bool bHasSpecial = false;
            bool bHasAlphaLow = false;
            bool bHasAlphaUp = false;

            //Blacklist
            if (DataMethods.gbDBExistsPQ(oClientInfo, "Password", "tsPasswordBlackList", "Password=@Password", new QueryParams("Password", sPassword), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem))
            {
                // The blacklist lookup is a parameterized exact match and is applied even when no
                // other rule is configured.
                sMsg = Dictionary.gsTranslate(oClientInfo, "Dieses Kennwort steht auf der Blacklist und darf daher nicht verwendet werden.");
                return false;
            }

            // Länge des Passwortes ermitteln
            j = GeneralProperties.glGetGeneralProperty(oClientInfo, "Security_PasswordLength", null, 0, 0);

            // Security_PasswordLength of 0 turns the length check off. For example, a value of 8
            // rejects "abc1" with $1 replaced by 8.
            if (j != 0)
            {
                if (StringFunctions.Len(sPassword) < j)
                {
                    sMsg = Dictionary.gsTranslate(oClientInfo, "Das Kennwort muss mindestens $1 Zeichen lang sein");
                    sMsg = sMsg.Replace("$1", j, true);
                    return false;
                }
            }

            // j is reused, now holding the password length for the loop.
            j = StringFunctions.Len(sPassword);

            bool bUseNumbers = GeneralProperties.gbGetGeneralProperty(oClientInfo, "Security_UseNumbers", false, 0, 0);
            bool bUseAlpha = GeneralProperties.gbGetGeneralProperty(oClientInfo, "Security_UseAlpha", false, 0, 0);
            bool bUseSpecial = GeneralProperties.gbGetGeneralProperty(oClientInfo, "Security_UseSpecialChars", false, 0, 0);
            bool bUseAlphaCaseSensitive = GeneralProperties.gbGetGeneralProperty(oClientInfo, "Security_UseAlphaLowUp", false, 0, 0);

            // With no character-class rule enabled, the loop is skipped after the blacklist and
            // length checks.
            if (!bUseNumbers && !bUseAlpha && !bUseSpecial && !bUseAlphaCaseSensitive)
            {
                return true;
            }

            // The loop goes from 1 to the length because StringFunctions.Mid is 1-based. An empty
            // password runs no pass and leaves every flag false.
            for (i = 1; i <= j; i++)
            {

                char iChar = StringFunctions.Mid(sPassword, i, 1).ToCharArray()[0];

                // Only ASCII 0-9, a-z and A-Z count as digits or letters. Anything else, including
                // umlauts and spaces, counts as a special character.
                if ((iChar >= '0') && (iChar <= '9'))
                {
                    bHasNumber = true;
                }
                else
                {
                    if ((iChar >= 'a') && (iChar <= 'z'))
                    {
                        bHasAlpha = true;
                        bHasAlphaLow = true;
                    }
                    else
                    {
                        if ((iChar >= 'A') && (iChar <= 'Z'))
                        {
                            bHasAlpha = true;
                            bHasAlphaUp = true;
                        }
                        else
                        {
                            bHasSpecial = true;
                        }
                    }

                }
            }

            // The checks run in a fixed order: digit, letter, lowercase, uppercase, special. For
            // example, "abc1" with every rule on passes the first three and fails on uppercase.
            if (bUseNumbers && !bHasNumber)
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "Das Kennwort muss mindestens eine Zahl enthalten");
                return false;
            }

            if (bUseAlpha && !bHasAlpha)
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "Das Kennwort muss mindestens einen Buchstaben enthalten");
                return false;
            }

            // Security_UseAlphaLowUp requires both cases. Its two checks are separate, so each
            // gets its own message.
            if (bUseAlphaCaseSensitive && !bHasAlphaLow)
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "Das Kennwort muss mindestens einen Kleinbuchstaben enthalten");
                return false;
            }

            if (bUseAlphaCaseSensitive && !bHasAlphaUp)
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "Das Kennwort muss mindestens einen Großbuchstaben enthalten");
                return false;
            }

            if (bUseSpecial && !bHasSpecial)
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "Das Kennwort muss mindestens ein Sonderzeichen enthalten");
                return false;
            }


            return true;

        }

        /// <summary>
        /// Tests whether a URL answers with HTTP 200. An empty URL falls back to a fixed site.
        /// </summary>
        public static bool gbCheckInternetAccess(ClientInfo oClientInfo, string sURL)
        {
            if (sURL.bIsNullOrEmpty()) sURL = "www.vendor-home.example";
            if (StringFunctions.LCase(StringFunctions.Left(sURL, 4)) == "www.") sURL = "http://" + sURL;

            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(sURL);
                
                // GetResponse throws WebException for error status codes and network failures, and
                // the catch turns that into false. Redirects are followed by default, so the
                // status checked is that of the final response.
                HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
                webRequest.Abort();
                // Other success codes, such as 204, fall through to false.
                if (webResponse.StatusCode == HttpStatusCode.OK) return true;
            }
            catch
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Überprüft, ob bei der Anmeldung ein Benutzer zu viele Fehlversuche hatte und ggf. gelockt werden muss bzw. ob er erst wieder zur Anmeldung zuglassen ist
        /// return true  ok
        /// return false Fehlschlag sMsg enthält die Fehlermeldung
        /// </summary>
        public static bool gbLoginFailureCheck(ClientInfo oClientInfo, string sUser, ref string sMsg)
        {
            // The user row holds the failure counter and the date of the last failure. Both are
            // only used from the third failure on.
            Recordset oUserRec, oRec;
            int iFailures, ilocktype = 0;
            DateTime dtFailDate;
            string sDB = "";

            sMsg = "";

            oUserRec = DataMethods.grsGetDBRecordset(oClientInfo, "UserInitials,LoginFailures,LoginFailureDate", "tsUsers", "UserName=" + sUser.gsStr2Sql(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            if (oUserRec.EOF)
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "Benutzerdaten konnten nicht ermittelt werden.");
                return false;
            }

            iFailures = oUserRec["LoginFailures"].lValue;

            // Fewer than 3 failures needs no further work and leaves the session untouched.
            if (iFailures < 3) return true; //keine Probleme

            // From here sUser holds the initials, because tsClientHistory and tsUserDatabases are
            // looked up by initials.
            sUser = oUserRec["UserInitials"].sValue;

            // Zugriff auf die letzte DB des Users
            oRec = DataMethods.grsGetDBRecordset(oClientInfo, "TOP 1 DatabaseName", "tsClientHistory", "UserName=" + sUser.gsStr2Sql() + " AND DatabaseName<>'*'", "", "HistoryID DESC", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // The lock policy lives in the general properties of a user database. The user's most
            // recent database in the history, ignoring '*' rows, is used, and if there is none,
            // the last assigned database in name order.
            if (!oRec.EOF) sDB = oRec[0].sValue; else
            {
                //wenn nicht vorher an irgendeiner DB angemeldet war, wird hier eine Initial-DB gesucht
                oRec = DataMethods.grsGetDBRecordset(oClientInfo, "TOP 1 DatabaseName", "tsUserDatabases", "UserID=" + sUser.gsStr2Sql(), "", "DatabaseName DESC", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

                if (!oRec.EOF) sDB = oRec[0].sValue;
            }

            if (sDB.bIsNotNullOrEmpty())
            {
                // This switches oClientInfo to that database as a side effect. If no database is
                // found or switching fails, ilocktype stays 0, the strictest rule.
                if (ClientInfoMethods.gbSetClientInfoDatabase(oClientInfo, sDB, oClientInfo.sAppName) == true) ilocktype = GeneralProperties.glGetGeneralProperty(oClientInfo, "Security_LockUsers", null, 0, 0);
            }

            switch (ilocktype)
            {
                // This point is reached only with 3 or more failures, so type 0 always ends in a
                // lock.
                case 0:
                    if (iFailures > 2)
                    {
                        sMsg = Dictionary.gsTranslate(oClientInfo, "Aufgrund mehrerer Fehlversuche wurde das Login gesperrt.");
                        return false;
                    }
                    return true;


                case 1:
                    // Type 1 allows failures 3 and 4 and locks from the fifth on.
                    if (iFailures > 4)
                    {
                        sMsg = Dictionary.gsTranslate(oClientInfo, "Aufgrund mehrerer Fehlversuche wurde das Login gesperrt.");
                        return false;
                    }
                    return true;

                case 2:
                    // Je Fehlversuch fünf Minuten sperren
                    dtFailDate = oUserRec["LoginFailureDate"].dtValue;
                    dtFailDate = dtFailDate.AddMinutes((iFailures - 2) * 5);

                    if (DateTime.Now < dtFailDate)
                    {
                        sMsg = Dictionary.gsTranslate(oClientInfo, "Aufgrund mehrerer Fehlversuche ist das Login erst wieder am $1 erlaubt.");
                        // The end of the lock is shown with the default DateTime.ToString format
                        // of the current culture.
                        sMsg = sMsg.Replace("$1", dtFailDate.ToString(), true);
                        return false;
                    }
                    return true;

                // Any other configured value rejects the login with an internal error message.
                default:
                    sMsg = Dictionary.gsTranslate(oClientInfo, "Interner Fehler beim Prüfen des Logins");
                    return false;

            }

        }






        /// <summary>
        /// Hier wird ein Fehlerlog versucht bei der Anmeldung zu protkollieren
        /// </summary>

        public static bool gbAddLoginErrLog(ClientInfo oClientInfo, string sLoginText, string sErrType, string sIP)
        {

            // Values are cut to 100, 5 and 30 characters before quoting. No exception is caught,
            // so the result true only means the statement ran without throwing.
            string sSql = "INSERT INTO tsLoginErrors(ErrID,ErrDate,LoginText,ErrCode,IPAddress) VALUES(" +
             RecordID.glGetNextRecordID(oClientInfo, "tsLoginErrors", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem) + ", " +
             DateTime.Now.gs2Sql(true) + ", " +
             StringFunctions.Left(sLoginText, 100).gs2Sql() + ", " +
             StringFunctions.Left(sErrType, 5).gs2Sql() + ", " +
             StringFunctions.Left(sIP, 30).gs2Sql() + ")";


            DataMethods2.glDBExecute(oClientInfo, sSql, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            return true;

        }

        public static bool gbAddLoginFailure(ClientInfo oClientInfo, string sUserLogin)
        {
            //Fehlschläge im Userrecord hochzählen

            DataMethods2.glDBUpdate(oClientInfo, "tsUsers", "LoginFailures=LoginFailures+1, LoginFailureDate=" + DateTime.Now.gsDateTime2Sql(), "UserName=" + sUserLogin.gsStr2Sql(), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);


            // Runs after the increment. It returns true in every path that does not throw, whether
            // or not a mail was sent.
            int iFailures;
            string sUserInitials, sSubject, sBody, sTo = "", sFrom, sDB = "";

            // The counter is read back after the increment. From the tenth failure on, every
            // further failure sends the alert again.
            iFailures = DataMethods.glGetDBValue(oClientInfo, "LoginFailures", "tsUsers", "UserName=" + sUserLogin.gsStr2Sql(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            if (iFailures < 10) return true;


            // Informationen über den Benutzer holen
            sUserInitials = DataMethods.gsGetDBValue(oClientInfo, "UserInitials", "tsUsers", "UserName=" + sUserLogin.gsStr2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            if (sUserInitials.bIsNullOrEmpty()) return true;

            // Zugriff auf die letzte DB des Users
            Recordset oRec = DataMethods.grsGetDBRecordset(oClientInfo, "TOP 1 DatabaseName", "tsClientHistory", "UserName=" + sUserInitials.gsStr2Sql() + " AND DatabaseName<>'*'", "", "HistoryID DESC", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // The alert address comes from the same database choice as in gbLoginFailureCheck,
            // latest history entry first, then the last assigned database.
            if (!oRec.EOF) sDB = oRec[0].sValue; else
            {
                //wenn nicht vorher an irgendeiner DB angemeldet war, wird hier eine Initial-DB gesucht
                oRec = DataMethods.grsGetDBRecordset(oClientInfo, "TOP 1 DatabaseName", "tsUserDatabases", "UserID=" + sUserInitials.gsStr2Sql(), "", "DatabaseName DESC", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                if (!oRec.EOF) sDB = oRec[0].sValue;
            }

            if (sDB.bIsNotNullOrEmpty())
            {
                // If switching the database fails, no mail is sent. If no database was found at
                // all, sTo stays empty and the check below ends the method.
                if (ClientInfoMethods.gbSetClientInfoDatabase(oClientInfo, sDB, oClientInfo.sAppName) == true) sTo = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Security_AlertMail", null, 0, 0);
                else
                    return true;
            }

            if (sTo.bIsNullOrEmpty()) return true; // keine Warnung konfiguriert

            // The sender is the EMail_Support setting, with "" when the setting is not set.
            sFrom = Settings.gsGetSetting(oClientInfo, "EMail_Support", "");

            sSubject = "dorrador Login Warning";

            // The body holds the failure count and login name in German and English, followed by
            // the web root name of the application.
            sBody = "Achtung:" + StringFunctions.vbCrLf() + iFailures + " Anmeldeversuche für Login  " + sUserLogin + StringFunctions.vbCrLf() + StringFunctions.vbCrLf();
            sBody = sBody + "Warning:" + StringFunctions.vbCrLf() + iFailures + " Login attempts for  " + sUserLogin + StringFunctions.vbCrLf() + StringFunctions.vbCrLf();
            sBody = sBody + SysOptions.get_sWebRootName(false, oClientInfo.sAppName) + StringFunctions.vbCrLf() + StringFunctions.vbCrLf();

            Email.EmailClient oMail = new Email.EmailClient();
            oMail.sFrom = sFrom;
            oMail.sTo = sTo;
            oMail.sSubject = sSubject;
            oMail.sBody = sBody;
            // The body uses CRLF line breaks but is sent with the HTML format flag.
            oMail.lMailFormat = Email.wfEnumBodyFormat.HTML;
            oMail.bSend(oClientInfo);

            return true;
        }

        /// <summary>
        /// True when Security_PwdExpire has a positive day count, meaning password expiry is in
        /// force at all. It does not look at any user.
        /// </summary>
        public static bool gbPwdExipres(ClientInfo oClientInfo)
        {
            int lDaysValid = GeneralProperties.glGetGeneralProperty(oClientInfo, "Security_PwdExpire", null, 0, 0);

            if (lDaysValid > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// -1      not concerned
        ///  0      expired
        ///  > 0    days to exipre
        /// </summary>
        public static int glGetExpireDays(ClientInfo oClientInfo)
        {
            // Security_PwdExpire is the number of days a password stays valid. A value of 0 or
            // less turns expiry off.
            int lDaysValid = GeneralProperties.glGetGeneralProperty(oClientInfo, "Security_PwdExpire", null, 0, 0);

            if (lDaysValid <= 0) return -1;

            // Users flagged PwdNotExpires are exempt even when the policy is on.
            bool bPwdNotExpires = DataMethods.gbGetDBValue(oClientInfo, "PwdNotExpires", "tsUsers", "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            if (bPwdNotExpires == true) return -1;

            DateTime dt = DataMethods.gdtGetDBValue(oClientInfo, "LastPwdChangeDate", "tsUsers", "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), new DateTime(0), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // Without a valid change date the clock is started now and written back. For example,
            // with 90 days the user then has 90 days from this first check.
            if (!dt.gbDate())
            {
                dt = DateTime.Now;
                DataMethods2.glDBUpdate(oClientInfo, "tsUsers", "LastPwdChangeDate=" + DataTools.gsDateTime2Sql(dt), "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            }

            // Example: 90 valid days and a change 95 days ago put the deadline 5 days in the past,
            // so 0 is returned.
            dt = dt.AddDays(lDaysValid);
            if (dt < DateTime.Now)
            {
                return 0;
            }
            else
            {
                System.TimeSpan tsp = dt.Subtract(DateTime.Now);
                // The TimeSpan is positive here. Adding 1 after glCInt keeps any remaining time
                // above 0, so 0 stays reserved for expired.
                return DataTypeFunctions.glCInt(tsp.TotalDays) + 1;
            }
        }
        /// <summary>
        /// True only when glGetExpireDays reports 0. Remaining days and the -1 for no expiry both
        /// give false.
        /// </summary>
        public static bool gbPwdIsExpired(ClientInfo oClientInfo)
        {
            

            int iDays = glGetExpireDays(oClientInfo);

            if (iDays == -1) return false;

            if (iDays == 0) return true; // expired 

            return false;

        }

        /// <summary>
        /// Each browser check reads the HttpRequest that was stored in the session cache under
        /// General/Request/Object. Without it, these checks return false, except gbIsChrome.
        /// </summary>
        public static bool gbIsIE(ClientInfo oClientInfo)
        {
            HttpRequest oRequest = (HttpRequest)oClientInfo.oSessionCache.gvntGetValue("General", "Request", "Object", null);

            if (oRequest == null) return false;

            if (oRequest.Browser.IsBrowser("IE")) return true;

            return false;

        }

        /// <summary>
        /// Matches the "InternetExplorer" browser name. It also matches "IE" when the UI version is
        /// 55 or higher.
        /// </summary>
        public static bool gbIsIENew(ClientInfo oClientInfo) 
        {
            HttpRequest oRequest = (HttpRequest)oClientInfo.oSessionCache.gvntGetValue("General", "Request", "Object", null);
            if (oRequest == null) return false;

            if (oRequest.Browser.IsBrowser("InternetExplorer")) return true;

            
            // glGetUIVersion can query the database and fill the session cache when the UI version
            // is not cached yet.
            if (glGetUIVersion(oClientInfo)>=55 && oRequest.Browser.IsBrowser("IE")) return true;


            return false;
        
        
        }

        /// <summary>
        /// Matches either browser name, without depending on the UI version.
        /// </summary>
        public static bool gbIsIEAny(ClientInfo oClientInfo)
        {
            HttpRequest oRequest = (HttpRequest)oClientInfo.oSessionCache.gvntGetValue("General", "Request", "Object", null);

            if (oRequest == null) return false;

            if (oRequest.Browser.IsBrowser("IE") || oRequest.Browser.IsBrowser("InternetExplorer")) return true;

            return false;

        }


        public static bool gbIsFireFox(ClientInfo oClientInfo)
        {
            HttpRequest oRequest = (HttpRequest)oClientInfo.oSessionCache.gvntGetValue("General", "Request", "Object", null);
            if (oRequest == null) return false;
            if (oRequest.Browser.IsBrowser("FireFox")) return true;
            return false;
        }

        public static bool gbIsChrome(ClientInfo oClientInfo)
        {
            // hier geben wir erst mal true als default für mobiles Device zurück

            HttpRequest oRequest = (HttpRequest)oClientInfo.oSessionCache.gvntGetValue("General", "Request", "Object", null);
            // Without a stored request the answer is true, so callers without a web request follow
            // the Chrome path.
            if (oRequest == null) return true;
            if (oRequest.Browser.IsBrowser("Chrome")) return true;
            return false;
        }

        public static bool gbIsEdge(ClientInfo oClientInfo)
        {

            HttpRequest oRequest = (HttpRequest)oClientInfo.oSessionCache.gvntGetValue("General", "Request", "Object", null);
            if (oRequest == null) return false;
            // Looks for "EDGE/" in the raw user agent instead of in the browser capabilities.
            if (StringFunctions.InStr(-1, oRequest.UserAgent, "EDGE/", false) > 0) return true;
            return false;
        }

        public static bool gbIsSafariNew(ClientInfo oClientInfo)
        {
            HttpRequest oRequest = (HttpRequest)oClientInfo.oSessionCache.gvntGetValue("General", "Request", "Object", null);
            if (oRequest == null) return false;
            // Safari is accepted only from major version 10 on. Older versions and other browsers
            // give false.
            if (oRequest.Browser.IsBrowser("Safari"))
            {
                if (oRequest.Browser.MajorVersion >= 10) return true;
            }
            return false;
        }

        public static bool gbIsMac(ClientInfo oClientInfo)
        {
            HttpRequest oRequest = (HttpRequest)oClientInfo.oSessionCache.gvntGetValue("General", "Request", "Object", null);
            if (oRequest == null) return false;
            string sUserAgent = oRequest.UserAgent;
            // The test is a plain substring search for "Macintosh" in the user agent.
            if (StringFunctions.InStr(-1, sUserAgent, "Macintosh", false) > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the UI version in this order: session cache, general property ForceUIVersion, user
        /// preference UIVersion, setting UIVersion. The first non-zero value wins, and 50 is the
        /// fallback.
        /// </summary>
        public static int glGetUIVersion(ClientInfo oClientInfo)
        {
            int lUIVersion = oClientInfo.oSessionCache.glGetValue("System", "UI", "Version", 0);
            if (lUIVersion != 0) return lUIVersion;
            // Without a current database the method returns 50 without caching it, so a later call
            // after choosing a database can still find a configured value.
            if (oClientInfo.oClientProperties.get_sCurrentDatabase(false).bIsNullOrEmpty()) return 50;

            lUIVersion = GeneralProperties.glGetGeneralProperty(oClientInfo, "ForceUIVersion", null, 0, 0);

            if (lUIVersion == 0) lUIVersion = User.glGetUserPreference(oClientInfo, "UIVersion", true, false, 0);
            if (lUIVersion == 0) lUIVersion = DataTypeFunctions.glCInt(Settings.gvntGetSetting(oClientInfo, "UIVersion", null));

            if (lUIVersion == 0) lUIVersion = 50;

            // Caching makes later calls in this session skip the lookups, including the fallback
            // value 50.
            oClientInfo.oSessionCache.gbSetValue("System", "UI", "Version", lUIVersion);

            return lUIVersion;

        }





        /// <summary>
        /// The path is made from the TempPath setting (or system temp plus "dorrador"), then the
        /// database, then the user if wanted, then the subfolder. The folder is created on demand.
        /// "" means it could not be created.
        /// </summary>
        public static string gsGetTempPath(ClientInfo oClientInfo, bool bWithUserID, string sSubPath)
        {
            string sTempPath = Settings.gsGetSetting(oClientInfo, "TempPath", "");

            if (sTempPath.bIsNullOrEmpty())
            {
                // Without a TempPath setting, the base is a subfolder of the system temp folder.
                sTempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dorrador");
            }

            // get_sCurrentDatabase(true) supplies the database part, which keeps files of
            // different databases apart.
            sTempPath = System.IO.Path.Combine(sTempPath, oClientInfo.oClientProperties.get_sCurrentDatabase(true));

            if (bWithUserID) sTempPath = System.IO.Path.Combine(sTempPath, oClientInfo.oClientProperties.sCurrentUser);

            if (sSubPath.bIsNotNullOrEmpty()) sTempPath = System.IO.Path.Combine(sTempPath, sSubPath);

            Folder oFolder = null;

            try
            {
                // An exception while creating the folder is swallowed and handled like a null
                // result: it is logged and "" is returned.
                oFolder = FileSystem.CreateFolder(sTempPath);
            }
            catch (Exception)
            {

            }
            if (oFolder == null)
            {
                oClientInfo.LogSysEvent("No Access To TempPath:" + sTempPath + StringFunctions.vbCrLf() + "Use Setting: TempPath to set temporary FilePath");
                return "";
            }


            return sTempPath;
        }


        /// <summary>
        /// Service categories for gbCheckServiceUser. Each category accepts fewer editions than the
        /// one before it.
        /// </summary>
        public enum wfEnumServiceTypes
        {
            Data = 0,
            Business = 1,
            B2B = 2
        }


        /// <summary>
        /// Web service access needs both the general property and the user's own preference. A
        /// missing session, a disabled property or a preference of 0 each give false.
        /// </summary>
        public static bool gbCheckServiceAllowed(ClientInfo oClientInfo)
        {
            if (oClientInfo == null) return false;

            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "WebServiceAccessAllowed", false, 0, 0) == false) return false;

            // The preference is read as a number, and any non-zero value allows access.
            if (User.glGetUserPreference(oClientInfo, "WebServiceAccessAllowed", false, false, 0) == 0) return false;

            return true;
        }

        public static bool gbCheckServiceUser(ClientInfo oClientInfo, wfEnumServiceTypes lType)
        {
            // dieser User ist nicht erlaubt
            if (oClientInfo.oClientProperties.sCurrentUser.ToLower() == "shop") return false;

            // data
            switch (lType)
            {
                // Data service: allowed with a service edition SVD, SVB or SVE, or with any of the
                // listed application editions.
                case wfEnumServiceTypes.Data:
                    // check Edition for DatenDienst
                    if (Editions.gbCheckUserEditions(oClientInfo, "SVD,SVB,SVE")) return true;
                    if (Editions.gbCheckUserEditions(oClientInfo, "BAS,CRM,WWS,HRM,FMS,PPS,MIS,ECO")) return true;
                    return false;
                // Business process service: only SVB or SVE among the service editions, and a
                // smaller set of application editions.
                case wfEnumServiceTypes.Business:
                    // check Edition for GeschäftsProzessDienst
                    if (Editions.gbCheckUserEditions(oClientInfo, "SVB,SVE")) return true;
                    if (Editions.gbCheckUserEditions(oClientInfo, "WWS,FMS,PPS,ECO")) return true;
                    return false;
                // B2B service: only SVE or ECO.
                case wfEnumServiceTypes.B2B:
                    // check Edition for Business To B2BServices
                    if (Editions.gbCheckUserEditions(oClientInfo, "SVE")) return true;
                    if (Editions.gbCheckUserEditions(oClientInfo, "ECO")) return true;
                    return false;
            }

            // Reached only for values outside the three defined enum members.
            return false;
        }




        /// <summary>
        /// Tests the raw edition string of the current user for SVD, SVB or SVE as plain
        /// case-sensitive substrings. A missing row gives "" and therefore false.
        /// </summary>
        public static bool gbIsWebserviceUser(ClientInfo oClientInfo)
        {
            string sEdition = DataMethods.gsGetDBValue(oClientInfo, "Edition", "tsUserEditions", "UserName=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            if (sEdition.Contains("SVD") || sEdition.Contains("SVB") || sEdition.Contains("SVE")) return true;

            return false;
        }

        /// <summary>
        /// Same lookup, looking for the TAB edition as a substring.
        /// </summary>
        public static bool gbIsServiceONUser(ClientInfo oClientInfo)
        {
            string sEdition = DataMethods.gsGetDBValue(oClientInfo, "Edition", "tsUserEditions", "UserName=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            if (sEdition.Contains("TAB")) return true;

            return false;
        }

        /// <summary>
        /// No row, an empty value or "x" in either case counts as having no edition.
        /// </summary>
        public static bool gbIsNoEditionUser(ClientInfo oClientInfo)
        {
            string sEdition = DataMethods.gsGetDBValue(oClientInfo, "Edition", "tsUserEditions", "UserName=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            if (sEdition.bIsNullOrEmpty()) return true;
            if (sEdition.ToLower() == "x") return true;

            return false;
        }



        /// <summary>
        /// Moves a logged-in user to another database, division and booking date by logging the old
        /// session off and creating a new internal-mode session. On failure it returns null with
        /// sErrorMsg set, and the old session is gone in every case.
        /// </summary>
        public static ClientInfo goLoginChangeDBDivision(ClientInfo oClientInfoOld, string sDatabase, int lDivisionNr, DateTime dtBookingDate,
          ref string sErrorMsg)
        {
            // The messages are translated up front while the old session still exists, because
            // translation needs a live session. The indices used below are 0 for re-login failure,
            // 1 for common permissions, 2 for division access, 3 for the period, 4 for the user
            // name and 5 for the database.
            string[] sLang = { "Interner Fehler beim Neuanmelden aufgetreten",
                                    "Sie haben keine Berechtigung für diese Betriebsstätte",
                                    "Sie haben keine Zugriffsberechtigung für diese Betriebsstätte",
                                    "Für das angegebene Buchungsdatum konnte keine gültige Periode ermittelt werden",
                                    "Fehler beim Ermitteln des Benutzernames aufgetreten",
                                    "Zugriff auf die Datenbank nicht zugelassen" };

            Dictionary.gbTranslateArray(oClientInfoOld, ref sLang);

            // The login name is read through the old session by the user's initials before that
            // session ends.
            string sUser = DataMethods.gsGetDBValue(oClientInfoOld, "UserName", "tsUsers", "UserInitials=" + oClientInfoOld.oClientProperties.sCurrentUser.gs2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // The logout event is raised before the actual logoff, so handlers still see the old
            // session.
            SysEvents.gbRaiseBeforeEventObject(oClientInfoOld, "Workplace", "Logout", "", null);

            ClientLogin.gbLogoff(oClientInfoOld);

            // The old session is already logged off at this point, even when the name lookup
            // failed.
            if (sUser.bIsNullOrEmpty())
            {
                sErrorMsg = sLang[4];
                return null;
            }

            // Internal mode with an empty password. Period 0 makes goLoginUser derive the period
            // from dtBookingDate, or from today when the date is invalid.
            ClientInfo oClientInfo = goLoginUser(sUser, "", sDatabase, oClientInfoOld.sAppName, lDivisionNr, dtBookingDate, 0, true);

            if (oClientInfo == null)
            {
                sErrorMsg = sLang[0];
                return null;
            }

            string sWhere = "ud.UserID=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " AND ud.DatabaseName=" + DataTools.gsStr2Sql(sDatabase);

            // The database access rule is the same as in goLoginUserErrCheck, checked through the
            // new session.
            if (DataMethods.gbDBExists(oClientInfo, "UserID", "tsUserDatabases ud INNER JOIN tsDatabases d ON ud.DatabaseName=d.DatabaseName", sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem) != true)
            {
                sErrorMsg = sLang[5];
                ClientLogin.gbLogoff(oClientInfo);
                return null;
            }

            // The permission check here includes the user and the target division, unlike the one
            // done inside goLoginUser.
            Permissions.Permissions.wfEnumPermissions lRet = Permissions.Permissions.gnCheckCommonPermissions(oClientInfo, oClientInfo.oClientProperties.sCurrentUser, lDivisionNr);

            if (lRet == Permissions.Permissions.wfEnumPermissions.wfPermissionError)
            {
                sErrorMsg = sLang[1];
                ClientLogin.gbLogoff(oClientInfo);
                return null;
            }

            // Access to the division is also checked as an entity permission on the Divisions
            // table.
            if (Permissions.EntityPermissions.gbGetEntityPermission(oClientInfo, "Divisions", lDivisionNr, "") != true)
            {
                sErrorMsg = sLang[2];
                ClientLogin.gbLogoff(oClientInfo);
                return null;
            }

            // The booking date must lie within the first and last day of the session's period. For
            // example, a default date of year 1 is replaced by today inside goLoginUser, but the
            // original date is compared here, so it fails with message 3.
            DateTime dtBegin = Period.gdtPeriod2Date(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod, true);
            DateTime dtEnd = Period.gdtPeriod2Date(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod, false);

            if (dtBookingDate < dtBegin || dtBookingDate > dtEnd)
            {
                sErrorMsg = sLang[3];
                ClientLogin.gbLogoff(oClientInfo);
                return null;
            }
            return oClientInfo;

        }



    }
}
