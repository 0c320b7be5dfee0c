/*
 * Holds an address group's name, description and tree value, each kept as a string entry in the
 * inherited oDyn under its own property name.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class AddressGroup : DataObject
    {
        public string AddressGroupDesc { get => mS("AddressGroupDesc"); set => mSet("AddressGroupDesc", value); }
        public string AddressGroupName { get => mS("AddressGroupName"); set => mSet("AddressGroupName", value); }
        public string AddressGroupTree { get => mS("AddressGroupTree"); set => mSet("AddressGroupTree", value); }
    }
}
