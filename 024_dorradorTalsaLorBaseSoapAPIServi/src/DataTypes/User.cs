/*
 * User entry that holds initials and name as strings through inherited keyed accessors, with no
 * numeric ID.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class User : DataObject
    {
        public string UserInitials { get => mS("UserInitials"); set => mSet("UserInitials", value); }
        public string UserName { get => mS("UserName"); set => mSet("UserName", value); }
    }
}
