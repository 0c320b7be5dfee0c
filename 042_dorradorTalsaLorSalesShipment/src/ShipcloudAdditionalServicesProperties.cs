/*
 * Json.NET model for the property set of a shipcloud additional service, with each member mapped
 * to a snake_case JSON key. Private members marked with JsonProperty are still read and written by
 * Json.NET. Other code cannot set them, so only deserialization fills them.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Sales.Orders;
using Newtonsoft.Json;

namespace dorrador.TalsaLor.Sales.Shipment
{
    /// <summary>
    /// Hilfsklasse zur Serialisierung der Shipcloud Additional Service Properties
    /// </summary>   
    public class ShipcloudAdditionalServicesProperties
    {
        /// <summary>
        /// A public field rather than a property, which Json.NET serializes the same way.
        /// </summary>
        [JsonProperty("sms")]
        public string sSMS;

        [JsonProperty("first_name")]
        private string sFirstName { get; set; }

        [JsonProperty("last_name")]
        private string sLastName { get; set; }

        [JsonProperty("date_of_birth")]
        private string sBirthdate { get; set; }

        [JsonProperty("email")]
        public string sEmail { get; set; }


        [JsonProperty("language")]
        public string sLanguage { get; set; }

        /// <summary>
        /// Nullable, so an unset age stays null instead of becoming 0.
        /// </summary>
        [JsonProperty("minimum_age")]
        public int? lMinAge { get; set; }

        [JsonProperty("message")]
        public string sMessage { get; set; }

        [JsonProperty("handling")]
        public string sHandling { get; set; }

        [JsonProperty("date")]
        private string sDate { get; set; }

        /// <summary>
        /// Nullable like lMinAge, so a missing amount stays null rather than 0.
        /// </summary>
        [JsonProperty("amount")]
        private decimal? cAmount { get; set; }

        [JsonProperty("currency")]
        private string sCurrency { get; set; }

        [JsonProperty("id_type")]
        private string sIDType { get; set; }

        [JsonProperty("id_number")]
        private string sIDNumber { get; set; }

        [JsonProperty("time_of_day_earliest")]
        private string sTimeOfDayEarliest { get; set; }

        [JsonProperty("time_of_day_latest")]
        private string sTimeOfDayLatest { get; set; }
    }
}
