/*
 * Identifies a product and variant within a division by three int values, each stored under a key
 * equal to its property name; it holds no stock amount itself.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductStockValue : DataObject
    {
        public int DivisionNr { get => mL("DivisionNr"); set => mSet("DivisionNr", value); }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public int VariantID { get => mL("VariantID"); set => mSet("VariantID", value); }
    }
}
