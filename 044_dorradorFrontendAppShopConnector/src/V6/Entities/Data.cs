/*
 * Generic envelope that wraps a typed attributes payload with an id, a type and links;
 * CategoryResource reads responses through it.
 */
using System;
using Newtonsoft.Json;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities
{
    public class Data<T>
    {
        public string Id { get; set; }

        public string Type { get; set; }
        public T Attributes { get; set; }

        public Object Links { get; set; }
    }

}
