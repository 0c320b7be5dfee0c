using Newtonsoft.Json;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search.Filter
{
    /// <summary>
    /// filer class for a value equal/lower/higher to a value
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class EqualsFilter<T> : Filter
    {
        /// <summary>
        /// Parameterless constructor for serializers; field and value stay unset.
        /// </summary>
        public EqualsFilter()
        {
        }
        public EqualsFilter(string field, T value)
        {
            this.field = field;
            this.value = value;
        }

        /// <summary>
        /// type of the filter
        /// </summary>
        public string type => "equals";

        /// <summary>
        /// Which field to Filter
        /// </summary>
        public string field { get; set; }

        /// <summary>
        /// Filter Value
        /// </summary>
        public T value { get; set; }
    }
}
