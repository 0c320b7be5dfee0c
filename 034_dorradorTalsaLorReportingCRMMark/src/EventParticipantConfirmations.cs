/*
 * Builds a signature-list report of event participants, one row per participant with address,
 * postal code, city, contact and an empty column for signing, grouped by event. The report host
 * talks to it only through the IRptInterface methods: page count, header, body pages, group header
 * text and group footer. msGetClause turns the XML parameters into one WHERE condition. The body
 * query, the page count and the per-event participant count all use that condition over the same
 * joins, so totals and page numbers agree with the rows listed.
 */
using System;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using RptEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using MainEnums = dorrador.Sys.Main.PublicEnums;
using DataEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Reporting.CRMMarketLists
{
	/// <summary>
	/// Members are explicit IRptInterface implementations, so they can only be called through an
	/// interface reference.
	/// </summary>
	public class EventParticipantConfirmations : IRptInterface
	{
		string IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			return Dictionary.gsTranslate(oClientInfo, "Unterschriftenliste");
		}


		string IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, RptEnums.wfEnumRptInfoStrings nInfoString)
		{
			string sInfoString = string.Empty;


			// Only the group header kind gets text; every other info-string kind returns an empty
			// string.
			if (nInfoString == RptEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
			{
				// Struktur Gruppenkopf: Veranstaltung
				string sRs = "SELECT CRMEventName,CRMEventDate,CRMEventDateTo,CRMEventManager FROM tdCRMEvents WHERE tdCRMEvents.CRMEventID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue"));
				// Reads the event named by RptGroupValue from the parameters, converted to an
				// integer with glCInt before it is put into the SQL.
				Recordset oRs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sRs);

				// When start and end date are equal only one date is shown, as "Name (date)";
				// otherwise the text reads "Name (start - end)".
				if(oRs.get_Fields("CRMEventDate").dtValue == oRs.get_Fields("CRMEventDateTo").dtValue)
					sInfoString = Dictionary.gsTranslate(oClientInfo, "Veranstaltung: ") + oRs.get_Fields("CRMEventName").sValue + " (" + oRs.get_Fields("CRMEventDate").dtValue +")";
				else
					sInfoString = Dictionary.gsTranslate(oClientInfo, "Veranstaltung: ") + oRs.get_Fields("CRMEventName").sValue + " (" + oRs.get_Fields("CRMEventDate").dtValue+ " - " + oRs.get_Fields("CRMEventDateTo").dtValue +")";

				// The marker prefix is added after translation, so it is not passed through the
				// dictionary.
				sInfoString = "$EntityCRMEvents$" + sInfoString;

				// The manager part, separated by "; ", is appended only when the manager field is
				// non-empty.
				if (oRs.get_Fields("CRMEventManager").sValue.Length > 0)
					sInfoString = sInfoString + "; " + Dictionary.gsTranslate(oClientInfo, "Leiter:")+ " " + oRs.get_Fields("CRMEventManager").sValue;
			}

			return sInfoString;
		}

		clsRptHeader IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oHeader = new clsRptHeader();
			// The header has five columns, matching the five visible body columns and the five
			// cells of the group footer; "*" is used as the width of the address column.
			oHeader.gAddItem("*", "Adresse", RptEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			oHeader.gAddItem("80", "PLZ", RptEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gAddItem("120", "Ort", RptEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gAddItem("200", "Ansprechpartner", RptEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			oHeader.gAddItem("200", "Unterschrift", RptEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			// Translates the column descriptions for the client.
			oHeader.gbTranslateDescriptions(oClientInfo, "", "*");
			return oHeader;
		}

		Recordset IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			Recordset oRs;


			// Uses the same reporting page size as glGetRptPageCount, so the page numbers
			// requested here match the page count reported.
			int lPageSize = Settings.glGetPageSize(oClientInfo, MainEnums.wfEnumPageSize.wfPageSizeReporting);

			// The ID columns are selected under the aliases EntityAddresses, EntityContacts and
			// RptGroupCRMEventID; '' AS Sign supplies the empty signature column.
			string sFields = " tdAddresses.AddressID as EntityAddresses,tdAddresses.Matchcode, tdAddresses.PostalCode, tdAddresses.City,tdContacts.ContactID as EntityContacts,tdContacts.Matchcode,tdCRMEvents.CRMEventID as RptGroupCRMEventID,'' AS Sign";
			// Participants are inner-joined to events and addresses, so a participant with no
			// matching event or address is left out. Contacts are left-joined, so rows without a
			// contact stay in with empty contact fields.
			string sTable = " tdCRMEventParticipants  " +
			    "INNER JOIN tdCRMEvents " +
			    "   on tdCRMEvents.CRMEventID = tdCRMEventParticipants.CRMEventID " +
			    "INNER JOIN tdAddresses " +
			    "   on tdAddresses.AddressID = tdCRMEventParticipants.CRMAddressID " +
			    "LEFT JOIN tdContacts " +
				"ON  tdContacts.AddressID = tdContacts.AddressID " +
			    "   and tdCRMEventParticipants.CRMContactID = tdContacts.ContactID ";
			string sClause = msGetClause(oClientInfo, sParams);
						
			// Sorting by event group and name first keeps each event's participants together,
			// which the per-event grouping needs; within an event, rows are ordered by address and
			// then contact matchcode.
			string sClauseOrderBy = "tdCRMEvents.CRMEventGroup,tdCRMEvents.CRMEventName,tdAddresses.Matchcode,tdContacts.Matchcode"; //nach Veranstaltung und Adress-Matchcode sortieren

			sClause = msGetClause(oClientInfo, sParams);

			// Returns only page lPage of lPageSize rows, not the whole result.
			oRs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTable, sClause, "", sClauseOrderBy, DataEnums.wfEnumDataSources.wfDataSourceClient);
		return oRs;
		}

		clsRptFooter IRptInterface.goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			 // This report has no overall footer, so null is returned.
			 clsRptFooter oFooter = null;

			return oFooter;
		}

		clsRptFooter IRptInterface.goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, Object vntGroupValue)
		{
			// Same joins as the body, so the footer count covers exactly the rows listed for the
			// event.
			string sTable = " tdCRMEventParticipants  " +
			    "INNER JOIN tdCRMEvents " +
			    "   on tdCRMEvents.CRMEventID = tdCRMEventParticipants.CRMEventID " +
			    "INNER JOIN tdAddresses " +
			    "   on tdAddresses.AddressID = tdCRMEventParticipants.CRMAddressID " +
			    "LEFT JOIN tdContacts " +
			    "ON  tdContacts.AddressID = tdContacts.AddressID " + 
			    "   and tdCRMEventParticipants.CRMContactID = tdContacts.ContactID ";
			string sClause = msGetClause(oClientInfo, sParams);
			// Narrows the shared filter to the one event in vntGroupValue, converted to an
			// integer.
			sClause = DataTools.gsClauseAnd(sClause,"tdCRMEvents.CRMEventID = " + DataTypeFunctions.glCInt(vntGroupValue));

			clsRptFooter oFooter = new clsRptFooter();
			// The first cell holds the translated participant count. The four empty cells fill the
			// remaining header columns, so the footer lines up with the five-column header.
			oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo,"Anzahl Teilnehmer") + ": " + DataMethods.glGetDBCount(oClientInfo,sTable, sClause, "*", DataEnums.wfEnumDataSources.wfDataSourceClient), RptEnums.wfEnumAligns.wfEnumAlignsLeft, "");
			oFooter.gAddItem("", RptEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oFooter.gAddItem("", RptEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oFooter.gAddItem("", RptEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oFooter.gAddItem("", RptEnums.wfEnumAligns.wfEnumAlignsRight, "");
			return oFooter;
		}


		int IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			// Same joins and filter as the body, so the row count matches what
			// grsGetDBRecordsetPage will page through.
			string sTable = " tdCRMEventParticipants  " +
			    "INNER JOIN tdCRMEvents " +
			    "   on tdCRMEvents.CRMEventID = tdCRMEventParticipants.CRMEventID " +
			    "INNER JOIN tdAddresses " +
			    "   on tdAddresses.AddressID = tdCRMEventParticipants.CRMAddressID " +
			    "LEFT JOIN tdContacts " +
				"ON  tdContacts.AddressID = tdContacts.AddressID " +
			    "   and tdCRMEventParticipants.CRMContactID = tdContacts.ContactID ";
			string sClause = msGetClause(oClientInfo, sParams);

			int lCount = DataMethods.glGetDBCount(oClientInfo,sTable, sClause,"*", DataEnums.wfEnumDataSources.wfDataSourceClient);

			// Ceiling division: 45 rows with page size 20 give 44 / 20 + 1 = 3 pages, and 40 rows
			// give 39 / 20 + 1 = 2. With no rows the result is 0 pages.
			if(lCount > 0)
				return (lCount - 1) / Settings.glGetPageSize(oClientInfo, MainEnums.wfEnumPageSize.wfPageSizeReporting) + 1;
			else
				return 0;
			}



		/// <summary>
		/// Each filter that is set is ANDed onto the condition through gsClauseAnd. When no filter
		/// is set the result is an empty string, which the callers pass on as the clause.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			string sClause = "";

			// CRMEventGroup

			string sCRMEventGroups = XmlFunctions.gsGetXMLText(sParams, "cboCRMEventGroups", "");
			// gsStr2Sql formats the parameter text as an SQL string literal before it is put into
			// the condition.
			if (sCRMEventGroups.bIsNotNullOrEmpty())
				sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventGroup = " + DataTools.gsStr2Sql(sCRMEventGroups));

			// Bereich CRMEventName

			string sCRMEventNameFrom = XmlFunctions.gsGetXMLText(sParams, "txtCRMEventNameFromExt");
			// The name bounds are inclusive, and each can be used alone.
			if (sCRMEventNameFrom.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventName >= " + DataTools.gsStr2Sql(sCRMEventNameFrom));

			string sCRMEventNameTo = XmlFunctions.gsGetXMLText(sParams, "txtCRMEventNameToExt");
			if (sCRMEventNameTo.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventName <= " + DataTools.gsStr2Sql(sCRMEventNameTo));

			string sCRMEventDate = XmlFunctions.gsGetXMLText(sParams, "txtCRMEventDate");
			string sCRMEventDateTo = XmlFunctions.gsGetXMLText(sParams, "txtCRMEventDateTo").Trim();
			// Only the end value is trimmed. At ten characters or fewer it is treated as a date
			// only, and " 23:59:59" is appended so events on that whole last day still match. A
			// longer value is taken as a full date-time as given.
			if ((sCRMEventDateTo.Length <= 10))
			{
				if ((sCRMEventDate.bIsNotNullOrEmpty()) && (sCRMEventDateTo.bIsNotNullOrEmpty()))
				{
					// Overlap test: the event starts no later than the end of the range and ends
					// no earlier than its start. Events that only partly fall inside the range are
					// therefore included.
					sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDate <= " + DataTools.gsDateTime2Sql(sCRMEventDateTo + " 23:59:59"));
					sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDateTo >= " + DataTools.gsDate2Sql(sCRMEventDate));
				}
				if ((sCRMEventDate.bIsNotNullOrEmpty()) && sCRMEventDateTo.bIsNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDateTo >= " + DataTools.gsDate2Sql(sCRMEventDate));
				if ((sCRMEventDate.bIsNullOrEmpty()) && sCRMEventDateTo.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDate <= " + DataTools.gsDateTime2Sql(sCRMEventDateTo + " 23:59:59"));
			}
			else
			{
				if ((sCRMEventDate.bIsNotNullOrEmpty()) && (sCRMEventDateTo.bIsNotNullOrEmpty()))
				{
					sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDate <= " + DataTools.gsDateTime2Sql(sCRMEventDateTo));
					sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDateTo >= " + DataTools.gsDate2Sql(sCRMEventDate));
				}
				if ((sCRMEventDate.bIsNotNullOrEmpty()) && sCRMEventDateTo.bIsNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDateTo >= " + DataTools.gsDate2Sql(sCRMEventDate));
				if ((sCRMEventDate.bIsNullOrEmpty()) && sCRMEventDateTo.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDate <= " + DataTools.gsDateTime2Sql(sCRMEventDateTo));
			}

			int lParticipated = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboParticipated", ""));
			// 1 keeps participants whose Participated flag is -1, and 2 keeps those with 0. 0, or
			// any other value, adds no condition.
			switch (lParticipated)
			{
				case 0:
				{
				}
				break;
				case 1:
				{
					sClause = DataTools.gsClauseAnd(sClause, "Participated = -1");
				}
				break;
				case 2:
				{
					sClause = DataTools.gsClauseAnd(sClause, "Participated = 0");
				}
				break;
			}

			int lContactsTypes = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboContactsTypes", ""));
			// Options 1, 2 and 3 each keep a participant only if at least one sales contact exists
			// for the same event and address whose type has the invitation, registration or
			// confirmation flag set to -1. That sales contact's partner must be the participant's
			// contact or null. 0, or any other value, adds no condition.
			switch (lContactsTypes)
			{
				case 0:
				{
				}
				break;
				case 1:
				{
					sClause = DataTools.gsClauseAnd(sClause, "(select count(*) from tdSalesContacts inner join tdSalesContactTypes on tdSalesContactTypes.TypeID = tdSalesContacts.ContactType Where CRMEventInvitation = -1 and tdSalesContactTypes.TypeID = tdSalesContacts.ContactType and CRMEvent = tdCRMEvents.CRMEventID and AddressID=CRMAddressID and (ContactPartner = CRMContactID or ContactPartner is null)) > 0");
				}
				break;
				case 2:
				{
					sClause = DataTools.gsClauseAnd(sClause, "(select count(*) from tdSalesContacts inner join tdSalesContactTypes on tdSalesContactTypes.TypeID = tdSalesContacts.ContactType Where CRMEventRegistration = -1 and tdSalesContactTypes.TypeID = tdSalesContacts.ContactType and CRMEvent = tdCRMEvents.CRMEventID and AddressID=CRMAddressID and (ContactPartner = CRMContactID or ContactPartner is null)) > 0");
				}
				break;
				case 3:
				{
					sClause = DataTools.gsClauseAnd(sClause, "(select count(*) from tdSalesContacts inner join tdSalesContactTypes on tdSalesContactTypes.TypeID = tdSalesContacts.ContactType Where CRMEventConfirmation = -1 and tdSalesContactTypes.TypeID = tdSalesContacts.ContactType and CRMEvent = tdCRMEvents.CRMEventID and AddressID=CRMAddressID and (ContactPartner = CRMContactID or ContactPartner is null)) > 0");
				}
				break;
			}
			return sClause;
		}
	}	
}
