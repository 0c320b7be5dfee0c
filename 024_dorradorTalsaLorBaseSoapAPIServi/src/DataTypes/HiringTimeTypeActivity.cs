/*
 * Pairs an activity ID with an entry ID, as one element of a time type's activity list.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class HiringTimeTypeActivity : DataObject
    {
        public int ActivityID { get => mL("ActivityID"); set => mSet("ActivityID", value); }
        public int EntryID { get => mL("EntryID"); set => mSet("EntryID", value); }
    }
}
