/*
 * Pairs a price with a quantity, both decimals stored under keys equal to their property names.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductCustomerPrice : DataObject
    {
        public decimal Price { get => mC("Price"); set => mSet("Price", value); }
        public decimal Quantity { get => mC("Quantity"); set => mSet("Quantity", value); }
    }
}
