using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    /// <summary>
    /// Holds a contact title's name and description as two string entries in the inherited oDyn.
    /// </summary>
    public class ContactTitle : DataObject
    {
        public string ContactTitleDesc { get => mS("ContactTitleDesc"); set => mSet("ContactTitleDesc", value); }
        public string ContactTitleName { get => mS("ContactTitleName"); set => mSet("ContactTitleName", value); }
    }
}
