/*
 * Carrier name and carrier tracking number, mapped from shipcloud JSON through Newtonsoft.Json
 * property attributes.
 */
using System.Web;
using Newtonsoft;
using Newtonsoft.Json;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Shipment
{
    public class ShipcloudTracking
    {
        [JsonProperty("carrier_tracking_no")]
        public string sTrackingNumber { get; set; }

        [JsonProperty("carrier")]
        public string sCarrier { get; set; }  
    }
}
