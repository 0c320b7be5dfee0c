/*
 * Merges rows from the two Amazon report types into one invoicing record, with a constructor for
 * each source. The flat-file order row gives a merchant-fulfilled record whose fulfillment channel
 * is forced to MFN. The shipments row keeps its own channel and sets bMFN only when that channel
 * equals MFN. Each constructor fills only the fields its source has; the rest keep their defaults,
 * such as null strings, 0, false or DateTime.MinValue. Dates are converted to local time in both
 * paths, each using the conversion that fits its source type.
 */
using System;

namespace dorrador.TalsaLor.Sales.Amazon.Types
{
    //Wrapper class called Invoicing to combine the two report
    public class Invoicing
    {
        #region Properties 

        
        /// <summary>
        /// Holds the order-id column in the order path and amazon-order-id in the shipments path.
        /// </summary>
        public string sOrderID { get; set; }
        public string sOrderItemID { get; set; }

        /// <summary>
        /// Set only from the flat-file order report; false for shipment rows.
        /// </summary>
        public bool bIsBusinessOrder { get; set; }

        public string sBuyerEmail { get; set; }
        public string sBuyerName { get; set; }
        public string sBuyerPhone { get; set; }

        /// <summary>
        /// These four buyer tax fields are filled only by the flat-file order constructor and stay
        /// null otherwise.
        /// </summary>
        public string sBuyerCompanyName { get; set; }
        public string sBuyerTaxRegistrationID { get; set; }
        public string sBuyerTaxRegistrationCountry { get; set; }
        public string sBuyerTaxRegistrationType { get; set; }

        public string sSKU { get; set; }
        public string sProductName { get; set; }

        public string sRecipientName { get; set; }

        public string sShipAddress1 { get; set; }
        public string sShipAddress2 { get; set; }
        public string sShipAddress3 { get; set; }
        public string sShipCity { get; set; }
        public string sShipState { get; set; }
        public string sShipPostalCode { get; set; }
        public string sShipCountry { get; set; }
        /// <summary>
        /// Fed from ship-phone-number in both paths, under a shorter name.
        /// </summary>
        public string sShipPhone { get; set; }

        public string sBillAddress1 { get; set; }
        public string sBillAddress2 { get; set; }
        public string sBillAddress3 { get; set; }
        public string sBillCity { get; set; }
        public string sBillState { get; set; }
        public string sBillPostalCode { get; set; }
        public string sBillCountry { get; set; }

        /// <summary>
        /// Non-nullable: when the report leaves the date empty it stays DateTime.MinValue, since
        /// the constructors assign only when a value exists.
        /// </summary>
        public DateTime dtPurchaseDate { get; set; }
        public DateTime dtPaymentsDate { get; set; }
        /// <summary>
        /// Neither constructor sets the shipment or reporting date, so both stay DateTime.MinValue.
        /// </summary>
        public DateTime dtShipmentDate { get; set; }
        public DateTime dtReportingDate { get; set; }

        /// <summary>
        /// Quantity purchased in the order path and quantity shipped in the shipments path; 0 when
        /// the source cell had no value.
        /// </summary>
        public int lQuantity { get; set; }

        public string sCurrency { get; set; }

        public decimal cItemPrice { get; set; }
        public decimal cItemTax { get; set; }

        public decimal cShippingPrice { get; set; }
        public decimal cShippingTax { get; set; }

        /// <summary>
        /// Get-only, so these can be set only in the constructors below, which copy each discount
        /// from its report row.
        /// </summary>
        public decimal cItemPromotionDiscount { get; }
        public decimal cShipPromotionDiscount { get; }

        /// <summary>
        /// Only the order constructor sets bIsPrime and sPurchaseOrderNumber.
        /// </summary>
        public bool bIsPrime { get; set; }

        public string sPurchaseOrderNumber { get; set; }

        public string sFulfillmentChannel { get; set; }

        /// <summary>
        /// Filled only from the shipments report; null for order rows.
        /// </summary>
        public string sSalesChannel { get; set; }

