/*
 * Lists, for serial e-mail activities, each address recorded in tdMarketingActivityAddresses with
 * its number, matchcodes, stored e-mail and send status, grouped per activity. The group header
 * reads the activity's description, date and target group using the ID in RptGroupValue. The body
 * and the page count share msGetClause, which applies the same activity, type, creator and date
 * filters as the e-mail list. It also adds any FilterClause from the parameters. Both footers
 * return null.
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

	public class EMailSendList : wfIRptInterface.IRptInterface
	{
		#region IRptInterface support
		string wfIRptInterface.IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			string sDesc = Dictionary.gsTranslate(oClientInfo, "Versandliste Serien-E-Mails");

			return sDesc;
		}

		string wfIRptInterface.IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
		{
			Recordset rst = null;
			string sSQL = null;
			string sActivityID = null;
			string sInfoString = null;
			switch (nInfoString) {
				case wfEnumRptInfoStrings.wfRptInfoGroupHeader:

					// RptGroupValue carries the activity ID, and glCInt converts it before it is
					// placed into the SQL.
					sActivityID = XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "");
					sSQL = "SELECT ma.ActivityDesc, " +
							"ma.ActivityType, " +
							"ma.ActivityDate, " +
							"grp.TargetGroupDesc " +
							"FROM tdMarketingActivities ma LEFT JOIN tdMarketingTargetGroups grp ON grp.TargetGroupID = ma.TargetGroupID " +
							"WHERE ActivityID=" + sActivityID.glCInt();

					rst = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL); 

					// Builds a single line with the activity, its date and the target group,
					// separated by a comma. The target group comes from a LEFT JOIN and can be
					// empty.
					sInfoString = Dictionary.gsTranslate(oClientInfo, "Aktivität:") + " " + rst["ActivityDesc"].sValue + " " +
						              Dictionary.gsTranslate(oClientInfo, "vom") + " " + rst["ActivityDate"].sValue + ", " +
						              Dictionary.gsTranslate(oClientInfo, "Zielgruppe") + ": " + rst["TargetGroupDesc"].sValue;

					return sInfoString;
				default:
					return "";
			}
		}

		clsRptHeader wfIRptInterface.IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader functionReturnValue = new clsRptHeader();
		
			// Five columns, the last one taking the "*" width, with descriptions translated after
			// all are added.
			functionReturnValue.gAddItem("80", "Adresse", wfEnumAligns.wfEnumAlignsLeft);
			functionReturnValue.gAddItem("150", "Kurzbezeichnung", wfEnumAligns.wfEnumAlignsLeft);
			functionReturnValue.gAddItem("150", "Ansprechpartner", wfEnumAligns.wfEnumAlignsLeft);
			functionReturnValue.gAddItem("150", "E-Mail", wfEnumAligns.wfEnumAlignsLeft);
			functionReturnValue.gAddItem("*", "Status", wfEnumAligns.wfEnumAlignsLeft);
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
			
			// The INNER JOIN on tdAddresses keeps only entries whose address exists. The LEFT JOIN
			// on tdContacts keeps entries that have no contact. Both tdAddresses.Matchcode and
			// tdContacts.Matchcode are selected.
			sSQL = "SELECT tdMarketingActivities.ActivityID AS RptGroupMarketingActivities, " +
					"tdAddresses.AddressID AS EntityAddresses, " +
					"tdAddresses.AddressNumber, " +
					"tdAddresses.Matchcode, " +
					"tdContacts.Matchcode, " +
					"tdMarketingActivityAddresses.EMail, " +
					"tdMarketingActivityAddresses.Status " +
					"FROM tdMarketingActivities " +
					"INNER JOIN tdMarketingActivityAddresses ON tdMarketingActivities.ActivityID = tdMarketingActivityAddresses.ActivityID " +
					" INNER JOIN tdAddresses ON tdMarketingActivityAddresses.AddressID = tdAddresses.AddressID " +
					" LEFT JOIN tdContacts ON tdMarketingActivityAddresses.ContactID = tdContacts.ContactID ";


			sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");

			// Rows are always ordered by activity date first and only then by the column chosen in
			// cboOrder.
			sOrder = "tdMarketingActivities.ActivityDate, " + sOrder;
			
			// The clause is built once for the emptiness test and once for the appended text. Both
			// calls read the same sParams.
			string clause = msGetClause(oClientInfo, sParams);
			if ((clause.bIsNotNullOrEmpty())) {
				sSQL = sSQL + " WHERE " + msGetClause(oClientInfo, sParams);
			}

			sSQL = sSQL + " ORDER BY " + sOrder;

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

		int wfIRptInterface.IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int functionReturnValue = 0;
			int lRecords = 0; 
			int lRecPerPage = 0;
			// The count uses the activity, activity-address and address inner joins with the same
			// filter as the body, but has no tdContacts join.
			string sSQL = "SELECT Count(tdMarketingActivities.ActivityID) AS Anzahl ";
			sSQL += "FROM (tdMarketingActivities INNER JOIN tdMarketingActivityAddresses ON tdMarketingActivities.ActivityID = tdMarketingActivityAddresses.ActivityID) INNER JOIN tdAddresses ON tdMarketingActivityAddresses.AddressID = tdAddresses.AddressID ";
			Recordset rst = null;
			
			string clause = msGetClause(oClientInfo, sParams);
			if ((clause.bIsNotNullOrEmpty())) {
				sSQL = sSQL + " WHERE " + msGetClause(oClientInfo, sParams);
			}

			rst = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

			// The count is rounded up to whole pages: 45 rows at 20 per page give 3, and 0 rows
			// give 0.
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
		/// Same steps as the e-mail list's filter, with any FilterClause text from the parameters
		/// ANDed on last.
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

			sClause = DataTools.gsClauseAnd(sClause, "tdMarketingActivities.ActivityType IN (SELECT ActivityType FROM tdMarketingActivityTypes WHERE ActivityTypeTyp=2)");

			sCreator = XmlFunctions.gsGetXMLText(sParams, "cboCreatorName", "");
			sClause = DataTools.gsClauseAnd(sClause, "tdMarketingActivities.UserName = " + sCreator.gs2Sql(), sCreator.bIsNotNullOrEmpty());

			sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
			sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
			// Each date bound is added only when its text passes IsDate, and both bounds are
			// inclusive.
			if (sDateFrom.IsDate()) sClause = DataTools.gsClauseAnd(sClause, "tdMarketingActivities.ActivityDate >=" + DataTools.gsDate2Sql(sDateFrom));
			if (sDateTo.IsDate()) sClause = DataTools.gsClauseAnd(sClause, "tdMarketingActivities.ActivityDate <=" + DataTools.gsDate2Sql(sDateTo));

			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsGetXMLText(sParams, "FilterClause", ""));

			return sClause;
		}

		#endregion
	}

}
