/*
 * Builds a paged participant list for CRM events, grouped by event, through the IRptInterface
 * methods. The body, the page count and the group footer all use the same join of participants,
 * events, addresses and contacts, and all take their WHERE text from msGetClause, so a filter
 * change there changes the rows and both counts together. Body rows carry the event ID in the
 * RptGroupCRMEventID column, and the group header reads RptGroupValue as an event ID to show that
 * event's name and dates. In the body, the stored -1/0 participation flag is replaced with
 * translated yes/no text before the recordset is returned.
 */
using System;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.CRMMarketLists
{
	public class EventParticipants: IRptInterface
	{
		string IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			// The caption text is passed through the client's translation dictionary, so the shown
			// title depends on the client's language.
			var result = Dictionary.gsTranslate(oClientInfo, "Teilnehmerliste");
			return result;
		}

		string IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			// Only the group header info string has content; every other info string kind gets an
			// empty string.
			if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
			{
				Recordset rs;
				// RptGroupValue goes through glCInt before it is concatenated, so only an integer
				// reaches the statement text.
				string sStmt1 = "SELECT CRMEventName, CRMEventDate, CRMEventDateTo FROM tdCRMEvents "
					+ "WHERE tdCRMEvents.CRMEventID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue")).ToString();
				// The fields are read at the recordset's current position, which is the first row
				// returned for that event ID.
				rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sStmt1);
				string sCaption;
				// When the start and end dates are equal, only one date is shown in parentheses;
				// otherwise the caption shows "start - end".
				if(rs.get_Fields("CRMEventDate").dtValue == rs.get_Fields("CRMEventDateTo").dtValue)
					sCaption = Dictionary.gsTranslate(oClientInfo, "Veranstaltung: ") + rs.get_Fields("CRMEventName").sValue + " ("+rs.get_Fields("CRMEventDate").dtValue+")";
				else
					sCaption = Dictionary.gsTranslate(oClientInfo, "Veranstaltung: ") + rs.get_Fields("CRMEventName").sValue + " ("+rs.get_Fields("CRMEventDate").dtValue+" - "+rs.get_Fields("CRMEventDateTo").dtValue+")";
				// The $EntityCRMEvents$ marker goes in front of the finished caption, the same way
				// GroupsAddrsList prefixes its group header with $EntityMarketingGroups$.
				sCaption = "$EntityCRMEvents$" + sCaption;
				return sCaption;
			}
			else
				return "";
		}

		clsRptHeader IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			// The nine header entries line up, in order, with the nine body columns not aliased
			// Entity… or RptGroup…: address matchcode, the four dates, contact matchcode, phone,
			// participated and marketing attribute. "*" gives the first column the width the fixed
			// columns leave over.
			var clsHeader = new clsRptHeader();
			clsHeader.gAddItem("*", "Adresse", 0, "", 0);
			clsHeader.gAddItem("60", "Einladung", 0, "", 0);
			clsHeader.gAddItem("60", "Anmeldung", 0, "", 0);
			clsHeader.gAddItem("60", "Bestätigung", 0, "", 0);
			clsHeader.gAddItem("60", "Absage", 0, "", 0);
			clsHeader.gAddItem("200", "Ansprechpartner", 0, "", 0);
			clsHeader.gAddItem("120", "Telefon", 0, "", 512);
			clsHeader.gAddItem("20", "Tg.", 0, "", 0);
			clsHeader.gAddItem("60", "Marketingkz.", 0, "", 512);
			// The German column titles are keys that are translated here in one call, after all
			// entries have been added.
			clsHeader.gbTranslateDescriptions(oClientInfo, "", "*");
			return clsHeader;
		}

		Recordset IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			Recordset rs;
			//get page size
			string sPageSize = Convert.ToString(Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting));
			string sStmt1, sStmt2, sStmt3, sStmt4;
			// Each of the four subqueries takes the earliest ContactDate (TOP 1 ordered by date)
			// of a sales contact for this event and address whose type has the invitation,
			// registration, confirmation or cancel flag set to -1. The contact must belong to the
			// participant's contact person or have no ContactPartner. The phone falls back from
			// mobile to contact phone to address phone. Participated is cast to nVarChar(10) so
			// the loop below can write text into it.
			sStmt1 = " tdAddresses.AddressID AS EntityAddresses,tdAddresses.Matchcode,(SELECT TOP 1 ContactDate FROM tdSalesContacts INNER JOIN tdSalesContactTypes ON tdSalesContactTypes.TypeID = tdSalesContacts.ContactType WHERE CRMEventInvitation = -1 AND tdSalesContactTypes.TypeID = tdSalesContacts.ContactType AND CRMEvent = tdCRMEvents.CRMEventID AND AddressID=CRMAddressID AND (ContactPartner = CRMContactID or ContactPartner is null) ORDER BY ContactDate) AS DateInvitation,(SELECT TOP 1 ContactDate FROM tdSalesContacts INNER JOIN tdSalesContactTypes ON tdSalesContactTypes.TypeID = tdSalesContacts.ContactType WHERE CRMEventRegistration = -1 AND tdSalesContactTypes.TypeID = tdSalesContacts.ContactType AND CRMEvent = tdCRMEvents.CRMEventID AND AddressID=CRMAddressID AND (ContactPartner = CRMContactID or ContactPartner is null) ORDER BY ContactDate) AS DateRegister,(SELECT TOP 1 ContactDate FROM tdSalesContacts INNER JOIN tdSalesContactTypes ON tdSalesContactTypes.TypeID = tdSalesContacts.ContactType WHERE CRMEventConfirmation = -1 AND tdSalesContactTypes.TypeID = tdSalesContacts.ContactType AND CRMEvent = tdCRMEvents.CRMEventID AND AddressID=CRMAddressID AND (ContactPartner = CRMContactID or ContactPartner is null) ORDER BY ContactDate) AS DateConfirm,(SELECT TOP 1 ContactDate FROM tdSalesContacts INNER JOIN tdSalesContactTypes ON tdSalesContactTypes.TypeID = tdSalesContacts.ContactType WHERE CRMEventCancel = -1 AND tdSalesContactTypes.TypeID = tdSalesContacts.ContactType AND CRMEvent = tdCRMEvents.CRMEventID AND AddressID=CRMAddressID AND (ContactPartner = CRMContactID or ContactPartner is null) ORDER BY ContactDate) AS DateCancel,tdContacts.ContactID AS EntityContacts,tdContacts.Matchcode, ISNULL(tdContacts.MobilePhone, ISNULL(tdContacts.PhoneNr, tdAddresses.PhoneNr)),tdCRMEvents.CRMEventID AS RptGroupCRMEventID,CAST(Participated AS nVarChar(10)) AS Participated,ma.AttributeDesc";
			// The LEFT JOINs keep participants who have no contact person or no matching marketing
			// attribute; the INNER JOINs drop participants whose event or address row is missing.
			sStmt2 = " tdCRMEventParticipants " +
				" INNER JOIN tdCRMEvents ON tdCRMEvents.CRMEventID = tdCRMEventParticipants.CRMEventID " +
				" INNER JOIN tdAddresses ON tdAddresses.AddressID = tdCRMEventParticipants.CRMAddressID " +
				" LEFT JOIN tdContacts ON tdContacts.AddressID = tdContacts.AddressID AND tdCRMEventParticipants.CRMContactID = tdContacts.ContactID " +
				" LEFT JOIN tdMarketingAttributes ma ON tdAddresses.MarketingAttribute=ma.AttributeName";
			sStmt3 = msGetClause(oClientInfo, sParams);
			// Sorting by event group and event name before the matchcodes keeps each event's rows
			// next to each other, as long as a name and group pair belongs to one event.
			sStmt4 = "tdCRMEvents.CRMEventGroup,tdCRMEvents.CRMEventName,tdAddresses.Matchcode,tdContacts.Matchcode";
			sStmt3 = msGetClause(oClientInfo, sParams);
			//get recordset	
			rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, Convert.ToInt32(sPageSize), sStmt1, sStmt2, sStmt3, "", sStmt4,
				dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// Only the rows of this page are rewritten. After the loop the recordset is positioned
			// past its last row when it is returned.
			while(!rs.EOF)
			{
				// A value of -1 becomes the translated "Ja", and any other value, including 0,
				// becomes "Nein".
				if(rs.get_Item("Participated").lValue==-1)
					rs.get_Item("Participated").Value = Dictionary.gsTranslate(oClientInfo, "Ja");
				else
					rs.get_Item("Participated").Value = Dictionary.gsTranslate(oClientInfo, "Nein");
				rs.MoveNext();
			}
			return rs;
		}

		clsRptFooter IRptInterface.goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			// This report has no overall footer.
			return null;
		}

		clsRptFooter IRptInterface.goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			clsRptFooter clsFooter = new clsRptFooter();
			//get recordcount
			string sStmt1 = " tdCRMEventParticipants " +
				" INNER JOIN tdCRMEvents  " +
				"   ON tdCRMEvents.CRMEventID = tdCRMEventParticipants.CRMEventID " +
				" INNER JOIN tdAddresses  " +
				"   ON tdAddresses.AddressID = tdCRMEventParticipants.CRMAddressID " +
				" LEFT JOIN tdContacts ON  " +
				" tdContacts.AddressID = tdContacts.AddressID  " +
				" AND tdCRMEventParticipants.CRMContactID = tdContacts.ContactID ";
			string sClause = msGetClause(oClientInfo, sParams);
			// The group value is added as an event ID condition on top of the shared filter, so
			// the count covers the same rows the body shows for that event. For example, 12
			// matching rows give the text "12" followed by the translated "Teilnehmer".
			sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventID = " + DataTypeFunctions.gsCStr(vntGroupValue));
			string sCount = Convert.ToString(DataMethods.glGetDBCount(oClientInfo, sStmt1, sClause, "*", 
				dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
			sCount = sCount + " " + Dictionary.gsTranslate(oClientInfo, "Teilnehmer");
			// There are eight footer cells. The translated "Anzahl" label sits right-aligned in
			// the fifth cell and the count left-aligned in the sixth, so the two meet in the
			// middle; the other cells stay empty.
			clsFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			clsFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			clsFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			clsFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			clsFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Anzahl"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			clsFooter.gAddItem(sCount, PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
			clsFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			clsFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			return clsFooter;
		}

		int IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int nCount, lPageSize;
			string sStmt1 = " tdCRMEventParticipants " +
				" INNER JOIN tdCRMEvents  " +
				"   ON tdCRMEvents.CRMEventID = tdCRMEventParticipants.CRMEventID " +
				" INNER JOIN tdAddresses  " +
				"   ON tdAddresses.AddressID = tdCRMEventParticipants.CRMAddressID " +
				" LEFT JOIN tdContacts ON  " +
				" tdContacts.AddressID = tdContacts.AddressID  " +
				" AND tdCRMEventParticipants.CRMContactID = tdContacts.ContactID ";
			string sClause = msGetClause(oClientInfo, sParams);
			// The count uses the same FROM text and filter as the body, so the page count matches
			// the rows the body pages through.
			nCount = DataMethods.glGetDBCount(oClientInfo, sStmt1, sClause, "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if(nCount > 0)
			{
				lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
				// This is integer ceiling division. With a page size of 50, 100 rows give 99/50+1
				// = 2 pages and 101 rows give 100/50+1 = 3. Zero rows skip the division and return
				// 0.
				return (nCount - 1) / lPageSize + 1;
			}
			else
				return 0;
		}

		/// <summary>
		/// Each filter that is set is joined with AND through gsClauseAnd. When no parameter is
		/// set, the result is an empty string.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			string sClause = "";
			//Event-Group
			string strEvtGrp = XmlFunctions.gsGetXMLText(sParams, "cboCRMEventGroups");
			// Text values are quoted through gsStr2Sql before they go into the clause.
			if (strEvtGrp.bIsNotNullOrEmpty())
				sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventGroup = " + DataTools.gsStr2Sql(strEvtGrp));

			//Event from
			string strFromEvtName = XmlFunctions.gsGetXMLText(sParams, "txtCRMEventNameFromExt");
			// The name range includes both ends and compares text, so "from" and "to" select
			// events alphabetically by name.
			if (strFromEvtName.bIsNotNullOrEmpty())
				sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventName >= " + DataTools.gsStr2Sql(strFromEvtName));

			//Event to
			string strToEvtName = XmlFunctions.gsGetXMLText(sParams, "txtCRMEventNameToExt");
			if (strToEvtName.bIsNotNullOrEmpty())
				sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventName <= " + DataTools.gsStr2Sql(strToEvtName));

			//Event date
			string strEvtDate = XmlFunctions.gsGetXMLText(sParams, "txtCRMEventDate");
			string strEvtDateTo = StringFunctions.Trim(XmlFunctions.gsGetXMLText(sParams, "txtCRMEventDateTo"));
			// An end date of at most 10 characters is taken as a date only, and " 23:59:59" is
			// added so the whole last day counts. A longer value is used as it is, with the time
			// it already holds.
			if (!(StringFunctions.Len(strEvtDateTo) > 10))
			{
				// An event is kept when it starts on or before the end bound and ends on or after
				// the start bound, which means it overlaps the requested period even if it only
				// partly falls inside it.
				if (strEvtDate.bIsNotNullOrEmpty() && strEvtDateTo.bIsNotNullOrEmpty())
				{
					sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDate <= " + DataTools.gsDateTime2Sql(strEvtDateTo + " 23:59:59"));
					sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDateTo >= " + DataTools.gsDate2Sql(strEvtDate));
				}
				// With only a start date, the only condition is that the event ends on or after
				// it.
				if (strEvtDate.bIsNotNullOrEmpty() && strEvtDateTo.bIsNullOrEmpty())
					sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDateTo >= " + DataTools.gsDate2Sql(strEvtDate));
				// With only an end date, the only condition is that the event starts on or before
				// it.
				if (strEvtDate.bIsNullOrEmpty() && strEvtDateTo.bIsNotNullOrEmpty())
					sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDate <= " + DataTools.gsDateTime2Sql(strEvtDateTo + " 23:59:59"));
			}
			else
			{	//EventDateTo eingegeben
				if (strEvtDate.bIsNotNullOrEmpty() && strEvtDateTo.bIsNotNullOrEmpty())
				{
					sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDate <= " + DataTools.gsDateTime2Sql(strEvtDateTo));
					sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDateTo >= " + DataTools.gsDate2Sql(strEvtDate));
				}
				if (strEvtDate.bIsNotNullOrEmpty() && strEvtDateTo.bIsNullOrEmpty())
					sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDateTo >= " + DataTools.gsDate2Sql(strEvtDate));
				if (strEvtDate.bIsNullOrEmpty() && strEvtDateTo.bIsNotNullOrEmpty())
					sClause = DataTools.gsClauseAnd(sClause, "tdCRMEvents.CRMEventDate <= " + DataTools.gsDateTime2Sql(strEvtDateTo));
			}

			//address
			string strAddressID = XmlFunctions.gsGetXMLText(sParams, "txtAddressID");
			// The address ID goes through glCInt, so only a number is placed in the clause.
			if (strAddressID.bIsNotNullOrEmpty())
				sClause = DataTools.gsClauseAnd(sClause, "tdCRMEventParticipants.CRMAddressID=" + DataTypeFunctions.glCInt(strAddressID).ToString());

			//participated
			int intParti = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboParticipated"));
			// cboParticipated 1 keeps flag -1 and 2 keeps flag 0; 0 and any other value add no
			// condition.
			switch(intParti)
			{
				case 0://All
					break;
				case 1://Yes
					sClause = DataTools.gsClauseAnd(sClause, "Participated = -1");
					break;
				case 2://No
					sClause = DataTools.gsClauseAnd(sClause, "Participated = 0");
					break;
			}

			//Contact type
			int intContactType = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboContactsTypes"));
			// Each case requires at least one sales contact of the flagged type, matched the same
			// way as the body's date subqueries. For example, choosing 1 keeps only rows whose
			// invitation date column is filled.
			switch (intContactType)
			{
				case 0://All
					break;
				case 1://Invitation
					sClause = DataTools.gsClauseAnd(sClause, "(SELECT COUNT(*) FROM tdSalesContacts INNER JOIN tdSalesContactTypes ON tdSalesContactTypes.TypeID = tdSalesContacts.ContactType WHERE CRMEventInvitation = -1 AND tdSalesContactTypes.TypeID = tdSalesContacts.ContactType AND CRMEvent = tdCRMEvents.CRMEventID AND AddressID=CRMAddressID AND (ContactPartner = CRMContactID OR ContactPartner IS Null)) > 0");
					break;
				case 2://Register
					sClause = DataTools.gsClauseAnd(sClause, "(SELECT COUNT(*) FROM tdSalesContacts INNER JOIN tdSalesContactTypes ON tdSalesContactTypes.TypeID = tdSalesContacts.ContactType WHERE CRMEventRegistration = -1 AND tdSalesContactTypes.TypeID = tdSalesContacts.ContactType AND CRMEvent = tdCRMEvents.CRMEventID AND AddressID=CRMAddressID AND (ContactPartner = CRMContactID OR ContactPartner IS Null)) > 0");
					break;
				case 3://Confirm
					sClause = DataTools.gsClauseAnd(sClause, "(SELECT COUNT(*) FROM tdSalesContacts INNER JOIN tdSalesContactTypes ON tdSalesContactTypes.TypeID = tdSalesContacts.ContactType WHERE CRMEventConfirmation = -1 AND tdSalesContactTypes.TypeID = tdSalesContacts.ContactType AND CRMEvent = tdCRMEvents.CRMEventID AND AddressID=CRMAddressID AND (ContactPartner = CRMContactID OR ContactPartner IS Null)) > 0");
					break;
				case 4://Cancel
					sClause = DataTools.gsClauseAnd(sClause, "(SELECT COUNT(*) FROM tdSalesContacts INNER JOIN tdSalesContactTypes ON tdSalesContactTypes.TypeID = tdSalesContacts.ContactType WHERE CRMEventCancel = -1 AND tdSalesContactTypes.TypeID = tdSalesContacts.ContactType AND CRMEvent = tdCRMEvents.CRMEventID AND AddressID=CRMAddressID AND (ContactPartner = CRMContactID OR ContactPartner IS Null)) > 0");
					break;
			}

			return sClause;
		}
	}
}
