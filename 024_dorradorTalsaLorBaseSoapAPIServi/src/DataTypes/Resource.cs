/*
 * Describes a resource by ID, type ID, description and user initials, with an inactive flag; each
 * value is read and written under a key equal to its property name.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Resource : DataObject
    {
        public bool InActive { get => mB("InActive"); set => mSet("InActive", value); }
        public string ResourceDesc { get => mS("ResourceDesc"); set => mSet("ResourceDesc", value); }
        public int ResourceID { get => mL("ResourceID"); set => mSet("ResourceID", value); }
        public int ResourceTypeID { get => mL("ResourceTypeID"); set => mSet("ResourceTypeID", value); }
        public string UserInitials { get => mS("UserInitials"); set => mSet("UserInitials", value); }
    }
}
