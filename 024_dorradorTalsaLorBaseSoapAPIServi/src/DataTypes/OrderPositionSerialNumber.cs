/*
 * Holds one serial number string with its integer IdentGroup, as an element of an order position
 * variant's serial number list.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class OrderPositionSerialNumber : DataObject
    {
        public int IdentGroup { get => mL("IdentGroup"); set => mSet("IdentGroup", value); }
        public string SerialNumber { get => mS("SerialNumber"); set => mSet("SerialNumber", value); }
    }
}
