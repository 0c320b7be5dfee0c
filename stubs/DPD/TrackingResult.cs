// Stands in for the tracking result type of DPD's ParcelLifeCycleService 2.0.
namespace dorrador.TalsaLor.Sales.Shipment.DPDParcelLifeCycleService
{
    public class TrackingResult
    {
        public ContactInfo[] contactInfo { get; set; }
        public ShipmentInfo shipmentInfo { get; set; }
        public StatusInfo[] statusInfo { get; set; }
    }
}
