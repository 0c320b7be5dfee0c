/*
 * Holds the state shared by an admin session: database credentials, the current language and its
 * translation dictionary, master databases cached per server, and lazily built settings,
 * registered modules and AppInstances. Setting sLanguage loads a dictionary file from the
 * directory of the admin executable. sGetTerm then answers lookups from that dictionary and
 * appends unknown terms to the same file with an empty translation. All LogSysEvent overloads end
 * in writers that tag entries with this class and the current database user. Commands are
 * collected here through RegisterCommand and later copied out, filtered by type, whenever a
 * Commands object is constructed.
 */
using System;
using System.Collections;
using System.Data.SqlClient;

using dorrador.Sys.Data;
using dorrador.Sys.FileObjects;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

using wfEnumLogEventCategories = dorrador.Sys.Data.PublicEnums.wfEnumLogEventCategories;

namespace dorrador.FrontendApp.ASPRegistration
{
    #region class DictionaryEntry
    /// <summary>
    /// One dictionary entry keyed by sTerm; sTrans stays empty for terms that sGetTerm added
    /// because they were not found.
    /// </summary>
    public class DictionaryEntry
    {
        public string sTerm;
        public string sTrans;
    } // class DictionaryEntry
    #endregion // class DictionaryEntry

    #region class AdminInfo
    /// <summary>
    /// AdminInfos are holder classes for specific application information as needed by wfAdmin.exe
    /// It acts as a container that populates most other Admin/Server (Front-End-App) classes initially
    /// and helps to reuse needed information for user of wfAdmin.exe, while moving around in its user interface.
    /// An AdminInfo though allows to change settings or set objects into certain states.
    /// </summary>
    public class AdminInfo
    {
        private string msAdminExecutablePath;
        private AppInstances moAppInstances;
        private string msDBUser;
        private string msDBPwd;
        private string msLanguage;

        private Collection mcolCommands;
        private Settings moSettings;
        private Collection mcolMasterDBs;
        private RegisteredModules moRegisteredModules;

        private Collection mcolDictionary;
        private string msDictionaryPath;


        /// <summary>
        /// Created on first access and kept until Refresh discards it.
        /// </summary>
        public AppInstances oAppInstances
        {
            get
            {
                if (moAppInstances == null) moAppInstances = new AppInstances(this);
                return moAppInstances;
            }
        }

        /// <summary>
        /// Forwards to oMasterDB, so both names share the same per-server cache.
        /// </summary>
        public Database get_oMasterDB(string sServer)
        {
            return oMasterDB(sServer);
        }

        public Database oMasterDB(string sServer)
        {
            Database oDB = null;
            if (mcolMasterDBs == null) mcolMasterDBs = new Collection();
            // A server not yet cached makes the lookup throw; the empty catch turns that into oDB
            // staying null.
            try
            {
                oDB = (Database)mcolMasterDBs[sServer];
            }
            catch
            {
            }
            if (oDB == null)
            {
                // One master Database is created per server name and cached under it, so repeated
                // calls for the same server return the same object.
                oDB = new Database(this, wfEnumAdminDatabaseTypes.wfDatabaseTypeMaster, "master", sServer);
                mcolMasterDBs.Add(oDB, sServer);
            }
            return oDB;
        }

        public Settings oSettings
        {
            get
            {
                if (moSettings == null) moSettings = new Settings(this);
                return moSettings;
            }
        }

        public RegisteredModules oRegisteredModules
        {
            get
            {
                if (moRegisteredModules == null) moRegisteredModules = new RegisteredModules(this);
                return moRegisteredModules;
            }
        }

        public string sDBUser
        {
            get { return msDBUser; }
            set { msDBUser = value; }
        }

        public string sDBPwd
        {
            get { return msDBPwd; }
            set { msDBPwd = value; }
        }


