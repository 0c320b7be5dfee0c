/*
 * Wraps the category endpoint of the shop's REST API. Each method builds a path from the
 * "category" resource path, sends it through the shared RestService with the caller's client info
 * and shop id, and maps the reply. Successful reads are deserialized from a response envelope and
 * unwrapped to the entity's Attributes, while writes hand back the entity passed in. Failures with
 * status 400 or 401 become an AggregateException holding one exception per error entry; any other
 * failing status yields null or false, so callers must handle both outcomes.
 */
using System;
using System.Collections.Generic;
using System.Web;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Category;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using Newtonsoft.Json;
using RestSharp;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6_4.Resource
{
    /// <summary>
    /// Its only state is the injected service and the path; the target shop is chosen per call
    /// through lShopID.
    /// </summary>
    public class CategoryResource
    {
        private RestService restService;
        private string resourcePath = "category";

        public CategoryResource(RestService service)
        {
            this.restService = service;
        }
        /// <summary>
        /// Sends GET to "category" and deserializes the body as a single
        /// Data&lt;CategoryEntity&gt;, returning its Attributes, so the result is one
        /// CategoryEntity rather than a list.
        /// </summary>
        public CategoryEntity GetList(dorrador.Sys.Data.ClientInfo oClientInfo, int lShopID)
        {
            var response = this.restService.Request(oClientInfo, lShopID, Method.GET, this.resourcePath , null);
            if (response.IsSuccessful)
            {
                var responseBody = JsonConvert.DeserializeObject<V6.Response.Response<V6.Entities.Data<CategoryEntity>>>(response.Content);
                return responseBody.Data.Attributes;
            }
            else
            {
                // Only 400 and 401 are parsed as an error body; each entry becomes an Exception
                // with the text "Status Title Description", and all are thrown together. With an
                // empty errors list the AggregateException has no inner exceptions.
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

        /// <summary>
        /// Appends the id to the resource path, so id "abc" gives "category/abc", and unwraps
        /// Attributes from the envelope in the same way as GetList.
        /// </summary>
        public CategoryEntity Get(dorrador.Sys.Data.ClientInfo oClientInfo, int lShopID, string id)
        {
            var response = this.restService.Request(oClientInfo, lShopID, Method.GET, string.Format(this.resourcePath + "/{0}", id), null);
            if (response.IsSuccessful)
            {
                var responseBody = JsonConvert.DeserializeObject<V6.Response.Response<V6.Entities.Data<CategoryEntity>>>(response.Content);
                return responseBody.Data.Attributes;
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
        /// <summary>
        /// Returns true on any successful status and throws for 400 or 401. It returns false for
        /// other failures such as 404 or 500, so false does not say which error occurred.
        /// </summary>
        public bool Delete(dorrador.Sys.Data.ClientInfo oClientInfo, int lShopID, string id)
        {
            var response = this.restService.Request(oClientInfo, lShopID, Method.DELETE, string.Format(this.resourcePath + "/{0}", id), null);
            if (response.IsSuccessful)
            {
                return true;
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
                return false;
            }
        }

        /// <summary>
        /// Sends the entity as the PATCH body to "category/{entity.Id}". On success it returns the
        /// same object that was passed in, not data read from the response.
        /// </summary>
        public CategoryEntity Update(dorrador.Sys.Data.ClientInfo oClientInfo, int lShopID, CategoryEntity entity)
        {
            var response = this.restService.Request(oClientInfo, lShopID, Method.PATCH, string.Format(this.resourcePath + "/{0}", entity.Id), entity);
            if (response.IsSuccessful)
            {
                return entity;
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

        /// <summary>
        /// POSTs the entity to the bare resource path. Like Update, it returns the input entity on
        /// success without parsing the reply, so nothing the server assigns is read here.
        /// </summary>
        public CategoryEntity Create(dorrador.Sys.Data.ClientInfo oClientInfo, int lShopID, CategoryEntity entity)
        {
            var response = this.restService.Request(oClientInfo, lShopID, Method.POST, string.Format(this.resourcePath), entity);
            if (response.IsSuccessful)
            {
                return entity;
            }
            else
            {
                if (response.StatusCode == System.Net.HttpStatusCode.BadRequest || response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    var error = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                    List<Exception> exc = new List<Exception>();
                    foreach (V6.Response.Error e in error.errors)
                    {
                        // Unlike the other methods, this message uses Detail and dash separators,
                        // giving the form "Status - Title - Detail".
                        exc.Add(new Exception(e.Status + " - " + e.Title + " - " + e.Detail));
                    }
                    throw new AggregateException(exc);
                }
                return null;
            }
        }
    }
}
