/*
 * Groups the stock journal enums; movement types match stored MovementID numbers, so existing
 * values must not change.
 */
namespace dorrador.TalsaLor.Stock.StockJournal
{
    /// <summary>Aufzählungen des Lagerjournals.</summary>
    public static class StockJournalEnums
    {
        /// <summary>Journal-/Bewegungsarten (tdStockMovementTypes.MovementID).</summary>
        public enum wfEnumStockJournalTypes
        {
            tbStockInExternalProduction = 22
        }
    }
}
