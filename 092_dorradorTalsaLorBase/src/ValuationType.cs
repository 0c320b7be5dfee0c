namespace dorrador.TalsaLor.Base
{
    /// <summary>Bewertungsarten (Preisfeld von tdProductStockInfo) in der Nummerierung der Bewertungs-IDs.</summary>
    public enum ValuationType
    {
        ValuationPrice = 0,
        LastPurchasePrice = 3,
        AveragePurchasePrice = 4,
        CalcPurchasePrice = 5,
        CalcPurchaseAveragePrice = 8
    }
}
