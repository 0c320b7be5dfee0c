/*
 * Filter values for a charge query, stored in oDyn. ChargeID, ExpirationDate and ProductID carry
 * ...Specified flags, while ChargeName and ChargeNumber do not.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ChargeCondition : DataObject
    {
        public int ChargeID { get => mL("ChargeID"); set => mSet("ChargeID", value); }
        /// <summary>
        /// Must be set to true next to ChargeID for the ID to appear in the XML; assigning ChargeID
        /// alone leaves it out.
        /// </summary>
        public bool ChargeIDSpecified { get; set; }
        public string ChargeName { get => mS("ChargeName"); set => mSet("ChargeName", value); }
        public string ChargeNumber { get => mS("ChargeNumber"); set => mSet("ChargeNumber", value); }
        public DateTime ExpirationDate { get => mDt("ExpirationDate"); set => mSet("ExpirationDate", value); }
        public bool ExpirationDateSpecified { get; set; }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public bool ProductIDSpecified { get; set; }
    }
}
