/*
 * One matrix cell: a discount and a quantity for a pairing of a customer price group with a
 * product price group, both held as strings.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class DiscountMatrixDiscount : DataObject
    {
        public decimal Discount { get => mC("Discount"); set => mSet("Discount", value); }
        public string PriceGroupCustomer { get => mS("PriceGroupCustomer"); set => mSet("PriceGroupCustomer", value); }
        public string PriceGroupProduct { get => mS("PriceGroupProduct"); set => mSet("PriceGroupProduct", value); }
        public decimal Quantity { get => mC("Quantity"); set => mSet("Quantity", value); }
    }
}
