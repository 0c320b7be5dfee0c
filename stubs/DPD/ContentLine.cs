// Stands in for the text line type of DPD's ParcelLifeCycleService 2.0.
namespace dorrador.TalsaLor.Sales.Shipment.DPDParcelLifeCycleService
{
    public class ContentLine
    {
        public string content { get; set; }
    }
}
