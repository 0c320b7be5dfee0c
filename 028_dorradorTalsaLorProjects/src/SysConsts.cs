namespace dorrador.TalsaLor.Projects
{
    /// <summary>Datenquellen der Projektabrechnung</summary>
    public static class SysConsts
    {
        /// <summary>Mandantendatenbank (Kunden, Zeiten, Projekte)</summary>
        public const Sys.Data.PublicEnums.wfEnumDataSources SQLNET = Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient;
    }
}
