/*
 * Unit entry with UnitName and UnitDesc strings, both stored through inherited keyed accessors.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Unit : DataObject
    {
        public string UnitDesc { get => mS("UnitDesc"); set => mSet("UnitDesc", value); }
        public string UnitName { get => mS("UnitName"); set => mSet("UnitName", value); }
    }
}
