/*
 * Request bodies for /oauth/token, serialized with Json.NET under snake_case names.
 * ClientCredentialsOAuthBody carries the client_credentials grant that GetRequest uses for the
 * first token. PasswordOAuthBody carries the password grant with scopes, username, password and
 * refresh_token that Send uses when renewing. Each property is left out of the JSON when it is
 * null or default, so unset fields never appear in the body.
 */
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serialization;
using RestSharp.Serializers;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Struct
{
    /// <summary>
    /// Internal, so it is used only inside this assembly.
    /// </summary>
    class ClientCredentialsOAuthBody
    {
        [JsonProperty(PropertyName = "grant_type", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string GrantType { get; set; }

        [JsonProperty(PropertyName = "client_id", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string ClientId { get; set; }

        [JsonProperty(PropertyName = "client_secret", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string ClientSecret { get; set; }
        
    }

    public class PasswordOAuthBody
    {
        [JsonProperty(PropertyName = "grant_type", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string GrantType { get; set; }

        [JsonProperty(PropertyName = "client_id", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string ClientId { get; set; }

        [JsonProperty(PropertyName = "scopes", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string Scopes { get; set; }

        [JsonProperty(PropertyName = "username", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string Username { get; set; }

        [JsonProperty(PropertyName = "password", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string Password { get; set; }

        /// <summary>
        /// Sent together with the password. It is left out while refreshToken is still null,
        /// because null values are ignored.
        /// </summary>
        [JsonProperty(PropertyName = "refresh_token", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string RefreshToken { get; set; }
    }
}
