/*
 * Holds one value ID plus its list of descriptions; the list starts empty rather than null, so
 * callers can add to it right after construction.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class DimensionValue : DataObject
    {
        public List<DimensionValueDesc> DimensionValueDescs { get; set; } = new List<DimensionValueDesc>();
        public int ValueID { get => mL("ValueID"); set => mSet("ValueID", value); }
        public DimensionValue() { }
        public DimensionValue(int lValueID) { ValueID = lValueID; }
    }
}
