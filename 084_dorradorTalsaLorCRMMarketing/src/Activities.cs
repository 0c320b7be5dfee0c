/*
 * Writes a sales contact row under the next record ID and returns that ID. The current user is
 * stamped as both the contact's user and its creator, and the current time as the creation date.
 */
using System;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.CRM.Marketing
{
    /// <summary>Marketing activities: sales contacts (Adresskontakte, tdSalesContacts).</summary>
    public static class Activities
    {
        /// <summary>Records a sales contact of the current user with the address; returns its ContactID.</summary>
        public static int glCreateSalesContact(ClientInfo oClientInfo, int lAddressID, int lContactType, int lContactTopic, string sContactDesc, int lContactResult, DateTime dtContactDate, int lContactPartner)
        {
            // The ID is reserved before the insert, so the caller gets it without reading the row
            // back.
            int lContactID = RecordID.glGetNextRecordID(oClientInfo, "tdSalesContacts");
            string sUser = oClientInfo.oClientProperties.sCurrentUser;
            // The same @User parameter fills both UserName and CreationUser. The returned ID does
            // not depend on the insert's row count.
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdSalesContacts (ContactID, AddressID, ContactDate, ContactType, ContactTopic, ContactDesc, UserName, ContactPartner, ContactResult, CreationDate, CreationUser) " +
                "VALUES (@ID, @Addr, @Date, @Type, @Topic, @Desc, @User, @Partner, @Result, @Now, @User)",
                new QueryParams().AddParamInt("ID", lContactID).AddParamInt("Addr", lAddressID).AddParamDateTime("Date", dtContactDate).AddParamInt("Type", lContactType)
                .AddParamInt("Topic", lContactTopic).AddParamString("Desc", sContactDesc).AddParamString("User", sUser).AddParamInt("Partner", lContactPartner)
                .AddParamInt("Result", lContactResult).AddParamDateTime("Now", DateTime.Now));
            return lContactID;
        }
    }
}
