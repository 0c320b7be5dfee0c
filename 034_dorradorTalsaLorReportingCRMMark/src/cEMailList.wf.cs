/*
 * Lists the texts of serial e-mails attached to marketing activities, with one report group per
 * activity. The body selects each activity's ID as RptGroupMarketingActivities together with its
 * EmailText. For a group header, gsGetRptInfoString reads the activity given in RptGroupValue and
 * builds an HTML block with the activity, subject, format, priority, sender and target group. The
 * body and the page count share msGetClause, which limits rows to activity types with
 * ActivityTypeTyp 2 and adds the optional activity, creator and date filters. Both footers return
 * null.
 */
namespace dorrador.TalsaLor.Reporting.CRMMarketLists
{
	using System;
	
	using Microsoft.VisualBasic;
	using wfIRptInterface = dorrador.TalsaLor.Reporting.wfIRptInterface;
	using dorrador.TalsaLor.Reporting.wfIRptInterface;
	using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
	using dorrador.Sys.Data;
	using static dorrador.Sys.Data.PublicEnums;
	using dorrador.Sys.Main;
	using static dorrador.Sys.Main.PublicEnums;
	using dorrador.Sys.Permissions;
	using dorrador.Sys.Tools;
	using static dorrador.Sys.Tools.DataTypeFunctions;
    using dorrador.Sys.Xml;

	public class EMailList : wfIRptInterface.IRptInterface
	{
		#region IRptInterface support
		string wfIRptInterface.IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			string sDesc = Dictionary.gsTranslate(oClientInfo, "Liste Serien-E-Mails");

			return sDesc;
		}

		string wfIRptInterface.IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
		{
			Recordset rstTemp = null;
			string sSQL = null;
			string sInfoString = null;
			string sFormat = null;
			string sEmailPrio = "";

			// Only the group header produces text; every other kind of info string is empty.
			switch (nInfoString) {
				case wfEnumRptInfoStrings.wfRptInfoGroupHeader:
					// The numbered trailing comments give column positions, but the fields are
					// read below by name.
					sSQL = "SELECT tdMarketingActivities.ActivityDesc, "; //0
					sSQL = sSQL + "tdMarketingActivities.ActivityDate, "; //1
					sSQL = sSQL + "tdMarketingTargetGroups.TargetGroupDesc, "; //2
					sSQL = sSQL + "tdMarketingActivityEMails.EmailTopic, "; //3
					sSQL = sSQL + "tdMarketingActivityEMails.EmailFormat, "; //4
					sSQL = sSQL + "tdMarketingActivityEMails.EmailPriority, "; //5
					sSQL = sSQL + "tdMarketingActivityEMails.EmailSender "; //6
					sSQL = sSQL + "FROM tdMarketingActivities " +
					" INNER JOIN tdMarketingActivityEMails ON tdMarketingActivities.ActivityID = tdMarketingActivityEMails.ActivityID " +
					" LEFT JOIN tdMarketingTargetGroups ON tdMarketingActivities.TargetGroupID = tdMarketingTargetGroups.TargetGroupID " +
					"WHERE tdMarketingActivities.ActivityID=" + XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "").glCInt();
					rstTemp = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL); 
					// An EmailFormat of 0 shows as HTML, and any other value shows as Text.
					if (rstTemp["EmailFormat"].lValue == 0) {
						sFormat = "HTML";
					}
					else {
						sFormat = "Text";
					}

					// Maps priorities 0, 1 and 2 to German words. Any other value leaves
					// sEmailPrio empty, and that empty string still goes to gsTranslate.
					switch (rstTemp["EmailPriority"].lValue ) {
						case 0: 
							sEmailPrio = "Niedrig";
							break;
						case 1: 
							sEmailPrio = "Normal";
							break;
						case 2: 
							sEmailPrio = "Hoch";
							break;
					}

					sEmailPrio = Dictionary.gsTranslate(oClientInfo, sEmailPrio);


					// The header lines are separated with "<br>". Format and priority share one
					// line, joined by " / ".
					sInfoString = Dictionary.gsTranslate(oClientInfo, "Aktivität") + ": " + rstTemp["ActivityDesc"].sValue;
					sInfoString = sInfoString + " " + Dictionary.gsTranslate(oClientInfo, "vom") + " " + rstTemp["ActivityDate"].sValue + "<br>";
					sInfoString = sInfoString + Dictionary.gsTranslate(oClientInfo, "Betreff") + ": " + rstTemp["EmailTopic"].sValue + "<br>";
					sInfoString = sInfoString + Dictionary.gsTranslate(oClientInfo, "Format") + ": " + sFormat;
					sInfoString = sInfoString + " / " + Dictionary.gsTranslate(oClientInfo, "Priorität") + ": " + sEmailPrio + "<br>";
					sInfoString = sInfoString + Dictionary.gsTranslate(oClientInfo, "Absender") + ": " + rstTemp["EmailSender"].sValue + "<br>";
					// Because the target group is LEFT JOINed, the description can be empty. In
					// that case the Zielgruppe line is left out.
					if ((rstTemp["TargetGroupDesc"].sValue.bIsNotNullOrEmpty())) {
						sInfoString = sInfoString + Dictionary.gsTranslate(oClientInfo, "Zielgruppe") + ": " + rstTemp["TargetGroupDesc"].sValue + "<br>";
					}
				

