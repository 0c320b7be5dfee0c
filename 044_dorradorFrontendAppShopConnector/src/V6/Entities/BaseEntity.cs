/*
 * Holds the type and id that API entities share. Both properties are left out of serialized JSON
 * while null, so an unset id is never sent.
 */
using System;
using Newtonsoft.Json;
namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities
{
    public class BaseEntity
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "type")]
        public string Type { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "id")]
        public string Id { get; set; }
    }
}
