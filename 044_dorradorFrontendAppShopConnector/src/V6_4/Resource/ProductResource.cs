/*
 * Wraps the REST endpoints for products, their variants, configurator settings and advanced
 * prices. Each method sends one or more requests through the shared RestService, passing the
 * caller's ClientInfo and shop id. Read calls deserialize the response envelope and return its
 * Data property. Write calls hand back the entity that was sent, or true. Every failure path
 * deserializes the body as an ErrorResponse, turns each listed error into an Exception and throws
 * them together as one AggregateException. GetConfiguratorSettings returns List<IDOnly>, the same
 * type that DeleteConfiguratorSettings takes, so its result can be passed straight to it.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Product;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using System.Linq;
using RestSharp.Serializers;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Helper;
using dorrador.Sys.Data;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6_4.Resource
{
    public class ProductResource
    {
        /// <summary>
        /// Transport that builds and sends every request. It is set once in the constructor and
        /// used by every method.
        /// </summary>
        private RestService restService;
        /// <summary>
        /// Base segment for product URLs. Paths such as "product/{id}", "product/{id}/children" and
        /// "product/{id}/prices" are formed by appending to it. GetByNumber and the
        /// configurator-setting methods use their own paths instead.
        /// </summary>
        private string resourcePath = "product";

        public ProductResource(RestService service)
        {
            restService = service;
        }

        /// <summary>
        /// Fetches the product collection with a plain GET on the base path, with no body or extra
        /// parameters, and returns the Data list from the response envelope.
        /// </summary>
        public List<ProductEntity> GetList(ClientInfo oClientInfo, int lShopID)
        {
            IRestResponse response = restService.Request(oClientInfo, lShopID, Method.GET, resourcePath);

            if (response.IsSuccessful)
            {
                var result = JsonConvert.DeserializeObject<V6.Response.Response<List<ProductEntity>>>(response.Content);
                return result.Data;
            }
            else
            {
                // Each error entry becomes one Exception whose message is Status, Title and
                // Description separated by spaces, then a line break and Detail. For example,
                // Status "404", Title "Not Found", Description "x" and Detail "y" give "404 Not
                // Found x " followed by a new line and "y". All of them are thrown at once, so the
                // caller sees every reported error.
                var errorContent = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                List<Exception> errors = new List<Exception>();
                foreach (var err in errorContent.errors)
                {
                    errors.Add(new Exception(err.Status + " " + err.Title + " " + err.Description + " " + Environment.NewLine + err.Detail));
                }
                throw new AggregateException(errors);
            }
        }

        /// <summary>
        /// Loads one product by id. String.Format turns "product/{0}" into "product/abc" for the id
        /// "abc".
        /// </summary>
        public ProductEntity Get(ClientInfo oClientInfo, int lShopID, string id)
        {
            IRestResponse response = restService.Request(oClientInfo, lShopID, Method.GET, String.Format(resourcePath + "/{0}", id));

            if (response.IsSuccessful)
            {
                var result = JsonConvert.DeserializeObject<V6.Response.Response<ProductEntity>>(response.Content);
                return result.Data;
            }
            else
            {
                var errorContent = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                List<Exception> errors = new List<Exception>();
                foreach (var err in errorContent.errors)
                {
                    errors.Add(new Exception(err.Status + " " + err.Title + " " + err.Description + " " + Environment.NewLine + err.Detail));
                }
                throw new AggregateException(errors);
            }

        }

        /// <summary>
        /// Lists the variants of a product from its children sub-resource. The result is the Data
        /// list of child entities, without the parent itself.
        /// </summary>
        public List<ProductEntity> GetVariants(ClientInfo oClientInfo, int lShopID, string id)
        {
            IRestResponse response = restService.Request(oClientInfo, lShopID, Method.GET, String.Format(resourcePath + "/{0}/children", id));

            if (response.IsSuccessful)
            {
                var result = JsonConvert.DeserializeObject<V6.Response.Response<List<ProductEntity>>>(response.Content);
                return result.Data;
            }
            else
            {
                var errorContent = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                List<Exception> errors = new List<Exception>();
                foreach (var err in errorContent.errors)
                {
                    errors.Add(new Exception(err.Status + " " + err.Title + " " + err.Description + " " + Environment.NewLine + err.Detail));
                }
                throw new AggregateException(errors);
            }

        }

        /// <summary>
        /// Looks up a product by its product number rather than its id. It goes through the
        /// "search/product" endpoint instead of the base path.
        /// </summary>
        public ProductEntity GetByNumber(ClientInfo oClientInfo, int lShopID, string number)
        {
            V6.Entities.Search.SearchRequestBody requestBody = new V6.Entities.Search.SearchRequestBody();
            requestBody.Filter = new List<V6.Entities.Search.Filter.Filter>();
            // A single equality filter on productNumber, so only exact matches are returned.
            requestBody.Filter.Add(new V6.Entities.Search.Filter.EqualsFilter<string>()
            {
                field = "productNumber",
                value = number
            });

            IRestResponse response = restService.Request(oClientInfo, lShopID, Method.POST, "search/product", requestBody);
            if (response.IsSuccessful)
            {
                var result = JsonConvert.DeserializeObject<V6.Response.Response<List<ProductEntity>>>(response.Content);
                // When several products match, the first one is returned. When none match, the
                // method returns null rather than throwing.
                return result.Data.FirstOrDefault();
            }
            else
            {
                var errorContent = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                List<Exception> errors = new List<Exception>();
                foreach (var err in errorContent.errors)
                {
                    errors.Add(new Exception(err.Status + " " + err.Title + " " + err.Description + " " + Environment.NewLine + err.Detail));
                }
                throw new AggregateException(errors);
            }
        }

        /// <summary>
        /// Returns true on success and never returns false, because any unsuccessful response
        /// throws instead.
        /// </summary>
        public bool Delete(ClientInfo oClientInfo, int lShopID, string id)
        {
            IRestResponse response = restService.Request(oClientInfo, lShopID, Method.DELETE, String.Format(resourcePath + "/{0}", id));
            if (response.IsSuccessful)
            {
                return true;
            }
            else
            {
                var errorContent = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                List<Exception> errors = new List<Exception>();
                foreach (var err in errorContent.errors)
                {
                    errors.Add(new Exception(err.Status + " " + err.Title + " " + err.Description + " " + Environment.NewLine + err.Detail));
                }
                throw new AggregateException(errors);
            }
        }

        /// <summary>
        /// Sends the whole entity as a PATCH to the path built from entity.Id, so Id must be set.
        /// The returned value is the same instance that was passed in; nothing is read from the
        /// response body.
        /// </summary>
        public ProductEntity Update(ClientInfo oClientInfo, int lShopID, ProductEntity entity)
        {
            IRestResponse response = restService.Request(oClientInfo, lShopID, Method.PATCH, String.Format(resourcePath + "/{0}", entity.Id), entity);
            if (response.IsSuccessful)
            {
                return entity;
            }
            else
            {
                var errorContent = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                List<Exception> errors = new List<Exception>();
                foreach (var err in errorContent.errors)
                {
                    errors.Add(new Exception(err.Status + " " + err.Title + " " + err.Description + " " + Environment.NewLine + err.Detail));
                }
                throw new AggregateException(errors);
            }
        }

        /// <summary>
        /// Changes the stock of product id. The quantity is passed to a new d&lt;int&gt;, and that
        /// object is sent as the PATCH body. Like Delete, it returns true or throws.
        /// </summary>
        public bool UpdateStock(ClientInfo oClientInfo, int lShopID, string id, int quantity)
        {
            var dObject = new d<int>(quantity);
            IRestResponse response = restService.Request(oClientInfo, lShopID, Method.PATCH, String.Format(resourcePath + "/{0}", id), dObject);

            if (response.IsSuccessful)
            {
                return true;
            }
            else
            {
                var errorContent = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                List<Exception> errors = new List<Exception>();
                foreach (var err in errorContent.errors)
                {
                    errors.Add(new Exception(err.Status + " " + err.Title + " " + err.Description + " " + Environment.NewLine + err.Detail));
                }
                throw new AggregateException(errors);
            }
        }

        /// <summary>
        /// Posts the entity to the base path and returns the instance that was sent. Nothing from
        /// the response body, such as a server-assigned value, is read back into it.
        /// </summary>
        public ProductEntity Create(ClientInfo oClientInfo, int lShopID, ProductEntity entity)
        {
            IRestResponse response = restService.Request(oClientInfo, lShopID, Method.POST, String.Format(resourcePath), entity);

            if (response.IsSuccessful)
            {
                return entity;
            }
            else
            {
                var errorContent = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                List<Exception> errors = new List<Exception>();
                foreach (var err in errorContent.errors)
                {
                    // From this method on, error messages carry only Status, Title and Detail,
                    // with no Description and no line break.
                    errors.Add(new Exception(err.Status + " " + err.Title + " " + err.Detail));
                }
                throw new AggregateException(errors);
            }
        }

        /// <summary>
        /// Creates a variant by posting child to the parent's children sub-resource. The parent id
        /// goes into the path, not the body.
        /// </summary>
        public ProductEntity CreateChild(ClientInfo oClientInfo, int lShopID, string parentId, ProductEntity child)
        {
            IRestResponse response = restService.Request(oClientInfo, lShopID, Method.POST, String.Format(resourcePath + "/{0}/children", parentId), child);

            if (response.IsSuccessful)
            {
                return child;
            }
            else
            {
                var errorContent = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                List<Exception> errors = new List<Exception>();
                foreach (var err in errorContent.errors)
                {
                    errors.Add(new Exception(err.Status + " " + err.Title + " " + err.Detail));
                }
                throw new AggregateException(errors);
            }
        }

        /// <summary>
        /// Loads one product by id with one extra query-string parameter added. The request has no
        /// body, hence the null argument passed before the parameter list.
        /// </summary>
        public ProductEntity GetCrossSellingProducts(ClientInfo oClientInfo, int lShopID, string productId, string crossSellingName = null)
        {
            List<Parameter> parameter = new List<Parameter>();
            // The parameter's name spells out the nested association path, crossSellings then
            // assignedProducts. Its value is null, so only the name carries meaning.
            Parameter assignedProductsParameter = new Parameter("associations[crossSellings][associations][assignedProducts][]", null, ParameterType.QueryString);
            parameter.Add(assignedProductsParameter);

            IRestResponse response = restService.Request(oClientInfo, lShopID, Method.GET, String.Format(resourcePath + "/{0}", productId), null, parameter);

            if (response.IsSuccessful)
            {
                var result = JsonConvert.DeserializeObject<V6.Response.Response<ProductEntity>>(response.Content);
                return result.Data;
            }
            else
            {
                var errorContent = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                List<Exception> errors = new List<Exception>();
                foreach (var err in errorContent.errors)
                {
                    errors.Add(new Exception(err.Status + " " + err.Title + " " + err.Detail));
                }
                throw new AggregateException(errors);
            }
        }


        /// <summary>
        /// Returns the configurator settings of a product, reduced to their ids.
        /// </summary>
        public List<IDOnly> GetConfiguratorSettings(ClientInfo oClientInfo, int lShopID, string productId)
        {
            IRestResponse response = restService.Request(oClientInfo, lShopID, Method.GET, String.Format(resourcePath + "/{0}/configuratorSettings", productId));
            List<Exception> errors = new List<Exception>();
            if (response.IsSuccessful)
            {
                var result = JsonConvert.DeserializeObject<V6.Response.Response<List<IDOnly>>>(response.Content);
                return result.Data;
            }
            else
            {
                var errorContent = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                foreach (var err in errorContent.errors)
                {
                    errors.Add(new Exception(err.Status + " " + err.Title + " " + err.Detail));
                }
                throw new AggregateException(errors);
            }
        }

        /// <summary>
        /// Deletes each setting by id at the product-configurator-setting endpoint. A failed delete
        /// does not stop the loop: its errors are tagged with the setting id and collected. One
        /// AggregateException is thrown only after every delete has been tried. An empty list sends
        /// no request and returns normally.
        /// </summary>
        public void DeleteConfiguratorSettings(ClientInfo oClientInfo, int lShopID, List<IDOnly> settings)
        {
            List<Exception> ex = new List<Exception>();
            foreach (var item in settings)
            {
                IRestResponse response = restService.Request(oClientInfo, lShopID, Method.DELETE, String.Format("product-configurator-setting/{0}", item.id));
                if (!response.IsSuccessful)
                {
                    var errorContent = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                    foreach (var err in errorContent.errors)
                    {
                        ex.Add(new Exception("Fehler beim Löschen der ConfiguratorSettings (" + item.id + "): " + err.Status + " " + err.Title + " " + err.Detail));
                    }
                }
            }

            if (ex.Count > 0)
            {
                throw new AggregateException(ex);
            }
        }

        /// <summary>
        /// Posts one configurator setting to its own endpoint, not under the product path, and
        /// returns the instance that was sent.
        /// </summary>
        public ProductEntity.ProductConfiguratorSetting CreateConfiguratorSetting(ClientInfo oClientInfo, int lShopID, ProductEntity.ProductConfiguratorSetting entity)
        {
            IRestResponse response = restService.Request(oClientInfo, lShopID, Method.POST, String.Format("product-configurator-setting"), entity);

            if (response.IsSuccessful)
            {
                return entity;
            }
            else
            {
                var errorContent = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                List<Exception> errors = new List<Exception>();
                foreach (var err in errorContent.errors)
                {
                    errors.Add(new Exception(err.Status + " " + err.Title + " " + err.Detail));
                }
                throw new AggregateException(errors);
            }
        }

        /// <summary>
        /// Removes every advanced price of a product in two steps. First a GET on
        /// "product/{id}/prices" fetches the current list, then one DELETE is sent per price at the
        /// advanced-price resource path.
        /// </summary>
        public void DeleteProductPrices(ClientInfo oClientInfo, int lShopID, string productId)
        {
            IRestResponse response = restService.Request(oClientInfo, lShopID, Method.GET, String.Format(resourcePath + "/{0}/prices", productId));
            List<Exception> errors = new List<Exception>();
            if (response.IsSuccessful)
            {
                var result = JsonConvert.DeserializeObject<V6.Response.Response<List<ProductEntity.AdvancedPrice>>>(response.Content);
                foreach (var item in result.Data)
                {
                    // Each price is deleted by its own id, and failures are collected rather than
                    // thrown at once. With three prices and one failing delete, the other two are
                    // still removed before the exception is thrown.
                    IRestResponse response2 = restService.Request(oClientInfo, lShopID, Method.DELETE, String.Format(ProductEntity.AdvancedPrice.RESOURCE_PATH + "/{0}", item.Id));
                    if (!response2.IsSuccessful)
                    {
                        var errorContent2 = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response2.Content);
                        foreach (var err2 in errorContent2.errors)
                        {
                            errors.Add(new Exception("Fehler beim Löschen des Staffelpreises (" + item.Id + "): " + err2.Status + " " + err2.Title + " " + err2.Detail));
                        }
                    }
                }

                if (errors.Count > 0)
                {
                    throw new AggregateException(errors);
                }
            }
            else
            {
                // If the listing request fails, nothing is deleted and only the listing errors are
                // thrown.
                var errorContent = JsonConvert.DeserializeObject<V6.Response.ErrorResponse>(response.Content);
                foreach (var err in errorContent.errors)
                {
                    errors.Add(new Exception(err.Status + " " + err.Title + " " + err.Detail));
                }
                throw new AggregateException(errors);
            }
        }
    }
}
