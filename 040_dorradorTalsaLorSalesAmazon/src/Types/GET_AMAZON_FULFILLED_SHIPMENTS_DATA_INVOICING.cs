/*
 * Row type for CsvHelper reading of a shipments report: each property binds to the CSV header
 * named in its Name attribute, and Invoicing copies a subset of it into its common shape. Money
 * columns go through CustomDecimalConverter, so text that cannot be parsed as an amount becomes
 * zero instead of failing the row. Dates and the quantity are nullable, so a column without a
 * value can be told apart from a real one. CustomDecimalConverter parses with invariant culture,
 * so a dot is the decimal separator whatever the machine locale.
 */
using System;
using System.Globalization;
using System.Linq;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using CsvHelper.Configuration.Attributes;

namespace dorrador.TalsaLor.Sales.Amazon.Types
{
    public class GET_AMAZON_FULFILLED_SHIPMENTS_DATA_INVOICING
    {
        #region Properties

        [Name("amazon-order-id")]
        public string sAmazonOrderID { get; set; }

        [Name("merchant-order-id")]
        public string sMerchantOrderID { get; set; }

        [Name("shipment-id")]
        public string sShipmentOrderID { get; set; }

        [Name("shipment-item-id")]
        public string sShipmentItemID { get; set; }

        [Name("amazon-order-item-id")]
        public string sAmazonOrderItemID { get; set; }

        [Name("merchant-order-item-id")]
        public string sMerchantOrderItemID { get; set; }

        /// <summary>
        /// Nullable; Invoicing converts it with ToLocalTime only when present, otherwise its date
        /// stays at DateTime's default.
        /// </summary>
        [Name("purchase-date")]
        public DateTime? dtPurchaseDate { get; set; }

        [Name("payments-date")]
        public DateTime? dtPaymentsDate { get; set; }

        /// <summary>
        /// Shipment and reporting dates are read here, but Invoicing does not copy them.
        /// </summary>
        [Name("shipment-date")]
        public DateTime? dtShipmentDate { get; set; }

        [Name("reporting-date")]
        public DateTime? dtReportingDate { get; set; }

        [Name("buyer-email")]
        public string sBuyerEmail { get; set; }

        [Name("buyer-name")]
        public string sBuyerName { get; set; }

        [Name("buyer-phone-number")]
        public string sBuyerPhone { get; set; }

        [Name("sku")]
        public string sSKU { get; set; }

        [Name("product-name")]
        public string sProductName { get; set; }

        /// <summary>
        /// Nullable count; Invoicing takes it as lQuantity when present and leaves 0 otherwise.
        /// </summary>
        [Name("quantity-shipped")]
        public int? lQuantityShipped { get; set; }

        [Name("currency")]
        public string sCurrency { get; set; }

        /// <summary>
        /// Every money column in this class carries this converter, so a blank or malformed amount
        /// reads as 0.
        /// </summary>
        [TypeConverter(typeof(CustomDecimalConverter))]
        [Name("item-price")]
        public decimal cItemPrice { get; set; }

        [TypeConverter(typeof(CustomDecimalConverter))]
        [Name("item-tax")]
        public decimal cItemTax { get; set; }

        [TypeConverter(typeof(CustomDecimalConverter))]
        [Name("shipping-price")]
        public decimal cShippingPrice { get; set; }

        [TypeConverter(typeof(CustomDecimalConverter))]
        [Name("shipping-tax")]
        public decimal cShippingTax { get; set; }

        [TypeConverter(typeof(CustomDecimalConverter))]
        [Name("gift-wrap-price")]
        public decimal cGiftWrapPrice { get; set; }

        [TypeConverter(typeof(CustomDecimalConverter))]
        [Name("gift-wrap-tax")]
        public decimal cGiftWrapTax { get; set; }

        [Name("ship-service-level")]
        public string sShipServiceLevel { get; set; }

        [Name("recipient-name")]
        public string sRecipientName { get; set; }

        [Name("ship-address-1")]
        public string sShipAddress1 { get; set; }

        [Name("ship-address-2")]
        public string sShipAddress2 { get; set; }

        [Name("ship-address-3")]
        public string sShipAddress3 { get; set; }

        [Name("ship-city")]
        public string sShipCity { get; set; }

        [Name("ship-state")]
        public string sShipState { get; set; }

        [Name("ship-postal-code")]
        public string sShipPostalCode { get; set; }

        [Name("ship-country")]
        public string sShipCountry { get; set; }

        [Name("ship-phone-number")]
        public string sShipPhoneNumber { get; set; }

        [Name("bill-address-1")]
        public string sBillAddress1 { get; set; }

        [Name("bill-address-2")]
        public string sBillAddress2 { get; set; }

        [Name("bill-address-3")]
        public string sBillAddress3 { get; set; }

        [Name("bill-city")]
        public string sBillCity { get; set; }

        [Name("bill-state")]
        public string sBillState { get; set; }

        [Name("bill-postal-code")]
        public string sBillPostalCode { get; set; }

        [Name("bill-country")]
        public string sBillCountry { get; set; }

        [TypeConverter(typeof(CustomDecimalConverter))]
        [Name("item-promotion-discount")]
        public decimal cItemPromotionDiscount { get; set; }

        [TypeConverter(typeof(CustomDecimalConverter))]
        [Name("ship-promotion-discount")]
        public decimal cShipPromotionDiscount { get; set; }

        [Name("carrier")]
        public string sCarrier { get; set; }

        [Name("tracking-number")]
        public string sTrackingNumber { get; set; }

        [Name("estimated-arrival-date")]
        public DateTime? dtEstimatedArrivalDate { get; set; }

        [Name("fulfillment-center-id")]
        public string sFulfillmentCenterID { get; set; }

        /// <summary>
        /// Copied to Invoicing.sFulfillmentChannel, where only the exact value MFN makes bMFN true.
        /// </summary>
        [Name("fulfillment-channel")]
        public string sFulfillmentChannel { get; set; }

        [Name("sales-channel")]
        public string sSalesChannel { get; set; }
        #endregion
    }

    /// <summary>
    /// Decimal converter used by the money columns above; it never fails a row, and turns any text
    /// it cannot parse into zero.
    /// </summary>
    public class CustomDecimalConverter : DecimalConverter
    {
        /// <summary>
        /// Parses with NumberStyles.Any under the invariant culture: "1,234.50" gives 1234.50 with
        /// the comma as thousands separator, "(5.00)" gives -5.00, and surrounding spaces are
        /// allowed.
        /// </summary>
        public override object ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
        {
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result))
            {
                return result;
            }
            // Empty, null or unparsable text falls back to zero, so a missing amount cannot be
            // told apart from a real 0.
            return decimal.Zero;
        }
    }
}
