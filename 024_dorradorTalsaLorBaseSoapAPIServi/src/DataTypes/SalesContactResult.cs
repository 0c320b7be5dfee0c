/*
 * Lookup entry for a sales contact result, holding an ID, a description and an Inactive flag, all
 * stored through inherited keyed helpers.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class SalesContactResult : DataObject
    {
        public bool Inactive { get => mB("Inactive"); set => mSet("Inactive", value); }
        public string ResultDesc { get => mS("ResultDesc"); set => mSet("ResultDesc", value); }
        public int ResultID { get => mL("ResultID"); set => mSet("ResultID", value); }
    }
}
