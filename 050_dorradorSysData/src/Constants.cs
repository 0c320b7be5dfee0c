namespace dorrador.Sys.Data
{
    /// <summary>Shared constants of the data layer.</summary>
    public static class Constants
    {
        /// <summary>The data source of the system tables (dictionary, settings).</summary>
        public const PublicEnums.wfEnumDataSources cDatamainConn = PublicEnums.wfEnumDataSources.wfDataSourceSystem;
        public const int cLngZero = 0;

        /// <summary>Selection mode of times for order calculation: only times not yet calculated (IsCalculated 0/NULL),
        /// or all again after the balance was erased.</summary>
        public enum IsCalculated_Values
        {
            Unchanged = 0,
            BalanceErased = 1
        }
    }
}
