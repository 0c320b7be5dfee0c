/*
 * Extends Address with customer data: number, group, prices, discounts, payment, tax and credit
 * limit. Because it derives from Address, these properties and all address properties share one
 * oDyn store, so their keys must stay distinct. Bank data and delivery addresses are separate
 * lists outside oDyn. Only DiscountListID, Discount, Division, InvoiceTo and PriceType have their
 * own ...Specified flags.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Customer : Address
    {
        /// <summary>
        /// Starts empty, like DeliveryAddresses.
        /// </summary>
        public List<BankData> BankDatas { get; set; } = new List<BankData>();
        /// <summary>
        /// CreditLimit is an int read through mL, while Discount is a decimal read through mC.
        /// </summary>
        public int CreditLimit { get => mL("CreditLimit"); set => mSet("CreditLimit", value); }
        public string CurrencyUnit { get => mS("CurrencyUnit"); set => mSet("CurrencyUnit", value); }
        public string CustomerGroup { get => mS("CustomerGroup"); set => mSet("CustomerGroup", value); }
        public int CustomerID { get => mL("CustomerID"); set => mSet("CustomerID", value); }
        public string CustomerNumber { get => mS("CustomerNumber"); set => mSet("CustomerNumber", value); }
        public List<Address> DeliveryAddresses { get; set; } = new List<Address>();
        public decimal Discount { get => mC("Discount"); set => mSet("Discount", value); }
        public int DiscountListID { get => mL("DiscountListID"); set => mSet("DiscountListID", value); }
        /// <summary>
        /// DiscountListIDSpecified is declared before DiscountSpecified, but each flag pairs with
        /// its property by name.
        /// </summary>
        public bool DiscountListIDSpecified { get; set; }
        public bool DiscountSpecified { get; set; }
        public int Division { get => mL("Division"); set => mSet("Division", value); }
        public bool DivisionSpecified { get; set; }
        public string EUVATNumber { get => mS("EUVATNumber"); set => mSet("EUVATNumber", value); }
        public string GroupAccount { get => mS("GroupAccount"); set => mSet("GroupAccount", value); }
        public int InvoiceTo { get => mL("InvoiceTo"); set => mSet("InvoiceTo", value); }
        public bool InvoiceToSpecified { get; set; }
        public int PaymentConditionID { get => mL("PaymentConditionID"); set => mSet("PaymentConditionID", value); }
        public string PriceGroup { get => mS("PriceGroup"); set => mSet("PriceGroup", value); }
        public int PriceListID { get => mL("PriceListID"); set => mSet("PriceListID", value); }
        public int PriceType { get => mL("PriceType"); set => mSet("PriceType", value); }
        public bool PriceTypeSpecified { get; set; }
        public string ShipmentCondition { get => mS("ShipmentCondition"); set => mSet("ShipmentCondition", value); }
        public string TaxEUCountry { get => mS("TaxEUCountry"); set => mSet("TaxEUCountry", value); }
        public int Taxation { get => mL("Taxation"); set => mSet("Taxation", value); }
        public string TradeNumber { get => mS("TradeNumber"); set => mSet("TradeNumber", value); }
    }
}
