/*
 * An inventory header with an ID, a description and a flag for adding position quantities; its
 * positions are kept in a list that starts empty.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Inventory : DataObject
    {
        public bool AddPositionQuantities { get => mB("AddPositionQuantities"); set => mSet("AddPositionQuantities", value); }
        public string InventoryDesc { get => mS("InventoryDesc"); set => mSet("InventoryDesc", value); }
        public int InventoryID { get => mL("InventoryID"); set => mSet("InventoryID", value); }
        public List<InventoryPos> InventoryPositions { get; set; } = new List<InventoryPos>();
    }
}
