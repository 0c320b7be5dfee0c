/*
 * Adds media calls to the generic ShopwareResource base, which is bound to "media". Upload posts
 * raw file bytes to a media entry's upload action. GetMediaIdByFilename runs a media search and
 * returns the first hit's id. Both go through the inherited restService, and Upload builds its
 * request itself so that it can attach a binary body before sending.
 */
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Media;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Resource;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search.Filter;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6_4.Resource
{
    public class MediaResource : ShopwareResource<MediaEntity>
    {
        /// <summary>
        /// resourcePath is static, so it is initialized before this constructor runs and the base
        /// receives "media".
        /// </summary>
        public MediaResource(RestService restService) : base(restService, resourcePath)
        {
        }

        static string resourcePath = "media";
        public IRestResponse Upload(dorrador.Sys.Data.ClientInfo oClientInfo, int lShopID, string mediaId, string filename, string fileExt, byte[] file)
        {

            // The MIME type comes from the joined name, so "photo" + ".jpg" gives "photo.jpg" and
            // image/jpeg; an extension passed without its dot leaves no extension and yields the
            // generic default type. The extension query value has its dots trimmed, so ".jpg" and
            // "jpg" both send "jpg".
            string contentType = GetMimeType(filename + fileExt);
            var parameters = new List<Parameter>();
            parameters.Add(new Parameter("filename", filename, ParameterType.QueryString));
            parameters.Add(new Parameter("extension", fileExt.Trim('.'), ParameterType.QueryString));
            parameters.Add(new Parameter("Content-Type", contentType, ParameterType.HttpHeader));
            var request = restService.GetRequest(oClientInfo, lShopID, Method.POST, $"_action/media/{mediaId}/upload", null, parameters);
 
            // The bytes become the raw request body, with the same content type as the header. The
            // response is returned unchecked, so the caller must test for success.
            request.AddParameter("", file, contentType, ParameterType.RequestBody);
 
            var response = restService.Send(oClientInfo, lShopID, request);
            return response;
        }

        public string GetMediaIdByFilename(dorrador.Sys.Data.ClientInfo oClientInfo, int lShopID, string filename, string fileExt)
        {
            var response = restService.Request(oClientInfo, lShopID, Method.POST, string.Format("search/media"), null);
              
            if (response.IsSuccessful)
            {
                var responseBody = JsonConvert.DeserializeObject<SearchSuccess<MediaEntity>>(response.Content);
                // First() throws InvalidOperationException when the search returns no media; it
                // does not reach the null return below.
                var result = responseBody.Data.First();
                return result.Id;
            }
            else
            {
                if (response.StatusCode == System.Net.HttpStatusCode.BadRequest || response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    var error = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                    List<Exception> exc = new List<Exception>();
                    foreach (V6.Response.Error e in error.errors)
                    {
                        exc.Add(new Exception(e.Status + " " + e.Title + " " + e.Description));
                    }
                    throw new AggregateException(exc);
                }
                return null;
            }
        }

        private string GetMimeType(string fileName)
        {
            return MimeMapping.GetMimeMapping(fileName);
        }
    }
}
