namespace dorrador.TalsaLor.Stock.StockMain
{
    /// <summary>Feste Bewegungsarten (tdStockMovementTypes.MovementID) der Lagerbuchung.</summary>
    public enum wfEnumStockMovementType
    {
        AddStockExternalProduction = 22
    }
}
