/*
 * Models an appointment stored as a task row in tsTasks, with an optional series row in
 * tsTaskSeries and a resource planning with one allocation per resource. It keeps these three in
 * step on load, save and delete. Field values live in a DynamicObject keyed by column name.
 * gbLoad, gbInitFromXML or gbInitFromDialogXML fill it, and glSave turns it back into insert or
 * update statements inside one database transaction. Resources gathered in AppointmentResources
 * become planning allocations, which are either transferred straight into the allocation or
 * followed by agreement tasks. The ClientInfo cached by gbLoad or glSave is reused by gbDel,
 * gbSendAppointmentUserAgreements and lSeriesTopElementID, so one of those two calls must run
 * first.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System;
using System.Collections.Generic;
using System.Linq;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.General
{
    /// <summary>
    /// Before, after and failure paths of Load, Save and Delete report through SysEvents hooks and
    /// oClientInfo.oErrors rather than exceptions, except where a caught exception is logged and
    /// rethrown.
    /// </summary>
    public class Appointment
    {
        /// <summary>
        /// Backing store for all column values of the task and its series row. It is created on
        /// first access through oMember, and mbClear empties it in place rather than replacing it.
        /// </summary>
        private DynamicObject moDynamic;
        /// <summary>
        /// Resources attached to this appointment. It is created lazily by the AppointmentResources
        /// property, and mbClear sets it to null so the next access starts with an empty list.
        /// </summary>
        private AppointmentResources moAppointmentResources;

        /// <summary>
        /// Set by gbLoad, and by glSave only while it is still null. gbDel,
        /// gbSendAppointmentUserAgreements and lSeriesTopElementID read it without a parameter, so
        /// they depend on one of those calls having run on this instance.
        /// </summary>
        private ClientInfo moClientInfo;

        /// <summary>
        /// Entity id passed to ItemApprovals.gbCheckItemPermission in glSave when it checks
        /// per-resource Special1 and Special3 permissions after a date change.
        /// </summary>
        private const Int32 lAppointmentEntityID = 9500;

        public DynamicObject oMember
        {
            get
            {
                // Lazy creation means oMember never returns null, so callers can read and write
                // properties on a freshly constructed Appointment.
                if (moDynamic == null) moDynamic = new DynamicObject();
                return moDynamic;
            }
        }

        public Int32 lAppointmentID
        {
            // A value of 0 marks an appointment that has not been inserted yet. gbNew and the XML
            // initialisers set it that way, and glSave takes its insert branch on 0.
            get { return oMember.get_lProp("TaskID"); }
        }

        public Int32 lPlanID
        {
            // Writes the same ResourcePlanningID key that glSave's edit path reads directly
            // through get_lProp, so both names refer to one value.
            set { oMember.set_Prop("ResourcePlanningID", value); }
            get { return oMember.get_lProp("ResourcePlanningID"); }
        }

        public Int32 lProjectID
        {
            set { oMember.set_Prop("ProjectID", value); }
            get
            {
                // A stored ProjectID wins. Only when it is 0 does the getter fall back to parsing
                // TaskCommand.
                Int32 lReturn = oMember.get_lProp("ProjectID");

                // zusätzliche Prüfung: bin ich im wirklichen Projekt??
                if (lReturn == 0)
                {
                    String sCommand = oMember.get_sProp("TaskCommand");
                    if (!string.IsNullOrEmpty(sCommand))
                    {
                        // "Projects;" is nine characters, so Substring(9) keeps the rest. For
                        // example, TaskCommand "Projects;42" yields 42, which is written back to
                        // ProjectID so later reads skip the parsing.
                        if (sCommand.StartsWith("Projects;"))
                        {
                            lReturn = DataTypeFunctions.glCInt(sCommand.Substring(9));
                            oMember.set_Prop("ProjectID", lReturn);
                        }
                    }
                }
                return lReturn;
            }
        }

        public Boolean bIsSeriesElement
        {
            // True for a generated series member: its own cycle value is 0 while it still points
            // to a series through a positive TaskSeriesID.
            get { return oMember.get_lProp("Taskcycle") == 0 && oMember.get_lProp("TaskSeriesID")>0; }
        }
        public Boolean bIsSeriesTopElement
        {
            // Each read runs a database query through lSeriesTopElementID. gbDel evaluates it
            // twice, and the second read only works because the tsTaskSeries row is deleted after
            // it.
            get { return oMember.get_lProp("TaskID") == lSeriesTopElementID; }
        }
        public Int32 lSeriesTopElementID
        {
            get
            {
                // Looks up the TaskID stored for this object's TaskSeriesID in tsTaskSeries,
                // defaulting to 0 when no row matches. It uses the cached moClientInfo.
                return DataMethods.glGetDBValue(moClientInfo, "TaskID", "tsTaskSeries", "TaskSeriesID=" + oMember.get_lProp("TaskSeriesID").ToString(),0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
        }
        public AppointmentResources AppointmentResources
        {
            get
            {
                // Lazy creation lets gbLoad and the glAdd... methods call bAdd without checking
                // for null first.
                if (moAppointmentResources == null) moAppointmentResources = new AppointmentResources();

                return moAppointmentResources;
            }
        }

        /// <summary>
        /// Called at the start of gbLoad, gbNew and both XML initialisers, so values and resources
        /// from an earlier use of the instance do not leak into the next one.
        /// </summary>
        private Boolean mbClear()
        {
            moAppointmentResources = null;
            oMember.gbClear();
            return true;
        }
        /// <summary>
        /// Speichert die Änderungen an den Resourcen
        /// </summary>
        private Boolean mbSaveAppointmentResource(ClientInfo oClientInfo, Appointment oAppointment, AppointmentResource oAppointmentResource)
        {
            try
            {
                // The description update is filtered only by PlanningID, so it writes the same
                // description to every allocation row of this plan. The state update below also
                // filters by ResourceID and touches only this resource's row.
                DataMethods2.glDBUpdate(oClientInfo, "tdResourcePlanningAllocation",
                                    "PlanningAllocationDesc=" + oAppointmentResource.sAllocationDesc.gs2Sql(200),
                                    "PlanningID=" + oMember.get_lProp("ResourcePlanningID").ToString());

                // The state enum is stored as the number returned by its GetHashCode call.
                DataMethods2.glDBUpdate(oClientInfo, "tdResourcePlanningAllocation",
                                    "State=" + oAppointmentResource.lState.GetHashCode().ToString(),
                                    "PlanningID=" + oMember.get_lProp("ResourcePlanningID").ToString() + " AND ResourceID=" +
                                           oAppointmentResource.lResourceID.ToString());

                return true;
            }
            catch (Exception e)
            {
                // The exception is logged and rethrown, so within glSave it reaches the outer
                // catch, which rolls the transaction back.
                oClientInfo.LogSysEvent("Error in mbSaveAppointmentResource: " + e.Message);
                throw e;
            }
        }
        /// <summary>
        /// Init from Dialog
        /// </summary>
        public Boolean gbInitFromDialogXML(ClientInfo oClientInfo, String sXml, Int32 lAppointmentID = 0)
        {
            // CreationDate is stamped with DateTime.Today (date only) here, whereas gbNew uses
            // DateTime.Now.
            mbClear();

            oMember.set_Prop("CreationDate", DateTime.Today);
            oMember.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
            
            XmlDocument xmlAppointments = new XmlDocument();

            // On a parse error the reason is logged and false is returned. The object stays
            // cleared apart from the creation stamps.
            if (!xmlAppointments.loadXML(sXml))
            {
                oClientInfo.LogSysEvent(StringFunctions.vbCrLf() + "Appointment:gbInitFromDialogXML " + xmlAppointments.parseError.reason + StringFunctions.vbCrLf());
                return false;
            }
            // Loading first makes the stored values the defaults that the dialog values then
            // overwrite. gbLoad calls mbClear again, so the creation stamps set above survive only
            // when no id is given.
            if (lAppointmentID > 0) gbLoad(oClientInfo, lAppointmentID);

            XmlNode oParams = xmlAppointments.documentElement.selectSingleNode("//DlgParams");
            foreach (XmlNode oXmlNode in oParams.childNodes())
            {
                // Control-type prefixes are removed from the node name so it matches a column
                // name. For example, a node txtTaskDesc sets the TaskDesc property and
                // cboTaskCycle sets TaskCycle. Values are stored as the node text.
                String sName = oXmlNode.nodeName;
                sName = StringFunctions.Replace(sName, "txt", "", true);
                sName = StringFunctions.Replace(sName, "cbo", "", true);
                sName = StringFunctions.Replace(sName, "chk", "", true);
                oMember.set_Prop(sName, oXmlNode.text);
            }
            // TaskID is set after the loop, so a TaskID element in the XML cannot override the id
            // passed in. With 0, a later glSave inserts a new task.
            oMember.set_Prop("TaskID", lAppointmentID);
            // Cuts location and description to 100 and 200 characters. glSave cuts TaskDesc to 200
            // again before writing.
            oMember.set_Prop("TaskLocation",StringFunctions.Left(oMember.get_sProp("TaskLocation"),100));
            oMember.set_Prop("TaskDesc", StringFunctions.Left(oMember.get_sProp("TaskDesc"), 200));
            return true;
        }
        /// <summary>
        /// Init from XML
        /// </summary>
        public Boolean gbInitFromXML(ClientInfo oClientInfo, String sXml, Int32 lAppointmentID = 0)
        {
            // Same flow as gbInitFromDialogXML, but it takes the root's direct children under
            // their exact names, without prefix stripping, creation stamps or truncation.
            mbClear();
            XmlDocument xmlAppointments = new XmlDocument();

            if (!xmlAppointments.loadXML(sXml))
            {
                oClientInfo.LogSysEvent(StringFunctions.vbCrLf() + "Appointment:gbInitFromXml " + xmlAppointments.parseError.reason + StringFunctions.vbCrLf());
                return false;
            }
            // As in the dialog variant, stored values are loaded first and then overwritten by the
            // XML.
            if (lAppointmentID > 0) gbLoad(oClientInfo, lAppointmentID);

            XmlNode oParams = xmlAppointments.documentElement;
            foreach (XmlNode oXmlNode in oParams.childNodes())
            {
                String sName = oXmlNode.nodeName;

                oMember.set_Prop(sName, oXmlNode.text);
            }

            // Overrides any TaskID element from the XML with the id argument.
            oMember.set_Prop("TaskID", lAppointmentID);

            return true;
        }
        /// <summary>
        /// Init from DB
        /// </summary>
        public Boolean gbLoad(ClientInfo oClientInfo, Int32 lAppointmentID)
        {
            // Cached before anything else so later parameterless calls such as gbDel can use it
            // even if loading fails.
            moClientInfo = oClientInfo;
            try
            {
                String sErrMsg = String.Empty;

                mbClear();

                // A veto from the before hook stops loading. The hook's message is recorded as
                // information and false is returned with the object already cleared.
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Appointment", "Load", lAppointmentID.ToString(), this, ref sErrMsg))
                {
                    oClientInfo.oErrors.bAdd(
                        0, sErrMsg, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeInformation);
                    return false;
                }

                //Recordset in DynamicObject umwandeln
                var rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTasks LEFT JOIN tsTaskSeries ON tsTasks.TaskID=tsTaskSeries.TaskID","tsTasks.TaskID=" + lAppointmentID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
      
                // An unknown id returns false without adding an error.
                if (rs.EOF) return false;
                if (!DynamicObjectTools.gbInit(oMember, rs)) return false;

                // The plan id drives the allocation query below, and later glSave and gbDel calls
                // use it.
                lPlanID = rs.get_Item("ResourcePlanningID").lValue;

                // Each allocation row of the plan becomes one AppointmentResource. Resource
                // description and initials come from two separate lookups in tdResources per row.
                rs= DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdResourcePlanningAllocation", "PlanningID=" + lPlanID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                while (!rs.EOF)
                {
                    AppointmentResource oAppointmentResource = new AppointmentResource();
                    oAppointmentResource.lResourceID = rs.get_Item("ResourceID").lValue;
                    oAppointmentResource.lPlanningAllocationID = rs.get_Item("PlanningAllocationID").lValue;
                    oAppointmentResource.lPlanID = rs.get_Item("PlanningID").lValue;
                    oAppointmentResource.sAllocationDesc = rs.get_Item("PlanningAllocationDesc").sValue;
                    oAppointmentResource.sResourceDesc = DataMethods.gsGetDBValue(oClientInfo, "ResourceDesc", "tdResources", "ResourceID= " + oAppointmentResource.lResourceID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    oAppointmentResource.sUserInitials = DataMethods.gsGetDBValue(oClientInfo, "UserInitials", "tdResources", "ResourceID= " + oAppointmentResource.lResourceID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // The stored State number is cast back into the planning state enum, mirroring
                    // how mbSaveAppointmentResource writes it.
                    oAppointmentResource.lState = (Resources.Planning.wfEnumPlanningState)rs.get_Item("State").lValue;

                    AppointmentResources.bAdd(oAppointmentResource);
                    rs.MoveNext();
                }
                // A veto from the after hook returns false even though oMember and the resource
                // list are already filled.
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "Appointment", "Load", lAppointmentID.ToString(), this, ref sErrMsg))
                {
                    oClientInfo.oErrors.bAdd(
                        0, sErrMsg, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeInformation);
                    return false;
                }
                return true;

            }
            catch (Exception e)
            {
                // Logged and rethrown, so callers see the original exception message.
                oClientInfo.LogSysEvent("Error in Appointment.gbLoad: " + e.Message);
                throw e;
            }
        }
        /// <summary>
        /// Deletion is allowed for the creator, for appointments whose creator is "SHOP" compared
        /// in upper case, or for users holding the DeleteForeignAppointment task permission.
        /// </summary>
        public Boolean gbDeleteAllowed(ClientInfo oClientInfo)
        {
            String sCreator = oMember.get_sProp("CreationUser");
            Boolean bResult = (sCreator == oClientInfo.oClientProperties.sCurrentUser) || (StringFunctions.UCase(sCreator) == "SHOP");

            if (!bResult)
            {
                // The permission is checked only when the creator test failed, which saves the
                // lookup in the common case.
                if (Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "DeleteForeignAppointment", oClientInfo.oClientProperties.sCurrentUser, "Termine löschen, die von anderen angelegt wurden")) bResult = true;
            }

            return bResult;
        }
        /// <summary>
        /// Create new instance
        /// </summary>
        public Boolean gbNew(ClientInfo oClientInfo)
        {
            // Resets the object and stamps creation data, with the full current time here.
            mbClear();
            oMember.set_Prop("CreationDate", DateTime.Now);
            oMember.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
            // TaskID 0 sends the next glSave down the insert branch.
            oMember.set_Prop("TaskID", 0);
            return true;
        }
        /// <summary>
        /// delete instance
        /// </summary>
        public Boolean gbDel()
        {
            // Uses moClientInfo throughout, so gbLoad or glSave must have been called on this
            // instance beforehand.
            String sErrMsg = "";
            if (!SysEvents.gbRaiseBeforeEventObject(moClientInfo, "Appointment", "Delete", DataTypeFunctions.gsCStr(lAppointmentID), this, ref sErrMsg))
            {
                moClientInfo.oErrors.bAdd(
                    0, sErrMsg, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeInformation);
                return false;
            }
            // Series members are removed first while the top element's tsTaskSeries row still
            // exists. bIsSeriesTopElement reads that row.
            if(bIsSeriesTopElement) AppointmentTools.gbDeleteSerialElements(moClientInfo, lAppointmentID);
            //alle Eintragungen zu dem Termin löschen in Taskplanung,TaskAllocation,TaskLog und tsTasks
            TalsaLor.Resources.ToolFunctions.gbDelTask(moClientInfo, DataTypeFunctions.gsCStr(lAppointmentID), true);


            //auch im Kalender löschen 
            Resources.Planning oPlanning = new Resources.Planning();
            // The calendar planning is loaded by the plan id held in oMember and then deleted.
            oPlanning.bInit(moClientInfo, lPlanID);
            oPlanning.bDelete();
            oPlanning = null;


            // Task log entries for this TaskID are removed separately from the task itself.
            DataMethods2.glDBDelete(moClientInfo, "tsTaskLog", "TaskID=" + lAppointmentID.ToString());
            // The series row is removed last, because bIsSeriesTopElement turns false once it is
            // gone.
            if (bIsSeriesTopElement) DataMethods2.glDBDelete(moClientInfo, "tsTaskSeries", "TaskID=" + lAppointmentID.ToString());

            // gbDel opens no transaction, so the deletions above stay in place when the after hook
            // vetoes and false is returned.
            if (!SysEvents.gbRaiseAfterEventObject(moClientInfo, "Appointment", "Delete", DataTypeFunctions.gsCStr(lAppointmentID), this, ref sErrMsg))
            {
                moClientInfo.oErrors.bAdd(
                    0, sErrMsg, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeInformation);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Creates agreement tasks for the plan in state wfRunning, naming sFromUserInitials as
        /// sender. It relies on moClientInfo, and the allocation id defaults to -1 when not given.
        /// </summary>
        public Boolean gbSendAppointmentUserAgreements(Int32 lPlanningAllocationID = -1, String sFromUserInitials = "")
        {
            Resources.Planning oPlanning = new Resources.Planning();
            oPlanning.bInit(moClientInfo, lPlanID);

            oPlanning.bCreateUserAgreementTasks(lPlanningAllocationID,"",Resources.Planning.wfEnumPlanningState.wfRunning,sFromUserInitials);

            oPlanning = null;

            return true;
        }
        /// <summary>
        /// Resolves CreatorName to a resource id, passing 99 as glCreateUserResource's third
        /// argument, and appends it to the list. No duplicate check is made, so callers can test
        /// with gbCreatorInAppointmentResources first. Any exception yields 0 and nothing is added.
        /// </summary>
        public Int32 glCreatorToAppointmentResource(ClientInfo oClientInfo)
        {
            try
            {
                Int32 lResourceID = TalsaLor.Resources.ToolFunctions.glCreateUserResource(oClientInfo, oMember.get_sProp("CreatorName"), 99);
                AppointmentResource oAppointmentResource = new AppointmentResource();
                oAppointmentResource.lResourceID = lResourceID;
                oAppointmentResource.sAllocationDesc = oMember.get_sProp("TaskDesc");
                oAppointmentResource.sUserInitials = oMember.get_sProp("CreatorName");

                AppointmentResources.bAdd(oAppointmentResource);

                return lResourceID;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Resolves the creator's resource the same way and scans the list linearly. The result is
        /// true as soon as one entry has that resource id.
        /// </summary>
        public Boolean gbCreatorInAppointmentResources(ClientInfo oClientInfo)
        {
            Int32 lResourceID = TalsaLor.Resources.ToolFunctions.glCreateUserResource(oClientInfo, oMember.get_sProp("CreatorName"), 99);
            foreach(AppointmentResource oAppointmentResource in AppointmentResources)
            {
                if (lResourceID == oAppointmentResource.lResourceID) return true;
            }
            return false;
        }
        /// <summary>
        /// Same as glCreatorToAppointmentResource, but for any user's initials. The allocation
        /// description is taken from the current TaskDesc.
        /// </summary>
        public Int32 glAddAppointmentResource(ClientInfo oClientInfo,String sUserInitials)
        {
            try
            {
                Int32 lResourceID = TalsaLor.Resources.ToolFunctions.glCreateUserResource(oClientInfo, sUserInitials, 99);
                AppointmentResource oAppointmentResource = new AppointmentResource();
                oAppointmentResource.lResourceID = lResourceID;
                oAppointmentResource.sAllocationDesc = oMember.get_sProp("TaskDesc");
                oAppointmentResource.sUserInitials = sUserInitials;
                AppointmentResources.bAdd(oAppointmentResource);
                return lResourceID;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Convenience overloads. They chain to the full glSave with bSaveAsOwner and
        /// bNeverSendAgreementTasks set to false unless given.
        /// </summary>
        public Int32 glSave(ClientInfo oClientInfo, Boolean bSaveOnlyBaseData = false,Boolean bSendAgreementTasks=false)
        {
            return glSave(oClientInfo, bSaveOnlyBaseData, bSendAgreementTasks, false);
        }
        public Int32 glSave(ClientInfo oClientInfo, Boolean bSaveOnlyBaseData, Boolean bSendAgreementTasks, Boolean bSaveAsOwner)
        {
            return glSave(oClientInfo, bSaveOnlyBaseData, bSendAgreementTasks, bSaveAsOwner, false);
        }
        /// <Summary>
        /// Save object to DB
        /// </Summary>
        public Int32 glSave(ClientInfo oClientInfo, Boolean bSaveOnlyBaseData, Boolean bSendAgreementTasks, Boolean bSaveAsOwner,Boolean bNeverSendAgreementTasks)
        {
            Recordset rs = null;

            String sSQL;

            String sErrMsg = "";

            try
            {
                // An earlier ClientInfo from gbLoad is kept. Planning calls below pass
                // moClientInfo, while database calls use the argument.
                if (moClientInfo == null) moClientInfo = oClientInfo;
                // The before hook runs ahead of the transaction, so a veto returns 0 without
                // touching the database.
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Appointment", "Save", DataTypeFunctions.gsCStr(lAppointmentID), this,ref sErrMsg))
                {
                    oClientInfo.oErrors.bAdd(
                        0, sErrMsg, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeInformation);
                    return 0;
                }
                // From here on, every failure return rolls back before returning 0. The exception
                // is a failed commit at the end, which just returns 0.
                if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo)) return 0;
                //New Object
                if (lAppointmentID == 0)
                {
                    // User and creator default to the current user, and the creator name is used
                    // later to build the planning and to decide on agreement tasks.
                    if (oMember.get_sProp("UserName").bIsNullOrEmpty()) oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
                    if (oMember.get_sProp("CreatorName").bIsNullOrEmpty()) oMember.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);


                    DateTime dtFrom;
                    String sFromDate = oMember.get_sProp("TaskDate");
                    // A TaskDate containing a colon is treated as a full date-time and its time
                    // part is copied into TaskTimeFrom. A value without a colon is combined with
                    // TaskTimeFrom normalised by msGetTimeFormat, so "14" becomes "14:00:00".
                    if (sFromDate.bIsNotNullOrEmpty())
                    {
                            if (StringFunctions.InStr(1, sFromDate, ":", true) > 0) 
                            {
                                dtFrom = DataTypeFunctions.gdtCDate(sFromDate);
                                // Right("00" + n, 2) pads to two digits. For example, hour 7 gives
                                // "007", which becomes "07", so 7:05:00 is stored as 07:05:00.
                                oMember.set_Prop("TaskTimeFrom",StringFunctions.Right("00" + dtFrom.Hour.ToString(), 2) + ":" + StringFunctions.Right("00" + dtFrom.Minute.ToString(), 2) + ":" + StringFunctions.Right("00" + dtFrom.Second.ToString(), 2));
                            }
                            else dtFrom = DataTypeFunctions.gdtCDate(sFromDate + " " + msGetTimeFormat(oMember.get_sProp("TaskTimeFrom")));
                    }
                            else
                                {
                                    // With no TaskDate the appointment starts now, and
                                    // TaskTimeFrom is set from the current time.
                                    dtFrom = DateTime.Now;
                                    oMember.set_Prop("TaskTimeFrom", StringFunctions.Right("00" + dtFrom.Hour.ToString(), 2) + ":" + StringFunctions.Right("00" + dtFrom.Minute.ToString(), 2) + ":" + StringFunctions.Right("00" + dtFrom.Second.ToString(), 2));
                                }
                    // The parsed DateTime replaces the string so the insert writes a real date
                    // value.
                    oMember.set_Prop("TaskDate", dtFrom);

                    DateTime dtTo;
                    String sToDate = oMember.get_sProp("TaskDueDate");
                    // The end time is derived like the start time, from TaskDueDate and
                    // TaskTimeTo.
                    if (sToDate.bIsNotNullOrEmpty())
                    {
                            if (StringFunctions.InStr(1, sToDate, ":", true) > 0) 
                            { 
                                dtTo = DataTypeFunctions.gdtCDate(sToDate);
                                oMember.set_Prop("TaskTimeTo", StringFunctions.Right("00" + dtTo.Hour.ToString(), 2) + ":" + StringFunctions.Right("00" + dtTo.Minute.ToString(), 2) + ":" + StringFunctions.Right("00" + dtTo.Second.ToString(), 2));
                            }
                            else dtTo = DataTypeFunctions.gdtCDate(sToDate + " " + msGetTimeFormat(oMember.get_sProp("TaskTimeTo")));
                    }
                            else
                            {
                                // Without a due date the appointment lasts one hour. For example,
                                // a start of 14:00:00 gives an end of 15:00:00 on the same day.
                                dtTo = dtFrom.AddHours(1);
                                oMember.set_Prop("TaskTimeTo", StringFunctions.Right("00" + dtTo.Hour.ToString(), 2) + ":" + StringFunctions.Right("00" + dtTo.Minute.ToString(), 2) + ":" + StringFunctions.Right("00" + dtTo.Second.ToString(), 2));
                            }
                    oMember.set_Prop("TaskDueDate", dtTo);

                    // The reminder stays DateTime.MinValue when no ReminderDate is given. If date
                    // plus time converts to MinValue, the date alone is tried next.
                    DateTime dtReminderDate = DateTime.MinValue;
                    String sReminderDate = oMember.get_sProp("ReminderDate");
                    if ( sReminderDate.bIsNotNullOrEmpty() )
                    {
                        dtReminderDate = DataTypeFunctions.gdtCDate(sReminderDate + " " + msGetTimeFormat(oMember.get_sProp("ReminderTime")));
                        if (dtReminderDate == DateTime.MinValue) dtReminderDate = DataTypeFunctions.gdtCDate(sReminderDate);
                    }
                    oMember.set_Prop("ReminderDate", dtReminderDate);

                    // CreationDate falls back to now when the stored value is not a valid date,
                    // with new DateTime(0) used as the default when reading.
                    if (!DataTypeFunctions.gbDate(oMember.get_dtProp("CreationDate", new DateTime(0)))) oMember.set_Prop("CreationDate", DateTime.Now);

                    oMember.set_Prop("TaskDesc", StringFunctions.Left(oMember.get_sProp("TaskDesc"), 200));

                    //Terminkalender anlegen
                    Resources.Planning oPlanning = new Resources.Planning();
                    // The planning is created before the task row so its id can be stored in the
                    // inserted row's ResourcePlanningID. The same oPlanning instance then receives
                    // the allocations below.
                    lPlanID=  oPlanning.lCreate(moClientInfo, oMember.get_sProp("TaskDesc"), 99, dtFrom, dtTo,oMember.get_sProp("CreatorName"));
                    oMember.set_Prop("ResourcePlanningID", lPlanID);

                    // From here on, lAppointmentID returns the new id drawn from the tsTasks
                    // record counter.
                    oMember.set_Prop("TaskID", RecordID.glGetNextRecordID(oClientInfo, "tsTasks"));

                    // A positive TaskCycle makes this a series top element. A new TaskSeriesID is
                    // drawn, any series row with this TaskID is removed, and the series row is
                    // inserted from the same oMember values.
                    if (oMember.get_lProp("TaskCycle") > 0)
                    {
                        oMember.set_Prop("TaskSeriesID", RecordID.glGetNextRecordID(oClientInfo, "tsTaskSeries"));
                        DataMethods2.glDBDelete(oClientInfo, "tsTaskSeries", "TaskID=" + oMember.get_lProp("TaskID").ToString());
                        sSQL = DynamicObjectTools.gsBuildInsertExpression(oClientInfo, oMember, "tsTaskSeries",true);
                        DataMethods2.glDBExecute(oClientInfo, sSQL);
                    }

                    // The task row is inserted after the series step so that the new TaskSeriesID
                    // is part of it.
                    sSQL = DynamicObjectTools.gsBuildInsertExpression(oClientInfo, oMember, "tsTasks",true);
                    DataMethods2.glDBExecute(oClientInfo, sSQL);

                    if (!bSaveOnlyBaseData)
                    {
                        // With no resources attached, a resource resolved from empty initials is
                        // added so the plan still gets one allocation.
                        if (AppointmentResources.lCount() == 0)
                        {
                            Int32 lResourceID = 0;
                            lResourceID = TalsaLor.Resources.ToolFunctions.glCreateUserResource(oClientInfo, "", 99);
                            AppointmentResource oAppointmentResource = new AppointmentResource();
                            oAppointmentResource.lResourceID = lResourceID;
                            oAppointmentResource.sAllocationDesc = oMember.get_sProp("TaskDesc");
                            AppointmentResources.bAdd(oAppointmentResource);
                        }

                        foreach (AppointmentResource oAppointmentResource in AppointmentResources)
                        {
                            //Terminkalenderzuordnungen anlegen
                            //Resource ohne Unterstundung eintragen!!!
                            Decimal dResAvailable = TalsaLor.Resources.ToolFunctions.gdGetAvailableAmountInIntervall(oClientInfo, oAppointmentResource.lResourceID, oMember.get_dtProp("TaskDate"), oMember.get_dtProp("TaskDueDate"), "100", false, false, -1, true);
                            Int32 lAllocationID = oPlanning.glAddResource(moClientInfo, oAppointmentResource.lResourceID, oMember.get_dtProp("TaskDate"), oMember.get_dtProp("TaskDueDate"), oMember.get_sProp("TaskDesc"), DataTypeFunctions.gsCStr(dResAvailable));

                            // An allocation id of 0 or less aborts the whole save. Otherwise the
                            // id is kept on the resource for the transfer or agreement steps that
                            // follow.
                            if (lAllocationID <= 0)
                            {
                                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                                return 0;
                            }
                            oAppointmentResource.lPlanningAllocationID = lAllocationID;
                        }
                        // Without agreement tasks, the whole plan is transferred at once, using
                        // bTransferDirectToAlloc with no allocation id.
                        if (!bSendAgreementTasks)
                        {
                            //Zusagen direkt auf in_der_Planung stellen
                            oPlanning.bTransferDirectToAlloc(oClientInfo);
                        }
                        else
                        {
                            // Per resource, an agreement task is sent only when the resource is
                            // neither the creator (by initials or by resource id) nor of an
                            // AutoAgree type. Otherwise that single allocation is transferred
                            // directly.
                            foreach (AppointmentResource oAppointmentResource in AppointmentResources)
                            {
                                Int32 lResourceTypeID = DataMethods.glGetDBValue(oClientInfo,"ResourceTypeID","tdResources","ResourceID=" + oAppointmentResource.lResourceID.ToString(),0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                Boolean bAutoAgree = DataMethods.gbGetDBValue(oClientInfo, "AutoAgree", "tdResourceTypes", "ResourceTypeID=" + lResourceTypeID.ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                if (((oAppointmentResource.sUserInitials != oMember.get_sProp("CreatorName")) && (oAppointmentResource.lResourceID != TalsaLor.Resources.ToolFunctions.glCreateUserResource(oClientInfo, oMember.get_sProp("CreatorName"), 99))) && !bAutoAgree)
                                {
                                    // When bNeverSendAgreementTasks is set, a resource reaching
                                    // this branch is neither transferred nor notified.
                                    if (!bNeverSendAgreementTasks) gbSendAppointmentUserAgreements(oAppointmentResource.lPlanningAllocationID, oMember.get_sProp("CreatorName"));
                                }
                                else oPlanning.bTransferDirectToAlloc(oClientInfo, 0, oAppointmentResource.lPlanningAllocationID);
                            }

                        }
                        // The reminder date is written to all tdResourceAllocation rows of this
                        // plan. It is only reached when resources were processed.
                        sSQL = "UPDATE tdResourceAllocation SET AllocationReminderDate=" + DataTools.gsDateTime2Sql(dtReminderDate) + " WHERE AllocationPlanID=" + lPlanID.ToString();
                        DataMethods2.glDBExecute(oClientInfo, sSQL);
                    }

                    // Series members are generated only after the top task row exists, so they can
                    // refer to its TaskID and series row.
                    if (oMember.get_lProp("TaskCycle") > 0)
                    {
                        Appointment oAppointment = this;
                        AppointmentTools.gbCreateSerialElements(oClientInfo, ref oAppointment);
                    }

                    // Registers a notification for the newly inserted TaskID.
                    Sys.Notifications.NotificationTools.gbAddAppointmentNotification(oClientInfo, oMember.get_lProp("TaskID"));


                }
                // Edit Object
                else
                {
                    // Set when the start or end time differs from the stored row. It later decides
                    // how existing resources are re-confirmed.
                    Boolean bDatesChanged = false;
                    DateTime dtFrom;
                    String sFromDate = oMember.get_sProp("TaskDate");
                    // The same parsing as on insert, except that an empty TaskDate leaves
                    // TaskTimeFrom untouched and formatting errors are ignored.
                    if (sFromDate.bIsNotNullOrEmpty())
                    {
                            if (StringFunctions.InStr(1, sFromDate, ":", true) > 0) 
                            { 
                                dtFrom = DataTypeFunctions.gdtCDate(sFromDate);
                                try
                                {
                                    oMember.set_Prop("TaskTimeFrom", StringFunctions.Right("00" + dtFrom.Hour.ToString(), 2) + ":" + StringFunctions.Right("00" + dtFrom.Minute.ToString(), 2) + ":" + StringFunctions.Right("00" + dtFrom.Second.ToString(), 2));
                                }
                                catch
                                {
                                    
                                }
                            }
                            else dtFrom = DataTypeFunctions.gdtCDate(sFromDate + " " + msGetTimeFormat(oMember.get_sProp("TaskTimeFrom")));
                    }
                            else dtFrom = DateTime.Now;
                    oMember.set_Prop("TaskDate" ,dtFrom);
                            // The stored TaskDate defaults to new DateTime(0) when no row is
                            // found, which also counts as changed.
                            if (dtFrom != DataMethods.gdtGetDBValue(oClientInfo, "TaskDate", "tsTasks", "TaskID=" + lAppointmentID.ToString(), new DateTime(0), PublicEnums.wfEnumDataSources.wfDataSourceClient)) bDatesChanged = true;
                    DateTime dtTo;
                    String sToDate =oMember.get_sProp("TaskDueDate");
                    // The end time is parsed like on insert, and an empty due date again means one
                    // hour after the start.
                    if (sToDate.bIsNotNullOrEmpty())
                    {
                            if (StringFunctions.InStr(1, sToDate, ":", true) > 0) 
                            { 
                                dtTo = DataTypeFunctions.gdtCDate(sToDate);
                                try
                                {
                                    oMember.set_Prop("TaskTimeTo", StringFunctions.Right("00" + dtTo.Hour.ToString(), 2) + ":" + StringFunctions.Right("00" + dtTo.Minute.ToString(), 2) + ":" + StringFunctions.Right("00" + dtTo.Second.ToString(), 2));
                                }
                                catch
                                {
                                    
                                }
                            }
                            else dtTo = DataTypeFunctions.gdtCDate(sToDate + " " + msGetTimeFormat(oMember.get_sProp("TaskTimeTo")));
                    }
                            else dtTo = dtFrom.AddHours(1);
                    oMember.set_Prop("TaskDueDate", dtTo);
                            // Compared against the stored TaskDueDate in the same way as the
                            // start.
                            if (dtTo != DataMethods.gdtGetDBValue(oClientInfo, "TaskDueDate", "tsTasks", "TaskID=" + lAppointmentID.ToString(), new DateTime(0), PublicEnums.wfEnumDataSources.wfDataSourceClient)) bDatesChanged = true;

                    DateTime dtReminderDate = DateTime.MinValue;
                    String sReminderDate = oMember.get_sProp("ReminderDate");
                    // The fallback to the date alone sits outside the if, so unlike the insert
                    // path it also runs when ReminderDate is empty.
                    if (sReminderDate.bIsNotNullOrEmpty()) dtReminderDate = DataTypeFunctions.gdtCDate(sReminderDate+ " " + msGetTimeFormat(oMember.get_sProp("ReminderTime")));    
                    if (dtReminderDate == DateTime.MinValue) dtReminderDate = DataTypeFunctions.gdtCDate(sReminderDate);
                    oMember.set_Prop("ReminderDate", dtReminderDate);

                    // Receives the SET clause built by gbBuildUpdateExpression. When it stays
                    // empty, no update statement is issued.
                    String sDynamicObject = "";

                    Boolean bBaseDataChanged = false;
                    // A positive TaskCycle means the series row must exist and match oMember, and
                    // the series members are rebuilt further down.
                    if (oMember.get_lProp("TaskCycle") > 0)
                    {
                        //Serie
                        if (DataMethods.gbDBExists(oClientInfo, "TaskID", "tsTaskSeries", "TaskID=" + lAppointmentID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        {
                            // The existing series row is read and compared with oMember to build
                            // the update clause, keyed on TaskID.
                            rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTaskSeries", "TaskID=" + lAppointmentID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            sDynamicObject = "";
                            DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oMember, rs, "TaskID", ref sDynamicObject);
                            rs.Close();
                            if (sDynamicObject.bIsNotNullOrEmpty()) DataMethods2.glDBUpdate(oClientInfo, "tsTaskSeries", sDynamicObject, "TaskID=" + lAppointmentID.ToString());
                        }
                        else
                        {
                            // Without a series row, a new one is created with a fresh
                            // TaskSeriesID, turning this task into a series top element.
                            DataMethods2.glDBDelete(oClientInfo, "tsTaskSeries", "TaskID=" + lAppointmentID.ToString());
                            oMember.set_Prop("TaskSeriesID", RecordID.glGetNextRecordID(oClientInfo, "tsTaskSeries"));
                            sSQL = DynamicObjectTools.gsBuildInsertExpression(oClientInfo, oMember, "tsTaskSeries", true);
                            DataMethods2.glDBExecute(oClientInfo, sSQL);

                        }
                        
                        //Zur Sicherheit in jedem Fall hier löschen, nach den Anderungen
                        if (oMember.get_lProp("TaskCycle") > 0)
                        {
                            Appointment oAppointment = this;
                            // Existing members are deleted now and recreated after the task row is
                            // updated, because bBaseDataChanged is set just below.
                            AppointmentTools.gbDeleteSerialElements(oClientInfo, ref oAppointment);
                        }
                        bBaseDataChanged = true; //immer neu rebuilden bei Serienterminen
                       

                    }
                    else
                    {
                        // The cycle is now 0 but the task still heads a series. TaskSeriesID is
                        // cleared and its generated members are deleted.
                        if(bIsSeriesTopElement)
                        {
                            oMember.set_Prop("TaskSeriesID", 0);
                            //Zur Sicherheit in jedem Fall hier löschen, nach den Anderungen
                            Appointment oAppointment = this;
                            AppointmentTools.gbDeleteSerialElements(oClientInfo, ref oAppointment);
                        }
                    }
                    // Cuts the description to 200 characters before the update, as on insert.
                    oMember.set_Prop("TaskDesc", StringFunctions.Left(oMember.get_sProp("TaskDesc"), 200));
                   
                    //Update TaskMannager
                    rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTasks", "TaskID=" + lAppointmentID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    sDynamicObject = "";
                    // Builds the update clause for tsTasks against the current row, keyed on
                    // TaskID, and applies it only when it is non-empty.
                    DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oMember, rs, "TaskID", ref sDynamicObject);
                    rs.Close();
                    if (sDynamicObject.bIsNotNullOrEmpty()) DataMethods2.glDBUpdate(oClientInfo, "tsTasks", sDynamicObject, "TaskID=" + lAppointmentID.ToString());


//Neu anlegen der eventuell geänderten Daten bei Änderung von Serieneinstellungen
                       
                    if(bBaseDataChanged)
                    {
                        // Members are rebuilt after the task row is written, so they are created
                        // from the saved values.
                        if (oMember.get_lProp("TaskCycle") > 0)
                        {
                            Appointment oAppointment = this;
                            AppointmentTools.gbCreateSerialElements(oClientInfo, ref oAppointment);
                        }
                    }
                    // bSaveOnlyBaseData skips all planning, allocation and reminder work and
                    // writes only the task and series rows.
                    if (!bSaveOnlyBaseData)
                    {
                        Resources.Planning oPlanning = new Resources.Planning();
                        // The planning is initialised from the plan id stored in oMember.
                        oPlanning.bInit(moClientInfo, oMember.get_lProp("ResourcePlanningID"));
                       
                        // Both planning updates must succeed. On failure the transaction is rolled
                        // back and whatever text is in sErrMsg is added as information.
                        if (!oPlanning.bUpdateTaskPlanning(oClientInfo, lAppointmentID))
                        {
                            oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                            oClientInfo.oErrors.bAdd(
                                0, sErrMsg, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeInformation);
                            return 0;
                        }

                        if (!oPlanning.bUpdateTaskPlanningAllocation(oClientInfo, lAppointmentID))
                        {
                            oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                            oClientInfo.oErrors.bAdd(
                                0, sErrMsg, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeInformation);
                            return 0;
                        }
                        //Kalendereinträge entfernen
                            // alle Eintragungen prüfen, die nicht mehr vorhanden sind
                        oPlanning.bRemoveFromAlloc(moClientInfo,0,-1,0);

                            // For each allocation of the plan whose resource is no longer in the
                            // list, the matching tsTasks entries with TaskType 3 are deleted. They
                            // are found by TaskCommand 'plannings;<plan>;<allocation>', for
                            // example 'plannings;12;7'.
                            rs = DataMethods.grsGetDBRecordset(oClientInfo, "ResourceID, PlanningAllocationID", "tdResourcePlanningAllocation", "PlanningID=" + lPlanID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            Boolean bAllocFound = false;
                            while (!rs.EOF)
                            {
                                // Reset for each allocation row. The inner loop is a linear scan
                                // of the resource list.
                                bAllocFound = false;
                                foreach (AppointmentResource oAppointmentResource in AppointmentResources)
                                {
                                    if (oAppointmentResource.lResourceID == rs.get_Item("ResourceID").lValue) bAllocFound = true;
                                }
                                if (!bAllocFound) DataMethods2.glDBDelete(oClientInfo, "tsTasks", "TaskType=3 AND TaskCommand = 'plannings;" + lPlanID.ToString() + ";" + rs.get_Item("PlanningAllocationID").lValue.ToString() + "'");
                                rs.MoveNext();
                            }
                            rs.Close();
                            //Alle Einträge für Resourcen die verändert wurden
                        foreach (AppointmentResource oAppointmentResource in AppointmentResources)
                        {
                            // A resource without an allocation in this plan is added now.
                            // Resources that already have one are updated in the else branch.
                            if (!bResourceExists(oClientInfo, oAppointmentResource.lResourceID))
                            {
                                Int32 lAllocationID;
                                //Resource ohne Unterstundung eintragen!!!
                                Decimal dResAvailable = TalsaLor.Resources.ToolFunctions.gdGetAvailableAmountInIntervall(oClientInfo, oAppointmentResource.lResourceID, oMember.get_dtProp("TaskDate"), oMember.get_dtProp("TaskDueDate"), "100", false, false, -1, true);
                                lAllocationID = oPlanning.glAddResource(moClientInfo, oAppointmentResource.lResourceID, oMember.get_dtProp("TaskDate"), oMember.get_dtProp("TaskDueDate"), oMember.get_sProp("TaskDesc"), DataTypeFunctions.gsCStr(dResAvailable));
                                if (lAllocationID <= 0)
                                {
                                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                                    return 0;
                                }
                                oAppointmentResource.lPlanningAllocationID = lAllocationID;

                                Int32 lResourceTypeID = 0;
                                Boolean bAutoAgree = false;
                                lResourceTypeID = DataMethods.glGetDBValue(oClientInfo, "ResourceTypeID", "tdResources", "ResourceID=" + oAppointmentResource.lResourceID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                bAutoAgree = DataMethods.gbGetDBValue(oClientInfo, "AutoAgree", "tdResourceTypes", "ResourceTypeID=" + lResourceTypeID.ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                // The non-short-circuit | gives the same result as ||. The
                                // allocation is transferred directly unless agreement tasks are
                                // wanted and the type is not AutoAgree, in which case a task is
                                // sent unless bNeverSendAgreementTasks is set.
                                if (!bSendAgreementTasks | bAutoAgree)
                                {
                                    //Zusagen direkt auf in der Planung stellen
                                    oPlanning.bTransferDirectToAlloc(oClientInfo, 0, oAppointmentResource.lPlanningAllocationID);
                                }
                                else if(!bNeverSendAgreementTasks) gbSendAppointmentUserAgreements(oAppointmentResource.lPlanningAllocationID, oMember.get_sProp("CreatorName"));
                            }
                            else
                            {
                                // Description and state of an existing allocation are written back
                                // first. This helper rethrows on error rather than returning
                                // false.
                                if (!mbSaveAppointmentResource(moClientInfo,this,oAppointmentResource))
                                {
                                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                                    return 0;
                                }
                                // With unchanged times, only a resource already in wfAgreed state
                                // or of an AutoAgree type is transferred directly. Others keep
                                // their current state.
                                if(!bDatesChanged)
                                {
                                    Int32 lResourceTypeID = DataMethods.glGetDBValue(oClientInfo, "ResourceTypeID", "tdResources", "ResourceID=" + oAppointmentResource.lResourceID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    Boolean bAutoAgree = DataMethods.gbGetDBValue(oClientInfo, "AutoAgree", "tdResourceTypes", "ResourceTypeID=" + lResourceTypeID.ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                    if (oAppointmentResource.lState == Resources.Planning.wfEnumPlanningState.wfAgreed | bAutoAgree)
                                    {
                                        //Zusagen direkt auf in der Planung stellen
                                        oPlanning.bTransferDirectToAlloc(oClientInfo, 0, oAppointmentResource.lPlanningAllocationID);
                                    }
                                }
                                if(bDatesChanged)
                                {
                                    //Resource bereits vorhanden, Veränderungen überarbeiten
                                    Int32 lResourceTypeID = 0;
                                    Boolean bAutoAgree = false;
                                    Boolean bPermissionForSend = false;
                                    Boolean bPermissionForEntry = true;
                                    lResourceTypeID = DataMethods.glGetDBValue(oClientInfo, "ResourceTypeID", "tdResources", "ResourceID=" + oAppointmentResource.lResourceID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    bAutoAgree = DataMethods.gbGetDBValue(oClientInfo, "AutoAgree", "tdResourceTypes", "ResourceTypeID=" + lResourceTypeID.ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    
                                    // As combined here, bPermissionForEntry ends up false only
                                    // when Special1 is granted for entity lAppointmentEntityID on
                                    // this resource. The Special3 check then leaves it true.
                                    if (Sys.Permissions.ItemApprovals.gbCheckItemPermission(oClientInfo, lAppointmentEntityID, oAppointmentResource.lResourceID, Sys.Permissions.Permissions.wfEnumPermissions.wfPermissionSpecial1))
                                    {
                                        bPermissionForSend = true;
                                        bPermissionForEntry = false;
                                    }
                                    if (Sys.Permissions.ItemApprovals.gbCheckItemPermission(oClientInfo, lAppointmentEntityID, oAppointmentResource.lResourceID, Sys.Permissions.Permissions.wfEnumPermissions.wfPermissionSpecial3) && !Sys.Permissions.ItemApprovals.gbCheckItemPermission(oClientInfo, lAppointmentEntityID, oAppointmentResource.lResourceID, Sys.Permissions.Permissions.wfEnumPermissions.wfPermissionSpecial1)) bPermissionForEntry = true;

                                    // After a time change, the allocation is transferred directly
                                    // for the creator's own resource, for bSaveAsOwner, for
                                    // AutoAgree types, or when Special1 is granted. Otherwise the
                                    // old agreement task is deleted and a new one is created,
                                    // labelled "Verschoben" if the resource had agreed and
                                    // "Kalendereintrag" if not.
                                    if(oAppointmentResource.sUserInitials==oMember.get_sProp("CreatorName") | bSaveAsOwner | bAutoAgree | !bPermissionForEntry)
                                    {
                                        //Zusagen direkt auf in der Planung stellen
                                        oPlanning.bTransferDirectToAlloc(oClientInfo, 0, oAppointmentResource.lPlanningAllocationID);
                                    }
                                    else
                                    {
                                        //alte Nachricht löschen
                                        DataMethods2.glDBDelete(oClientInfo, "tsTasks", "TaskType=3  AND TaskCommand = 'plannings;" + oMember.get_lProp("ResourcePlanningID").ToString() + ";" + oAppointmentResource.lPlanningAllocationID.ToString() + "'");
                                        //neuen Verantwortlichkeitstask erstellen
                                        if(oAppointmentResource.lState==Resources.Planning.wfEnumPlanningState.wfAgreed)
                                        {
                                            //Veränderung bestätigt
                                            oPlanning.bCreateUserAgreementTasks(oAppointmentResource.lPlanningAllocationID, Dictionary.gsTranslate(oClientInfo, "Verschoben"), Resources.Planning.wfEnumPlanningState.wfRunning);
                                        }
                                        else
                                            //Kalendereintrag
                                            oPlanning.bCreateUserAgreementTasks(oAppointmentResource.lPlanningAllocationID, Dictionary.gsTranslate(oClientInfo, "Kalendereintrag"), Resources.Planning.wfEnumPlanningState.wfRunning);

                                    }
                                }
                            }
                        }
                        //Erinnerungstermin aktualiseren
                        String sSql = " UPDATE tdResourceAllocation SET AllocationReminderDate= " + DataTools.gsDateTime2Sql(dtReminderDate) + " WHERE AllocationPlanID=" + lPlanID.ToString();
                        // Writes the reminder date to the plan's allocation rows, as the insert
                        // branch does.
                        DataMethods2.glDBExecute(oClientInfo, sSql);
                    }
               }
                // Cleared so that text left by the before hook is not reported again if the after
                // hook vetoes.
                sErrMsg = "";
                // An after-hook veto rolls back the transaction and returns 0 even though all
                // statements have already run.
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "Appointment", "Save", DataTypeFunctions.gsCStr(lAppointmentID), this, ref sErrMsg))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    oClientInfo.oErrors.bAdd(
                        0, sErrMsg, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeInformation);
                    return 0;
                }
                // For a new appointment, this returns the id drawn from RecordID. For an edit, it
                // returns the existing TaskID.
                if (oClientInfo.oDataConn.gbCommitTrans(oClientInfo))
                {
                    return oMember.get_lProp("TaskID");
                }
                return 0;
            }
            catch (Exception e)
            {
                // Any exception is logged, rolled back and rethrown, so callers must handle
                // exceptions as well as a 0 result.
                oClientInfo.LogSysEvent("Error in Appointment.glSave: " + e.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                throw e;
            }
        }
        /// <summary>
        /// Uses the first list entry with this resource id. It returns false when the resource is
        /// not attached.
        /// </summary>
        public Boolean bMakeAgreement(ClientInfo oClientInfo, Int32 lResourceID)
        {
            foreach (AppointmentResource oAppointmentRessource in AppointmentResources)
            {
                if (oAppointmentRessource.lResourceID == lResourceID) return bMakeAgreement(oClientInfo, oAppointmentRessource);
            }
            return false;
        }
        public Boolean bMakeAgreement(ClientInfo oClientInfo,AppointmentResource oAppointmentResource)
        {
            try
            {
                // Transfers this one allocation directly into the plan. Any exception is logged
                // and reported as false rather than rethrown.
                Resources.Planning oPlanning = new Resources.Planning();
                oPlanning.bInit(oClientInfo, lPlanID);
                oPlanning.bTransferDirectToAlloc(oClientInfo, 0, oAppointmentResource.lPlanningAllocationID);
                oPlanning = null;

                return true;
            }
            catch (Exception e)
            {
                oClientInfo.LogSysEvent("Error in Appointment.bMakeAgreement: " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// The match is copied into a local variable because C# does not allow a foreach iteration
        /// variable to be passed by ref.
        /// </summary>
        public Boolean bSetAllocationDenied(ClientInfo oClientInfo, Int32 lResourceID, String sReason)
        {
            foreach (AppointmentResource oAppointmentRessource in AppointmentResources)
            {
                if (oAppointmentRessource.lResourceID == lResourceID)
                {
                    AppointmentResource oFoundResource = oAppointmentRessource;
                    return bSetAllocationDenied(oClientInfo, ref oFoundResource, sReason);
                }
            }
            return false;
        }
        public Boolean bSetAllocationDenied(ClientInfo oClientInfo, ref AppointmentResource oAppointmentResource, String sReason)
        {
            try
            {
                Resources.Planning oPlanning = new Resources.Planning();
                 // bInit receives the allocation id here, while bSetState and bAddLog are given
                 // the plan and allocation ids explicitly.
                 oPlanning.bInit(oClientInfo, oAppointmentResource.lPlanningAllocationID);

                // Marks the allocation as wfViolation and records the reason text in the planning
                // log.
                oPlanning.bSetState(oClientInfo, Resources.Planning.wfEnumPlanningState.wfViolation, oAppointmentResource.lPlanID, oAppointmentResource.lPlanningAllocationID);

                oPlanning.bAddLog(oClientInfo, sReason, oAppointmentResource.lPlanID, oAppointmentResource.lPlanningAllocationID);

                oPlanning = null;
                return true;
            }
            catch(Exception e)
            {
                oClientInfo.LogSysEvent("Error in Appointment.bSetAllocationDenied: " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Like bSetAllocationDenied, it finds the first entry for the resource and returns false
        /// when there is none.
        /// </summary>
        public Boolean bSetAllocationUnderReservation(ClientInfo oClientInfo, Int32 lResourceID, String sReason)
        {
            foreach (AppointmentResource oAppointmentRessource in AppointmentResources)
            {
                if (oAppointmentRessource.lResourceID == lResourceID)
                {
                    AppointmentResource oFoundResource = oAppointmentRessource;
                    return bSetAllocationUnderReservation(oClientInfo, ref oFoundResource, sReason);
                }
            }
            return false;
        }
        public Boolean bSetAllocationUnderReservation(ClientInfo oClientInfo, ref AppointmentResource oAppointmentResource,String sReason)
        {
            try
            {
                Resources.Planning oPlanning = new Resources.Planning();
                oPlanning.bInit(oClientInfo, oAppointmentResource.lPlanningAllocationID);

                // Sets the allocation to wfViolationSolved and logs the reason, using the same
                // steps as the denial path.
                oPlanning.bSetState(oClientInfo, Resources.Planning.wfEnumPlanningState.wfViolationSolved, oAppointmentResource.lPlanID, oAppointmentResource.lPlanningAllocationID);

                oPlanning.bAddLog(oClientInfo, sReason, oAppointmentResource.lPlanID, oAppointmentResource.lPlanningAllocationID);

                oPlanning = null;
                return true;
            }
            catch (Exception e)
            {
                oClientInfo.LogSysEvent("Error in Appointment.bSetAllocationUnderReservation: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// True when the resource already has an allocation row in the current plan. glSave uses it
        /// to choose between adding and updating.
        /// </summary>
        private Boolean bResourceExists(ClientInfo oClientInfo, Int32 lResourceID)
        {
            Boolean bReturn = DataMethods.gbDBExists(oClientInfo, "ResourceID", "tdResourcePlanningAllocation", "ResourceID=" + lResourceID.ToString() + " AND PlanningID=" + lPlanID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return bReturn;
        }



        /// <summary>
        /// Normalises a time for concatenation after a date. Empty gives "00:00:00", and a bare
        /// hour such as "9" becomes "9:00:00". Values already containing a colon, such as "9:30",
        /// are returned unchanged. Any exception yields an empty string.
        /// </summary>
        private String msGetTimeFormat(String sValue)
        {
            try
            {
                if (sValue.bIsNullOrEmpty()) return "00:00:00";
                if (StringFunctions.InStr(1, sValue, ":", true) == 0) sValue = sValue + ":00:00";
                return sValue;
            }
            catch (Exception)
            {
                return "";
            }
        }




    }
}
