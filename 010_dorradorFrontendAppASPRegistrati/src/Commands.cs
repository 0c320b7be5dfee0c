using System;
using System.Collections;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;

using dorrador.Sys.Xml;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ASPRegistration
{
    #region Command Collection COmmands
    /// <summary>
    /// Collection of commands, that are currently known to a specific AdminInfo object.
    /// A Command is really just a container for a wfAdmin.exe context
    /// sensitive action. It has no relation to database command or VisualBasic or ASP.NET
    /// commands.
    /// </summary>
    public class Commands : IEnumerable
    {
        private Collection mcolCommands;


        #region IEnumerable
        [IndexerName("oItem")]
        public Command this[int lIndex]
        {
            get
            {
                try
                {
                    return (Command)mcolCommands[lIndex];
                }
                catch
                {
                    return null;
                }
            }
        }

        [IndexerName("oItem")]
        public Command this[string sIndex]
        {
            get
            {
                try
                {
                    return (Command)mcolCommands[sIndex];
                }
                catch
                {
                    return null;
                }
            }
        }

        public int lCount()
        {
            if (mcolCommands == null) return 0;
            else return mcolCommands.Count();
        }


        public IEnumerator GetEnumerator()
        {
            if (mcolCommands == null) mcolCommands = new Collection();
            return mcolCommands.GetEnumerator();
        }
        #endregion // IEnumerable

        public Commands(AdminInfo oAdminInfo, wfEnumAdminCommandTypes lCommandType, wfEnumAdminDatabaseTypes lCommandSubType)
        {
            mcolCommands = new Collection();
            // Takes a snapshot of the registered commands matching both type and subtype, for
            // example an AddIn command with database type None.
            foreach (Command oCmd in oAdminInfo.colCommands)
            {
                if (oCmd.lCommandType == lCommandType && oCmd.lCommandSubType == lCommandSubType) mcolCommands.Add(oCmd, "");
            }
        }

    } // class Commands
    #endregion // class Collection Commands
}
