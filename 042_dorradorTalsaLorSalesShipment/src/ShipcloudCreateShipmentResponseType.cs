/*
 * Json.NET model for the answer to a shipcloud create-shipment request: shipment id, carrier
 * tracking number, tracking and label URLs, and price.
 */
namespace dorrador.TalsaLor.Sales.Shipment
{
    /// <summary>
    /// Modell für die Serialisierung des Shipcloud Create Shipment Response Types
    /// </summary>
    public class ShipcloudCreateShipmentResponseType
    {

        [Newtonsoft.Json.JsonProperty("id")]
        public string sID { get; set; }

        [Newtonsoft.Json.JsonProperty("carrier_tracking_no")]
        public string sTrackingnumber { get; set; }

        [Newtonsoft.Json.JsonProperty("tracking_url")]
        public string sTrackingURL { get; set; }


        [Newtonsoft.Json.JsonProperty("label_url")]
        public string sLabelURL { get; set; }


        /// <summary>
        /// A non-nullable decimal, so a response without "price" leaves it at 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("price")]
        public decimal cPrice { get; set; }
    }
}
