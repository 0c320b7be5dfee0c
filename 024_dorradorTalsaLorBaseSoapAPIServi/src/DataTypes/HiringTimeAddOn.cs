/*
 * One add-on of a time entry, tied to it by EntryID, carrying an amount and a new price.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class HiringTimeAddOn : DataObject
    {
        public string AddonDesc { get => mS("AddonDesc"); set => mSet("AddonDesc", value); }
        public int AddonID { get => mL("AddonID"); set => mSet("AddonID", value); }
        public decimal Amount { get => mC("Amount"); set => mSet("Amount", value); }
        /// <summary>
        /// AmountSpecified and PriceNewSpecified are separate auto-properties; assigning Amount or
        /// PriceNew does not set them.
        /// </summary>
        public bool AmountSpecified { get; set; }
        public int EntryID { get => mL("EntryID"); set => mSet("EntryID", value); }
        public decimal PriceNew { get => mC("PriceNew"); set => mSet("PriceNew", value); }
        public bool PriceNewSpecified { get; set; }
    }
}
