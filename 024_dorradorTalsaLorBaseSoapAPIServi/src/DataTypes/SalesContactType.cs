/*
 * Lookup entry for a contact type, holding TypeID, TypeDesc and Inactive, each stored under its
 * own property name.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class SalesContactType : DataObject
    {
        public bool Inactive { get => mB("Inactive"); set => mSet("Inactive", value); }
        public string TypeDesc { get => mS("TypeDesc"); set => mSet("TypeDesc", value); }
        public int TypeID { get => mL("TypeID"); set => mSet("TypeID", value); }
    }
}
