using Newtonsoft.Json;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6_4.Resource
{
    /// <summary>PATCH-Body des Bestands eines Produkts: {"stock": Wert}.</summary>
    public class d<T>
    {
        [JsonProperty("stock")]
        public T stock { get; set; }

        public d(T value) { stock = value; }
    }
}
