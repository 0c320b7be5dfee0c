/*
 * Lists addresses paged and grouped by the marketing group they belong to. The body and the page
 * count use the same join of group members, addresses and customers, and take their WHERE text
 * from msGetClause, which also appends the address entity permission clause. Body rows expose the
 * group name as RptGroupMarketingGroup, and the group header looks up that group's description
 * from RptGroupValue; this report has no footers.
 */
using System;
using System.Text.RegularExpressions;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.CRMMarketLists
{

	public class GroupsAddrsList: IRptInterface
	{
		string IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			return Dictionary.gsTranslate(oClientInfo, "Adressenliste nach Klassifizierungen");
		}

		string IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			//wfRptGroupHeader = 1
			if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
			{
				// The group description is read from tdMarketingGroups where the name equals the
				// quoted RptGroupValue, and the $EntityMarketingGroups$ marker is put in front of
				// it.
				string strGroupName = DataMethods.gsGetDBValue(oClientInfo, "MarketingGroupDesc", "tdMarketingGroups",
					"MarketingGroupName=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue")),
					"", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				return "$EntityMarketingGroups$" + strGroupName;
			}
			else
				return string.Empty;
		}

		clsRptHeader IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			// The seven header entries match, in order, the body columns after the group and
			// address ID columns. The last column, Strasse, takes the remaining width ("*").
			var clsHeader = new clsRptHeader();
			clsHeader.gAddItem("140", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsHeader.gAddItem("180", "Name", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsHeader.gAddItem("200", "Name (Zusatz)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			clsHeader.gAddItem("40", "Land", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsHeader.gAddItem("70", "PLZ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsHeader.gAddItem("140", "Ort", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsHeader.gAddItem("*", "Strasse", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsHeader.gbTranslateDescriptions(oClientInfo, "", "*");
			return clsHeader;
		}

		Recordset IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			int ResultPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			// The LEFT JOIN to tdCustomers lets the customer number filter refer to tdCustomers
			// while non-customer addresses are still listed.
			string stmt = "SELECT tdMarketingGroupMembers.MarketingGroup AS RptGroupMarketingGroup, tdAddresses.AddressID AS EntityAddresses, tdAddresses.Matchcode, " +
				"tdAddresses.Name1, tdAddresses.Name2, tdAddresses.Country, tdAddresses.PostalCode, tdAddresses.City, tdAddresses.Street " +
				"FROM (tdMarketingGroupMembers INNER JOIN tdAddresses ON tdMarketingGroupMembers.AddressID = tdAddresses.AddressID) " +
				"LEFT JOIN tdCustomers ON tdAddresses.AddressID = tdCustomers.AddressID ";
			// cboOrder becomes the secondary sort. A value with any character other than letters,
			// digits, underscores, dots, whitespace or commas is replaced with
			// tdAddresses.Matchcode, and null is treated as an empty string.
			string Clause = XmlFunctions.gsGetXMLText(sParams, "cboOrder");
			if(!Regex.IsMatch(Clause ?? "", @"^[\w\.\s,]*$"))
				Clause = "tdAddresses.Matchcode";
			string FilterClause = msGetClause(oClientInfo, sParams);
			if(FilterClause.bIsNotNullOrEmpty())
				stmt = stmt + " WHERE " + msGetClause(oClientInfo, sParams);
			// Grouping by every selected column merges rows that the customer join repeats for one
			// address within one group.
			stmt += " GROUP BY tdMarketingGroupMembers.MarketingGroup, tdAddresses.AddressID, tdAddresses.Matchcode, tdAddresses.Name1, tdAddresses.Country, tdAddresses.PostalCode, tdAddresses.City, tdAddresses.Street ";
			stmt += ",tdAddresses.Name2";
			// Sorting by group first keeps each group's members together before the chosen
			// secondary order is applied.
			stmt = stmt + " ORDER BY tdMarketingGroupMembers.MarketingGroup, " + Clause;
			var rs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, ResultPageSize, stmt);
			return rs;
		}

		clsRptFooter IRptInterface.goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			return null;
		}

		clsRptFooter IRptInterface.goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			return null;
		}

		int IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			string stmt = "SELECT Count(tdMarketingGroupMembers.MarketingGroup) AS Anzahl FROM " +
				"(tdMarketingGroupMembers INNER JOIN tdAddresses ON tdMarketingGroupMembers.AddressID = tdAddresses.AddressID) " +
				"LEFT JOIN tdCustomers ON tdAddresses.AddressID = tdCustomers.AddressID ";
			//ClauseConstruction
			string strClause = msGetClause(oClientInfo, sParams);
			if(strClause.bIsNotNullOrEmpty())
				stmt = stmt + " WHERE " + msGetClause(oClientInfo, sParams);
			var rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, stmt);
			int nCount = 0;
			// When the count query returns no row, nCount stays 0 and the report has no pages.
			if(!rs.EOF)
				nCount = rs.get_Fields(0).lValue;
			if(nCount > 0)
			{
				int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
				// This uses the same ceiling division as the body's page size: with a page size of
				// 50, 51 rows give 50/50+1 = 2 pages.
				return (nCount - 1) / lPageSize + 1;
			}
			else
				return 0;
		}

		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			string strClause = string.Empty;
			//Customer, suppliers, prospects
			short intMode = Convert.ToInt16(XmlFunctions.gsGetXMLText(sParams, "cboUse"));
			switch(intMode)
			{
				case 1://no address type clause
					break;
				case 2://customer
					// strClause is still empty at this point, so += yields just this single IN
					// condition.
					strClause += "tdAddresses.AddressID IN (SELECT AddressID FROM tdCustomers)";
					break;
				case 3://suppliers
					strClause += "tdAddresses.AddressID IN (SELECT AddressID FROM tdSuppliers)";
					break;
				case 4://prospects
					strClause += "tdAddresses.AddressID IN (SELECT AddressID FROM tdProspects)";
					break;
				case 5://representives
					strClause += "tdAddresses.AddressID IN (SELECT AddressID FROM tdRepresentatives)";
					break;
			}
			//FilterClause
			strClause = DataTools.gsClauseAnd(strClause, XmlFunctions.gsGetXMLText(sParams, "FilterClause"));
			string strBuildSQLClause;
			//Matchcode
			strBuildSQLClause = "txtMatchcodeFrom:tdAddresses.Matchcode>='$1';txtMatchcodeTo:tdAddresses.Matchcode<='$1'";
			strClause = DataTools.gsClauseAnd(strClause, XmlFunctions.gsBuildClauseFromXML(strBuildSQLClause, sParams));
			//Addressnumber
			strBuildSQLClause = "txtAddressFromExt:tdAddresses.AddressNumber>='$1';txtAddressToExt:tdAddresses.AddressNumber<='$1'";
			strClause = DataTools.gsClauseAnd(strClause, XmlFunctions.gsBuildClauseFromXML(strBuildSQLClause, sParams));
			//Customernumber
			strBuildSQLClause = "txtCustomerFromExt:tdCustomers.CustomerNumber>='$1';txtCustomerToExt:tdCustomers.CustomerNumber<='$1'";
			strClause = DataTools.gsClauseAnd(strClause, XmlFunctions.gsBuildClauseFromXML(strBuildSQLClause, sParams));
			//Marketing groups
			string strMarketingGroup = XmlFunctions.gsGetXMLText(sParams, "cboMarketingGroup");
			if(strMarketingGroup.bIsNotNullOrEmpty())
			{
				// An empty chkSubGroups limits the list to the chosen group itself. Otherwise the
				// list includes every group whose MarketingGroupTree starts with the chosen
				// group's tree value, including that group.
				if(XmlFunctions.gsGetXMLText(sParams, "chkSubGroups").bIsNullOrEmpty())
					strClause = DataTools.gsClauseAnd(strClause, "tdMarketingGroupMembers.MarketingGroup=" + strMarketingGroup.gs2Sql());
				else
				{
					string sStmt1 = DataMethods.gsGetDBValue(oClientInfo, "MarketingGroupTree", "tdMarketingGroups",
						"MarketingGroupName=" + strMarketingGroup.gs2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					// If the chosen group has no tree value, the filter falls back to an exact
					// match on the group name.
					if(sStmt1.bIsNotNullOrEmpty())
						strClause = DataTools.gsClauseAnd(strClause, "tdMarketingGroupMembers.MarketingGroup IN (SELECT MarketingGroupName FROM tdMarketingGroups WHERE MarketingGroupTree LIKE " + (sStmt1 + "%").gs2Sql() + ")");
					else
						strClause = DataTools.gsClauseAnd(strClause, "tdMarketingGroupMembers.MarketingGroup=" + strMarketingGroup.gs2Sql());
				}
			}
			//Permission
			string strPC = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Addresses", "");
			strClause = DataTools.gsClauseAnd(strClause, strPC);
			return strClause;
		}

	}

}
