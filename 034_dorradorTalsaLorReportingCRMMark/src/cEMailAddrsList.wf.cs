/*
 * Builds an e-mail address list for one marketing target group, chosen by the
 * cboMarketingTargetGroup value in the sParams XML, and answers the report calls of IRptInterface.
 * The body and the page count first get the group's WHERE, FROM and assignment-column parts from
 * TargetsAssignments.gGetTargetClause. They then add the range filters from msGetClause and pass
 * the result through gsGetSerialMailClause. Without a target group, the body returns null and the
 * page count returns 0. After the body page is fetched, each row's EMail column is filled from the
 * contact's e-mail when there is one, and otherwise from the address's e-mail.
 */
namespace dorrador.TalsaLor.Reporting.CRMMarketLists
{
	using System;

	using Microsoft.VisualBasic;
	using wfIRptInterface = dorrador.TalsaLor.Reporting.wfIRptInterface;
	using dorrador.TalsaLor.Reporting.wfIRptInterface;
	using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
	using dorrador.TalsaLor.CRM.Marketing;
	using dorrador.Sys.Data;
	using static dorrador.Sys.Data.PublicEnums;
	using dorrador.Sys.Main;
	using static dorrador.Sys.Main.PublicEnums;
	using dorrador.Sys.Permissions;
	using dorrador.Sys.Tools;
	using static dorrador.Sys.Tools.DataTypeFunctions;
    using dorrador.Sys.Xml;

	public class EMailAddrsList : wfIRptInterface.IRptInterface
	{
		#region IRptInterface support
		/// <summary>
		/// The caption reads the group ID from the parameters and converts it with glCInt. It looks
		/// up TargetGroupDesc with a "TargetGroupID=&lt;id&gt;" filter and appends it to the
		/// translated title. For example, group 7 gives the filter "TargetGroupID=7".
		/// </summary>
		string wfIRptInterface.IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			string functionReturnValue = null;
					
			int lMarketingTargetGroupID = 0;
			string sTargetGroupDesc = null;

			lMarketingTargetGroupID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboMarketingTargetGroup", ""));
			sTargetGroupDesc = DataMethods.gsGetDBValue(oClientInfo, "TargetGroupDesc", "tdMarketingTargetGroups", "TargetGroupID=" + lMarketingTargetGroupID.ToString(), "", wfEnumDataSources.wfDataSourceClient);
			functionReturnValue = Dictionary.gsTranslate(oClientInfo, "E-Mail-Adressenliste für Zielgruppe:") + " " + sTargetGroupDesc;

			return functionReturnValue;
		}

		/// <summary>
		/// This report has no info strings, so every kind of request gets an empty string.
		/// </summary>
		string wfIRptInterface.IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
		{
			return "";
		}

		/// <summary>
		/// Widths are passed as strings, with "*" for the last column instead of a number. The
		/// German descriptions are translated for the client only after all four items are added.
		/// </summary>
		clsRptHeader wfIRptInterface.IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader functionReturnValue = new clsRptHeader();
		
			functionReturnValue.gAddItem("80", "Adresse", wfEnumAligns.wfEnumAlignsLeft);
			functionReturnValue.gAddItem("150", "Kurzbezeichnung", wfEnumAligns.wfEnumAlignsLeft);
			functionReturnValue.gAddItem("150", "Ansprechpartner", wfEnumAligns.wfEnumAlignsLeft);
			functionReturnValue.gAddItem("*", "EMail", wfEnumAligns.wfEnumAlignsLeft);
			functionReturnValue.gbTranslateDescriptions(oClientInfo);
					
