/*
 * Adds order calls to the generic ShopwareResource base, which is bound to "order". One is a
 * criteria search that returns the matching orders as a list, and the other is a state transition
 * that returns the new state machine state. Both post through the shared restService and handle
 * failures the same way: 400 and 401 responses become an AggregateException of the listed errors,
 * and any other failure returns null.
 */
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Category;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Order;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Resource;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6_4.Resource
{
    public class OrderResource : ShopwareResource<OrderEntity>
    {
        public OrderResource(RestService restService) : base(restService, API_PATH)
        {
        }

        /// <summary>
        /// Public and static, and passed to the base constructor. Search and ChangeStatus build
        /// their own paths and do not use it.
        /// </summary>
        public static string API_PATH = "order";


        /// <summary>
        /// Posts the criteria object as the request body to "search/order" and returns the Data
        /// list of the search envelope.
        /// </summary>
        public List<OrderEntity> Search(dorrador.Sys.Data.ClientInfo oClientInfo, int lShopID, SearchRequestBody searchCriteria)
        {
            var response = this.restService.Request(oClientInfo, lShopID, Method.POST, "search/order", searchCriteria);
            if (response.IsSuccessful)
            {
                var responseBody = JsonConvert.DeserializeObject<SearchSuccess<OrderEntity>>(response.Content);
                return responseBody.Data;
            }
            else
            {
                // A null result from this method means a failing status other than 400 or 401, not
                // an empty search.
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
        /// The path is built by concatenation, so orderId "42" and transition "process" give
        /// "_action/order/42/state/process". The reply body is deserialized straight into
        /// StateMachineState, without an envelope.
        /// </summary>
        public StateMachineState ChangeStatus(dorrador.Sys.Data.ClientInfo oClientInfo, int lShopID, string orderId, string transition) {
            var response = this.restService.Request(oClientInfo, lShopID, Method.POST, string.Format("_action/order/"+orderId+"/state/"+transition), null);
            if (response.IsSuccessful)
            {
                var responseBody = JsonConvert.DeserializeObject<StateMachineState>(response.Content);
                return responseBody;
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
    }
}
