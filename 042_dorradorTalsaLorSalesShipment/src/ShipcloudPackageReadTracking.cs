/*
 * Json.NET model of one package inside a read-shipment response: package id, dimensions and weight
 * as decimals, and the list of tracking events.
 */
using System.Collections.Generic;


namespace dorrador.TalsaLor.Sales.Shipment;
/// <summary>
/// Hilfsklasse zur Serialisierung der Paket Tracking-Informationen
/// </summary>   
public class ShipcloudPackageReadTracking
{
    [Newtonsoft.Json.JsonProperty("id")]
    public string sPackageID { get; set; }

    [Newtonsoft.Json.JsonProperty("width")]
    public decimal cWidth { get; set; }

    [Newtonsoft.Json.JsonProperty("height")]
    public decimal cHeight { get; set; }

    [Newtonsoft.Json.JsonProperty("length")]
    public decimal cLength { get; set; }

    [Newtonsoft.Json.JsonProperty("weight")]
    public decimal cWeight { get; set; }

    /// <summary>
    /// Bound from the "tracking_events" array; a response without it leaves the list null.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("tracking_events")]
    public IList<ShipcloudTrackingEvent> oTrackingEvents { get; set; }
}
