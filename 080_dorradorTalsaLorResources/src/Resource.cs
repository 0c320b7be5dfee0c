using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Resources
{
    /// <summary>
    /// A resource (user, room, machine: tdResources) with its time model: tdTimeModelEntries rows are
    /// weekly times (IsDay = day of week 0–6) or dated ones (IsDay = -1, IsDate), Available or not.
    /// </summary>
    public class Resource
    {
        private List<DynamicObject> mcolEntries = new List<DynamicObject>();
        public int lResourceID { get; private set; }
        public int lTimeModelID { get; private set; }

        /// <summary>Loads the resource and its time model; false when it does not exist.</summary>
        public bool bInit(ClientInfo oClientInfo, ref int lResourceID)
        {
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "ResourceID, TimeModelID", "tdResources", "ResourceID=@ID", new QueryParams().AddParamInt("ID", lResourceID));
            if (oRs.EOF) return false;
            this.lResourceID = lResourceID;
            lTimeModelID = oRs["TimeModelID"].lValue;
            mcolEntries = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "Available, IsDay, IsDate, FromTime, ToTime", "tdTimeModelEntries", "TimeModelID=@TM",
                new QueryParams().AddParamInt("TM", lTimeModelID), "", "FromTime").goDynObjectList();
            return true;
        }

        /// <summary>Seconds the time model offers on the day: its weekly times minus the unavailable times of that weekday or date.</summary>
        public int lGetDayMaxTimeModelTime(DateTime dtDay) => (int)gdGetAvailableSeconds(dtDay.Date, dtDay.Date.AddDays(1));

        /// <summary>Seconds of the interval that lie in available time-model times and outside unavailable ones.</summary>
        public double gdGetAvailableSeconds(DateTime dtFrom, DateTime dtTo)
        {
            double dSeconds = 0;
            for (DateTime dtDay = dtFrom.Date; dtDay < dtTo; dtDay = dtDay.AddDays(1))
            {
                foreach (var oEntry in mcolEntries)
                {
                    bool bDay = oEntry.get_lProp("IsDay", -1) == (int)dtDay.DayOfWeek;
                    bool bDate = oEntry.get_lProp("IsDay", -1) == -1 && oEntry.get_dtProp("IsDate").Date == dtDay;
                    if (!bDay && !bDate) continue;
                    double dOverlap = mdOverlap(dtDay + oEntry.get_dtProp("FromTime").TimeOfDay, mdtEnd(dtDay, oEntry), dtFrom, dtTo);
                    dSeconds += oEntry.get_bProp("Available") ? (bDay ? dOverlap : 0) : -dOverlap;
                }
            }
            return Math.Max(dSeconds, 0);
        }

        // An entry ending at 00:00 runs to the end of the day.
        private static DateTime mdtEnd(DateTime dtDay, DynamicObject oEntry)
        {
            TimeSpan oTo = oEntry.get_dtProp("ToTime").TimeOfDay;
            return dtDay + (oTo == TimeSpan.Zero ? TimeSpan.FromDays(1) : oTo);
        }

        private static double mdOverlap(DateTime dtFrom1, DateTime dtTo1, DateTime dtFrom2, DateTime dtTo2)
        {
            DateTime dtFrom = dtFrom1 > dtFrom2 ? dtFrom1 : dtFrom2, dtTo = dtTo1 < dtTo2 ? dtTo1 : dtTo2;
            return dtTo > dtFrom ? (dtTo - dtFrom).TotalSeconds : 0;
        }
    }
}
