/*
 * A filter for time entries in which each ID, and each end of the WorkingDateFrom to WorkingDateTo
 * range, has a companion Specified flag.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class HiringTimeCondition : DataObject
    {
        public int ActivityID { get => mL("ActivityID"); set => mSet("ActivityID", value); }
        /// <summary>
        /// Every Specified flag here is a plain auto-property that defaults to false, and setting
        /// the matching value through its setter leaves the flag untouched, so a caller has to set
        /// both the value and its flag.
        /// </summary>
        public bool ActivityIDSpecified { get; set; }
        public int EntityID { get => mL("EntityID"); set => mSet("EntityID", value); }
        public bool EntityIDSpecified { get; set; }
        public int RecordID { get => mL("RecordID"); set => mSet("RecordID", value); }
        public bool RecordIDSpecified { get; set; }
        public int ResourceID { get => mL("ResourceID"); set => mSet("ResourceID", value); }
        public bool ResourceIDSpecified { get; set; }
        public int TimeTypeID { get => mL("TimeTypeID"); set => mSet("TimeTypeID", value); }
        public bool TimeTypeIDSpecified { get; set; }
        public DateTime WorkingDateFrom { get => mDt("WorkingDateFrom"); set => mSet("WorkingDateFrom", value); }
        public bool WorkingDateFromSpecified { get; set; }
        public DateTime WorkingDateTo { get => mDt("WorkingDateTo"); set => mSet("WorkingDateTo", value); }
        public bool WorkingDateToSpecified { get; set; }
    }
}
