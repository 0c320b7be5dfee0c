// Stands in for the text block type (lines) of DPD's ParcelLifeCycleService 2.0.
namespace dorrador.TalsaLor.Sales.Shipment.DPDParcelLifeCycleService
{
    public class ContentItem
    {
        public ContentLine[] content { get; set; }
    }
}
