/*
 * Describes one position inside a component list: a quantity with its unit and decimals, a
 * description and a reference key with its version. All properties except the position type are
 * kept in the inherited oDyn.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ComponentPos : DataObject
    {
        public int ComponentPosDecimals { get => mL("ComponentPosDecimals"); set => mSet("ComponentPosDecimals", value); }
        /// <summary>
        /// Unlike the other properties, this one is an auto property, so setting it writes nothing
        /// to oDyn. Its nested enum type has the values 0 and 1.
        /// </summary>
        public ComponentPos.wfEnumComponentPosType ComponentPosType { get; set; }
        public string ComponentPosUnit { get => mS("ComponentPosUnit"); set => mSet("ComponentPosUnit", value); }
        public string DescriptionText { get => mS("DescriptionText"); set => mSet("DescriptionText", value); }
        public decimal Quantity { get => mC("Quantity"); set => mSet("Quantity", value); }
        public bool ReferenceIsFixed { get => mB("ReferenceIsFixed"); set => mSet("ReferenceIsFixed", value); }
        public int ReferenceKeyID { get => mL("ReferenceKeyID"); set => mSet("ReferenceKeyID", value); }
        public int ReferenceKeyVersionID { get => mL("ReferenceKeyVersionID"); set => mSet("ReferenceKeyVersionID", value); }
        public enum wfEnumComponentPosType { Product = 0, ComponentList = 1 }
    }
}
