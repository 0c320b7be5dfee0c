/*
 * Builds the list of add-in modules configured for one AppInstance from the admin settings.
 * AddInModules fills itself when constructed and again on each Refresh. It creates one AddInModule
 * per configured entry name and copies the partner, module, description, version and minimum
 * database version values into it. Both classes expose the owning AppInstance. Each builds its
 * command list on first use from the commands registered on the AdminInfo, filtered by its own
 * command type.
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
    /// <summary>
    /// Describes a single AddIn Module installed for a DORRADOR AppInstance
    /// </summary>
    public class AddInModule : ICommandInterface
    {
        private AppInstance moAppInstance;
        private Commands moCommands;

        public string sPartnerID;
        public string sModuleID;
        public string sVersion;
        public string sDesc;
        public string sMinDBVersion;

        /// <summary>
        /// Composite name, for example PartnerID "P1" and ModuleID "M7" give "P1_M7". This is not
        /// the key under which AddInModules stores the module; that key is the settings entry name.
        /// </summary>
        public string sName { get { return sPartnerID + "_" + sModuleID; } }

        #region ICommandInterface Members

        public Commands oCommands
        {
            get
            {
                // Built on first access by copying the commands registered on the AdminInfo at
                // that moment whose type is the single add-in type. Commands registered later do
                // not show up in this cached list.
                if (moCommands == null) moCommands = new Commands(moAppInstance.oAdminInfo, wfEnumAdminCommandTypes.wfCommandTypeAppAddIn, wfEnumAdminDatabaseTypes.wfDatabaseTypeNone);
                return moCommands;
            }
        }

        #endregion // ICommandInterface

        public AppInstance oAppInstance
        {
            get { return moAppInstance;}
        }

        public AddInModule(AppInstance oAppInstance)
        {
            moAppInstance = oAppInstance;
        }

    } // class AddInModule

    /// <summary>
    /// Collection class that maintains a list of
    /// all AddIn installed for one particular DORRADOR AppInstance
    /// </summary>
    public class AddInModules : IEnumerable, ICommandInterface
    {
        private AppInstance moAppInstance;
        private Commands moCommands;
        private Collection mcolAddIns;

        #region IEnumerable
        [IndexerName("oItem")]
        public AddInModule this[int lIndex]
        {
            get 
            {
                // Any exception during the lookup, such as an index with no entry, is turned into
                // null, so callers must test for null instead of catching.
                try
                {
                    return (AddInModule)mcolAddIns[lIndex];
                }
                catch
                {
                    return null;
                }
            }
        }

        [IndexerName("oItem")]
        public AddInModule this[string sIndex]
        {
            get
            {
                try
                {
                    // An unknown key also yields null through the catch, so the string indexer
                    // expects the settings entry name used in Refresh.
                    return (AddInModule)mcolAddIns[sIndex];
                }
                catch
                {
                    return null;
                }
            }
        }

        public int lCount()
        {
            // Returns 0 rather than failing when no collection exists yet.
            if (mcolAddIns == null) return 0;
            else return mcolAddIns.Count();
        }


        public IEnumerator GetEnumerator()
        {
            // Creates an empty collection on demand so enumeration never works on null.
            if (mcolAddIns == null) mcolAddIns = new Collection();
            return mcolAddIns.GetEnumerator();
        }
        #endregion // IEnumerable

        #region ICommandInterface Members

        public Commands oCommands
        {
            get
            {
                if (moCommands == null) moCommands = new Commands(moAppInstance.oAdminInfo, wfEnumAdminCommandTypes.wfCommandTypeAppAddIns, wfEnumAdminDatabaseTypes.wfDatabaseTypeNone );
                return moCommands;
            }
        }

        public AppInstance oAppInstance
        {
            get { return moAppInstance; }
        }


        #endregion ICommandInterface

        public void Refresh()
        {
            // A fresh collection replaces the previous one, so entries removed from the settings
            // disappear from the list after a Refresh.
            mcolAddIns = new Collection();

            AddInModule oAddIn;
            Settings oSettings = oAppInstance.oAdminInfo.oSettings;
            foreach (string sName in oSettings.colAddInModules(oAppInstance.sName) )
            {
                oAddIn = new AddInModule(oAppInstance);
                oAddIn.sPartnerID = oSettings.sGetAddInModuleSetting(oAppInstance.sName, sName, "PartnerID");
                oAddIn.sModuleID = oSettings.sGetAddInModuleSetting(oAppInstance.sName, sName, "ModuleID");
                oAddIn.sDesc = oSettings.sGetAddInModuleSetting(oAppInstance.sName, sName, "Desc");
                oAddIn.sVersion = oSettings.sGetAddInModuleSetting(oAppInstance.sName, sName, "Version");
                oAddIn.sMinDBVersion = oSettings.sGetAddInModuleSetting(oAppInstance.sName, sName, "MinDBVersion");
                // Keyed by the settings entry name, not by the composite sName of the module.
                mcolAddIns.Add(oAddIn, sName, -1, -1);
            }
        }

        public AddInModules(AppInstance oAppInstance)
        {
            moAppInstance = oAppInstance;
            // The list is already filled after construction; Refresh is needed only to pick up
            // later settings changes.
            Refresh();
        }

    } // class AddInModules
}
