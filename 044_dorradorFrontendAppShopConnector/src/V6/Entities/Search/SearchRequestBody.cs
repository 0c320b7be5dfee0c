/*
 * Request body for a search call, covering paging, sorting, filters, includes and associations,
 * serialized by Json.NET. Page, TotalCountMode and Limit are plain ints under
 * DefaultValueHandling.Ignore, so a value of 0 is dropped. For example, Page = 0 and Limit = 25
 * produce only "limit": 25 and never "page": 0.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search.Filter;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search
{
    /// <summary>
    /// Search Request Body
    /// </summary>
    public class SearchRequestBody
    {
        /// <summary>
        /// Paging Index >>> needs pagination for all / limit
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "page")]
        public int Page { get; set; }

        /// <summary>
        /// Mode for counting the total number of entries
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "total-count-mode")]
        public int TotalCountMode { get; set; }

        /// <summary>
        /// how many entries should be requested
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "limit")]
        public int Limit { get; set; }

        /// <summary>
        /// How should the entries be sorted
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "sort")]
        public List<SortField> Sort { get; set; }

        /// <summary>
        /// The list is declared with the abstract base type, but Json.NET writes each element by
        /// its runtime type, so subclass members such as type, field and value reach the JSON.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "filter")]
        public List<Filter.Filter> Filter { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "inlcudes")]
        public ConcurrentDictionary<string,string[]> Includes { get; set; }

        /// <summary>
        /// Unlike the other members, this one has no ignore settings, so a null value is written as
        /// "associations": null unless the serializer settings drop nulls.
        /// </summary>
        [JsonProperty(PropertyName = "associations")]
        public object Associations { get; set; }



        /// <summary>
        /// One entry of the Sort list; each of its members is left out of the JSON while null.
        /// </summary>
        public class SortField
        {
            /// <summary>
            /// Field to Sort
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "field")]
            public string Field { get; set; }

            /// <summary>
            /// ASC or desc
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "order")]
            public string Order { get; set; }

            /// <summary>
            /// Nullable so that false is still written; only null is omitted.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "naturalSorting")]
            public bool? NaturalSorting { get; set; }
        }
    }
}
