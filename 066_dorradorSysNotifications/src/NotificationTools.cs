/*
 * Creates one unread notification row in tsNotifications for each user involved in a task, so they
 * are alerted when a task or appointment is given to them. The two public methods differ only in
 * the type text they store. mbAdd collects the task owner from tsTasks and the assigned users from
 * tsTaskUsers into one set, removes entries that must not be notified, and inserts one row per
 * remaining user.
 */
using System;
using dorrador.Sys.Data;

namespace dorrador.Sys.Notifications
{
    /// <summary>Notifications (tsNotifications) for users to whom a task or appointment was given.</summary>
    public static class NotificationTools
    {
        public static bool gbAddTaskNotification(ClientInfo oClientInfo, int lTaskID) => mbAdd(oClientInfo, lTaskID, "Task");
        public static bool gbAddAppointmentNotification(ClientInfo oClientInfo, int lTaskID) => mbAdd(oClientInfo, lTaskID, "Appointment");

        /// <summary>One unread notification for the task's owner and each task user, except the current user and "*".</summary>
        private static bool mbAdd(ClientInfo oClientInfo, int lTaskID, string sType)
        {
            QueryParams oID = new QueryParams("TaskID", lTaskID);
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "UserName", "tsTasks", "TaskID=@TaskID", oID);
            // An unknown task ID returns false and inserts nothing; a task whose only users are
            // filtered out still returns true.
            if (rs.EOF) return false;
            // The set ignores case, so a user who is both owner and task user (for example "ABC"
            // and "abc") gets only one notification.
            System.Collections.Generic.HashSet<string> oUsers = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { rs["UserName"].sValue };
            for (rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "UserInitials", "tsTaskUsers", "TaskID=@TaskID", oID); !rs.EOF; rs.MoveNext()) oUsers.Add(rs["UserInitials"].sValue);
            // Because the set's comparer ignores case, the current user is dropped whatever the
            // case of the stored initials.
            oUsers.ExceptWith(new[] { "", "*", oClientInfo.oClientProperties.sCurrentUser });
            // Each row gets its own ID from RecordID and ReadState 0, which marks it as unread.
            foreach (string sUser in oUsers)
                DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tsNotifications (NotificationID,UserName,NotificationType,RecordID,CreationDate,ReadState) VALUES (@ID,@UserName,@Type,@TaskID,@Now,0)",
                    new QueryParams("ID", RecordID.glGetNextRecordID(oClientInfo, "tsNotifications")).AddParamString("UserName", sUser).AddParamString("Type", sType).AddParamInt("TaskID", lTaskID).AddParamDateTime("Now", DateTime.Now));
            return true;
        }
    }
}
