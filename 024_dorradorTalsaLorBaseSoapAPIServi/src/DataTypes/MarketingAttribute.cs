/*
 * Names a marketing attribute together with its description and an inactive flag, all kept through
 * DataObject's string-keyed accessors.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class MarketingAttribute : DataObject
    {
        public string AttributeDesc { get => mS("AttributeDesc"); set => mSet("AttributeDesc", value); }
        public string AttributeName { get => mS("AttributeName"); set => mSet("AttributeName", value); }
        public bool InActive { get => mB("InActive"); set => mSet("InActive", value); }
    }
}
