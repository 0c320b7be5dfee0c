/*
 * Describes a charge, which ties a ProductID and DimensionID to a number, a name, texts, a
 * delivery lock and three dates. Strings, ints, the bool and the DateTimes each go through their
 * matching typed accessor into the inherited oDyn under the property name. No property here has a
 * ...Specified flag, so all of them are serialized with whatever value they hold.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Charge : DataObject
    {
        public string ChargeDescription { get => mS("ChargeDescription"); set => mSet("ChargeDescription", value); }
        public int ChargeID { get => mL("ChargeID"); set => mSet("ChargeID", value); }
        public string ChargeMemo { get => mS("ChargeMemo"); set => mSet("ChargeMemo", value); }
        public string ChargeName { get => mS("ChargeName"); set => mSet("ChargeName", value); }
        public string ChargeNumber { get => mS("ChargeNumber"); set => mSet("ChargeNumber", value); }
        /// <summary>
        /// The three DateTime values are value types, so an unset date still yields a date when
        /// read and is still written out.
        /// </summary>
        public DateTime CreationDate { get => mDt("CreationDate"); set => mSet("CreationDate", value); }
        /// <summary>
        /// DeliveryLock and DeliveryLockText are stored as separate entries; setting one does not
        /// change the other.
        /// </summary>
        public bool DeliveryLock { get => mB("DeliveryLock"); set => mSet("DeliveryLock", value); }
        public string DeliveryLockText { get => mS("DeliveryLockText"); set => mSet("DeliveryLockText", value); }
        public int DimensionID { get => mL("DimensionID"); set => mSet("DimensionID", value); }
        public DateTime ExpirationDate { get => mDt("ExpirationDate"); set => mSet("ExpirationDate", value); }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public DateTime ProductionDate { get => mDt("ProductionDate"); set => mSet("ProductionDate", value); }
    }
}
