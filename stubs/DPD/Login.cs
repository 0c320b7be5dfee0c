// Stands in for the Login result type of DPD's LoginService 2.0.
namespace dorrador.TalsaLor.Sales.Shipment.DPDLoginService
{
    public class Login
    {
        public string authToken { get; set; }
    }
}
