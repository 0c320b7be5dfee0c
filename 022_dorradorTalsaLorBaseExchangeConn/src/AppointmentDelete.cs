using Sys = dorrador.Sys;

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
	/// <summary>
	/// Summary description for AppointmentDelete.
	/// </summary>
	public sealed class AppointmentDelete : Sys::Main.ISysEvents2
	{
		#region IFmSysEvents Members

		public void OnInfo(Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
		{
		}

		/// <summary>
		/// Runs before the delete so the series data can still be read from the remote database.
		/// </summary>
		public void OnBefore(Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
		{
			int lTaskID;
			int lTaskSeriesID;
			string sSql;
			Sys.Data.Recordset rs;

			if (ExchangeMethods.gbHasCalendarConnections(oClientInfo))
			{
				lTaskID = Sys.Tools.DataTypeFunctions.glCInt(sParams);

				//Die Aufgabe löschen dies dieses Codeschnippsel aktiviert: dorrador.Sys.Main.Register.BlankUndefinedFields

				AppointmentMethods.gbMarkForDeleting(oClientInfo, lTaskID);


				//Serientermin: Alle anderen Serienereignisse, die noch nicht abgelaufen sind
				lTaskSeriesID = Sys.Data.DataMethods.glGetDBValue(
					oClientInfo,
					"TaskSeriesID",
					"tsTasks",
					"TaskID=" + lTaskID,
					0,
					Sys::Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

				// Zero means the task is not part of a series.
				if (lTaskSeriesID > 0)
				{
					//Immer das einzige Serienereignis in der Serie löschen wir nicht
					if (Sys.Data.DataMethods.glGetDBValue(
						oClientInfo,
						"TaskID",
						"tsTaskSeries",
						"TaskSeriesID=" + lTaskSeriesID,
						0,
						Sys::Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) != lTaskID)
					{
						// Excludes the deleted task, which was already marked above, so it is not
						// marked twice.
						sSql = "TaskSeriesID=" + lTaskSeriesID + " AND TaskID<>" + lTaskID;
						rs = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "TaskID", "tsTasks", sSql, "", "", Sys::Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
						//Alle Serienevents außer dem löschen, der gerade gelöscht wird
						while (!rs.EOF)
						{
							AppointmentMethods.gbMarkForDeleting(oClientInfo, rs["TaskID"].lValue);
							rs.MoveNext();
						}
					}
				}
			}
		}

		public void OnAfter(Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
		{

		}

		#endregion
	}
}
