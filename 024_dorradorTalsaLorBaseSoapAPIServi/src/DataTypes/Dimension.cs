/*
 * Pairs an int DimensionID with a description in the inherited oDyn. The parameterless constructor
 * stays for XmlSerializer, alongside the two-argument one.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Dimension : DataObject
    {
        public string DimensionDesc { get => mS("DimensionDesc"); set => mSet("DimensionDesc", value); }
        public int DimensionID { get => mL("DimensionID"); set => mSet("DimensionID", value); }
        public Dimension() { }
        public Dimension(int lDimensionID, string sDimensionDesc) { DimensionID = lDimensionID; DimensionDesc = sDimensionDesc; }
    }
}
