/*
 * Carries the quantity and serial numbers for one variant of an order position; the serial number
 * list starts empty, and its count is not checked against Quantity.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class OrderPositionVariant : DataObject
    {
        public List<OrderPositionSerialNumber> OrderPositionSerialNumbers { get; set; } = new List<OrderPositionSerialNumber>();
        public decimal Quantity { get => mC("Quantity"); set => mSet("Quantity", value); }
        public int VariantID { get => mL("VariantID"); set => mSet("VariantID", value); }
    }
}
