/*
 * Filter for querying suppliers by address group, supplier group and number, with a nested
 * AddressCondition that starts null and no Specified flags.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class SupplierCondition : DataObject
    {
        public AddressCondition AddressCondition { get; set; }
        public string AddressGroup { get => mS("AddressGroup"); set => mSet("AddressGroup", value); }
        public string SupplierGroup { get => mS("SupplierGroup"); set => mSet("SupplierGroup", value); }
        public string SupplierNumber { get => mS("SupplierNumber"); set => mSet("SupplierNumber", value); }
    }
}
