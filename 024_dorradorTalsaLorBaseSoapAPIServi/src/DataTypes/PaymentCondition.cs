/*
 * Describes a payment condition by its ID and description, with a webshop-default flag and an
 * inactive flag.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class PaymentCondition : DataObject
    {
        public string ConditionDesc { get => mS("ConditionDesc"); set => mSet("ConditionDesc", value); }
        public int ConditionID { get => mL("ConditionID"); set => mSet("ConditionID", value); }
        public bool InActive { get => mB("InActive"); set => mSet("InActive", value); }
        public bool WebshopDefault { get => mB("WebshopDefault"); set => mSet("WebshopDefault", value); }
        public PaymentCondition() { }
        /// <summary>
        /// Assigns all four values through the setters in the order ID, description, webshop
        /// default, inactive; the two trailing bools are easy to swap because both are plain bool.
        /// </summary>
        public PaymentCondition(int lConditionID, string sConditionDesc, bool bWebshopDefault, bool bInActive) { ConditionID = lConditionID; ConditionDesc = sConditionDesc; WebshopDefault = bWebshopDefault; InActive = bInActive; }
    }
}
