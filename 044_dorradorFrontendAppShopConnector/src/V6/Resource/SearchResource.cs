/*
 * Posts search criteria for one entity type to the search endpoint and deserializes the whole
 * result as SearchSuccess<T>. resourcePath names the entity, so "product" targets
 * "v3/search/product".
 */
using System;
using System.Collections.Generic;
using System.Net;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Response;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using dorrador.Sys.Data;
using Newtonsoft.Json;
using RestSharp;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Resource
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

        public SearchSuccess<T> Search(ClientInfo oClientInfo, int lShopID, SearchRequestBody criteria, List<Parameter> parameters = null)
        {
            var response = restService.Request(oClientInfo, lShopID, Method.POST, "v3/search/" + resourcePath, criteria);
            if (response.IsSuccessful)
            {
                var res = JsonConvert.DeserializeObject<SearchSuccess<T>>(response.Content);
                return res;
            }
            else
            {
                // Only 400 and 401 responses become an AggregateException built from the error
                // list. Any other failure, such as a 500, falls through and returns
                // default(SearchSuccess<T>), so callers must check the result before using it.
                if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var sr = JsonConvert.DeserializeObject<ErrorResponse>(response.Content);
                    var exceptions = new List<Exception>();
                    foreach (var error in sr.errors)
                    {
                        exceptions.Add(new Exception(error.Status + " " + error.Title + " " + error.Description));
                    }

                    throw new AggregateException(exceptions);
                }

                return default(SearchSuccess<T>);
            }
        }
    }
}
