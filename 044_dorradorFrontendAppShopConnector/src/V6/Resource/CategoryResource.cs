/*
 * Wraps category calls to the shop API over the shared RestService, with one method per HTTP verb
 * on the v3/category path. Each method sends its request through restService.Request with the
 * client info and shop id, then branches on the response. Success yields the parsed or passed-in
 * entity, or true. A 400 or 401 response becomes an AggregateException holding one Exception per
 * error in the body. Any other failure yields null or false, so callers must handle both a thrown
 * exception and an empty result.
 */
using System;
using System.Collections.Generic;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Category;
using dorrador.Sys.Data;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using RestSharp;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Response;
using Newtonsoft.Json;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Resource
{
    public class CategoryResource
    {
        private RestService restService;

        /// <summary>
        /// Relative path that every call starts from; calls on a single item append /{id}.
        /// </summary>
        private string resourcePath = "v3/category";


        public CategoryResource(RestService service)
        {
            restService = service;
        }

        /// <summary>
        /// Issues a GET on the bare path and reads one Data envelope, returning only its attributes
        /// as a single CategoryEntity, not a list.
        /// </summary>
        public CategoryEntity GetList(ClientInfo oClientInfo, int lShopID)
        {
            IRestResponse mResponse = restService.Request(oClientInfo, lShopID, Method.GET, resourcePath);
            if (mResponse.IsSuccessful)
            {
                var result = JsonConvert.DeserializeObject<Response.Response<Data<CategoryEntity>>>(mResponse.Content);
                return result.Data.Attributes;
            }
            else
            {
                // Only 400 and 401 bodies are parsed as an error list; other statuses such as 404
                // or 500 skip parsing and fall through to null.
                if (mResponse.StatusCode == System.Net.HttpStatusCode.BadRequest
                    || mResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    ErrorResponse errors = JsonConvert.DeserializeObject<ErrorResponse>(mResponse.Content);
                    List<Exception> errorList = new List<Exception>();
                    foreach (Error error in errors.errors)
                    {
                        errorList.Add(new Exception(error.Status + " " + error.Title + " " + error.Description));
                    }

                    // All server errors are thrown together, so the caller sees each one in
                    // InnerExceptions.
                    throw new AggregateException(errorList);
                }
                return null;
            }
        }


        public CategoryEntity Get(ClientInfo oClientInfo, int lShopID, string id)
        {
            // The id is appended to the path, so for id abc the request goes to v3/category/abc.
            IRestResponse mResponse = restService.Request(oClientInfo, lShopID, Method.GET, string.Format(resourcePath + "/{0}", id));
            if (mResponse.IsSuccessful)
            {
                var result = JsonConvert.DeserializeObject<Response.Response<Data<CategoryEntity>>>(mResponse.Content);
                return result.Data.Attributes;
            }
            else
            {
                if (mResponse.StatusCode == System.Net.HttpStatusCode.BadRequest
                    || mResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    ErrorResponse errors = JsonConvert.DeserializeObject<ErrorResponse>(mResponse.Content);
                    List<Exception> errorList = new List<Exception>();
                    foreach (Error error in errors.errors)
                    {
                        errorList.Add(new Exception(error.Status + " " + error.Title + " " + error.Description));
                    }

                    throw new AggregateException(errorList);
                }
                return null;
            }
        }

        /// <summary>
        /// Returns true on success and false for failures other than 400 or 401, which throw.
        /// </summary>
        public bool Delete(ClientInfo oClientInfo, int lShopID, string id)
        {
            IRestResponse mResponse = restService.Request(oClientInfo, lShopID, Method.DELETE, string.Format(resourcePath + "/{0}", id));
            if (mResponse.IsSuccessful)
            {
                return true;
            }
            else
            {
                if (mResponse.StatusCode == System.Net.HttpStatusCode.BadRequest
                    || mResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    ErrorResponse errors = JsonConvert.DeserializeObject<ErrorResponse>(mResponse.Content);
                    List<Exception> errorList = new List<Exception>();
                    foreach (Error error in errors.errors)
                    {
                        errorList.Add(new Exception(error.Status + " " + error.Title + " " + error.Description));
                    }

                    throw new AggregateException(errorList);
                }

                return false;
            }
        }

        public CategoryEntity Update(ClientInfo oClientInfo, int lShopID, CategoryEntity entity)
        {
            // Sends the entity as the PATCH body to the path built from its own Id, so Id must be
            // set.
            IRestResponse mResponse = restService.Request(oClientInfo, lShopID, Method.PATCH, string.Format(resourcePath + "/{0}", entity.Id), entity);
            var serializer = new JsonNetSerializer();
            var json = serializer.Serialize(entity);
            if (mResponse.IsSuccessful)
            {
                // Returns the entity that was sent, not the server's reply, so changes made on the
                // server are not reflected.
                return entity;
            }
            else
            {
                if (mResponse.StatusCode == System.Net.HttpStatusCode.BadRequest
                    || mResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    ErrorResponse errors = JsonConvert.DeserializeObject<ErrorResponse>(mResponse.Content);
                    List<Exception> errorList = new List<Exception>();
                    foreach (Error error in errors.errors)
                    {
                        errorList.Add(new Exception(error.Status + " " + error.Title + " " + error.Description));
                    }

                    throw new AggregateException(errorList);
                }
                return null;
            }
        }


        public CategoryEntity Create(ClientInfo oClientInfo, int lShopID, CategoryEntity entity)
        {
            // The path has no placeholder, so the format call leaves it as v3/category and the
            // POST goes to the collection.
            IRestResponse mResponse = restService.Request(oClientInfo, lShopID, Method.POST, string.Format(resourcePath, ""), entity);
            if (mResponse.IsSuccessful)
            {
                // Returns the caller's entity unchanged; ids or fields assigned by the server are
                // not read from the response.
                return entity;
            }
            else
            {
                if (mResponse.StatusCode == System.Net.HttpStatusCode.BadRequest
                    || mResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    ErrorResponse errors = JsonConvert.DeserializeObject<ErrorResponse>(mResponse.Content);
                    List<Exception> errorList = new List<Exception>();
                    foreach (Error error in errors.errors)
                    {
                        // This method joins Status, Title and Detail with dashes, while the other
                        // methods use Description and spaces.
                        errorList.Add(new Exception(error.Status + " - " + error.Title + " - " + error.Detail));
                    }

                    throw new AggregateException(errorList);
                }
                return null;
            }
        }

    }
}
