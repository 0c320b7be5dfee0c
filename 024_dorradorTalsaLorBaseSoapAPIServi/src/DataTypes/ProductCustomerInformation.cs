/*
 * Collects customer-specific data for one product and customer: names, description, reference
 * number, currency, customer unit, price date, price decimals and price text. It also holds two
 * lists of quantity-based prices and discounts. Scalars pass through the keyed base accessors, and
 * both lists start empty for each instance.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductCustomerInformation : DataObject
    {
        public string CurrUnit { get => mS("CurrUnit"); set => mSet("CurrUnit", value); }
        public int CustomerID { get => mL("CustomerID"); set => mSet("CustomerID", value); }
        public string CustomerUnit { get => mS("CustomerUnit"); set => mSet("CustomerUnit", value); }
        public string DescriptionText { get => mS("DescriptionText"); set => mSet("DescriptionText", value); }
        public string Name1 { get => mS("Name1"); set => mSet("Name1", value); }
        public string Name2 { get => mS("Name2"); set => mSet("Name2", value); }
        public DateTime PriceDate { get => mDt("PriceDate"); set => mSet("PriceDate", value); }
        /// <summary>
        /// Stored as an int next to the prices; nothing here rounds the price values by it.
        /// </summary>
        public int PriceDecimals { get => mL("PriceDecimals"); set => mSet("PriceDecimals", value); }
        public string PriceText { get => mS("PriceText"); set => mSet("PriceText", value); }
        public List<ProductCustomerDiscount> ProductCustomerDiscounts { get; set; } = new List<ProductCustomerDiscount>();
        public List<ProductCustomerPrice> ProductCustomerPrices { get; set; } = new List<ProductCustomerPrice>();
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public string ReferenceNumber { get => mS("ReferenceNumber"); set => mSet("ReferenceNumber", value); }
    }
}
