/*
 * Holds one product linked to another as a SOAP data type. Each of its six properties reads and
 * writes an entry in the inherited oDyn store under its own name. Quantity uses the decimal
 * accessor, and the IDs and RelationType use the int one.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class AdditionalProduct : DataObject
    {
        public string AdditionalInformation { get => mS("AdditionalInformation"); set => mSet("AdditionalInformation", value); }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public string ProductNumber { get => mS("ProductNumber"); set => mSet("ProductNumber", value); }
        public decimal Quantity { get => mC("Quantity"); set => mSet("Quantity", value); }
        public int RelationType { get => mL("RelationType"); set => mSet("RelationType", value); }
        public string Unit { get => mS("Unit"); set => mSet("Unit", value); }
    }
}
