using Newtonsoft.Json;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search.Filter
{
    /// <summary>
    /// filer class for a value that needs to be contained
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ContainsFilter<T> : Filter
    {
        /// <summary>
        /// the filter
        /// </summary>
        public string type => "contains";

        /// <summary>
        /// which field to filter
        /// </summary>
        public string field { get; set; }

        /// <summary>
        /// value for the filter
        /// </summary>
        public T value { get; set; }
    }

}