        public string sLanguage
        {
            get { return msLanguage; }
            set
            {
                // Assigning a language rebuilds the dictionary from scratch. msDictionaryPath is
                // set only in this setter, so sGetTerm relies on sLanguage having been assigned
                // first.
                msLanguage = value;

                mcolDictionary = new Collection();

                FileReader oReader = null;
                try
                {
                    msAdminExecutablePath = oSettings.sGetSetting("AdminExecutablePath");
                    if (msAdminExecutablePath.bIsNullOrEmpty()) LogSysEvent("There is no AdminExecutablePath-entry in tsSettings!");
                    // For language "EN" the dictionary is the file wfAdminDict_EN.txt in the
                    // directory taken from the AdminExecutablePath setting.
                    msDictionaryPath = FileSystem.GetDirectoryName(msAdminExecutablePath) + "\\wfAdminDict_" + sLanguage + ".txt";
                    oReader = FileSystem.OpenTextFile(msDictionaryPath);

                    string sLine;
                    DictionaryEntry oEntry;
                    while (true)
                    {
                        sLine = oReader.ReadLine();
                        // The first null or empty line ends loading, so a blank line in the middle
                        // of the file hides every entry after it.
                        if (sLine.bIsNullOrEmpty()) break;
                        oEntry = new DictionaryEntry();
                        // Lines have the form "term","translation", the same form sGetTerm writes.
                        // Splitting on the quote-comma-quote separator leaves an opening quote on
                        // the term, which taking the text from position 2 drops, and a closing
                        // quote on the translation, which the next line trims. Example:
                        // "Open","Offen" gives term Open and translation Offen.
                        oEntry.sTerm = StringFunctions.Mid(StringFunctions.Split(sLine, "\",\"")[0], 2);
                        oEntry.sTrans = StringFunctions.Split(sLine, "\",\"")[1];
                        if (StringFunctions.Right(oEntry.sTrans, 1) == "\"") oEntry.sTrans = StringFunctions.Left(oEntry.sTrans, StringFunctions.Len(oEntry.sTrans) - 1);
                        if (oEntry.sTerm.bIsNotNullOrEmpty())
                        {
                            try
                            {
                                // Adding a term that is already present throws and is skipped, so
                                // the first line for a term wins.
                                mcolDictionary.Add(oEntry, oEntry.sTerm);
                            }
                            catch
                            {
                            } // ignore existing entries
                        }
                    }
                }
                catch
                {
                } // ignore any errors
                // The reader is closed whether or not loading stopped early; entries read before
                // an error stay in the dictionary.
                if (oReader != null) oReader.Close();
            }
        }

        /// <summary>
        /// Reads the database user and password of an AppInstance from the registry
        /// </summary>
        /// <param name="sAppInstance">The AppInstance</param>
        /// <returns>Always true</returns>
        public bool InitFromRegistry(string sAppInstance)
        {
            {
                // get DB-User and Pwd from Registry
                sDBUser = StringFunctions.gsDecryptString(SysOptions.get_sOption("SysUser", sAppInstance));
                // Both credentials are read per AppInstance from the options named SysUser and
                // SysPWD and pass through gsDecryptString before being assigned.
                sDBPwd = StringFunctions.gsDecryptString(SysOptions.get_sOption("SysPWD", sAppInstance));
            }
            return true;
        }

