/*
 * A filter for group members; AddressIDSpecified is a separate auto-property that setting
 * AddressID does not change, and MarketingGroup has no flag at all.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class MarketingGroupMemberCondition : DataObject
    {
        public int AddressID { get => mL("AddressID"); set => mSet("AddressID", value); }
        public bool AddressIDSpecified { get; set; }
        public string MarketingGroup { get => mS("MarketingGroup"); set => mSet("MarketingGroup", value); }
    }
}
