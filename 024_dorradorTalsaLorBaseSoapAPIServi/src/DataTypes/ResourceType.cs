/*
 * Lookup entry pairing a resource type ID with its description, both stored through inherited
 * DataObject accessors keyed by the property name.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResourceType : DataObject
    {
        public string ResourceTypeDesc { get => mS("ResourceTypeDesc"); set => mSet("ResourceTypeDesc", value); }
        public int ResourceTypeID { get => mL("ResourceTypeID"); set => mSet("ResourceTypeID", value); }
    }
}
