/*
 * Describes a discount matrix header with its validity window, inactive and start flags, and the
 * list of price-group discounts that belong to it.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class DiscountMatrix : DataObject
    {
        /// <summary>
        /// Starts as an empty list on a fresh object; unlike the scalar properties it is an
        /// ordinary auto-property and is not routed through mSet.
        /// </summary>
        public List<DiscountMatrixDiscount> DiscountMatrixDiscounts { get; set; } = new List<DiscountMatrixDiscount>();
        public int DiscountMatrixType { get => mL("DiscountMatrixType"); set => mSet("DiscountMatrixType", value); }
        public bool InActive { get => mB("InActive"); set => mSet("InActive", value); }
        public string MainMatrixDesc { get => mS("MainMatrixDesc"); set => mSet("MainMatrixDesc", value); }
        public int MainMatrixID { get => mL("MainMatrixID"); set => mSet("MainMatrixID", value); }
        public bool StartMatrix { get => mB("StartMatrix"); set => mSet("StartMatrix", value); }
        public DateTime ValidFrom { get => mDt("ValidFrom"); set => mSet("ValidFrom", value); }
        public DateTime ValidTo { get => mDt("ValidTo"); set => mSet("ValidTo", value); }
    }
}