        public string sShipServiceLevel { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Builds a merchant-fulfilled record from a flat-file order row; the argument must not be
        /// null, as every field is read from it.
        /// </summary>
        public Invoicing(GET_FLAT_FILE_ORDER_REPORT_DATA_INVOICING oAmazonOrder)
        {
            sOrderID = oAmazonOrder.sOrderID;
            sOrderItemID = oAmazonOrder.sOrderItemID;
            bIsBusinessOrder = oAmazonOrder.bIsBusinessOrder;
            sSKU = oAmazonOrder.sSKU;
            sProductName = oAmazonOrder.sProductName;
            sBuyerEmail = oAmazonOrder.sBuyerEmail;
            sBuyerName = oAmazonOrder.sBuyerName;
            sBuyerPhone = oAmazonOrder.sBuyerPhone;
            sBuyerCompanyName = oAmazonOrder.sBuyerCompanyName;
            sBuyerTaxRegistrationID = oAmazonOrder.sBuyerTaxRegistrationID;
            sBuyerTaxRegistrationType = oAmazonOrder.sBuyerTaxRegistrationType;
            sBuyerTaxRegistrationCountry = oAmazonOrder.sBuyerTaxRegistrationCountry;
            sBillAddress1 = oAmazonOrder.sBillAddress1;
            sBillAddress2 = oAmazonOrder.sBillAddress2;
            sBillAddress3 = oAmazonOrder.sBillAddress3;
            sBillCity = oAmazonOrder.sBillCity;
            sBillState = oAmazonOrder.sBillState;
            sBillPostalCode = oAmazonOrder.sBillPostalCode;
            sBillCountry = oAmazonOrder.sBillCountry;
            sRecipientName = oAmazonOrder.sRecipientName;
            sShipPhone = oAmazonOrder.sShipPhoneNumber;
            sShipAddress1 = oAmazonOrder.sShipAddress1;
            sShipAddress2 = oAmazonOrder.sShipAddress2;
            sShipAddress3 = oAmazonOrder.sShipAddress3;
            sShipCity = oAmazonOrder.sShipCity;
            sShipState = oAmazonOrder.sShipState;
            sShipPostalCode = oAmazonOrder.sShipPostalCode;
            sShipCountry = oAmazonOrder.sShipCountry;
            sShipServiceLevel = oAmazonOrder.sShipServiceLevel;
            if (oAmazonOrder.dtPurchaseDate.HasValue)
            {
                // LocalDateTime applies the stored offset and then the machine time zone: 10:00 at
                // +02:00 becomes 08:00 on a UTC machine.
                dtPurchaseDate = oAmazonOrder.dtPurchaseDate.Value.LocalDateTime;
            }
            if (oAmazonOrder.dtPaymentsDate.HasValue)
            {
                dtPaymentsDate = oAmazonOrder.dtPaymentsDate.Value.LocalDateTime;
            }
            if (oAmazonOrder.lQuantityPurchased.HasValue)
            {
                lQuantity = oAmazonOrder.lQuantityPurchased.Value;
            }
            sCurrency = oAmazonOrder.sCurrency;
            cItemPrice = oAmazonOrder.cItemPrice;
            cItemTax = oAmazonOrder.cItemTax;
            cShippingPrice = oAmazonOrder.cShippingPrice;
            cShippingTax = oAmazonOrder.cShippingTax;
            cItemPromotionDiscount = oAmazonOrder.cItemPromotionDiscount;
            cShipPromotionDiscount = oAmazonOrder.cShipPromotionDiscount;
            bIsPrime = oAmazonOrder.bIsPrime;
            sPurchaseOrderNumber = oAmazonOrder.sPurchaseOrderNumber;
            // This report is taken as merchant fulfilled, so the channel is fixed to MFN and bMFN
            // is true whatever the row contains.
            sFulfillmentChannel = "MFN";
            bMFN = true;
        }

        /// <summary>
        /// Builds a record from a shipments row and keeps its fulfillment and sales channel; the
        /// business, Prime, purchase order and buyer tax fields stay at their defaults.
        /// </summary>
        public Invoicing(GET_AMAZON_FULFILLED_SHIPMENTS_DATA_INVOICING oAmazonOrder)
        {
            sOrderID = oAmazonOrder.sAmazonOrderID;
            sOrderItemID = oAmazonOrder.sAmazonOrderItemID; 
            sSKU = oAmazonOrder.sSKU;
            sProductName = oAmazonOrder.sProductName;
            sBuyerEmail = oAmazonOrder.sBuyerEmail;
            sBuyerName = oAmazonOrder.sBuyerName;
            sBuyerPhone = oAmazonOrder.sBuyerPhone;
            sBillAddress1 = oAmazonOrder.sBillAddress1;
            sBillAddress2 = oAmazonOrder.sBillAddress2;
            sBillAddress3 = oAmazonOrder.sBillAddress3;
            sBillCity = oAmazonOrder.sBillCity;
            sBillState = oAmazonOrder.sBillState;
            sBillPostalCode = oAmazonOrder.sBillPostalCode;
            sBillCountry = oAmazonOrder.sBillCountry;
            sRecipientName = oAmazonOrder.sRecipientName;
            sShipPhone = oAmazonOrder.sShipPhoneNumber;
            sShipAddress1 = oAmazonOrder.sShipAddress1;
            sShipAddress2 = oAmazonOrder.sShipAddress2;
            sShipAddress3 = oAmazonOrder.sShipAddress3;
            sShipCity = oAmazonOrder.sShipCity;
            sShipState = oAmazonOrder.sShipState;
            sShipPostalCode = oAmazonOrder.sShipPostalCode;
            sShipCountry = oAmazonOrder.sShipCountry;
            sShipServiceLevel = oAmazonOrder.sShipServiceLevel;
            if (oAmazonOrder.dtPurchaseDate.HasValue)
            {
                // ToLocalTime treats a value of Utc or Unspecified kind as UTC and shifts it to
                // the machine zone; a value already of Local kind is returned unchanged.
                dtPurchaseDate = oAmazonOrder.dtPurchaseDate.Value.ToLocalTime();
            }
            if (oAmazonOrder.dtPaymentsDate.HasValue)
            {
                dtPaymentsDate = oAmazonOrder.dtPaymentsDate.Value.ToLocalTime();
            }
            if (oAmazonOrder.lQuantityShipped.HasValue)
            {
                lQuantity = oAmazonOrder.lQuantityShipped.Value;
            }
            sCurrency = oAmazonOrder.sCurrency;
            cItemPrice = oAmazonOrder.cItemPrice;
            cItemTax = oAmazonOrder.cItemTax;
            cShippingPrice = oAmazonOrder.cShippingPrice;
            cShippingTax = oAmazonOrder.cShippingTax;
            cItemPromotionDiscount = oAmazonOrder.cItemPromotionDiscount;
            cShipPromotionDiscount = oAmazonOrder.cShipPromotionDiscount;
            sFulfillmentChannel = oAmazonOrder.sFulfillmentChannel;
            sSalesChannel = oAmazonOrder.sSalesChannel;
            // Ordinal, case-sensitive match: only the exact text MFN sets bMFN, so mfn or a null
            // channel gives false.
            bMFN = sFulfillmentChannel == "MFN";
        }

        /// <summary>
        /// True for merchant-fulfilled records; it is get-only, so it is fixed once a constructor
        /// has run.
        /// </summary>
        public bool bMFN { get; }

        #endregion
    }
}
