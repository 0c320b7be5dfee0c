using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.CRM.Sales
{
    /// <summary>Sales contacts (tdSalesContacts).</summary>
    public static class SalesContact
    {
        /// <summary>
        /// Creates the follow-up task (Wiedervorlage) of a sales contact when its result asks for one
        /// (tdSalesContactResults.FollowUpDays &gt; 0): a tsTasks row for the contact's user, due that many
        /// days after the contact date, opening the contact. Returns the TaskID, 0 when none is due.
        /// </summary>
        public static int glCreateBasicTaskFromSalesContact(ClientInfo oClientInfo, int lSalesContactID)
        {
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "sc.ContactDate, sc.ContactDesc, sc.UserName, r.ResultDesc, r.FollowUpDays",
                "tdSalesContacts sc INNER JOIN tdSalesContactResults r ON r.ResultID=sc.ContactResult", "sc.ContactID=@ID", new QueryParams().AddParamInt("ID", lSalesContactID));
            if (oRs.EOF || oRs["FollowUpDays"].lValue <= 0) return 0;
            int lTaskID = RecordID.glGetNextRecordID(oClientInfo, "tsTasks");
            string sUser = oRs["UserName"].sValue.Length > 0 ? oRs["UserName"].sValue : oClientInfo.oClientProperties.sCurrentUser;
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tsTasks (TaskID, TaskType, TaskCycle, TaskDesc, TaskCommand, UserName, CreatorName, TaskDate, CreationDate) " +
                "VALUES (@ID, 0, 0, @Desc, @Cmd, @User, @Creator, @Date, @Now)", new QueryParams().AddParamInt("ID", lTaskID)
                .AddParamString("Desc", Dictionary.gsTranslate(oClientInfo, "Wiedervorlage") + ": " + oRs["ResultDesc"].sValue + ", " + oRs["ContactDesc"].sValue)
                .AddParamString("Cmd", "SalesContacts;" + lSalesContactID.ToString()).AddParamString("User", sUser)
                .AddParamString("Creator", oClientInfo.oClientProperties.sCurrentUser).AddParamDateTime("Date", oRs["ContactDate"].dtValue.Date.AddDays(oRs["FollowUpDays"].lValue))
                .AddParamDateTime("Now", DateTime.Now));
            return lTaskID;
        }
    }
}
