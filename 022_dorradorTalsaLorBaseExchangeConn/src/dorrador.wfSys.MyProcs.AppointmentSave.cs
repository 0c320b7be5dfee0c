/*
 * Keeps calendar sync data in step when an appointment is saved, acting only when calendar
 * connections exist. Before the save, if the appointment's task is the one tsTaskSeries stores for
 * its series, every other task of that series is marked for deleting. After the save, the task's
 * ChangeDate is set to now unless the appointment asks to skip it.
 */
using System;
using Microsoft.Exchange.WebServices.Data;
using dorrador.Sys.Data;
using dorrador.IBase.Inofmation;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;
#nullable disable

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
    public sealed class AppointmentSave : dorrador.Sys.Main.ISysEvents2
   {

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            if (Base.ExchangeConnector.ExchangeMethods.gbHasCalendarConnections(oClientInfo))
            {
                int iTaskID = DataTypeFunctions.glCInt(sParams);
                // oParam is cast to the appointment object; its member properties carry the series
                // ID and the NoChangeDateUpdate flag.
                dorrador.TalsaLor.Base.General.Appointment oAppointment = (dorrador.TalsaLor.Base.General.Appointment)oParam;
                if (oAppointment.oMember.get_lProp("TaskSeriesID") > 0 && iTaskID > 0)
                {
                    int lTaskSeriesID = oAppointment.oMember.get_lProp("TaskSeriesID");
                    if (lTaskSeriesID > 0)
                    {
                        int ActTaskID = DataMethods.glGetDBValue(oClientInfo, "TaskID", "tsTaskSeries", "TaskSeriesID=" + lTaskSeriesID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        // Only when the series row points at this task. For example, if series 7
                        // stores TaskID 42 and task 42 is saved, every other task with
                        // TaskSeriesID 7 is marked. Saving task 43 of the same series marks
                        // nothing.
                        if (ActTaskID == iTaskID)
                        {
                            string sFilter = "TaskSeriesID=" + lTaskSeriesID.ToString() + " AND TaskID<>" + iTaskID.ToString();
                            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "TaskID", "tsTasks", sFilter, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            while (!rs.EOF)
                            {
                                AppointmentMethods.gbMarkForDeleting(oClientInfo, rs.get_Item("TaskID").lValue);
                                rs.MoveNext();
                            }
                        }
                    }
                }
            }
        }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            if (Base.ExchangeConnector.ExchangeMethods.gbHasCalendarConnections(oClientInfo))
            {
                int iTaskID = DataTypeFunctions.glCInt(sParams);
                dorrador.TalsaLor.Base.General.Appointment oAppointment = (dorrador.TalsaLor.Base.General.Appointment)oParam;
                if (oAppointment.oMember.get_bProp("NoChangeDateUpdate"))
                    return;

                // Stamps ChangeDate of the tsTasks row with this ID with the current time,
                // formatted for SQL by DataTools.gsDateTime2Sql.
                DataMethods2.glDBUpdate(oClientInfo, "tsTasks", "ChangeDate=" + DataTools.gsDateTime2Sql(DateTime.Now), "TaskID=" + iTaskID.ToString());
            }
        }
    }
}
