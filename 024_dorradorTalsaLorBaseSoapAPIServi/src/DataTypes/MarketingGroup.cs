/*
 * Holds a marketing group's name, description and tree string; this type stores the tree value as
 * given and does not parse it.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class MarketingGroup : DataObject
    {
        public string MarketingGroupDesc { get => mS("MarketingGroupDesc"); set => mSet("MarketingGroupDesc", value); }
        public string MarketingGroupName { get => mS("MarketingGroupName"); set => mSet("MarketingGroupName", value); }
        public string MarketingGroupTree { get => mS("MarketingGroupTree"); set => mSet("MarketingGroupTree", value); }
    }
}
