/*
 * Generic search helper that posts criteria as the body to "search/" plus the resource path given
 * at construction, for example "search/product" for "product". It deserializes the whole reply as
 * SearchSuccess<T>, not just a Data list.
 */
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Response;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using dorrador.Sys.Data;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6_4.Resource
{
    public class SearchResource<T>
    {
        protected RestService restService;
        protected string resourcePath;

        public SearchResource(RestService restService, string resourcePath)
        {
            this.restService = restService;
            this.resourcePath = resourcePath;
        }

        /// <summary>
        /// Returns the parsed result on success. On 400 or 401 it throws an AggregateException of
        /// "Status Title Description" messages. Any other failing status returns null, so callers
        /// must check for null.
        /// </summary>
        public SearchSuccess<T> Search(ClientInfo oClientInfo, int lShopID, SearchRequestBody criteria, List<Parameter> parameters = null)
        {
            IRestResponse response = restService.Request(oClientInfo, lShopID, Method.POST, "search/" + resourcePath, criteria);
            if (response.IsSuccessful)
            {
                var result = JsonConvert.DeserializeObject<SearchSuccess<T>>(response.Content);
                return result;
            }
            else if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(response.Content);
                List<Exception> errors = new List<Exception>();
                foreach (var err in errorResponse.errors)
                {
                    errors.Add(new Exception(err.Status + " " + err.Title + " " + err.Description));
                }
                throw new AggregateException(errors);
            }
            else
            {
                return null;

            }
        }
    }
}
