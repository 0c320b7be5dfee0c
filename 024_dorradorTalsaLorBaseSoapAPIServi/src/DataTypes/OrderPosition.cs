/*
 * Represents one order line: product, variant, warehouse, quantity, prices and discounts, texts,
 * position numbering and completion flags, plus attributes and per-variant quantities with serial
 * numbers. Scalars go through DataObject's string-keyed getters and mSet, while the two lists are
 * auto-properties that start empty. Most optional values carry a separate Specified flag that the
 * value setter does not change.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class OrderPosition : DataObject
    {
        public List<Attribute> Attributes { get; set; } = new List<Attribute>();
        public int CouponNumberID { get => mL("CouponNumberID"); set => mSet("CouponNumberID", value); }
        public DateTime DeliveryDate { get => mDt("DeliveryDate"); set => mSet("DeliveryDate", value); }
        public bool DeliveryDateSpecified { get; set; }
        public string Devices { get => mS("Devices"); set => mSet("Devices", value); }
        public bool DevicesSpecified { get; set; }
        /// <summary>
        /// Discount and DiscountS are separate keys, as are Price and PriceS, and this type derives
        /// neither value of a pair from the other.
        /// </summary>
        public decimal Discount { get => mC("Discount"); set => mSet("Discount", value); }
        public decimal DiscountS { get => mC("DiscountS"); set => mSet("DiscountS", value); }
        public bool IsInternalPos { get => mB("IsInternalPos"); set => mSet("IsInternalPos", value); }
        public bool IsInternalPosSpecified { get; set; }
        public string Name1 { get => mS("Name1"); set => mSet("Name1", value); }
        public string Name2 { get => mS("Name2"); set => mSet("Name2", value); }
        public int OrderPosID { get => mL("OrderPosID"); set => mSet("OrderPosID", value); }
        /// <summary>
        /// OrderPositionVariantsSpecified is independent of the list, so filling or emptying the
        /// list does not change it; a caller who adds variants must set the flag as well.
        /// </summary>
        public List<OrderPositionVariant> OrderPositionVariants { get; set; } = new List<OrderPositionVariant>();
        public bool OrderPositionVariantsSpecified { get; set; }
        public bool PosCompleted { get => mB("PosCompleted"); set => mSet("PosCompleted", value); }
        /// <summary>
        /// PosCompleted and PosCompleted1 are independent flags, each with its own Specified
        /// companion.
        /// </summary>
        public bool PosCompleted1 { get => mB("PosCompleted1"); set => mSet("PosCompleted1", value); }
        public bool PosCompleted1Specified { get; set; }
        public bool PosCompletedSpecified { get; set; }
        public int PosIndex { get => mL("PosIndex"); set => mSet("PosIndex", value); }
        public bool PosIndexSpecified { get; set; }
        public string PosNumber { get => mS("PosNumber"); set => mSet("PosNumber", value); }
        public bool PosNumberSpecified { get; set; }
        public string PosText { get => mS("PosText"); set => mSet("PosText", value); }
        public int PosType { get => mL("PosType"); set => mSet("PosType", value); }
        public decimal Price { get => mC("Price"); set => mSet("Price", value); }
        public decimal PriceS { get => mC("PriceS"); set => mSet("PriceS", value); }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public string ProductNumber { get => mS("ProductNumber"); set => mSet("ProductNumber", value); }
        /// <summary>
        /// Quantity is stored as given and is not summed from OrderPositionVariants.
        /// </summary>
        public decimal Quantity { get => mC("Quantity"); set => mSet("Quantity", value); }
        /// <summary>
        /// SerialNumbers is a single string here, while each OrderPositionVariant holds its serial
        /// numbers as a list of objects; this type does not keep the two in step.
        /// </summary>
        public string SerialNumbers { get => mS("SerialNumbers"); set => mSet("SerialNumbers", value); }
        public bool SerialNumbersSpecified { get; set; }
        public int TaxKey { get => mL("TaxKey"); set => mSet("TaxKey", value); }
        public bool TaxKeySpecified { get; set; }
        public decimal ValuationPrice { get => mC("ValuationPrice"); set => mSet("ValuationPrice", value); }
        public bool ValuationPriceSpecified { get; set; }
        public int VariantID { get => mL("VariantID"); set => mSet("VariantID", value); }
        public int WarehouseID { get => mL("WarehouseID"); set => mSet("WarehouseID", value); }
    }
}
