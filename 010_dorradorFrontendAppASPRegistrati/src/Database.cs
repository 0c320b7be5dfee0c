/*
 * Wraps one SQL Server database on a given server. It opens a single SQL-authenticated connection
 * using the user and password from AdminInfo, runs text commands and readers over it, and keeps at
 * most one transaction at a time. Callers must call bConnect before lExecute or rsOpenRecordset,
 * and close with bCloseConnection. Every command joins the current transaction, so begin, work and
 * commit or rollback all share one open connection. Before any SQL runs, msUnicode turns string
 * literals into Unicode literals. bExists and oDocumentsDB look databases up in sysdatabases
 * through the Database returned by oMasterDB.
 */
using System;
using dorrador.Sys.Data;
using System.Data;
using System.Data.SqlClient;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ASPRegistration
{
    public class Database : ICommandInterface
    {
        #region public Functionality

        /// <summary>
        /// Guards the lookup in oDocumentsDB; while it is false, each read of that property builds
        /// the documents Database again and checks that it exists.
        /// </summary>
        private bool mbDocumentsDBChecked = false;

        /// <summary>
        /// Takes AdminInfo from the app instance, so oAppInstance must not be null here.
        /// </summary>
        public Database( AppInstance oAppInstance, wfEnumAdminDatabaseTypes lDatabaseType,  string sDBName, string sServer)
        {
            this.moAppInstance = oAppInstance;
            this.moAdminInfo = oAppInstance.oAdminInfo;
            this.mlDatabaseType = lDatabaseType;
            this.msDBName = sDBName;
            this.msServer = sServer;
        }
        /// <summary>
        /// Use when there is no AppInstance; oAppInstance then returns null.
        /// </summary>
        public Database(AdminInfo oAdminInfo, wfEnumAdminDatabaseTypes lDatabaseType, string sDBName, string sServer)
        {
            this.moAppInstance = null;
            this.moAdminInfo = oAdminInfo;
            this.mlDatabaseType = lDatabaseType;
            this.msDBName = sDBName;
            this.msServer = sServer;
        }
        public string sDBName { get { return msDBName; } }
        public string sServer { get { return msServer; } }
        public wfEnumAdminDatabaseTypes lDatabaseType { get { return mlDatabaseType; } }
        public bool bExists
        {
            get
            {
                // Opens its own connection on the server's lookup database rather than this one,
                // so it works even when this database cannot be opened. It returns false if that
                // connection fails.
                Database oDB = moAdminInfo.oMasterDB(this.sServer);
                if (!oDB.bConnect()) return false;
                // gs2Sql quotes the name for the SQL text; msUnicode later turns it into an N'...'
                // literal.
                string sQry = "SELECT * FROM sysdatabases WHERE Name=" + Sys.Data.Extensions.gs2Sql(this.sDBName);
                Recordset rs = oDB.rsOpenRecordset(sQry);
                bool l = rs.RecordCount > 0;
                oDB.bCloseConnection();
                return l;
            }
        }

        /// <summary>
        /// teste ob der Server connected ist und die übergebene DB erreicht werden kann
        /// </summary>
        /// <returns>datenbank ok?</returns>
        public bool bValid
        {
            get
            {
                // The first bConnect call, here or elsewhere, sets both flags, so later reads
                // return the cached result without reconnecting.
                if (!mbValidChecked)
                {
                    this.bConnect();
                    this.bCloseConnection();
                }

                return mbValid;
            }
        }
        public string sKeyName { get { return msKeyName; } }
        public string sDesc { get { return msDesc; } }

        public Database oDocumentsDB
        {
            get
            {
                
                if (!mbDocumentsDBChecked)
                {
                    // Derives the documents database name from this one, e.g. "wfUser_Alpha"
                    // becomes "wfUserDocuments_Alpha". The result stays on the same server.
                    string sDBName = "wfUserDocuments_" +StringFunctions.Replace(this.sDBName, "wfUser_", "",false);
                    moDocumentsDB = new Database(moAppInstance, wfEnumAdminDatabaseTypes.wfDatabaseTypeDocuments, sDBName, this.sServer);
                    // A documents database that does not exist on the server is reported as null
                    // rather than as an unusable object.
                    if (!moDocumentsDB.bExists) moDocumentsDB = null;
                }
                return moDocumentsDB;
            }
        }

        public Commands oCommands
        {
            get
            {
                // Created on first use and then reused; the command set is chosen by this
                // database's type.
                if (moCommands == null) moCommands = new Commands(moAdminInfo, wfEnumAdminCommandTypes.wfCommandTypeAppDatabase, this.mlDatabaseType);
                return moCommands;
            }
        }

        public AppInstance oAppInstance
        {
            get
            {
                return moAppInstance;
            }
        }

        public bool bConnected()
        {
            if (mcnn != null)
            {
                if (mcnn.State == ConnectionState.Open)
                    return true;
            }
            return false;
        }
        public bool bConnect()
        {
            // Reuses an already open connection, so repeated calls do not open a second one.
            if (this.bConnected()) return true;

            // Returns false without marking the database as checked, so bValid will still try to
            // connect later.
            if (msDBName.bIsNullOrEmpty() || msServer.bIsNullOrEmpty()) return false;

            string sConnect = "Data Source=" + msServer + ";Initial Catalog=" + msDBName + ";User ID=" + this.moAdminInfo.sDBUser + ";Password=" + this.moAdminInfo.sDBPwd + ";Integrated Security=false";
            try
            {
                mcnn = new SqlConnection(sConnect);
                mcnn.Open();
            }
            catch
            {
                // The log entry repeats the connection string without the password. The failure is
                // not rethrown; it shows up as a false return.
                BasicFunctions.LogSysEvent("Error connecting:" + "Data Source=" + msServer + ";Initial Catalog=" + msDBName + ";User ID=" + this.moAdminInfo.sDBUser, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError, 0);
            }
            // Both a success and a failed Open are cached here for bValid.
            mbValidChecked = true;
            this.mbValid = bConnected();
            return this.bConnected();
        }
        public bool bCloseConnection()
        {
            // Closing an unopened connection counts as success.
            if (!this.bConnected()) return true;

            try
            {
                mcnn.Close();
            }
            catch
            {
                // If Close throws, mcnn is kept, so bConnected may still report the old state.
                return false;
            }
            mcnn = null;
            return true;
        }
        public int lExecute(string sQry)
        {

            IDbCommand oCmd;
            // The caller's string is passed by ref, but msUnicode returns a new string and leaves
            // sQry unchanged.
            string sQry2 = msUnicode(ref sQry);


            oCmd = new SqlCommand(sQry2, (SqlConnection)mcnn);
            // Allows up to 600 seconds for long-running statements. The return value is the row
            // count reported by ExecuteNonQuery.
            oCmd.CommandTimeout = 600;
            oCmd.CommandType = System.Data.CommandType.Text;
            oCmd.Transaction = moTrans;

            int lRet = oCmd.ExecuteNonQuery();
            return lRet;

        }
        public Recordset rsOpenRecordset(string sQry)
        {

            // InStr returns 0 when " JOIN " is absent. Only then is " WHERE" given a WITH
            // (UPDLOCK) hint, e.g. "SELECT * FROM T WHERE a=1" becomes "SELECT * FROM T WITH
            // (UPDLOCK) WHERE a=1". Queries with a JOIN pass unchanged.
            if (StringFunctions.InStr(1, sQry, " JOIN ", false) == 0) sQry = StringFunctions.Replace(sQry, " WHERE", " WITH (UPDLOCK) WHERE", true);
            sQry = msUnicode(ref sQry);

            IDbCommand oCmd = new SqlCommand(sQry, (SqlConnection)this.mcnn);
            oCmd.CommandType = System.Data.CommandType.Text;
            oCmd.Transaction = moTrans;
            // The reader holds the connection open, so the Recordset should be used before
            // closing.
            IDataReader oReader = oCmd.ExecuteReader();
            return new Recordset(oReader);
        }
        public bool bBeginTrans()
        {
            if (!bConnected()) return false;
            // Only one transaction at a time; a second begin returns false instead of nesting.
            if (moTrans != null) return false;
            try
            {
                moTrans = mcnn.BeginTransaction();
            }
            catch
            {
                return false;
            }
            return true;

        }
        public bool bCommitTrans()
        {
            if (!bConnected()) return false;
            if (moTrans == null) return false;
            try
            {
                moTrans.Commit();
            }
            catch
            {
                return false;
            }
            // The transaction is cleared only after a successful commit; if Commit throws, moTrans
            // stays set.
            moTrans = null;
            return true;

        }
        public bool bRollbackTrans()
        {
            if (!bConnected()) return false;
            if (moTrans == null) return false;
            try
            {


                moTrans.Rollback();
            }
            catch
            {
                return false;
            }
            // After a successful rollback a new transaction can be started.
            moTrans = null;
            return true;

        }
        #endregion

        #region private Functionality

        /// <summary>
        /// Puts an N before the opening quote of every string literal not already preceded by N.
        /// Doubled quotes inside a literal are skipped. Example: "a='x''y'" becomes "a=N'x''y'". At
        /// the first quote the N is inserted, lPos moves onto the quote and bString turns on. The
        /// quote after x is followed by another quote, so lPos jumps past the pair. The quote after
        /// y ends the literal.
        /// </summary>
        private static string msUnicode(ref string sQry)
        {
            int lPos;
            bool bString = false;
            string sRes = sQry;

            lPos = StringFunctions.InStr(1, sRes, "'", true);
            while (lPos != 0)
            {
                if (bString)
                {
                    if (StringFunctions.Mid(sRes, lPos + 1, 1) != "'") bString = false;
                    else lPos += 1;
                }
                else
                {
                    if (StringFunctions.Mid(sRes, lPos - 1, 1) != "N")
                    {
                        sRes = StringFunctions.Left(sRes, lPos - 1) + "N" + StringFunctions.Mid(sRes, lPos);
                        // Moves lPos back onto the quote, which shifted right by one after the
                        // insert.
                        lPos += 1;
                    }
                    bString = true;
                }
                lPos = StringFunctions.InStr(lPos + 1, sRes, "'", true);
            }
            return sRes;

        }

        #endregion

        #region private Declarations
        private AppInstance moAppInstance;
        private AdminInfo moAdminInfo;
        private bool mbValid;
        private bool mbValidChecked;
        private string msDBName;
        private string msServer;
        private wfEnumAdminDatabaseTypes mlDatabaseType;
        private Database moDocumentsDB;
        private Commands moCommands;
        private IDbConnection mcnn;
        private IDbTransaction moTrans;


        /// <summary>
        /// Internal so code in this assembly can set them; sKeyName and sDesc expose them
        /// read-only.
        /// </summary>
        internal string msKeyName;
        internal string msDesc;

        #endregion

    }
}
