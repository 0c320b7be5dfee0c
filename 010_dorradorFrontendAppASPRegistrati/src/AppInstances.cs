/*
 * Models the AppInstances listed in the admin settings. AppInstances creates one AppInstance per
 * configured name when constructed. Each AppInstance copies its system and global database name
 * and server from the settings at once and reads its version from dorrador.xml in its AppPath.
 * Template databases, user databases and add-in modules are built on first access and then cached:
 * templates come from the settings, user databases from the tsDatabases table of the global
 * database. AppInstanceVersion reads the Version node of dorrador.xml and leaves zeros and empty
 * strings when the path or file is unavailable.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;

using dorrador.Sys.Data;
using dorrador.Sys.FileObjects;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.FrontendApp.ASPRegistration
{
    #region class AppInstance
    /// <summary>
    /// Describes a single DORRADOR AppInstance object that has been registered with Admin via wfRegister.exe
    /// and is accessible via wfAdmin.exe. An AppInstance object holds a reference to other
    /// areas of an AppInstance, such as a set of TemplateDBs
    /// </summary>
    public class AppInstance : ICommandInterface
    {
        private Database moSystemDB;
        private Database moGlobalDB;
        private Databases moTemplateDBs;
        private Databases moUserDBs;
        private AddInModules moAddInModules;
        private string msName;
        private DynamicObject moProperties;
        private AdminInfo moAdminInfo;
        private Commands moCommands;
        private AppInstanceVersion moVersion;

        #region Properties
        public AdminInfo oAdminInfo { get { return moAdminInfo; } }
        public Database oSystemDB
        {
            get
            {
                if (moSystemDB == null)
                {
                    // Without both a name and a server, null is returned and nothing is cached, so
                    // the properties are checked again on every access.
                    if (oProperties.get_sProp("SysDBName", "").bIsNullOrEmpty() || oProperties.get_sProp("SysDBServer", "").bIsNullOrEmpty()) return null;
                    moSystemDB = new Database(this, wfEnumAdminDatabaseTypes.wfDatabaseTypeSystem, oProperties.get_sProp("SysDBName", ""), oProperties.get_sProp("SysDBServer", ""));
                }
                return moSystemDB;
            }
        }

        public Database oGlobalDB
        {
            get
            {
                if (moGlobalDB == null)
                {
                    // Same rule as oSystemDB. A missing global name or server returns null, which
                    // in turn leaves oUserDBs empty.
                    if (oProperties.get_sProp("GlobalDBName", "").bIsNullOrEmpty() || oProperties.get_sProp("GlobalDBServer", "").bIsNullOrEmpty()) return null;
                    moGlobalDB = new Database(this, wfEnumAdminDatabaseTypes.wfDatabaseTypeGlobal, oProperties.get_sProp("GlobalDBName", ""), oProperties.get_sProp("GlobalDBServer", ""));
                }
                return moGlobalDB;
            }
        }

        public Databases oTemplateDBs
        {
            get
            {
                // Built once per AppInstance, so later changes to the template settings are not
                // seen by this object.
                if (moTemplateDBs == null)
                {
                    moTemplateDBs = new Databases(this, wfEnumAdminDatabaseTypes.wfDatabaseTypeTemplate);
                    Database oDB;

                    // Each template key from the settings becomes a Database whose DBName,
                    // ServerName and Desc are read for that key. It is stored under the key name.
                    foreach (string sKey in moAdminInfo.oSettings.colTemplates(sName))
                    {
                        oDB = new Database(this, wfEnumAdminDatabaseTypes.wfDatabaseTypeTemplate, moAdminInfo.oSettings.sGetTemplateSetting(sName, sKey, "DBName"), moAdminInfo.oSettings.sGetTemplateSetting(sName, sKey, "ServerName"));
                        oDB.msKeyName = sKey;
                        oDB.msDesc = moAdminInfo.oSettings.sGetTemplateSetting(sName, sKey, "Desc");
                        moTemplateDBs.Add(oDB, oDB.sKeyName);
                    }
                }
                return moTemplateDBs;
            }
        }

        public Databases oUserDBs
        {
            get
            {
                if (moUserDBs == null)
                {                  
                    moUserDBs = new Databases(this, wfEnumAdminDatabaseTypes.wfDatabaseTypeUser);
                    // The empty collection is cached before the connection attempt. So when there
                    // is no global database or bConnect fails, the empty list is returned now and
                    // on every later access of this AppInstance.
                    Database oGlobal = oGlobalDB;
                    if (oGlobal == null || !oGlobal.bConnect()) return moUserDBs;

                    // Rows are sorted by description, which sets the insertion order. DatabaseName
                    // becomes the key, while DBName and ServerName give the database location.
                    Recordset rsDBs = oGlobal.rsOpenRecordset("SELECT * FROM tsDatabases ORDER BY DatabaseDesc");

                    Database oDB;
                    while (!rsDBs.EOF)
                    {
                        oDB = new Database(this, wfEnumAdminDatabaseTypes.wfDatabaseTypeUser, rsDBs.get_Item("DBName").sValue, rsDBs.get_Item("ServerName").sValue);
                        oDB.msKeyName = rsDBs.get_Item("DatabaseName").sValue;
                        oDB.msDesc = rsDBs.get_Item("DatabaseDesc").sValue;
                        moUserDBs.Add(oDB, oDB.sKeyName);
                        
                        rsDBs.MoveNext();
                    }
                    rsDBs.Close();
                }
                return moUserDBs;
            }
        }

        public AddInModules oAddInModules
        {
            get
            {
                if (moAddInModules == null) moAddInModules = new AddInModules(this);
                return moAddInModules;
            }
        }

        public DynamicObject oProperties
        {
            get
            {
                // Normally already filled by the constructor; it is recreated empty only after
                // Clear has dropped it.
                if (moProperties == null) moProperties = new DynamicObject();
                return moProperties;
            }
        }

        public Commands oCommands
        {
            get
            {
                // Built on first use from the commands registered on the AdminInfo at that moment,
                // filtered to the AppInstance command type.
                if (moCommands == null)
                    moCommands = new Commands(moAdminInfo, wfEnumAdminCommandTypes.wfCommandTypeAppInstance, wfEnumAdminDatabaseTypes.wfDatabaseTypeNone);
                return moCommands;
            }
        }

        public string sName { get { return msName; } }

        public string sDesc
        {
            get
            {
                string sVersion;
                // A main version of 0 means dorrador.xml could not be read, and the instance is
                // shown as "2.x".
                if (moVersion.lMain == 0)
                    sVersion = "2.x";
                else
                    sVersion = moVersion.sDesc + " - " + moVersion.sBuild;

                // For example, instance "Prod" with version Desc "5.1" and Build "1234" gives
                // "Prod (5.1 - 1234)", and "Prod (2.x)" when the main version is 0.
                return msName + " (" + sVersion + ")";
            }
        }
        #endregion

        /// <summary>
        /// Releases the cached databases, add-ins, properties and the AdminInfo reference, and
        /// empties the name. The cached command list and version object are kept.
        /// </summary>
        public void Clear()
        {
            moSystemDB = null;
            moGlobalDB = null;
            moTemplateDBs = null;
            moUserDBs = null;
            moAddInModules = null;
            msName = "";
            moProperties = null;
            moAdminInfo = null;
        }

        public AppInstance(AdminInfo oAdminInfo, string sName)
        {
            msName = sName;
            moAdminInfo = oAdminInfo;

            // Only the four database name and server values are copied into the property bag here;
            // the oSystemDB and oGlobalDB getters read them from there.
            moProperties = new DynamicObject();
            moProperties.set_Prop("SysDBName", oAdminInfo.oSettings.sGetInstanceSetting(sName, "SysDBName"));
            moProperties.set_Prop("SysDBServer", oAdminInfo.oSettings.sGetInstanceSetting(sName, "SysDBServer"));
            moProperties.set_Prop("GlobalDBName", oAdminInfo.oSettings.sGetInstanceSetting(sName, "GlobalDBName"));
            moProperties.set_Prop("GlobalDBServer", oAdminInfo.oSettings.sGetInstanceSetting(sName, "GlobalDBServer"));

            // Reading the version here means that building AppInstances reads each instance's
            // AppPath setting and opens its dorrador.xml when that file exists.
            moVersion = new AppInstanceVersion(oAdminInfo, sName);
        }

    } // class AppInstance
    #endregion // class AppInstance

    #region class AppInstances
    /// <summary>
    /// Collection of all known AppInstance object within AppInstances,
    /// based on the information in tsSettings.
    /// </summary>
    public class AppInstances : IEnumerable, ICommandInterface
    {
        private AdminInfo moAdminInfo;
        private Commands moCommands;
        private Collection mcolAppInstances;


        #region IEnumerator
        [IndexerName("oItem")]
        public AppInstance this[int lIndex]
        {
            get
            {
                try
                {
                    // A failed lookup returns null instead of throwing, as in the other collection
                    // classes.
                    return (AppInstance)mcolAppInstances[lIndex];
                }
                catch
                {
                    return null;
                }
            }
        }

        [IndexerName("oItem")]
        public AppInstance this[string sIndex]
        {
            get
            {
                try
                {
                    // Keys are instance names from the settings, so an unknown name yields null.
                    return (AppInstance)mcolAppInstances[sIndex];
                }
                catch
                {
                    return null;
                }
            }
        }

        public int lCount()
        {
            // Returns 0 rather than failing when no collection exists.
            if (mcolAppInstances == null) return 0;
            else return mcolAppInstances.Count();
        }


        public IEnumerator GetEnumerator()
        {
            if (mcolAppInstances == null) mcolAppInstances = new Collection();
            return mcolAppInstances.GetEnumerator();
        }
        #endregion // IEnumerator

        #region ICommandInterface Members
        public Commands oCommands
        {
            get
            {
                if (moCommands == null) moCommands = new Commands(moAdminInfo, wfEnumAdminCommandTypes.wfCommandTypeRoot, wfEnumAdminDatabaseTypes.wfDatabaseTypeNone);
                return moCommands;
            }
        }
        #endregion // Commands

        public AppInstances(AdminInfo oAdminInfo)
        {
            moAdminInfo = oAdminInfo;
            mcolAppInstances = new Collection();
            AppInstance oAppInstance;
            // One AppInstance per name listed in the settings, keyed by that name.
            foreach (string sAppInstance in oAdminInfo.oSettings.colAppInstances)
            {
                oAppInstance = new AppInstance(oAdminInfo, sAppInstance);
                mcolAppInstances.Add(oAppInstance, sAppInstance);
            }
        }

    } // class AppInstances
    #endregion // class AppInstances

    #region class AppInstanceVersion
    /// <summary>
    /// Detail information about the dorrador version of a specific
    /// AppInstance.
    /// </summary>
    public class AppInstanceVersion
    {
        public int lMain;
        public int lSub;
        public string sDesc;
        public string sBuild;

        /// <summary>
        /// Initialize using an AdminInfo and a specific AppInstance
        /// </summary>
        /// <param name="oAdminInfo">The AdminInfo object</param>
        /// <param name="sInstance">The AppInstance</param>
        /// <returns>True, if information could be retrieved, false otherwise</returns>
        public bool bInit(AdminInfo oAdminInfo, string sInstance)
        {
            // Fields are reset first, so any failure leaves lMain at 0, which sDesc shows as
            // "2.x".
            lMain = 0;
            lSub = 0;
            sDesc = "";
            sBuild = "";
            string sPath = oAdminInfo.oSettings.sGetInstanceSetting(sInstance, "AppPath");
            // Returns false without touching the file system when no AppPath is configured.
            if (sPath.bIsNullOrEmpty()) return false;

            // The version file is expected as dorrador.xml directly in the instance's AppPath.
            sPath += "\\dorrador.xml";
            if (!FileSystem.FileExists(sPath)) return false;
            return bInit(sPath);
        }

        /// <summary>
        /// Initialize using a path to dorrador.xml
        /// </summary>
        /// <param name="sPath">The path</param>
        /// <returns>True, if information could be retrieved, false otherwise</returns>
        public bool bInit(string sPath)
        {
            lMain = 0;
            lSub = 0;
            sDesc = "";
            sBuild = "";

            XmlDocument oDoc = new XmlDocument();
            // If the document does not load, the reset values stay in place and false is returned.
            if (!oDoc.load(sPath)) return false;

            // Each value is read from a child of the root element, with "" as the default when it
            // is missing. For example, <Version><Main>5</Main><Sub>1</Sub></Version> gives lMain 5
            // and lSub 1.
            lMain = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oDoc.documentElement, "Version/Main", ""));
            lSub = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oDoc.documentElement, "Version/Sub", ""));
            sDesc = XmlFunctions.gsGetXMLSubNodeText(oDoc.documentElement, "Version/Desc", "");
            sBuild = XmlFunctions.gsGetXMLSubNodeText(oDoc.documentElement, "Version/Build", "");
            return true;
        }

        public AppInstanceVersion(AdminInfo oAdminInfo, string sInstance)
        {
            // The result is not kept; callers detect a failed read through lMain being 0.
            bInit(oAdminInfo, sInstance);
        }

        public AppInstanceVersion(ClientInfo oClientInfo)
        {
            // This path is built from the client's AppPath and goes straight to bInit(string) with
            // no existence check. A failed load leaves the reset values in place.
            bInit(oClientInfo.sAppPath + "\\dorrador.xml");
        }

    } // class AppInstanceVersion
    #endregion // class AppInstanceVersion
}
