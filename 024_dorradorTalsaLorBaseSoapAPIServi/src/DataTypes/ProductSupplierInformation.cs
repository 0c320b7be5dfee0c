/*
 * Holds supplier-specific data for one product and supplier: currency, order and purchase units,
 * price group and price decimals. Each value is read and written under a key equal to its property
 * name.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductSupplierInformation : DataObject
    {
        public string CurrUnit { get => mS("CurrUnit"); set => mSet("CurrUnit", value); }
        public string OrderUnit { get => mS("OrderUnit"); set => mSet("OrderUnit", value); }
        public int PriceDecimals { get => mL("PriceDecimals"); set => mSet("PriceDecimals", value); }
        public string PriceGroup { get => mS("PriceGroup"); set => mSet("PriceGroup", value); }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public string PurchaseUnit { get => mS("PurchaseUnit"); set => mSet("PurchaseUnit", value); }
        public int SupplierID { get => mL("SupplierID"); set => mSet("SupplierID", value); }
    }
}
