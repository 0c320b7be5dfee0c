// Stands in for the authentication header type of DPD's ParcelLifeCycleService 2.0.
namespace dorrador.TalsaLor.Sales.Shipment.DPDParcelLifeCycleService
{
    public class authentication
    {
        public string delisId { get; set; }
        public string authToken { get; set; }
        public string messageLanguage { get; set; }
    }
}
