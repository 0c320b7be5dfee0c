/*
 * One inventory line: the product by ID and number, plus variant, warehouse, quantity, price and
 * serial numbers, with descriptions for the variant and warehouse carried alongside their IDs.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class InventoryPos : DataObject
    {
        public decimal Price { get => mC("Price"); set => mSet("Price", value); }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public string ProductNumber { get => mS("ProductNumber"); set => mSet("ProductNumber", value); }
        public decimal Quantity { get => mC("Quantity"); set => mSet("Quantity", value); }
        /// <summary>
        /// Serial numbers are held as one string, not as a list, and this type does not split them.
        /// </summary>
        public string SerialNumbers { get => mS("SerialNumbers"); set => mSet("SerialNumbers", value); }
        public string VariantDesc { get => mS("VariantDesc"); set => mSet("VariantDesc", value); }
        public int VariantID { get => mL("VariantID"); set => mSet("VariantID", value); }
        public string WarehouseDesc { get => mS("WarehouseDesc"); set => mSet("WarehouseDesc", value); }
        public int WarehouseID { get => mL("WarehouseID"); set => mSet("WarehouseID", value); }
    }
}
