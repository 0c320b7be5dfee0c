/*
 * Links a component product number to a position product number with a decimal quantity, naming
 * both products by number strings rather than by IDs.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class FastComponentPos : DataObject
    {
        public string ComponentPosProductNumber { get => mS("ComponentPosProductNumber"); set => mSet("ComponentPosProductNumber", value); }
        public string ComponentProductNumber { get => mS("ComponentProductNumber"); set => mSet("ComponentProductNumber", value); }
        public decimal Quantity { get => mC("Quantity"); set => mSet("Quantity", value); }
    }
}
