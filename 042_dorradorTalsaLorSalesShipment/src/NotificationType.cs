namespace dorrador.TalsaLor.Sales.Shipment
{
    /// <summary>DPD-Predict-Kanal (tdShipmentCarriers.PredictType): E-Mail 1, SMS 3; Empfänger-Mail/-Telefon nehmen den Wert aus der Empfängeradresse.</summary>
    public enum NotificationType
    {
        Email = 1,
        PredictSMS = 3,
        RecipientEmail = 4,
        RecipientPhone = 5
    }
}
