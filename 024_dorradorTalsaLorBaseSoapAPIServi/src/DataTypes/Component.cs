/*
 * Describes a component list for a product, with IDs, units, texts, a status and its positions.
 * The scalar values live in the inherited oDyn, and the positions sit in a separate list of
 * ComponentPos objects.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Component : DataObject
    {
        public bool AppendComponentPos { get => mB("AppendComponentPos"); set => mSet("AppendComponentPos", value); }
        public string BaseUnit { get => mS("BaseUnit"); set => mSet("BaseUnit", value); }
        public int ComponentID { get => mL("ComponentID"); set => mSet("ComponentID", value); }
        public string ComponentNumber { get => mS("ComponentNumber"); set => mSet("ComponentNumber", value); }
        /// <summary>
        /// Starts as an empty list held outside oDyn, so the positions are not part of what mSet
        /// stores.
        /// </summary>
        public List<ComponentPos> ComponentPositions { get; set; } = new List<ComponentPos>();
        public string ComponentUnit { get => mS("ComponentUnit"); set => mSet("ComponentUnit", value); }
        public string DescriptionText { get => mS("DescriptionText"); set => mSet("DescriptionText", value); }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public int Status { get => mL("Status"); set => mSet("Status", value); }
        public int VersionID { get => mL("VersionID"); set => mSet("VersionID", value); }
        /// <summary>
        /// Status is stored as a plain int; this nested enum's values 0 to 2 can be cast to and
        /// from it, but nothing here ties the two together.
        /// </summary>
        public enum wfEnumComponentState { Open = 0, Released = 1, Locked = 2 }
    }
}
