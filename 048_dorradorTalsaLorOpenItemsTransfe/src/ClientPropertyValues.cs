namespace dorrador.TalsaLor.OpenItems.TransferAccounting
{
    /// <summary>Values of client properties.</summary>
    public class ClientPropertyValues
    {
        /// <summary>Accounting applications (tdTransferAccountingSettings 'Application' = tdTransferAccountingApps.AppID; 7 is FMS).</summary>
        public enum ClientApplication
        {
            cnApplicationCPM = 8,
            cnApplicationStock = 9
        }
    }
}
