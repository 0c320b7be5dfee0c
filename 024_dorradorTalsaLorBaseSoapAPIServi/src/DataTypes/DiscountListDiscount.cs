/*
 * One quantity step of a discount list, linked to its header by DiscountListID, with a decimal
 * quantity and discount.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class DiscountListDiscount : DataObject
    {
        public decimal Discount { get => mC("Discount"); set => mSet("Discount", value); }
        public int DiscountListID { get => mL("DiscountListID"); set => mSet("DiscountListID", value); }
        public decimal Quantity { get => mC("Quantity"); set => mSet("Quantity", value); }
        public DiscountListDiscount() { }
        /// <summary>
        /// Assigns through the setters; note that quantity comes before discount in the argument
        /// list.
        /// </summary>
        public DiscountListDiscount(int lDiscountListID, decimal cQuantity, decimal cDiscount) { DiscountListID = lDiscountListID; Quantity = cQuantity; Discount = cDiscount; }
    }
}
