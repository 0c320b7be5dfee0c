/*
 * Maps the JSON reply to a webhook creation call. The id, url, event_types and deactivated keys
 * fill the properties below through their JsonProperty names.
 */
using Newtonsoft.Json;

namespace dorrador.TalsaLor.Sales.Shipment
{
    public class CreateWebhookResponseType
    {
        [JsonProperty(PropertyName = "id")]
        public string sWebhookID { get; set; }

        [JsonProperty(PropertyName = "url")]
        public string sWebhookURL { get; set; }

        [JsonProperty(PropertyName = "event_types")]
        public string[] sWebhookEventTypes { get; set; }

        [JsonProperty(PropertyName = "deactivated")]
        public bool bWebhookInactive { get; set; }
    }
}
