// Stands in for the contact info type of DPD's ParcelLifeCycleService 2.0.
namespace dorrador.TalsaLor.Sales.Shipment.DPDParcelLifeCycleService
{
    public class ContactInfo
    {
        public string linkTarget { get; set; }
    }
}
