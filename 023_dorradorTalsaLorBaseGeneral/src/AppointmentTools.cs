/*
 * Builds, checks and removes the repeated occurrences of recurring appointments, which are stored
 * as tsTasks rows linked by a TaskSeriesID. bCheckForSerialAppointments finds open-ended series
 * and loads the newest task of each. If that task is within 180 days of a reference date, it
 * extends the series by 180 days through gbCreateSerialElements. That method walks candidate dates
 * according to the cycle settings of a loaded Appointment. For each date it asks
 * bCheckAppointmentSerialExists whether the day is already taken, and otherwise has
 * glWriteAppointmentSeriesElement save a shifted copy of the source. The static lMaxDays is shared
 * by every call and is reset and then narrowed by each generation run.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Base.General
{
    /// <summary>
    /// Apart from the private instance method msGetTimeFormat, every member is static and takes the
    /// ClientInfo explicitly, so no object of this class has to be created.
    /// </summary>
    public class AppointmentTools
    {
        /// <summary>
        /// Limit used in two ways by the generation loops: as a cap on the iteration counter
        /// (lCntDate == lMaxDays) and as the largest day span from TaskDate. It starts at 1825 * 6
        /// = 10950. gbCreateSerialElements resets it to that value on entry, then lowers it per
        /// cycle: 730 for day cycles, 1825 for week cycles and 3650 for month cycles. The year
        /// cycles keep 10950. Because it is static, its value lives on between calls.
        /// </summary>
        private static int lMaxDays = 1825 * 6;

        /// <summary>
        /// überprüft ob zu wiederholende Termine vorhandenen sind und legt diese im Bedarfsfall an
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <returns></returns>
        public static bool bCheckForSerialAppointments(ClientInfo oClientInfo, DateTime dtDate = new DateTime(), string sUserInitials = "", int lCalendarID = 0)
        {
            Recordset rsSerialApp;
            Recordset rsSingleApp;
            string sField = "";
            try
            {
                // When no initials are passed, the current user from the client properties is
                // used.
                if (sUserInitials.bIsNullOrEmpty()) sUserInitials = oClientInfo.oClientProperties.sCurrentUser;
                // The calendar ID parameter is replaced by the resource ID returned for these
                // initials, so a caller-supplied lCalendarID does not survive this line.
                lCalendarID = Resources.ToolFunctions.glCreateUserResource(oClientInfo, sUserInitials);

                // The default parameter is new DateTime(). When gbDate rejects it, the reference
                // date becomes today at midnight.
                if (!DataTypeFunctions.gbDate(dtDate)) dtDate = System.DateTime.Now.Date;
                // This runs after the gbDate check, so the booking date from the client properties
                // is used only if the value still equals dtNull at this point.
                if (dtDate == DataTypeFunctions.dtNull) dtDate = oClientInfo.oClientProperties.dtBookingDate;

                // Selects series with no end date and a TaskCycleCount of 0. For these,
                // gbCreateSerialElements has neither an end day nor an occurrence count to stop
                // at, so they must be topped up periodically.
                string sWhere = " SeriesEndDate IS NULL AND TaskCycleCount=0 ";
                string sSQL = "SELECT * FROM tsTaskSeries " +
                    " JOIN tsTasks ON tsTaskSeries.TaskID=tsTasks.TaskID " +
                    " WHERE " + sWhere + " ";
                // Gives one row per series, joined with the task it belongs to, and yields the
                // TaskSeriesID needed below.
                rsSerialApp = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

                while (!rsSerialApp.EOF)
                {
                    // All tasks of the current series, ordered by TaskID descending, so the first
                    // row is the most recently created occurrence.
                    sWhere = "tsTasks.TaskSeriesID=" + rsSerialApp["TaskSeriesID"].lValue;
                    sField = " ORDER BY tsTasks.TASKID DESC ";
                    sSQL = "SELECT * FROM tsTasks " +
                        " WHERE " + sWhere + " " +
                        sField;
                    rsSingleApp = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

                    // A series with no task rows is passed over; only its recordset is closed.
                    if (!rsSingleApp.EOF)
                    {
                        // The date of the newest occurrence is where the extension starts.
                        var dtNextSerialDate = rsSingleApp["TaskDate"].dtValue;

                        Appointment oApp = new Appointment();
                        oApp.gbLoad(oClientInfo, rsSingleApp["TaskID"].lValue);
                        // The 180-day window is absolute, so it holds whether the newest
                        // occurrence lies before or after the reference date. For example, a
                        // newest task 60 days ahead gives 60 < 180, and elements are generated
                        // from that day up to 180 days later. A newest task 300 days ahead is left
                        // alone.
                        if (DataTypeFunctions.Abs(DataTypeFunctions.DateDiff("d", dtNextSerialDate, dtDate)) < 180)
                        {
                            // The top element of the loaded appointment is used as the series
                            // source. It goes through a temporary variable because the overload
                            // takes the ID by ref, and any value it writes back is discarded.
                            int tmpValue = oApp.lSeriesTopElementID;
                            gbCreateSerialElements(oClientInfo, ref tmpValue, dtNextSerialDate, dtNextSerialDate.AddDays(180));
                        }
                    }
                    // Each per-series recordset is closed before the outer cursor moves on, so
                    // only two recordsets are open at any time.
                    rsSingleApp.Close();
                    rsSerialApp.MoveNext();
                }
                rsSerialApp.Close();
                // Returns true even if no series needed extending. False means an exception was
                // logged, and some series may already have been extended by then.
                return true;
            }
            catch (Exception ex)
            {
                Logging.Errorhandling(ex, "dorrador.TalsaLor.Base.General.AppointmentTools.gsCreateSerialElements", oClientInfo.sInstanceName);
                return false;
            }
        }


        /// <summary>
        /// prüft, ob für eine serie bereits ein Appointment zum nächsten datum vorhanden ist
        /// z.b. bei änderungen der serie
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lAppointmentID"></param>
        /// <param name="dtNextDate"></param>
        /// <returns></returns>
        public static bool bCheckAppointmentSerialExists(ClientInfo oClientInfo, int lAppointmentID, DateTime dtNextDate, int lCalendarID = 0)
        {
            // Answers whether the series of the given appointment already has a task whose
            // resource allocation touches the target day. The generation loops call this before
            // writing each element.
            Appointment oApp = new Appointment();
            try
            {
                // If the source cannot be loaded the answer is false, which the callers in this
                // file read as "day is free".
                if (!oApp.gbLoad(oClientInfo, lAppointmentID)) return false;


                var dtDate = dtNextDate.Date;
                DateTime dtEndDate;
                string sWhere;
                // Builds a window from 00:00:00 to 23:59:59 of the target day. An allocation
                // counts if it starts before the window ends and ends after it starts. An
                // allocation from 22:00 the previous evening to 01:00 on the target day therefore
                // matches.
                dtEndDate = dtDate.AddHours(23).AddMinutes(59).AddSeconds(59);
                // Besides the time window, the filter requires the passed calendar ID, the
                // source's CreatorName and the source's TaskSeriesID. Every call in this file
                // passes only three arguments, so the calendar ID used here is the default 0.
                sWhere = "(CalendarID=" + lCalendarID + " AND AllocFrom <=" + dtEndDate.gs2Sql(true) + " AND AllocTo   >=" + dtDate.gs2Sql(true) + ") " +
                    " AND CreatorName = " + oApp.oMember.get_sProp("CreatorName", "").gs2Sql() +
                    " AND TaskSeriesID=" + oApp.oMember.get_lProp("TaskSeriesID", 0);
                // The query joins allocations to tasks through ResourcePlanningID and asks only
                // whether any TaskID matches, using the system data source.
                return DataMethods.gbDBExists(oClientInfo, "TaskID", "tdResourceAllocation right JOIN tsTasks ON tdResourceAllocation.AllocationPlanID=tsTasks.ResourcePlanningID",
                    sWhere, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            }
            catch (Exception ex)
            {
                // An exception is logged and reported as false, so a failed check lets the caller
                // write an element for that day.
                Logging.Errorhandling(ex, "dorrador.TalsaLor.Base.General.AppointmentTools.bCheckAppointmentSerialExists",
                    oClientInfo.sInstanceName);
                return false;
            }
        }

        /// <summary>
        /// löscht die Serie zum vorhandenen Appointment
        /// </summary>
        /// <param name="oClientInfo">input</param>
        /// <returns>gbool</returns>
        public static bool gbDeleteSerialElements(ClientInfo oClientInfo, ref Appointment oApp)
        {
            // Delegates by ID. The ref argument is read for its lAppointmentID and is not changed
            // by this overload.
            return gbDeleteSerialElements(oClientInfo, oApp.lAppointmentID);
        }
        /// <summary>
        /// löscht die Serie zum vorhandenen Appointment
        /// </summary>
        /// <param name="oClientInfo">input</param>
        /// <param name="lAppointmentID">input</param>
        /// <returns>gbool</returns>
        public static bool gbDeleteSerialElements(ClientInfo oClientInfo, int lAppointmentID)
        {
            Appointment oApp = new Appointment();
            try
            {
                // The appointment is loaded only to find its TaskSeriesID. A load failure returns
                // false before anything is deleted.
                if (!oApp.gbLoad(oClientInfo, lAppointmentID)) return false;

                string sWhere;
                // Matches every task of the same series except the one passed, so the given
                // appointment itself is kept. A missing TaskSeriesID reads as 0, and the filter
                // then matches tasks whose series ID is 0.
                sWhere = "TaskSeriesID=" + oApp.oMember.get_lProp("TaskSeriesID", 0) +
                    " AND TaskID<>" + lAppointmentID;
                Recordset rsApp = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTasks", sWhere, nDataSource: PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                while (!rsApp.EOF)
                {
                    // The task is removed through the resource helper, with its ID passed as a
                    // string.
                    Resources.ToolFunctions.gbDelTask(oClientInfo, DataTypeFunctions.gsCStr(rsApp["TaskID"].lValue), true, false);
                    // The planning record referenced by the task's ResourcePlanningID is
                    // initialised and deleted separately from the task.
                    Resources.Planning oPlan = new Resources.Planning();
                    oPlan.bInit(oClientInfo, rsApp["ResourcePlanningID"].lValue, "");
                    oPlan.bDelete();
                    oPlan = null;

                    // The log and series rows keyed by the task ID are deleted last, per task,
                    // before the cursor advances.
                    DataMethods2.glDBDelete(oClientInfo, "tsTaskLog", "TaskID=" + rsApp["TaskID"].lValue.ToString());
                    DataMethods2.glDBDelete(oClientInfo, "tsTaskSeries", "TaskID=" + rsApp["TaskID"].lValue.ToString());

                    rsApp.MoveNext();
                }

                rsApp.Close();
                // Each task is deleted as the loop reaches it, and nothing here undoes earlier
                // deletions. An exception part way through leaves the series partly removed and
                // returns false after logging.
                return true;
            }
            catch (Exception ex)
            {
                Logging.Errorhandling(ex, "dorrador.TalsaLor.Base.General.AppointmentTools.gbDeleteSerialElements", oClientInfo.sInstanceName);
                return false;
            }
        }
        /// <summary>
        /// legt zur Serie die Wiederholderungen an
        /// </summary>
        /// <param name="lAppointmentID">input</param>
        /// <param name="dtStartDate">input default</param>
        /// <param name="dtEndDate">input default</param>
        /// <returns>gbool</returns>
        public static bool gbCreateSerialElements(ClientInfo oClientInfo, ref int lAppointmentID,
            DateTime dtStartDate = new DateTime(), DateTime dtEndDate = new DateTime(), string sUserInitials = "", int lCalendarID = 0)
        {
            // Loads the appointment by ID and hands it to the object overload. A load failure
            // returns false without generating anything, and lAppointmentID is not changed here.
            Appointment oApp = new Appointment();
            if (!oApp.gbLoad(oClientInfo, lAppointmentID)) return false;

            return gbCreateSerialElements(oClientInfo, ref oApp, dtStartDate, dtEndDate, sUserInitials, lCalendarID);
        }


        /// <summary>
        /// legt zur Serie die Wiederholderungen an
        /// </summary>
        /// <param name="lAppointmentID">input</param>
        /// <param name="dtStartDate">input default</param>
        /// <param name="dtEndDate">input default</param>
        /// <returns>gbool</returns>
        public static bool gbCreateSerialElements(ClientInfo oClientInfo, ref Appointment oApp,
            DateTime dtStartDate = new DateTime(), DateTime dtEndDate = new DateTime(), string sUserInitials = "", int lCalendarID = 0)
        {
            string sFormat = "";
            // Stays MinValue for cycle types or modes that no case below handles.
            DateTime dtNextDate = System.DateTime.MinValue;
            int lNextAppID;
            int lCntDate = 0;
            // Resets the shared static limit before the cycle cases narrow it, so a previous run's
            // lower limit does not carry over.
            lMaxDays = 1825 * 6;

            // Every existence check and every copy uses this ID. glWriteAppointmentSeriesElement
            // reloads the source on each call, so the in-memory changes made to oApp below only
            // steer the loops and are not saved by this method.
            int lAppID = oApp.lAppointmentID;
            DateTime dt;
            // The number of new elements after which generation stops. Days that already have a
            // task do not count toward it, and 0 means no count limit.
            int lSerialCycleCount = oApp.oMember.get_lProp("TaskCycleCount", 0);
            int lSerialCycleCountExist = 0;

            // An open-ended series gets an in-memory end day of TaskDate plus 10950 days.
            if (oApp.oMember.get_dtProp("SeriesEndDate", new DateTime()) == DataTypeFunctions.dtNull)
                oApp.oMember.set_Prop("SeriesEndDate", oApp.oMember.get_dtProp("TaskDate", new DateTime()).AddDays(lMaxDays));

            // Explicit bounds override the stored ones. The end keeps only its date, while the
            // start keeps its time of day, which becomes the time of every generated element.
            if (dtEndDate != DataTypeFunctions.dtNull) oApp.oMember.set_Prop("SeriesEndDate", dtEndDate.Date);
            if (dtStartDate != DataTypeFunctions.dtNull) oApp.oMember.set_Prop("TaskDate", dtStartDate);

            try
            {
                // Each handled case repeats one pattern: compute the next candidate at midnight,
                // add the source's time of day, write it if the day is free, then advance. The
                // loop ends when the candidate's day passes the end day, the iteration count
                // reaches lMaxDays, the element count is met, or the span from TaskDate exceeds
                // lMaxDays.
                switch ((PublicEnums.wfEnumAppointmentCycle)oApp.oMember.get_lProp("TaskCycle", 0))
                {
                    case PublicEnums.wfEnumAppointmentCycle.IsCycleDays:
                        lMaxDays = 365 * 2;
                        switch ((PublicEnums.wfEnumAppointmentCycleDaysMode)oApp.oMember.get_lProp("SeriesDayMode", 0))
                        {
                            case PublicEnums.wfEnumAppointmentCycleDaysMode.IsFreeDaysCount:
                                // A step of 0 or less would never advance the date, so this mode
                                // then generates nothing.
                                if (oApp.oMember.get_lProp("SeriesDayCount", 0) > 0)
                                {
                                    dt = oApp.oMember.get_dtProp("TaskDate", new DateTime());
                                    // The first candidate is one full step after TaskDate, so the
                                    // source's own day is not produced again. For example, with a
                                    // step of 3 and a source on a Monday at 09:30, the candidates
                                    // are Thursday, Sunday, Wednesday and so on, each at 09:30.
                                    dtNextDate = oApp.oMember.get_dtProp("TaskDate", new DateTime()).Date.AddDays(oApp.oMember.get_lProp("SeriesDayCount", 0));
                                    // The candidate's date is compared against 23:59:59 of the end
                                    // day, so a candidate falling on the end day itself still
                                    // qualifies.
                                    while (!(dtNextDate.Date > oApp.oMember.get_dtProp("SeriesEndDate", new DateTime()).Date.AddHours(23).AddMinutes(59).AddSeconds(59) || lCntDate == lMaxDays))
                                    {
                                        // dtNextDate is at midnight here, so adding the source's
                                        // hours, minutes and seconds gives exactly the source's
                                        // time of day.
                                        dtNextDate = mdtAddTimeToDate(dtNextDate, dt);
                                        if (!bCheckAppointmentSerialExists(oClientInfo, lAppID, dtNextDate.Date))
                                        {
                                            lNextAppID = glWriteAppointmentSeriesElement(oClientInfo, lAppID, dtNextDate);
                                            lSerialCycleCountExist += 1;
                                        }
                                        // lCntDate counts every candidate, including days skipped
                                        // because a task already exists, while
                                        // lSerialCycleCountExist counts only new writes.
                                        lCntDate += 1;
                                        // Steps from the date part so the time of day added above
                                        // does not build up from one iteration to the next.
                                        dtNextDate = dtNextDate.Date.AddDays(oApp.oMember.get_lProp("SeriesDayCount", 0));
                                        // Stops once the number of new elements reaches
                                        // TaskCycleCount. With a count of 0 this condition can
                                        // never be true.
                                        if ((lSerialCycleCountExist == lSerialCycleCount) && lSerialCycleCountExist > 0) break;
                                        // The span is measured from the (possibly overridden)
                                        // TaskDate. Under the day-cycle limit of 730, generation
                                        // stops once the next candidate lies more than 730 days
                                        // after the start.
                                        if (lMaxDays < DataTypeFunctions.DateDiff("d", oApp.oMember.get_dtProp("TaskDate", new DateTime()), dtNextDate.Date)) break;
                                    }

                                }
                                break;

                            case PublicEnums.wfEnumAppointmentCycleDaysMode.IsWorkdays:
                                dt = oApp.oMember.get_dtProp("TaskDate", new DateTime());
                                // This mode steps by SeriesDayCount as well, and only the weekday
                                // filter below differs from the free-count mode. Unlike that mode
                                // there is no guard against a step of 0, in which case the date
                                // does not advance and the loop ends only when lCntDate reaches
                                // lMaxDays.
                                dtNextDate = oApp.oMember.get_dtProp("TaskDate", new DateTime()).Date.AddDays(oApp.oMember.get_lProp("SeriesDayCount", 0));
                                while (!(dtNextDate.Date > oApp.oMember.get_dtProp("SeriesEndDate", new DateTime()).Date.AddHours(23).AddMinutes(59).AddSeconds(59) || lCntDate == lMaxDays))
                                {
                                    dtNextDate = mdtAddTimeToDate(dtNextDate, dt);
                                    // System.DayOfWeek numbers Sunday as 0 and Saturday as 6, so
                                    // the range Monday through Friday excludes both weekend days.
                                    // Weekend candidates are still counted in lCntDate.
                                    if ((System.DayOfWeek)dtNextDate.DayOfWeek >= DayOfWeek.Monday && ((System.DayOfWeek)dtNextDate.DayOfWeek) <= DayOfWeek.Friday)
                                    {
                                        if (!bCheckAppointmentSerialExists(oClientInfo, lAppID, dtNextDate.Date))
                                        {
                                            lNextAppID = glWriteAppointmentSeriesElement(oClientInfo, lAppID, dtNextDate);
                                            lSerialCycleCountExist += 1;
                                        }
                                    }
                                    lCntDate += 1;
                                    dtNextDate = dtNextDate.Date.AddDays(oApp.oMember.get_lProp("SeriesDayCount", 0));
                                    if ((lSerialCycleCountExist == lSerialCycleCount) && lSerialCycleCountExist > 0) break;
                                    if (lMaxDays < DataTypeFunctions.DateDiff("d", oApp.oMember.get_dtProp("TaskDate", new DateTime()), dtNextDate.Date)) break;
                                }


                                break;
                        }

                        break;
                    case PublicEnums.wfEnumAppointmentCycle.IsCycleWeeks:

                        lMaxDays = 365 * 5;

                        dt = oApp.oMember.get_dtProp("TaskDate", new DateTime());
                        // The weekly mode walks day by day from the day after TaskDate and writes
                        // only on weekdays whose flag property is set.
                        dtNextDate = oApp.oMember.get_dtProp("TaskDate", new DateTime()).Date.AddDays(1);
                        while (!(dtNextDate.Date > oApp.oMember.get_dtProp("SeriesEndDate", new DateTime()).Date.AddHours(23).AddMinutes(59).AddSeconds(59) || lCntDate == lMaxDays))
                        {
                            dtNextDate = mdtAddTimeToDate(dtNextDate, dt);
                            // Each weekday is paired with its own flag property, read under the
                            // exact property names shown.
                            if ((dtNextDate.DayOfWeek == DayOfWeek.Monday && oApp.oMember.get_bProp("Monday", false)) ||
                                (dtNextDate.DayOfWeek == DayOfWeek.Tuesday && oApp.oMember.get_bProp("TuesDay", false)) ||
                                (dtNextDate.DayOfWeek == DayOfWeek.Wednesday && oApp.oMember.get_bProp("Wednesday", false)) ||
                                (dtNextDate.DayOfWeek == DayOfWeek.Thursday && oApp.oMember.get_bProp("Thursday", false)) ||
                                (dtNextDate.DayOfWeek == DayOfWeek.Friday && oApp.oMember.get_bProp("Friday", false)) ||
                                (dtNextDate.DayOfWeek == DayOfWeek.Saturday && oApp.oMember.get_bProp("Saturday", false)) ||
                                (dtNextDate.DayOfWeek == DayOfWeek.Sunday & oApp.oMember.get_bProp("Sunday", false))
                                )
                            {
                                if (!bCheckAppointmentSerialExists(oClientInfo, lAppID, dtNextDate.Date))
                                {
                                    lNextAppID = glWriteAppointmentSeriesElement(oClientInfo, lAppID, dtNextDate);
                                    lSerialCycleCountExist += 1;
                                }
                            }
                            lCntDate += 1;
                            // With a SeriesWeekCount above 1, weeks run Monday to Sunday, and
                            // after each Sunday 7 * (count - 1) days are skipped. With a count of
                            // 2, a Sunday moves 7 days ahead and then one more day, landing on the
                            // Monday after the skipped week. A count of 0 or 1 keeps every week.
                            if (oApp.oMember.get_lProp("SeriesWeekCount", 0) > 1)
                            {
                                if (dtNextDate.DayOfWeek == DayOfWeek.Sunday)
                                {
                                    dtNextDate = dtNextDate.Date.AddDays((7 * (oApp.oMember.get_lProp("SeriesWeekCount", 0) - 1)));
                                    dtNextDate = dtNextDate.Date.AddDays(1);
                                }
                                else
                                    dtNextDate = dtNextDate.Date.AddDays(1);
                            }
                            else
                                dtNextDate = dtNextDate.Date.AddDays(1);
                            if ((lSerialCycleCountExist == lSerialCycleCount) && lSerialCycleCountExist > 0) break;
                            if (lMaxDays < DataTypeFunctions.DateDiff("d", oApp.oMember.get_dtProp("TaskDate", new DateTime()), dtNextDate.Date)) break;
                        }
                        break;

                    // Only the date 14 days after TaskDate, at the source's time, is computed
                    // here. The loop-based cases are the only ones that write elements, and this
                    // case has no loop.
                    case PublicEnums.wfEnumAppointmentCycle.IsCycleWorkweek:
                        lMaxDays = 365 * 5;
                        dtNextDate = oApp.oMember.get_dtProp("TaskDate", new DateTime()).Date.AddDays(14);
                        dtNextDate = mdtAddTimeToDate(dtNextDate, oApp.oMember.get_dtProp("TaskDate", new DateTime()));
                        break;

                    case PublicEnums.wfEnumAppointmentCycle.IsCycleMonths:

                        lMaxDays = 365 * 10;

                        switch ((PublicEnums.wfEnumAppointmentCycleMonthsMode)oApp.oMember.get_lProp("SeriesMonthMode", 0))
                        {
                            case PublicEnums.wfEnumAppointmentCycleMonthsMode.IsMonthday:
                                dt = oApp.oMember.get_dtProp("TaskDate", new DateTime());
                                // The first candidate is TaskDate's own day. Whether the source's
                                // day is skipped depends on bCheckAppointmentSerialExists finding
                                // the source on that day.
                                dtNextDate = oApp.oMember.get_dtProp("TaskDate", new DateTime()).Date;
                                while (!(dtNextDate.Date > oApp.oMember.get_dtProp("SeriesEndDate", new DateTime()).Date.AddHours(23).AddMinutes(59).AddSeconds(59) || lCntDate == lMaxDays))
                                {
                                    dtNextDate = mdtAddTimeToDate(dtNextDate, dt);
                                    if (!bCheckAppointmentSerialExists(oClientInfo, lAppID, dtNextDate.Date))
                                    {
                                        lNextAppID = glWriteAppointmentSeriesElement(oClientInfo, lAppID, dtNextDate);
                                        lSerialCycleCountExist += 1;
                                    }
                                    lCntDate += 1;
                                    // With a SeriesMonthCount of 1 or more, the date moves that
                                    // many months ahead and is then set to day SeriesMonthDayCount
                                    // of the resulting month. For example, a count of 1 and a day
                                    // of 15 take the 15th of one month to the 15th of the next.
                                    if (!(oApp.oMember.get_lProp("SeriesMonthCount", 0) < 1))
                                    {
                                        dtNextDate = dtNextDate.Date.AddMonths(oApp.oMember.get_lProp("SeriesMonthCount", 0));
                                        dtNextDate = DataTypeFunctions.DateSerial(dtNextDate.Year, dtNextDate.Month, oApp.oMember.get_lProp("SeriesMonthDayCount", 0));
                                    }
                                    if ((lSerialCycleCountExist == lSerialCycleCount) && lSerialCycleCountExist > 0) break;
                                    if (lMaxDays < DataTypeFunctions.DateDiff("d", oApp.oMember.get_dtProp("TaskDate", new DateTime()), dtNextDate.Date)) break;
                                }

                                break;

                            case PublicEnums.wfEnumAppointmentCycleMonthsMode.IsMonthdayWeekday:
                                dt = oApp.oMember.get_dtProp("TaskDate", new DateTime());
                                dtNextDate = oApp.oMember.get_dtProp("TaskDate", new DateTime()).Date;
                                while (!(dtNextDate.Date > oApp.oMember.get_dtProp("SeriesEndDate", new DateTime()).Date.AddHours(23).AddMinutes(59).AddSeconds(59) || lCntDate == lMaxDays))
                                {
                                    // Unlike the monthday mode, the first pass advances before
                                    // writing, so the first element falls in a month after
                                    // TaskDate.
                                    if (!(oApp.oMember.get_lProp("SeriesMonthCount", 0) < 1))
                                    {
                                        dtNextDate = dtNextDate.Date.AddMonths(oApp.oMember.get_lProp("SeriesMonthCount", 0));
                                        dtNextDate = DataTypeFunctions.DateSerial(dtNextDate.Year, dtNextDate.Month, 1);
                                        int lWeekID;
                                        int lDateCnt = 0;
                                        // SeriesMonthDayID is compared with (Int32)DayOfWeek, so 0
                                        // means Sunday and 6 means Saturday. SeriesMonthWeekID
                                        // selects the nth such weekday and is raised to at least
                                        // 1.
                                        int lDay = oApp.oMember.get_lProp("SeriesMonthDayID", 0);
                                        lWeekID = oApp.oMember.get_lProp("SeriesMonthWeekID", 0);
                                        if (lWeekID < 1) lWeekID = 1;
                                        //set first day of month
                                        if ((Int32)dtNextDate.DayOfWeek == lDay) lDateCnt = 1;
                                        // Walks forward from the 1st of the month, counting
                                        // matching weekdays until the nth is reached. If the 1st
                                        // is a Wednesday and the target is Tuesday with n = 3, the
                                        // Tuesdays are the 7th, 14th and 21st, so the result is
                                        // the 21st. The walk does not stop at the month's end.
                                        while (lDateCnt < lWeekID)
                                        {
                                            dtNextDate = dtNextDate.AddDays(1);
                                            if ((Int32)dtNextDate.DayOfWeek == lDay) lDateCnt += 1;
                                        }
                                    }
                                    dtNextDate = mdtAddTimeToDate(dtNextDate, dt);

                                    // A candidate past the end day is not written and is not
                                    // counted. The loop condition then ends the loop on the next
                                    // check.
                                    if (dtNextDate <= oApp.oMember.get_dtProp("SeriesEndDate", new DateTime()).Date.AddHours(23).AddMinutes(59).AddSeconds(59))
                                    {
                                        if (!bCheckAppointmentSerialExists(oClientInfo, lAppID, dtNextDate.Date))
                                        {
                                            lNextAppID = glWriteAppointmentSeriesElement(oClientInfo, lAppID, dtNextDate);
                                            lSerialCycleCountExist += 1;
                                        }
                                        lCntDate += 1;
                                    }
                                    if ((lSerialCycleCountExist == lSerialCycleCount) && lSerialCycleCountExist > 0) break;
                                    if (lMaxDays < DataTypeFunctions.DateDiff("d", oApp.oMember.get_dtProp("TaskDate", new DateTime()), dtNextDate.Date)) break;
                                }

                                break;
                        }
                        break;

                    case PublicEnums.wfEnumAppointmentCycle.IsCycleQuarters:

                        dtNextDate = oApp.oMember.get_dtProp("TaskDate", new DateTime()).AddMonths(3);

                        break;

                    case PublicEnums.wfEnumAppointmentCycle.IsCycleYears:

                        switch ((PublicEnums.wfEnumAppointmentCycleYearMode)oApp.oMember.get_lProp("SeriesYearMode", 0))
                        {
                            // The year cycles keep the 10950-day limit set on entry. The first
                            // candidate is the configured month and day (SeriesYearMonthID,
                            // SeriesYearDayCount) in TaskDate's year.
                            case PublicEnums.wfEnumAppointmentCycleYearMode.IsExactDate:
                                dt = oApp.oMember.get_dtProp("TaskDate", new DateTime());
                                dtNextDate = oApp.oMember.get_dtProp("TaskDate", new DateTime()).Date;
                                while (!(dtNextDate.Date > oApp.oMember.get_dtProp("SeriesEndDate", new DateTime()).Date.AddHours(23).AddMinutes(59).AddSeconds(59) || lCntDate == lMaxDays))
                                {
                                    if (oApp.oMember.get_lProp("SeriesYearDayCount", 0) >= 1) dtNextDate = DataTypeFunctions.DateSerial(dtNextDate.Year, oApp.oMember.get_lProp("SeriesYearMonthID", 0), oApp.oMember.get_lProp("SeriesYearDayCount", 0));
                                    dtNextDate = mdtAddTimeToDate(dtNextDate, dt);
                                    if (!bCheckAppointmentSerialExists(oClientInfo, lAppID, dtNextDate.Date))
                                    {
                                        lNextAppID = glWriteAppointmentSeriesElement(oClientInfo, lAppID, dtNextDate);
                                        lSerialCycleCountExist += 1;
                                    }
                                    // When a day is configured, the loop moves on one year and
                                    // sets the configured month and day again. This keeps the date
                                    // correct even when AddYears has adjusted the day of the
                                    // month.
                                    if (!(oApp.oMember.get_lProp("SeriesYearDayCount", 0) < 1))
                                    {
                                        dtNextDate = dtNextDate.Date.AddYears(1);
                                        dtNextDate = DataTypeFunctions.DateSerial(dtNextDate.Year, oApp.oMember.get_lProp("SeriesYearMonthID", 0), oApp.oMember.get_lProp("SeriesYearDayCount", 0));
                                    }
                                    lCntDate += 1;
                                    if ((lSerialCycleCountExist == lSerialCycleCount) && lSerialCycleCountExist > 0) break;
                                    if (lMaxDays < DataTypeFunctions.DateDiff("d", oApp.oMember.get_dtProp("TaskDate", new DateTime()), dtNextDate.Date)) break;
                                }
                                break;

                            case PublicEnums.wfEnumAppointmentCycleYearMode.IsDayOfType:
                                dt = oApp.oMember.get_dtProp("TaskDate", new DateTime());
                                dtNextDate = oApp.oMember.get_dtProp("TaskDate", new DateTime()).Date;
                                while (!(dtNextDate.Date > oApp.oMember.get_dtProp("SeriesEndDate", new DateTime()).Date.AddHours(23).AddMinutes(59).AddSeconds(59) || lCntDate == lMaxDays))
                                {
                                    // SeriesYearDayCount only switches this step on. The weekday
                                    // and occurrence number come from the same SeriesMonthDayID
                                    // and SeriesMonthWeekID properties as the monthly weekday
                                    // mode, and SeriesYearMonthID gives the month.
                                    if (!(oApp.oMember.get_lProp("SeriesYearDayCount", 0) < 1))
                                    {
                                        int lWeekID;
                                        int lDateCnt = 0;
                                        int lDay = oApp.oMember.get_lProp("SeriesMonthDayID", 0);
                                        dtNextDate = DataTypeFunctions.DateSerial(dtNextDate.Year, oApp.oMember.get_lProp("SeriesYearMonthID", 0), 1);
                                        lWeekID = oApp.oMember.get_lProp("SeriesMonthWeekID", 0);
                                        if (lWeekID < 1) lWeekID = 1;
                                        //set first day of month
                                        if ((Int32)dtNextDate.DayOfWeek == lDay) lDateCnt = 1;
                                        while (lDateCnt < lWeekID)
                                        {
                                            dtNextDate = dtNextDate.AddDays(1);
                                            if ((Int32)dtNextDate.DayOfWeek == lDay) lDateCnt += 1;
                                        }
                                    }
                                    dtNextDate = mdtAddTimeToDate(dtNextDate, dt);

                                    if (!(dtNextDate > oApp.oMember.get_dtProp("SeriesEndDate", new DateTime()).Date.AddHours(23).AddMinutes(59).AddSeconds(59)))
                                    {
                                        // Apart from a free day, this mode also requires the
                                        // candidate to lie after TaskDate, so an occurrence in the
                                        // first year that falls on or before the source is not
                                        // written.
                                        if (!bCheckAppointmentSerialExists(oClientInfo, lAppID, dtNextDate.Date) && dtNextDate > oApp.oMember.get_dtProp("TaskDate", new DateTime()))
                                        {
                                            lNextAppID = glWriteAppointmentSeriesElement(oClientInfo, lAppID, dtNextDate);
                                            lSerialCycleCountExist += 1;
                                        }

                                        // After a candidate within the end day, the loop jumps to
                                        // the 1st of the configured month in the following year,
                                        // where the nth-weekday search starts again.
                                        dtNextDate = DataTypeFunctions.DateSerial(dtNextDate.Year + 1, oApp.oMember.get_lProp("SeriesYearMonthID", 0), 1);
                                        lCntDate += 1;

                                    }
                                    if ((lSerialCycleCountExist == lSerialCycleCount) && lSerialCycleCountExist > 0) break;
                                    if (lMaxDays < DataTypeFunctions.DateDiff("d", oApp.oMember.get_dtProp("TaskDate", new DateTime()), dtNextDate.Date)) break;

                                }
                                break;
                        }
                        break;
                }

                if (oApp.oMember.get_dtProp("SeriesEndDate", new DateTime()) > DataTypeFunctions.dtNull)
                {
                    //hier Datum prüfen, alles was größer als Enddatum wird nicht angelegt
                    if (dtNextDate.Date > oApp.oMember.get_dtProp("SeriesEndDate", new DateTime()).Date) dtNextDate = DataTypeFunctions.dtNull;
                }

                // oApp is a ref parameter, so on success the caller's variable is set to null.
                // When called through the by-ID overload, only that overload's local variable is
                // affected.
                oApp = null;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception in the cycle loops is logged and turns into false. Elements
                // already written before the exception remain.
                Logging.Errorhandling(ex, "dorrador.TalsaLor.Base.General.AppointmentTools.gsCreateSerialElements", oClientInfo.sInstanceName);
                return false;
            }
        }

        /// <summary>
        /// ermittelt das start datum für die nächste serienwiederholung
        /// </summary>
        /// <param name="lAppointmentID">input</param>
        /// <returns>date</returns>
        public static DateTime gdtGetNextSerialStartDate(ClientInfo oClientInfo, int lAppointmentID)
        {
            // Computes only the next single occurrence start, without writing anything. It returns
            // dtNull if the load fails, if the cycle or mode is not handled, if the candidate
            // fails the weekday checks, or if it lies past the end day.
            Appointment oApp = new Appointment();
            DateTime dtNextDate = DataTypeFunctions.dtNull;
            if (!oApp.gbLoad(oClientInfo, lAppointmentID)) return DataTypeFunctions.dtNull;
            switch ((PublicEnums.wfEnumAppointmentCycle)oApp.oMember.get_lProp("TaskCycle", 0))
            {
                case PublicEnums.wfEnumAppointmentCycle.IsCycleDays:
                    switch ((PublicEnums.wfEnumAppointmentCycleDaysMode)oApp.oMember.get_lProp("SeriesDayMode", 0))
                    {
                        case PublicEnums.wfEnumAppointmentCycleDaysMode.IsFreeDaysCount:
                            // A step of 0 leaves the result at dtNull. With a step of 3 and a
                            // source on Monday at 09:30, the result is Thursday at 09:30.
                            if (oApp.oMember.get_lProp("SeriesDayCount", 0) > 0)
                            {
                                dtNextDate = mdtAddTimeToDate(oApp.oMember.get_dtProp("TaskDate", new DateTime()).Date.AddDays(oApp.oMember.get_lProp("SeriesDayCount", 0)), oApp.oMember.get_dtProp("TaskDate", new DateTime()));
                            }
                            break;

                        case PublicEnums.wfEnumAppointmentCycleDaysMode.IsWorkdays:
                            // This method steps one day, while gbCreateSerialElements steps by
                            // SeriesDayCount in the same mode. A next day on a Saturday or Sunday
                            // yields dtNull rather than moving on to Monday.
                            dtNextDate = mdtAddTimeToDate(oApp.oMember.get_dtProp("TaskDate", new DateTime()).Date.AddDays(1), oApp.oMember.get_dtProp("TaskDate", new DateTime()));
                            if ((System.DayOfWeek)dtNextDate.DayOfWeek >= DayOfWeek.Monday && ((System.DayOfWeek)dtNextDate.DayOfWeek) <= DayOfWeek.Friday)
                            {
                            }
                            else
                                dtNextDate = DataTypeFunctions.dtNull;
                            break;
                    }
                    break;

                case PublicEnums.wfEnumAppointmentCycle.IsCycleWeeks:
                    if (oApp.oMember.get_lProp("SeriesWeekCount", 0) > 0)
                    {
                        // Adding 7 * SeriesWeekCount days keeps TaskDate's weekday, so the result
                        // survives only if that weekday's flag is set. With a count of 0 the
                        // result stays dtNull.
                        dtNextDate = mdtAddTimeToDate(oApp.oMember.get_dtProp("TaskDate", new DateTime()).Date.AddDays((7 * oApp.oMember.get_lProp("SeriesWeekCount", 0))), oApp.oMember.get_dtProp("TaskDate", new DateTime()));
                        if (dtNextDate.DayOfWeek == DayOfWeek.Monday && oApp.oMember.get_bProp("Monday", false))
                        { }
                        else if (dtNextDate.DayOfWeek == DayOfWeek.Tuesday && oApp.oMember.get_bProp("TuesDay", false))
                        { }
                        else if (dtNextDate.DayOfWeek == DayOfWeek.Wednesday && oApp.oMember.get_bProp("Wednesday", false))
                        { }
                        else if (dtNextDate.DayOfWeek == DayOfWeek.Thursday && oApp.oMember.get_bProp("Thursday", false))
                        { }
                        else if (dtNextDate.DayOfWeek == DayOfWeek.Friday && oApp.oMember.get_bProp("Friday", false))
                        { }
                        else if (dtNextDate.DayOfWeek == DayOfWeek.Saturday && oApp.oMember.get_bProp("Saturday", false))
                        { }
                        else if (dtNextDate.DayOfWeek == DayOfWeek.Sunday & oApp.oMember.get_bProp("Sunday", false))
                        { }
                        else
                            dtNextDate = DataTypeFunctions.dtNull;
                    }
                    break;

                case PublicEnums.wfEnumAppointmentCycle.IsCycleWorkweek:
                    dtNextDate = mdtAddTimeToDate(oApp.oMember.get_dtProp("TaskDate", new DateTime()).Date.AddDays(14), oApp.oMember.get_dtProp("TaskDate", new DateTime()));
                    break;

                case PublicEnums.wfEnumAppointmentCycle.IsCycleMonths:
                    // AddMonths and AddYears keep the time of day and clamp the day to the target
                    // month's length. A 31st becomes the 30th in a 30-day month, and February 29
                    // becomes February 28 in a non-leap year.
                    dtNextDate = oApp.oMember.get_dtProp("TaskDate", new DateTime()).AddMonths(1);
                    break;

                case PublicEnums.wfEnumAppointmentCycle.IsCycleQuarters:
                    dtNextDate = oApp.oMember.get_dtProp("TaskDate", new DateTime()).AddMonths(3);
                    break;

                case PublicEnums.wfEnumAppointmentCycle.IsCycleYears:
                    dtNextDate = oApp.oMember.get_dtProp("TaskDate", new DateTime()).AddYears(1);
                    break;
            }

            // The cut-off applies only when a SeriesEndDate is set. A candidate on the end day
            // itself is kept, whatever its time of day.
            if (oApp.oMember.get_dtProp("SeriesEndDate", new DateTime()) > DataTypeFunctions.dtNull)
            {
                //hier Datum prüfen, alles was größer als Enddatum wird nicht angelegt
                if (dtNextDate.Date > oApp.oMember.get_dtProp("SeriesEndDate", new DateTime()).Date) dtNextDate = DataTypeFunctions.dtNull;
            }

            oApp = null;
            return dtNextDate;
        }



        /// <summary>
        /// schreibt einen neuen eintrag in Appointment
        /// </summary>
        /// <param name="lAppointmentID">inpit source-ID</param>
        /// <param name="dtDestinationDate">dtDestinationDate</param>
        /// <returns>int new ID</returns>
        public static int glWriteAppointmentSeriesElement(ClientInfo oClientInfo, int lAppointmentID, DateTime dtDestinationDate)
        {
            // Writes one occurrence as a new task copied from the source. Start, due date and
            // reminder are moved to the target date while the source's durations are kept.
            Appointment oApp = new Appointment();
            int lDateDuration = 0;
            int lReminderDuration = 0;

            // Returns 0 when the source cannot be loaded. No element is written in that case.
            if (!oApp.gbLoad(oClientInfo, lAppointmentID)) return 0;

            //Dauer berechnen
            lDateDuration = (int)DataTypeFunctions.DateDiff("s", oApp.oMember.get_dtProp("TaskDate", new DateTime()), oApp.oMember.get_dtProp("TaskDueDate", new DateTime()));
            // The reminder offset is taken only when ReminderDate passes gbDate. A reminder 15
            // minutes before the start gives -900.
            if (DataTypeFunctions.gbDate(oApp.oMember.get_dtProp("ReminderDate", new DateTime()))) lReminderDuration = (int)DataTypeFunctions.DateDiff("s", oApp.oMember.get_dtProp("TaskDate", new DateTime()), oApp.oMember.get_dtProp("ReminderDate", new DateTime()));
            //neuen tag 
            oApp.oMember.set_Prop("TaskDate", dtDestinationDate);
            // Marking the copy as no cycle keeps it from being treated as a series source itself,
            // while it keeps the series fields it was loaded with.
            oApp.oMember.set_Prop("TaskCycle", (Int32)PublicEnums.wfEnumAppointmentCycle.IsCycleNoCycle);
            // The due date is derived from the TaskDate read back from the member, not from the
            // parameter directly.
            dtDestinationDate = oApp.oMember.get_dtProp("TaskDate", new DateTime());
            dtDestinationDate = dtDestinationDate.AddSeconds(lDateDuration);
            oApp.oMember.set_Prop("TaskDueDate", dtDestinationDate);
            if (DataTypeFunctions.gbDate(oApp.oMember.get_dtProp("ReminderDate", new DateTime())))
            {
                dtDestinationDate = oApp.oMember.get_dtProp("TaskDate", new DateTime());
                dtDestinationDate = dtDestinationDate.AddSeconds(lReminderDuration);
                oApp.oMember.set_Prop("ReminderDate", dtDestinationDate);
            }
            // Setting TaskID to 0 makes glSave create a new task, and glSave's result is returned
            // as the new ID. Agreement tasks are suppressed for generated elements.
            oApp.oMember.set_Prop("TaskID", 0);
            int tmpValue = oApp.glSave(oClientInfo, bSendAgreementTasks: false);
            oApp = null;
            return tmpValue;
        }

        /// <summary>
        /// kopiert einen eintrag in Appointment
        /// </summary>
        /// <param name="lAppointmentID">inpit source-ID</param>
        /// <param name="dtDestinationDate">dtDestinationDate</param>
        /// <returns>int new ID</returns>
        public static int glCopyAppointment(ClientInfo oClientInfo, int lAppointmentID, DateTime dtDestinationDate)
        {
            // Copies an appointment to a new start date and keeps its duration. Unlike
            // glWriteAppointmentSeriesElement, it leaves TaskCycle and ReminderDate as loaded.
            Appointment oApp = new Appointment();
            int lDateDuration = 0;
            int lReminderDuration = 0;
            int lSerialSrcElement = 0;
            int lSerialTopElement = 0;
            int lWorkTime = 0;


            // Returns 0 when the source cannot be loaded.
            if (!oApp.gbLoad(oClientInfo, lAppointmentID)) return 0;

            //Dauer berechnen
            lDateDuration = (int)DataTypeFunctions.DateDiff("s", oApp.oMember.get_dtProp("TaskDate", new DateTime()), oApp.oMember.get_dtProp("TaskDueDate", new DateTime()));


            //neuen tag 
            oApp.oMember.set_Prop("TaskDate", dtDestinationDate);
            dtDestinationDate = oApp.oMember.get_dtProp("TaskDate", new DateTime());
            dtDestinationDate = dtDestinationDate.AddSeconds(lDateDuration);
            oApp.oMember.set_Prop("TaskDueDate", dtDestinationDate);
            // A TaskID of 0 makes glSave store a new record instead of overwriting the source.
            oApp.oMember.set_Prop("TaskID", 0);

            int tmpValue = oApp.glSave(oClientInfo, bSendAgreementTasks: false);
            oApp = null;
            return tmpValue;
        }
        /// <summary>
        /// hängt einen Zeitwert an einen Zeitfstempel
        /// </summary>
        /// <param name="dtFrom"></param>
        /// <param name="dtTime"></param>
        /// <returns></returns>
        private static DateTime mdtAddTimeToDate(DateTime dtFrom, DateTime dtTime)
        {
            // Adds the hours, minutes and seconds of dtTime to dtFrom and drops milliseconds.
            // Callers pass a midnight dtFrom. From midnight with a time of 14:45:10 the result is
            // 14:45:10 that day, but from 08:00 it would be 22:45:10.
            DateTime tmpDate = dtFrom;
            tmpDate = tmpDate.AddHours(dtTime.Hour);
            tmpDate = tmpDate.AddMinutes(dtTime.Minute);
            tmpDate = tmpDate.AddSeconds(dtTime.Second);
            return tmpDate;
        }


        /// <summary>
        /// setzt einen zeitwert zusammen
        /// </summary>
        /// <param name="sValue"></param>
        /// <returns></returns>
        private string msGetTimeFormat(string sValue)
        {
            try
            {
                string sFormat = "hh:mm:ss";
                // An empty value gives "00:00:00".
                if (sValue.bIsNullOrEmpty()) return "00:00:00";
                // A value without a colon gets ":00:00" appended, so "9" becomes "9:00:00". A
                // value with a colon is returned unchanged.
                if (StringFunctions.InStr(1, sValue, ":", true) == 0) sValue = sValue + ":00:00";
                return sValue;
            }
            catch (Exception)
            {
                // Any exception yields an empty string instead of propagating.
                return "";
            }
        }

    }

}
