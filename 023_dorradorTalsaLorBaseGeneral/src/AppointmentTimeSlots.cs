using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using static dorrador.Sys.Data.DataMethods;
using static dorrador.Sys.Data.Extensions;
using static dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.General
{
    public class TimeSlot
    {
        public TimeSlot(DateTime dtDateFrom, DateTime dtDateTo)
        {
            this.dtDateFrom = dtDateFrom;
            this.dtDateTo = dtDateTo;
        }

        internal TimeSlot(DateTime dtDateFrom, DateTime dtDateTo, int lResourceID)
        {
            this.dtDateFrom = dtDateFrom;
            this.dtDateTo = dtDateTo;
            this.lResourceID = lResourceID;
        }

        public DateTime dtDateFrom { get; set; }
        public DateTime dtDateTo { get; set; }
        public int lResourceID { get; internal set; }

    }

    /// <summary>
    /// Helper class for calculating free timeslots based on given timeslots.
    /// The calculation depends on Resource, Timemodels (if exists) and Reservations.
    /// </summary>
    public class AppointmentTimeSlots
    {
        public ClientInfo oClientInfo { get; }
        public bool bCalculated { get; private set; } = false;
        public List<TimeSlot> oFreeTimeSlots { get; private set; }


        #region Inputs (can be changed before calculation)

        public int lShiftMinutes { get; set; }
        public bool bRoundStartTimeUpToShiftMinute { get; set; } = false;

        #endregion
        #region Errors

        public bool bHasError
        {
            get
            {
                // Before the first calculation the list is null, so no error is reported.
                return oErrorReasons != null ? oErrorReasons.Count > 0 : false;
            }
        }
        public List<string> oErrorReasons { get; private set; }
        #endregion

        #region Properties

        public List<int> listResourceIDs { get; set; }
        public int lDuration { get; set; }
        public int lDurationBefore { get; set; }
        public int lDurationAfter { get; set; }
        public int lFirstProposalDelay { get; set; }
        public int lTimeModelID { get; set; }
        public List<TimeSlot> oPossibleSlots { get; private set; }
        private Dictionary<int, int> dictResourceTimemodels { get; set; }
        private Dictionary<int,List<DynamicObject>> dictTimemodelentries { get; set; }
        private Dictionary<int, List<DynamicObject>> dictResourcePlanningEntries { get; set; }

        #endregion

        /// <summary>
        /// Initializes helper class with ClientInfo, TimeSlot Input, Resource-ID, Duration of the appointment, And Shiftminutes (Is necessary for calculating endtime of the timeslot)
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oPossibleSlots">List of possible timeslots. For example: If Timeslots are Monday(01.11.) 8:00 - 16:00 and Tuesday(02.11.) 8:00 - 16:00 the list has to contain two TimeSlots and lShiftMinutes has to be 15:
        /// First timeslot must be 01.11. 8:00 - 16:00 and second 02.11. 8:00 - 16:00</param>
        /// <param name="lResourceID"></param>
        /// <param name="lDuration">Required duration of the appointment in minutes</param>
        /// <param name="lShiftMinutes"></param>
        public AppointmentTimeSlots(ClientInfo oClientInfo, List<TimeSlot> oPossibleSlots, int lResourceID, int lDuration, int lShiftMinutes)
        {
            this.oClientInfo = oClientInfo;
            this.lShiftMinutes = lShiftMinutes;
            this.lDuration = lDuration;
            this.oPossibleSlots = oPossibleSlots;
            listResourceIDs = new List<int>();
            listResourceIDs.Add(lResourceID);
        }

        /// <summary>
        /// Initializes helper class with ClientInfo, TimeSlot Input, Resource-IDs, Duration of the appointment, And Shiftminutes (Is necessary for calculating endtime of the timeslot)
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oPossibleSlots">List of possible timeslots. For example: If Timeslots are Monday(01.11.) 8:00 - 16:00 and Tuesday(02.11.) 8:00 - 16:00 the list has to contain two TimeSlots and lShiftMinutes has to be 15:
        /// First timeslot must be 01.11. 8:00 - 16:00 and second 02.11. 8:00 - 16:00</param>
        /// <param name="listResourceIDs"></param>
        /// <param name="lDuration">Required duration of the appointment in minutes</param>
        /// <param name="lShiftMinutes"></param>
        public AppointmentTimeSlots(ClientInfo oClientInfo, List<TimeSlot> oPossibleSlots, List<int> listResourceIDs, int lDuration, int lShiftMinutes)
        {
            this.oClientInfo = oClientInfo;
            this.lShiftMinutes = lShiftMinutes;
            this.lDuration = lDuration;
            this.oPossibleSlots = oPossibleSlots;
            this.listResourceIDs = listResourceIDs;
        }
        
        /// <summary>
        /// Initializes helper class with ClientInfo, Resource, TimeSlot Input, Duration of the appointment, And Shiftminutes (Is necessary for calculating endtime of the timeslot)
        /// Use this Constructor if you want to use only one TimeSlot FromDate - ToDate
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="dtStart">Start of possible time range</param>
        /// <param name="dtEnd">End of possible time range</param>
        /// <param name="lResourceID"></param>
        /// <param name="lDuration">Required duration of the appointment in minutes</param>
        /// <param name="lShiftMinutes"></param>
        public AppointmentTimeSlots(ClientInfo oClientInfo, DateTime dtStart, DateTime dtEnd, int lResourceID, int lDuration, int lShiftMinutes)
        {
            this.oClientInfo = oClientInfo;
            this.lShiftMinutes = lShiftMinutes;
            this.lDuration = lDuration;
            oPossibleSlots = new List<TimeSlot>();
            oPossibleSlots.Add(new TimeSlot(dtStart, dtEnd));
            listResourceIDs = new List<int>();
            listResourceIDs.Add(lResourceID);
        }
        /// <summary>
        /// Initializes helper class with ClientInfo, Resources, TimeSlot Input, Duration of the appointment, And Shiftminutes (Is necessary for calculating endtime of the timeslot)
        /// Use this Constructor if you want to use only one TimeSlot FromDate - ToDate
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="dtStart">Start of possible time range</param>
        /// <param name="dtEnd">End of possible time range</param>
        /// <param name="listResourceIDs"></param>
        /// <param name="lDuration">Required duration of the appointment in minutes</param>
        /// <param name="lShiftMinutes"></param>
        public AppointmentTimeSlots(ClientInfo oClientInfo, DateTime dtStart, DateTime dtEnd, List<int> listResourceIDs, int lDuration, int lShiftMinutes)
        {
            this.oClientInfo = oClientInfo;
            this.lShiftMinutes = lShiftMinutes;
            this.lDuration = lDuration;
            oPossibleSlots = new List<TimeSlot>();
            oPossibleSlots.Add(new TimeSlot(dtStart, dtEnd));
            this.listResourceIDs = listResourceIDs;
        }

        /// <summary>
        /// Redefine possible slots. Use this if you don't need to create a new instance of AppointmentTimeslots but only want to calculate a new Timeslot list with different possible slots for the same resource
        /// </summary>
        /// <param name="oPossibleSlots"></param>
        public void gSetPossibleSlots(List<TimeSlot> oPossibleSlots)
        {
            this.oPossibleSlots = oPossibleSlots;
            // The booking cache depends on the possible slots' overall range, so it is dropped
            // here; the time model caches do not depend on the slots and are kept.
            dictResourcePlanningEntries = new Dictionary<int, List<DynamicObject>>();
        }

        #region Private methods
        private void ValidateInputs()
        {
            oErrorReasons = new List<string>();
            // All problems are collected, not just the first one. Each message is translated
            // through the client's dictionary.
            if (listResourceIDs == null || listResourceIDs.Count == 0)
                oErrorReasons.Add(Dictionary.gsTranslate(oClientInfo, "Es wurde keine Resource angegeben."));
            if (!(lDuration > 0))
                oErrorReasons.Add(Dictionary.gsTranslate(oClientInfo, "Es wurde keine Dauer angegeben."));
            if (!(lShiftMinutes > 0))
                oErrorReasons.Add(Dictionary.gsTranslate(oClientInfo, "Es wurde keine Zeitversatz angegeben."));
        }

        private int mlGetTimemodelID(int lResourceID)
        {
            if (dictResourceTimemodels == null)
                dictResourceTimemodels = new Dictionary<int, int>();
            // The resource's time model ID is read once and cached; 0 is used when the database
            // gives no value.
            if (!dictResourceTimemodels.ContainsKey(lResourceID))
                dictResourceTimemodels.Add(lResourceID, glGetDBValue(oClientInfo, "TimeModelID", "tdResources", $"ResourceID={lResourceID}", 0, wfEnumDataSources.wfDataSourceClient));
            return dictResourceTimemodels[lResourceID];
        }

        private List<DynamicObject> moGetTimemodelEntries(int lResourceID)
        {
            // A nonzero lTimeModelID overrides each resource's own time model for every resource
            // in the list.
            int lTimemodelID = lTimeModelID != 0 ? lTimeModelID : mlGetTimemodelID(lResourceID);
            if (dictTimemodelentries == null)
                dictTimemodelentries = new Dictionary<int, List<DynamicObject>>();

            // Entries are cached per time model ID, so resources sharing a model cause a single
            // query. Entries come back ordered by FromTime.
            if (!dictTimemodelentries.ContainsKey(lTimemodelID))
                dictTimemodelentries.Add(lTimemodelID, grsGetDBRecordset(oClientInfo, "Available,IsDay,FromTime,ToTime,IsDate", "tdTimeModelEntries", $"TimeModelID={lTimemodelID}", string.Empty, "FromTime", wfEnumDataSources.wfDataSourceClient).goDynObjectList());
            return dictTimemodelentries[lTimemodelID];
        }

        private List<DynamicObject> moGetResourcePlannings(DateTime dtFrom, DateTime dtTo, int lResourceID)
        {
            if (dictResourcePlanningEntries == null)
                dictResourcePlanningEntries = new Dictionary<int, List<DynamicObject>>();
            if (!dictResourcePlanningEntries.ContainsKey(lResourceID))
            {
                // Bookings are cached per resource only, using the range of the first call. Later
                // calls for the same resource reuse that list even with a different range, which
                // is why gSetPossibleSlots resets this cache.
                dictResourcePlanningEntries.Add(lResourceID, grsGetDBRecordset(oClientInfo, "FromTime AS 'StartTime' , ToTime AS 'EndTime'", "tdResourcePlanningAllocation", $"ResourceID={lResourceID} AND FromTime >= {dtFrom.gs2Sql(true)} AND ToTime <= {dtTo.gs2Sql(true)}", "", "", wfEnumDataSources.wfDataSourceClient).goDynObjectList());
            }
            return dictResourcePlanningEntries[lResourceID];
        }

        #endregion

        /// <summary>
        /// Calculates a list of Timeslots with length determined by lDuration. Shift between the free Timeslots determined by lShiftminutes.
        /// For example: lDuration-15min and lShiftMinutes-1h
        /// First possible slot determined by max and min of oPossibleSlots
        /// Timeslot 1 - Starttime: 9:00 Endtime: 9:15
        /// Timeslot 2 - Starttime: 10:00 Endtime: 10:15
        /// Timeslot 3 - Starttime: 11:00 Endtime: 11:15
        /// etc.
        /// </summary>
        /// <returns></returns>
        public List<TimeSlot> bCalculateSlots()
        {
            oFreeTimeSlots = new List<TimeSlot>();
            ValidateInputs();
            if (bHasError)
                return oFreeTimeSlots;

            List<DynamicObject> listTimeModelEntries = null;
            List<DynamicObject> listFreePlanings = null;
            // Temp date time vars
            DateTime dtDateTime;
            DateTime dtToTemp;
            DateTime dtTotalFrom;
            DateTime dtTotalTo;

            // Calculate all Full Steps in the possible time slots. All slots are "rounded" from and to 0:00.
            List<TimeSlot> dataTable = new List<TimeSlot>();
            int lCounter = 0;
            foreach (TimeSlot oTimeSlot in oPossibleSlots)
            {
                DateTime dtStart = oTimeSlot.dtDateFrom;
                DateTime dtEnd = oTimeSlot.dtDateTo;
                bool bFoundEnd = false;
                lCounter = 0;
                while (!bFoundEnd)
                {
                    // Each possible slot is split into one piece per calendar day. The first piece
                    // starts at the slot's own start, with seconds dropped, and each later piece
                    // runs from midnight to the next midnight. The last piece ends at the slot's
                    // end, also with seconds dropped. Example: 01.11. 14:30 to 03.11. 10:00 gives
                    // 01.11. 14:30–02.11. 0:00, 02.11. 0:00–03.11. 0:00 and 03.11. 0:00–10:00.
                    dtDateTime = new DateTime(dtStart.Year, dtStart.Month, dtStart.Day, 0, 0, 0); // Teilt alle Zeitangaben in volle Tage auf
                    DateTime dtFrom = dtDateTime.AddDays(lCounter); // erhöht Start jeden tag
                    if (dtFrom < dtStart) // wenn der zuerst ermittelte start kleiner als der Gesamt-Anfang ist, so wird der dtFrom-wert für den ersten Tag auf genau dem Anfang der dtFrom entsprechen gesetzt.
                        dtFrom = new DateTime(dtStart.Year, dtStart.Month, dtStart.Day, dtStart.Hour, dtStart.Minute, 0);
                    DateTime dtTo = new DateTime(dtFrom.Year, dtFrom.Month, dtFrom.Day, 0, 0, 0).AddDays(1);
                    // The loop stops only once a day's midnight end reaches dtEnd, so a slot whose
                    // end is at or before its start still yields one piece, and that piece is
                    // removed by the duration filter below.
                    if (dtTo >= dtEnd)
                    {
                        dtTo = new DateTime(dtEnd.Year, dtEnd.Month, dtEnd.Day, dtEnd.Hour, dtEnd.Minute, 0);
                        bFoundEnd = true;
                    }
                    dataTable.Add(new TimeSlot(dtFrom, dtTo));
                    lCounter++;
                }
            }
            if (bRoundStartTimeUpToShiftMinute)
            {
                // Go through found timeslots. Round up start time.
                // Attention: Changing start-time can lead to errors if rounded up-time lies in the next day.
                foreach (TimeSlot ts in dataTable.FindAll(x => x.dtDateFrom.Minute % this.lShiftMinutes > 0))
                {
                    // example: 8:54 => Poss Minutes: (0, 15, 30(mod(30, 15) = 0 ==> no Rest after Divison), 45) :=> Adding Minutes
                    ts.dtDateFrom = ts.dtDateFrom.AddMinutes(this.lShiftMinutes - (ts.dtDateFrom.Minute % this.lShiftMinutes));
                }
            }
            // Removing not long enough timeslots
            dataTable = dataTable.FindAll(x => new TimeSpan(x.dtDateTo.Ticks - x.dtDateFrom.Ticks).TotalMinutes >= this.lDuration);

            // Go through all timeslots. All timeslots have full days as start/end possibilities -> all possible intervals timeslot possibilities ar calculated
            List<TimeSlot> listPossible = new List<TimeSlot>();
            foreach (TimeSlot row in dataTable)
            {
                TimeSpan dtTimespan = new TimeSpan(row.dtDateTo.Ticks - row.dtDateFrom.Ticks);
                // lCount is the number of whole shift steps in the piece. The break below ends the
                // loop once an appointment no longer fits, so the extra final value of i rarely
                // produces a slot. Example: 8:00–16:00 with a shift of 15 gives lCount 32; with a
                // duration of 30 the last slot starts at 15:30.
                int lCount = (int)Math.Floor(dtTimespan.TotalMinutes / this.lShiftMinutes);

                for (int i = 0; i <= lCount; i++)
                {
                    dtDateTime = row.dtDateFrom.AddMinutes(i * this.lShiftMinutes);
                    // After the pieces have been rounded, this step changes a start only when the
                    // shift minutes do not divide 60. In that case a start can jump past the
                    // regular step pattern.
                    if (this.bRoundStartTimeUpToShiftMinute)
                    {
                        if (dtDateTime.Minute % this.lShiftMinutes > 0)
                            dtDateTime = dtDateTime.AddMinutes(this.lShiftMinutes - (dtDateTime.Minute % this.lShiftMinutes));
                    }
                    dtToTemp = dtDateTime.AddMinutes(this.lDuration);
                    if (dtToTemp > row.dtDateTo)
                    {
                        break; // End period is passe after going through the timeslot
                    }
                    // Buffer minutes before and after are added only for the availability checks.
                    // The returned slot covers just the appointment itself.
                    dtTotalFrom = dtDateTime.AddMinutes(-this.lDurationBefore);
                    dtTotalTo = dtToTemp.AddMinutes(this.lDurationAfter);
                    // Skip if first possible result is not in the required range
                    if (dtTotalFrom < DateTime.Now.AddMinutes(lFirstProposalDelay)) // calculate the first proposal delay
                        continue;
                    // A padded end that falls exactly on midnight of a later day is pulled back
                    // one second, so its TimeOfDay becomes 23:59:59 instead of 00:00 and the time
                    // model checks below can still match an entry ending at the end of the day.
                    // Because DayOfYear is compared, a range crossing from 31 Dec into 1 Jan is
                    // not treated this way.
                    if (dtTotalTo.DayOfYear > dtTotalFrom.DayOfYear && dtTotalTo.Hour == 0 && dtTotalTo.Minute == 0 && dtTotalTo.Second == 0)
                        dtTotalTo = dtTotalTo.AddSeconds(-1);
                    int lResFree = 0;
                    // Iterate through all resources in list
                    foreach (int currentLoopResID in this.listResourceIDs)
                    {
                        if (lResFree > 0)
                            // If resource is available, break
                            break;
                        // Get timemodelentries Dataset if exists
                        listTimeModelEntries = moGetTimemodelEntries(currentLoopResID);

                        // Timemodelchecks begin
                        // Timemodels work as following: If Timemodels are empty, resource is available everytime
                        // If date is unavailable, whole day is marked as unavailable

                        if (listTimeModelEntries != null)
                        {
                            // Resource has Timemodel
                            if (listTimeModelEntries.Exists(x => x.get_bProp("Available") && x.get_lProp("IsDay") > -1 && x.get_lProp("IsDay") == (int)dtTotalFrom.DayOfWeek &&
                                dtTotalFrom.TimeOfDay >= x.get_dtProp("FromTime").TimeOfDay && dtTotalTo.TimeOfDay <= x.get_dtProp("ToTime").TimeOfDay &&
                                dtTotalFrom.TimeOfDay < x.get_dtProp("ToTime").TimeOfDay))
                            {
                                // Propose timeslot only if ResID is free
                                // Resource has a timemodel for the matching weekday and is available => is included in continued calculations

                                // Try next resource if timemodel contains date => is unavailable on this day
                                if (listTimeModelEntries.Exists(x => !x.get_bProp("Available") && ((x.get_lProp("IsDay") > -1 && x.get_lProp("IsDay") == (int)dtTotalFrom.DayOfWeek) ||
                                (x.get_lProp("IsDay") == -1 && x.get_dtProp("IsDate").Date == dtTotalFrom.Date)) && ((dtTotalTo.TimeOfDay > x.get_dtProp("FromTime").TimeOfDay && dtTotalTo.TimeOfDay <= x.get_dtProp("ToTime").TimeOfDay) ||
                                (dtTotalFrom.TimeOfDay >= x.get_dtProp("FromTime").TimeOfDay && dtTotalFrom.TimeOfDay < x.get_dtProp("ToTime").TimeOfDay) || (dtTotalFrom.TimeOfDay < x.get_dtProp("FromTime").TimeOfDay && dtTotalTo.TimeOfDay >= x.get_dtProp("ToTime").TimeOfDay))))
                                    continue;
                            }
                            else
                                // Try next resource if timemodel has no matching weekday then date is unavailable at this date/time. 
                                continue;
                        }

                        // Check if there has been an Planning
                        // Dataset with already reserved times
                        listFreePlanings = moGetResourcePlannings(oPossibleSlots.Min(x => x.dtDateFrom), oPossibleSlots.Max(x => x.dtDateTo), currentLoopResID);
                        // A booking blocks the candidate if the padded range ends inside it,
                        // starts inside it, or encloses it; a booking that ends exactly at the
                        // padded start or starts exactly at the padded end does not block.
                        if (listFreePlanings.Exists(x => (dtTotalTo > x.get_dtProp("StartTime") && dtTotalTo <= x.get_dtProp("EndTime")) || (dtTotalFrom >= x.get_dtProp("StartTime") && dtTotalFrom < x.get_dtProp("EndTime")) || (dtTotalFrom < x.get_dtProp("StartTime") && dtTotalTo >= x.get_dtProp("EndTime"))))
                            continue;
                        lResFree = currentLoopResID;
                    }
                    if (lResFree > 0)
                        listPossible.Add(new TimeSlot(dtDateTime, dtToTemp, lResFree));
                }
            }
            // maintain result
            foreach (TimeSlot oCalculatedTimeSlot in listPossible)
            {
                // When several pieces or steps produce the same start and end, only the first is
                // kept, along with its resource. Results stay in calculation order.
                if (!oFreeTimeSlots.Exists(x => x.dtDateFrom == oCalculatedTimeSlot.dtDateFrom && x.dtDateTo == oCalculatedTimeSlot.dtDateTo))
                {
                    oFreeTimeSlots.Add(oCalculatedTimeSlot);
                }
            }
            
            bCalculated = true;
            return oFreeTimeSlots;
        }
    }
}
