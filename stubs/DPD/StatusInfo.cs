// Stands in for the status line type of DPD's ParcelLifeCycleService 2.0.
namespace dorrador.TalsaLor.Sales.Shipment.DPDParcelLifeCycleService
{
    public class StatusInfo
    {
        public string date { get; set; }
        public bool isCurrentStatus { get; set; }
        public ContentItem description { get; set; }
    }
}
