/*
 * Describes a coupon with its value, currency, minimum position sum, validity dates and modes. The
 * scalar values live in the inherited oDyn under their property names, and the issued numbers sit
 * in a separate list of CouponNumber objects.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Coupon : DataObject
    {
        public int CalcMode { get => mL("CalcMode"); set => mSet("CalcMode", value); }
        public string CouponDesc { get => mS("CouponDesc"); set => mSet("CouponDesc", value); }
        public int CouponID { get => mL("CouponID"); set => mSet("CouponID", value); }
        /// <summary>
        /// Starts as an empty list outside oDyn.
        /// </summary>
        public List<CouponNumber> CouponNumbers { get; set; } = new List<CouponNumber>();
        /// <summary>
        /// CouponValue and MinPosSum use the decimal accessor, while CalcMode, MultiUse and
        /// PriceType use the int one.
        /// </summary>
        public decimal CouponValue { get => mC("CouponValue"); set => mSet("CouponValue", value); }
        public string CurrUnit { get => mS("CurrUnit"); set => mSet("CurrUnit", value); }
        public bool InActive { get => mB("InActive"); set => mSet("InActive", value); }
        public decimal MinPosSum { get => mC("MinPosSum"); set => mSet("MinPosSum", value); }
        public int MultiUse { get => mL("MultiUse"); set => mSet("MultiUse", value); }
        public int PriceType { get => mL("PriceType"); set => mSet("PriceType", value); }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        /// <summary>
        /// ValidFrom and ValidTo are separate DateTime entries, and no check here keeps ValidFrom
        /// before ValidTo.
        /// </summary>
        public DateTime ValidFrom { get => mDt("ValidFrom"); set => mSet("ValidFrom", value); }
        public DateTime ValidTo { get => mDt("ValidTo"); set => mSet("ValidTo", value); }
    }
}
