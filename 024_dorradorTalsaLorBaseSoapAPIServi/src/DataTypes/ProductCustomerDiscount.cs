/*
 * Pairs a discount with a quantity, both decimals stored under keys equal to their property names.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductCustomerDiscount : DataObject
    {
        public decimal Discount { get => mC("Discount"); set => mSet("Discount", value); }
        public decimal Quantity { get => mC("Quantity"); set => mSet("Quantity", value); }
    }
}
