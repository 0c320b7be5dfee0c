/*
 * Json.NET model of a shipment read back from shipcloud: its id, carrier, service, carrier
 * tracking number and package list, with each package carrying its own tracking events.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace dorrador.TalsaLor.Sales.Shipment;
/// <summary>
/// Datenmodell zur Serialisierung einer Sendung
/// </summary>   
public class ShipcloudReadShipmentResponseType
{

    [JsonProperty("id")]
    public string sShipmentID { get; set; }

    [JsonProperty("carrier")]
    public string sShipmentCarrier { get; set; }

    [JsonProperty("service")]
    public string sShipmentService { get; set; }

    [JsonProperty("carrier_tracking_no")]
    public string sShipmentTrackingnumber { get; set; }

    [JsonProperty("packages")]
    public IList<ShipcloudPackageReadTracking> oShipcloudPackages { get; set; }
}
