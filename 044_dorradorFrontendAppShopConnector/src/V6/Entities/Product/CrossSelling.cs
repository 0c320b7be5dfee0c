/*
 * Describes a product cross-selling and its assigned products for JSON exchange with the shop API.
 * Every property is dropped from output while null. The value-type properties are nullable so that
 * DefaultValueHandling.Ignore, whose default for a nullable is null, still writes false or 0. The
 * nested AssignedProduct links one product to a cross-selling by ids and position, and the static
 * apiPath holds the endpoint segment.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Product
{
    public class CrossSelling : IApiEntity
    {
        public CrossSelling()
        {
        }

        /// <summary>
        /// Fills defaults for a new cross-selling: position 1, active, type productList, sorted by
        /// price ascending. Only this constructor creates an empty AssignedProducts list; the
        /// parameterless one leaves it null, so it is left out of the JSON.
        /// </summary>
        public CrossSelling(string id, string name, int position = 1, bool active = true, string type = "productList", string sortBy = "price", string sortDirection = "ASC")
        {
            Id = id;
            Name = name;
            Active = active;
            Type = type;
            Position = position;
            SortBy = sortBy;
            SortDirection = sortDirection;
            AssignedProducts = new List<AssignedProduct>();
        }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "type")]
        public string Type { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "active")]
        public bool? Active { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "sortBy")]
        public string SortBy { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "sortDirection")]
        public string SortDirection { get; set; }

        /// <summary>
        /// Nullable so that a position of 0 is still serialized: Position = 0 writes "position": 0,
        /// while null writes nothing.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "position")]
        public int? Position { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "assignedProducts")]
        public List<AssignedProduct> AssignedProducts { get; set; }

        /// <summary>
        /// A static field, so Json.NET does not write it with instances. It is not readonly, so
        /// reassigning it changes the value for every use.
        /// </summary>
        public static string apiPath = "crossSellings";

        public class AssignedProduct : IApiEntity
        {
            public AssignedProduct()
            {
            }

            /// <summary>
            /// Sets every field of the link. Position is required here, unlike in the parent
            /// constructor, where it defaults to 1.
            /// </summary>
            public AssignedProduct(string id, string crossSellingId, string productId, int position)
            {
                Id = id;
                CrossSellingId = crossSellingId;
                ProductId = productId;
                Position = position;
            }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "id")]
            public string Id { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "crossSellingId")]
            public string CrossSellingId { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "productId")]
            public string ProductId { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, PropertyName = "position")]
            public int? Position { get; set; }
        }
    }
}
