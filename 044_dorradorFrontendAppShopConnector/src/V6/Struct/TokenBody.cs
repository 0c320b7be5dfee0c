/*
 * Token response read through RestService's Execute<TokenBody>. setAccessData stores both tokens
 * and turns ExpiresIn into an absolute expiry time.
 */
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serialization;
using RestSharp.Serializers;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Struct
{
    public class TokenBody
    {
        [JsonProperty(PropertyName = "access_token", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string AccessToken { get; set; }
        /// <summary>
        /// Seconds the token is valid. If the key is absent it stays 0, which sets the expiry to
        /// now, so the next Send renews at once.
        /// </summary>
        [JsonProperty(PropertyName = "expires_in", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public int ExpiresIn { get; set; }
        [JsonProperty(PropertyName = "refresh_token", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string RefreshToken { get; set; }
        [JsonProperty(PropertyName = "token_type", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string TokenType { get; set; }
    }
}
