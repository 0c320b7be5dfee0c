/*
 * Row type for CsvHelper reading of a flat-file order report, with each property bound to the
 * header given in its Name attribute. Invoicing's first constructor copies most of it into the
 * common shape and marks the result as merchant fulfilled. Dates are DateTimeOffset, so the offset
 * in the text is kept and Invoicing can turn them into local time; the quantity is nullable.
 * Unlike the shipments row type, the decimal and bool columns carry no custom converter, so
 * CsvHelper's default conversions apply to them.
 */
using System;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using CsvHelper.Configuration.Attributes;

namespace dorrador.TalsaLor.Sales.Amazon.Types
{
    public class GET_FLAT_FILE_ORDER_REPORT_DATA_INVOICING
    {
        #region Properties

        [Name("order-id")]
        public string sOrderID { get; set; }

        [Name("order-item-id")]
        public string sOrderItemID { get; set; }

        /// <summary>
        /// Kept with its offset; Invoicing takes LocalDateTime, so 10:00 at +00:00 becomes 11:00 on
        /// a machine running at UTC+1.
        /// </summary>
        [Name("purchase-date")]
        public DateTimeOffset? dtPurchaseDate { get; set; }

        [Name("payments-date")]
        public DateTimeOffset? dtPaymentsDate { get; set; }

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
        /// Nullable so a blank cell can be read as no value; Invoicing then leaves lQuantity at 0.
        /// </summary>
        [Name("quantity-purchased")]
        public int? lQuantityPurchased { get; set; }

        [Name("currency")]
        public string sCurrency { get; set; }

        /// <summary>
        /// Plain decimal with the default converter, so the zero fallback of CustomDecimalConverter
        /// does not apply to this or to the other amount columns here.
        /// </summary>
        [Name("item-price")]
        public decimal cItemPrice { get; set; }

        [Name("item-tax")]
        public decimal cItemTax { get; set; }

        [Name("shipping-price")]
        public decimal cShippingPrice { get; set; }

        [Name("shipping-tax")]
        public decimal cShippingTax { get; set; }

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

        [Name("item-promotion-discount")]
        public decimal cItemPromotionDiscount { get; set; }

        [Name("ship-promotion-discount")]
        public decimal cShipPromotionDiscount { get; set; }

        /// <summary>
        /// The delivery window, time zone and instructions are read but not copied into Invoicing.
        /// </summary>
        [Name("delivery-start-date")]
        public DateTimeOffset? dtDeliveryStartDate { get; set; }

        [Name("delivery-end-date")]
        public DateTimeOffset? dtDeliveryEndDate { get; set; }

        [Name("delivery-time-zone")]
        public string sDeliveryTimeZone { get; set; }

        /// <summary>
        /// The header text is matched as written, with its capital I, unless the reader's header
        /// matching is configured otherwise.
        /// </summary>
        [Name("delivery-Instructions")]
        public string sDeliveryInstructions { get; set; }

        /// <summary>
        /// Copied into Invoicing.bIsBusinessOrder; the shipments report has no such column, so for
        /// those rows it stays false.
        /// </summary>
        [Name("is-business-order")]
        public bool bIsBusinessOrder { get; set; }

        [Name("purchase-order-number")]
        public string sPurchaseOrderNumber { get; set; }

        [Name("price-designation")]
        public string sPriceDesignation { get; set; }

        [Name("is-prime")]
        public bool bIsPrime { get; set; }

        [Name("buyer-company-name")]
        public string sBuyerCompanyName { get; set; }

        /// <summary>
        /// CST and VAT numbers, price designation and the is-iba flag are read here, but Invoicing
        /// copies only the company name and the tax registration ID, country and type.
        /// </summary>
        [Name("buyer-cst-number")]
        public string sBuyerCSTNumber { get; set; }

        [Name("buyer-vat-number")]
        public string sBuyerVATNumber { get; set; }

        [Name("buyer-tax-registration-id")]
        public string sBuyerTaxRegistrationID { get; set; }

        [Name("buyer-tax-registration-country")]
        public string sBuyerTaxRegistrationCountry { get; set; }

        [Name("buyer-tax-registration-type")]
        public string sBuyerTaxRegistrationType { get; set; }

        [Name("is-iba")]
        public bool bIsIBA { get; set; }
        #endregion
    }
}