					return sInfoString;
				default:
					return "";
			}
		}

		clsRptHeader wfIRptInterface.IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader functionReturnValue = new clsRptHeader();
		
			// This report has a single column, which takes the "*" width.
			functionReturnValue.gAddItem("*", "E-Mail-Text", wfEnumAligns.wfEnumAlignsLeft);
			functionReturnValue.gbTranslateDescriptions(oClientInfo);
					
			return functionReturnValue;
		}

		Recordset wfIRptInterface.IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			Recordset functionReturnValue = null;
					
			string sSQL = null;
			string sPageSize = null;
			string sOrder = null;

			sPageSize = Convert.ToString(Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting));
			

			// The activity ID serves as the grouping column. Rows are ordered by ActivityID first,
			// so each activity's e-mails stay together, and then by ActivityDate.
			sSQL = "SELECT tdMarketingActivities.ActivityID AS RptGroupMarketingActivities, " +
				"tdMarketingActivityEMails.EmailText " +
				"FROM tdMarketingActivities INNER JOIN tdMarketingActivityEMails ON tdMarketingActivities.ActivityID = tdMarketingActivityEMails.ActivityID " +
				"";
			
			sOrder = "tdMarketingActivities.ActivityDate";
			// msGetClause is called once to test whether the clause is empty and again to append
			// it. Both calls read the same sParams and give the same text.
			string clause = msGetClause(oClientInfo, sParams);
			if ((clause.bIsNotNullOrEmpty())) {
				sSQL = sSQL + " WHERE " + msGetClause(oClientInfo, sParams);
			}
			sSQL = sSQL + " ORDER BY tdMarketingActivities.ActivityID, " + sOrder;
			

			functionReturnValue = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, Convert.ToInt32(sPageSize), sSQL);

			return functionReturnValue;
		}

		clsRptFooter wfIRptInterface.IRptInterface.goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			return null;
		}
					
		clsRptFooter wfIRptInterface.IRptInterface.goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			return null;
		}

		/// <summary>
		/// Counts matching e-mail rows with the same join and filter as the body. The page count is
		/// rounded up: 45 rows at 20 per page give (44 / 20) + 1 = 3.
		/// </summary>
		int wfIRptInterface.IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int functionReturnValue = 0;
			int lRecords = 0; 
			int lRecPerPage = 0;
			string sSQL = "SELECT Count(tdMarketingActivities.ActivityID) AS Anzahl " +
						"FROM tdMarketingActivities INNER JOIN tdMarketingActivityEMails ON tdMarketingActivities.ActivityID = tdMarketingActivityEMails.ActivityID " +
						"";
			Recordset rst = null;
			
			string clause = msGetClause(oClientInfo, sParams);
			if ((clause.bIsNotNullOrEmpty())) {
				sSQL = sSQL + " WHERE " + msGetClause(oClientInfo, sParams);
			}

			rst = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

			lRecords = rst["Anzahl"].lValue;
			if ((lRecords > 0)) {
				lRecPerPage = Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting);
				functionReturnValue = ((lRecords - 1) / lRecPerPage) + 1;
			}
			else {
				functionReturnValue = 0;
			}

			return functionReturnValue;
		}


		/// <summary>
		/// Builds the shared filter from an optional activity ID and a fixed activity-type
		/// condition. It then adds an optional creator name and an inclusive date range.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			string sClause = "";
			string sDateFrom = null;
			string sDateTo = null;
			string sCreator = null;
			string sMarketingActivity = null;

			sMarketingActivity = XmlFunctions.gsGetXMLText(sParams, "txtMarketingActivity", "");
			if ((sMarketingActivity.bIsNotNullOrEmpty())) { sClause = DataTools.gsClauseAnd(sClause, "tdMarketingActivities.ActivityID = " + sMarketingActivity.glCInt()); }

			// This condition is added without any check: only activity types whose ActivityTypeTyp
			// is 2 are kept.
			sClause = DataTools.gsClauseAnd(sClause, "tdMarketingActivities.ActivityType IN (SELECT ActivityType FROM tdMarketingActivityTypes WHERE ActivityTypeTyp=2)");

			sCreator = XmlFunctions.gsGetXMLText(sParams, "cboCreatorName", "");
			// The third argument gives the condition under which this part is added. The creator
			// name is quoted through gs2Sql before it goes into the SQL.
			sClause = DataTools.gsClauseAnd(sClause, "tdMarketingActivities.UserName = " + sCreator.gs2Sql(), sCreator.bIsNotNullOrEmpty());

			sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
			sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
			// Each bound is added only when its text passes IsDate. It is converted with
			// gsDate2Sql, and both bounds are inclusive.
			if (sDateFrom.IsDate()) sClause = DataTools.gsClauseAnd(sClause, "tdMarketingActivities.ActivityDate >=" + DataTools.gsDate2Sql(sDateFrom));
			if (sDateTo.IsDate()) sClause = DataTools.gsClauseAnd(sClause, "tdMarketingActivities.ActivityDate <=" + DataTools.gsDate2Sql(sDateTo));

			return sClause;
		}

		#endregion
	}

}
