/*
 * Groups a time type ID with the activities and entities linked to it; both lists start empty
 * rather than null.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class HiringTimeType : DataObject
    {
        public List<HiringTimeTypeActivity> HiringTimeTypeActivities { get; set; } = new List<HiringTimeTypeActivity>();
        public List<HiringTimeTypeEntity> HiringTimeTypeEntities { get; set; } = new List<HiringTimeTypeEntity>();
        public int TimeTypeID { get => mL("TimeTypeID"); set => mSet("TimeTypeID", value); }
    }
}
