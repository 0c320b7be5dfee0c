/*
 * Lists period-log entries, with the period, the user and the log date, and shows whether each
 * entry locked or opened the period. Entries can be filtered by user, a date range and a single
 * period. Body and page count share the same FROM text and the same msGetClause filter, so the
 * paging matches the listed rows. The action text is computed in a pass over the fetched page
 * rather than in SQL.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using DataEnums = dorrador.Sys.Data.PublicEnums;
using MainEnums = dorrador.Sys.Main.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Accounting
{
	public class PeriodLog  : IRptInterface 
	{
		#region Interface Implementations

		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			// Caption
			string sCaption;
			string sUserName = XmlFunctions.gsGetXMLText(sParams,"txtUserName","");

			// The caption is only the translated title. The user description looked up below is
			// not added to it.
			sCaption=Dictionary.gsTranslate(oClientInfo,"Periodenabschlussprotokoll");
			if ( sUserName.bIsNotNullOrEmpty() )
				sUserName= sUserName + " " + User.gsGetUserDesc(oClientInfo, sUserName);
			return sCaption ;
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			return "";
		}

		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			string sUserName = XmlFunctions.gsGetXMLText(sParams,"txtUserName","");
			clsRptHeader oHeader=new clsRptHeader();
			// Four columns matching Period, UserName, LogDate and ActionText. The IsLocked field
			// is fetched in addition only to derive the action text.
			oHeader.gAddItem("130","Periode");
			oHeader.gAddItem("*","Bearbeiter");
			oHeader.gAddItem("130","Datum");
			oHeader.gAddItem("130","Aktion");
			oHeader.gbTranslateDescriptions(oClientInfo, "", "*");
			return oHeader;
		}

		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			// ActionText is selected as an empty literal so that the row has a column that the
			// loop below can fill.
			string sFields = "p.Period, du.UserName, p.LogDate, '' AS ActionText, IsLocked";
		
			// The user table is left-joined on initials, so log entries whose user has no match
			// still appear, with an empty user name.
			string sTables = "tdPeriodLog p" + " " + "LEFT JOIN tsDatabaseUsers du on " +
				"p.UserName=du.UserInitials";

			string sOrder = "p.LogDate";

			string sClause = msGetClause(oClientInfo, sParams);
			
			int lPageSize = Settings.glGetPageSize(oClientInfo, MainEnums.wfEnumPageSize.wfPageSizeReporting);

			Recordset rsReport;
			rsReport = DataMethods.grsGetDBRecordsetPage(
				oClientInfo,
				lPage, 
				lPageSize,
				sFields,
				sTables,
				sClause, 
				String.Empty,
				sOrder,
				DataEnums.wfEnumDataSources.wfDataSourceClient);

			// Übersetzungen
			string[] sText = {"abgeschlossen","geöffnet"};
			// Both labels are translated once before the loop, not per row.
			Dictionary.gbTranslateArray(oClientInfo, ref sText);

			while (!rsReport.EOF)
			{
				// A true IsLocked gives the first label and false gives the second.
				if (rsReport["IsLocked"].bValue) 
					rsReport["ActionText"].Value = sText[0];
				else
					rsReport["ActionText"].Value = sText[1];

				rsReport.MoveNext();
			}

			// The cursor is rewound after the fill pass, because the loop leaves it at EOF.
			rsReport.MoveFirst();

			return rsReport;
		}
			
		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			return null;
		}

		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int lPageSize = Settings.glGetPageSize(oClientInfo, MainEnums.wfEnumPageSize.wfPageSizeReporting);
			int lRecordCount;
			string sTables="tdPeriodLog p" + " " + "LEFT JOIN tsDatabaseUsers du on " +
				"p.UserName=du.UserInitials";
			string sClause=msGetClause(oClientInfo, sParams);
			lRecordCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause, "*",
				DataEnums.wfEnumDataSources.wfDataSourceClient);
			
			if (lRecordCount> 0)
				return ((lRecordCount-1) / lPageSize)+1 ;
			else
				return 0;
		}
		
		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, Object vntGroupValue)
		{
			return null;
		}
		#endregion

		#region Private Methods
		
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			string sClause="";
			string sUserName = XmlFunctions.gsGetXMLText(sParams, "txtUserName","");
			string sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom","");
			string sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo","");
			int lPeriod = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriod",""));

			// The user filter compares the stored value exactly with the entered text.
			if (sUserName.bIsNotNullOrEmpty())
				sClause = DataTools.gsClauseAnd(sClause,"p.UserName=" + DataTools.gsStr2Sql(sUserName));
			// Date bounds are only applied when the text parses as a date. Unparseable input is
			// ignored.
			if (DataTypeFunctions.IsDate(sDateFrom)) 
				sClause = DataTools.gsClauseAnd(sClause,"p.LogDate>=" + DataTools.gsDate2Sql(sDateFrom));
			if (DataTypeFunctions.IsDate(sDateTo))
			{
				// The upper bound is moved to the next day and compared with <, so entries logged
				// at any time on the given end date are included.
				DateTime dtDateTo = DataTypeFunctions.gdtCDate(sDateTo).AddDays(1);
				sClause = DataTools.gsClauseAnd(sClause,"p.LogDate<" + DataTools.gsDate2Sql(dtDateTo));
			}
			// A zero or missing cboPeriod means that no period filter is added.
			if (lPeriod!=0)
				sClause = DataTools.gsClauseAnd(sClause,"p.Period=" + lPeriod.ToString());
			return sClause;
		}
	

		#endregion
	}
}
