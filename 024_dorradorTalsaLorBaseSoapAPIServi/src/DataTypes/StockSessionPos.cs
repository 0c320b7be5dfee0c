/*
 * One stock movement position: product, variant, quantity and unit, plus a source and a target
 * warehouse, each identified by both an integer ID and a descriptive string. All values are stored
 * through inherited DataObject helpers keyed by property name, and none of them has a Specified
 * flag.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class StockSessionPos : DataObject
    {
        public int MovementType { get => mL("MovementType"); set => mSet("MovementType", value); }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public string ProductNumber { get => mS("ProductNumber"); set => mSet("ProductNumber", value); }
        public decimal Quantity { get => mC("Quantity"); set => mSet("Quantity", value); }
        public string ReferenceInfo { get => mS("ReferenceInfo"); set => mSet("ReferenceInfo", value); }
        /// <summary>
        /// SerialNumbers is a single string field rather than a collection.
        /// </summary>
        public string SerialNumbers { get => mS("SerialNumbers"); set => mSet("SerialNumbers", value); }
        public string SourceWarehouseDesc { get => mS("SourceWarehouseDesc"); set => mSet("SourceWarehouseDesc", value); }
        /// <summary>
        /// Source and target each carry an ID and a description that are set independently; nothing
        /// here keeps the two consistent.
        /// </summary>
        public int SourceWarehouseID { get => mL("SourceWarehouseID"); set => mSet("SourceWarehouseID", value); }
        public string TargetWarehouseDesc { get => mS("TargetWarehouseDesc"); set => mSet("TargetWarehouseDesc", value); }
        public int TargetWarehouseID { get => mL("TargetWarehouseID"); set => mSet("TargetWarehouseID", value); }
        public string Unit { get => mS("Unit"); set => mSet("Unit", value); }
        public string VariantDesc { get => mS("VariantDesc"); set => mSet("VariantDesc", value); }
        public int VariantID { get => mL("VariantID"); set => mSet("VariantID", value); }
    }
}
