/*
 * Describes a product state by its ID and description, together with five lock flags. Four of the
 * flags have a description text of their own, but WebPortalLock has none. Every value is read and
 * written under a key equal to its property name.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductState : DataObject
    {
        public bool PPSLock { get => mB("PPSLock"); set => mSet("PPSLock", value); }
        public string PPSLockDesc { get => mS("PPSLockDesc"); set => mSet("PPSLockDesc", value); }
        public bool PurchaseOrderLock { get => mB("PurchaseOrderLock"); set => mSet("PurchaseOrderLock", value); }
        public string PurchaseOrderLockDesc { get => mS("PurchaseOrderLockDesc"); set => mSet("PurchaseOrderLockDesc", value); }
        public bool SalesDeliveryLock { get => mB("SalesDeliveryLock"); set => mSet("SalesDeliveryLock", value); }
        public string SalesDeliveryLockDesc { get => mS("SalesDeliveryLockDesc"); set => mSet("SalesDeliveryLockDesc", value); }
        public bool SalesOrderLock { get => mB("SalesOrderLock"); set => mSet("SalesOrderLock", value); }
        public string SalesOrderLockDesc { get => mS("SalesOrderLockDesc"); set => mSet("SalesOrderLockDesc", value); }
        public string StateDesc { get => mS("StateDesc"); set => mSet("StateDesc", value); }
        public int StateID { get => mL("StateID"); set => mSet("StateID", value); }
        /// <summary>
        /// The only lock flag without a matching description property.
        /// </summary>
        public bool WebPortalLock { get => mB("WebPortalLock"); set => mSet("WebPortalLock", value); }
    }
}
