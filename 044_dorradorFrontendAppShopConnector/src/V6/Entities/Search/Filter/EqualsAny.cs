using System.Collections.Generic;
using Newtonsoft.Json;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search.Filter
{
    /// <summary>
    /// filer class for all values equal any of the values
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class EqualsAny<T> : Filter
    {
        /// <summary>
        /// filter constant value >> equalsAny
        /// </summary>
        public string type => "equalsAny";

        /// <summary>
        /// values for which to filter
        /// </summary>
        public List<T> value { get; set; }

        /// <summary>
        /// filed which to filter
        /// </summary>
        public string field { get; set; }
    }
}
