/*
 * Json.NET model for one additional service in a shipcloud shipment request: the service name plus
 * its property set, written under the keys "name" and "properties".
 */
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Sales.Orders;
using Newtonsoft.Json;

namespace dorrador.TalsaLor.Sales.Shipment
{
    public class ShipcloudAdditionalServices
    {
        [JsonProperty("name")]
        public string sName { get; set; }

        [JsonProperty("properties")]
        public ShipcloudAdditionalServicesProperties oShipcloudAdditionalProperties { get; set; }

    }
}
