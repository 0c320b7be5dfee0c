using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search.Filter
{
    /// <summary>
    /// Abstract Filter Class
    /// </summary>
    public abstract class Filter
    {
    }
}
