/*
 * Holds the country fields exchanged as JSON through Json.NET, with the JSON name set explicitly
 * on each property and null values left out on writing.
 */
#nullable disable

using Newtonsoft.Json;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Country;

public class CountryEntity : IApiEntity
{
    /// <summary>
    /// A null Id is omitted, so an instance serialized without one carries no id field at all.
    /// </summary>
    [JsonProperty(PropertyName = "id",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string Id { get; set; }

    /// <summary>
    /// Because the default of bool? is null, DefaultValueHandling.Ignore adds nothing here: false
    /// is still written and only null is omitted.
    /// </summary>
    [JsonProperty(PropertyName = "active",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public bool? Active { get; set; }

    [JsonProperty(PropertyName = "iso",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string Iso { get; set; }

    [JsonProperty(PropertyName = "iso3",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string Iso3 { get; set; }

    [JsonProperty(PropertyName = "name",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string Name { get; set; }
}
