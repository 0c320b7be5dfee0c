namespace dorrador.Sys.Tools
{
    /// <summary>Kinds of system log entries (values as System.Diagnostics.EventLogEntryType; debug beside them).</summary>
    public enum wfEnumEventLogEntryTypes
    {
        wfEventLogEntryTypeError = 1,
        wfEventLogEntryTypeWarning = 2,
        wfEventLogEntryTypeInformation = 4,
        wfEventLogEntryTypeAudit = 8,
        wfEventLogEntryTypeDebug = 32
    }
}
