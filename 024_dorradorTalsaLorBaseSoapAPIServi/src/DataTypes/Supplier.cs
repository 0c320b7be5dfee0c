/*
 * Supplier record that extends Address, adding bank data, currency, tax, payment, pricing and
 * grouping details. Scalar values go through inherited keyed helpers, while BankDatas is an
 * ordinary list created empty. Only InvoiceFrom, PaymentConditionID and PriceType have Specified
 * flags, and these are plain auto-properties set apart from their values.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Supplier : Address
    {
        public List<BankData> BankDatas { get; set; } = new List<BankData>();
        public string CurrencyUnit { get => mS("CurrencyUnit"); set => mSet("CurrencyUnit", value); }
        public string EUVATNumber { get => mS("EUVATNumber"); set => mSet("EUVATNumber", value); }
        public string GroupAccount { get => mS("GroupAccount"); set => mSet("GroupAccount", value); }
        public int InvoiceFrom { get => mL("InvoiceFrom"); set => mSet("InvoiceFrom", value); }
        public bool InvoiceFromSpecified { get; set; }
        public bool IsMainSupplier { get => mB("IsMainSupplier"); set => mSet("IsMainSupplier", value); }
        public int PaymentConditionID { get => mL("PaymentConditionID"); set => mSet("PaymentConditionID", value); }
        public bool PaymentConditionIDSpecified { get; set; }
        public int PriceType { get => mL("PriceType"); set => mSet("PriceType", value); }
        public bool PriceTypeSpecified { get; set; }
        /// <summary>
        /// ShipmentCondition here is a string value, not an instance of the ShipmentCondition
        /// class.
        /// </summary>
        public string ShipmentCondition { get => mS("ShipmentCondition"); set => mSet("ShipmentCondition", value); }
        public string SupplierGroupDesc { get => mS("SupplierGroupDesc"); set => mSet("SupplierGroupDesc", value); }
        public string SupplierGroupName { get => mS("SupplierGroupName"); set => mSet("SupplierGroupName", value); }
        public int SupplierID { get => mL("SupplierID"); set => mSet("SupplierID", value); }
        public string SupplierNumber { get => mS("SupplierNumber"); set => mSet("SupplierNumber", value); }
        public string TaxEUCountry { get => mS("TaxEUCountry"); set => mSet("TaxEUCountry", value); }
        /// <summary>
        /// Taxation is an integer here, not an instance of the Taxation class.
        /// </summary>
        public int Taxation { get => mL("Taxation"); set => mSet("Taxation", value); }
    }
}
