namespace dorrador.TalsaLor.OpenItems.TransferAccounting
{
    /// <summary>Constants of the accounting transfer.</summary>
    public class AccConstants
    {
        /// <summary>tdTransferAccounting.ItemType: 1 sales order (revenue), 2 purchase order (purchase credit).</summary>
        public enum TransferValues
        {
            cnSalesRevenue = 1,
            cnPurchaseCredit = 2
        }
    }
}
