/*
 * Keeps local tasks allocated to one resource and the appointments in one Exchange calendar folder
 * in step in both directions, using the EWS managed API. gSyncLocalItems selects local tasks that
 * changed inside a LastDays window and hands each to mbSyncLocalItem. That method finds or creates
 * the matching Exchange appointment, copies the fields across and builds any recurrence through
 * mGetRecurrencePattern. gSyncRemoteItems pages through SyncFolderItems from a SyncState stored
 * per connection and passes each change to glSaveRemoteAppointmentToLocal or
 * gbDeleteRemoteAppointmentInLocal. Local deletions are queued in tdExchangePendingDeletes by
 * gbMarkForDeleting and sent to Exchange by gDeleteLocalPendingItems, and that queue also lets the
 * remote pass skip those deletes. After each pass the connection's error count in
 * tdExchangeConnections is either reset or increased.
 */
using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;
using ExchangeRecurrence = Microsoft.Exchange.WebServices.Data.Recurrence;
using Appointment = Microsoft.Exchange.WebServices.Data.Appointment;
using LocalAppointment = dorrador.TalsaLor.Base.General.Appointment;
using System.Text;
using dorrador.TalsaLor.Base.General;
using dorrador.TalsaLor.Resources;

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
    /// <summary>
    /// Sync handler for one Exchange connection tied to one local resource. The service, folder,
    /// owner name and connection id are set once in the constructor, and every sync pass uses them.
    /// </summary>
    public class AppointmentMethods : SyncMethods
    {
        /// <summary>
        /// Stores the arguments in the inherited fields and fixes the folder kind to Calendar. The
        /// connection folder is resolved last, after all fields are assigned, and kept as oFolder
        /// for every later pass.
        /// </summary>
        public AppointmentMethods(ClientInfo oClientInfo, string msOwner, bool bLogInfo, ExchangeService oExchangeService, string sExchangeFolderID, int lConnectionID, int lResourceID, ExchangeVersion oEWSVersion)
        {
            mlFolder = WellKnownFolderName.Calendar;
            moClientInfo = oClientInfo;
            mbLogInfo = bLogInfo;
            this.msOwner = msOwner;
            moExchangeService = oExchangeService;
            mlResourceID = lResourceID;
            mlConnectionID = lConnectionID;
            moEWSVersion = oEWSVersion;
            moFolder = goGetConnectionFolder(oClientInfo, sExchangeFolderID);
        }

        /// <summary>
        /// The local resource this connection serves. Only tasks allocated to it are pushed, and
        /// new imported appointments are allocated to it.
        /// </summary>
        private int mlResourceID;

        /// <summary>
        /// Pushes local task changes to Exchange. Task ids are collected first and then synced one
        /// at a time, so one failing task does not stop the others.
        /// </summary>
        public override void gSyncLocalItems()
        {
            try
            {
                // Only tasks with CalendarID 0 that have a resource planning allocated to this
                // resource are candidates.
                string tSql = "CalendarID=0 AND t.ResourcePlanningID>0 AND ra.ResourceID=" + mlResourceID;
                // LastDays falls back to 30 when the column is NULL, and to 0 when the connection
                // row cannot be read.
                int lLastDays = DataMethods.glGetDBValue(moClientInfo, "ISNULL(LastDays,30)", "tdExchangeConnections", "ExchangeConnectionID=" + mlConnectionID.ToString(), 0, wfEnumDataSources.wfDataSourceDefault);
                DateTime dtBase = moClientInfo.oClientProperties.dtBookingDate;
                // Dropping the time makes the cut a whole-day boundary. With LastDays 30, tasks
                // dated on or before the day that lies 30 days before the booking date are left
                // out.
                dtBase = dtBase.Date;
                DateTime dtCutDate = dtBase.AddDays(-lLastDays);
                // A task is picked if it was never synced, or if its ChangeDate is on or after the
                // link's LastSyncDate (CreationDate is used when ChangeDate is NULL). Its TaskDate
                // must also be strictly after the cut.
                tSql += " AND (eri.LastSyncDate IS NULL OR (eri.LastSyncDate IS NOT NULL AND ISNULL(ChangeDate,CreationDate)>=eri.LastSyncDate)) AND TaskDate>" + dtCutDate.gs2Sql();
                // DISTINCT is needed because the allocation join can return one row per allocation
                // of the same task.
                Recordset rsTasks = DataMethods.grsGetDBRecordset(moClientInfo, "DISTINCT TaskID", "tsTasks t LEFT JOIN tdResourceAllocation ra ON ra.AllocationPlanID=t.ResourcePlanningID INNER JOIN tdResources r ON ra.ResourceID=r.ResourceID LEFT JOIN tdExchangeRecordItems eri ON t.TaskID=eri.RecordID AND eri.ExchangeConnectionID=" + mlConnectionID + " AND eri.EntityID=" + (int)wfEnumEntities.Tasks, tSql);
                // With no candidate tasks the error count is left alone. It is neither reset nor
                // increased.
                if (rsTasks.RecordCount > 0)
                {
                    // One successful task is enough to reset the error count. Only when every task
                    // returns false is the count increased.
                    bool bSyncOK = false;
                    while (!rsTasks.EOF)
                    {
                        if (mbSyncLocalItem(moClientInfo, mlConnectionID, msOwner, mlResourceID, moExchangeService, oFolder, rsTasks["TaskID"].lValue))
                        {
                            bSyncOK = true;
                        }
                        rsTasks.MoveNext();
                    }
                    if (bSyncOK)
                        ExchangeMethods.mEmptyErrorCount(moClientInfo, mlConnectionID);
                    else
                        ExchangeMethods.mIncreaseErrorCount(moClientInfo, mlConnectionID);
                }
                // The connection's LastSyncDate is stamped after the loop, whatever the results of
                // the single tasks. This step is skipped only when an exception reaches the catch
                // below.
                DataMethods2.glDBUpdate(moClientInfo, "tdExchangeConnections", "LastSyncDate=" + DataTools.gsDateTime2Sql(DateTime.Now), "ExchangeConnectionID=" + mlConnectionID);
            }
            catch (Exception e)
            {
                // An HTTP 401 reaches this point because mbSyncLocalItem rethrows it. The
                // connection is set inactive only when mlSetInaktivOption is -1, and the error
                // count goes up in every case.
                if (mlSetInaktivOption == -1 && e.InnerException as System.Net.WebException != null)
                {
                    System.Net.WebException webException = (System.Net.WebException)e.InnerException;
                    if (webException.Response as System.Net.HttpWebResponse != null)
                    {
                        System.Net.HttpStatusCode statusCode = ((System.Net.HttpWebResponse)webException.Response).StatusCode;
                        if (statusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            ExchangeMethods.mSetInActive(moClientInfo, mlConnectionID);
                        }
                    }
                }
                ExchangeMethods.mIncreaseErrorCount(moClientInfo, mlConnectionID);
                // Logging only happens when LogInfo is enabled.
                if (LogInfo)
                {
                    moClientInfo.LogSysEvent("Exchange Appointment gSyncLocalItems: ConnectionID:" + mlConnectionID.ToString() + " / " + e.Message + " StackTrace: " + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Syncs one task to Exchange. It returns true once every matching row has been processed
        /// and false after any other failure, which it logs. It rethrows an HTTP 401 so the caller
        /// can deactivate the connection.
        /// </summary>
        private bool mbSyncLocalItem(ClientInfo oClientInfo, int lConnectionID, string sCreatorName, int lResourceID, ExchangeService oExchangeService, FolderId oCalenderFolderID, int lTaskID)
        {
            try
            {
                // The candidate query runs again for just this task and adds a filter: the task
                // must have no TaskSeriesID, or it must have a positive TaskCycle.
                string tSql = "CalendarID=0 AND t.ResourcePlanningID>0 AND TaskID=" + lTaskID.ToString() + " AND ra.ResourceID=" + lResourceID.ToString();
                tSql += " AND (TaskSeriesID IS NULL OR TaskCycle>0)";
                // TaskDueDate falls back to TaskDate, so a task without a due date becomes an
                // appointment that starts and ends at the same moment.
                Recordset rsTasks = DataMethods.grsGetDBRecordset(oClientInfo, "DISTINCT TaskID,TaskDesc, UserName,ChangeDate, TaskDate,isNull(TaskDueDate,TaskDate) as TaskDueDate,TaskLocation,Importance,ReminderDate,PlanningAllocationID,ExchangeItemID,IsPrivate,TaskDone,TaskSeriesID,TaskCycle,TaskUID",
                    "tsTasks t LEFT JOIN tdResourceAllocation ra ON ra.AllocationPlanID=t.ResourcePlanningID LEFT JOIN tdExchangeRecordItems eri ON t.TaskID=eri.RecordID AND eri.ExchangeConnectionID=" + lConnectionID + " AND eri.EntityID=" + (int)wfEnumEntities.Tasks + " INNER JOIN tdResources r ON ra.ResourceID=r.ResourceID", tSql);

                while (!rsTasks.EOF)
                {
                    Appointment oAppointment;
                    bool isNew = false;
                    // The stored TaskUID becomes the appointment's ICalUid. It also serves as the
                    // fallback key for finding an item that has not been linked yet.
                    string sTaskUID = rsTasks["TaskUID"].sValue;
                    // When a link already holds an Exchange id, the item is looked up by id. If it
                    // no longer exists, a new appointment is created and saved, and its new id
                    // then replaces the old one in the link.
                    if (rsTasks["ExchangeItemID"].sValue.Length > 0)
                    {
                        // alten eintrag bestimmen
                        SearchFilter.IsEqualTo searchFilter = new SearchFilter.IsEqualTo(ItemSchema.Id, rsTasks["ExchangeItemID"].sValue);
                        // An ItemView of 1 is enough because ids are unique.
                        FindItemsResults<Item> findResults = oExchangeService.FindItems(oCalenderFolderID, searchFilter, new ItemView(1));
                        if (findResults.TotalCount > 0)
                        {
                            oAppointment = (Appointment)findResults.Items[0];
                        }
                        else
                        {
                            oAppointment = new Appointment(oExchangeService);
                            isNew = true;
                        }
                    }
                    else
                    {
                        // Without a stored id, the code searches by content instead. The subject
                        // must contain TaskDesc and Start and End must match exactly. Up to 10
                        // hits are checked for an exact ICalUid match, and the first one wins.
                        oAppointment = null;
                        // alten Eintrag suchen
                        if (sTaskUID.Length > 0)
                        {
                            ItemView view = new ItemView(10);
                            // Only the id and ICalUid are fetched here, which is why the full Load
                            // below is needed before the fields are compared.
                            view.PropertySet = new PropertySet(BasePropertySet.IdOnly, AppointmentSchema.ICalUid);
                            SearchFilter.SearchFilterCollection searchFilterCollection = new SearchFilter.SearchFilterCollection(LogicalOperator.And);
                            searchFilterCollection.Add(new SearchFilter.ContainsSubstring(ItemSchema.Subject, rsTasks["TaskDesc"].sValue));
                            searchFilterCollection.Add(new SearchFilter.IsEqualTo(AppointmentSchema.Start, rsTasks["TaskDate"].dtValue));
                            searchFilterCollection.Add(new SearchFilter.IsEqualTo(AppointmentSchema.End, rsTasks["TaskDueDate"].dtValue));
                            FindItemsResults<Item> findResults3 = oExchangeService.FindItems(oCalenderFolderID, searchFilterCollection, view);
                            if (findResults3.TotalCount > 0)
                            {
                                foreach (Item oItem in findResults3.Items)
                                {
                                    if (((Appointment)oItem).ICalUid == sTaskUID)
                                    {
                                        oAppointment = (Appointment)oItem;
                                        break;
                                    }
                                }
                            }
                        }
                        // Neither lookup found a match, so the task is created as a new
                        // appointment.
                        if (oAppointment == null)
                        {
                            oAppointment = new Appointment(oExchangeService);
                            isNew = true;
                        }
                    }
                    //Load the properties of the appointment
                    if (!isNew)
                    {
                        // Conflict rule: when Exchange changed the item after the local
                        // ChangeDate, the item is not overwritten and only the link is stamped
                        // with the current time. For example, a local ChangeDate of 10:00 against
                        // a LastModifiedTime of 10:05 skips the push. MoveNext comes before
                        // continue so the loop keeps advancing.
                        oAppointment.Load();
                        if (rsTasks["ChangeDate"].dtValue < oAppointment.LastModifiedTime)
                        {

                            ExchangeMethods.gUpdateExchangeItem(oClientInfo, lConnectionID, wfEnumEntities.Tasks, lTaskID, oAppointment.Id.UniqueId, DateTime.Now);
                            rsTasks.MoveNext();
                            continue;
                        }
                    }

                    // ICalUid is set only when the task has a UID, so an existing item keeps its
                    // own UID otherwise.
                    if (sTaskUID.Length > 0)
                    {
                        oAppointment.ICalUid = sTaskUID;
                    }
                    DateTime dtFrom = rsTasks["TaskDate"].dtValue;
                    DateTime dtTo = rsTasks["TaskDueDate"].dtValue;
                    oAppointment.Start = dtFrom;
                    oAppointment.End = dtTo;
                    // All-day means the start is exactly 00:00:00 and the end exactly 23:59:59. A
                    // task from 00:00:00 to 23:59:00 stays a timed appointment. On import,
                    // glSaveRemoteAppointmentToLocal maps all-day items back to this same time
                    // span.
                    oAppointment.IsAllDayEvent = ((dtFrom.Hour == 0) && (dtFrom.Minute == 0) && (dtFrom.Second == 0) && (dtTo.Hour == 23) && (dtTo.Minute == 59) && (dtTo.Second == 59));
                    oAppointment.Location = rsTasks["TaskLocation"].sValue;
                    oAppointment.Subject = rsTasks["TaskDesc"].sValue;
                    // The body is replaced on every push with the plain-text TaskText, which is
                    // read separately because it is not in the recordset.
                    oAppointment.Body = new MessageBody();
                    oAppointment.Body.Text = DataMethods.gsGetDBValue(oClientInfo, "TaskText", "tsTasks", "TaskID=" + rsTasks["TaskID"].lValue.ToString(), "", wfEnumDataSources.wfDataSourceDefault);
                    oAppointment.Body.BodyType = BodyType.Text;
                    // Local importance 1 maps to Low and 2 to High, and any other value maps to
                    // Normal. The import maps Normal back to 0.
                    switch (rsTasks["Importance"].lValue)
                    {
                        case 1:
                            oAppointment.Importance = Importance.Low;
                            break;
                        case 2:
                            oAppointment.Importance = Importance.High;
                            break;
                        default:
                            oAppointment.Importance = Importance.Normal;
                            break;
                    }

                    if (rsTasks["IsPrivate"].bValue)
                        oAppointment.Sensitivity = Sensitivity.Private;
                    else
                        oAppointment.Sensitivity = Sensitivity.Normal;

                    // A reminder is set only when ReminderDate is present and no more than two
                    // days in the past. A reminder date three days ago clears the reminder.
                    if ((rsTasks["ReminderDate"].sValue.Length > 0) && (rsTasks["ReminderDate"].dtValue >= DateTime.Now.AddDays(-2)))
                    {
                        oAppointment.ReminderDueBy = rsTasks["ReminderDate"].dtValue;
                        oAppointment.IsReminderSet = true;
                    }
                    else
                        oAppointment.IsReminderSet = false;

                    // Recurrence is built only when both TaskCycle and TaskSeriesID are positive.
                    // The due date is the pattern's start. A null pattern leaves the item's
                    // current recurrence unchanged.
                    if (rsTasks["TaskCycle"].lValue > 0 && (rsTasks["TaskSeriesID"].lValue > 0))
                    {
                        ExchangeRecurrence oRecurrencePattern = mGetRecurrencePattern(oClientInfo, rsTasks["TaskCycle"].lValue, rsTasks["TaskSeriesID"].lValue, dtTo);
                        if (oRecurrencePattern != null)
                        {
                            oAppointment.Recurrence = oRecurrencePattern;
                        }
                    }
                    // New items are saved into the given folder and then linked to the task by
                    // their new Exchange id. Existing items are overwritten with AlwaysOverwrite.
                    // Neither path sends invitations.
                    if (isNew)
                    {
                        oAppointment.Save(oCalenderFolderID, SendInvitationsMode.SendToNone);
                        ExchangeMethods.gUpdateExchangeItem(oClientInfo, lConnectionID, wfEnumEntities.Tasks, lTaskID, oAppointment.Id.UniqueId, DateTime.Now);
                    }
                    else
                        oAppointment.Update(ConflictResolutionMode.AlwaysOverwrite, SendInvitationsOrCancellationsMode.SendToNone);
                    rsTasks.MoveNext();
                }
                return true;
            }
            catch (Exception e)
            {
                // Only an HTTP 401 wrapped in a WebException escapes this method. Every other
                // failure is logged here and turned into false.
                if (e.InnerException as System.Net.WebException != null)
                {
                    System.Net.WebException webException = (System.Net.WebException)e.InnerException;
                    if (webException.Response as System.Net.HttpWebResponse != null)
                    {
                        System.Net.HttpStatusCode statusCode = ((System.Net.HttpWebResponse)webException.Response).StatusCode;
                        if (statusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            throw;
                        }
                    }
                }
                if (LogInfo)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Exchange Appointment gSyncLocalItems: ConnectionID=");
                    sb.Append(lConnectionID);
                    sb.Append(" / TaskID=");
                    sb.Append(lTaskID);
                    // For EWS service errors the numeric ErrorCode is logged together with the
                    // message.
                    if (e is ServiceResponseException ErrorException)
                    {
                        sb.Append(" / ErrorCode=");
                        sb.Append((Int32)ErrorException.ErrorCode);
                        sb.Append(" / Message=");
                        sb.Append(ErrorException.Message);
                    }
                    else
                    {
                        sb.Append(" / Message=");
                        sb.Append(e.Message);
                    }
                    sb.Append(" / StackTrace=");
                    sb.Append(e.StackTrace);
                    oClientInfo.LogSysEvent(sb.ToString());
                    // The full exception text is logged a second time, which also covers any inner
                    // exceptions.
                    oClientInfo.LogSysEvent(e.ToString());
                }
                return false;
            }
        }

        /// <summary>
        /// Builds an EWS recurrence from the task's tsTaskSeries row, starting at the due date. It
        /// returns null when the row is missing or when TaskCycle is outside 1 to 8.
        /// </summary>
        private ExchangeRecurrence mGetRecurrencePattern(ClientInfo oClientInfo, int lTaskCycle, int lTaskSeriesID, DateTime dtTaskDueDate)
        {
            ExchangeRecurrence retVal = null;
            Recordset rsSeries = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTaskSeries", "TaskSeriesID=" + lTaskSeriesID.ToString());
            if (!rsSeries.EOF)
            {
                int lInterval;
                switch (lTaskCycle)
                {
                    case 1:
                        // Daily: an interval below 1 is raised to 1, so a stored SeriesDayCount of
                        // 0 means every day.
                        lInterval = rsSeries["SeriesDayCount"].lValue;
                        if (lInterval < 1) lInterval = 1;
                        retVal = new ExchangeRecurrence.DailyPattern(dtTaskDueDate, lInterval);
                        break;
                    // Cycles 2 and 3 both become a weekly pattern. The chosen days are added in
                    // order from Monday to Sunday, and an empty selection gives an empty day
                    // array.
                    case 2:
                    case 3:
                        lInterval = rsSeries["SeriesWeekCount"].lValue;
                        bool bMonday = rsSeries["Monday"].bValue;
                        bool bTuesday = rsSeries["Tuesday"].bValue;
                        bool bWednesday = rsSeries["Wednesday"].bValue;
                        bool bThursday = rsSeries["Thursday"].bValue;
                        bool bFriday = rsSeries["Friday"].bValue;
                        bool bSaturday = rsSeries["Saturday"].bValue;
                        bool bSunday = rsSeries["Sunday"].bValue;

                        var weekdays = new System.Collections.Generic.List<DayOfTheWeek>(7);
                        if (bMonday) weekdays.Add(DayOfTheWeek.Monday);
                        if (bTuesday) weekdays.Add(DayOfTheWeek.Tuesday);
                        if (bWednesday) weekdays.Add(DayOfTheWeek.Wednesday);
                        if (bThursday) weekdays.Add(DayOfTheWeek.Thursday);
                        if (bFriday) weekdays.Add(DayOfTheWeek.Friday);
                        if (bSaturday) weekdays.Add(DayOfTheWeek.Saturday);
                        if (bSunday) weekdays.Add(DayOfTheWeek.Sunday);
                        retVal = new ExchangeRecurrence.WeeklyPattern(dtTaskDueDate, lInterval, weekdays.ToArray());

                        break;
                    // Cycles 4, 5, 7 and 8 become monthly patterns. SeriesMonthMode 1 means a
                    // fixed day of the month, and any other mode means a relative weekday.
                    case 4:
                    case 5:
                    case 7:
                    case 8:
                        lInterval = rsSeries["SeriesMonthCount"].lValue;
                        if (rsSeries["SeriesMonthMode"].lValue == 1)
                        {
                            retVal = new ExchangeRecurrence.MonthlyPattern(dtTaskDueDate, lInterval, rsSeries["SeriesMonthDayCount"].lValue);
                        }
                        else
                        {
                            // SeriesMonthDayID is cast straight to DayOfTheWeek. This matches the
                            // import, which stores that enum value unchanged.
                            DayOfTheWeek weekDay = (DayOfTheWeek)rsSeries["SeriesMonthDayID"].lValue;
                            // Week ids start at 1 and the EWS index starts at First = 0, so 1
                            // becomes First and 5 becomes Last.
                            DayOfTheWeekIndex weekIndex = (DayOfTheWeekIndex)(rsSeries["SeriesMonthWeekID"].lValue - 1);
                            retVal = new ExchangeRecurrence.RelativeMonthlyPattern(dtTaskDueDate, lInterval, weekDay, weekIndex);
                        }
                        break;

                    case 6:
                        // Yearly mode 1 takes its month and day from the due date, not from the
                        // stored series fields.
                        if (rsSeries["SeriesYearMode"].lValue == 1)
                        {
                            retVal = new ExchangeRecurrence.YearlyPattern(dtTaskDueDate, (Month)dtTaskDueDate.Month, dtTaskDueDate.Day);
                        }
                        else
                        {
                            int dayID = rsSeries["SeriesYearDayID"].lValue;
                            DayOfTheWeek weekDay;
                            // Local day ids run from 1 for Monday to 7 for Sunday, as written in
                            // the import. In DayOfTheWeek Sunday is 0, so 7 is remapped, while 1
                            // to 6 already line up with Monday to Saturday.
                            if (dayID == 7)
                            {
                                weekDay = DayOfTheWeek.Sunday;
                            }
                            else
                            {
                                weekDay = (DayOfTheWeek)dayID;
                            }
                            // SeriesYearMonthID is cast straight to Month, where January is 1.
                            Month month = (Month)rsSeries["SeriesYearMonthID"].lValue;
                            DayOfTheWeekIndex weekIndex = (DayOfTheWeekIndex)(rsSeries["SeriesYearWeekID"].lValue - 1);
                            retVal = new ExchangeRecurrence.RelativeYearlyPattern(dtTaskDueDate, month, weekDay, weekIndex);
                        }
                        break;

                }

                // Range settings apply only when a pattern was built. A TaskCycleCount of 5 gives
                // 6 occurrences. The end date is set after the count whenever SeriesEndDate holds
                // a real date.
                if (retVal != null)
                {
                    int lCountProp = rsSeries["TaskCycleCount"].lValue;
                    if (lCountProp > 0)
                    {
                        retVal.NumberOfOccurrences = lCountProp + 1;
                    }
                    if (rsSeries["SeriesEndDate"].dtValue > DateTime.MinValue)
                        retVal.EndDate = rsSeries["SeriesEndDate"].dtValue;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Pulls changes from the Exchange folder into local tasks, one page of up to 10 changes at
        /// a time. Each page advances the stored SyncState only when it was processed without
        /// errors.
        /// </summary>
        public override void gSyncRemoteItems()
        {
            bool moreChangesAvailable = false;
            try
            {
                // Without a resolved folder the method does nothing, and the error count is not
                // touched.
                if (oFolder != null)
                {
                    int lSynced = 0;
                    string sSyncState = DataMethods.gsGetDBValue(moClientInfo, "SyncState", "tdExchangeConnections", "ExchangeConnectionID=" + mlConnectionID.ToString(), "", wfEnumDataSources.wfDataSourceDefault);
                    // When no SyncState is stored and TransferPreviousItems is false, all existing
                    // changes are paged through with ids only and thrown away. The resulting state
                    // is saved, so only later changes get imported. When the flag is true, the
                    // empty state stays and the loop below imports everything in the folder.
                    if (sSyncState.bIsNullOrEmpty())
                    {
                        bool bTransferPrevious = DataMethods.gbGetDBValue(moClientInfo, "TransferPreviousItems", "tdExchangeConnections", "ExchangeConnectionID=" + mlConnectionID.ToString(), false, wfEnumDataSources.wfDataSourceDefault);
                        if (!bTransferPrevious)
                        {
                            do
                            {
                                ChangeCollection<ItemChange> icc = moExchangeService.SyncFolderItems(oFolder, PropertySet.IdOnly, null, 10, SyncFolderItemsScope.NormalItems, sSyncState);
                                sSyncState = icc.SyncState;
                                moreChangesAvailable = icc.MoreChangesAvailable;
                            } while (moreChangesAvailable);
                            DataMethods2.glDBUpdate(moClientInfo, "tdExchangeConnections", "SyncState=" + sSyncState.gs2Sql(), "ExchangeConnectionID=" + mlConnectionID.ToString());
                        }
                    }
                    int lLastDays = DataMethods.glGetDBValue(moClientInfo, "ISNULL(LastDays,30)", "tdExchangeConnections", "ExchangeConnectionID=" + mlConnectionID.ToString(), 0, wfEnumDataSources.wfDataSourceDefault);
                    // sync changes from the specified starting point
                    moreChangesAvailable = false;
                    // Each page reloads SyncState from the database. A page that ends with errors
                    // therefore never saves its state and is fetched again on the next run.
                    do
                    {
                        sSyncState = DataMethods.gsGetDBValue(moClientInfo, "SyncState", "tdExchangeConnections", "ExchangeConnectionID=" + mlConnectionID.ToString(), "", wfEnumDataSources.wfDataSourceDefault);
                        // Only the id and End are fetched at first. Full properties are loaded
                        // later, and only for items that pass the filters.
                        PropertySet ps = new PropertySet(BasePropertySet.IdOnly, AppointmentSchema.End);
                        ChangeCollection<ItemChange> icc = moExchangeService.SyncFolderItems(oFolder, ps, null, 10, SyncFolderItemsScope.NormalItems, sSyncState);
                        if (icc.Count == 0)
                        {
                        }
                        else
                        {
                            // The three collections split one page into items to load and save,
                            // deletes that are still queued, and items to ignore.
                            List<Item> lstSyncedItems = new List<Item>();
                            HashSet<string> lstPendingDeletedItems = new HashSet<string>();
                            HashSet<string> lstOldItems = new HashSet<string>();
                            foreach (ItemChange ic in icc)
                            {
                                // Deletes whose id is still queued in tdExchangePendingDeletes for
                                // this connection are skipped, and no local task is removed for
                                // them. The id comparison is case-sensitive.
                                if (ic.ChangeType == ChangeType.Delete)
                                {
                                    if (DataMethods.gbDBExists(moClientInfo, "PendingDeleteItemID", "tdExchangePendingDeletes", "DeletedExchangeItemID=" + DataTools.gsStr2Sql(ic.ItemId.UniqueId) + " COLLATE Latin1_General_CS_AS  AND Entity='Appointment' AND ExchangeConnectionID=" + mlConnectionID.ToString(), wfEnumDataSources.wfDataSourceDefault))
                                        lstPendingDeletedItems.Add(ic.ItemId.UniqueId);

                                    continue;
                                }
                                else
                                {
                                    if (ic.Item == null)
                                        continue;
                                    // The exact type must be Appointment. Any other item type,
                                    // including subclasses, is ignored and logged.
                                    if (ic.Item.GetType() == typeof(Appointment))
                                    {
                                        Appointment oActAppt = (Appointment)ic.Item;

                                        DateTime dtBase = moClientInfo.oClientProperties.dtBookingDate;
                                        dtBase = dtBase.Date;
                                        DateTime dtCutDate = dtBase.AddDays(-lLastDays);
                                        // An appointment whose end date falls before the cut is
                                        // ignored. An End of MinValue counts as having no end, and
                                        // such items are kept.
                                        if ((oActAppt.End > DateTime.MinValue) && (oActAppt.End.Date < dtCutDate))
                                        {
                                            lstOldItems.Add(ic.ItemId.UniqueId);
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        lstOldItems.Add(ic.ItemId.UniqueId);
                                        if (LogInfo)
                                            moClientInfo.LogSysEvent("ConnectionID:" + mlConnectionID.ToString() + " nicht von Appointment-Type : " + ic.Item.GetType().ToString());
                                        continue;
                                    }
                                }
                                // Only items that passed every filter reach the batch property
                                // load.
                                lstSyncedItems.Add(ic.Item);
                            }
                            // alle Appointments laden
                            if (lstSyncedItems.Count > 0)
                            {
                                ps = new PropertySet(BasePropertySet.FirstClassProperties);
                                // TextBody is requested only for versions not listed here. The
                                // listed versions get first-class properties only.
                                if ((moEWSVersion != ExchangeVersion.Exchange2007_SP1) &&
                                    (moEWSVersion != ExchangeVersion.Exchange2010) &&
                                    (moEWSVersion != ExchangeVersion.Exchange2010_SP1) &&
                                    (moEWSVersion != ExchangeVersion.Exchange2010_SP2))
                                {
                                    ps.Add(ItemSchema.TextBody);
                                }
                                // A single batch call loads the properties of the whole page,
                                // which saves one round trip per item.
                                moExchangeService.LoadPropertiesForItems(lstSyncedItems, ps);
                            }
                            // The second pass keeps the server's change order. Deletes remove
                            // local tasks, and creates and updates are saved locally.
                            foreach (ItemChange item in icc)
                            {
                                if (lstPendingDeletedItems.Contains(item.ItemId.UniqueId))
                                    continue;
                                if (lstOldItems.Contains(item.ItemId.UniqueId))
                                    continue;

                                if (item.ChangeType == ChangeType.Delete)
                                    gbDeleteRemoteAppointmentInLocal(moClientInfo, mlConnectionID, item.ItemId.UniqueId);
                                else
                                {
                                    if (item.Item == null)
                                        continue;
                                    Appointment appointment = (Appointment)item.Item;
                                    glSaveRemoteAppointmentToLocal(moClientInfo, mlConnectionID, oFolder, msOwner, mlResourceID, appointment);
                                }
                            }
                        }
                        // Success is judged from the shared error text, which
                        // glSaveRemoteAppointmentToLocal fills when it fails. Errors already
                        // present before this page would also stop the loop.
                        if (moClientInfo.oErrors.sErrText().Length == 0)
                        {
                            DataMethods2.glDBUpdate(moClientInfo, "tdExchangeConnections", "SyncState=" + icc.SyncState.gs2Sql(), "ExchangeConnectionID=" + mlConnectionID.ToString());
                            lSynced = lSynced + 1;
                        }
                        else
                        {
                            if (LogInfo)
                                moClientInfo.LogSysEvent("SyncRemoteItems: ConnectionID: " + mlConnectionID.ToString() + " / " + moClientInfo.oErrors.sErrText());
                            // The error text is cleared so it does not block the next connection.
                            // The loop then stops, and the failed page's state is not saved.
                            moClientInfo.oErrors.bClear();
                            ExchangeMethods.mIncreaseErrorCount(moClientInfo, mlConnectionID);
                            break;
                        }
                        moreChangesAvailable = icc.MoreChangesAvailable;
                    } while (moreChangesAvailable);
                    // The count is reset when at least one page was committed. An empty page
                    // counts as committed.
                    if (lSynced > 0)
                        ExchangeMethods.mEmptyErrorCount(moClientInfo, mlConnectionID);
                }
            }
            catch (Exception e)
            {
                // The same 401 handling as in gSyncLocalItems.
                if (mlSetInaktivOption == -1 && e.InnerException as System.Net.WebException != null)
                {
                    System.Net.WebException webException = (System.Net.WebException)e.InnerException;
                    if (webException.Response as System.Net.HttpWebResponse != null)
                    {
                        System.Net.HttpStatusCode statusCode = ((System.Net.HttpWebResponse)webException.Response).StatusCode;
                        if (statusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            ExchangeMethods.mSetInActive(moClientInfo, mlConnectionID);
                        }
                    }
                }
                ExchangeMethods.mIncreaseErrorCount(moClientInfo, mlConnectionID);
                if (LogInfo)
                {
                    moClientInfo.LogSysEvent("gSyncRemoteItems " + mlConnectionID.ToString() + " / Appointment:" + e.Message + " StackTrace:" + e.StackTrace);
                }
                return;
            }
        }

        /// <summary>
        /// Turns a stored folder id into a FolderId. An empty id means the default Calendar folder,
        /// and an id that cannot be parsed gives null.
        /// </summary>
        public FolderId goGetConnectionAppointmentFolder(ClientInfo oClientInfo, ExchangeService oExchangeService, string sCalendarExchangeFolderID)
        {
            FolderId retVal = null;
            if (sCalendarExchangeFolderID.Length > 0)
            {
                try
                {
                    retVal = new FolderId(sCalendarExchangeFolderID);
                }
                catch (Exception)
                {
                    retVal = null;
                }
            }
            else
                retVal = new FolderId(WellKnownFolderName.Calendar);

            return retVal;
        }

        /// <summary>
        /// Applies a remote delete to the local data. It always returns true unless it deletes a
        /// task with exactly one allocation row, in which case it returns the result of loading and
        /// deleting that task.
        /// </summary>
        public bool gbDeleteRemoteAppointmentInLocal(ClientInfo oClientInfo, int lConnectionID, string sItemID)
        {
            // The task is found through the link row for this connection. The Exchange id is
            // compared case-sensitively.
            int lTaskID = DataMethods.glGetDBValue(oClientInfo, "TaskID", "tsTasks t LEFT JOIN tdExchangeRecordItems eri ON  t.TaskID=eri.RecordID AND eri.ExchangeConnectionID=" + lConnectionID + " AND eri.EntityID=" + (int)wfEnumEntities.Tasks, "ExchangeItemID=" + sItemID.gs2Sql() + " COLLATE Latin1_General_CS_AS ");
            if (lTaskID > 0)
            {
                FastRecordset frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "t.ResourcePlanningID,ra.PlanningAllocationID,ra.ResourceID", "tsTasks t LEFT JOIN tdResourceAllocation ra ON ra.AllocationPlanID=t.ResourcePlanningID", "t.TaskID=" + lTaskID, "", "");
                // With a single allocation row the whole local task is deleted.
                if (frs.RecordCount == 1)
                {
                    LocalAppointment oAppointment = new LocalAppointment();
                    if (oAppointment.gbLoad(oClientInfo, lTaskID))
                        return oAppointment.gbDel();
                    else
                        return false;
                }
                else if (frs.RecordCount > 1)
                {
                    // With several allocations only the one for this connection's resource is
                    // removed and the task is kept. That resource is read from
                    // tdExchangeConnections.
                    int lResourceID = DataMethods.glGetDBValue(oClientInfo, "ResourceID", "tdExchangeConnections", "ExchangeConnectionID=" + lConnectionID, 0, wfEnumDataSources.wfDataSourceDefault);
                    if (lResourceID > 0)
                    {
                        int lAllocID = 0;
                        while (!frs.EOF)
                        {
                            // Columns are read by position: 0 is the planning, 1 the allocation
                            // and 2 the resource.
                            if (frs[2].lValue == lResourceID)
                            {
                                lAllocID = frs[1].lValue;
                                break;
                            }
                            frs.MoveNext();
                        }
                        if (lAllocID > 0)
                        {
                            // After the break the recordset still points at the matched row, so
                            // this reads that row's planning id.
                            int lPlanningID = frs[0].lValue;
                            Planning oPlanning = new Planning();
                            oPlanning.bRemoveFromAlloc(oClientInfo, lPlanningID, lAllocID, 0, false);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Finds the linked task id for the appointment, with 0 when there is none, and passes it
        /// to the overload below.
        /// </summary>
        public Int32 glSaveRemoteAppointmentToLocal(ClientInfo oClientInfo, int lConnectionID, FolderId oCalenderFolderID, string sCreatorName, int lResourceID, Appointment oExchangeAppointment)
        {
            int lTaskID = DataMethods.glGetDBValue(oClientInfo, "TaskID", "tsTasks t LEFT JOIN tdExchangeRecordItems eri ON t.TaskID=eri.RecordID AND eri.ExchangeConnectionID=" + lConnectionID + " AND eri.EntityID=" + (int)wfEnumEntities.Tasks, "ExchangeItemID=" + oExchangeAppointment.Id.UniqueId.gs2Sql() + " COLLATE Latin1_General_CS_AS");
            return glSaveRemoteAppointmentToLocal(oClientInfo, lConnectionID, oCalenderFolderID, sCreatorName, lResourceID, lTaskID, oExchangeAppointment);
        }

        /// <summary>
        /// Imports one Exchange appointment into a local task, creating the task or updating it. It
        /// returns the task id, or the id as found so far when the import fails. Failures are added
        /// to oErrors instead of being thrown.
        /// </summary>
        public Int32 glSaveRemoteAppointmentToLocal(ClientInfo oClientInfo, int lConnectionID, FolderId oCalenderFolderID, string sCreatorName, int lResourceID, int lTaskID, Appointment oExchangeAppointment)
        {
            try
            {
                // The time is captured before saving and later written as the link's sync time.
                // Local edits made after this moment then count as changes for the next push.
                DateTime dtSaving = DateTime.Now;
                LocalAppointment oExistingAppointment = new LocalAppointment();
                // gbNew prepares a blank member for the new-task case. A successful gbLoad below
                // replaces it with the stored task.
                oExistingAppointment.gbNew(oClientInfo);
                string taskUID = null;
                // Reading ICalUid can throw, and any such error is ignored, leaving taskUID null.
                try
                {
                    taskUID = oExchangeAppointment.ICalUid;
                    if (!String.IsNullOrEmpty(taskUID))
                        oExistingAppointment.oMember.set_Prop("TaskUID", taskUID);
                }
                catch { }
                // Without a link, a task with the same TaskUID is matched instead. This is how a
                // task pushed earlier is recognized when it comes back.
                if ((lTaskID == 0) && !String.IsNullOrEmpty(taskUID))
                {
                    lTaskID = DataMethods.glGetDBValue(oClientInfo, "TaskID", "tsTasks", "TaskUID=" + taskUID.gs2Sql());
                }
                if (lTaskID > 0)
                {
                    if (oExistingAppointment.gbLoad(oClientInfo, lTaskID))
                    {
                        // When the local ChangeDate is the same as or later than the Exchange
                        // modification time, the task is returned unchanged and the link is not
                        // stamped. A missing ChangeDate reads as tick 0, so the remote version
                        // wins.
                        if (oExistingAppointment.oMember.get_dtProp("ChangeDate", new DateTime(0)) >= oExchangeAppointment.LastModifiedTime)
                            return lTaskID;
                    }
                    else
                        lTaskID = 0;
                }
                if (lTaskID == 0)
                {
                    // Only new tasks record the connection that imported them, which
                    // gbDeleteAllLocalAppointments uses later. The creator name is set for new
                    // tasks only as well.
                    oExistingAppointment.oMember.set_Prop("ImportedFromExchangeConnectionID", System.Convert.ToInt32(lConnectionID));
                    oExistingAppointment.oMember.set_Prop("UserName", sCreatorName);
                    oExistingAppointment.oMember.set_Prop("CreatorName", sCreatorName);
                }
                try
                {
                    // The reminder is stored as separate date and time strings. Errors while
                    // reading it are ignored.
                    if (oExchangeAppointment.IsReminderSet)
                    {
                        oExistingAppointment.oMember.set_Prop("ReminderDate", oExchangeAppointment.ReminderDueBy.ToShortDateString());
                        oExistingAppointment.oMember.set_Prop("ReminderTime", oExchangeAppointment.ReminderDueBy.ToLongTimeString());
                    }
                }
                catch { }
                // The location is cut to 100 characters.
                oExistingAppointment.oMember.set_Prop("TaskLocation", oExchangeAppointment.Location.gsLeft(100));
                oExistingAppointment.oMember.set_Prop("TaskDesc", oExchangeAppointment.Subject);
                oExistingAppointment.oMember.set_Prop("TaskText", ExchangeMethods.msGetBodyText(oExchangeAppointment));
                switch (oExchangeAppointment.Importance)
                {
                    case Importance.High:
                        oExistingAppointment.oMember.set_Prop("Importance", 2);
                        break;
                    case Importance.Low:
                        oExistingAppointment.oMember.set_Prop("Importance", 1);
                        break;
                    default:
                        oExistingAppointment.oMember.set_Prop("Importance", 0);
                        break;
                }

                if (oExchangeAppointment.Sensitivity == Sensitivity.Private)
                    oExistingAppointment.oMember.set_Prop("IsPrivate", true);
                else
                    oExistingAppointment.oMember.set_Prop("IsPrivate", false);

                // Maps the EWS recurrence onto the local series properties. Each pattern type sets
                // its own TaskCycle code.
                if (oExchangeAppointment.Recurrence != null)
                {
                    switch (oExchangeAppointment.Recurrence.GetType())
                    {
                        case Type t when t == typeof(ExchangeRecurrence.DailyPattern):
                            ExchangeRecurrence.DailyPattern oDailyPattern = (ExchangeRecurrence.DailyPattern)oExchangeAppointment.Recurrence;
                            oExistingAppointment.oMember.set_Prop("TaskCycle", 1);
                            oExistingAppointment.oMember.set_Prop("SeriesDayCount", oDailyPattern.Interval);
                            oExistingAppointment.oMember.set_Prop("SeriesDayMode", 0);
                            break;
                        // Each weekday is stored as -1. Weekday expands to Monday through Friday
                        // and WeekendDay to Saturday and Sunday.
                        case Type t when t == typeof(ExchangeRecurrence.WeeklyPattern):
                            ExchangeRecurrence.WeeklyPattern oWeeklyPattern = (ExchangeRecurrence.WeeklyPattern)oExchangeAppointment.Recurrence;
                            oExistingAppointment.oMember.set_Prop("TaskCycle", 2);
                            oExistingAppointment.oMember.set_Prop("SeriesWeekCount", oWeeklyPattern.Interval);
                            foreach (DayOfTheWeek recordedDay in oWeeklyPattern.DaysOfTheWeek)
                            {
                                switch (recordedDay)
                                {
                                    case DayOfTheWeek.Monday:
                                        oExistingAppointment.oMember.set_Prop("Monday", -1);
                                        break;
                                    case DayOfTheWeek.Tuesday:
                                        oExistingAppointment.oMember.set_Prop("Tuesday", -1);
                                        break;
                                    case DayOfTheWeek.Wednesday:
                                        oExistingAppointment.oMember.set_Prop("Wednesday", -1);
                                        break;
                                    case DayOfTheWeek.Thursday:
                                        oExistingAppointment.oMember.set_Prop("Thursday", -1);
                                        break;
                                    case DayOfTheWeek.Friday:
                                        oExistingAppointment.oMember.set_Prop("Friday", -1);
                                        break;
                                    case DayOfTheWeek.Saturday:
                                        oExistingAppointment.oMember.set_Prop("Saturday", -1);
                                        break;
                                    case DayOfTheWeek.Sunday:
                                        oExistingAppointment.oMember.set_Prop("Sunday", -1);
                                        break;
                                    case DayOfTheWeek.Weekday:
                                        oExistingAppointment.oMember.set_Prop("Monday", -1);
                                        oExistingAppointment.oMember.set_Prop("Tuesday", -1);
                                        oExistingAppointment.oMember.set_Prop("Wednesday", -1);
                                        oExistingAppointment.oMember.set_Prop("Thursday", -1);
                                        oExistingAppointment.oMember.set_Prop("Friday", -1);
                                        break;
                                    case DayOfTheWeek.WeekendDay:
                                        oExistingAppointment.oMember.set_Prop("Saturday", -1);
                                        oExistingAppointment.oMember.set_Prop("Sunday", -1);
                                        break;
                                    default:
                                        if (LogInfo)
                                            oClientInfo.LogSysEvent("Exhange SaveglSaveAppointmentTask WeeklyPattern nicht verarbeitet: " + recordedDay.ToString());
                                        break;
                                }
                            }

                            // When Monday through Friday are all set, the pattern becomes daily
                            // cycle 1 in SeriesDayMode 1 with the weekly interval. This also
                            // happens when weekend days are set as well.
                            if ((oExistingAppointment.oMember.get_lProp("Monday", 0) == -1) &&
                                (oExistingAppointment.oMember.get_lProp("Tuesday", 0) == -1) &&
                                (oExistingAppointment.oMember.get_lProp("Wednesday", 0) == -1) &&
                                (oExistingAppointment.oMember.get_lProp("Thursday", 0) == -1) &&
                                (oExistingAppointment.oMember.get_lProp("Friday", 0) == -1))
                            {
                                oExistingAppointment.oMember.set_Prop("TaskCycle", 1);
                                oExistingAppointment.oMember.set_Prop("SeriesDayMode", 1);
                                oExistingAppointment.oMember.set_Prop("SeriesDayCount", oWeeklyPattern.Interval);
                                oExistingAppointment.oMember.set_Prop("SeriesWeekCount", 0);
                            }

                            break;

                        case Type t when t == typeof(ExchangeRecurrence.MonthlyPattern):
                            ExchangeRecurrence.MonthlyPattern oMonthlyPattern = (ExchangeRecurrence.MonthlyPattern)oExchangeAppointment.Recurrence;
                            oExistingAppointment.oMember.set_Prop("TaskCycle", 4);
                            oExistingAppointment.oMember.set_Prop("SeriesMonthMode", 1);
                            oExistingAppointment.oMember.set_Prop("SeriesMonthCount", oMonthlyPattern.Interval);
                            oExistingAppointment.oMember.set_Prop("SeriesMonthDayCount", oMonthlyPattern.DayOfMonth);
                            break;

                        // DayOfTheWeek is stored as its raw enum value, which matches the direct
                        // cast back in mGetRecurrencePattern.
                        case Type t when t == typeof(ExchangeRecurrence.RelativeMonthlyPattern):
                            ExchangeRecurrence.RelativeMonthlyPattern oRelativeMonthlyPattern = (ExchangeRecurrence.RelativeMonthlyPattern)oExchangeAppointment.Recurrence;
                            oExistingAppointment.oMember.set_Prop("TaskCycle", 4);
                            oExistingAppointment.oMember.set_Prop("SeriesMonthCount", oRelativeMonthlyPattern.Interval);
                            oExistingAppointment.oMember.set_Prop("SeriesMonthMode", 2);
                            oExistingAppointment.oMember.set_Prop("SeriesMonthDayID", oRelativeMonthlyPattern.DayOfTheWeek);
                            oExistingAppointment.oMember.set_Prop("SeriesMonthWeekID", lGetDorradorWeekID(oRelativeMonthlyPattern.DayOfTheWeekIndex));
                            break;
                        // A yearly pattern sets mode 1 with day and month, and the month is stored
                        // as an integer.
                        case Type t when t == typeof(ExchangeRecurrence.YearlyPattern):
                            ExchangeRecurrence.YearlyPattern oYearlyPattern = (ExchangeRecurrence.YearlyPattern)oExchangeAppointment.Recurrence;
                            oExistingAppointment.oMember.set_Prop("TaskCycle", 6);
                            oExistingAppointment.oMember.set_Prop("SeriesDayCount", 1);
                            oExistingAppointment.oMember.set_Prop("SeriesYearMode", 1);
                            oExistingAppointment.oMember.set_Prop("SeriesYearDayCount", oYearlyPattern.DayOfMonth);
                            oExistingAppointment.oMember.set_Prop("SeriesYearMonthID", DataTypeFunctions.glCInt(oYearlyPattern.Month));
                            break;
                        case Type t when t == typeof(ExchangeRecurrence.RelativeYearlyPattern):
                            ExchangeRecurrence.RelativeYearlyPattern oRelativeYearlyPattern = (ExchangeRecurrence.RelativeYearlyPattern)oExchangeAppointment.Recurrence;
                            oExistingAppointment.oMember.set_Prop("TaskCycle", 6);
                            oExistingAppointment.oMember.set_Prop("SeriesDayCount", 1);
                            oExistingAppointment.oMember.set_Prop("SeriesYearWeekID", lGetDorradorWeekID(oRelativeYearlyPattern.DayOfTheWeekIndex));
                            oExistingAppointment.oMember.set_Prop("SeriesYearMode", 2);
                            oExistingAppointment.oMember.set_Prop("SeriesYearMonthID", DataTypeFunctions.glCInt(oRelativeYearlyPattern.Month));
                            // Monday to Sunday become ids 1 to 7. Values such as Day or Weekday
                            // leave SeriesYearDayID unchanged.
                            switch (oRelativeYearlyPattern.DayOfTheWeek)
                            {
                                case DayOfTheWeek.Monday:
                                    oExistingAppointment.oMember.set_Prop("SeriesYearDayID", 1);
                                    break;
                                case DayOfTheWeek.Tuesday:
                                    oExistingAppointment.oMember.set_Prop("SeriesYearDayID", 2);
                                    break;
                                case DayOfTheWeek.Wednesday:
                                    oExistingAppointment.oMember.set_Prop("SeriesYearDayID", 3);
                                    break;
                                case DayOfTheWeek.Thursday:
                                    oExistingAppointment.oMember.set_Prop("SeriesYearDayID", 4);
                                    break;
                                case DayOfTheWeek.Friday:
                                    oExistingAppointment.oMember.set_Prop("SeriesYearDayID", 5);
                                    break;
                                case DayOfTheWeek.Saturday:
                                    oExistingAppointment.oMember.set_Prop("SeriesYearDayID", 6);
                                    break;
                                case DayOfTheWeek.Sunday:
                                    oExistingAppointment.oMember.set_Prop("SeriesYearDayID", 7);
                                    break;
                            }

                            break;
                        // Any other pattern type turns recurrence off and is logged.
                        default:
                            oExistingAppointment.oMember.set_Prop("TaskCycle", 0);
                            oExistingAppointment.oMember.set_Prop("SeriesDayCount", 0);
                            if (LogInfo)
                                oClientInfo.LogSysEvent("Exchange: glSaveAppointment unbearbeitet Recurrence: " + oExchangeAppointment.Recurrence.GetType().Name.ToString());
                            break;
                    }

                    // Count and end date are copied only when a cycle was mapped and the EWS
                    // pattern has an end.
                    if (oExistingAppointment.oMember.get_lProp("TaskCycle", 0) != 0 && (oExchangeAppointment.Recurrence.HasEnd))
                    {
                        if (oExchangeAppointment.Recurrence.NumberOfOccurrences.HasValue)
                            oExistingAppointment.oMember.set_Prop("TaskCycleCount", oExchangeAppointment.Recurrence.NumberOfOccurrences);
                        if (oExchangeAppointment.Recurrence.EndDate.HasValue)
                            oExistingAppointment.oMember.set_Prop("SeriesEndDate", oExchangeAppointment.Recurrence.EndDate);

                    }
                }

                oExistingAppointment.oMember.set_Prop("CreationDate", oExchangeAppointment.DateTimeCreated);
                // Exchange ends all-day items at the next midnight. A start on day D with an end
                // on day D+1 gives a due date of D, and the times are set to 00:00:00 and
                // 23:59:59.
                if (oExchangeAppointment.IsAllDayEvent)
                {
                    oExistingAppointment.oMember.set_Prop("TaskDate", oExchangeAppointment.Start.Date);
                    oExistingAppointment.oMember.set_Prop("TaskDueDate", oExchangeAppointment.End.Date > oExchangeAppointment.Start.Date ? oExchangeAppointment.End.Date.AddDays(-1) : oExchangeAppointment.Start.Date);
                    oExistingAppointment.oMember.set_Prop("TaskTimeFrom", "00:00:00");
                    oExistingAppointment.oMember.set_Prop("TaskTimeTo", "23:59:59");
                    oExistingAppointment.oMember.set_Prop("TaskType", 5);
                }
                else
                {
                    // Timed items keep their own start and end. TaskType 0 is set only for new
                    // tasks, so existing tasks keep their type.
                    oExistingAppointment.oMember.set_Prop("TaskDate", oExchangeAppointment.Start.Date);
                    oExistingAppointment.oMember.set_Prop("TaskDueDate", oExchangeAppointment.End.Date);
                    oExistingAppointment.oMember.set_Prop("TaskTimeFrom", oExchangeAppointment.Start.ToLongTimeString());
                    oExistingAppointment.oMember.set_Prop("TaskTimeTo", oExchangeAppointment.End.ToLongTimeString());
                    if (lTaskID == 0)
                        oExistingAppointment.oMember.set_Prop("TaskType", 0);
                }
                // A new task gets a single allocation to this connection's resource. Existing
                // allocations only get the new description.
                if (lTaskID == 0)
                {
                    AppointmentResource oAaAppointmentResource = new AppointmentResource();
                    oAaAppointmentResource.lResourceID = lResourceID;
                    oExistingAppointment.AppointmentResources.bAdd(oAaAppointmentResource);
                }
                else if (oExistingAppointment.AppointmentResources != null)
                {
                    foreach (AppointmentResource oAar in oExistingAppointment.AppointmentResources)
                        oAar.sAllocationDesc = oExistingAppointment.oMember.get_sProp("TaskDesc");
                }
                // Series counts are capped at 100, so a count of 250 is stored as 100.
                if (oExistingAppointment.oMember.get_lProp("TaskCycle", 0) > 0)
                {
                    if (oExistingAppointment.oMember.get_lProp("TaskCycleCount", 0) > 100)
                        oExistingAppointment.oMember.set_Prop("TaskCycleCount", 100);
                }

                // A series task dated a year or more ahead is not saved. In that case the id found
                // earlier is returned and the link is not stamped.
                if ((oExistingAppointment.oMember.get_lProp("TaskSeriesID", 0) == 0) ||
                    ((oExistingAppointment.oMember.get_lProp("TaskSeriesID", 0) > 0) && (oExistingAppointment.oMember.get_dtProp("TaskDate", new DateTime(0)) < System.DateTime.Now.AddYears(1))))
                {
                    oExistingAppointment.oMember.set_Prop("NoChangeDateUpdate", true);//Setzen damit bei  Appointment.gbSaveBeforeCommit do nicht das ChangeDate geändert wird
                    bool notFixSeries = false;
                    // The link is written only after a successful save, using the time captured at
                    // the start.
                    lTaskID = oExistingAppointment.glSave(oClientInfo, false, notFixSeries);
                    if (lTaskID > 0)
                        ExchangeMethods.gUpdateExchangeItem(oClientInfo, lConnectionID, wfEnumEntities.Tasks, lTaskID, oExchangeAppointment.Id.UniqueId, dtSaving);
                }
            }
            catch (Exception e)
            {
                // Putting the message into oErrors is what stops the paging loop in
                // gSyncRemoteItems.
                oClientInfo.oErrors.bAdd("Exchange Save Appointment: " + e.Message);
                if (LogInfo)
                {
                    oClientInfo.LogSysEvent("Exchange Save Appointment: " + e.Message + " / " + e.StackTrace);
                }
            }

            return lTaskID;
        }

        /// <summary>
        /// Maps the EWS week index to a local week id. First to Fourth become 1 to 4, and Last or
        /// any other value becomes 4. A Last pattern therefore comes back as Fourth when it is
        /// pushed to Exchange.
        /// </summary>
        private static int lGetDorradorWeekID(DayOfTheWeekIndex oWeekIndex)
        {
            switch (oWeekIndex)
            {
                case DayOfTheWeekIndex.First:
                    return 1;
                case DayOfTheWeekIndex.Second:
                    return 2;
                case DayOfTheWeekIndex.Third:
                    return 3;
                case DayOfTheWeekIndex.Fourth:
                    return 4;
                case DayOfTheWeekIndex.Last:
                    return 4;
                default:
                    return 4;
            }
        }

        /// <summary>
        /// Deletes every local task imported by this connection and resets its sync marks. The next
        /// remote pass then starts from an empty state, and every task linked to the connection
        /// counts as never synced. A non-positive id returns true without doing anything.
        /// </summary>
        public static bool gbDeleteAllLocalAppointments(ClientInfo oClientInfo, int lExchangeConnectionID)
        {
            if (lExchangeConnectionID > 0)
            {
                try
                {
                    // Lösche alle lokalen Termine
                    Recordset rsTasks = DataMethods.grsGetDBRecordset(oClientInfo, "TaskID", "tsTasks", "ImportedFromExchangeConnectionID=" + lExchangeConnectionID.ToString());
                    // Each task is loaded and deleted on its own. Tasks that cannot be loaded are
                    // skipped.
                    while (!rsTasks.EOF)
                    {
                        LocalAppointment oAppointment = new LocalAppointment();
                        if (oAppointment.gbLoad(oClientInfo, rsTasks["TaskID"].lValue))
                            oAppointment.gbDel();
                        rsTasks.MoveNext();
                    }
                    // Clearing SyncState lets gSyncRemoteItems apply its TransferPreviousItems
                    // rule again.
                    DataMethods2.glDBUpdate(oClientInfo, "tdExchangeConnections", "LastSyncDate=NULL,SyncState=NULL", "ExchangeConnectionID=" + lExchangeConnectionID.ToString());
                    DataMethods2.glDBUpdate(oClientInfo, "tdExchangeRecordItems", "LastSyncDate=NULL", "ExchangeConnectionID=" + lExchangeConnectionID.ToString() + " AND EntityID=" + (int)wfEnumEntities.Tasks);
                }
                catch (Exception e)
                {
                    // On failure the error is reported through oErrors and false is returned.
                    // Clearing may have stopped partway.
                    oClientInfo.oErrors.bAdd("Fehler beim Löschen der Termine:" + e.Message);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Mark these ExchangeItems for deleting in outlook
        /// </summary>
        /// <param name="lTaskID"></param>
        public static void gbMarkForDeleting(dorrador.Sys.Data.ClientInfo oClientInfo, int lTaskID)
        {
            // Records where exchange-itemid is not null and entityid=tasks and mit dieser lTaskID markieren
            Recordset rsExchangeRecords = DataMethods.grsGetDBRecordset(oClientInfo, "ExchangeItemID,ExchangeConnectionID", "tdExchangeRecordItems", "isNull(ExchangeItemID,'')<>'' AND EntityID=" + (int)wfEnumEntities.Tasks + " AND RecordID=" + lTaskID.ToString());
            // Every link of this task with a non-empty Exchange id is queued, across all
            // connections. An item that is already queued is not added twice, and the id
            // comparison is case-sensitive.
            while (!rsExchangeRecords.EOF)
            {
                if (!DataMethods.gbDBExists(oClientInfo, "PendingDeleteItemID", "tdExchangePendingDeletes", "DeletedExchangeItemID=" + DataTools.gsStr2Sql(rsExchangeRecords["ExchangeItemID"].sValue) + "  COLLATE Latin1_General_CS_AS  AND Entity='Appointment'  AND ExchangeConnectionID=" + rsExchangeRecords["ExchangeConnectionID"].lValue.ToString(), wfEnumDataSources.wfDataSourceDefault))
                {
                    // Each new queue row gets its key from RecordID.
                    int lNextID = RecordID.glGetNextRecordID(oClientInfo, "tdExchangePendingDeletes");
                    DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdExchangePendingDeletes (PendingDeleteItemID,DeletedExchangeItemID,Entity,ExchangeConnectionID)  VALUES (" + lNextID.ToString() + "," + DataTools.gsStr2Sql(rsExchangeRecords["ExchangeItemID"].sValue) + ",'Appointment'," + rsExchangeRecords["ExchangeConnectionID"].lValue.ToString() + ")");
                }
                rsExchangeRecords.MoveNext();
            }
        }

        /// <summary>
        /// Sends this connection's queued deletes to Exchange. An exception here stops the loop and
        /// is only logged, and the error count is not changed.
        /// </summary>
        public override void gDeleteLocalPendingItems()
        {
            try
            {
                Recordset rsPendingDeletes = DataMethods.grsGetDBRecordset(moClientInfo, "PendingDeleteItemID,DeletedExchangeItemID", "tdExchangePendingDeletes", "Entity='Appointment' AND ExchangeConnectionID=" + mlConnectionID);
                while (!rsPendingDeletes.EOF)
                {
                    gDeleteLocalPendingItem(moClientInfo, mlConnectionID, moExchangeService, oFolder, rsPendingDeletes["PendingDeleteItemID"].lValue, rsPendingDeletes["DeletedExchangeItemID"].sValue);
                    rsPendingDeletes.MoveNext();
                }
            }
            catch (Exception e)
            {
                if (LogInfo)
                {
                    moClientInfo.LogSysEvent("Exchange Appointment gDeleteLocalPendingItems:" + e.Message + " StackTrace: " + e.StackTrace);
                }
            }
        }
        /// <summary>
        /// Soft-deletes one queued item in Exchange and then removes its queue row. The row is also
        /// removed when the item is not found. Any exception keeps the row, so it is tried again on
        /// the next run.
        /// </summary>
        private void gDeleteLocalPendingItem(ClientInfo oClientInfo, int lConnectionID, ExchangeService oExchangeService, FolderId oCalenderFolderID, int lPendingDeleteItemID, string sDeletedExchangeItemID)
        {
            try
            {
                // delete from Exchange
                SearchFilter.IsEqualTo searchFilter = new SearchFilter.IsEqualTo(ItemSchema.Id, sDeletedExchangeItemID);
                // The item is searched by id in the connection folder. Only the first hit is
                // deleted.
                FindItemsResults<Item> findResults = oExchangeService.FindItems(oCalenderFolderID, searchFilter, new ItemView(10));
                if (findResults.TotalCount > 0)
                {
                    Appointment oAppointment = (Appointment)findResults.Items[0];
                    oAppointment.Load();
                    oAppointment.Delete(DeleteMode.SoftDelete);
                }

                DataMethods2.glDBDelete(oClientInfo, "tdExchangePendingDeletes", "PendingDeleteItemID=" + lPendingDeleteItemID.ToString() + " AND ExchangeConnectionID=" + lConnectionID.ToString());
            }
            catch (Exception e)
            {
                if (LogInfo)
                {
                    oClientInfo.LogSysEvent("Exchange Appointment gDeleteLocalPendingItem:" + e.Message + " StackTrace: " + e.StackTrace);
                }
            }
        }
    }
}
