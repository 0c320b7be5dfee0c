using Newtonsoft.Json;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search.Filter
{
    /// <summary>
    /// Filter which is not equal the Value
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class NotFilter<T> : Filter
    {
        /// <summary>
        /// type of the Filter
        /// </summary>
        public string type => "not";

        /// <summary>
        /// filter field
        /// </summary>
        public string field { get; set; }

        /// <summary>
        /// filter value
        /// </summary>
        public T value { get; set; }
    }
}