        #region Logging
        public void LogSysEvent(string sMessage)
        {
            // The overloads fill in defaults step by step: the error entry type, then the category
            // Other, then that category converted to its integer id. All of them end in the
            // four-argument overload.
            LogSysEvent(sMessage, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
        }
        public void LogSysEvent(string sMessage, wfEnumEventLogEntryTypes lEventType)
        {
            LogSysEvent(sMessage, lEventType, wfEnumLogEventCategories.Other);
        }
        public void LogSysEvent(string sMessage, wfEnumEventLogEntryTypes lEventType, wfEnumLogEventCategories lEventID)
        {
            LogSysEvent(sMessage, lEventType, DataTypeFunctions.glCInt(lEventID));
        }

        public void LogSysEvent(string sMessage, wfEnumEventLogEntryTypes lEventType, int lEventID)
        {
            // Every entry goes to the log named "dorrador".
            string sLogName = "dorrador";
            {
                // Prefixes the source and current DB user so entries can be told apart in the
                // shared "dorrador" log.
                sMessage = "AdminInfo," + sDBUser + StringFunctions.vbCrLf() + sMessage;
            }
            BasicFunctions.LogSysEvent(sMessage, sLogName, lEventType, lEventID);
        }

        public void LogSysEvent(System.Exception oException, string sProlog)
        {
            LogSysEvent(oException, sProlog, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError, wfEnumLogEventCategories.Other);
        }

        public void LogSysEvent(System.Exception oException, string sProlog, wfEnumEventLogEntryTypes lEventType, wfEnumLogEventCategories lEventID)
        {
            string sLogName = "dorrador";
            // Builds the message in layers. With prolog "Load failed" and user "u1" the text reads
            // "AdminInfo", "User: u1", "Load failed :" and then the exception text, each on its
            // own line.
            if (sProlog.bIsNotNullOrEmpty()) sProlog = sProlog + " :" + StringFunctions.vbCrLf();
            if (oException != null) sProlog += oException.ToString();
            {
                sProlog = "User: " + sDBUser + StringFunctions.vbCrLf() + sProlog;
            }
            {
                sProlog = "AdminInfo" + StringFunctions.vbCrLf() + sProlog;
            }
            BasicFunctions.LogSysEvent(sProlog, sLogName, lEventType, DataTypeFunctions.glCInt(lEventID));
        }
        #endregion Logging

        /// <summary>
        /// Looks up a term in the dictionary based on the user's language.
        /// </summary>
        /// <param name="sTerm">The term to look up</param>
        /// <returns>The translation of the term synchronously to the parameter</returns>
        public string sGetTerm(string sTerm)
        {
            // Null or empty terms return "" without touching the dictionary or the file.
            if (sTerm.bIsNullOrEmpty()) return "";
            else
            {
                // Line breaks are stored as <BR> so that a multi-line term fits on one line of the
                // dictionary file. Every returned value turns <BR> back into line breaks.
                sTerm = StringFunctions.Replace(sTerm, StringFunctions.vbCrLf(), "<BR>");
                DictionaryEntry oEntry;
                try
                {
                    oEntry = (DictionaryEntry)mcolDictionary[sTerm];
                    // A known term with an empty translation falls back to the term itself.
                    if (oEntry.sTrans.bIsNullOrEmpty())
                        return StringFunctions.Replace(sTerm, "<BR>", StringFunctions.vbCrLf());
                    else
                        return StringFunctions.Replace(oEntry.sTrans, "<BR>", StringFunctions.vbCrLf());
                }
                catch // if term is not found
                {
                    // Add term to dictionary
                    oEntry = new DictionaryEntry();
                    oEntry.sTerm = sTerm;
                    oEntry.sTrans = "";
                    // Caching the unknown term sends later lookups of it down the
                    // empty-translation branch, so the file gets at most one new line per term
                    // while this dictionary lives.
                    mcolDictionary.Add(oEntry, oEntry.sTerm);
                 
                    // Add term to TranslationFile
                    FileWriter oWriter;
                    if (FileSystem.FileExists(msDictionaryPath))
                        oWriter = FileSystem.AppendTextFile(msDictionaryPath);
                    else
                        oWriter = FileSystem.CreateTextFile(msDictionaryPath, true);

                    // Written in the same "term","" form that the sLanguage setter parses, so the
                    // term loads back as untranslated next time.
                    oWriter.WriteLine("\"" + oEntry.sTerm + "\",\"\"");                    
                    oWriter.Close();
                    
                    // An untranslated term is returned as given, with its line breaks restored.
                    return StringFunctions.Replace(sTerm, "<BR>", StringFunctions.vbCrLf());
                }
            }
        }

        public void Refresh()
        {
            // Dropping the cache and then reading the property rebuilds AppInstances from the
            // current settings right away, not on next use.
            moAppInstances = null;
            AppInstances oUpdate = oAppInstances;
        }

        public void RegisterCommand(Command oCmd)
        {
            // Each command is added with an empty key. Commands objects constructed afterwards
            // copy the registered commands that match their type and subtype.
            colCommands.Add(oCmd, "");
        }

        public void ClearCommands()
        {
            // Affects only Commands objects built after this call; those already built keep the
            // commands they copied.
            mcolCommands = new Collection();
        }

        internal Collection colCommands
        {
            get
            {
                if (mcolCommands == null) mcolCommands = new Collection();
                return mcolCommands;
            }
        }

    } // class AdminInfo
    #endregion
}
