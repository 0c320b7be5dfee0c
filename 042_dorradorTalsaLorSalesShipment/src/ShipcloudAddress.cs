/*
 * Json.NET model of a postal address for shipcloud requests, used as both sender and recipient in
 * the create-shipment model.
 */
using Newtonsoft.Json;

namespace dorrador.TalsaLor.Sales.Shipment;

/// <summary>
/// Hilfsklasse für die Verwendung der Shipcloudklassen.
/// </summary>
public class ShipcloudAddress
{
    [JsonProperty("company")]
    public string sCompany { get; set; }
    [JsonProperty("first_name")]
    public string sFirstName { get; set; }
    [JsonProperty("last_name")]
    public string sLastName { get; set; }
    [JsonProperty("street")]
    public string sStreet { get; set; }
    [JsonProperty("street_no")]
    public string sStreetNo { get; set; }
    /// <summary>
    /// The C# name differs from the key: the postal code travels as "zip_code".
    /// </summary>
    [JsonProperty("zip_code")]
    public string sPostalCode { get; set; }
    [JsonProperty("state")]
    public string sState { get; set; }
    [JsonProperty("city")]
    public string sCity { get; set; }
    [JsonProperty("country")]
    public string sCountry { get; set; }
    [JsonProperty("phone")]
    public string sPhone { get; set; }
    /// <summary>
    /// JsonIgnore keeps the e-mail out of serialized and deserialized JSON, so it only carries a
    /// value inside this program.
    /// </summary>
    [JsonIgnore]
    public string sEmail { get; set; }

    public ShipcloudAddress() { }
}
