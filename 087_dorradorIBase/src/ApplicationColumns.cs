namespace dorrador.IBase.Inofmation
{
    /// <summary>Column lists the application reads.</summary>
    public static class ApplicationColumns
    {
        /// <summary>What the sync run reads of an Exchange connection.</summary>
        public const string _STR_ColumnsExchangeConnection = "ExchangeConnectionID,ConnectionDesc,Mailaddress,Loginname,LoginPassword,TenantName,ClientId,ClientSecret,OwnerUserInitial," +
            "SyncDataType,SyncDirection,CalendarExchangeFolderID,ResourceID,LogInfo,ErrorCount,LastErrorDate,SetInaktivOption";
    }
}
