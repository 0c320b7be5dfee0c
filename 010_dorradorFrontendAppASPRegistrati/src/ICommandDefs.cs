
/*
 * Declares an interface for objects that expose a read-only Commands instance, plus two numbered
 * enums that classify admin command targets and database kinds.
 */
namespace dorrador.FrontendApp.ASPRegistration
{
    public interface ICommandInterface
    {
        Commands oCommands
        {
            get;
        }
    }
    

    #region Enums

    /// <summary>
    /// Values start at 1, so an uninitialized variable of this enum holds 0, which matches no named
    /// member.
    /// </summary>
    public enum wfEnumAdminCommandTypes
    {
        wfCommandTypeRoot = 1,

        wfCommandTypeAppInstance = 2,

        wfCommandTypeAppDatabase = 3,

        wfCommandTypeAppDatabases = 4,

        wfCommandTypeAppAddIn = 5,

        wfCommandTypeAppAddIns = 6
    }

    public enum wfEnumAdminDatabaseTypes
    {
        /// <summary>
        /// Zero is named here, so an uninitialized value reads as None.
        /// </summary>
        wfDatabaseTypeNone = 0,

        wfDatabaseTypeSystem = 1,

        wfDatabaseTypeUser = 2,

        wfDatabaseTypeGlobal = 3,

        wfDatabaseTypeDocuments = 4,

        wfDatabaseTypeTemplate = 5,

        wfDatabaseTypeMaster = 6
    }

    #endregion
}
