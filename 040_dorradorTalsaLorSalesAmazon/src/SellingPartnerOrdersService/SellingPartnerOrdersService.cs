namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerOrdersService
{
   
    using System = global::System;

    /// <summary>
    /// An item in an order.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class OrderItem 
    {
        /// <summary>
        /// The Amazon Standard Identification Number (ASIN) of the item.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ASIN", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string ASIN { get; set; }

        /// <summary>
        /// The seller SKU of the item. The seller SKU is qualified by the seller's seller ID, which is included with every call to the Selling Partner API.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("SellerSKU", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string SellerSKU { get; set; }

        /// <summary>
        /// An Amazon-defined order item identifier.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("OrderItemId", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string OrderItemId { get; set; }

        /// <summary>
        /// The name of the item.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Title", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Title { get; set; }

        /// <summary>
        /// The number of items in the order.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("QuantityOrdered", Required = Newtonsoft.Json.Required.Always)]
        public int QuantityOrdered { get; set; }

        /// <summary>
        /// The number of items shipped.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("QuantityShipped", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int? QuantityShipped { get; set; }

        /// <summary>
        /// Information about the item. This element is only returned for Amazon Fresh orders.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ProductInfo", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ProductInfoDetail ProductInfo { get; set; }

        /// <summary>
        /// The number of points granted to the customer.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("PointsGranted", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public PointsGrantedDetail PointsGranted { get; set; }

        /// <summary>
        /// The currency code, the item subtotal (the cost of the items, without tax), the shipping subtotal (the cost of shipping, without tax), and the gift wrap subtotal (the cost of gift wrapping, without tax) for the order item.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ItemPrice", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Money ItemPrice { get; set; }

        /// <summary>
        /// The shipping price for the item.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ShippingPrice", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Money ShippingPrice { get; set; }

        /// <summary>
        /// The item tax amount.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ItemTax", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Money ItemTax { get; set; }

        /// <summary>
        /// The shipping tax collected.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ShippingTax", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Money ShippingTax { get; set; }

        /// <summary>
        /// The total of all shipping-related promotions for this item.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ShippingDiscount", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Money ShippingDiscount { get; set; }

        /// <summary>
        /// The tax associated with the shipping discount.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ShippingDiscountTax", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Money ShippingDiscountTax { get; set; }

        /// <summary>
        /// The total of all promotions for this item.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("PromotionDiscount", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Money PromotionDiscount { get; set; }

        /// <summary>
        /// The tax associated with the promotion discount.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("PromotionDiscountTax", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Money PromotionDiscountTax { get; set; }

        /// <summary>
        /// Identifiers of the promotions applied to this item. The contents of any item are defined by the offer terms governing the particular promotion.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("PromotionIds", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public PromotionIdList PromotionIds { get; set; }

        /// <summary>
        /// The Cash on Delivery (COD) fee.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("CODFee", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Money CODFee { get; set; }

        /// <summary>
        /// The discount applied to the COD fee.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("CODFeeDiscount", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Money CODFeeDiscount { get; set; }

        /// <summary>
        /// Indicates whether or not the item is a gift.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("IsGift", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? IsGift { get; set; }

        /// <summary>
        /// The condition of the item as described by the seller.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ConditionNote", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ConditionNote { get; set; }

        /// <summary>
        /// The condition of the item.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ConditionId", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ConditionId { get; set; }

        /// <summary>
        /// The condition subtype of the item.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ConditionSubtypeId", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ConditionSubtypeId { get; set; }

        /// <summary>
        /// The start date of the scheduled delivery window in the time zone for the order destination. In ISO 8601 date time format.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ScheduledDeliveryStartDate", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ScheduledDeliveryStartDate { get; set; }

        /// <summary>
        /// The end date of the scheduled delivery window in the time zone for the order destination. In ISO 8601 date time format.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ScheduledDeliveryEndDate", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ScheduledDeliveryEndDate { get; set; }

        /// <summary>
        /// The price designation for the item. This indicates whether the item is sold at business price.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("PriceDesignation", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PriceDesignation { get; set; }

        /// <summary>
        /// Tax model and tax jurisdiction information associated with the ShipFromAddress for your TAX_EXCLUSIVE items. In this context, this ShippingAddress is the physical address of the seller's inventory from which the order is being shipped.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("TaxCollection", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public TaxCollection TaxCollection { get; set; }

        /// <summary>
        /// When true, the item requires a serial number for regulatory purposes.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("SerialNumberRequired", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? SerialNumberRequired { get; set; }

        /// <summary>
        /// Indicates if the item participates in the Amazon Transparency program, which helps brands prevent counterfeit products from reaching consumers. For more information, visit the [Amazon Transparency website](https://www.amazon.com/Transparency).
        /// </summary>
        [Newtonsoft.Json.JsonProperty("IsTransparency", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? IsTransparency { get; set; }

        /// <summary>
        /// The IOSS (Import One-Stop Shop) number of the seller, if available. Only for orders with DEEMED RESELLER order type and European Union (EU) shipping address.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("IossNumber", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string IossNumber { get; set; }

        /// <summary>
        /// The identifier of store chain where the product is sold. This is applicable only to Amazon Warehouse Deals (AMZWHD) ASINs.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("StoreChainStoreId", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string StoreChainStoreId { get; set; }

        /// <summary>
        /// The deemed reseller category for Chinese sellers.<br/>Possible values:<br/>- <code>VALUE_ADDED_RESELLER</code> - An entity that provides st value-added services such as app development, bundling, app sourcing, licensing, or other re-sell-based services with a relationship between the Chinese seller and end-customer.<br/>- <code>ORIGINAL_EQUIPMENT_MANUFACTURE</code> - An entity that buys products from other entities and relabels a product so that it takes on the identity of its reseller.<br/>- <code>OTHER</code> - An entity that doesn’t fall into other deemed reseller categories.<br/>- <code>ORIGINAL_DESIGN_MANUFACTURE</code> - An entity that makes products that are rebranded by other entities.<br/>.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("DeemedResellerCategory", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public OrderItemDeemedResellerCategory? DeemedResellerCategory { get; set; }

        /// <summary>
        /// Information about item-level buyer-provided information.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("BuyerInfo", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ItemBuyerInfo BuyerInfo { get; set; }

    }
}

namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerOrdersService
{
   
    using System = global::System;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class OrderItemsBuyerInfoList 
    {
        /// <summary>
        /// When response is paginated, it returns `NextToken` value in response, which needs to be passed into `NextToken` parameter for fetching next page of OrderItems list. If not present, means no more pages to fetch.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("NextToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string NextToken { get; set; }

        /// <summary>
        /// An Amazon-defined order identifier, in 3-7-7 format.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("AmazonOrderId", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string AmazonOrderId { get; set; }

        /// <summary>
        /// A list of OrderItemBuyerInfoList.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("OrderItems", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public OrderItemBuyerInfoList OrderItems { get; set; } = new OrderItemBuyerInfoList();

    }
}

namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerOrdersService
{
   
    using System = global::System;

    /// <summary>
    /// A list of OrderItemBuyerInfoList.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class OrderItemBuyerInfoList : System.Collections.ObjectModel.Collection<OrderItemBuyerInfo>
    {

    }
}

namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerOrdersService
{
   
    using System = global::System;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class OrderItemBuyerInfo 
    {
        /// <summary>
        /// An Amazon-defined order item identifier.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("OrderItemId", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string OrderItemId { get; set; }

        /// <summary>
        /// Information about the buyer's customization.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("BuyerCustomizedInfo", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public BuyerCustomizedInfoDetail BuyerCustomizedInfo { get; set; }

        /// <summary>
        /// The gift-wrap price.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("GiftWrapPrice", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Money GiftWrapPrice { get; set; }

        /// <summary>
        /// The tax amount on the gift-wrap price.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("GiftWrapTax", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Money GiftWrapTax { get; set; }

        /// <summary>
        /// The gift message to be added to the order item.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("GiftMessageText", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string GiftMessageText { get; set; }

        /// <summary>
        /// The gift-wrap level specified by the buyer.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("GiftWrapLevel", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string GiftWrapLevel { get; set; }

    }
}

namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerOrdersService
{
   
    using System = global::System;

    /// <summary>
    /// The number of points granted to the customer.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class PointsGrantedDetail 
    {
        /// <summary>
        /// The number of Amazon Points offered with the purchase of an item.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("PointsNumber", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int? PointsNumber { get; set; }

        [Newtonsoft.Json.JsonProperty("PointsMonetaryValue", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Money PointsMonetaryValue { get; set; }

    }
}

namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerOrdersService
{
   
    using System = global::System;

    /// <summary>
    /// The number of items in the order item.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class ProductInfoDetail 
    {
        /// <summary>
        /// The number of items in the order item.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("NumberOfItems", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int? NumberOfItems { get; set; }

    }
}

namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerOrdersService
{
   
    using System = global::System;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class PromotionIdList : System.Collections.ObjectModel.Collection<string>
    {

    }
}

namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerOrdersService
{
   
    using System = global::System;

    /// <summary>
    /// Information about the buyer's customization.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class BuyerCustomizedInfoDetail 
    {
        /// <summary>
        /// A URL that points to a customized asset.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("CustomizedURL", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string CustomizedURL { get; set; }

    }
}

namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerOrdersService
{
   
    using System = global::System;

    /// <summary>
    /// Tax model and tax jurisdiction information associated with the ShipFromAddress for your TAX_EXCLUSIVE items. In this context, this ShippingAddress is the physical address of the seller's inventory from which the order is being shipped.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class TaxCollection 
    {
        /// <summary>
        /// Type of tax, such as Marketplace_Facilitator_VAT, Long_form or Standard.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Model", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public TaxCollectionModel? Model { get; set; }

        /// <summary>
        /// Indicates who is responsible for tax collection, such as Amazon or the seller (marketplace facilitator tax model jurisdictions).
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ResponsibleParty", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public TaxCollectionResponsibleParty? ResponsibleParty { get; set; }

    }
}

namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerOrdersService
{
   
    using System = global::System;

    /// <summary>
    /// Describes the fulfillment supply source candidate that must be selected to fulfill the order. This is applicable only to orders with the Fulfillment Network Distribution (FND) fulfillment channel.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class FulfillmentInstruction 
    {
        /// <summary>
        /// The selected supply source to use for fulfillment. Supply sources should be one of those suggested from the candidates passed into the FulfillmentSupplySourceRecommendations API.<br/>Example: <code>XXXXX</code>.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("FulfillmentSupplySourceId", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string FulfillmentSupplySourceId { get; set; }

    }
}

namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerOrdersService
{
   
    using System = global::System;

    /// <summary>
    /// Information about the buyer.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class BuyerInfo 
    {
        /// <summary>
        /// The email address of the buyer. This may not be present in certain cases where Amazon does not share Personally Identifiable Information (PII) for orders.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("BuyerEmail", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string BuyerEmail { get; set; }

        /// <summary>
        /// The name of the buyer. This may not be present in certain cases where Amazon does not share Personally Identifiable Information (PII) for orders.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("BuyerName", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string BuyerName { get; set; }

        /// <summary>
        /// The county of the buyer.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("BuyerCounty", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string BuyerCounty { get; set; }

        /// <summary>
        /// The tax details of the buyer. This may not be present in certain cases where Amazon does not share Personally Identifiable Information (PII) for orders.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("BuyerTaxInfo", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public BuyerTaxInfo BuyerTaxInfo { get; set; }

        /// <summary>
        /// The purchase order (PO) number entered by the buyer at checkout. Returned only for orders where the buyer entered a PO number at checkout.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("PurchaseOrderNumber", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PurchaseOrderNumber { get; set; }

    }
}

namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerOrdersService
{
   
    using System = global::System;

    /// <summary>
    /// Information about item-level buyer-provided information.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class ItemBuyerInfo 
    {
        /// <summary>
        /// Information about the buyer's customization.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("BuyerCustomizedInfo", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public BuyerCustomizedInfoDetail BuyerCustomizedInfo { get; set; }

        /// <summary>
        /// The gift-wrap price.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("GiftWrapPrice", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Money GiftWrapPrice { get; set; }

        /// <summary>
        /// The tax amount on the gift-wrap price.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("GiftWrapTax", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Money GiftWrapTax { get; set; }

        /// <summary>
        /// The gift message to be added to the order item.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("GiftMessageText", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string GiftMessageText { get; set; }

        /// <summary>
        /// The gift-wrap level specified by the buyer.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("GiftWrapLevel", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string GiftWrapLevel { get; set; }

    }
}

namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerOrdersService
{
   
    using System = global::System;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class ErrorList : System.Collections.ObjectModel.Collection<Error>
    {

    }
}

namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerOrdersService
{
   
    using System = global::System;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    public class Error 
    {
        /// <summary>
        /// An error code that identifies the type of error that occurred.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("code", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string Code { get; set; }

        /// <summary>
        /// A message that describes the error condition.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("message", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string Message { get; set; }

        /// <summary>
        /// Additional details that can help the caller understand or fix the issue.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("details", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Details { get; set; }

    }
}
