/*
 * One tracking event of a shipcloud package, mapped from JSON: timestamp, location, status and
 * details. The webhook handler saves each one through ShipcloudService.mSaveTrackingStatus.
 */
using System;
using System.Web;
using Newtonsoft;
using Newtonsoft.Json;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Shipment
{
    public class ShipcloudTrackingEvent
    {
        [JsonProperty("timestamp")]
        public DateTime dtTimestamp { get; set; }

        [JsonProperty("location")]
        public string sLocation { get; set; }

        [JsonProperty("status")]
        public string sTrackingStatus { get; set; }

        [JsonProperty("details")]
        public string sDetails { get; set; }
    }
}
