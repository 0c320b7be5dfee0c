/*
 * Wraps the product endpoints of the shop's REST API in typed methods. Each method builds a path
 * from resourcePath and an id and hands the HTTP method, path and optional body to the shared
 * RestService. On success it deserializes a Response envelope into ProductEntity objects, or just
 * reports success. On failure it reads the body as ErrorResponse, turns each listed error into an
 * Exception and throws them together as one AggregateException, so callers catch that rather than
 * inspect status codes. ClientInfo and shop id pass straight through, so one instance can serve
 * several shops.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Media;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Product;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search.Filter;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Response;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using dorrador.Sys.Data;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Resource
{
    public class ProductResource
    {
        private RestService restService;
        /// <summary>
        /// Base relative path. Methods append "/{id}" or "/{id}/children", so id "abc" gives
        /// "v3/product/abc". GetByNumber posts to a separate search path instead.
        /// </summary>
        private string resourcePath = "v3/product";

        public ProductResource(RestService service)
        {
            restService = service;
        }

        /// <summary>
        /// Fetches the product collection with a plain GET and no filter or paging parameters, and
        /// returns the Data of the Response envelope.
        /// </summary>
        public List<ProductEntity> GetList(ClientInfo oClientInfo, int lShopID)
        {
            var response = restService.Request(oClientInfo, lShopID, Method.GET, resourcePath, null);
            if (response.IsSuccessful)
            {
                var sr = JsonConvert.DeserializeObject<Response<List<ProductEntity>>>(response.Content);
                return sr.Data;
            }
            else
            {
                // Error bodies are read as ErrorResponse, and each entry becomes an Exception
                // built from Status, Title and Description. An empty errors list still throws an
                // AggregateException, just with no inner exceptions.
                var sr = JsonConvert.DeserializeObject<ErrorResponse>(response.Content);
                var exceptions = new List<Exception>();
                foreach (var error in sr.errors)
                {
                    exceptions.Add(new Exception(error.Status + " " + error.Title + " " + error.Description));
                }

                throw new AggregateException(exceptions);
            }
        }

        public ProductEntity Get(ClientInfo oClientInfo, int lShopID, string id)
        {
            // resourcePath plus "/{0}" is formatted with the id, e.g. id "abc" becomes
            // "v3/product/abc", and the single product comes back as the envelope's Data.
            var response = restService.Request(oClientInfo, lShopID, Method.GET, string.Format(resourcePath + "/{0}", id), null);
            if (response.IsSuccessful)
            {
                var sr = JsonConvert.DeserializeObject<Response<ProductEntity>>(response.Content);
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

        public List<ProductEntity> GetVariants(ClientInfo oClientInfo, int lShopID, string id)
        {
            // Reads the child products of the given parent id from resourcePath/{id}/children and
            // returns them as a list.
            var response = restService.Request(oClientInfo, lShopID, Method.GET, string.Format(resourcePath + "/{0}/children", id), null);
            if (response.IsSuccessful)
            {
                var sr = JsonConvert.DeserializeObject<Response<List<ProductEntity>>>(response.Content);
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

        public ProductEntity GetByNumber(ClientInfo oClientInfo, int lShopID, string number)
        {
            // Builds a search body with one equality filter on productNumber and posts it to the
            // product search endpoint rather than to resourcePath.
            var searchBody = new SearchRequestBody();
            searchBody.Filter = new List<Filter>();
            searchBody.Filter.Add(new EqualsFilter<string>() { field = "productNumber", value = number });

            var response = restService.Request(oClientInfo, lShopID, Method.POST, "v3/search/product", searchBody);
            if (response.IsSuccessful)
            {
                var sr = JsonConvert.DeserializeObject<Response<List<ProductEntity>>>(response.Content);
                // FirstOrDefault returns the first match, or null when the search matched nothing,
                // so callers must handle a missing product.
                return sr.Data.FirstOrDefault();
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

        public bool Delete(ClientInfo oClientInfo, int lShopID, string id)
        {
            // A successful DELETE returns true. A failure throws instead of returning false, so
            // the bool only ever signals success.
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

        public ProductEntity Update(ClientInfo oClientInfo, int lShopID, ProductEntity entity)
        {
            // The whole entity is sent as the PATCH body to resourcePath/{entity.Id}. On success
            // the same object passed in is returned, because the response body is not read.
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

        public bool UpdateStock(ClientInfo oClientInfo, int lShopID, string id, int quantity)
        {
            // An anonymous object with a single stock property keeps the PATCH body to just that
            // value, e.g. quantity 12 sends a body holding only stock 12.
            var request = new
            {
                stock = quantity
            };
            var response = restService.Request(oClientInfo, lShopID, Method.PATCH, string.Format(resourcePath + "/{0}", id), request);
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

        public ProductEntity Create(ClientInfo oClientInfo, int lShopID, ProductEntity entity)
        {
            // string.Format with no arguments returns resourcePath unchanged, so the entity is
            // posted to the collection path. The input entity is returned as is.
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
                    // Create failures build their messages from Detail, whereas the read, update
                    // and delete methods use Description.
                    exceptions.Add(new Exception(error.Status + " " + error.Title + " " + error.Detail));
                }

                throw new AggregateException(exceptions);
            }
        }

        public ProductEntity CreateChild(ClientInfo oClientInfo, int lShopID, string parentId, ProductEntity child)
        {
            // Posts the child to the parent's children sub-path, e.g. parent "p1" gives
            // "v3/product/p1/children", and returns the child object passed in.
            var response = restService.Request(oClientInfo, lShopID, Method.POST, string.Format(resourcePath + "/{0}/children", parentId), child);
            if (response.IsSuccessful)
            {
                return child;
            }
            else
            {
                var sr = JsonConvert.DeserializeObject<ErrorResponse>(response.Content);
                var exceptions = new List<Exception>();
                foreach (var error in sr.errors)
                {
                    exceptions.Add(new Exception(error.Status + " " + error.Title + " " + error.Detail));
                }

                throw new AggregateException(exceptions);
            }
        }

        public ProductEntity GetCrossSellingProducts(ClientInfo oClientInfo, int lShopID, string productId, string crossSellingName = null)
        {
            var parameters = new List<Parameter>();
            // A query-string parameter whose name is the nested association path and whose value
            // is null is passed to Request as the extra parameter list, alongside the normal GET
            // of one product.
            var param = new Parameter("associations[crossSellings][associations][assignedProducts][]", null, ParameterType.QueryString);
            parameters.Add(param);
            var response = restService.Request(oClientInfo, lShopID, Method.GET, string.Format(resourcePath + "/{0}", productId), null, parameters);
            if (response.IsSuccessful)
            {
                var sr = JsonConvert.DeserializeObject<Response<ProductEntity>>(response.Content);
                return sr.Data;
            }
            else
            {
                var sr = JsonConvert.DeserializeObject<ErrorResponse>(response.Content);
                var exceptions = new List<Exception>();
                foreach (var error in sr.errors)
                {
                    exceptions.Add(new Exception(error.Status + " " + error.Title + " " + error.Detail));
                }

                throw new AggregateException(exceptions);
            }
        }

        /// <summary>
        /// Removes every advanced price of a product in two phases. One GET lists them from
        /// resourcePath/{id}/prices, then one DELETE per price goes to
        /// AdvancedPrice.RESOURCE_PATH/{priceId}.
        /// </summary>
        public void DeleteProductPrices(ClientInfo oClientInfo, int lShopID, string productId)
        {
            var response = restService.Request(oClientInfo, lShopID, Method.GET, string.Format(resourcePath + "/{0}/prices", productId), null);
            // Declared before the branch so both branches can use it, and so per-price delete
            // failures can be collected instead of aborting the loop.
            var exceptions = new List<Exception>();
            if (response.IsSuccessful)
            {
                var sr = JsonConvert.DeserializeObject<Response<List<ProductEntity.AdvancedPrice>>>(response.Content);

                foreach (var prices in sr.Data)
                {
                    var delete = restService.Request(oClientInfo, lShopID, Method.DELETE, string.Format(ProductEntity.AdvancedPrice.RESOURCE_PATH + "/{0}", prices.Id), null);
                    // A failed delete is recorded with the price id in its message and the loop
                    // moves on. With three prices where the second fails, the third is still
                    // attempted.
                    if (!delete.IsSuccessful)
                    {
                        var sr2 = JsonConvert.DeserializeObject<ErrorResponse>(delete.Content);
                        foreach (var error in sr2.errors)
                        {
                            exceptions.Add(new Exception("Fehler beim Löschen des Staffelpreises (" + prices.Id + "): " + error.Status + " " + error.Title + " " + error.Detail));
                        }
                    }
                }

                // Thrown only after every price has been attempted. With no failures the method
                // simply returns.
                if (exceptions.Count > 0)
                {
                    throw new AggregateException(exceptions);
                }
            }
            else
            {
                // If listing the prices fails, no deletes are attempted and the listing errors are
                // thrown.
                var sr = JsonConvert.DeserializeObject<ErrorResponse>(response.Content);
                foreach (var error in sr.errors)
                {
                    exceptions.Add(new Exception(error.Status + " " + error.Title + " " + error.Detail));
                }

                throw new AggregateException(exceptions);
            }
        }
    }
}
