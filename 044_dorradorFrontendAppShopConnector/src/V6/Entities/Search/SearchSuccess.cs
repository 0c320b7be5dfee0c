using System.Collections.Generic;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search
{
    /// <summary>
    /// Class For Deserializing response
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SearchSuccess<T>
    {
        /// <summary>
        /// The Results
        /// </summary>
        public List<T> Data;

        /// <summary>
        /// Raw parts of the search response that are kept untyped and not mapped.
        /// </summary>
        public object aggregations { get; set; }
        public object included { get; set; }
        public Meta meta { get; set; }
    }
}
