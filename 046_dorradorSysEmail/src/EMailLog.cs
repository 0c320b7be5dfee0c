/*
 * Keeps a copy of each mail's raw text and binary form in a separate log database, and can rebuild
 * a mail from that copy. The log database name is derived from the current user database.
 * mbCheckLogDB, which mSaveMailLog calls before each write, creates that database and its
 * tdLogInfo table on first use and adds the binary column to older ones. mSaveMailLog trims old
 * entries by a configurable number of days and keeps one row per mail, keyed by the mail ID and
 * the type EMail. mResaveMailFromLog reads that row back, deletes the current mail and saves the
 * logged text again in the mail's former folder.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Document;
using dorrador.Sys.Main;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
namespace dorrador.Sys.Email
{
    public class EMailLog
    {
        public EMailLog()
        {
        }
        /// <summary>
        /// Needs a log row for the mail: with no stored text it returns before anything is deleted.
        /// The existing mail is loaded and deleted before the logged text is saved again, and a
        /// folder ID of 0 is passed on as -1.
        /// </summary>
        public static void mResaveMailFromLog(ClientInfo oClientInfo, int lMailID)
        {
            MessageMime oMail;
            string sTemp = "";
            byte[] b = null;

            //'Generierten Mailtext aus Log holen.

            int lMailFolderID;
            string sDatabase;
            sDatabase = msGetDataBaseName(oClientInfo);
            lMailFolderID = DataMethods.glGetDBValue(oClientInfo, "FolderID", "tdMailInfos", "MailID=" + Conversions.ToString(lMailID));
            if (lMailFolderID == 0)
                lMailFolderID = -1;
            EMail oMail2;
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", sDatabase + "..tdLogInfo", "KeyType='EMail' and KeyID =" + Conversions.ToString(lMailID));
            // A failure while reading the log row is swallowed; if it happens before the text is
            // read, the empty text ends the method below.
            try
            {
                if (rs.EOF == false)
                {
                    sTemp = rs["LogInfo"].sValue;
                    b = rs["LogInfo2"].abyValue;
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Exception exception1 = ex;
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            if (sTemp == "")
                return;
            oMail = new MessageMime();
            oMail2 = new EMail();
            oMail2.gbLoadInfo(oClientInfo, lMailID);
            oMail2.gbDeleteInfo(oClientInfo, true, true, oClientInfo.oClientProperties.sCurrentUser, false, false);
            // The save receives the logged bytes as well as the text, and a failed save is
            // reported through oErrors instead of being thrown.
            if (oMail.gbSaveMail(oClientInfo, sTemp, lMailFolderID, "", ref lMailID, false, "", false, b) == false)
                oClientInfo.oErrors.bAdd(0, "Fehler beim Speichern des E-Mails.", "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
        }
        /// <summary>
        /// Retention comes from the MailLogDays setting. A value of -1 falls back to the general
        /// property of the same name, 0 turns logging off, and a final -1 keeps entries without age
        /// trimming. For example, 30 deletes rows whose LogDate is before midnight 30 days ago,
        /// then replaces this mail's row.
        /// </summary>
        public static void mSaveMailLog(ClientInfo oClientInfo, int lMailID, string sMailText, byte[] asMailText)
        {
            int lDays;
            string sSQL;
            lDays = DataTypeFunctions.glCInt(Main.Settings.gsGetSetting(oClientInfo, "MailLogDays", ""));
            if (lDays == -1)
                lDays = GeneralProperties.glGetGeneralProperty(oClientInfo, "MailLogDays", null);
            if (lDays == 0)
                return;
            if (mbCheckLogDB(oClientInfo))
            {
                string sLogDB = msGetDataBaseName(oClientInfo);
                if (lDays != -1)
                    DataMethods2.glDBDelete(oClientInfo, sLogDB + "..tdLogInfo", "LogDate< " + DataTools.gsDate2Sql(DataTypeFunctions.DateAdd("d", -1 * lDays, DateAndTime.Now).Date));
                // The old row for this mail is deleted first because (KeyID, KeyType) is the
                // table's primary key, so inserting a second row for the same mail would conflict.
                DataMethods2.glDBDelete(oClientInfo, sLogDB + "..tdLogInfo", "KeyID= " + Conversions.ToString(lMailID) + " and KeyType='EMail'");
                // The row is inserted with only its key and date; the text and the bytes are
                // written afterwards through separate memo and binary updates matched on the same
                // key.
                sSQL = "INSERT " + sLogDB + "..tdLogInfo(KeyID,KeyType,LogDate) VALUES($1$,$2$,$3$)";
                sSQL = StringFunctions.Replace(sSQL, "$1$", lMailID, true);
                sSQL = StringFunctions.Replace(sSQL, "$2$", DataTools.gsStr2Sql("EMail"), true);
                sSQL = StringFunctions.Replace(sSQL, "$3$", DataTools.gsDate2Sql(DateAndTime.Now), true);
                DataMethods2.glDBExecute(oClientInfo, sSQL);
                DataMethods2.gbUpdateMemo(oClientInfo, sLogDB + "..tdLogInfo", "LogInfo", sMailText, "KeyType='EMail' and KeyID =" + Conversions.ToString(lMailID));
                DataMethods2.gbUpdateBinary(oClientInfo, sLogDB + "..tdLogInfo", "LogInfo2", asMailText, "KeyType='EMail' and KeyID =" + Conversions.ToString(lMailID));
            }
        }
        /// <summary>
        /// Makes sure the log database, table and LogInfo2 column exist; it returns true when they
        /// do, and otherwise logs and rethrows the error, so callers never receive false.
        /// </summary>
        private static bool mbCheckLogDB(ClientInfo oClientInfo)
        {
            try
            {
                //Falls Datenbank nicht vorhanden, erstellen
                string sSQL;
                string sLogDB;
                if (mbCheckDatabase(oClientInfo) == false)
                {
                    //'Datenbank erstellen
                    sLogDB = msGetDataBaseName(oClientInfo);
                    sSQL = "CREATE DATABASE " + sLogDB;
                    DataMethods2.glDBExecuteNoTrans(oClientInfo, sSQL, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                    //'Systemtabelle anlegen
                    sSQL = "CREATE TABLE " + sLogDB + "..tdLogInfo( [KeyID] [int] NOT NULL , [KeyType] [nvarchar] (10) NOT NULL,  [LogInfo] [ntext] NULL,  [LogDate] [datetime] NULL  ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY] ";
                    DataMethods2.glDBExecuteNoTrans(oClientInfo, sSQL, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                    //'Primary Key anlegen
                    sSQL = "ALTER TABLE " + sLogDB + "..tdLogInfo WITH NOCHECK ADD CONSTRAINT [PK_tdLogInfo] PRIMARY KEY  CLUSTERED ([KeyID],[KeyType])  ON [PRIMARY] ";
                    DataMethods2.glDBExecuteNoTrans(oClientInfo, sSQL, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                    //'Spalte für binary Typen anlegen
                    sSQL = "ALTER TABLE " + sLogDB + "..tdLogInfo ADD LogInfo2 image NULL ";
                    // LogInfo2 is added by a separate ALTER, the same one used for existing
                    // databases, so new and older log databases end up with the same layout.
                    DataMethods2.glDBExecuteNoTrans(oClientInfo, sSQL, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                }
                else
                {
                    //Prüfung, ob Spalten vorhanden sind
                    sLogDB = msGetDataBaseName(oClientInfo);
                    try
                    {
                        // The 1=2 condition returns no row, but the query still fails when the
                        // LogInfo2 column is missing; that failure is the signal to add it.
                        DataMethods.gsGetDBValue(oClientInfo, "LogInfo2", sLogDB + "..tdLogInfo", "1=2");
                    }
                    catch (Exception ex)
                    {
                        Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                        Exception exception = ex;
                        //'Spalte für binary Typen anlegen
                        sSQL = "ALTER TABLE " + sLogDB + "..tdLogInfo ADD LogInfo2 image NULL ";
                        DataMethods2.glDBExecuteNoTrans(oClientInfo, sSQL, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                        Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Exception exception2 = ex;
                oClientInfo.LogSysEvent(Dictionary.gsTranslate(oClientInfo, "Fehler bei Anlage LogDB: " + exception2.Message));
                throw exception2;
            }
        }
        /// <summary>
        /// True when the log database name appears in master..sysdatabases; errors are logged and
        /// rethrown.
        /// </summary>
        private static bool mbCheckDatabase(ClientInfo oClientInfo)
        {
            bool functionReturnValue;
            Recordset rs = new Recordset();
            try
            {
                //Eintrag in der Master-Table suchen
                string sSQL;
                string sDatabase;
                sDatabase = msGetDataBaseName(oClientInfo);
                sSQL = "SELECT * FROM master..sysdatabases WHERE name=" + Data.Extensions.gs2Sql(sDatabase);
                rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
                functionReturnValue = rs.EOF == false;
                rs = null;
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Exception exception = ex;
                oClientInfo.LogSysEvent("mbCheckDatabase: " + exception.Message);
                throw exception;
            }
            return functionReturnValue;
        }
        /// <summary>
        /// Example: the current database wfUser_Demo gives wfUserLog_Demo; a name without the
        /// wfUser_ part just gets the wfUserLog_ prefix.
        /// </summary>
        private static string msGetDataBaseName(ClientInfo oClientInfo)
        {
            return "wfUserLog_" + StringFunctions.Replace(oClientInfo.oClientProperties.get_sCurrentDatabase(false), "wfUser_", "", false);
        }
    }
}
