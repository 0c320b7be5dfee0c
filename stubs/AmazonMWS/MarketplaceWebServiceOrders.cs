// Stands in for the Amazon MWS Orders client library (MarketplaceWebServiceOrders): orders are served from an in-process order book.
using System;
using System.Collections.Generic;
using System.Linq;
using MarketplaceWebServiceOrders.Model;

namespace MarketplaceWebServiceOrders
{
    /// <summary>The order calls of MWS Orders 2013-09-01.</summary>
    public interface MarketplaceWebServiceOrders
    {
        ListOrdersResponse ListOrders(ListOrdersRequest request);
        ListOrdersByNextTokenResponse ListOrdersByNextToken(ListOrdersByNextTokenRequest request);
        GetOrderResponse GetOrder(GetOrderRequest request);
        ListOrderItemsResponse ListOrderItems(ListOrderItemsRequest request);
        ListOrderItemsByNextTokenResponse ListOrderItemsByNextToken(ListOrderItemsByNextTokenRequest request);
    }

    public class MarketplaceWebServiceOrdersConfig
    {
        public string ServiceURL { get; private set; }
        public string UserAgent { get; private set; }
        public MarketplaceWebServiceOrdersConfig WithServiceURL(string sURL) { ServiceURL = sURL; return this; }
        public bool IsSetServiceURL() => !string.IsNullOrEmpty(ServiceURL);

        public void SetUserAgent(string sApplicationName, string sApplicationVersion)
        {
            if (string.IsNullOrEmpty(sApplicationName) || string.IsNullOrEmpty(sApplicationVersion)) throw new ArgumentException("ApplicationName and ApplicationVersion are required");
            UserAgent = sApplicationName + "/" + sApplicationVersion + " (Language=C#)";
        }
    }

    /// <summary>
    /// The service address is fixed in the callers; no request leaves this process. Answers from the order book of the
    /// seller (AddOrder): orders by last update and status, pages of mlPageSize with a next token, items of an order.
    /// </summary>
    public class MarketplaceWebServiceOrdersClient : MarketplaceWebServiceOrders
    {
        private class Entry { public string SellerId; public Order Order; public List<OrderItem> Items; }
        private static readonly List<Entry> maBook = new List<Entry>();
        private static readonly Dictionary<string, List<Order>> moPages = new Dictionary<string, List<Order>>();
        private const int mlPageSize = 100;

        public MarketplaceWebServiceOrdersClient(string sAccessKey, string sSecretKey, string sApplicationName, string sApplicationVersion, MarketplaceWebServiceOrdersConfig oConfig)
        {
            if (string.IsNullOrEmpty(sAccessKey) || string.IsNullOrEmpty(sSecretKey)) throw new ArgumentException("AWS access key and secret key are required");
        }

        protected MarketplaceWebServiceOrdersClient() { }

        /// <summary>Puts an order (with its items) of the seller into the order book, replacing one of the same id.</summary>
        public static void AddOrder(string sSellerId, Order oOrder, List<OrderItem> aItems)
        {
            lock (maBook)
            {
                maBook.RemoveAll(o => o.SellerId == sSellerId && o.Order.AmazonOrderId == oOrder.AmazonOrderId);
                maBook.Add(new Entry { SellerId = sSellerId, Order = oOrder, Items = aItems });
            }
        }

        private static ResponseMetadata moMeta() => new ResponseMetadata { RequestId = Guid.NewGuid().ToString() };

        private static string msPage(List<Order> a, out List<Order> aPage)
        {
            aPage = a.Take(mlPageSize).ToList();
            if (a.Count <= mlPageSize) return null;
            string sToken = Guid.NewGuid().ToString("N");
            lock (moPages) moPages[sToken] = a.Skip(mlPageSize).ToList();
            return sToken;
        }

