using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search.Filter
{
    /// <summary>
    /// Filter that combines multiple filters
    /// </summary>
    public class MutliFilter: Filter
    {
        /// <summary>
        /// Allowed values for Operator; the constructors do not check op against VALID_OPERATORS.
        /// </summary>
        public const string CONNECTION_AND = "AND";
        public const string CONNECTION_OR = "OR";
        public const string CONNECTION_XOR = "XOR";
        public static readonly string[] VALID_OPERATORS =
        {
            CONNECTION_AND,
            CONNECTION_OR,
            CONNECTION_XOR
        };
        /// <summary>
        /// create Filter with empty values
        /// </summary>
        public MutliFilter()
        {            
            // Starts with an empty list so callers can add queries directly; Operator stays null
            // and is omitted.
            Queries = new List<Filter>();
        }
        /// <summary>
        /// Create Filter for queries with operator
        /// </summary>
        /// <param name="op">is this filter AND , OR or XOR</param>
        /// <param name="queries">which filter to combine</param>
        public MutliFilter(string op, List<Filter> queries)
        {
            Operator = op;
            // The caller's list is kept by reference, so later changes to it change this filter.
            Queries = queries;
        }

        /// <summary>
        /// Always serialized as "multi" to mark the combined filter type.
        /// </summary>
        public string type => "multi";

        /// <summary>
        /// List of Filter
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "queries")]
        public List<Filter> Queries { get; set; }

        /// <summary>
        /// Type of connection of the queries
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "operator")]
        public string Operator { get; set; }
    }
}
