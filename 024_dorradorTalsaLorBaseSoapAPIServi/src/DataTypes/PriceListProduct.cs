/*
 * Describes a product price in a price list, identified by product, variant, price ID and price
 * list, with a quantity and a price. Each value property has a companion Specified flag, which is
 * a plain auto-property and is not stored through mSet.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class PriceListProduct : DataObject
    {
        public decimal Price { get => mC("Price"); set => mSet("Price", value); }
        public int PriceID { get => mL("PriceID"); set => mSet("PriceID", value); }
        /// <summary>
        /// Setting PriceID does not touch this flag, and setting the flag does not change PriceID,
        /// so callers keep the two in step themselves.
        /// </summary>
        public bool PriceIDSpecified { get; set; }
        public int PriceListID { get => mL("PriceListID"); set => mSet("PriceListID", value); }
        public bool PriceSpecified { get; set; }
        public bool PricelistIDSpecified { get; set; }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public bool ProductIDSpecified { get; set; }
        public decimal Quantity { get => mC("Quantity"); set => mSet("Quantity", value); }
        public bool QuantitySpecified { get; set; }
        public int VariantID { get => mL("VariantID"); set => mSet("VariantID", value); }
        public bool VariantIDSpecified { get; set; }
    }
}
