// Stands in for the request/response and order types of the Amazon MWS Orders client library (MarketplaceWebServiceOrders.Model).
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace MarketplaceWebServiceOrders.Model
{
    public class ResponseMetadata
    {
        public string RequestId { get; set; }
    }

    public class Money
    {
        public string CurrencyCode { get; set; }
        public string Amount { get; set; }
        internal XElement ToXElement(string sName) => new XElement(sName, new XElement("CurrencyCode", CurrencyCode), new XElement("Amount", Amount));
    }

    public class Address
    {
        public string Name { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string AddressLine3 { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
        public string Phone { get; set; }
        public string AddressType { get; set; }
        /// <summary>
        /// An empty Phone counts as not set here, while the MWS Orders client library tests only
        /// for null.
        /// </summary>
        public bool IsSetPhone() => !string.IsNullOrEmpty(Phone);
    }

    public class Order
    {
        public string AmazonOrderId { get; set; }
        public DateTime PurchaseDate { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public string OrderStatus { get; set; }
        public string FulfillmentChannel { get; set; }
        public string ShipServiceLevel { get; set; }
        public Address ShippingAddress { get; set; }
        public Money OrderTotal { get; set; }
        public decimal NumberOfItemsShipped { get; set; }
        public decimal NumberOfItemsUnshipped { get; set; }
        public string PaymentMethod { get; set; }
        public string MarketplaceId { get; set; }
        public string BuyerEmail { get; set; }
        public string BuyerName { get; set; }
        public string ShipmentServiceLevelCategory { get; set; }
        public bool IsPrime { get; set; }
        public bool IsBusinessOrder { get; set; }
        /// <summary>
        /// A PurchaseDate left at default(DateTime) counts as not set here; the MWS Orders client
        /// library keeps the date nullable and tests only for null, so a default date it was given
        /// still counts as set there.
        /// </summary>
        public bool IsSetPurchaseDate() => PurchaseDate != default(DateTime);
        /// <summary>
        /// An empty BuyerEmail counts as not set here, while the MWS Orders client library tests
        /// only for null.
        /// </summary>
        public bool IsSetBuyerEmail() => !string.IsNullOrEmpty(BuyerEmail);
        internal XElement ToXElement() => new XElement("Order", new XElement("AmazonOrderId", AmazonOrderId), new XElement("PurchaseDate", PurchaseDate.ToString("o")),
            new XElement("LastUpdateDate", LastUpdateDate.ToString("o")), new XElement("OrderStatus", OrderStatus), new XElement("FulfillmentChannel", FulfillmentChannel),
            new XElement("MarketplaceId", MarketplaceId), OrderTotal?.ToXElement("OrderTotal"));
    }

    public class OrderItem
    {
        public string ASIN { get; set; }
        public string SellerSKU { get; set; }
        public string OrderItemId { get; set; }
        public string Title { get; set; }
        public decimal QuantityOrdered { get; set; }
        public decimal QuantityShipped { get; set; }
        public Money ItemPrice { get; set; }
        public Money ShippingPrice { get; set; }
        public Money GiftWrapPrice { get; set; }
        public Money ItemTax { get; set; }
        public Money ShippingTax { get; set; }
        public Money GiftWrapTax { get; set; }
        public Money ShippingDiscount { get; set; }
        public Money PromotionDiscount { get; set; }
        public Money CODFee { get; set; }
        public Money CODFeeDiscount { get; set; }
        public string GiftMessageText { get; set; }
        public string GiftWrapLevel { get; set; }
        public bool IsSetItemPrice() => ItemPrice != null;
        internal XElement ToXElement() => new XElement("OrderItem", new XElement("ASIN", ASIN), new XElement("SellerSKU", SellerSKU), new XElement("OrderItemId", OrderItemId),
            new XElement("QuantityOrdered", QuantityOrdered), ItemPrice?.ToXElement("ItemPrice"));
    }

    public class MarketplaceIdList
    {
        public List<string> Id { get; set; } = new List<string>();
    }

    public class OrderIdList
    {
        public List<string> Id { get; set; } = new List<string>();
    }

    public class OrderList
    {
        public List<Order> Order { get; set; } = new List<Order>();
    }

    /// <summary>Request fields set as With…(value).</summary>
    public abstract class SellerRequest<T> where T : SellerRequest<T>
    {
        public string SellerId { get; set; }
        public string MWSAuthToken { get; set; }
        public T WithSellerId(string s) { SellerId = s; return (T)this; }
        public T WithMWSAuthToken(string s) { MWSAuthToken = s; return (T)this; }
        /// <summary>The request's fields as XML (for the call log).</summary>
        public string ToXML()
        {
            var o = new XElement(GetType().Name);
            foreach (var p in GetType().GetProperties())
            {
                object v = p.GetValue(this);
                if (v is System.Collections.IEnumerable a && !(v is string)) foreach (object e in a) o.Add(new XElement(p.Name, e));
                else if (v != null) o.Add(new XElement(p.Name, v is DateTime dt ? dt.ToString("o") : v));
            }
            return o.ToString();
        }
    }

    public class ListOrdersRequest : SellerRequest<ListOrdersRequest>
    {
        public DateTime? CreatedAfter { get; set; }
        public DateTime? LastUpdatedAfter { get; set; }
        public DateTime? LastUpdatedBefore { get; set; }
        public List<string> OrderStatus { get; set; } = new List<string>();
        public List<string> MarketplaceId { get; set; } = new List<string>();
        public ListOrdersRequest WithLastUpdatedAfter(DateTime dt) { LastUpdatedAfter = dt; return this; }
        public ListOrdersRequest WithLastUpdatedBefore(DateTime dt) { LastUpdatedBefore = dt; return this; }
        public ListOrdersRequest WithOrderStatus(params string[] a) { OrderStatus.AddRange(a); return this; }
        public ListOrdersRequest WithMarketplaceId(params string[] a) { MarketplaceId.AddRange(a); return this; }
    }

    public class ListOrdersByNextTokenRequest : SellerRequest<ListOrdersByNextTokenRequest>
    {
        public string NextToken { get; set; }
        public ListOrdersByNextTokenRequest WithNextToken(string s) { NextToken = s; return this; }
    }

    public class ListOrdersResult
    {
        public List<Order> Orders { get; set; } = new List<Order>();
        public string NextToken { get; set; }
        public DateTime LastUpdatedBefore { get; set; }
        public bool IsSetOrders() => Orders != null;
        /// <summary>
        /// An empty NextToken counts as not set here, while the MWS Orders client library tests
        /// only for null. Code that pages on IsSetNextToken stops on an empty token in this stub.
        /// </summary>
        public bool IsSetNextToken() => !string.IsNullOrEmpty(NextToken);
    }

    public class ListOrdersByNextTokenResult : ListOrdersResult { }

    public abstract class OrdersResponse
    {
        public ResponseMetadata ResponseMetadata { get; set; }
        protected abstract XElement moResult();
        public string ToXML() => new XElement(GetType().Name, moResult(), new XElement("ResponseMetadata", new XElement("RequestId", ResponseMetadata?.RequestId))).ToString();
    }

    public class ListOrdersResponse : OrdersResponse
    {
        public ListOrdersResult ListOrdersResult { get; set; }
        public bool IsSetListOrdersResult() => ListOrdersResult != null;
        protected override XElement moResult() => new XElement("ListOrdersResult", new XElement("NextToken", ListOrdersResult.NextToken), new XElement("Orders", ListOrdersResult.Orders.ConvertAll(o => o.ToXElement())));
    }

    public class ListOrdersByNextTokenResponse : OrdersResponse
    {
        public ListOrdersByNextTokenResult ListOrdersByNextTokenResult { get; set; }
        public bool IsSetListOrdersByNextTokenResult() => ListOrdersByNextTokenResult != null;
        protected override XElement moResult() => new XElement("ListOrdersByNextTokenResult", new XElement("NextToken", ListOrdersByNextTokenResult.NextToken), new XElement("Orders", ListOrdersByNextTokenResult.Orders.ConvertAll(o => o.ToXElement())));
    }

    public class GetOrderRequest : SellerRequest<GetOrderRequest>
    {
        public List<string> AmazonOrderId { get; set; } = new List<string>();
        public GetOrderRequest WithAmazonOrderId(params string[] a) { AmazonOrderId.AddRange(a); return this; }
    }

    public class GetOrderResult
    {
        public List<Order> Orders { get; set; } = new List<Order>();
        public bool IsSetOrders() => Orders != null;
    }

    public class GetOrderResponse : OrdersResponse
    {
        public GetOrderResult GetOrderResult { get; set; }
        public bool IsSetGetOrderResult() => GetOrderResult != null;
        protected override XElement moResult() => new XElement("GetOrderResult", new XElement("Orders", GetOrderResult.Orders.ConvertAll(o => o.ToXElement())));
    }

    public class ListOrderItemsRequest : SellerRequest<ListOrderItemsRequest>
    {
        public string AmazonOrderId { get; set; }
        public ListOrderItemsRequest WithAmazonOrderId(string s) { AmazonOrderId = s; return this; }
    }

    public class ListOrderItemsByNextTokenRequest : SellerRequest<ListOrderItemsByNextTokenRequest>
    {
        public string NextToken { get; set; }
        public ListOrderItemsByNextTokenRequest WithNextToken(string s) { NextToken = s; return this; }
    }

    public class ListOrderItemsResult
    {
        public string AmazonOrderId { get; set; }
        public string NextToken { get; set; }
        public List<OrderItem> OrderItems { get; set; } = new List<OrderItem>();
    }

    public class ListOrderItemsByNextTokenResult : ListOrderItemsResult { }

    public class ListOrderItemsResponse : OrdersResponse
    {
        public ListOrderItemsResult ListOrderItemsResult { get; set; }
        public bool IsSetListOrderItemsResult() => ListOrderItemsResult != null;
        protected override XElement moResult() => new XElement("ListOrderItemsResult", new XElement("AmazonOrderId", ListOrderItemsResult.AmazonOrderId), new XElement("OrderItems", ListOrderItemsResult.OrderItems.ConvertAll(o => o.ToXElement())));
    }

    public class ListOrderItemsByNextTokenResponse : OrdersResponse
    {
        public ListOrderItemsByNextTokenResult ListOrderItemsByNextTokenResult { get; set; }
        public bool IsSetListOrderItemsByNextTokenResult() => ListOrderItemsByNextTokenResult != null;
        protected override XElement moResult() => new XElement("ListOrderItemsByNextTokenResult", new XElement("OrderItems", ListOrderItemsByNextTokenResult.OrderItems.ConvertAll(o => o.ToXElement())));
    }
}
