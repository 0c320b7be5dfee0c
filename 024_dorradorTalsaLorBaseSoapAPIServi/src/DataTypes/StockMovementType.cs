/*
 * Lookup entry pairing a stock movement ID with its description, both stored through inherited
 * keyed accessors.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class StockMovementType : DataObject
    {
        public string MovementDesc { get => mS("MovementDesc"); set => mSet("MovementDesc", value); }
        public int MovementID { get => mL("MovementID"); set => mSet("MovementID", value); }
    }
}
