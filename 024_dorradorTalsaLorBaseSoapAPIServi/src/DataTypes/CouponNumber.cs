/*
 * Describes one issued coupon number, with its address, a used flag, a use date and its own ID,
 * all stored in the inherited oDyn.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class CouponNumber : DataObject
    {
        public int AddressID { get => mL("AddressID"); set => mSet("AddressID", value); }
        public string CouponNr { get => mS("CouponNr"); set => mSet("CouponNr", value); }
        public bool CouponUsed { get => mB("CouponUsed"); set => mSet("CouponUsed", value); }
        public int NumberID { get => mL("NumberID"); set => mSet("NumberID", value); }
        public DateTime UseDate { get => mDt("UseDate"); set => mSet("UseDate", value); }
    }
}
