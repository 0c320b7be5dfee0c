/*
 * Describes a discount list header with an ID, a type, a description, an inactive flag and a
 * validity window from ValidFrom to ValidTo.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class DiscountList : DataObject
    {
        public string DiscountListDesc { get => mS("DiscountListDesc"); set => mSet("DiscountListDesc", value); }
        public int DiscountListID { get => mL("DiscountListID"); set => mSet("DiscountListID", value); }
        public int DiscountListType { get => mL("DiscountListType"); set => mSet("DiscountListType", value); }
        /// <summary>
        /// Each getter and setter here passes the same string key as its property name, so renaming
        /// a property means changing both strings together.
        /// </summary>
        public bool InActive { get => mB("InActive"); set => mSet("InActive", value); }
        public DateTime ValidFrom { get => mDt("ValidFrom"); set => mSet("ValidFrom", value); }
        public DateTime ValidTo { get => mDt("ValidTo"); set => mSet("ValidTo", value); }
    }
}
