/*
 * Creates tsTasks rows that point at an entity record, and lists the task teams a user belongs to.
 * Each glCreateEntityTask overload fills in one more default (empty text, the current time, the
 * current user as creator, team 0). The full version then inserts the row, writes the text as a
 * memo and raises an after-event carrying the stored values. gsGetUserTaskTeams resolves a user's
 * groups and returns the IDs of teams that list the user directly or through one of those groups.
 */
using System;

using dorrador.Sys.Data;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;


namespace dorrador.Sys.Main {
    public class Tasks {

		#region Erstellen einer Aufgabe via EntityName + RecordID

        public static int glCreateEntityTask(ClientInfo oClientInfo, string sTaskDesc, string sUserName, string sEntityName, Object vntRecordID) =>
            glCreateEntityTask(oClientInfo, sTaskDesc, sUserName, sEntityName, vntRecordID, "");

        public static int glCreateEntityTask(ClientInfo oClientInfo, string sTaskDesc, string sUserName, string sEntityName, Object vntRecordID, string sTaskText) {
            return Tasks.glCreateEntityTask(oClientInfo, sTaskDesc, sUserName, sEntityName, vntRecordID, sTaskText,  System.DateTime.Now);
        }

        public static int glCreateEntityTask(ClientInfo oClientInfo, string sTaskDesc, string sUserName, string sEntityName, Object vntRecordID, string sTaskText, System.DateTime dtTaskDate) {
            return Tasks.glCreateEntityTask(oClientInfo, sTaskDesc, sUserName, sEntityName, vntRecordID, sTaskText, dtTaskDate, oClientInfo.oClientProperties.sCurrentUser);
        }

		public static int glCreateEntityTask(ClientInfo oClientInfo, string sTaskDesc, string sUserName, string sEntityName, Object vntRecordID, string sTaskText, System.DateTime dtTaskDate, string sCreatorName) {
            return Tasks.glCreateEntityTask(oClientInfo, sTaskDesc, sUserName, sEntityName, vntRecordID, sTaskText, dtTaskDate, sCreatorName, 0);
        }

        public static int glCreateEntityTask(ClientInfo oClientInfo, string sTaskDesc, string sUserName, string sEntityName, Object vntRecordID, string sTaskText, System.DateTime dtTaskDate, string sCreatorName, int lTaskTeam) {
            int lTaskID;
            string sSQL, sEntityRecordID;
            System.DateTime dtCreationDate;
            
            // The ID is reserved before the INSERT so the same value can go into the statement,
            // the memo update's condition and the event object.
            lTaskID = RecordID.glGetNextRecordID(oClientInfo, "tsTasks");
            // Entity and record are joined with a semicolon and stored in TaskCommand; for
            // example, entity "Customers" with record 42 gives "Customers;42".
            sEntityRecordID = sEntityName + ";" + DataTypeFunctions.gsCStr(vntRecordID);
            dtCreationDate = System.DateTime.Now;
			
			// An empty assignee falls back to the current user for a personal task (team 0) and to
			// "*" when the task belongs to a team.
			if (sUserName.bIsNullOrEmpty()) {
                if (lTaskTeam == 0)
                    sUserName = oClientInfo.oClientProperties.sCurrentUser;   
                else 
                    sUserName = "*";
            }
			
			if (string.IsNullOrEmpty(sCreatorName))
				sCreatorName = oClientInfo.oClientProperties.sCurrentUser;
            
            // dtTaskDate fills both TaskDate and TaskDueDate, and TaskCycle and TaskType are the
            // fixed literals 0 and 2. Text values pass through gsStr2Sql and dates through
            // gsDateTime2Sql before being concatenated.
            sSQL =
				 "INSERT INTO tsTasks(TaskID,TaskDesc,UserName,CreatorName,TaskDate,TaskDueDate,TaskCycle,TaskType,TaskCommand,CreationDate, TaskTeam) VALUES( " 
                    + lTaskID.ToString() + ","
                    + DataTools.gsStr2Sql(sTaskDesc) + ","
                    + DataTools.gsStr2Sql(sUserName) + ","
					+ DataTools.gsStr2Sql(sCreatorName) + ","
					+ DataTools.gsDateTime2Sql(dtTaskDate) + ","
					+ DataTools.gsDateTime2Sql(dtTaskDate) + ",0,2,"
                    + DataTools.gsStr2Sql(sEntityRecordID) + ","
					+ DataTools.gsDateTime2Sql(dtCreationDate) + ","
					+ lTaskTeam.ToString() + ")";
					
            DataMethods2.glDBExecute(oClientInfo, sSQL);
            
            // The task text is not part of the INSERT; it is written afterwards as a memo to the
            // row matched by the new TaskID, and skipped when empty.
            if (sTaskText.bIsNotNullOrEmpty())
                DataMethods2.gbUpdateMemo(oClientInfo, "tsTasks", "TaskText", sTaskText,("TaskID=" + lTaskID.ToString()));
            
			// The event object carries the resolved user and creator names and the raw record ID,
			// not the combined TaskCommand string.
			DynamicObject oTask = new DynamicObject();
			oTask.set_Prop("TaskID", lTaskID);
			oTask.set_Prop("TaskDesc", sTaskDesc);
			oTask.set_Prop("UserName", sUserName);
            oTask.set_Prop("TaskTeam", lTaskTeam);
            oTask.set_Prop("EntityName", sEntityName);
            oTask.set_Prop("RecordID", vntRecordID);
			oTask.set_Prop("TaskText", sTaskText);
			oTask.set_Prop("TaskDate", dtTaskDate);
			oTask.set_Prop("CreatorName", sCreatorName);
				
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "SysMainTask", "CreateEntityTask", "", oTask);
            return lTaskID;

        }

