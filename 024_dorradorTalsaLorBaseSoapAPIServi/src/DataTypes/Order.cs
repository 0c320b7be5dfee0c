/*
 * Represents a full order: header fields, a customer and three addresses, header and footer texts,
 * order type, price settings, totals, and the lists of positions, payments and attributes. Scalar
 * values go through DataObject's string-keyed getters and mSet, using the property name as the
 * key, while the lists and the Customer and Address objects are ordinary auto-properties. Many
 * values have a companion Specified flag held as a separate auto-property, so a caller must set
 * both the value and its flag. The three lists start empty, and the object references start null.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Order : DataObject
    {
        public List<Attribute> Attributes { get; set; } = new List<Attribute>();
        public DateTime BookingDate { get => mDt("BookingDate"); set => mSet("BookingDate", value); }
        /// <summary>
        /// BookingDateSpecified, like every Specified flag in this class, is a plain auto-property,
        /// so assigning BookingDate does not set it.
        /// </summary>
        public bool BookingDateSpecified { get; set; }
        public int CentralTransactorID { get => mL("CentralTransactorID"); set => mSet("CentralTransactorID", value); }
        public string CollectiveInvoiceTypeOrder { get => mS("CollectiveInvoiceTypeOrder"); set => mSet("CollectiveInvoiceTypeOrder", value); }
        public bool CollectiveInvoiceTypeOrderSpecified { get; set; }
        public int ContactID { get => mL("ContactID"); set => mSet("ContactID", value); }
        public bool ContactIDSpecified { get; set; }
        public string CurrUnit { get => mS("CurrUnit"); set => mSet("CurrUnit", value); }
        /// <summary>
        /// Customer and the three Address properties are plain auto-properties that start null, so
        /// code that reads them must check for null before use.
        /// </summary>
        public Customer Customer { get; set; }
        public Address DeliveryAddress { get; set; }
        public string DeliveryCondition { get => mS("DeliveryCondition"); set => mSet("DeliveryCondition", value); }
        public DateTime DeliveryDate { get => mDt("DeliveryDate"); set => mSet("DeliveryDate", value); }
        public bool DeliveryDateSpecified { get; set; }
        public int DivisionNr { get => mL("DivisionNr"); set => mSet("DivisionNr", value); }
        public string FooterText { get => mS("FooterText"); set => mSet("FooterText", value); }
        /// <summary>
        /// Header and footer each keep both an ID and a text; nothing here keeps the two in step,
        /// so setting one leaves the other as it was.
        /// </summary>
        public int FooterTextID { get => mL("FooterTextID"); set => mSet("FooterTextID", value); }
        public string HeaderText { get => mS("HeaderText"); set => mSet("HeaderText", value); }
        public int HeaderTextID { get => mL("HeaderTextID"); set => mSet("HeaderTextID", value); }
        public int InvoiceTo { get => mL("InvoiceTo"); set => mSet("InvoiceTo", value); }
        public bool IsPaymentComplete { get => mB("IsPaymentComplete"); set => mSet("IsPaymentComplete", value); }
        public bool IsTest { get => mB("IsTest"); set => mSet("IsTest", value); }
        public string Language { get => mS("Language"); set => mSet("Language", value); }
        public bool LanguageSpecified { get; set; }
        public string ManualOpenItemNumber { get => mS("ManualOpenItemNumber"); set => mSet("ManualOpenItemNumber", value); }
        public string ManualOrderStateDesc { get => mS("ManualOrderStateDesc"); set => mSet("ManualOrderStateDesc", value); }
        public int ManualOrderStateID { get => mL("ManualOrderStateID"); set => mSet("ManualOrderStateID", value); }
        public string Matchcode { get => mS("Matchcode"); set => mSet("Matchcode", value); }
        public string MemoText { get => mS("MemoText"); set => mSet("MemoText", value); }
        public Address OrderAddress { get; set; }
        public bool OrderCompleted { get => mB("OrderCompleted"); set => mSet("OrderCompleted", value); }
        /// <summary>
        /// OrderCompleted and OrderCompleted1 are independent keys with their own Specified flags,
        /// so setting one does not touch the other.
        /// </summary>
        public bool OrderCompleted1 { get => mB("OrderCompleted1"); set => mSet("OrderCompleted1", value); }
        public bool OrderCompleted1Specified { get; set; }
        public bool OrderCompletedSpecified { get; set; }
        public DateTime OrderDate { get => mDt("OrderDate"); set => mSet("OrderDate", value); }
        public bool OrderDateSpecified { get; set; }
        public int OrderID { get => mL("OrderID"); set => mSet("OrderID", value); }
        public string OrderNumber { get => mS("OrderNumber"); set => mSet("OrderNumber", value); }
        /// <summary>
        /// OrderPayments and OrderPositions start as empty lists and are not routed through mSet.
        /// </summary>
        public List<OrderPayment> OrderPayments { get; set; } = new List<OrderPayment>();
        public string OrderPdfUrl { get => mS("OrderPdfUrl"); set => mSet("OrderPdfUrl", value); }
        public List<OrderPosition> OrderPositions { get; set; } = new List<OrderPosition>();
        /// <summary>
        /// OrderSum, OrderSumGross, TaxSum and WeightSum are stored values; this type does not
        /// compute them from OrderPositions, so adding a position leaves them unchanged.
        /// </summary>
        public decimal OrderSum { get => mC("OrderSum"); set => mSet("OrderSum", value); }
        public decimal OrderSumGross { get => mC("OrderSumGross"); set => mSet("OrderSumGross", value); }
        public string OrderTypeDesc { get => mS("OrderTypeDesc"); set => mSet("OrderTypeDesc", value); }
        public int OrderTypeID { get => mL("OrderTypeID"); set => mSet("OrderTypeID", value); }
        public string OrderTypeInitials { get => mS("OrderTypeInitials"); set => mSet("OrderTypeInitials", value); }
        public bool PartDelivery { get => mB("PartDelivery"); set => mSet("PartDelivery", value); }
        public Address PaymentAddress { get; set; }
        public int PaymentConditionID { get => mL("PaymentConditionID"); set => mSet("PaymentConditionID", value); }
        public int PriceList { get => mL("PriceList"); set => mSet("PriceList", value); }
        /// <summary>
        /// Stored as an int under the key PriceType and cast back on read; because an enum cast
        /// accepts any int, a stored number with no matching wfEnumPriceType member comes back as
        /// that raw value rather than failing.
        /// </summary>
        public PublicEnums.wfEnumPriceType PriceType { get => (PublicEnums.wfEnumPriceType)mL("PriceType"); set => mSet("PriceType", (int)value); }
        public bool PriceTypeSpecified { get; set; }
        public int ProjectID { get => mL("ProjectID"); set => mSet("ProjectID", value); }
        public bool ProjectIDSpecified { get; set; }
        /// <summary>
        /// RecalcPos is only a stored flag, and this type performs no recalculation itself.
        /// </summary>
        public bool RecalcPos { get => mB("RecalcPos"); set => mSet("RecalcPos", value); }
        /// <summary>
        /// ReferenceOrderID and ReferenceOrderNumber are stored separately and are not checked
        /// against each other.
        /// </summary>
        public int ReferenceOrderID { get => mL("ReferenceOrderID"); set => mSet("ReferenceOrderID", value); }
        public string ReferenceOrderNumber { get => mS("ReferenceOrderNumber"); set => mSet("ReferenceOrderNumber", value); }
        public string ReferenceSign { get => mS("ReferenceSign"); set => mSet("ReferenceSign", value); }
        public string ReferenceText { get => mS("ReferenceText"); set => mSet("ReferenceText", value); }
        public string ShipmentCondition { get => mS("ShipmentCondition"); set => mSet("ShipmentCondition", value); }
        public decimal TaxSum { get => mC("TaxSum"); set => mSet("TaxSum", value); }
        public string UserInitials { get => mS("UserInitials"); set => mSet("UserInitials", value); }
        public DateTime ValutaDate { get => mDt("ValutaDate"); set => mSet("ValutaDate", value); }
        public bool ValutaDateSpecified { get; set; }
        public int WarehouseID { get => mL("WarehouseID"); set => mSet("WarehouseID", value); }
        public decimal WeightSum { get => mC("WeightSum"); set => mSet("WeightSum", value); }
    }
}
