/*
 * Counts the open tasks that reached the current user since that user's last recorded access, and
 * lets the current user take over a task whose UserName is "*". Both public counters first get the
 * last access time from mdtGetLastLogin and pass it to mlTaskCount as the lowest creation date.
 * The team lookups are handed straight to Tasks.gsGetUserTaskTeams. Every method is static and
 * works on oClientInfo.oClientProperties.sCurrentUser unless a user name is passed in.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.General
{


    //.............................................................................

    /// <summary>
    /// Taskmanagement.
    /// </summary>
    //----------------------------------------------------------------------------------

    public class TaskTools
    {

        // Check changes since last login
        public static bool gbNewTasksAvail(ClientInfo oClientInfo)
        {
            // Returns the same count as glNewTasksAvail, reduced to whether at least one such task
            // exists.
            System.DateTime dtLogin = mdtGetLastLogin(oClientInfo);
            return mlTaskCount(oClientInfo, dtLogin) > 0;
        }

        // Check changes since last login
        public static int glNewTasksAvail(ClientInfo oClientInfo)
        {
            System.DateTime dtLogin = mdtGetLastLogin(oClientInfo);
            return mlTaskCount(oClientInfo, dtLogin);
        }

        /// <summary>
        /// Returns the latest LastAccess of the current user. It reads tsClients when the user has
        /// a row there, and otherwise tsClientHistory for the current database. Both reads pass new
        /// DateTime(0L), the earliest DateTime, as the fallback value, which would make every open
        /// task count as new.
        /// </summary>
        private static System.DateTime mdtGetLastLogin(ClientInfo oClientInfo)
        {
            System.DateTime dtLogin;
            string sClause = "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);

            // Use history table if user is not in tsClients anymore
            if (DataMethods.gbDBExists(oClientInfo, "LastAccess", "tsClients", sClause, PublicEnums.wfEnumDataSources.wfDataSourceSystem))
                dtLogin = DataMethods.gdtGetDBValue(oClientInfo, "MAX(LastAccess)", "tsClients", sClause, new System.DateTime(0L), PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            else
            {             // Use history table if user is not in tsClients
                // The history table is keyed by UserName and DatabaseName rather than
                // UserInitials, so the clause is rebuilt from scratch.
                sClause = "UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                sClause = DataTools.gsClauseAnd(sClause, "DatabaseName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentDatabase));
                dtLogin = DataMethods.gdtGetDBValue(oClientInfo, "MAX(LastAccess)", "tsClientHistory", sClause, new System.DateTime(0L), PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            }
            return dtLogin;
        }

        /// <summary>
        /// Counts tsTasks rows in the client database that are not done and were created at or
        /// after dtCreationDate. A task counts when it is assigned to the user by UserName, or when
        /// it has TaskState 2 and a tsTaskUsers row for the user with CommitState 2.
        /// </summary>
        private static int mlTaskCount(ClientInfo oClientInfo, System.DateTime dtCreationDate)
        {
            int lResult;
            // The parentheses around the OR keep both alternatives together, so TaskDone=0 and the
            // date condition added next apply to each of them.
            string sClause = "(UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " OR (TaskState=2 AND Exists( SELECT UserInitials, CommitState FROM tsTaskUsers t1 WHERE CommitState=2 AND UserInitials="
                        + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " AND tsTasks.TaskID=t1.TaskID)))  AND TaskDone=0";

            sClause = DataTools.gsClauseAnd(sClause, "CreationDate>=" + DataTools.gsDateTime2Sql(dtCreationDate));

            lResult = DataMethods.glGetDBCount(oClientInfo, "tsTasks", sClause, "*", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return lResult;

        }

        public static string gsGetUserTaskTeams(ClientInfo oClientInfo)
        {
            return Tasks.gsGetUserTaskTeams(oClientInfo, oClientInfo.oClientProperties.sCurrentUser);
        }

        public static string gsGetUserTaskTeams(ClientInfo oClientInfo, string sUserName)
        {
            return Tasks.gsGetUserTaskTeams(oClientInfo, sUserName);
        }

        /// <summary>
        /// Assigns the task to the current user only when its UserName is "*". Any other value
        /// fails, including the empty default returned when no task has this ID. On failure a
        /// translated message naming the holder is added to oClientInfo.oErrors and false is
        /// returned.
        /// </summary>
        public static bool gbTakeTeamTask(ClientInfo oClientInfo, int lTaskID)
        {
            string sUser;
            string sClause = "TaskID=" + lTaskID.ToString();

            sUser = DataMethods.gsGetDBValue(oClientInfo, "UserName", "tsTasks", sClause, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (sUser != "*")
            {
                string sErrMessage;
                // "Die Aufgabe kann nicht übernommen werden, da sie bereits dem Benutzer $1 übertragen wurde."
                sErrMessage = Dictionary.gsTranslate(oClientInfo, "Die Aufgabe kann nicht übernommen werden, da sie bereits dem Benutzer $1 übertragen wurde.");
                // $1 is replaced by the holder's description from User.gsGetUserDesc, not by the
                // raw user name.
                sErrMessage = StringFunctions.Replace(sErrMessage, "$1", User.gsGetUserDesc(oClientInfo, sUser));
                oClientInfo.oErrors.bAdd(sErrMessage);
                return false;
            }

            DataMethods2.glDBUpdate(oClientInfo, "tsTasks", "UserName=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), sClause);
            return true;

        }

    }
}
