/*
 * One payment entry of an order, with a payment ID, condition, sum and default flag; every field
 * except PaymentID has a Specified flag.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class OrderPayment : DataObject
    {
        public bool IsDefault { get => mB("IsDefault"); set => mSet("IsDefault", value); }
        /// <summary>
        /// The Specified flags are separate auto-properties, so setting PaymentSum on its own
        /// leaves PaymentSumSpecified false.
        /// </summary>
        public bool IsDefaultSpecified { get; set; }
        public int PaymentConditionID { get => mL("PaymentConditionID"); set => mSet("PaymentConditionID", value); }
        public bool PaymentConditionIDSpecified { get; set; }
        public int PaymentID { get => mL("PaymentID"); set => mSet("PaymentID", value); }
        public decimal PaymentSum { get => mC("PaymentSum"); set => mSet("PaymentSum", value); }
        public bool PaymentSumSpecified { get; set; }
    }
}
