/*
 * Request body for registering a shipcloud webhook, serialized by Newtonsoft.Json into the url and
 * event_types fields.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using Newtonsoft;
using Newtonsoft.Json;

namespace dorrador.TalsaLor.Sales.Shipment
{
    public class CreateWebhookType
    {
        [JsonProperty("url")]
        public string sWebhookURL { get; set; }
        [JsonProperty("event_types")] 
        public string[] sWebhookEventTypes { get; set; }
      
    }

}
