using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerOrdersService
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class GetOrdersResponse
    {

        [JsonProperty("payload", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public OrdersList Payload { get; set; }

        [JsonProperty("errors", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public ErrorList Errors { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class GetOrderResponse
    {

        [JsonProperty("payload", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public Order Payload { get; set; }

        [JsonProperty("errors", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public ErrorList Errors { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class GetOrderBuyerInfoResponse
    {

        [JsonProperty("payload", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public OrderBuyerInfo Payload { get; set; }

        [JsonProperty("errors", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public ErrorList Errors { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class GetOrderAddressResponse
    {

        [JsonProperty("payload", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public OrderAddress Payload { get; set; }

        [JsonProperty("errors", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public ErrorList Errors { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class GetOrderItemsResponse
    {

        [JsonProperty("payload", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public OrderItemsList Payload { get; set; }

        [JsonProperty("errors", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public ErrorList Errors { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class GetOrderItemsBuyerInfoResponse
    {

        [JsonProperty("payload", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public OrderItemsBuyerInfoList Payload { get; set; }

        [JsonProperty("errors", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public ErrorList Errors { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class OrdersList
    {

        [JsonProperty("NextToken", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string NextToken { get; set; }

        [JsonProperty("LastUpdatedBefore", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string LastUpdatedBefore { get; set; }

        [JsonProperty("CreatedBefore", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string CreatedBefore { get; set; }

        [JsonProperty("Orders", Required = Required.Always)]
        [Required]
        public OrderList Orders { get; set; } = new OrderList();


    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class OrderList : System.Collections.ObjectModel.Collection<Order>
    {

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class Order
    {

        [JsonProperty("AmazonOrderId", Required = Required.Always)]
        [Required(AllowEmptyStrings = true)]
        public string AmazonOrderId { get; set; }

        [JsonProperty("SellerOrderId", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string SellerOrderId { get; set; }

        [JsonProperty("PurchaseDate", Required = Required.Always)]
        [Required(AllowEmptyStrings = true)]
        public string PurchaseDate { get; set; }

        [JsonProperty("LastUpdateDate", Required = Required.Always)]
        [Required(AllowEmptyStrings = true)]
        public string LastUpdateDate { get; set; }

        [JsonProperty("OrderStatus", Required = Required.Always)]
        [Required(AllowEmptyStrings = true)]
        [JsonConverter(typeof(StringEnumConverter))]
        public OrderStatus OrderStatus { get; set; }

        [JsonProperty("FulfillmentChannel", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public OrderFulfillmentChannel? FulfillmentChannel { get; set; }

        [JsonProperty("SalesChannel", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string SalesChannel { get; set; }

        [JsonProperty("OrderChannel", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string OrderChannel { get; set; }

        [JsonProperty("ShipServiceLevel", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string ShipServiceLevel { get; set; }

        [JsonProperty("OrderTotal", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public Money OrderTotal { get; set; }

        [JsonProperty("NumberOfItemsShipped", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public int? NumberOfItemsShipped { get; set; }

        [JsonProperty("NumberOfItemsUnshipped", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public int? NumberOfItemsUnshipped { get; set; }

        [JsonProperty("PaymentExecutionDetail", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public PaymentExecutionDetailItemList PaymentExecutionDetail { get; set; }

        [JsonProperty("PaymentMethod", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public OrderPaymentMethod? PaymentMethod { get; set; }

        [JsonProperty("PaymentMethodDetails", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public PaymentMethodDetailItemList PaymentMethodDetails { get; set; }

        [JsonProperty("MarketplaceId", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string MarketplaceId { get; set; }

        [JsonProperty("ShipmentServiceLevelCategory", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string ShipmentServiceLevelCategory { get; set; }

        [JsonProperty("EasyShipShipmentStatus", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string EasyShipShipmentStatus { get; set; }

        [JsonProperty("CbaDisplayableShippingLabel", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string CbaDisplayableShippingLabel { get; set; }

        [JsonProperty("OrderType", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public OrderType? OrderType { get; set; }

        [JsonProperty("EarliestShipDate", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string EarliestShipDate { get; set; }

        [JsonProperty("LatestShipDate", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string LatestShipDate { get; set; }

        [JsonProperty("EarliestDeliveryDate", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string EarliestDeliveryDate { get; set; }

        [JsonProperty("LatestDeliveryDate", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string LatestDeliveryDate { get; set; }

        [JsonProperty("IsBusinessOrder", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsBusinessOrder { get; set; }

        [JsonProperty("IsPrime", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsPrime { get; set; }

        [JsonProperty("IsPremiumOrder", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsPremiumOrder { get; set; }

        [JsonProperty("IsGlobalExpressEnabled", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsGlobalExpressEnabled { get; set; }

        [JsonProperty("ReplacedOrderId", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string ReplacedOrderId { get; set; }

        [JsonProperty("IsReplacementOrder", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsReplacementOrder { get; set; }

        [JsonProperty("PromiseResponseDueDate", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string PromiseResponseDueDate { get; set; }

        [JsonProperty("IsEstimatedShipDateSet", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsEstimatedShipDateSet { get; set; }

        [JsonProperty("IsSoldByAB", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsSoldByAB { get; set; }

        [JsonProperty("DefaultShipFromLocationAddress", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public Address DefaultShipFromLocationAddress { get; set; }

        [JsonProperty("FulfillmentInstruction", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public FulfillmentInstruction FulfillmentInstruction { get; set; }

        [JsonProperty("IsISPU", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsISPU { get; set; }

        [JsonProperty("MarketplaceTaxInfo", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public MarketplaceTaxInfo MarketplaceTaxInfo { get; set; }

        [JsonProperty("SellerDisplayName", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string SellerDisplayName { get; set; }

        [JsonProperty("ShippingAddress", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public Address ShippingAddress { get; set; }

        [JsonProperty("BuyerInfo", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public BuyerInfo BuyerInfo { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class OrderBuyerInfo
    {

        [JsonProperty("AmazonOrderId", Required = Required.Always)]
        [Required(AllowEmptyStrings = true)]
        public string AmazonOrderId { get; set; }

        [JsonProperty("BuyerEmail", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string BuyerEmail { get; set; }

        [JsonProperty("BuyerName", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string BuyerName { get; set; }

        [JsonProperty("BuyerCounty", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string BuyerCounty { get; set; }

        [JsonProperty("BuyerTaxInfo", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public BuyerTaxInfo BuyerTaxInfo { get; set; }

        [JsonProperty("PurchaseOrderNumber", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string PurchaseOrderNumber { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class OrderAddress
    {

        [JsonProperty("AmazonOrderId", Required = Required.Always)]
        [Required(AllowEmptyStrings = true)]
        public string AmazonOrderId { get; set; }

        [JsonProperty("ShippingAddress", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public Address ShippingAddress { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class Address
    {

        [JsonProperty("Name", Required = Required.Always)]
        [Required(AllowEmptyStrings = true)]
        public string Name { get; set; }

        [JsonProperty("AddressLine1", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string AddressLine1 { get; set; }

        [JsonProperty("AddressLine2", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string AddressLine2 { get; set; }

        [JsonProperty("AddressLine3", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string AddressLine3 { get; set; }

        [JsonProperty("City", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string City { get; set; }

        [JsonProperty("County", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string County { get; set; }

        [JsonProperty("District", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string District { get; set; }

        [JsonProperty("StateOrRegion", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string StateOrRegion { get; set; }

        [JsonProperty("Municipality", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Municipality { get; set; }

        [JsonProperty("PostalCode", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string PostalCode { get; set; }

        [JsonProperty("CountryCode", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string CountryCode { get; set; }

        [JsonProperty("Phone", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Phone { get; set; }

        [JsonProperty("AddressType", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public AddressType? AddressType { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class Money
    {

        [JsonProperty("CurrencyCode", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string CurrencyCode { get; set; }

        [JsonProperty("Amount", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Amount { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class PaymentMethodDetailItemList : System.Collections.ObjectModel.Collection<string>
    {

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class PaymentExecutionDetailItemList : System.Collections.ObjectModel.Collection<PaymentExecutionDetailItem>
    {

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class PaymentExecutionDetailItem
    {

        [JsonProperty("PaymentMethod", Required = Required.Always)]
        [Required(AllowEmptyStrings = true)]
        public string PaymentMethod { get; set; }

        [JsonProperty("Payment", Required = Required.Always)]
        [Required]
        public Money Payment { get; set; } = new Money();

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class BuyerTaxInfo
    {

        [JsonProperty("CompanyLegalName", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string CompanyLegalName { get; set; }

        [JsonProperty("TaxingRegion", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string TaxingRegion { get; set; }

        [JsonProperty("TaxClassifications", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<TaxClassification> TaxClassifications { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class MarketplaceTaxInfo
    {

        [JsonProperty("TaxClassifications", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<TaxClassification> TaxClassifications { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class TaxClassification
    {

        [JsonProperty("Name", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        [JsonProperty("Value", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Value { get; set; }

    }
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class OrderItemsList
    {

        [JsonProperty("NextToken", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string NextToken { get; set; }

        [JsonProperty("AmazonOrderId", Required = Required.Always)]
        [Required(AllowEmptyStrings = true)]
        public string AmazonOrderId { get; set; }

        [JsonProperty("OrderItems", Required = Required.Always)]
        [Required]
        public OrderItemList OrderItems { get; set; } = new OrderItemList();
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class OrderItemList : System.Collections.ObjectModel.Collection<OrderItem>
    {

    }
}
