/*
 * Generic CRUD wrapper for any IApiEntity type at one resource path. Each method sends one request
 * through the shared RestService with the caller's ClientInfo and shop id. On success it unwraps
 * the Response envelope; otherwise it throws an AggregateException built from the ErrorResponse
 * error list. The IApiEntity constraint supplies the Id that Update puts in the path, and the
 * protected members stay reachable from subclasses.
 */
using System;
using System.Collections.Generic;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Response;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using dorrador.Sys.Data;
using Newtonsoft.Json;
using RestSharp;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Resource
{
    public class ShopwareResource<T> where T : IApiEntity
    {
        protected RestService restService;
        protected string resourcePath;

        public ShopwareResource(RestService service, string resourcePath)
        {
            restService = service;
            this.resourcePath = resourcePath;
        }

        /// <summary>
        /// Returns resourcePath alone when id is null, otherwise resourcePath/id; e.g. "v3/product"
        /// with id 7 gives "v3/product/7". Any object works as id because string.Format uses its
        /// string form.
        /// </summary>
        protected string BuildResourcePath(object id = null)
        {
            string idPlaceholder = id == null ? "{0}" : "{0}/{1}";
            var path = string.Format(idPlaceholder, this.resourcePath, id);
            return path;
        }

        /// <summary>
        /// Lists all entities with a GET on the bare resource path and returns the envelope's Data.
        /// </summary>
        public List<T> GetList(ClientInfo oClientInfo, int lShopID)
        {
            var response = restService.Request(oClientInfo, lShopID, Method.GET, resourcePath, null);
            if (response.IsSuccessful)
            {
                var sr = JsonConvert.DeserializeObject<Response<List<T>>>(response.Content);
                return sr.Data;
            }
            else
            {
                var sr = JsonConvert.DeserializeObject<ErrorResponse>(response.Content);
                var exceptions = new List<Exception>();
                foreach (var error in sr.errors)
                {
                    exceptions.Add(new Exception(error.Status + " " + error.Title + " " + error.Description));
                }

                throw new AggregateException(exceptions);
            }
        }

        /// <summary>
        /// The optional parameters are forwarded to Request, so callers can add query-string values
        /// to the single-entity GET.
        /// </summary>
        public T Get(ClientInfo oClientInfo, int lShopID, string id, ref string jsonContent, List<Parameter> parameters = null)
        {
            var response = restService.Request(oClientInfo, lShopID, Method.GET, string.Format(resourcePath + "/{0}", id), null, parameters);
            if (response.IsSuccessful)
            {
                // The raw JSON is handed back through jsonContent before deserializing, so callers
                // can read fields that T does not map. On failure the caller's value is left
                // untouched, because an exception is thrown instead.
                jsonContent = response.Content;
                var sr = JsonConvert.DeserializeObject<Response<T>>(response.Content);
                return sr.Data;
            }
            else
            {
                var sr = JsonConvert.DeserializeObject<ErrorResponse>(response.Content);
                var exceptions = new List<Exception>();
                foreach (var error in sr.errors)
                {
                    // When the bIsNullOrEmpty check on Description holds, the message uses Detail
                    // instead, so an error that carries either field still produces a readable
                    // message.
                    if (error.Description.bIsNullOrEmpty())
                    {
                        exceptions.Add(new Exception(error.Status + " " + error.Title + " " + error.Detail));
                    }
                    else
                    {
                        exceptions.Add(new Exception(error.Status + " " + error.Title + " " + error.Description));
                    }
                }

                throw new AggregateException(exceptions);
            }
        }

        /// <summary>
        /// Returns true on success. Failures throw, so false is never returned.
        /// </summary>
        public bool Delete(ClientInfo oClientInfo, int lShopID, string id)
        {
            var response = restService.Request(oClientInfo, lShopID, Method.DELETE, string.Format(resourcePath + "/{0}", id), null);
            if (response.IsSuccessful)
            {
                return true;
            }
            else
            {
                var sr = JsonConvert.DeserializeObject<ErrorResponse>(response.Content);
                var exceptions = new List<Exception>();
                foreach (var error in sr.errors)
                {
                    exceptions.Add(new Exception(error.Status + " " + error.Title + " " + error.Description));
                }

                throw new AggregateException(exceptions);
            }
        }

        public T Update(ClientInfo oClientInfo, int lShopID, T entity)
        {
            // PATCH goes to resourcePath/{entity.Id} with the whole entity as the body, and the
            // caller's object is returned unchanged.
            var response = restService.Request(oClientInfo, lShopID, Method.PATCH, string.Format(resourcePath + "/{0}", entity.Id), entity);
            if (response.IsSuccessful)
            {
                return entity;
            }
            else
            {
                var sr = JsonConvert.DeserializeObject<ErrorResponse>(response.Content);
                var exceptions = new List<Exception>();
                foreach (var error in sr.errors)
                {
                    exceptions.Add(new Exception(error.Status + " " + error.Title + " " + error.Description));
                }

                throw new AggregateException(exceptions);
            }
        }
        
        public T Create(ClientInfo oClientInfo, int lShopID, T entity)
        {
            // Posts to the collection path and returns the entity passed in, not the server's
            // response.
            var response = restService.Request(oClientInfo, lShopID, Method.POST, string.Format(resourcePath), entity);
            if (response.IsSuccessful)
            {
                return entity;
            }
            else
            {
                var sr = JsonConvert.DeserializeObject<ErrorResponse>(response.Content);
                var exceptions = new List<Exception>();
                foreach (var error in sr.errors)
                {
                    exceptions.Add(new Exception(error.Status + " " + error.Title + " " + error.Description));
                }

                throw new AggregateException(exceptions);
            }
        }
    }
}
