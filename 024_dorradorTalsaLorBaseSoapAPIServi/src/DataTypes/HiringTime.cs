/*
 * Describes one time entry: its working date, start and end times, the resource, activity, entity
 * and time type it belongs to, and a list of add-ons.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class HiringTime : DataObject
    {
        public int ActivityID { get => mL("ActivityID"); set => mSet("ActivityID", value); }
        public DateTime EndTime { get => mDt("EndTime"); set => mSet("EndTime", value); }
        /// <summary>
        /// EndTimeSpecified and StartTimeSpecified are plain auto-properties that are not routed
        /// through mSet, so setting EndTime or StartTime leaves them false; callers must set each
        /// flag together with its value.
        /// </summary>
        public bool EndTimeSpecified { get; set; }
        public int EntityID { get => mL("EntityID"); set => mSet("EntityID", value); }
        public string EntryDesc { get => mS("EntryDesc"); set => mSet("EntryDesc", value); }
        public int EntryID { get => mL("EntryID"); set => mSet("EntryID", value); }
        /// <summary>
        /// Starts as an empty list, not null.
        /// </summary>
        public List<HiringTimeAddOn> HiringTimeAddOns { get; set; } = new List<HiringTimeAddOn>();
        public bool IsCalculated { get => mB("IsCalculated"); set => mSet("IsCalculated", value); }
        public int RecordID { get => mL("RecordID"); set => mSet("RecordID", value); }
        public int ResourceID { get => mL("ResourceID"); set => mSet("ResourceID", value); }
        public DateTime StartTime { get => mDt("StartTime"); set => mSet("StartTime", value); }
        public bool StartTimeSpecified { get; set; }
        public int TimeTypeID { get => mL("TimeTypeID"); set => mSet("TimeTypeID", value); }
        public DateTime WorkingDate { get => mDt("WorkingDate"); set => mSet("WorkingDate", value); }
    }
}