        #endregion
		
        #region Task Teams

        public static string gsGetUserTaskTeams(ClientInfo oClientInfo) {
            return gsGetUserTaskTeams(oClientInfo, oClientInfo.oClientProperties.sCurrentUser);
        }

        public static string gsGetUserTaskTeams(ClientInfo oClientInfo, string sUserName) {

            string sResult, sGroups;
            bool bFirst;

            FastRecordset frs;
            FastString fsTeamIDs = new FastString();

            // The returned group list is placed unchanged inside IN (...) below, so it has to be
            // in SQL list form already.
            sGroups = PermissionInfos.gsGetUserGroups(oClientInfo, sUserName, false, true);

            bFirst = true;

            string sWhere;
            // Teams are matched through tsTaskTeamMembers: MemberType 0 rows name the user and
            // MemberType -1 rows name a group. The group clause is only added when the user has
            // groups.
            sWhere = "EXISTS(SELECT * FROM tsTaskTeamMembers tm WHERE tt.TeamID=tm.TeamID AND tm.MemberType=0 AND tm.MemberName=" + sUserName.gs2Sql() + ") "; //Benutzer
            if (sGroups.bIsNotNullOrEmpty()) {
                sWhere += " OR EXISTS(SELECT * FROM tsTaskTeamMembers tm WHERE tt.TeamID=tm.TeamID AND tm.MemberType=-1 AND tm.MemberName IN (" + sGroups + ")) "; //Autorisationsgruppe
            }

            // Team IDs come back ordered by TeamID from the client data source.
            frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "TeamID", "tsTaskTeams tt", sWhere, "", "TeamID", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // IDs are joined with commas and no trailing separator, so teams 3, 7 and 12 give
            // "3,7,12". With no matching team the result is an empty string.
            while (!frs.EOF) {
                if (bFirst)
                    bFirst = false;
                else
                    fsTeamIDs.bAppend(",");
                fsTeamIDs.bAppend(frs[0].lValue);
                frs.MoveNext();
            }
            sResult = fsTeamIDs.sString;
                        
            return sResult;
        }
        #endregion
        
    }
}
