/*
 * Models a purchase order header. It holds keyed scalar values for dates, IDs, sums and texts, a
 * list of PurchaseOrderPosition lines, an attribute list, and the Supplier and DeliveryAddress
 * objects. Scalars pass through base accessors keyed by the property name, while the lists,
 * Supplier, DeliveryAddress and every Specified flag are ordinary auto-properties. PriceType is
 * kept as an int under its key and converted to and from wfEnumPriceType on each access. Both
 * lists start empty, while Supplier and DeliveryAddress start null.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class PurchaseOrder : DataObject
    {
        public List<Attribute> Attributes { get; set; } = new List<Attribute>();
        public DateTime BookingDate { get => mDt("BookingDate"); set => mSet("BookingDate", value); }
        /// <summary>
        /// Kept apart from BookingDate: assigning the date leaves this flag unchanged. The other
        /// Specified flags in this class work the same way.
        /// </summary>
        public bool BookingDateSpecified { get; set; }
        public int ContactID { get => mL("ContactID"); set => mSet("ContactID", value); }
        public string CurrUnit { get => mS("CurrUnit"); set => mSet("CurrUnit", value); }
        public int DefaultWarehouse { get => mL("DefaultWarehouse"); set => mSet("DefaultWarehouse", value); }
        /// <summary>
        /// Has no initializer, so it is null on a new order until assigned; Supplier behaves the
        /// same.
        /// </summary>
        public Address DeliveryAddress { get; set; }
        public string DeliveryCondition { get => mS("DeliveryCondition"); set => mSet("DeliveryCondition", value); }
        public DateTime DeliveryDate { get => mDt("DeliveryDate"); set => mSet("DeliveryDate", value); }
        public bool DeliveryDateSpecified { get; set; }
        public int DivisionNr { get => mL("DivisionNr"); set => mSet("DivisionNr", value); }
        public bool IsTest { get => mB("IsTest"); set => mSet("IsTest", value); }
        public string Language { get => mS("Language"); set => mSet("Language", value); }
        public string ManualOrderStateDesc { get => mS("ManualOrderStateDesc"); set => mSet("ManualOrderStateDesc", value); }
        public int ManualOrderStateID { get => mL("ManualOrderStateID"); set => mSet("ManualOrderStateID", value); }
        public string Matchcode { get => mS("Matchcode"); set => mSet("Matchcode", value); }
        public string MemoText { get => mS("MemoText"); set => mSet("MemoText", value); }
        public bool OrderCompleted { get => mB("OrderCompleted"); set => mSet("OrderCompleted", value); }
        /// <summary>
        /// Uses its own key and its own Specified flag, separate from OrderCompleted, so setting
        /// one leaves the other unchanged.
        /// </summary>
        public bool OrderCompleted1 { get => mB("OrderCompleted1"); set => mSet("OrderCompleted1", value); }
        public bool OrderCompleted1Specified { get; set; }
        public bool OrderCompletedSpecified { get; set; }
        public DateTime OrderDate { get => mDt("OrderDate"); set => mSet("OrderDate", value); }
        public bool OrderDateSpecified { get; set; }
        public int OrderID { get => mL("OrderID"); set => mSet("OrderID", value); }
        public string OrderNumber { get => mS("OrderNumber"); set => mSet("OrderNumber", value); }
        /// <summary>
        /// OrderSum and OrderSumGross are stored independently, and nothing here derives one from
        /// the other or from the positions.
        /// </summary>
        public decimal OrderSum { get => mC("OrderSum"); set => mSet("OrderSum", value); }
        public decimal OrderSumGross { get => mC("OrderSumGross"); set => mSet("OrderSumGross", value); }
        public string OrderTypeDesc { get => mS("OrderTypeDesc"); set => mSet("OrderTypeDesc", value); }
        public int OrderTypeID { get => mL("OrderTypeID"); set => mSet("OrderTypeID", value); }
        public string OrderTypeInitials { get => mS("OrderTypeInitials"); set => mSet("OrderTypeInitials", value); }
        public int PaymentConditionID { get => mL("PaymentConditionID"); set => mSet("PaymentConditionID", value); }
        /// <summary>
        /// The setter stores Gross as 0 and Net as -1. The getter casts back without a check, so a
        /// stored 1 comes back as the unnamed value (wfEnumPriceType)1 instead of failing.
        /// </summary>
        public PublicEnums.wfEnumPriceType PriceType { get => (PublicEnums.wfEnumPriceType)mL("PriceType"); set => mSet("PriceType", (int)value); }
        public bool PriceTypeSpecified { get; set; }
        /// <summary>
        /// The positions are not summed here; OrderSum, TaxSum and WeightSum keep whatever values
        /// were assigned.
        /// </summary>
        public List<PurchaseOrderPosition> PurchaseOrderPositions { get; set; } = new List<PurchaseOrderPosition>();
        /// <summary>
        /// Only a stored flag; nothing in this class recalculates positions.
        /// </summary>
        public bool RecalcPos { get => mB("RecalcPos"); set => mSet("RecalcPos", value); }
        public int ReferenceOrderID { get => mL("ReferenceOrderID"); set => mSet("ReferenceOrderID", value); }
        public string ReferenceOrderNumber { get => mS("ReferenceOrderNumber"); set => mSet("ReferenceOrderNumber", value); }
        public string ReferenceSign { get => mS("ReferenceSign"); set => mSet("ReferenceSign", value); }
        public string ReferenceText { get => mS("ReferenceText"); set => mSet("ReferenceText", value); }
        public string ShipmentCondition { get => mS("ShipmentCondition"); set => mSet("ShipmentCondition", value); }
        public Supplier Supplier { get; set; }
        public decimal TaxSum { get => mC("TaxSum"); set => mSet("TaxSum", value); }
        public string UserInitials { get => mS("UserInitials"); set => mSet("UserInitials", value); }
        public decimal WeightSum { get => mC("WeightSum"); set => mSet("WeightSum", value); }
    }
}
