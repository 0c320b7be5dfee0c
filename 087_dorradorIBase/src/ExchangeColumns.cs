/*
 * Holds, as constants, the table name, column names, a general property key and the sync data type
 * values of Exchange connections, so that code reading or writing tdExchangeConnections shares one
 * spelling.
 */
namespace dorrador.IBase.Inofmation
{
    /// <summary>Names in the Exchange connection table (tdExchangeConnections) and its sync data types.</summary>
    public static class ExchangeColumns
    {
        /// <summary>
        /// The column constants below spell the names exactly as ApplicationColumns lists them,
        /// including the casing of Mailaddress and Loginname.
        /// </summary>
        public const string _STR_TableExchangeConnections = "tdExchangeConnections";
        public const string _STR_Column_ConnectionID = "ExchangeConnectionID";
        public const string _STR_Column_ConnectionDesc = "ConnectionDesc";
        public const string _STR_Column_MailAddress = "Mailaddress";
        public const string _STR_Column_LoginName = "Loginname";
        public const string _STR_Column_LoginPassword = "LoginPassword";
        public const string _STR_Column_TenantName = "TenantName";
        public const string _STR_Column_ClientId = "ClientId";
        public const string _STR_Column_ClientSecret = "ClientSecret";
        public const string _STR_Column_OwnerUserInitial = "OwnerUserInitial";
        public const string _STR_Column_SyncDataType = "SyncDataType";
        public const string _STR_Column_SyncDirection = "SyncDirection";
        public const string _STR_Column_ResourceID = "ResourceID";
        public const string _STR_Column_LogInfo = "LogInfo";
        public const string _STR_Column_ErrorCount = "ErrorCount";
        public const string _STR_Column_LastErrorDate = "LastErrorDate";
        /// <summary>
        /// This column is not in the column list in ApplicationColumns, so a read that uses that
        /// list leaves it out.
        /// </summary>
        public const string _STR_Column_TransferIsRunning = "TransferIsRunning";
        public const string _STR_Column_SetInaktivOption = "SetInaktivOption";
        /// <summary>General property: errors after which a connection is no longer synchronised.</summary>
        public const string _STR_GP_MAXERRORCOUNT = "ExchangeConnector_MaxErrorCount";
        /// <summary>
        /// These are texts for the SyncDataType column, one for each kind of data that is
        /// synchronised.
        /// </summary>
        public const string _STR_SynDataType_Calendar = "Calendar";
        public const string _STR_SynDataType_Task = "Task";
        public const string _STR_SynDataType_Addresses = "Addresses";
    }
}
