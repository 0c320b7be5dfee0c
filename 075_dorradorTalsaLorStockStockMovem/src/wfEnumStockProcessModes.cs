namespace dorrador.TalsaLor.Stock.StockMovement.PublicEnums
{
    /// <summary>Wie eine Lagerbewegung gebucht wird; StockWithCorrection bucht auch bei fehlendem Bestand (Korrektur ins Minus).</summary>
    public enum wfEnumStockProcessModes
    {
        wfsProcessAll = 0,
        wfProcessModeOrder = 1,
        SPPSave = 2,
        ProcessIsIndependentMovement = 3,
        ModeStockIn = 4,
        StockWithCorrection = 5
    }
}
