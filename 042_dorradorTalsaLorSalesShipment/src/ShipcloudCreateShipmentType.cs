/*
 * Json.NET model of a shipcloud create-shipment request. It combines carrier and service names,
 * sender and recipient addresses, additional services, package data, a reference number, a
 * notification address and a description.
 */
using System.Collections.Generic;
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
/// Modell für die Serialisierung des Shipcloud Create Shipment Types
/// </summary>
public class ShipcloudCreateShipmentType
{
    [JsonProperty("carrier")]
    public string sCarrier { get; set; }

    [JsonProperty("service")]
    public string sService { get; set; }

    [JsonProperty("from")]
    public ShipcloudAddress oShipmentAddressFrom { get; set; }

    [JsonProperty("to")]
    public ShipcloudAddress oShipmentAddressTo { get; set; }

    /// <summary>
    /// Each entry serializes as a name plus a properties object.
    /// </summary>
    [JsonProperty("additional_services")]
    public IList<ShipcloudAdditionalServices> oAdditionalServices { get; set; }

    [JsonProperty("package")]
    public ShipcloudPackageType oPackage { get; set; }

    /// <summary>
    /// The C# name differs from the key: the text is sent as "reference_number".
    /// </summary>
    [JsonProperty("reference_number")]
    public string sReferenceText { get; set; }

    [JsonProperty("notification_email")]
    public string sNotificationEmail { get; set; }

    /// <summary>
    /// A plain bool, so an unset flag holds false rather than null.
    /// </summary>
    [JsonProperty("create_shipping_label")]
    public bool bCreateLabel { get; set; }

    [JsonProperty("description")]
    public string sShipmentDescription { get; set; }
}
