/*
 * Counters read from search responses. The fields are nullable, so a key missing from the JSON
 * stays null rather than becoming zero.
 */
using Newtonsoft.Json;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities
{
    public class Meta
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "total")]
        public int? Total;

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "total-count-mode")]
        public int? TotalCountMode;
    }
}
