/*
 * Builds a paged list of contact phone numbers, e-mail addresses and homepages for the report
 * engine through the IRptInterface members. Any non-empty chkGroupAddresses parameter switches it
 * to a list grouped by address. Every member reads its options from the same XML parameter string.
 * The body and page-count queries use the same FROM joins and the same WHERE text from
 * msGetClause, and both read the reporting page size setting, so the row count and the pages stay
 * in step. The group header text is looked up per address from the AddressID passed back as
 * RptGroupValue.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.CRMBaseLists
{
	/// <summary>
	/// Holds no fields, so each interface call rebuilds its SQL from oClientInfo and sParams alone.
	/// </summary>
	public class ContactsPhonesList : IRptInterface
	{
		string IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			// An empty or missing chkGroupAddresses value selects the plain caption; any non-empty
			// value, whatever its content, selects the grouped one.
			string sCaption;

			// Caption abhängig von den Parametern abfragen
			if (XmlFunctions.gsGetXMLText(sParams, "chkGroupAddresses", "").bIsNullOrEmpty())
			{
				sCaption = "Ansprechpartner-Telefonliste";
			}
			else
			{
				sCaption = "Ansprechpartner-Telefonliste nach Adressen gruppiert";
			}

			return Dictionary.gsTranslate(oClientInfo, sCaption);
		}


		string IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			// Only the group-header request produces text; every other info string kind yields an
			// empty string.
			if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
			{
				Recordset rs;
				// RptGroupValue is used as an AddressID and passed through gs2Sql before being
				// concatenated; in grouped mode the body selects tdAddresses.AddressID as
				// RptGroupAddressID as its first column.
				string sSQL = "SELECT Matchcode FROM tdAddresses " +
					"WHERE AddressID=" + XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "").gs2Sql();
				rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
				// Matchcode is read from the current row of the result without an EOF check, so
				// the lookup expects the address to exist.
				string sMatchcode = rs.get_Fields("Matchcode").sValue;
				// The prefix is joined to the Matchcode as is, e.g. Matchcode ABC gives
				// "$EntityAddresses$ABC".
				return "$EntityAddresses$" + sMatchcode;
			}
			else
			{
				return "";
			}

		}

		clsRptHeader IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oHeader = new clsRptHeader();
			// Columns are added in display order, with widths passed as strings; Name below gets
			// "*" instead of a number.
			oHeader.gAddItem("60", "Nummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			// The address short name column appears only in the ungrouped list, the same condition
			// under which grsGetRptBody selects tdAddresses.Matchcode; in grouped mode the address
			// Matchcode comes through the group header info string instead.
			if (XmlFunctions.gsGetXMLText(sParams, "chkGroupAddresses", "").bIsNullOrEmpty()) { oHeader.gAddItem("140", "Adr.Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft); }
			// The contact short name column is added only when chkShowMatches is non-empty, the
			// same condition under which the body selects conMatchcode.
			if (XmlFunctions.gsGetXMLText(sParams, "chkShowMatches", "").bIsNotNullOrEmpty()) { oHeader.gAddItem("140", "Anspr.Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft); }
			oHeader.gAddItem("*", "Name", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("100", "Telefon", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("90", "Telefon 2", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("90", "Mobil", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("100", "Fax", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("100", "E-Mail", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gAddItem("100", "Homepage", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gAddItem("100", "Telefon (privat)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gAddItem("100", "Mobil (privat)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gAddItem("100", "Fax (privat)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			// Geb.-Datum is always in the header, while grsGetRptBody selects tdContacts.BirthDate
			// only on one branch of the DSGVO_Birthday permission check.
			oHeader.gAddItem("80", "Geb.-Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gAddItem("100", "Adr.Telefon", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gAddItem("100", "Adr.Fax", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gAddItem("100", "Adr.E-Mail", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gAddItem("100", "Adr.Homepage", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gbTranslateDescriptions(oClientInfo, "", "*");
			return oHeader;
		}

		Recordset IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			Recordset rs;
			string sSQL;
			string sPageSize;
			string sOrderBy = "";

			// Page size comes from the reporting page size setting; glGetRptPageCount reads the
			// same setting, so both split the rows the same way.
			sPageSize = Convert.ToString(Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting));

			// Anfang der Abfrage abhängig von gruppierter oder nicht gruppierter Liste
			if (XmlFunctions.gsGetXMLText(sParams, "chkGroupAddresses", "").bIsNullOrEmpty())
			{
				// Ungrouped rows carry the contact and address IDs under the aliases
				// EntityContacts and EntityAddresses, plus the address Matchcode shown in its own
				// column.
				sSQL = "SELECT tdContacts.ContactID AS EntityContacts, tdContacts.ContactNumber, " +
					" tdContacts.AddressID AS EntityAddresses, tdAddresses.Matchcode, ";
			}
			else
			{
                // Grouped rows start with the address ID aliased RptGroupAddressID and leave the
                // address Matchcode out of the select list.
                sSQL = "SELECT tdAddresses.AddressID AS RptGroupAddressID, " +
					" tdContacts.ContactID AS EntityContacts, tdContacts.ContactNumber, ";
            }

			// Each optional fragment ends with a comma and a space because the permission branch
			// below continues the same select list.
			if (XmlFunctions.gsGetXMLText(sParams, "chkShowMatches", "").bIsNotNullOrEmpty()) { sSQL = sSQL + "tdContacts.Matchcode as conMatchcode, "; }

			// Both branches append the same phone, e-mail and homepage columns and the same joins;
			// tdContacts.BirthDate is included only when the DSGVO_Birthday task permission check
			// returns true.
			if (!Permissions.gbCheckTaskPermission(oClientInfo, "DSGVO_Birthday", "")) {
				// tdCustomers is left-joined, so contacts of addresses without a customer row stay
				// in the list while msGetClause can still filter on tdCustomers.CustomerNumber.
				sSQL = sSQL + "tdContacts.LastName, tdContacts.PhoneNr, " +
					"tdContacts.PhoneNr2, tdContacts.MobilePhone, tdContacts.FaxNr, tdContacts.EMail, tdContacts.Homepage, " +
					"tdContacts.PhoneNrPrivate, tdContacts.MobilePhonePrivate, tdContacts.FaxNrPrivate, " +
					"tdAddresses.PhoneNr, tdAddresses.FaxNr, tdAddresses.EMail, tdAddresses.Homepage " +
					"FROM (tdContacts INNER JOIN tdAddresses ON tdContacts.AddressID = tdAddresses.AddressID) " +
					"LEFT JOIN tdCustomers ON tdAddresses.AddressID = tdCustomers.AddressID ";
			} else {
				sSQL = sSQL + "tdContacts.LastName, tdContacts.PhoneNr, " +
					"tdContacts.PhoneNr2, tdContacts.MobilePhone, tdContacts.FaxNr, tdContacts.EMail, tdContacts.Homepage, " +
					"tdContacts.PhoneNrPrivate, tdContacts.MobilePhonePrivate, tdContacts.FaxNrPrivate, tdContacts.BirthDate, " +
					"tdAddresses.PhoneNr, tdAddresses.FaxNr, tdAddresses.EMail, tdAddresses.Homepage " +
					"FROM (tdContacts INNER JOIN tdAddresses ON tdContacts.AddressID = tdAddresses.AddressID) " +
					"LEFT JOIN tdCustomers ON tdAddresses.AddressID = tdCustomers.AddressID ";
			}

			// Ende der Abfrage abhängig von Sortierung
			string sSortOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
			// Maps the cboOrder choice to a sort column; any value not listed, including an empty
			// one, leaves sOrderBy empty.
			switch (sSortOrder)
			{
				case "AdrMatchcode":
					sOrderBy = "tdAddresses.Matchcode";
					break;
				case "Matchcode":
					sOrderBy = "tdContacts.Matchcode";
					break;
				case "ContactNumber":
					sOrderBy = "tdContacts.ContactNumber";
					break;
				case "Name1":
					sOrderBy = "tdContacts.LastName";
					break;
				case "PhoneNr":
					sOrderBy = "tdContacts.PhoneNr";
					break;
				case "FaxNr":
					sOrderBy = "tdContacts.FaxNr";
					break;
			}


			string sClause = msGetClause(oClientInfo, sParams);
			// The WHERE keyword is added only when msGetClause returned conditions.
			if (sClause.bIsNotNullOrEmpty()) sSQL = sSQL + " WHERE " + msGetClause(oClientInfo, sParams);
			// In grouped mode the GROUP BY repeats the selected columns, so a column added to or
			// removed from a select branch needs the same change in the matching GROUP BY branch,
			// which follows the same DSGVO_Birthday check.
			if (XmlFunctions.gsGetXMLText(sParams, "chkGroupAddresses", "").bIsNotNullOrEmpty())
			{
				if (!Permissions.gbCheckTaskPermission(oClientInfo, "DSGVO_Birthday", ""))
				{
					sSQL = sSQL + " GROUP BY tdAddresses.AddressID, tdContacts.ContactID, tdContacts.ContactNumber, tdContacts.LastName, " +
					"tdContacts.PhoneNr2, tdContacts.MobilePhone, tdContacts.PhoneNr, tdContacts.FaxNr, tdContacts.EMail, tdContacts.Homepage, " +
					"tdContacts.PhoneNrPrivate, tdContacts.MobilePhonePrivate, tdContacts.FaxNrPrivate, " +
					"tdAddresses.Matchcode, tdContacts.Matchcode, tdAddresses.PhoneNr, tdAddresses.FaxNr, tdAddresses.EMail, tdAddresses.Homepage ";
				}
				else
				{
					sSQL = sSQL + " GROUP BY tdAddresses.AddressID, tdContacts.ContactID, tdContacts.ContactNumber, tdContacts.LastName, " +
					"tdContacts.PhoneNr2, tdContacts.MobilePhone, tdContacts.PhoneNr, tdContacts.FaxNr, tdContacts.EMail, tdContacts.Homepage, " +
					"tdContacts.PhoneNrPrivate, tdContacts.MobilePhonePrivate, tdContacts.FaxNrPrivate, tdContacts.BirthDate, " +
					"tdAddresses.Matchcode, tdContacts.Matchcode, tdAddresses.PhoneNr, tdAddresses.FaxNr, tdAddresses.EMail, tdAddresses.Homepage ";
				}
			}

			// ORDER BY comes after WHERE and GROUP BY, as SQL requires, and uses whatever sOrderBy
			// the switch produced.
			sSQL = sSQL + " ORDER BY " + sOrderBy;

			// Only the rows of page lPage are fetched, with the page size converted back from its
			// string form.
			rs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, Convert.ToInt32(sPageSize), sSQL);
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
			int lRecCount;
			int lPageCount;
			string sPageSize;
			string sSQL = "";
			Recordset rs;

			// Counts the same joined rows the body reads, under the same WHERE text, without GROUP
			// BY or the DSGVO_Birthday split.
			sSQL = sSQL + "SELECT Count(tdContacts.AddressID) AS Anzahl FROM " +
				"(tdContacts INNER JOIN tdAddresses ON tdContacts.AddressID = tdAddresses.AddressID) " +
			    "LEFT JOIN tdCustomers ON tdAddresses.AddressID = tdCustomers.AddressID ";

			string sClause = msGetClause(oClientInfo, sParams);
			if (sClause.bIsNotNullOrEmpty()) sSQL = sSQL + " WHERE " + msGetClause(oClientInfo, sParams);
			rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

			// Anzahl is the alias given to the count above.
			lRecCount = rs.get_Fields("Anzahl").lValue;
			if (lRecCount > 0)
			{
				sPageSize = Convert.ToString(Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting));

				// Rounds up in integer arithmetic: 101 rows at a page size of 50 give (100 / 50) +
				// 1 = 3 pages, and exactly 100 rows give (99 / 50) + 1 = 2.
				lPageCount = ((lRecCount - 1) / Convert.ToInt32(sPageSize)) + 1;
			}
			else
			{
				// No rows means zero pages rather than one empty page.
				lPageCount = 0;
			}

			return lPageCount;
		}

		/// <summary>
		/// Report-Auswahlkriterien aufbauen
		/// </summary>
		/// <param name="oClientInfo">Client-Info</param>
		/// <param name="sParams">XMl-Parameter-Nodes</param>
		/// <returns>SQL-Where-Clause</returns>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			// Each filter below is passed through gsClauseAnd together with the clause built so
			// far, so all of them end up in this one string.
			string sClause = "";
			string sXMLData;
			bool bShowInactive;
			int nAction;

			// sden Berichtsparametern soll hervorgehen, ob der Benutzer inaktive Adressen sehen darf
			bShowInactive = XmlFunctions.gsGetXMLText(sParams, "chkShowInactive", "").bIsNotNullOrEmpty();

			// Each mapping names a parameter and a condition in which $1 stands for that
			// parameter's value; the ';' separates the lower-bound and upper-bound pairs of the
			// range.
			sXMLData = "txtMatchcodeFrom:tdAddresses.Matchcode>='$1';txtMatchcodeTo:tdAddresses.Matchcode<='$1'";
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sXMLData, sParams));

			sXMLData = "txtAddressFromExt:tdAddresses.AddressNumber>='$1';txtAddressToExt:tdAddresses.AddressNumber<='$1'";
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sXMLData, sParams));

			sXMLData = "txtCustomerFromExt:tdCustomers.CustomerNumber>='$1';txtCustomerToExt:tdCustomers.CustomerNumber<='$1'";
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sXMLData, sParams));

			// cboUse has to hold a number, since Convert.ToInt16 throws on an empty or non-numeric
			// string; 1 and any value outside 2 to 5 add no restriction.
			nAction = Convert.ToInt16(XmlFunctions.gsGetXMLText(sParams, "cboUse", ""));
			switch (nAction)
			{
				case 1:		// alle
					break;
				case 2:		// nur Kunden
					// The contact's AddressID is tested with IN against the role table, so an
					// address with several role rows does not multiply the contact rows.
					sClause = DataTools.gsClauseAnd(sClause, "tdContacts.AddressID IN (SELECT AddressID FROM tdCustomers)");
					break;
				case 3:		// nur Lieferanten
					sClause = DataTools.gsClauseAnd(sClause, "tdContacts.AddressID IN (SELECT AddressID FROM tdSuppliers)");
					break;
				case 4:		// nur Interessenten
					sClause = DataTools.gsClauseAnd(sClause, "tdContacts.AddressID IN (SELECT AddressID FROM tdProspects)");
					break;
				case 5:     // nur Vertreter
					sClause = DataTools.gsClauseAnd(sClause, "tdContacts.AddressID IN (SELECT AddressID FROM tdRepresentatives)");
					break;
				default:
					break;
			}

			// FilterClause hinzufügen
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsGetXMLText(sParams, "FilterClause", ""));

			// AttributeClause hinzufügen
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsGetXMLText(sParams, "AttributeClause", ""));

			// Wenn der Benutzer keine inaktive Daten sehen darf, muss man die Clause zusätzlich einschränken
			if (!bShowInactive)
			{
				// Unless chkShowInactive is set, both the address and the contact must be active.
				sClause = DataTools.gsClauseAnd(sClause, "tdAddresses.InActive=0");
				sClause = DataTools.gsClauseAnd(sClause, "tdContacts.InActive=0");
			}

			// Permissionclause hinzufügen
			string sPermissionClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Addresses", "");
			if (sPermissionClause.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, sPermissionClause);

			return sClause;
		}
	}
}
