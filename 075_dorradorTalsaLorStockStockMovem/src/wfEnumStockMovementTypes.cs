namespace dorrador.TalsaLor.Stock.StockMovement.PublicEnums
{
    /// <summary>Bewegungsarten (tdStockMovementTypes.MovementID) für Zugang und Abgang.</summary>
    public enum wfEnumStockMovementTypes
    {
        wfMovementTypePositiveCorrection = 1,
        wfMovementTypeNegativeCorrection = 2
    }
}
