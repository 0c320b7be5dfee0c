namespace dorrador.TalsaLor.Sales.Shipment.DPDShipmentService
{
    /// <remarks/>
    public delegate void storeOrdersCompletedEventHandler(object sender, storeOrdersCompletedEventArgs e);
}
