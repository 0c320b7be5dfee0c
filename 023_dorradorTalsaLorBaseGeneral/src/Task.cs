/*
 * Holds one task record of tsTasks in a dynamic property bag, together with its assigned users
 * from tsTaskUsers, and moves it between XML, the database and the client. gbNew, gbLoad and
 * gbInitFromXML each clear the instance first and store the ClientInfo that later calls such as
 * gbDel and gbSendTaskUserAgreements reuse. glSave derives TaskType, ReferenceAddressID and
 * default user names, then writes the task and its users in one transaction between Save before-
 * and after-events. Done handling keeps TaskDone, PercentComplete and TaskState in step and can
 * copy a recurring task forward by its cycle. Request tasks whose TaskCommand is "Tasks;<id>"
 * collect per-user agreements or refusals, which roll up into the parent's TaskState, while static
 * helpers resolve reference address IDs and keep per-user read markers in tsTaskReads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dorrador.TalsaLor.Resources;
using dorrador.Sys;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Notifications;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using Task = dorrador.TalsaLor.Base.General.Task;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.General
{
    /// <summary>
    /// Instances keep state between calls: the property bag, the user collection and the stored
    /// ClientInfo. Instance methods that take no ClientInfo rely on the one stored by gbNew,
    /// gbLoad, gbInitFromXML or glSave.
    /// </summary>
    public class Task
    {
        /// <summary>
        /// Backing store for oMember; it is created on first access, and mbClear empties it rather
        /// than replacing it.
        /// </summary>
        private DynamicObject moDynamic;
        /// <summary>
        /// Backing list for TaskUsers; mbClear sets it to null so the next access starts with an
        /// empty collection.
        /// </summary>
        private TaskUsers moTaskUsers;
        /// <summary>
        /// Connection context kept from the last gbNew, gbLoad or gbInitFromXML call, or from
        /// glSave when none was stored; steps that take no ClientInfo parameter use it.
        /// </summary>
        private ClientInfo moClientInfo;

        /// <summary>
        /// Property bag holding the task's column values by name, e.g. TaskID, TaskCommand and
        /// TaskState; glSave builds its SQL from these properties.
        /// </summary>
        public DynamicObject oMember
        {
            get
            {
                if (moDynamic == null) moDynamic = new DynamicObject();
                return moDynamic;
            }
        }

        /// <summary>
        /// Zero until the task has been saved or loaded; glSave uses zero to choose INSERT over
        /// UPDATE.
        /// </summary>
        public int lTaskID => oMember.get_lProp("TaskID");

        /// <summary>
        /// The setter writes straight to the bag; the getter falls back to TaskCommand when no
        /// ProjectID is stored.
        /// </summary>
        public int lProjectID
        {
            set { oMember.set_Prop("ProjectID", value); }
            get
            {
                var lProjectID = oMember.get_lProp("ProjectID");
                if (lProjectID == 0)
                {
                    // A command of the form "Projects;<id>" names the project directly, e.g.
                    // "Projects;117" yields 117.
                    var sCommand = oMember.get_sProp("TaskCommand");
                    if (!string.IsNullOrEmpty(sCommand) && sCommand.StartsWith("Projects;"))
                    {
                        // 9 is the length of the "Projects;" prefix, so Substring keeps only the
                        // ID part.
                        lProjectID = DataTypeFunctions.glCInt(sCommand.Substring(9));
                        // Caching the parsed value lets later reads skip the parse.
                        oMember.set_Prop("ProjectID", lProjectID);
                    }
                }

                // Stays 0 when neither ProjectID nor a Projects command is present.
                return lProjectID;
            }
        }

        /// <summary>
        /// Users assigned to the task; gbLoad fills the collection from tsTaskUsers, and glSave
        /// writes each entry back unless only base data is saved.
        /// </summary>
        public TaskUsers TaskUsers
        {
            get
            {
                if (moTaskUsers == null) moTaskUsers = new TaskUsers();
                return moTaskUsers;
            }
        }

        /// <summary>
        /// Resets the instance before it is refilled, so a reused Task keeps no users or properties
        /// from an earlier load.
        /// </summary>
        private bool mbClear()
        {
            moTaskUsers = null;
            oMember.gbClear();
            return true;
        }

        /// <summary>
        /// Marks the in-memory task done with the same three values that mbCheckTaskDone and
        /// gbSetTaskDone(ClientInfo) use: TaskDone -1, PercentComplete 100 and TaskState 2.
        /// </summary>
        private bool mbSetDone()
        {
            oMember.set_Prop("TaskDone", -1);
            oMember.set_Prop("PercentComplete", 100);
            oMember.set_Prop("TaskState", 2);
            return true;
        }

        /// <summary>
        /// Zeroes all three done markers in memory only; nothing reaches the database until glSave.
        /// </summary>
        private bool mbSetNotDone()
        {
            oMember.set_Prop("TaskDone", 0);
            oMember.set_Prop("PercentComplete", 0);
            oMember.set_Prop("TaskState", 0);
            return true;
        }

        /// <summary>
        /// Writes one task user row inside the caller's transaction. It inserts when no row with
        /// this TaskID and UserInitials exists, otherwise it updates only the columns the builder
        /// produces. Exceptions are logged and rethrown so glSave's catch can roll back.
        /// </summary>
        public bool mbSaveTaskUser(ClientInfo oClientInfo, Task oTask, TaskUser oTaskUser)
        {
            try
            {
                // TaskID is read from the passed task, so the task must already have its ID;
                // glSave assigns it before calling here.
                var taskID = oTask.oMember.get_lProp("TaskID");
                // The existence test matches both TaskID and UserInitials, so each user has at
                // most one row per task.
                var NotExists =
                    !DataMethods.gbDBExists(oClientInfo, "UserInitials", "tsTaskUsers",
                        "TaskID=" + taskID + " AND Userinitials=" + DataTools.gsStr2Sql(oTaskUser.oMember.get_sProp("UserInitials")),
                        PublicEnums.wfEnumDataSources.wfDataSourceClient);
                string sSQL;
                string sFields;
                string sValues;
                Recordset rsTemp;

                if (NotExists)
                {
                    // The field and value lists are seeded with the parent's TaskID before the
                    // builder appends the user's columns.
                    sFields = "TaskID";
                    sValues = DataTypeFunctions.gsCStr(oTask.lTaskID);
                    // The "1=2" filter returns no rows but gives the builder the table's column
                    // layout to match properties against.
                    rsTemp = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTaskUsers", "1=2");
                    DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oTaskUser.oMember, rsTemp, "TaskID", ref sFields, ref sValues);
                    rsTemp.Close();
                    sSQL = "INSERT INTO tsTaskUsers(" + sFields + ") VALUES(" + sValues + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSQL);

                }
                else
                {
                    sValues = "";
                    rsTemp = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTaskUsers",
                        "TaskID=" + taskID + " AND Userinitials=" + DataTools.gsStr2Sql(oTaskUser.oMember.get_sProp("UserInitials")));
                    // Builds the SET list by matching the user's properties against the existing
                    // row's columns.
                    DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oTaskUser.oMember, rsTemp, "TaskID", ref sValues);
                    rsTemp.Close();
                    // An empty SET list means there is nothing to write, so no UPDATE is issued.
                    if (sValues.bIsNotNullOrEmpty())
                        DataMethods2.glDBUpdate(oClientInfo, "tsTaskUsers", sValues,
                            "TaskID=" + taskID + " AND Userinitials=" + DataTools.gsStr2Sql(oTaskUser.oMember.get_sProp("UserInitials")));
                }

                return true;
            }
            catch (Exception e)
            {
                oClientInfo.LogSysEvent("Error in mbSaveTaskUser: " + e.Message);
                throw (e);
            }
        }

        #region Public Member-Funktionen

        /// <summary>
        /// Marks the stored task done directly in tsTasks by TaskID, then raises the SetTaskDone
        /// after-event; the in-memory bag is not changed.
        /// </summary>
        public bool gbSetTaskDone(ClientInfo oClientInfo)
        {
            DataMethods2.glDBUpdate(moClientInfo, "tsTasks", "TaskDone=-1,PercentComplete=100,TaskState=2", "TaskID=" + lTaskID);
            var oEvent = new DynamicObject();
            oEvent.set_Prop("TaskID", lTaskID);
            // Listeners receive only the TaskID in a fresh object, not this instance.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "Task", "SetTaskDone", "", oEvent);
            return true;
        }

        /// <summary>
        /// Setzt das Datenobjekt auf Erledigt
        /// </summary>
        public bool gbSetTaskDone()
        {
            // Changes only the bag; call glSave to persist the change.
            return mbSetDone();
        }

        /// <summary>
        /// Counterpart of gbSetTaskDone(); clears the done markers in memory only.
        /// </summary>
        public bool gbSetTaskNotDone()
        {
            return mbSetNotDone();
        }
        /// <summary>
        /// Writes straight to tsTasks by TaskID without touching the in-memory bag or raising
        /// events.
        /// </summary>
        public bool gbSetTaskNotDone(ClientInfo oClientInfo)
        {
            DataMethods2.glDBUpdate(moClientInfo, "tsTasks", "TaskDone=0,TaskState=0,PercentComplete=0", "TaskID=" + lTaskID);
            DataMethods2.glDBUpdate(moClientInfo, "tsTasks", "TaskDone=0,PercentComplete=0,TaskState=1", "TaskID=" + lTaskID);
            return true;
        }

        /// <summary>
        /// Prüft bei erledigten oder 100% erledigten Aufgaben, ob es einen Zyklus gibt, damit die Aufgabe wiederholt wird.
        /// </summary>
        private bool mbMakeTaskCycle(ClientInfo oClientInfo, int lTask)
        {
            // Creates at most one follow-up per task: a copy of the stored row with dates shifted
            // by the cycle, linked back through BaseTaskID. Any exception is swallowed and
            // reported as false, so a failed copy never interrupts glSave.
            try
            {
                // An unsaved task (ID 0) has no row to copy.
                if (lTask == 0) return false;

                // The done flag comes from the in-memory bag, while the cycle and the dates come
                // from the stored row.
                var taskDone = oMember.get_bProp("TaskDone");
                if (taskDone)
                {
                    // TaskCycle is read from the database, so a cycle changed in the bag but not
                    // yet saved is not used.
                    var lTaskCycle = DataMethods.glGetDBValue(oClientInfo, "TaskCycle", "tsTasks", "TaskID=" + lTask, 0,
                        PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lTaskCycle > 0)
                    {
                        // If a task already names this one as its BaseTaskID, the next occurrence
                        // exists; returning true here stops repeated saves of a done task from
                        // creating duplicates.
                        if (DataMethods.gbDBExists(oClientInfo, "1", "tsTasks", "BaseTaskID=" + lTask, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                            return true;

                        string sInterval;
                        double sIntervalValue;
                        // Maps the cycle code to an interval code and an amount for DateAdd, e.g.
                        // cycle 3 gives ("d", 14) and cycle 5 gives ("m", 3); an unknown code
                        // returns false and copies nothing.
                        switch (lTaskCycle)
                        {
                            case 1:
                                sInterval = "d";
                                sIntervalValue = 1;
                                break;
                            case 2:
                                sInterval = "d";
                                sIntervalValue = 7;
                                break;
                            case 3:
                                sInterval = "d";
                                sIntervalValue = 14;
                                break;
                            case 4:
                                sInterval = "m";
                                sIntervalValue = 1;
                                break;
                            case 5:
                                sInterval = "m";
                                sIntervalValue = 3;
                                break;
                            case 6:
                                sInterval = "yyyy";
                                sIntervalValue = 1;
                                break;
                            case 7:
                                sInterval = "m";
                                sIntervalValue = 2;
                                break;
                            case 8:
                                sInterval = "m";
                                sIntervalValue = 6;
                                break;
                            default:
                                return false;
                        }

                        // A missing TaskDate or TaskDueDate defaults to today before it is
                        // shifted.
                        var dtTaskDate = DataTypeFunctions.gdtCDate(DataMethods.gvntGetDBValue(oClientInfo, "TaskDate", "tsTasks", "TaskID=" + lTask, DateTime.Today,
                            PublicEnums.wfEnumDataSources.wfDataSourceClient));
                        var dtTaskDueDate = DataTypeFunctions.gdtCDate(DataMethods.gvntGetDBValue(oClientInfo, "TaskDueDate", "tsTasks", "TaskID=" + lTask, DateTime.Today,
                            PublicEnums.wfEnumDataSources.wfDataSourceClient));
                        dtTaskDate = DataTypeFunctions.DateAdd(sInterval, sIntervalValue, dtTaskDate);
                        dtTaskDueDate = DataTypeFunctions.DateAdd(sInterval, sIntervalValue, dtTaskDueDate);
                        var dtReminderDate = DataTypeFunctions.gdtCDate(DataMethods.gvntGetDBValue(oClientInfo, "ReminderDate", "tsTasks", "TaskID=" + lTask, null,
                            PublicEnums.wfEnumDataSources.wfDataSourceClient));
                        // Only a reminder later than DateTime.MinValue is shifted; otherwise the
                        // value is written unchanged.
                        if (dtReminderDate > DateTime.MinValue) dtReminderDate = DataTypeFunctions.DateAdd(sInterval, sIntervalValue, dtReminderDate);
                        // INSERT ... SELECT copies the descriptive columns from the source row and
                        // replaces the ID, the three dates and CreationDate. The copy starts with
                        // PercentComplete 0 and TaskState 0 and stores the source ID in
                        // BaseTaskID. Example: a done task with cycle 2 and due date D gets a copy
                        // due at D plus 7 days.
                        var sSQL =
                            "INSERT INTO tsTasks(TaskID,TaskDesc,UserName,CreatorName,TaskDate,TaskDueDate,TaskCycle,TaskText,TaskType,TaskCommand,ReferenceAddressID,ReminderDate,Importance,Remind,CreationDate,TaskGroupName,TaskTeam, PercentComplete, TaskState, BaseTaskID)" +
                            " SELECT " + RecordID.glGetNextRecordID(oClientInfo, "tsTasks") + " AS TaskID,TaskDesc,UserName,CreatorName," +
                            DataTools.gsDateTime2Sql(dtTaskDate) + " AS TaskDate," + DataTools.gsDateTime2Sql(dtTaskDueDate) +
                            " AS TaskDueDate,TaskCycle,TaskText,TaskType,TaskCommand,ReferenceAddressID," + DataTools.gsDateTime2Sql(dtReminderDate) +
                            " AS ReminderDate,Importance,Remind," + DataTools.gsDateTime2Sql(DateTime.Now) +
                            " AS CreationDate,TaskGroupName,TaskTeam ,0,0," + lTask + ""
                            + " FROM tsTasks WHERE TaskID=" + lTask;
                        DataMethods2.glDBExecute(oClientInfo, sSQL);
                    }
                }

                // Also returned when the task is not done or has no cycle (TaskCycle 0).
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Counts occurrences of the first character of sDelimiter, which defaults to ';' when it
        /// is null or empty; e.g. "Customers;42" gives 1. sString must not be null. glSave uses the
        /// count to infer TaskType.
        /// </summary>
        private int mlCount(string sString, string sDelimiter = ";")
        {
            char chDelimiter = ';';
            var lCount = 0;
            if (sDelimiter.bIsNotNullOrEmpty())
                chDelimiter = sDelimiter[0];

            for (int li = 0;
                li <= sString.Length - 1;
                li++)
            {
                if (sString[li] == chDelimiter)
                {
                    lCount++;
                }
            }

            return lCount;
        }

        /// <summary>
        /// Reconciles the done markers before a save. TaskState 2 wins and forces PercentComplete
        /// 100; otherwise PercentComplete 100 forces TaskState 2; anything else clears TaskDone.
        /// Both done paths then try to copy a recurring task through mbMakeTaskCycle with the
        /// stored ClientInfo. Example: TaskState 1 with PercentComplete 100 becomes TaskState 2
        /// with TaskDone -1.
        /// </summary>
        private bool mbCheckTaskDone()
        {
            if (oMember.get_lProp("TaskState") == 2)
            {
                oMember.set_Prop("PercentComplete", 100);
                oMember.set_Prop("TaskDone", -1);
                mbMakeTaskCycle(moClientInfo, lTaskID);
            }
            else if (oMember.get_lProp("PercentComplete") == 100)
            {
                oMember.set_Prop("TaskState", 2);
                oMember.set_Prop("TaskDone", -1);
                mbMakeTaskCycle(moClientInfo, lTaskID);
            }
            else oMember.set_Prop("TaskDone", 0);
            return true;
        }

        /// <summary>
        /// Fills the bag from an XML document. Each child element of the root becomes a property
        /// named after the element and holding its text, e.g.
        /// &lt;Task&gt;&lt;TaskDesc&gt;Call&lt;/TaskDesc&gt;&lt;/Task&gt; sets TaskDesc to "Call".
        /// Task users are not read. When the XML does not load, the parser's reason is logged and
        /// false is returned.
        /// </summary>
        public bool gbInitFromXML(ClientInfo oClientInfo, string sXml, int lTaskID = 0)
        {
            moClientInfo = oClientInfo;
            mbClear();

            var sXMLDoc = new XmlDocument();
            if (!sXMLDoc.loadXML(sXml))
            {
                oClientInfo.LogSysEvent($"{StringFunctions.vbCrLf()}Task:gbInitFromXml {sXMLDoc.parseError.reason}{StringFunctions.vbCrLf()}");
                return false;
            }

            var sNode = sXMLDoc.documentElement;

            string key;
            foreach (var xmlNode1 in (IEnumerable)sNode.childNodes())
            {
                var oNode1 = (XmlNode)xmlNode1;
                key = oNode1.nodeName;

                oMember.set_Prop(key, oNode1.text);
            }

            // The parameter always overrides any TaskID element, so the default 0 makes glSave
            // insert a new task.
            oMember.set_Prop("TaskID", lTaskID);

            return true;
        }

        /// <summary>
        /// Loads the task row and its users between the Load before- and after-events. Either event
        /// can veto, which adds the returned message to oErrors and gives false. When no tsTasks
        /// row has this ID, it returns false without the after-event. Exceptions are logged and
        /// rethrown.
        /// </summary>
        public bool gbLoad(ClientInfo oClientInfo, int lTaskID)
        {
            Recordset rs;
            TaskUser oTaskUser;
            var sReturn = "";
            var sError = "";

            try
            {
                moClientInfo = oClientInfo;
                // Clearing first keeps users from an earlier load out of TaskUsers.
                mbClear();

                // The instance itself is passed, so handlers can inspect or change it before
                // loading.
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Task", "Load", DataTypeFunctions.gsCStr(lTaskID), this, ref sReturn))
                {
                    oClientInfo.oErrors.bAdd(0, sReturn, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                    return false;
                }

                rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTasks", "TaskID=" + lTaskID);

                // A missing task leaves the bag empty.
                if (rs.EOF) return false;

                if (!DynamicObjectTools.gbInit(oMember, rs)) return false;


                rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTaskUsers", "TaskID=" + lTaskID);
                while (!rs.EOF)
                {
                    oTaskUser = new TaskUser();
                    // One TaskUser is created per tsTaskUsers row; a row that fails to initialise
                    // aborts the load and leaves the users read so far in the collection.
                    if (!DynamicObjectTools.gbInit(oTaskUser.oMember, rs)) return false;

                    TaskUsers.bAdd(oTaskUser);
                    rs.MoveNext();
                }

                // Handlers see the fully loaded task, users included.
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "Task", "Load", DataTypeFunctions.gsCStr(lTaskID), this, ref sReturn))
                {
                    oClientInfo.oErrors.bAdd(0, sReturn, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                oClientInfo.LogSysEvent("Error in Task.gbLoad: " + e.Message);
                throw (e);
            }
        }

        /// <summary>
        /// Starts a fresh unsaved task: clears the instance, stamps the creation time and the
        /// current user as creator, and sets TaskID 0 so glSave inserts it.
        /// </summary>
        public bool gbNew(ClientInfo oClientInfo)
        {
            moClientInfo = oClientInfo;
            mbClear();
            var oMember = this.oMember;
            oMember.set_Prop("CreationDate", DateTime.Now);
            oMember.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
            oMember.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
            oMember.set_Prop("TaskID", 0);
            return true;
        }

        /// <summary>
        /// Deletes the task and its dependent rows with the stored ClientInfo. A BaseTask
        /// DeleteTask before-event handler can set Cancel on the parameters to stop the deletion;
        /// nothing is then removed and false is returned.
        /// </summary>
        public bool gbDel()
        {
            var EventParams = new DynamicObject();
            EventParams.set_Prop("TaskID", lTaskID);
            // Handlers get both the ID and this instance.
            EventParams.set_Prop("Task", this);
            SysEvents.gbRaiseBeforeEventObject(moClientInfo, "BaseTask", "DeleteTask", "", EventParams);
            if (EventParams.get_bProp("Cancel"))
                return false;

            ToolFunctions.gbDelTask(moClientInfo, DataTypeFunctions.gsCStr(lTaskID), true);
            DataMethods2.glDBDelete(moClientInfo, "tsTaskUsers", "TaskID=" + lTaskID);
            // Also removes the request tasks created by gbSendTaskUserAgreements, whose
            // TaskCommand is "Tasks;<id>".
            DataMethods2.glDBDelete(moClientInfo, "tsTasks", "TaskCommand=" + DataTools.gsStr2Sql("Tasks;" + lTaskID));
            DataMethods2.glDBDelete(moClientInfo, "tsTaskLog", "TaskID=" + lTaskID);
            // The same parameter object goes to the after-event, so values set by before-handlers
            // are visible there.
            SysEvents.gbRaiseAfterEventObject(moClientInfo, "BaseTask", "DeleteTask", "", EventParams);
            return true;
        }

        /// <summary>
        /// Sendet Agreemnets an die TaskUser, diem eine Abfragen beantworten sollen
        /// </summary>
        public bool gbSendTaskUserAgreements()
        {
            // For each assigned user with initials, inserts a new task of TaskType 4 owned by that
            // user, whose TaskCommand "Tasks;<id>" points back here; gsGetTaskCommand later turns
            // it into an agreement call. A saved task is needed, since each request refers back to
            // it by TaskID.
            if (lTaskID == 0) return false;

            string sSQL,sTaskDate,sTaskDueDate,sCreatorname;
            // Description, dates and creator are taken from the bag as strings and embedded into
            // the request text.
            var sTaskText = oMember.get_sProp("TaskDesc");
            sTaskDate = oMember.get_sProp("TaskDate");
            sCreatorname = oMember.get_sProp("CreatorName");
            sTaskDueDate = oMember.get_sProp("TaskDueDate");

            string sUserInitials;

            foreach (TaskUser oUser in TaskUsers)
            {
                sUserInitials = oUser.oMember.get_sProp("UserInitials");
                if (sUserInitials.bIsNotNullOrEmpty())
                {
                    // The request text is built from translated labels and the parent's values.
                    // TaskDate combines the booking date with the current time of day, and
                    // CreationDate is now.
                    sSQL = "INSERT INTO tsTasks (TaskID,TaskType,TaskCycle,TaskDesc,TaskCommand,UserName,CreatorName,TaskDate,CreationDate)" +
                           " VALUES (" + RecordID.glGetNextRecordID(moClientInfo, "tsTasks") + ",4,0,"
                           + DataTools.gsStr2Sql(Dictionary.gsTranslate(moClientInfo, "Aufgabenanfrage") + ":" + sTaskText + "," 
                           + Dictionary.gsTranslate(moClientInfo, "Start") + sTaskDate + "," 
                           + Dictionary.gsTranslate(moClientInfo, "Ende") + sTaskDueDate
                           + Dictionary.gsTranslate(moClientInfo, "Auftraggeber") + ":" + User.gsGetUsersDesc(moClientInfo, sCreatorname)) + ","
                           + DataTools.gsStr2Sql("Tasks;" + lTaskID) + ","
                           + DataTools.gsStr2Sql(sUserInitials) + "," + DataTools.gsStr2Sql(moClientInfo.oClientProperties.sCurrentUser) + "," + DataTools.gsDateTime2Sql(ToolFunctions.goMakeDate(moClientInfo.oClientProperties.dtBookingDate, DataTypeFunctions.gdtTime(DateTime.Now))) + ","
                           + DataTools.gsDateTime2Sql(DateTime.Now) + ")";
                    DataMethods2.glDBExecute(moClientInfo, sSQL);

                    // Marks all users of this task as asked (CommitState 1) and the task as
                    // TaskState 1; these two updates repeat once per user with initials, with the
                    // same result each time.
                    sSQL = " UPDATE tsTaskUsers Set CommitState=1 WHERE TaskID=" + lTaskID;
                    DataMethods2.glDBExecute(moClientInfo, sSQL);

                    sSQL = " UPDATE tsTasks Set TaskState=1 WHERE TaskID=" + lTaskID;
                    DataMethods2.glDBExecute(moClientInfo, sSQL);

                }
            }
            return true;
        }

        /// <summary>
        /// Saves the task and, unless bSaveOnlyBaseData is set, its users, returning the TaskID or
        /// 0 on failure. Order: Save before-event, optional done check, derived fields, then one
        /// transaction holding the insert or update, the user rows and the Save after-event. Any
        /// veto or failure rolls back and returns 0; exceptions roll back and are logged and
        /// rethrown.
        /// </summary>
        public int glSave(ClientInfo oClientInfo, bool bSaveOnlyBaseData = false, bool bCheckDone = false)
        {
            try
            {
                Recordset rs;
                string sSQL;
                string sFields = "", sValues = "";
                string sReturn = "";
                string sError = "";
                // Keeps an already stored context; steps such as mbCheckTaskDone use the stored
                // one.
                if (moClientInfo == null) moClientInfo = oClientInfo;

                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Task", "Save", "", this, ref sReturn))
                {
                    oClientInfo.oErrors.bAdd(0, sReturn, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                    return 0;
                }

                // Runs before the transaction starts, so a cycle copy made by mbMakeTaskCycle
                // stays even if the save later fails; for a new task (ID 0) no copy is made.
                if (bCheckDone)
                    mbCheckTaskDone();

                var sTaskCommand = oMember.get_sProp("TaskCommand");
                if (sTaskCommand.bIsNotNullOrEmpty())
                {
                    // TaskType follows the number of ';' in TaskCommand: none gives 1, one gives 2
                    // (e.g. "Customers;42"), and two or more leave the existing type; an empty
                    // command gives 0.
                    switch (mlCount(sTaskCommand))
                    {
                        case 2:
                            break;
                        case 1:
                            oMember.set_Prop("TaskType", 2);
                            break;
                        case 0:
                            oMember.set_Prop("TaskType", 1);
                            break;
                    }
                }
                else
                    oMember.set_Prop("TaskType", 0);

                // Must follow the TaskType step, because the reference is only derived for
                // TaskType 2.
                mSetReferenceAddressID(oClientInfo);

                // A task without an owner goes to the current user, or to "*" when TaskTeam is
                // set.
                if (oMember.get_sProp("UserName").bIsNullOrEmpty())
                {
                    if (oMember.get_lProp("TaskTeam") == 0)
                        oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
                    else
                        oMember.set_Prop("UserName", "*");
                }

                if (oMember.get_sProp("CreatorName").bIsNullOrEmpty())
                {
                    oMember.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
                }

                // If BeginTrans fails, 0 is returned and nothing has been written.
                if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo)) return 0;
                if (lTaskID == 0)
                {
                    // The ID is taken before the INSERT so the task users and the return value can
                    // use it.
                    oMember.set_Prop("TaskID", RecordID.glGetNextRecordID(oClientInfo, "tsTasks"));

                    // Empty query, used only for the table layout that the insert builder needs.
                    rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTasks", "1=2");
                    DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oMember, rs, "", ref sFields, ref sValues);
                    rs.Close();

                    sSQL = "INSERT INTO tsTasks(" + sFields + ") VALUES(" + sValues + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                    // CreationDate is overwritten with the current time after the insert, whatever
                    // value the bag held.
                    DataMethods2.glDBUpdate(oClientInfo, "tsTasks", "CreationDate=" + DataTools.gsDateTime2Sql(DateTime.Now),
                        "TaskID=" + oMember.get_lProp("TaskID"));
                    // Only new tasks trigger a task notification.
                    NotificationTools.gbAddTaskNotification(oClientInfo, oMember.get_lProp("TaskID"));
                }
                else
                {
                    rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTasks", "TaskID=" + lTaskID);
                    if (!rs.EOF)
                    {
                        // When the owner differs from the stored row, the BaseTask DeleteTask
                        // after-event is raised for this ID; a handler failure rolls back and
                        // returns 0.
                        if (rs["UserName"].sValue != oMember.get_sProp("UserName"))
                        {
                            var EventParams = new DynamicObject();
                            EventParams.set_Prop("TaskID", lTaskID);
                            if (!SysEvents.gbRaiseAfterEventObject(moClientInfo, "BaseTask", "DeleteTask", "", EventParams))
                            {
                                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                                oClientInfo.oErrors.bAdd(0, sReturn, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                                return 0;
                            }
                        }
                    }

                    // Builds the SET list from the bag against the current row, with TaskID named
                    // as key; no UPDATE runs if the list is empty.
                    DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oMember, rs, "TaskID", ref sValues);
                    if (sValues.bIsNotNullOrEmpty())
                        DataMethods2.glDBUpdate(oClientInfo, "tsTasks", sValues, "TaskID=" + lTaskID);
                }

                // Users are saved one by one inside the same transaction; mbSaveTaskUser throws
                // rather than returning false, which lands in the catch below.
                if (!bSaveOnlyBaseData)
                {
                    foreach (TaskUser oUser in TaskUsers)
                    {
                        if (!mbSaveTaskUser(oClientInfo, this, oUser))
                        {
                            oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                            return 0;
                        }
                    }
                }

                // Cleared so the after-event's message is not mixed with the before-event's.
                sReturn = "";
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "Task", "Save", "", this, ref sReturn))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    oClientInfo.oErrors.bAdd(0, sReturn, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                    return 0;
                }

                // The TaskID is returned only when the commit succeeds.
                if (oClientInfo.oDataConn.gbCommitTrans(oClientInfo))
                    return oMember.get_lProp("TaskID");

                return 0;
            }
            catch (Exception e)
            {
                oClientInfo.LogSysEvent("Error in Task.glSave: " + e.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                throw (e);
            }
        }

        /// <summary>
        /// Convenience overload that takes the initials from the TaskUser's bag.
        /// </summary>
        public bool bMakeTaskUserAgreement(ClientInfo oClientInfo, TaskUser oTaskUser)
        {
            return bMakeTaskUserAgreement(oClientInfo, oTaskUser.oMember.get_sProp("UserInitials"));
        }

        /// <summary>
        /// Records one user's agreement with CommitState 2 and a CommitDate. The task becomes
        /// TaskState 2, and its request tasks are deleted, only when no Priority 1 user is still
        /// below CommitState 2 and at least one Priority 0 user has agreed. Errors are logged and
        /// returned as false, not thrown.
        /// </summary>
        public bool bMakeTaskUserAgreement(ClientInfo oClientInfo, string sUserInitials)
        {
            string sSQL;
            var sInitials = sUserInitials;
            // Null or empty initials mean the current user answers for themselves.
            if (sInitials.bIsNullOrEmpty())
                sInitials = oClientInfo.oClientProperties.sCurrentUser;
            try
            {
                // Only the current hour and minute are added to dtBookingDate, so seconds never
                // appear in CommitDate.
                sSQL = " UPDATE tsTaskUsers Set CommitState=2, CommitDate="
                          + DataTools.gsDateTime2Sql(oClientInfo.oClientProperties.dtBookingDate.AddHours(DateTime.Now.Hour).AddMinutes(DateTime.Now.Minute)) 
                          + " WHERE TaskID=" + lTaskID + " AND UserInitials=" + DataTools.gsStr2Sql(sInitials);
                DataMethods2.glDBExecute(oClientInfo, sSQL);

                sSQL = "SELECT * from tsTaskUsers WHERE TaskID=" + lTaskID + " AND Priority=1 AND CommitState<2";
                Recordset rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
                // EOF here means every Priority 1 user has agreed, which includes the case of no
                // Priority 1 users at all.
                if (rs.EOF)
                {
                    sSQL = "SELECT Count(*) as AlternativCount FROM tsTaskUsers WHERE TaskID=" + lTaskID + " AND Priority=0 AND CommitState=2";
                    rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
                    if (!rs.EOF)
                    {
                        // With all Priority 1 users done, one agreeing Priority 0 user is enough;
                        // two Priority 1 agreements and no Priority 0 agreement leave the task
                        // unchanged.
                        if (rs["AlternativCount"].lValue >= 1)
                        {
                            sSQL = " UPDATE tsTasks  Set TaskState=2 WHERE TaskID=" + lTaskID;
                            DataMethods2.glDBExecute(oClientInfo, sSQL);
                            // Removes the outstanding request tasks once the request is settled.
                            DataMethods2.glDBDelete(oClientInfo, "tsTasks", "TaskCommand=" + DataTools.gsStr2Sql("Tasks;" + lTaskID));
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                oClientInfo.LogSysEvent("Error in Task.bMakeTaskUserAgreement: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Convenience overload that takes the initials from the TaskUser's bag.
        /// </summary>
        public bool bMakeTaskUserDeny(ClientInfo oClientInfo, TaskUser oTaskUser)
        {
            return bMakeTaskUserDeny(oClientInfo, oTaskUser.oMember.get_sProp("UserInitials"));
        }

        /// <summary>
        /// Records one user's refusal with CommitState -1 and the same booking-date-based
        /// CommitDate. A refusal from any Priority 1 user sets the task to TaskState -1, while
        /// Priority 0 refusals change only the user row. Errors are logged and returned as false.
        /// </summary>
        public bool bMakeTaskUserDeny(ClientInfo oClientInfo, string sUserInitials)
        {
            string sSQL;
            var sInitials = sUserInitials;
            if (sInitials.bIsNullOrEmpty())
                sInitials = oClientInfo.oClientProperties.sCurrentUser;

            try
            {
                sSQL = " UPDATE tsTaskUsers Set CommitState=-1, CommitDate="
                       + DataTools.gsDateTime2Sql(oClientInfo.oClientProperties.dtBookingDate.AddHours(DateTime.Now.Hour).AddMinutes(DateTime.Now.Minute)) 
                       + " WHERE TaskID=" + lTaskID + " AND UserInitials=" + DataTools.gsStr2Sql(sInitials);
                DataMethods2.glDBExecute(oClientInfo, sSQL);

                sSQL =  "SELECT * from tsTaskUsers WHERE TaskID=" + lTaskID + " AND Priority=1 AND CommitState=-1";
                var rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
                // Checks all Priority 1 rows, so a refusal stored earlier also triggers the state
                // change.
                if (!rs.EOF)
                {
                    sSQL =" UPDATE tsTasks  Set TaskState=-1 WHERE TaskID=" + lTaskID;
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                }

                return true;
            }
            catch (Exception e)
            {
                oClientInfo.LogSysEvent("Error in Task.bMakeTaskUserDeny: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds the client-side script call that opens the task, chosen by TaskType; values pass
        /// through msJsEncode before they are placed inside double quotes. Unknown types give an
        /// empty string.
        /// </summary>
        public string gsGetTaskCommand()
        {
            var sCommand = "";
            switch (oMember.get_lProp("TaskType"))
            {
                case 0: // InfoText
                    var sBuf = oMember.get_sProp("TaskText") ?? "";
                    sCommand = "alert(\"" + msJsEncode(oMember.get_sProp("TaskDesc")) + "\\n\\n" + msJsEncode(sBuf) + "\");";
                    break;
                case 1: // Favorite
                    sCommand = "mOpenFavorite(\"" + msJsEncode(oMember.get_sProp("TaskCommand")) + "\");";
                    break;
                case 2: // Entity/ID
                    string[] sBuf2;
                    // Expects "Entity;ID", e.g. "Customers;42" gives
                    // gOpenEntityMethod("Customers","Edit","42"); indexes [0] and [1] assume both
                    // fields are present.
                    sBuf2 = StringFunctions.Split(oMember.get_sProp("TaskCommand"), ";");
                    sCommand = "gOpenEntityMethod(\"" + msJsEncode(sBuf2[0]) + "\",\"Edit\",\"" + msJsEncode(sBuf2[1]) + "\");";
                    break;
                case 3: // Abfrage: Entity Command Data
                    string[] sBuf3;
                    // Field 0 is skipped; fields 1 and 2, together with this task's ID, go to
                    // mMakeAgreement.
                    sBuf3 = StringFunctions.Split(oMember.get_sProp("TaskCommand"), ";");
                    sCommand = "mMakeAgreement(\"" + msJsEncode(sBuf3[1]) + "\",\"" + msJsEncode(sBuf3[2]) + "\",\"" + oMember.get_lProp("TaskID") + "\");";
                    break;
                case 4: // Task User Frage
                    string[] sBuf4;
                    // For request tasks the command is "Tasks;<id>", so field 1 is the parent
                    // task's ID, which the call pairs with this request's own TaskID.
                    sBuf4 = StringFunctions.Split(oMember.get_sProp("TaskCommand"), ";");
                    sCommand = "mMakeTaskUserAgreement(\"" + msJsEncode(sBuf4[1]) + "\"," + oMember.get_lProp("TaskID") + ");";
                    break;
            }

            return sCommand;
        }

        private static string msJsEncode(string sValue)
        {
            if (string.IsNullOrEmpty(sValue)) return "";
            var sb = new System.Text.StringBuilder(sValue.Length);
            foreach (var ch in sValue)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\'': sb.Append("\\'"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default:
                        // '<', '>' and '&' are escaped so the output cannot open or close markup
                        // when the script sits inside HTML; U+2028 and U+2029 would otherwise end
                        // a line inside the literal in older JavaScript engines.
                        if (ch < 0x20 || ch == '<' || ch == '>' || ch == '&' || ch == '\u2028' || ch == '\u2029')
                            sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else
                            sb.Append(ch);
                        break;
                }
            }

            return sb.ToString();
        }
        /// <summary>
        /// Sets ReferenceAddressID only for TaskType 2 tasks, whose TaskCommand is "Entity;ID";
        /// other types keep whatever value the bag holds.
        /// </summary>
        private void mSetReferenceAddressID(ClientInfo oClientInfo)
        {
            if (oMember.get_lProp("TaskType") == 2)
            {
                // The appended ';' gives a second field even for a command without ';', so
                // saFields[1] can be read.
                var saFields = StringFunctions.Split(oMember.get_sProp("TaskCommand") + ";", ";");
                int referenceAddressID;
                if (BasicFunctions.UBound(saFields) < 1)
                    referenceAddressID = -2;
                else
                    referenceAddressID = glGetReferenceAddressID(oClientInfo, saFields[0], DataTypeFunctions.glCInt(saFields[1]));
                oMember.set_Prop("ReferenceAddressID", referenceAddressID);
            }
        }

        /// <summary>
        /// Resolves the address behind an entity reference. Addresses, CRMDesktopAddresses and
        /// Leads return lID itself; the other listed entities look up AddressID in their table,
        /// with 0 when no row matches; Projects go through the project's customer; any other name
        /// gives -1. Example: ("Customers", 42) returns tdCustomers.AddressID for CustomerID 42.
        /// </summary>
        public static int glGetReferenceAddressID(ClientInfo oClientInfo, string sEntity, int lID)
        {
            // -1 marks an entity name with no mapping, distinct from 0 for a missing row and from
            // the -2 that callers store for a command with too few fields.
            var lReferenceAddressID = -1;
            if (sEntity == "Addresses" || sEntity == "CRMDesktopAddresses" || sEntity == "Leads")
                lReferenceAddressID = lID;
            else if (sEntity == "Employees")
                lReferenceAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdEmployees", "EmployeeID = " + lID, 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);
            else if (sEntity == "Customers")
                lReferenceAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lID, 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);
            else if (sEntity == "Prospects")
                lReferenceAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdProspects", "ProspectID=" + lID, 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);
            else if (sEntity == "Suppliers")
                lReferenceAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSuppliers", "SupplierID=" + lID, 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);
            else if (sEntity == "CRMDesktopContact" || sEntity == "SalesContacts")
                lReferenceAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSalesContacts", "ContactID=" + lID, 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);
            else if (sEntity == "Contacts")
                lReferenceAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdContacts", "ContactID=" + lID, 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);
            else if (sEntity == "SalesOrders")
                lReferenceAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSalesOrders", "OrderID=" + lID, 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);
            else if (sEntity == "SalesOpportunities")
                lReferenceAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSalesOpportunities", "OpportunityID=" + lID, 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);
            else if (sEntity == "PurchaseOrders")
                lReferenceAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdPurchaseOrders", "OrderID=" + lID, 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);
            else if (sEntity == "SupportCases")
                lReferenceAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSupportCases", "CaseID=" + lID, 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);
            else if (sEntity == "Appointments")
                lReferenceAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tsTasks", "TaskID=" + lID, 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);
            else if (sEntity == "Projects")
                lReferenceAddressID = DataMethods.glGetDBValue(oClientInfo, "c.AddressID", "tdProjects p INNER JOIN tdCustomers c ON p.CustomerID=c.CustomerID",
                    "p.ProjectID=" + lID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            return lReferenceAddressID;
        }

        /// <summary>
        /// Fills ReferenceAddressID for every TaskType 2 task that has none, using the same split
        /// and lookup as mSetReferenceAddressID, with one UPDATE per row.
        /// </summary>
        public static bool gbSetReferenceIDs(ClientInfo oClientInfo)
        {
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "TaskID,TaskCommand", "tsTasks", "TaskType=2 AND ReferenceAddressID IS NULL");
            while (!rs.EOF)
            {
                var saFields = StringFunctions.Split(rs["TaskCommand"].sValue + ";", ";");
                int referenceAddressID;
                if (BasicFunctions.UBound(saFields) < 1)
                    referenceAddressID = -2;
                else
                    referenceAddressID = glGetReferenceAddressID(oClientInfo, saFields[0], DataTypeFunctions.glCInt(saFields[1]));
                // rs[0] is TaskID, the first selected column.
                DataMethods2.glDBUpdate(oClientInfo, "tsTasks", "ReferenceAddressID=" + referenceAddressID, "TaskID=" + rs[0].lValue);
                rs.MoveNext();
            }

            return true;
        }

        /// <summary>
        /// Marks the task read for the current user in tsTaskReads. A SetRead before-event handler
        /// may set Return on the parameters to skip all work and return its Result. Otherwise an
        /// existing read marker ends early with true, a row with ReadState 0 is reset to -1 with
        /// the current time, and a missing row is inserted; the after-event then receives TaskID
        /// and ReadID.
        /// </summary>
        public static bool gbSetRead(ClientInfo oClientInfo, int lTaskID)
        {
            var sWhere = "TaskID=@TaskID AND UserName=@UserName";
            string sValues;
            int lReadID;
            var oEventParams = new DynamicObject();

            oEventParams.set_Prop("TaskID", lTaskID);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Task", "SetRead", "", oEventParams);
            if (oEventParams.get_bProp("Return"))
                return oEventParams.get_bProp("Result");

            var qp = new QueryParams();
            qp.AddParam("TaskID", lTaskID);
            qp.AddParam("UserName", oClientInfo.oClientProperties.sCurrentUser);
            // ReadState<>0 means already read, so nothing is written and no after-event fires.
            if (DataMethods.gbDBExistsPQ(oClientInfo, "ReadID", "tsTaskReads", sWhere.gsClauseAnd("ReadState<>0"), qp, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                return true;

            // Finds the ReadID of the row for this user and task, which at this point has
            // ReadState 0, or 0 when no row exists.
            lReadID = DataMethods.glGetDBValuePQ(oClientInfo, "ReadID", "tsTaskReads", sWhere, qp, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lReadID != 0)
            {
                sValues = "ReadState=-1,ReadDate=" + DateTime.Now.gs2Sql(true);
                qp = new QueryParams("ReadID", lReadID);
                DataMethods2.glDBUpdatePQ(oClientInfo, "tsTaskReads", sValues, "ReadID=@ReadID", qp);
            }
            else
            {
                lReadID = RecordID.glGetNextRecordID(oClientInfo, "tsTaskReads");
                // The user name is quoted through gs2Sql, and the new row starts as read (-1) with
                // the current time.
                sValues = "INSERT INTO tsTaskReads(ReadID,TaskID,UserName,ReadState,ReadDate) VALUES ("
                          + lReadID + ", " + lTaskID + ", " + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + ", -1," + DateTime.Now.gs2Sql(true) + ")";
                DataMethods2.glDBExecute(oClientInfo, sValues);
            }

            oEventParams = new DynamicObject();
            oEventParams.set_Prop("TaskID", lTaskID);
            oEventParams.set_Prop("ReadID", lReadID);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "Task", "SetRead", "", oEventParams);
            return true;
        }

        /// <summary>
        /// Deletes this user's read rows rather than setting ReadState 0, so a later gbSetRead
        /// inserts a fresh row.
        /// </summary>
        public static bool gbSetUnRead(ClientInfo oClientInfo, int lTaskID)
        {
            string sWhere = "TaskID=@TaskID AND UserName=@UserName";
            var qp = new QueryParams();
            qp.AddParam("TaskID", lTaskID);
            qp.AddParam("UserName", oClientInfo.oClientProperties.sCurrentUser);
            DataMethods2.glDBDeletePQ(oClientInfo, "tsTaskReads", sWhere, qp);
            return true;
        }

        /// <summary>
        /// True when this user has a row for the task with any ReadState other than 0.
        /// </summary>
        public static bool gbIsRead(ClientInfo oClientInfo, int lTaskID)
        {
            string sWhere = "TaskID=@TaskID AND UserName=@UserName AND ReadState<>0";
            var qp = new QueryParams();
            qp.AddParam("TaskID", lTaskID);
            qp.AddParam("UserName", oClientInfo.oClientProperties.sCurrentUser);
            if (DataMethods.gbDBExistsPQ(oClientInfo, "ReadID", "tsTaskReads", sWhere, qp, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                return true;

            return false;
        }
        #endregion
    }
}