			return functionReturnValue;
		}

		Recordset wfIRptInterface.IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			Recordset functionReturnValue = null;
					
			string sSQL = null;
			string sPageSize = null;
			string sOrder = null;
			string sClause = "";
			string sFromClause = "";
			string sMarketingTargetGroupID = null;
			string sAssignmentTable = "";

			sPageSize = Convert.ToString(Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting));
			
			sMarketingTargetGroupID = XmlFunctions.gsGetXMLText(sParams, "cboMarketingTargetGroup", "");
			// Returning null here matches glGetRptPageCount, which reports 0 pages for the same
			// missing parameter.
			if (sMarketingTargetGroupID.bIsNullOrEmpty()) return null;

			// sClause, sFromClause and sAssignmentTable are filled by reference. sAssignmentTable
			// is placed in the select list and sFromClause after FROM tdAddresses.
			TargetsAssignments.gGetTargetClause(oClientInfo, sMarketingTargetGroupID, ref sClause, ref sFromClause, false, false, ref sAssignmentTable);
			
			// Looks for " tdContacts ", spaces included, in the FROM part the target group
			// supplied. If it is already joined, nothing is added. Otherwise each address is
			// joined to its tdContacts row with ContactID 0.
			if ((StringFunctions.InStr(-1, sFromClause, " tdContacts ", false) != 0)) {
				//Addressenansprechpartner
			}
			else {
				sFromClause = sFromClause + " LEFT OUTER JOIN tdContacts on tdAddresses.AddressID = tdContacts.AddressID AND tdContacts.ContactID=0 ";
			}
			//Achtung: Reihenfolge der Tabellen nicht ändern! Besser inner Join oder eigenes Objekt für Konstruktion Contact und Addr.E-Mail
			
			sSQL = "SELECT DISTINCT tdAddresses.AddressID AS EntityAddresses, " +
					"tdAddresses.AddressNumber, " +
					"tdAddresses.Matchcode, " +
					"'' AS ContactsMatchcode, " +
					"'' AS EMail,tdAddresses.EMail AS AddrEmail, '' AS ContEmail, " +
					sAssignmentTable + " " + 
					"FROM tdAddresses " + sFromClause + " ";
			

			// The order text is taken from the parameter as it stands and appended after ORDER BY
			// below.
			sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");

			// The range filters are added before gsGetSerialMailClause runs. That call receives
			// the FROM part that already includes the tdContacts join.
			sClause = msGetClause(oClientInfo, sParams, sClause);
			sClause = TargetsAssignments.gsGetSerialMailClause(oClientInfo, sClause, sFromClause);

			if ((sClause.bIsNotNullOrEmpty())) {
				sSQL = sSQL + " WHERE " + sClause;
			}


			sSQL = sSQL + " ORDER BY " + sOrder;

			// The page size travels as a string and is converted back to an integer for the paged
			// query.
			functionReturnValue = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, Convert.ToInt32(sPageSize), sSQL);

			// Walks every row of the fetched page. ContactsMatchcode and ContEmail are selected as
			// '' and are only filled here, by one tdContacts query per row whose ContactID is
			// nonzero.
			while ((!functionReturnValue.EOF)) {
				if ((functionReturnValue["ContactID"].lValue != 0)) {
					Recordset rst = DataMethods.grsGetDBRecordset(oClientInfo, "Matchcode,EMail", "tdContacts", "ContactID=" + functionReturnValue["ContactID"].lValue, "", "", wfEnumDataSources.wfDataSourceClient);
					if (!rst.EOF) {
						functionReturnValue["ContactsMatchcode"].Value = rst["Matchcode"].sValue;
						functionReturnValue["ContEmail"].Value = rst["EMail"].sValue;
					}
				}
				// Picks the e-mail to show. For example, a row whose contact has a non-empty
				// e-mail shows that value, while a row with ContactID 0 keeps an empty ContEmail
				// and shows AddrEMail.
				if (functionReturnValue["ContEmail"].sValue.bIsNotNullOrEmpty())
					functionReturnValue["EMail"].Value = functionReturnValue["ContEmail"].sValue;
				else
					functionReturnValue["EMail"].Value = functionReturnValue["AddrEMail"].sValue;

				functionReturnValue.MoveNext();
			}

			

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
		/// Counts distinct addresses for the group, using the same clause steps but without the
		/// extra tdContacts join. The number of pages is rounded up: 45 records at 20 per page give
		/// (44 / 20) + 1 = 3, and 0 records give 0.
		/// </summary>
		int wfIRptInterface.IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int functionReturnValue = 0;
			int lRecords = 0; 
			int lRecPerPage = 0;
			string sSQL = "";
			Recordset rst = null;
			
			string sClause = "";
			string sFromClause = "";
			string sMarketingTargetGroupID = null;
			string sAssignmentTable = "";

			sMarketingTargetGroupID = XmlFunctions.gsGetXMLText(sParams, "cboMarketingTargetGroup", "");
			if (sMarketingTargetGroupID.bIsNullOrEmpty()) return 0;

			TargetsAssignments.gGetTargetClause(oClientInfo, sMarketingTargetGroupID, ref sClause, ref sFromClause, false, false, ref sAssignmentTable);

			sSQL = sSQL + "SELECT DISTINCT tdAddresses.AddressID, " + sAssignmentTable + " FROM tdAddresses " + sFromClause + " ";

			sClause = msGetClause(oClientInfo, sParams, sClause);
			sClause = TargetsAssignments.gsGetSerialMailClause(oClientInfo, sClause, sFromClause);

			if ((sClause.bIsNotNullOrEmpty())) {
				sSQL = sSQL + " WHERE " + sClause;
			}

			rst = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

			lRecords = rst.RecordCount;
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
		/// ANDs three things onto the clause it receives: any FilterClause text from the
		/// parameters, then the Matchcode range, then the AddressNumber range.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, string sParams, string sClause)
		{
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsGetXMLText(sParams, "FilterClause", ""));

			// Each entry pairs a parameter name with a condition that holds $1. Together with
			// sParams, these entries are handed to gsBuildClauseFromXML to build the range
			// conditions.
			string str = "txtMatchcodeFrom:tdAddresses.Matchcode>='$1';txtMatchcodeTo:tdAddresses.Matchcode<='$1'";
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(str, sParams));

			str = "txtAddressFromExt:tdAddresses.AddressNumber>='$1';txtAddressToExt:tdAddresses.AddressNumber<='$1'";
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(str, sParams));

			return sClause;
			
		}

		#endregion
	}

}
