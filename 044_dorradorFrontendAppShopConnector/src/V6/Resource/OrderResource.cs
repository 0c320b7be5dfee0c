/*
 * Gives order access over RestService. Search posts search criteria and returns the matching
 * OrderEntity list. ChangeStatus fires a state transition on one order and returns the resulting
 * state. Both read the response the same way: a success body is deserialized, 400 or 401 error
 * bodies are thrown as one AggregateException, and every other failure returns null.
 */
using dorrador.Sys.Data;
using RestSharp;
using System;
using System.Collections.Generic;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Order;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search;
using Newtonsoft.Json;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Resource
{
    public class OrderResource : ShopwareResource<OrderEntity>
    {
        /// <summary>
        /// Fixes the base path of this resource to v3/order.
        /// </summary>
        public OrderResource(ClientInfo oClientInfo, int lShopID, RestService restService) : base(restService, "v3/order")
        {
        }

        /* 
         * Sucht eine gewisse Anzahl von Bestellungen nach Suchkriterien und gibt diese als Liste von OrderEntities zurück
         */
        public List<OrderEntity> Search(ClientInfo oClientInfo, int lShopID, Entities.Search.SearchRequestBody searchCriteria)
        {
            // searchCriteria becomes the JSON body through GetRequest's AddJsonBody. With
            // RequestLogging on, it is also logged before sending.
            var response = restService.Request(oClientInfo, lShopID,
                  Method.POST,
                  String.Format("v3/search/order"),
                  searchCriteria);

            if (response.IsSuccessful)
            {
                var searchResult = JsonConvert.DeserializeObject<SearchSuccess<OrderEntity>>(response.Content);
                return searchResult.Data;
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.BadRequest || response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Every entry in errors becomes one Exception with the text "Status Title
                // Description", and they are thrown together so that none is lost.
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
                // Other failing statuses, such as 404 or 500, give null, so callers must check for
                // it.
                return null;
            }
        }

        /*
         * Ändert den StateMachineState einer gegebenen Bestellungen unter Nutzung der gegebenen transitionAction
         */
        public StateMachineState ChangeStatus(ClientInfo oClientInfo, int lShopID, string orderId, string transition)
        {
            // Builds the path by concatenation, e.g. orderId "abc" and transition "cancel" give
            // v3/_action/order/abc/state/cancel. No body is sent.
            var response = restService.Request(oClientInfo, lShopID,
            Method.POST,
            String.Format("v3/_action/order/" + orderId + "/state/" + transition));
            if (response.IsSuccessful)
            {
                // The whole response body is read directly as a StateMachineState.
                var stateResult = JsonConvert.DeserializeObject<StateMachineState>(response.Content);
                return stateResult;
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.BadRequest || response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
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
                // Statuses other than 400 or 401 return null rather than throwing.
                return null;
            }
        }
    }
}
