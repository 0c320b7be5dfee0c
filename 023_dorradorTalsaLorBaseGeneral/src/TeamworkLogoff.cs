/*
 * On client logoff, applies the configured logoff state and location to the employee who owned the
 * ending session. The session row is read from tsClients by ClientID, and the user name is taken
 * from its stored ClientInfo. That name is mapped to an EmployeeID via tdEmployees, and nonzero
 * LogoffState and LogoffLocation values from tdAttends are copied into AttendState and
 * AttendLocation.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.General
{
    public class TeamworkLogoff : IClientLogoff
    {

        public void OnLogoff(ClientInfo oClientInfo, string sClientID, bool bAutoLogoff)
        {

            int lEmployeeID;
            int lState;
            int lLocation;
            string sClause;

            Recordset rsClient;
            string sUserName;

            // Replaces the caller's current user name in oClientInfo with its internal form before
            // any query; the changed value stays on the passed object.
            oClientInfo.oClientProperties.sCurrentUser = Extensions.GetInternalUserName( oClientInfo, oClientInfo.oClientProperties.sCurrentUser);

            // get the user of the affected session
            QueryParams oParams = new QueryParams("ClientID", sClientID);

            rsClient = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "ClientInfo,CMSUsed", "tsClients WITH(NOLOCK)", "ClientID=@ClientID", oParams, "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            if (rsClient.EOF)
                return;

            // Sessions flagged CMSUsed get no attendance change.
            if (rsClient["CMSUsed"].bValue)
                return;

            // The user comes from the session being logged off, not from oClientInfo, so the
            // attendance of that session's owner is updated.
            sUserName = ClientInfoMethods.gsGetCurrentUser(rsClient["ClientInfo"].sValue);
            if (sUserName.bIsNullOrEmpty())
                return;

            lEmployeeID = DataMethods.glGetDBValue(oClientInfo, "EmployeeID", "tdEmployees", "UserAccount=" + DataTools.gsStr2Sql(sUserName), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lEmployeeID == 0)
                return;

            sClause = "EmployeeID=" + lEmployeeID.ToString();

            // Update logoff state
            lState = DataMethods.glGetDBValue(oClientInfo, "LogoffState", "tdAttends", sClause, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // A value of 0 means nothing is configured and the column keeps its value; the
            // location step below works the same way.
            if (lState != 0)
                DataMethods2.glDBUpdate(oClientInfo, "tdAttends", "AttendState=" + lState.ToString(), sClause);

            // Update logoff location
            lLocation = DataMethods.glGetDBValue(oClientInfo, "LogoffLocation", "tdAttends", sClause, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lLocation != 0)
                DataMethods2.glDBUpdate(oClientInfo, "tdAttends", "AttendLocation=" + lLocation.ToString(), sClause);


        }
    }
}
