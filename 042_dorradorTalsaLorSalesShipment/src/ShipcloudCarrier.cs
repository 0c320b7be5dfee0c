/*
 * Carrier description whose property names match the JSON keys directly, so it binds without
 * JsonProperty attributes.
 */
using System.Collections.Generic;

namespace dorrador.TalsaLor.Sales.Shipment;

public class ShipcloudCarrier
{
    public string name { get; set; }
    public string display_name { get; set; }
    public IList<string> services { get; set; }
    public IList<string> package_types { get; set; }
    public IList<string> additional_services { get; set; }
    public ShipcloudLabelFormats label_formats { get; set; }
}
