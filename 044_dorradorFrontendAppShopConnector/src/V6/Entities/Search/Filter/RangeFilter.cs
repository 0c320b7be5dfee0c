using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search.Filter
{
    /// <summary>
    /// Range Filter
    /// </summary>
    public class RangeFilter : Filter
    {
        /// <summary>
        /// Keys for Parameters. For example, gte 10 with lt 20 selects values from 10 up to but not
        /// including 20.
        /// </summary>
        public const string LTE = "lte";
        public const string LT = "lt";
        public const string GTE = "gte";
        public const string GT = "gt";

        public RangeFilter()
        {
            // Starts empty so bounds can be added by key; a filter with no keys puts no bound on
            // the field.
            Parameters = new Dictionary<string, object>();
        }

        /// <summary>
        /// type of the filter
        /// </summary>
        public string type => "range";

        /// <summary>
        /// the field to filter
        /// </summary>
        public string field { get; set; }

        /// <summary>
        /// Paramters specifing the range. gte min value, lte max value
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "parameters")]

        public Dictionary<string, object> Parameters { get; set; }
    }
}
