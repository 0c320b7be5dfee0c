/*
 * Newtonsoft.Json shape of a shipcloud webhook event: the event id used to detect repeats, the
 * webhook id, the time, the event type and a data part pointing to the shipment.
 */
using System;
using System.Web;
using Newtonsoft;
using Newtonsoft.Json;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Shipment
{
    public class ShipcloudWebhookType
    {
        [JsonProperty("id")]
        public string sID { get; set; }

        [JsonProperty("webhook_id")]
        public string sWebhookID { get; set; }
        
        [JsonProperty("occured_at")]
        public DateTime dtOccuranceDate { get; set; }
        
        [JsonProperty("type")]
        public string sWebhookEvent { get; set; }
        
        [JsonProperty("data")]
        public WebhookData oWebhookData { get; set; }

    }


    /// <summary>
    /// Shipment reference inside an event; the handler appends sShipmentURL to the API host, so it
    /// must be a path starting with "/".
    /// </summary>
    public class WebhookData
    {
        [JsonProperty("id")]
        public string sShipmentID { get; set; }
        
        [JsonProperty("url")]
        public string sShipmentURL { get; set; }
       
        [JsonProperty("object_type")]
        public string sType { get; set; }
    }
}
