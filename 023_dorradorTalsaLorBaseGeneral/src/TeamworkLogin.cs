/*
 * Applies an employee's configured login attendance when a system event fires. The current user's
 * account is mapped to an EmployeeID through tdEmployees. Nonzero LoginState and LoginLocation
 * values from that employee's tdAttends row are then copied into AttendState and AttendLocation.
 * Only OnBefore does work; OnAfter and OnInfo are empty handlers that ISysEvents requires, and
 * bCancel and sMsg are never touched.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.General
{
    public class TeamworkLogin : ISysEvents
    {

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
        {
        }

        public void OnBefore(ClientInfo oClientInfo,
                                         string sPublisher, string sEventName, string sParams,
                                         ref bool bCancel, ref string sMsg)
        {

            // __CANCEL__ NOT ALLOWED FOR OnBefore Method, just manipulating sMsg!

            int lEmployeeID;
            int lState;
            int lLocation;
            string sClause;

            lEmployeeID = DataMethods.glGetDBValue(oClientInfo, "EmployeeID", "tdEmployees", "UserAccount=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Users without an employee record get no attendance change; 0 is the lookup default
            // when no row matches.
            if (lEmployeeID == 0)
                return;
            sClause = "EmployeeID=" + lEmployeeID.ToString();
            // Update login state
            lState = DataMethods.glGetDBValue(oClientInfo, "LoginState", "tdAttends", sClause, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // A LoginState of 0 leaves AttendState as it is; the location check below follows the
            // same rule.
            if (lState != 0)
                DataMethods2.glDBUpdate(oClientInfo, "tdAttends", "AttendState=" + lState.ToString(), sClause);

            // Update login location
            lLocation = DataMethods.glGetDBValue(oClientInfo, "LoginLocation", "tdAttends", sClause, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lLocation != 0)
                DataMethods2.glDBUpdate(oClientInfo, "tdAttends", "AttendLocation=" + lLocation.ToString(), sClause);

        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg)
        {
        }
    }
}
