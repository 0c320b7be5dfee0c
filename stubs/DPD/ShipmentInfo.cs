// Stands in for the shipment info type of DPD's ParcelLifeCycleService 2.0.
namespace dorrador.TalsaLor.Sales.Shipment.DPDParcelLifeCycleService
{
    public class ShipmentInfo
    {
        public ContentItem serviceDescription { get; set; }
    }
}
