/*
 * Json.NET model of the package block in a create-shipment request: width, height, length and
 * weight as decimals, plus the package type.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Sales.Orders;
using Newtonsoft.Json;

namespace dorrador.TalsaLor.Sales.Shipment;
/// <summary>   
/// Modell für die Serialisierung des Shipcloud Package Types
/// </summary>   
public class ShipcloudPackageType
{
    [JsonProperty("width")]
    public decimal cWidth { get; set; }

    [JsonProperty("height")]
    public decimal cHeight { get; set; }

    [JsonProperty("length")]
    public decimal cLength { get; set; }

    [JsonProperty("weight")]
    public decimal cWeight { get; set; }

    /// <summary>
    /// The package type is sent under the key "type"; the non-nullable dimensions default to 0 when
    /// unset.
    /// </summary>
    [JsonProperty("type")]
    public string sParcelType { get; set; }
}