        public ListOrdersResponse ListOrders(ListOrdersRequest request)
        {
            // Unlike MWS, which rejects a request giving both CreatedAfter and LastUpdatedAfter
            // and requires a MarketplaceId, this stub applies both dates when both are given and
            // treats an empty MarketplaceId list as matching every marketplace.
            if (request.LastUpdatedAfter == null && request.CreatedAfter == null) throw new MarketplaceWebServiceOrdersException("LastUpdatedAfter or CreatedAfter is required");
            List<Order> a;
            lock (maBook)
                a = maBook.Where(o => o.SellerId == request.SellerId
                    && (request.LastUpdatedAfter == null || o.Order.LastUpdateDate >= request.LastUpdatedAfter)
                    && (request.LastUpdatedBefore == null || o.Order.LastUpdateDate < request.LastUpdatedBefore)
                    && (request.CreatedAfter == null || o.Order.PurchaseDate >= request.CreatedAfter)
                    && (request.OrderStatus.Count == 0 || request.OrderStatus.Contains(o.Order.OrderStatus))
                    && (request.MarketplaceId.Count == 0 || request.MarketplaceId.Contains(o.Order.MarketplaceId))).Select(o => o.Order).OrderBy(o => o.LastUpdateDate).ToList();
            string sToken = msPage(a, out List<Order> aPage);
            return new ListOrdersResponse { ListOrdersResult = new ListOrdersResult { Orders = aPage, NextToken = sToken, LastUpdatedBefore = DateTime.UtcNow }, ResponseMetadata = moMeta() };
        }

        public ListOrdersByNextTokenResponse ListOrdersByNextToken(ListOrdersByNextTokenRequest request)
        {
            List<Order> a;
            lock (moPages)
            {
                if (!moPages.TryGetValue(request.NextToken ?? "", out a)) throw new MarketplaceWebServiceOrdersException("NextToken is invalid");
                moPages.Remove(request.NextToken);
            }
            string sToken = msPage(a, out List<Order> aPage);
            return new ListOrdersByNextTokenResponse { ListOrdersByNextTokenResult = new ListOrdersByNextTokenResult { Orders = aPage, NextToken = sToken, LastUpdatedBefore = DateTime.UtcNow }, ResponseMetadata = moMeta() };
        }

        public GetOrderResponse GetOrder(GetOrderRequest request)
        {
            List<Order> a;
            lock (maBook) a = maBook.Where(o => o.SellerId == request.SellerId && request.AmazonOrderId.Contains(o.Order.AmazonOrderId)).Select(o => o.Order).ToList();
            return new GetOrderResponse { GetOrderResult = new GetOrderResult { Orders = a }, ResponseMetadata = moMeta() };
        }

        public ListOrderItemsResponse ListOrderItems(ListOrderItemsRequest request)
        {
            Entry o;
            lock (maBook) o = maBook.FirstOrDefault(e => e.SellerId == request.SellerId && e.Order.AmazonOrderId == request.AmazonOrderId);
            if (o == null) throw new MarketplaceWebServiceOrdersException("AmazonOrderId " + request.AmazonOrderId + " not found");
            return new ListOrderItemsResponse { ListOrderItemsResult = new ListOrderItemsResult { AmazonOrderId = request.AmazonOrderId, OrderItems = o.Items.ToList() }, ResponseMetadata = moMeta() };
        }

        /// <summary>Items come in one page, so no next token is ever valid.</summary>
        public ListOrderItemsByNextTokenResponse ListOrderItemsByNextToken(ListOrderItemsByNextTokenRequest request) =>
            throw new MarketplaceWebServiceOrdersException("NextToken is invalid");
    }

    public class MarketplaceWebServiceOrdersException : Exception
    {
        public MarketplaceWebServiceOrdersException(string sMessage) : base(sMessage) { }
    }
}

namespace MarketplaceWebServiceOrders.Mock
{
    /// <summary>The test session of MWS Orders (Amazon property MockSession): answers as the client does, without keys.</summary>
    public class MarketplaceWebServiceOrdersMock : MarketplaceWebServiceOrdersClient
    {
        public MarketplaceWebServiceOrdersMock() { }
    }
}
