/*
 * Finds add-on modules in an Install\Modules folder derived from the AdminExecutablePath setting
 * and keeps them in a keyed collection. RegisteredModules.bRefresh, run by the constructor,
 * rebuilds that collection from scratch. It loads each subfolder's dorrador.xml into a
 * RegisteredModule and keeps only those that loaded, keyed by folder name. Lookups by index or
 * name return null instead of throwing, and counting or enumerating works even before a collection
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.Sys.FileObjects;

namespace dorrador.FrontendApp.ASPRegistration
{
    /// <summary>
    /// Describes one add-on module read from its dorrador.xml. bValid is true only when the file
    /// loaded.
    /// </summary>
    public class RegisteredModule
    {
        private bool mbValid;
        public string sName;
        public string sPartnerID;
        public string sModuleID;
        public string sVersion;
        public string sDesc;
        public string sMinDBVersion;

        public bool bValid
        {
            get
            {
                return mbValid;
            }
        }

        /// <summary>
        /// When the file fails to load, every field stays null and bValid stays false. Otherwise
        /// sName joins the partner and module IDs, so PartnerID 12 and ModuleID 3 give "12_3".
        /// </summary>
        public RegisteredModule(string sPath)
        {
            XmlDocument oXmlDoc = new XmlDocument();
            if (oXmlDoc.load(sPath))
            {
                sPartnerID = XmlFunctions.gsGetXMLText(oXmlDoc.xml, "PartnerID", "");
                sModuleID = XmlFunctions.gsGetXMLText(oXmlDoc.xml, "ModuleID", "");
                sVersion = XmlFunctions.gsGetXMLText(oXmlDoc.xml, "Version", "");
                sDesc = XmlFunctions.gsGetXMLText(oXmlDoc.xml, "ModuleDesc", "");
                sMinDBVersion = XmlFunctions.gsGetXMLText(oXmlDoc.xml, "MinDBVersion", "");
                sName = sPartnerID + "_" + sModuleID;
                mbValid = true;
            }
        }

    }

    public class RegisteredModules : System.Collections.IEnumerable
    {
        private AdminInfo moAdminInfo;
        private Collection mcolModules;
        private string msAdminExecutablePath;

        /// <summary>
        /// Any failed lookup, such as an index out of range or an unknown name in the indexer
        /// below, returns null.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("oItem")]
        public RegisteredModule this[int lIndex]
        {
            get
            {
                try
                {
                    return (RegisteredModule)mcolModules[lIndex];
                }
                catch
                {
                    return null;
                }
            }
        }

        [System.Runtime.CompilerServices.IndexerName("oItem")]
        public RegisteredModule this[string sIndex]
        {
            get
            {
                try
                {
                    return (RegisteredModule)mcolModules[sIndex];
                }
                catch
                {
                    return null;
                }
            }
        }

        public int lCount()
        {
            if (mcolModules == null) return 0;
            return mcolModules.Count();
        }

        /// <summary>
        /// Stores only valid modules, keyed by sName; an invalid module returns false and is not
        /// added.
        /// </summary>
        public bool bAddModule(RegisteredModule oModule)
        {
            if (oModule.bValid)
            {
                mcolModules.Add(oModule, oModule.sName, -1, -1);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Always returns true, even when the setting is missing or the folder can't be opened;
        /// those cases leave an empty collection.
        /// </summary>
        public bool bRefresh()
        {
            string sPath;
            Folder oFolder = null;

            mcolModules = new Collection();
            //remove last subfolder and add "Install\Modules"
            msAdminExecutablePath = moAdminInfo.oSettings.sGetSetting("AdminExecutablePath");
            // An empty setting is only logged; the path is still built from it.
            if (msAdminExecutablePath.bIsNullOrEmpty())
                moAdminInfo.LogSysEvent("There is no AdminExecutablePath-entry in tsSettings!");
            sPath = FileSystem.GetDirectoryName(msAdminExecutablePath);
            // If GetDirectoryName gives C:\App, a backslash is appended and the result is
            // C:\App\Install\Modules; a trailing backslash that is already present is not doubled.
            if (StringFunctions.Right(sPath, 1) != "\\")
                sPath += "\\";
            sPath += "Install\\Modules";

            try
            {
                oFolder = FileSystem.GetFolder(sPath);
            }
            catch { }

            if (oFolder == null)
                return true;

            RegisteredModule oModule;

            foreach (Folder oSubFolder in oFolder.SubFolders)
            {
                // Each subfolder counts as one module only if it holds a loadable dorrador.xml;
                // other subfolders are skipped without a message.
                oModule = new RegisteredModule(sPath + "\\" + oSubFolder.Name + "\\dorrador.xml");
                if (oModule.bValid)
                {
                    // The folder name replaces the PartnerID_ModuleID name set by the constructor
                    // and becomes the collection key.
                    oModule.sName = oSubFolder.Name;
                    mcolModules.Add(oModule, oModule.sName, -1, -1);
                }
            }
            return true;
        }

        /// <summary>
        /// Creates an empty collection on demand so enumeration never meets a null collection.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            if (mcolModules == null)
                mcolModules = new Collection();
            return mcolModules.GetEnumerator();
        }
         
        public RegisteredModules(AdminInfo oAdminInfo)
        {
            moAdminInfo = oAdminInfo;
            bRefresh();
        }
    }
}
