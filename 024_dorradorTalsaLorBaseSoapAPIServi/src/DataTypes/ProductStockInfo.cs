/*
 * Reports a stock quantity for a product and variant, along with the product number and variant
 * description. Each value is stored under a key equal to its property name.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductStockInfo : DataObject
    {
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public string ProductNumber { get => mS("ProductNumber"); set => mSet("ProductNumber", value); }
        public decimal StockQuantity { get => mC("StockQuantity"); set => mSet("StockQuantity", value); }
        public string VariantDesc { get => mS("VariantDesc"); set => mSet("VariantDesc", value); }
        public int VariantID { get => mL("VariantID"); set => mSet("VariantID", value); }
    }
}
