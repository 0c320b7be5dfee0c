/*
 * Models an order and its parts as plain data classes. The order entity carries totals, state and
 * codes, and links lists of addresses, deliveries, payment transactions and line items, plus the
 * ordering customer. The nested types reuse one another: a delivery holds a full shipping address
 * and a shipping method, a transaction holds its payment method, and a line item may hold the full
 * product. Prices appear both as flat nullable decimals and as CalculatedPriceField breakdowns.
 * Only Address defines its own equality; the other types here compare by reference.
 */
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Country;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Customer;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Helper;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Product;
using System;
using System.Collections.Generic;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Order
{
    /// <summary>
    /// The equality below looks only at name, street, zip code, country id, city and, when both
    /// sides have them, phone and company. It never looks at id, customerId or orderId. Copies of
    /// one address stored under different ids therefore compare equal.
    /// </summary>
    public class Address
    {
        public string id { get; set; }
        public string customerId { get; set; }
        public string orderId { get; set; }
        public string countryStateId { get; set; }
        public string salutationId { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string zipcode { get; set; }
        public string city { get; set; }
        public string company { get; set; }
        public string street { get; set; }
        public string department { get; set; }
        public string title { get; set; }
        public string vatId { get; set; }
        public string phoneNumber { get; set; }
        public string additionalAddressLine1 { get; set; }
        public string additionalAddressLine2 { get; set; }

        public CountryEntity country { get; set; }


        public override bool Equals(object obj)
        {
            Address a = obj as Address;
            if (a == null)
            {
                return false;
            }
            else
            {
                try
                {
                    // Required fields are compared in this order with ordinal, case-sensitive
                    // string equality. A null on the other address throws and ends in the catch. A
                    // null on this side makes Equals return false. So a null required field never
                    // matches, not even another null.
                    if (!a.firstName.Equals(this.firstName))
                        return false;
                    if (!a.lastName.Equals(this.lastName))
                        return false;
                    if (!a.street.Equals(this.street))
                        return false;
                    if (!a.zipcode.Equals(this.zipcode))
                        return false;
                    // Countries match by Id only. A null country on either side, or a null Id,
                    // makes the result false.
                    if (!a.country.Id.Equals(this.country.Id))
                        return false;
                    if (!a.city.Equals(this.city))
                        return false;
                    // Phone and company are compared only when both sides have a value. For
                    // example, "0301234" against null still counts as a match, while "0301234"
                    // against "0309999" does not.
                    if (a.phoneNumber != null && this.phoneNumber != null)
                    {
                        if (!a.phoneNumber.Equals(this.phoneNumber))
                            return false;
                    }
                    if (a.company != null && this.company != null)
                    {
                        if (!a.company.Equals(this.company))
                            return false;
                    }
                    return true;
                }
                catch (Exception)
                {
                    // Any exception from the comparisons above is turned into "not equal" instead
                    // of being passed on to the caller.
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// Holds the customer's name, number and email with the order, next to an optional full
    /// CustomerEntity. These are separate objects, and nothing here keeps them in sync.
    /// </summary>
    public class OrderCustomer
    {
        public string id { get; set; }
        public string customerNumber { get; set; }
        public string salutationId { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string company { get; set; }
        public string email { get; set; }
        public string title { get; set; }
        public CustomerEntity customer { get; set; }
    }

    /// <summary>
    /// Has both flat unitPrice and totalPrice values and a CalculatedPriceField in price. The class
    /// does not tie these together, and any of them may be null. quantity and position are
    /// nullable, so an absent value stays null rather than becoming 0.
    /// </summary>
    public class LineItem
    {
        public string id { get; set; }
        public string orderId { get; set; }
        public string referencedId { get; set; }
        public string productId { get; set; }
        public int? quantity { get; set; }
        public int? position { get; set; }
        public string label { get; set; }
        public CalculatedPriceField price { get; set; }
        public Decimal? unitPrice { get; set; }
        public Decimal? totalPrice { get; set; }
        public string description { get; set; }
        public string type { get; set; }
        public ProductEntity product { get; set; }
    }

    /// <summary>
    /// Top-level order record. The amount fields are nullable decimals, so absent values stay null
    /// instead of 0. Price groups a second set of totals, and nothing here checks that the two sets
    /// agree.
    /// </summary>
    public class OrderEntity : IApiEntity
    {
        /// <summary>
        /// Class-level constant, read as OrderEntity.resourcePath without an instance and the same
        /// for every order.
        /// </summary>
        public const string resourcePath = "v3/order";

        public String Id { get; set; }
        public String VersionId { get; set; }

        public String OrderNumber { get; set; }

        public String BillingAddressId { get; set; }
        public String BillingAddressVersionId { get; set; }
        public String CurrencyId { get; set; }
        public String LanguageId { get; set; }


        public String SalesChannelId { get; set; }


        public DateTime? OrderDateTime { get; set; }


        public CartPrice Price { get; set; }


        public decimal? AmountTotal { get; set; }


        public decimal? AmountNet { get; set; }


        public decimal? PositionPrice { get; set; }



        /// <summary>
        /// Nets/Includes
        /// </summary>
        public string TaxStatus { get; set; }


        public CalculatedPriceField ShippingCosts { get; set; }


        public decimal? ShippingTotal { get; set; }


        public decimal? CurrencyFactor { get; set; }


        public string DeepLinkCode { get; set; }

        public string AffiliateCode { get; set; }

        public string CampaignCode { get; set; }

        public string CustomerComment { get; set; }

        public string StateId { get; set; }

        /// <summary>
        /// All five relations stay null until something assigns them, so code walking them must
        /// check each one for null before iterating.
        /// </summary>
        public List<Address> Addresses { get; set; }
        public List<Delivery> Deliveries { get; set; }
        public List<Transaction> Transactions { get; set; }
        public List<LineItem> LineItems { get; set; }
        public OrderCustomer OrderCustomer { get; set; }
    }

    public class CartPrice
    {

        public decimal? NetPrice { get; set; }


        public decimal? TotalPrice { get; set; }


        public decimal? AmountTotal { get; set; }


        public decimal? PositionPrice { get; set; }


        public string TaxStatus { get; set; }
    }

    /// <summary>
    /// shippingOrderAddressId and the nested shippingOrderAddress are stored independently, and the
    /// class does not check one against the other. trackingCodes may be null.
    /// </summary>
    public class Delivery
    {
        public string id { get; set; }
        public string orderId { get; set; }
        public string shippingOrderAddressId { get; set; }
        public string stateId { get; set; }
        public Address shippingOrderAddress { get; set; }
        public List<string> trackingCodes { get; set; }
        public CalculatedPriceField shippingCosts { get; set; }
        public ShippingMethod shippingMethod { get; set; }
    }

    public class ShippingMethod
    {
        public string id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string taxId { get; set; }
        public string availabilityRuleId { get; set; }
        public string deliveryTimeId { get; set; }
        public string trackingUrl { get; set; }
    }

    /// <summary>
    /// Unlike the other order types, this one maps to JSON keys explicitly. With both Ignore
    /// settings, a null Id, Name, TechnicalName or StateMachineId is left out of the written JSON
    /// instead of being sent as null.
    /// </summary>
    public class StateMachineState : IApiEntity
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "id", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Id { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "name", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Name { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "technicalName", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string TechnicalName { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "stateMachineId", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string StateMachineId { get; set; }
    }


    /// <summary>
    /// Payment entry of the order. amount uses the CalculatedPriceField shape, and paymentMethodId
    /// sits beside the nested paymentMethod without being checked against it.
    /// </summary>
    public class Transaction
    {
        public string id { get; set; }
        public string orderId { get; set; }
        public string paymentMethodId { get; set; }
        public CalculatedPriceField amount { get; set; }
        public PaymentMethod paymentMethod { get; set; }
    }

    public class PaymentMethod
    {
        public string id { get; set; }
        public string handlerIdentifier { get; set; }
        public string name { get; set; }
        public string description { get; set; } // Vorauskasse per Banküberweisung (Wir liefern nach Zahlungseingang)
        public string availabilityRuleId { get; set; }

    }
}
