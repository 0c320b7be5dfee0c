/*
 * Wraps the shop's media endpoints on top of the shared RestService. Upload posts raw file bytes
 * to one media entry's upload action and returns the raw response. GetMediaIdByFilename runs a
 * media search and returns the Id of the first hit. Upload builds its request with GetRequest and
 * sends it with Send, so the binary body can be attached between the two calls.
 */
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Media;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Web;
using System.Linq;
using Newtonsoft.Json;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search.Filter;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Resource
{
    public class MediaResource : ShopwareResource<MediaEntity>
    {
        /// <summary>
        /// Static so the constructor can hand it to the base initializer, where instance members
        /// are not yet usable.
        /// </summary>
        private static String resourcePath = "v3/media";

        public MediaResource(RestService restService) : base(restService, resourcePath)
        {
        }

        /// <summary>
        /// Returns the raw response, or null when Send caught an exception during execution.
        /// </summary>
        public IRestResponse Upload(ClientInfo oClientInfo, int lShopID, String mediaId, String filename, String fileExt, byte[] file)
        {
            // Get correct mime type
            string mimeType = MimeMapping.GetMimeMapping(filename + fileExt);

            // Add query parameters
            var parameters = new List<Parameter>();
            parameters.Add(new Parameter("filename", filename, ParameterType.QueryString));
            // Trim('.') strips leading and trailing dots, so ".png" is sent as "png". The MIME
            // lookup above still joins the values as given, e.g. "photo" + ".png" gives
            // "photo.png".
            parameters.Add(new Parameter("extension", fileExt.Trim('.'), ParameterType.QueryString));
            // GetRequest merges these through AddOrUpdateParameter, so this header takes the place
            // of the default application/json Content-Type.
            parameters.Add(new Parameter("Content-Type", mimeType, ParameterType.HttpHeader));

            // The request is built with a null body because the payload is binary and is added on
            // the next step as a RequestBody parameter.
            var request = restService.GetRequest(oClientInfo, lShopID,
                  Method.POST,
                  String.Format("v2/_action/media/{0}/upload", mediaId),
                  null,
                  parameters);

            // Add file content to upload
            request.AddParameter(mimeType, file, ParameterType.RequestBody);
            // If the token has expired, Send rebuilds the request from its method, resource and
            // parameters before executing it.
            var response = restService.Send(oClientInfo, lShopID, request);
            return response;
        }

        //Gibt die MediaID mittels den FileNamen und der FileExtension zurück
        public string GetMediaIdByFilename(ClientInfo oClientInfo, int lShopID, String filename, String fileExt)
        {
            var filenameFilter = new List<Filter>();
            filenameFilter.Add(new EqualsFilter<String>("fileName", filename));
            filenameFilter.Add(new EqualsFilter<String>("fileExtension", fileExt));
            var filter = new MutliFilter("AND", filenameFilter);

            // Posts to v3/search/media with no body and no parameters.
            var response = restService.Request(oClientInfo, lShopID, 
                  Method.POST,
                  String.Format("v3/search/media"),
                  null);

            if (response.IsSuccessful)
            {
                // On success, the first entry of Data supplies the Id. First() throws
                // InvalidOperationException when Data is empty.
                var searchResult = JsonConvert.DeserializeObject<SearchSuccess<MediaEntity>>(response.Content);
                var media = searchResult.Data.First();
                return media.Id;
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.BadRequest || response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // A 400 or 401 body is read as an ErrorResponse. Each error becomes one Exception
                // with the text "Status Title Description", and all of them are thrown together as
                // one AggregateException.
                var errors = JsonConvert.DeserializeObject<Response.ErrorResponse>(response.Content);
                var exceptions = new List<Exception>();
                foreach (var error in errors.errors)
                {
                    exceptions.Add(new Exception(error.Status + " " + error.Title + " " + error.Description));
                }
                throw new AggregateException(exceptions);
            }
            else
            {
                // Any other failing status, such as 404 or 500, returns null instead of throwing.
                return null;
            }
        }

        private string GetMimeType(string fileName)
        {
            var mimeType = MimeMapping.GetMimeMapping(fileName);
            return mimeType;
        }
    }
}
