/*
 * Holds one customer group name as a string entry in the inherited oDyn.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class CustomerGroup : DataObject
    {
        public string CustomerGroupName { get => mS("CustomerGroupName"); set => mSet("CustomerGroupName", value); }
    }
}
