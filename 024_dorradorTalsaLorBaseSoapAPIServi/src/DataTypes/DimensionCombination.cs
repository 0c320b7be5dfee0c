/*
 * Pairs a dimension ID with a dimension value ID, and offers a constructor that assigns both
 * through the property setters rather than bypassing them.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class DimensionCombination : DataObject
    {
        public int DimensionID { get => mL("DimensionID"); set => mSet("DimensionID", value); }
        public int DimensionValueID { get => mL("DimensionValueID"); set => mSet("DimensionValueID", value); }
        public DimensionCombination() { }
        public DimensionCombination(int lDimensionID, int lDimensionValueID) { DimensionID = lDimensionID; DimensionValueID = lDimensionValueID; }
    }
}
