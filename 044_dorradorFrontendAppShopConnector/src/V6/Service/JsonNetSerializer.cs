/*
 * Adapts RestSharp's IRestSerializer to Json.NET's JsonConvert, so request bodies and response
 * contents are written and read by Json.NET with its default settings and attributes.
 */
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serialization;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Service
{
    /// <summary>RestSharp-Serializer über Json.NET, damit die JsonProperty-Namen der Entitäten gelten.</summary>
    public class JsonNetSerializer : IRestSerializer
    {
        public string Serialize(object obj) => JsonConvert.SerializeObject(obj);
        /// <summary>
        /// A parameter is serialized by its Value alone, so a body parameter becomes the JSON of
        /// the object it carries.
        /// </summary>
        public string Serialize(Parameter parameter) => JsonConvert.SerializeObject(parameter.Value);
        /// <summary>
        /// Reads the raw response Content text.
        /// </summary>
        public T Deserialize<T>(IRestResponse response) => JsonConvert.DeserializeObject<T>(response.Content);
        public string[] SupportedContentTypes { get; } = { "application/json", "text/json", "text/x-json", "text/javascript", "*+json" };
        public string ContentType { get; set; } = "application/json";
        public DataFormat DataFormat { get; } = DataFormat.Json;
    }
}
