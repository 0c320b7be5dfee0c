/*
 * Builds a paged contact report for the reporting framework through IRptInterface. The header
 * method lists the columns, and the body method builds a SELECT whose field order has to follow
 * those columns under the same option checkboxes. The page count method counts matching contacts
 * with the same filter. Both body and count take their condition from msGetClause, which turns the
 * XML parameters into AND-joined SQL. The header call fills the three attribute fields, so if the
 * body runs on an instance whose header was never built, no attribute columns or joins are added.
 */
using System;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.CRMBaseLists
{
	public class ContactsList : IRptInterface
	{
		/// <summary>
		/// Select-list fragment for attribute columns, filled by reference in goGetRptHeader and
		/// appended to sFields in grsGetRptBody after sRest is already built.
		/// </summary>
		private string msAttrFields = "";
		/// <summary>
		/// Attribute fragment filled by goGetRptHeader and appended to the sRest list passed to
		/// grsGetDBRecordsetPage.
		/// </summary>
		private string msAttrGroupFields = "";
		/// <summary>
		/// Join fragment for attribute data, filled by goGetRptHeader and appended to the FROM text
		/// in grsGetRptBody.
		/// </summary>
		private string msAttrTable = "";

		string IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			// A missing or empty checkbox value counts as unchecked, so the ungrouped caption is
			// used; any non-empty value selects the grouped caption.
			if (sParams.gsGetXMLText("chkGroupAddresses").bIsNullOrEmpty())
				return Dictionary.gsTranslate(oClientInfo, "Ansprechpartnerliste");
			else
				return Dictionary.gsTranslate(oClientInfo, "Ansprechpartnerliste nach Adressen gruppiert");
		}

		string IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			// Only the group header info string is produced; every other info string request gets
			// an empty string.
			if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader) {
				Recordset rs;
				// RptGroupValue is quoted with gs2Sql before it goes into the query, and the
				// address matchcode is read from the first row returned.
				string sSql = "SELECT Matchcode FROM tdAddresses WHERE AddressID=" + sParams.gsGetXMLText("RptGroupValue").gs2Sql();
				rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
				string sMatchcode = rs.Fields["Matchcode"].sValue;
				// The matchcode is returned behind the $EntityAddresses$ prefix rather than as
				// plain text.
				return "$EntityAddresses$" + sMatchcode;
			} else
				return "";
		}

		clsRptHeader IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oRptHeader = new clsRptHeader();

			// Column order must follow the field order in grsGetRptBody; the aliased Entity fields
			// and RptGroupAddressID there have no column here.
			oRptHeader.gAddItem("60", "Nummer");
			// The address matchcode column exists only ungrouped, matching tdAddresses.Matchcode,
			// which only the ungrouped select list carries.
			if (sParams.gsGetXMLText("chkGroupAddresses").bIsNullOrEmpty())
				oRptHeader.gAddItem("140", "Adr.Kurzbezeichnung");
			// Pairs with the conMatchcode field the body adds under the same checkbox.
			if (sParams.gsGetXMLText("chkShowMatches").bIsNotNullOrEmpty())
				oRptHeader.gAddItem("140", "Anspr.Kurzbezeichnung");
			oRptHeader.gAddItem("20", "Anrede");
			oRptHeader.gAddItem("40", "Titel(k)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("70", "Titel", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Vorname");
			oRptHeader.gAddItem("*", "Nachname");
			oRptHeader.gAddItem("60", "Gruppe");

			oRptHeader.gAddItem("70", "Abteilung(k)");
			oRptHeader.gAddItem("120", "Abteilung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("70", "Beruf", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Telefon");
			oRptHeader.gAddItem("100", "Telefon 2", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Mobil", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Fax");
			oRptHeader.gAddItem("100", "E-Mail");
			oRptHeader.gAddItem("100", "Homepage", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Telefon (privat)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Mobil (privat)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Fax (privat)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			// The same DSGVO_Birthday permission check in grsGetRptBody adds BirthDate, so column
			// and field appear or vanish together.
			if (Permissions.gbCheckTaskPermission(oClientInfo, "DSGVO_Birthday", ""))
			{
				oRptHeader.gAddItem("80", "Geb.-Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			}
			oRptHeader.gAddItem("70", "Position(k)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("70", "Position", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("70", "Positionstext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("200", "Adr. Briefanrede", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("130", "Adr. Zu Händen", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("200", "Briefanrede", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("130", "Zu Händen", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("40", "Sprache", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Adr.Telefon", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Adr.Fax", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Adr.E-Mail", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Adr.Homepage", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Adr.Mobil", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Adr.Telefon (privat)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Adr.Telefon 2", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Adr.Autotelefon", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Abw. Straße", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("60", "Abw. PLZ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Abw. Ort", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Abw. Land", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Adr.Adressnummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			// These five address columns match the name, street, postal code, city and country
			// fields the body adds only when not grouped.
			if (sParams.gsGetXMLText("chkGroupAddresses").bIsNullOrEmpty()) {
				oRptHeader.gAddItem("100", "Adr.Name", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
				oRptHeader.gAddItem("100", "Adr.Straße", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
				oRptHeader.gAddItem("100", "Adr.PLZ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
				oRptHeader.gAddItem("100", "Adr.Ort", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
				oRptHeader.gAddItem("100", "Adr.Land", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			}

			// Both flag columns show the 'x' or empty text produced by the CASE expressions in the
			// body.
			oRptHeader.gAddItem("50", "Adr.Portal", PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "", 512);
			oRptHeader.gAddItem("50", "Hauptansprechpartner", PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "", 512);

			// Appends attribute columns keyed on tdContacts.ContactID and fills msAttrFields,
			// msAttrTable and msAttrGroupFields by reference for the later body query.
			ReportingTools.gAddAttributeColumns(oClientInfo, 1050, oRptHeader, true, "tdContacts.ContactID", ref msAttrFields, ref msAttrTable, ref msAttrGroupFields);

			// Translation runs after every column has been added, so the attribute columns are
			// translated as well.
			oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");

			return oRptHeader;
		}

		Recordset IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			Recordset rsData;
			string sFields, sTables, sClause, sRest, sPageSize;
			string sOrderBy = "";

			// The reporting page size is kept as text here and converted back with Convert.ToInt32
			// when the page is fetched.
			sPageSize = Convert.ToString(Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting));

			sRest = "";

			// Ungrouped rows start with contact id, number, address id and address matchcode.
			// Grouped rows start with the address id as RptGroupAddressID instead, and the address
			// matchcode goes only into sRest.
			if (sParams.gsGetXMLText("chkGroupAddresses").bIsNullOrEmpty())
			{
				sFields = " tdContacts.ContactID AS EntityContacts, tdContacts.ContactNumber,  tdContacts.AddressID AS EntityAddresses, tdAddresses.Matchcode, ";
				// When contact matchcodes are hidden, tdContacts.Matchcode is still put into sRest
				// though it is not selected.
				if (sParams.gsGetXMLText("chkShowMatches").bIsNotNullOrEmpty())
					sFields += "tdContacts.Matchcode as conMatchcode, ";
				else
					sRest += "tdContacts.Matchcode,";
				sFields += "tdContacts.AddrTitle, tdContacts.ContactTitle, tdContactTitles.ContactTitleDesc, tdContacts.FirstName, tdContacts.LastName, tdContacts.ContactGroup, tdContacts.Department, tdContactDepartments.ContactDepartmentDesc, tdContacts.Profession, tdContacts.PhoneNr, tdContacts.PhoneNr2, tdContacts.MobilePhone, tdContacts.FaxNr, tdContacts.EMail, tdContacts.Homepage, tdContacts.PhoneNrPrivate, tdContacts.MobilePhonePrivate, tdContacts.FaxNrPrivate ";
				if (Permissions.gbCheckTaskPermission(oClientInfo, "DSGVO_Birthday", ""))
				{
					sFields += ", tdContacts.BirthDate ";
				}

			}
			else
			{
				sFields = " tdAddresses.AddressID AS RptGroupAddressID,  tdContacts.ContactID AS EntityContacts, tdContacts.ContactNumber, ";
				if (sParams.gsGetXMLText("chkShowMatches").bIsNotNullOrEmpty())
					sFields += "tdContacts.Matchcode as conMatchcode, ";
				else
					sRest += "tdContacts.Matchcode,";
				sFields += "tdContacts.AddrTitle, tdContacts.ContactTitle, tdContactTitles.ContactTitleDesc, tdContacts.FirstName, tdContacts.LastName, tdContacts.ContactGroup, tdContacts.Department, tdContactDepartments.ContactDepartmentDesc,tdContacts.Profession, tdContacts.PhoneNr, tdContacts.PhoneNr2, tdContacts.MobilePhone, tdContacts.FaxNr, tdContacts.EMail, tdContacts.Homepage, tdContacts.PhoneNrPrivate, tdContacts.MobilePhonePrivate, tdContacts.FaxNrPrivate ";
				if (Permissions.gbCheckTaskPermission(oClientInfo, "DSGVO_Birthday", ""))
				{
					sFields += ", tdContacts.BirthDate ";
				}
				sRest += "tdAddresses.Matchcode,";
			}

			// Tail shared by both layouts; its order follows the header from Position(k) through
			// Adr.Adressnummer.
			sFields += ",tdContacts.Position, tdContactPositions.ContactPositionDesc, tdContacts.PositionText, tdAddresses.FormOfAddress, tdAddresses.ContactName,  tdContacts.FormOfAddress, tdContacts.ContactName, tdUserLanguages.LanguageDesc, tdAddresses.PhoneNr, tdAddresses.FaxNr, tdAddresses.EMail, tdAddresses.Homepage, tdAddresses.MobilePhone,tdAddresses.PhoneNrPrivate, tdAddresses.PhoneNr2, tdAddresses.CarPhone";
			// Alias cc is the contact's company country and ca further down is the address
			// country; both join tdCountries.
			sFields += ", tdContacts.CompanyStreet, tdContacts.CompanyPostalCode, tdContacts.CompanyCity, cc.CountryDesc, tdAddresses.AddressNumber ";
			if (sParams.gsGetXMLText("chkGroupAddresses").bIsNullOrEmpty())
				sFields += ",ISNULL(tdAddresses.Name1,'') + ' ' + ISNULL(tdAddresses.Name2,''),tdAddresses.Street,tdAddresses.PostalCode,tdAddresses.City,ca.CountryDesc";

			// A stored value of -1 counts as set and shows as 'x'; every other value, NULL
			// included, shows empty.
			sFields +=", CASE WHEN tdAddresses.CMSEntry=-1 THEN 'x' ELSE '' END AS Portal";
			sFields +=", CASE WHEN tdContacts.MainContact =-1 THEN 'x' ELSE '' END AS Hauptansprechpartner";

			// The INNER JOIN leaves out contacts without a matching address. tdCustomers and
			// tdContactUserSettings are joined because msGetClause filters on them.
			sTables = " tdContacts "
			  + " INNER JOIN tdAddresses ON tdContacts.AddressID = tdAddresses.AddressID "
			  + " LEFT JOIN tdCustomers ON tdAddresses.AddressID = tdCustomers.AddressID "
			  + " LEFT JOIN tdContactTitles ON tdContacts.ContactTitle=tdContactTitles.ContactTitleName "
			  + " LEFT JOIN tdContactPositions ON tdContacts.Position=tdContactPositions.ContactPositionName "
			  + " LEFT JOIN tdContactDepartments ON tdContacts.Department=tdContactDepartments.ContactDepartmentName "
			  + " LEFT JOIN tdContactUserSettings on tdContactUserSettings.ContactID = tdContacts.ContactID "
			  + " LEFT JOIN tdUserLanguages ON tdContacts.Language = tdUserLanguages.LanguageID "
			  + " LEFT JOIN tdCountries ca ON tdAddresses.Country=ca.CountryID "
			  + " LEFT JOIN tdCountries cc ON tdContacts.CompanyCountry=cc.CountryID ";

			// Attribute joins come from goGetRptHeader and stay empty if it was not called on this
			// instance.
			sTables += msAttrTable;

			// An unknown or empty cboOrder leaves sOrderBy empty; the option named Name1 sorts by
			// the contact's last name.
			switch (sParams.gsGetXMLText("cboOrder"))
			{
				case "AdrMatchcode":
					sOrderBy = "tdAddresses.Matchcode";
					break;
				case "ContactNumber":
					sOrderBy = "tdContacts.ContactNumber";
					break;
				case "ContactGroup":
					sOrderBy = "tdContacts.ContactGroup";
					break;
				case "Matchcode":
					sOrderBy = "tdContacts.Matchcode";
					break;
				case "Name1":
					sOrderBy = "tdContacts.LastName";
					break;
				case "Department":
					sOrderBy = "tdContacts.Department";
					break;
				case "ContactDepartmentDesc":
					sOrderBy = "tdContactDepartments.ContactDepartmentDesc";
					break;
				case "PhoneNr":
					sOrderBy = "tdContacts.PhoneNr";
					break;
				case "FaxNr":
					sOrderBy = "tdContacts.FaxNr";
					break;
			}

			// The same clause builder feeds glGetRptPageCount, so page count and page content use
			// one filter.
			sClause = msGetClause(oClientInfo, sParams);

			// sRest becomes the optional matchcode entries, then all fields, then attribute group
			// fields, with aliases stripped. For example, " tdContacts.ContactID AS
			// EntityContacts," becomes " tdContacts.ContactID,".
			sRest = sRest + sFields;
			sRest = sRest + msAttrGroupFields;
			// These replacements only match when an alias is followed directly by a comma, as
			// written in the field strings above.
			sRest = sRest.Replace(" AS EntityContacts,", ",");
			sRest = sRest.Replace(" AS EntityAddresses,", ",");
			sRest = sRest.Replace(" as conMatchcode,", ",");
			sRest = sRest.Replace(" AS RptGroupAddressID,", ",");
			// Portal and Hauptansprechpartner are followed by ", CASE" or end the text, so their
			// aliases are removed without a comma.
			sRest = sRest.Replace(" AS Portal", "");
			sRest = sRest.Replace(" AS Hauptansprechpartner", "");
			sFields = sFields + msAttrFields;
			// Returns only the requested page, sized from the reporting page-size setting.
			rsData = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, Convert.ToInt32(sPageSize), sFields, sTables, sClause, sRest, sOrderBy);
			return rsData;
		}

		clsRptFooter IRptInterface.goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			// The report has no footer, so null is returned.
			return null;
		}

		clsRptFooter IRptInterface.goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			// No group footer is produced, even when rows are grouped by address.
			return null;
		}
		int IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int lAnz, lPageSize;

			Recordset rsData;
			string sClause = "";
			// Counts distinct contact ids so that a contact joined to several settings or customer
			// rows counts once. Only the tables needed by msGetClause are joined.
			sClause += "SELECT Count( DISTINCT tdContacts.ContactID) AS Anzahl FROM (tdContacts INNER JOIN tdAddresses ON tdContacts.AddressID = tdAddresses.AddressID) LEFT JOIN tdCustomers ON tdAddresses.AddressID = tdCustomers.AddressID LEFT JOIN tdContactUserSettings on tdContactUserSettings.ContactID = tdContacts.ContactID";

			// An empty clause means no WHERE, so every contact with an address is counted.
			if (msGetClause(oClientInfo, sParams).bIsNotNullOrEmpty()) 
				sClause = sClause + " WHERE " + msGetClause(oClientInfo, sParams);
			
			rsData = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sClause);
			lAnz = rsData.Fields["Anzahl"].lValue;
			if (lAnz > 0)
			{
				lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
				// Rounds up. With 45 contacts and page size 20, (44 / 20) + 1 = 3 pages; with 40
				// contacts, (39 / 20) + 1 = 2.
				return (((lAnz - 1) / lPageSize) + 1);
			}
			else
				return 0;
		}

		/// <summary>
		/// Returns the AND-joined conditions without the WHERE keyword, or an empty string when no
		/// filter applies.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			string sClause = "";
			string sRelation;
			short lUse;
			string sDummy;
			bool bShowInactive = sParams.gsGetXMLText("chkShowInactive").bIsNotNullOrEmpty();

			bool myFavorite = sParams.gsGetXMLText("chkIsMyFavorite").bIsNotNullOrEmpty();
			// Each entry pairs an XML parameter name with a condition holding $1. The From and To
			// entries give an inclusive range on the address matchcode.
			sRelation = "txtMatchcodeFrom:tdAddresses.Matchcode>='$1';txtMatchcodeTo:tdAddresses.Matchcode<='$1'";
			sClause = sClause.gsClauseAnd(sParams.XBuildClauseFromXML(sRelation));

			// Same inclusive range pattern, applied to the address number.
			sRelation = "txtAddressFromExt:tdAddresses.AddressNumber>='$1';txtAddressToExt:tdAddresses.AddressNumber<='$1'";
			sClause = sClause.gsClauseAnd(sParams.XBuildClauseFromXML(sRelation));

			// Filters on the customer number from the LEFT JOIN, so when either bound is set,
			// addresses without a customer row fall out.
			sRelation = "txtCustomerFromExt:tdCustomers.CustomerNumber>='$1';txtCustomerToExt:tdCustomers.CustomerNumber<='$1'";
			sClause = sClause.gsClauseAnd(sParams.XBuildClauseFromXML(sRelation));

			sDummy = sParams.gsGetXMLText("cboContactGroup");
			// Each combo value is quoted with gs2Sql and compared for equality; an empty combo
			// adds no condition.
			if (sDummy.bIsNotNullOrEmpty()) sClause = sClause.gsClauseAnd("tdContacts.ContactGroup = " + sDummy.gs2Sql());

			sDummy = sParams.gsGetXMLText("cboDepartment");
			if (sDummy.bIsNotNullOrEmpty()) sClause = sClause.gsClauseAnd("tdContacts.Department = " + sDummy.gs2Sql());

			sDummy = sParams.gsGetXMLText("cboPosition");
			if (sDummy.bIsNotNullOrEmpty()) sClause = sClause.gsClauseAnd("tdContacts.Position = " + sDummy.gs2Sql());

			// Convert.ToInt16 throws on empty or non-numeric text; values other than 2 to 5 add no
			// condition.
			lUse = Convert.ToInt16(sParams.gsGetXMLText("cboUse"));
			switch (lUse)
			{
				case 1:
					// All
					break;
				case 2:
					// Customers
					sClause = sClause.gsClauseAnd("tdContacts.AddressID IN (SELECT AddressID FROM tdCustomers)");
					break;
				case 3:
					// Suppliers
					sClause = sClause.gsClauseAnd("tdContacts.AddressID IN (SELECT AddressID FROM tdSuppliers)");
					break;
				case 4:
					// Prospects
					sClause = sClause.gsClauseAnd("tdContacts.AddressID IN (SELECT AddressID FROM tdProspects)");
					break;
				case 5:
					// Representatives
					sClause = sClause.gsClauseAnd("tdContacts.AddressID IN (SELECT AddressID FROM tdRepresentatives)");
					break;

			}

			// The filter and attribute clauses from the parameters are added as they are, without
			// quoting.
			sClause = sClause.gsClauseAnd(sParams.gsGetXMLText("FilterClause"));
			sClause = sClause.gsClauseAnd(sParams.gsGetXMLText("AttributeClause"));

			// Unless inactive rows are requested, both the address and the contact must have
			// InActive=0.
			if (bShowInactive == false)
			{
				sClause = sClause.gsClauseAnd("tdAddresses.InActive=0");
				sClause = sClause.gsClauseAnd("tdContacts.InActive=0");
			}
			// Both conditions target the LEFT-joined settings table, so only contacts with a
			// favorite row for the current user remain.
			if (myFavorite)
			{
				string initials = oClientInfo.oClientProperties.sCurrentUser;
				sClause = sClause.gsClauseAnd("tdContactUserSettings.IsMyFavorite=-1");
				sClause = sClause.gsClauseAnd("tdContactUserSettings.UserInitials=" + initials.gs2Sql());
			}

			// The address permission clause is added last and only when it is not empty.
			var sPermission = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Addresses");
			if (sPermission.bIsNotNullOrEmpty()) sClause = sClause.gsClauseAnd(sPermission);
			
			return sClause;
		}
	}
};
