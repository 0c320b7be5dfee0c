using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ASPRegistration
{
    #region class Command
    /// <summary>
    /// BOT-generic wfAdmin Command object with all the properties that are needed to locate
    /// compiled classes that implement the ICommand or ICommand2 interface
    /// </summary>
    /// <remarks>
    /// wfAdmin.Command objects are used in methods of the ICommandInterface. The main purpose
    /// is to help locating ICommand or ICommand2 implementating classes in DLLs and to build
    /// menus where these classes are needed based on the current context, such as a cetain
    /// AppInstance, Database, etc.
    /// </remarks>
    public class Command
    {
        /// <summary>
        /// Type and subtype together decide which context menu lists this command; Commands matches
        /// both exactly.
        /// </summary>
        public wfEnumAdminCommandTypes lCommandType;
        public wfEnumAdminDatabaseTypes lCommandSubType;
        public string sAssembly;
        public string sCommandName;
        public string sCommandDesc;
    } // class Command
    #endregion // class Command
}
