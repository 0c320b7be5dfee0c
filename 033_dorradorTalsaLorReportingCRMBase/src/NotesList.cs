/*
 * Produces a paged list of address notes for the report engine through the IRptInterface members.
 * grsGetRptBody and glGetRptPageCount run over the same join of notes, addresses and customers,
 * and use the same WHERE text from msGetClause. Before that text is used, msGetClause raises a
 * ReportClause system event that may rewrite it. After fetching a page, the body fills a
 * placeholder column with each note creator's login name.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.CRMBaseLists
{
	public class NotesList : IRptInterface
	{
		string IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			string sCaption = "Notizenliste";
			return Dictionary.gsTranslate(oClientInfo, sCaption);
		}

		string IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
            // No info strings are provided; every request returns an empty string.
            return "";
        }

		/// <summary>
		/// Alle Header-Felder
		/// </summary>
		/// <param name="oClientInfo">Client-Info</param>
		/// <param name="sParams">XMl-Parameter-Nodes</param>
		/// <returns></returns>
		clsRptHeader IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oHeader = new clsRptHeader();

			// The five columns line up, in order, with Matchcode, CreationDate, UserNameDummy,
			// NoteDesc and NoteText of the body query; EntityAddresses and hiddenCreationUser have
			// no header entry.
			oHeader.gAddItem("140", "Adr.Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("60", "Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("60", "Benutzer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("100", "Beschreibung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("*", "Text", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

			oHeader.gbTranslateDescriptions(oClientInfo, "", "*");

			return oHeader;
		}

		/// <summary>
		/// Recordset mit den Berichtsdaten
		/// </summary>
		/// <param name="oClientInfo">Client-Info</param>
		/// <param name="sParams">XMl-Parameter-Nodes</param>
		/// <param name="lPage">SichtbarerBerichtsTeil ausgewählt</param>
		/// <returns>Recordset mit den Berichtsdaten</returns>
		Recordset IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			Recordset rs;
            Recordset rsQuery;
			string sSQL;
            string sPageSize;
			string sOrderBy = "";

			sPageSize = Convert.ToString(Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting));

			// NoteDesc is selected a second time as UserNameDummy to reserve a text column that
			// the loop below overwrites with the creator's login name; the stored creator value is
			// carried as hiddenCreationUser.
			sSQL = "SELECT tdAddressNotes.AddressID AS EntityAddresses, tdAddresses.Matchcode, tdAddressNotes.CreationDate, " +
				"tdAddressNotes.NoteDesc as UserNameDummy, tdAddressNotes.CreationUser AS hiddenCreationUser, tdAddressNotes.NoteDesc, tdAddressNotes.NoteText " +
				"FROM tdAddressNotes INNER JOIN (tdAddresses LEFT JOIN tdCustomers ON tdAddresses.AddressID = tdCustomers.AddressID) ON tdAddressNotes.AddressID = tdAddresses.AddressID ";

			string sSortOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
			// Any cboOrder value not listed leaves sOrderBy empty.
			switch (sSortOrder)
			{
				case "AdrMatchcode":
					sOrderBy = "tdAddresses.Matchcode";
					break;
				case "CreationUser":
					sOrderBy = "tdAddressNotes.CreationUser";
					break;
				case "CreationDate":
					sOrderBy = "tdAddressNotes.CreationDate";
					break;
				case "NoteDesc":
					sOrderBy = "tdAddressNotes.NoteDesc";
					break;
			}


			string sClause = msGetClause(oClientInfo, sParams);
			if (sClause.bIsNotNullOrEmpty()) sSQL = sSQL + " WHERE " + msGetClause(oClientInfo, sParams);
			sSQL = sSQL + " ORDER BY " + sOrderBy;

			rs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, Convert.ToInt32(sPageSize), sSQL);
            // The page is copied first and the login names are written into the copy; the original
            // reference is then dropped, so only rsQuery is used after this.
            rsQuery = DataTools.grsCopyRecordset(rs);                                    // Recordset kopieren
            rs = null;                                                                              // Original unbrauchbar machen
            // Walks every row of the fetched page, so the lookup runs once per note on that page,
            // e.g. up to 50 lookups at a page size of 50.
            while (!rsQuery.EOF)
            {
                // The login name replaces the NoteDesc copy in UserNameDummy, while the NoteDesc
                // column itself keeps its value.
                string sLogin = User.gsGetUserLoginName(oClientInfo, rsQuery.get_Fields("hiddenCreationUser").sValue);
                rsQuery.get_Fields("UserNameDummy").Value = sLogin;
                rsQuery.MoveNext();
            }
            return rsQuery;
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
			int lRecCount;
			int lPageSize;
			string sSQL = "";
			Recordset rs;

			// Counts the same joined rows as the body under the same WHERE text, so the page count
			// matches the paging in grsGetRptBody.
			sSQL = sSQL + "SELECT Count(tdAddressNotes.AddressID) AS Anzahl " +
				"FROM tdAddressNotes INNER JOIN (tdAddresses LEFT JOIN tdCustomers ON tdAddresses.AddressID = tdCustomers.AddressID) ON tdAddressNotes.AddressID = tdAddresses.AddressID ";

			string sClause = msGetClause(oClientInfo, sParams);
			if (sClause.bIsNotNullOrEmpty()) sSQL = sSQL + " WHERE " + msGetClause(oClientInfo, sParams);
			rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

			lRecCount = rs.get_Fields("Anzahl").lValue;
			// A count of zero or less returns zero pages before the page size is read.
			if (lRecCount <= 0) return 0;

			lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			// Integer ceiling division: 120 notes at a page size of 50 give (119 / 50) + 1 = 3
			// pages.
			return ((lRecCount - 1) / lPageSize) + 1;
		}

		/// <summary>
		/// Report-Auswahlkriterien aufbauen
		/// </summary>
		/// <param name="oClientInfo">Client-Info</param>
		/// <param name="sParams">XMl-Parameter-Nodes</param>
		/// <returns>SQL-Where-Clause</returns>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			string sClause = "";
			string sXMLData;

			sXMLData = "txtMatchcodeFrom:tdAddresses.Matchcode>='$1';txtMatchcodeTo:tdAddresses.Matchcode<='$1'";					// nach Matchcode Bereich
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sXMLData, sParams));

			sXMLData = "txtAddressFromExt:tdAddresses.AddressNumber>='$1';txtAddressToExt:tdAddresses.AddressNumber<='$1'";			// nach Adressnummer Bereich
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sXMLData, sParams));

			sXMLData = "txtCustomerFromExt:tdCustomers.CustomerNumber>='$1';txtCustomerToExt:tdCustomers.CustomerNumber<='$1'";	// nach Kundennummer Bereich
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sXMLData, sParams));

			string sUser = XmlFunctions.gsGetXMLText(sParams, "cboCreatorName", "");
			// The selected creator is matched exactly, after quoting with gs2Sql.
			if (sUser.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "tdAddressNotes.CreationUser = " + sUser.gs2Sql());

			string sText = XmlFunctions.gsGetXMLText(sParams, "txtTextContains", "");
			// The search text is wrapped in % on both sides before quoting, so a search for
			// "offer" matches any note text that contains it anywhere.
			if (sText.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "tdAddressNotes.NoteText like " + DataTools.gsStr2Sql("%" + sText + "%"));

			// cboUse must be numeric, since Convert.ToInt16 throws on an empty or non-numeric
			// string; 1 and unlisted values add no restriction.
			short nAction = Convert.ToInt16(XmlFunctions.gsGetXMLText(sParams, "cboUse", ""));
			switch (nAction)
			{
				case 1:     // alle
					break;
				case 2:     // nur Kunden
					// Role filters test the note's AddressID against the AddressIDs of the role
					// table.
					sClause = DataTools.gsClauseAnd(sClause, "tdAddressNotes.AddressID IN (SELECT AddressID FROM tdCustomers)");
					break;
				case 3:     // nur Lieferanten
					sClause = DataTools.gsClauseAnd(sClause, "tdAddressNotes.AddressID IN (SELECT AddressID FROM tdSuppliers)");
					break;
				case 4:     // nur Interessenten
					sClause = DataTools.gsClauseAnd(sClause, "tdAddressNotes.AddressID IN (SELECT AddressID FROM tdProspects)");
					break;
				case 5:     // nur Vertreter
					sClause = DataTools.gsClauseAnd(sClause, "tdAddressNotes.AddressID IN (SELECT AddressID FROM tdRepresentatives)");
					break;
				default:
					break;
			}

			// FilterClause hinzufügen
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsGetXMLText(sParams, "FilterClause", ""));

			// PermissionClause hinzufügen
			string sPermissionClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Addresses", "");
			if (sPermissionClause.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, sPermissionClause);

			// The clause and the raw parameters are handed to the ReportClause event under the
			// report name from the Report parameter. The Clause property is read back afterwards,
			// so a handler may replace or extend it, and the body and the page count both use the
			// result.
			DynamicObject oProps = new DynamicObject();
			oProps.set_Prop("Params", sParams);
			oProps.set_Prop("Clause", sClause);
			string sReportName = XmlFunctions.gsGetXMLText(sParams, "Report", "");
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReportName, "", oProps);
			sClause = oProps.get_sProp("Clause", "");

			return sClause;
		}


	}
}
