/*
 * Keeps a resource planning and its per-resource allocations in the database. It moves agreed
 * allocations into the calendar table and raises agreement tasks for the users behind those
 * resources. A Planning instance first binds to one planning through lCreate or bInit, which set
 * the client and planning ID that the other instance methods read. Allocations then move from
 * running to agreed by bTransferDirectToAlloc, or to any state through bCreateUserAgreementTasks
 * and bSetState. bRemoveFromAlloc takes calendar entries back off and can reset them to running.
 * Deletion removes the dependent rows before the planning row itself.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Resources
{
    /// <summary>
    /// A resource planning (tdResourcePlannings), e.g. the calendar of an appointment: its resources are
    /// planning allocations (tdResourcePlanningAllocation, with a State); agreed ones are entered in the
    /// calendar (tdResourceAllocation). Users are asked to agree by a task (tsTasks TaskType 3,
    /// TaskCommand "plannings;&lt;PlanningID&gt;;&lt;PlanningAllocationID&gt;").
    /// </summary>
    public class Planning
    {
        /// <summary>
        /// Stored as its integer value in tdResourcePlanningAllocation.State, so the numbers must
        /// stay as they are.
        /// </summary>
        public enum wfEnumPlanningState { wfRunning = 0, wfAgreed = 1, wfViolation = 2, wfViolationSolved = 3 }

        /// <summary>
        /// Set only by lCreate or bInit; bDelete and bCreateUserAgreementTasks use it and have no
        /// client parameter, so one of those two must run first.
        /// </summary>
        private ClientInfo moClientInfo;
        /// <summary>
        /// The planning all instance methods work on; methods taking a lPlanID parameter can target
        /// another planning.
        /// </summary>
        private int mlPlanID;
        /// <summary>
        /// Only bInit sets this, so after lCreate it stays empty unless bInit was called before.
        /// </summary>
        private string msUser = "";

        /// <summary>Creates a planning of the type for the interval, owned by sOwner; returns the PlanningID.</summary>
        public int lCreate(ClientInfo oClientInfo, string sDesc, int lPlanningType, DateTime dtFrom, DateTime dtTo, string sOwner)
        {
            moClientInfo = oClientInfo;
            // Takes a fresh ID for the new planning and binds the instance to it for the calls
            // that follow.
            mlPlanID = RecordID.glGetNextRecordID(oClientInfo, "tdResourcePlannings");
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdResourcePlannings (PlanningID, PlanningDesc, PlanningType, FromTime, ToTime, Owner, CreationDate) VALUES (@ID, @Desc, @Type, @From, @To, @Owner, @Now)",
                new QueryParams().AddParamInt("ID", mlPlanID).AddParamString("Desc", sDesc).AddParamInt("Type", lPlanningType).AddParamDateTime("From", dtFrom)
                .AddParamDateTime("To", dtTo).AddParamString("Owner", sOwner).AddParamDateTime("Now", DateTime.Now));
            return mlPlanID;
        }

        /// <summary>Works on planning lPlanID from now on, acting for sUserName (empty: the current user).</summary>
        public bool bInit(ClientInfo oClientInfo, int lPlanID, string sUserName = "")
        {
            moClientInfo = oClientInfo;
            mlPlanID = lPlanID;
            // A null user name becomes "", so the Length checks in bCreateUserAgreementTasks stay
            // valid.
            msUser = sUserName ?? "";
            // The binding happens even when the planning does not exist; the return value is the
            // only sign of that.
            return DataMethods.gbDBExistsPQ(oClientInfo, "PlanningID", "tdResourcePlannings", "PlanningID=@ID", mParams(lPlanID, 0));
        }

        /// <summary>Deletes the planning with its allocations, calendar entries and agreement tasks.</summary>
        public bool bDelete()
        {
            // Uses the static delete with the bound client and planning, so the instance must be
            // initialised first.
            mDeletePlanning(moClientInfo, mlPlanID);
            return true;
        }

        /// <summary>Plans the resource for the interval with the amount (hours); returns the PlanningAllocationID, running.</summary>
        public int glAddResource(ClientInfo oClientInfo, int lResourceID, DateTime dtFrom, DateTime dtTo, string sDesc, string sAmount)
        {
            // Allocation IDs count per planning: with existing IDs 1 and 2 the new one is 3.
            int lAllocID = DataMethods.glGetDBValuePQ(oClientInfo, "MAX(PlanningAllocationID)", "tdResourcePlanningAllocation", "PlanningID=@Plan", mParams(mlPlanID, 0)) + 1;
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdResourcePlanningAllocation (PlanningID, PlanningAllocationID, ResourceID, FromTime, ToTime, PlanningAllocationDesc, Amount, State) " +
                "VALUES (@Plan, @Alloc, @Res, @From, @To, @Desc, @Amount, @State)", mParams(mlPlanID, lAllocID).AddParamInt("Res", lResourceID).AddParamDateTime("From", dtFrom)
                .AddParamDateTime("To", dtTo).AddParamString("Desc", sDesc).AddParamCurr("Amount", Sys.Tools.DataTypeFunctions.gcCCur(sAmount)).AddParamInt("State", (int)wfEnumPlanningState.wfRunning));
            return lAllocID;
        }

        /// <summary>
        /// Enters the planning's allocations (of lResourceID / lPlanningAllocationID when given) in the
        /// calendar and marks them agreed; entries already there are replaced.
        /// </summary>
        public bool bTransferDirectToAlloc(ClientInfo oClientInfo, int lResourceID = 0, int lPlanningAllocationID = 0)
        {
            // Clears the matching calendar entries first so that a repeated transfer does not
            // duplicate them; the state is not reset because it is set to agreed below.
            bRemoveFromAlloc(oClientInfo, mlPlanID, lPlanningAllocationID == 0 ? -1 : lPlanningAllocationID, lResourceID, false);
            // An allocation ID of 0 means all allocations and becomes -1 here, the value msWhere
            // treats as no filter.
            string sWhere = msWhere(lPlanningAllocationID == 0 ? -1 : lPlanningAllocationID, lResourceID);
            // The @Alloc parameter still carries 0, but the WHERE text has no allocation filter in
            // that case, so it is not used.
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "PlanningAllocationID, ResourceID, FromTime, ToTime, PlanningAllocationDesc", "tdResourcePlanningAllocation", sWhere,
                mParams(mlPlanID, lPlanningAllocationID).AddParamInt("Res", lResourceID));
            // Each planning allocation becomes one calendar row with a new AllocationID and links
            // back through AllocationPlanID and PlanningAllocationID.
            for (; !oRs.EOF; oRs.MoveNext())
                DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdResourceAllocation (AllocationID, AllocationPlanID, PlanningAllocationID, ResourceID, FromTime, ToTime, AllocationDesc) " +
                    "VALUES (@ID, @Plan, @Alloc, @Res, @From, @To, @Desc)", mParams(mlPlanID, oRs[0].lValue).AddParamInt("ID", RecordID.glGetNextRecordID(oClientInfo, "tdResourceAllocation"))
                    .AddParamInt("Res", oRs[1].lValue).AddParamDateTime("From", oRs[2].dtValue).AddParamDateTime("To", oRs[3].dtValue).AddParamString("Desc", oRs[4].sValue));
            // Uses the same WHERE as the select, so exactly the transferred allocations become
            // agreed.
            DataMethods2.glDBUpdatePQ(oClientInfo, "tdResourcePlanningAllocation", "State=" + (int)wfEnumPlanningState.wfAgreed, sWhere, mParams(mlPlanID, lPlanningAllocationID).AddParamInt("Res", lResourceID));
            return true;
        }

        /// <summary>
        /// Takes calendar entries of planning lPlanID (0: this one) off the calendar: of one allocation
        /// (-1: all) and resource (0: all); with bResetState their allocations are running again.
        /// </summary>
        public bool bRemoveFromAlloc(ClientInfo oClientInfo, int lPlanID, int lPlanningAllocationID, int lResourceID, bool bResetState = true)
        {
            if (lPlanID == 0) lPlanID = mlPlanID;
            // One parameter set serves both statements: the delete matches @Plan against
            // AllocationPlanID, the state update against PlanningID.
            var oParams = mParams(lPlanID, lPlanningAllocationID).AddParamInt("Res", lResourceID);
            // With -1 and 0 every calendar entry of the planning is removed; otherwise the filters
            // narrow it to one allocation and/or one resource.
            DataMethods2.glDBDeletePQ(oClientInfo, "tdResourceAllocation", "AllocationPlanID=@Plan" + (lPlanningAllocationID == -1 ? "" : " AND PlanningAllocationID=@Alloc")
                + (lResourceID == 0 ? "" : " AND ResourceID=@Res"), oParams);
            if (bResetState)
                DataMethods2.glDBUpdatePQ(oClientInfo, "tdResourcePlanningAllocation", "State=" + (int)wfEnumPlanningState.wfRunning, msWhere(lPlanningAllocationID, lResourceID), oParams);
            return true;
        }

        /// <summary>
        /// Asks the users of the allocation's resources (-1: all) to agree: a task per user naming the
        /// planning and sText; the allocations get state nState.
        /// </summary>
        public bool bCreateUserAgreementTasks(int lPlanningAllocationID, string sText, wfEnumPlanningState nState, string sFromUserInitials = "")
        {
            // The creator is the given initials if set, otherwise the bInit user, otherwise the
            // client's current user.
            string sCreator = sFromUserInitials.Length > 0 ? sFromUserInitials : msUser.Length > 0 ? msUser : moClientInfo.oClientProperties.sCurrentUser;
            string sDesc = DataMethods.gsGetDBValuePQ(moClientInfo, "PlanningDesc", "tdResourcePlannings", "PlanningID=@Plan", mParams(mlPlanID, 0));
            // The join yields each allocation with the initials of its resource's user, which
            // become the task's owner.
            var oRs = DataMethods.grsGetDBRecordsetPQ(moClientInfo, "pa.PlanningAllocationID, pa.FromTime, r.UserInitials", "tdResourcePlanningAllocation pa INNER JOIN tdResources r ON r.ResourceID=pa.ResourceID",
                "pa.PlanningID=@Plan" + (lPlanningAllocationID == -1 ? "" : " AND pa.PlanningAllocationID=@Alloc"), mParams(mlPlanID, lPlanningAllocationID));
            for (; !oRs.EOF; oRs.MoveNext())
            {
                // Resources without user initials get no task, and their allocation state is left
                // unchanged because bSetState is skipped too.
                if (oRs[2].sValue.Length == 0) continue;
                // For planning 7 and allocation 2 this gives "plannings;7;2", the key used to find
                // and delete the task later.
                string sCommand = "plannings;" + mlPlanID + ";" + oRs[0].lValue;
                // Deleting the old task before inserting keeps one agreement task per allocation
                // when this is called again.
                DataMethods2.glDBDeletePQ(moClientInfo, "tsTasks", "TaskType=3 AND TaskCommand=@Cmd", new QueryParams().AddParamString("Cmd", sCommand));
                DataMethods2.glDBExecutePQ(moClientInfo, "INSERT INTO tsTasks (TaskID, TaskType, TaskCycle, TaskDesc, TaskCommand, UserName, CreatorName, TaskDate, CreationDate) " +
                    "VALUES (@ID, 3, 0, @Desc, @Cmd, @User, @Creator, @Date, @Now)", new QueryParams().AddParamInt("ID", RecordID.glGetNextRecordID(moClientInfo, "tsTasks"))
                    .AddParamString("Desc", Dictionary.gsTranslate(moClientInfo, "Terminzusage") + ": " + sDesc + (sText.Length > 0 ? " (" + sText + ")" : ""))
                    .AddParamString("Cmd", sCommand).AddParamString("User", oRs[2].sValue).AddParamString("Creator", sCreator)
                    .AddParamDateTime("Date", oRs[1].dtValue).AddParamDateTime("Now", DateTime.Now));
                // Sets the state allocation by allocation, only for the allocations that received
                // a task.
                bSetState(moClientInfo, nState, mlPlanID, oRs[0].lValue);
            }
            return true;
        }

        /// <summary>
        /// True only when exactly one allocation row was updated; a missing allocation gives false.
        /// </summary>
        public bool bSetState(ClientInfo oClientInfo, wfEnumPlanningState nState, int lPlanID, int lPlanningAllocationID) =>
            DataMethods2.glDBUpdatePQ(oClientInfo, "tdResourcePlanningAllocation", "State=" + (int)nState, "PlanningID=@Plan AND PlanningAllocationID=@Alloc", mParams(lPlanID, lPlanningAllocationID)) == 1;

        /// <summary>Writes sText to the planning's log (tdResourcePlanningLog).</summary>
        public bool bAddLog(ClientInfo oClientInfo, string sText, int lPlanID, int lPlanningAllocationID) =>
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdResourcePlanningLog (LogID, PlanningID, PlanningAllocationID, LogDate, UserName, LogText) VALUES (@ID, @Plan, @Alloc, @Now, @User, @Text)",
                mParams(lPlanID, lPlanningAllocationID).AddParamInt("ID", RecordID.glGetNextRecordID(oClientInfo, "tdResourcePlanningLog")).AddParamDateTime("Now", DateTime.Now)
                .AddParamString("User", oClientInfo.oClientProperties.sCurrentUser).AddParamString("Text", sText)) == 1;

        /// <summary>Takes description and interval of the planning from the task (tsTasks TaskDesc, TaskDate, TaskDueDate).</summary>
        public bool bUpdateTaskPlanning(ClientInfo oClientInfo, int lTaskID) =>
            mlUpdateFromTask(oClientInfo, "tdResourcePlannings", "PlanningDesc", "", lTaskID) >= 0;

        /// <summary>Takes the interval and description of the planning's allocations from the task.</summary>
        public bool bUpdateTaskPlanningAllocation(ClientInfo oClientInfo, int lTaskID) =>
            mlUpdateFromTask(oClientInfo, "tdResourcePlanningAllocation", "PlanningAllocationDesc", "", lTaskID) >= 0
            && mlUpdateFromTask(oClientInfo, "tdResourceAllocation", "AllocationDesc", "Allocation", lTaskID) >= 0;

        /// <summary>Removes the resource's allocation from the planning, with its calendar entries and agreement task.</summary>
        public bool bDelResource(ClientInfo oClientInfo, int lPlanningAllocationID)
        {
            // Takes the allocation's calendar entries off for every resource, without a state
            // reset since the allocation row is deleted below.
            bRemoveFromAlloc(oClientInfo, mlPlanID, lPlanningAllocationID, 0, false);
            DataMethods2.glDBDeletePQ(oClientInfo, "tsTasks", "TaskType=3 AND TaskCommand=@Cmd", new QueryParams().AddParamString("Cmd", "plannings;" + mlPlanID + ";" + lPlanningAllocationID));
            // True only when exactly one allocation row was deleted.
            return DataMethods2.glDBDeletePQ(oClientInfo, "tdResourcePlanningAllocation", "PlanningID=@Plan AND PlanningAllocationID=@Alloc", mParams(mlPlanID, lPlanningAllocationID)) == 1;
        }

        /// <summary>
        /// Deletes dependent rows first (calendar entries, tasks, allocations) and the planning row
        /// last.
        /// </summary>
        internal static void mDeletePlanning(ClientInfo oClientInfo, int lPlanID)
        {
            // For planning 7 the pattern is "plannings;7;%", which matches the tasks of all its
            // allocations but not those of planning 70, because of the ";" after the ID.
            var oParams = mParams(lPlanID, 0).AddParamString("Cmd", "plannings;" + lPlanID + ";%");
            DataMethods2.glDBDeletePQ(oClientInfo, "tdResourceAllocation", "AllocationPlanID=@Plan", oParams);
            DataMethods2.glDBDeletePQ(oClientInfo, "tsTasks", "TaskType=3 AND TaskCommand LIKE @Cmd", oParams);
            DataMethods2.glDBDeletePQ(oClientInfo, "tdResourcePlanningAllocation", "PlanningID=@Plan", oParams);
            DataMethods2.glDBDeletePQ(oClientInfo, "tdResourcePlannings", "PlanningID=@Plan", oParams);
        }

        /// <summary>
        /// sPlanPrefix only chooses the key column: non-empty means AllocationPlanID, as in
        /// tdResourceAllocation; empty means PlanningID.
        /// </summary>
        private int mlUpdateFromTask(ClientInfo oClientInfo, string sTable, string sDescField, string sPlanPrefix, int lTaskID)
        {
            var oTask = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "TaskDesc, TaskDate, TaskDueDate", "tsTasks", "TaskID=@Task", new QueryParams().AddParamInt("Task", lTaskID));
            // -1 for a missing task makes the callers' ">= 0" checks fail, while an update of zero
            // rows still counts as success.
            if (oTask.EOF) return -1;
            // TaskDate becomes FromTime and TaskDueDate ToTime for every matching row of the bound
            // planning, not for a single allocation.
            return DataMethods2.glDBUpdatePQ(oClientInfo, sTable, sDescField + "=@Desc, FromTime=@From, ToTime=@To", sPlanPrefix.Length > 0 ? "AllocationPlanID=@Plan" : "PlanningID=@Plan",
                mParams(mlPlanID, 0).AddParamString("Desc", oTask[0].sValue).AddParamDateTime("From", oTask[1].dtValue).AddParamDateTime("To", oTask[2].dtValue));
        }

        private static QueryParams mParams(int lPlanID, int lPlanningAllocationID) => new QueryParams().AddParamInt("Plan", lPlanID).AddParamInt("Alloc", lPlanningAllocationID);

        /// <summary>
        /// Builds the allocation filter on PlanningID; -1 drops the allocation condition and 0
        /// drops the resource condition.
        /// </summary>
        private static string msWhere(int lPlanningAllocationID, int lResourceID) =>
            "PlanningID=@Plan" + (lPlanningAllocationID == -1 ? "" : " AND PlanningAllocationID=@Alloc") + (lResourceID == 0 ? "" : " AND ResourceID=@Res");
    }
}
