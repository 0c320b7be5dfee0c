/*
 * Assigns an address, given by AddressID, to a marketing group named by a string.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class MarketingGroupMember : DataObject
    {
        public int AddressID { get => mL("AddressID"); set => mSet("AddressID", value); }
        public string MarketingGroup { get => mS("MarketingGroup"); set => mSet("MarketingGroup", value); }
    }
}
