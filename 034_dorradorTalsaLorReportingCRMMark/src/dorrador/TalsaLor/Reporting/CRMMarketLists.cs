/*
 * Two paged reports that plug into the reporting framework through IRptInterface.
 * ContactParticipatedEvents lists the events that one contact, or every contact of an address,
 * signed up for or attended, filtered by participation state, date range and event group.
 * AddressSourceQuality returns one row per address source with counts of addresses, prospects and
 * customers and three percentages between them. In both classes glGetRptPageCount reads the XML
 * parameters into fields and sets the page size, and the header, body, caption and info methods
 * read those fields, so the page count must be computed first on the same instance.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Reporting
{
	namespace CRMMarketLists
	{
        #region "ContactParticipatedEvents"
        /// <summary>
        /// Builds an event list for a participant. A contact ID selects contact mode, and a blank
        /// contact ID selects address mode, which adds a contact-name column. The participation
        /// state 1 removes the state filter and adds a status column instead.
        /// </summary>
        public class ContactParticipatedEvents : IRptInterface
        {
            /// <summary>
            /// Participant address ID from txtAddressID; it filters the rows only in address mode,
            /// but the info string asks for it in both modes.
            /// </summary>
            private string msAddressID = string.Empty;
            private string msContactID = string.Empty;
            /// <summary>
            /// Event date bounds; a bound that DataTypeFunctions.gbDate rejects is left out of the
            /// WHERE clause.
            /// </summary>
            private DateTime mdtFromDate;
            private DateTime mdtToDate;
            /// <summary>
            /// Event group name matched against e.CRMEventGroup; an empty value applies no group
            /// filter.
            /// </summary>
            private string msEventGroup = string.Empty;
            /// <summary>
            /// Raw text of cboParticipateState. It must convert to an integer, or Convert.ToInt32
            /// throws in the header, body and clause builders; 1 means any state, and other values
            /// are compared with p.Participated.
            /// </summary>
            private string msParticipateState;
            /// <summary>
            /// True when no contact ID was given; this switches the clause, the selected fields,
            /// the header and the caption to address mode.
            /// </summary>
            private bool mbAllContactsOfCompany;
            /// <summary>
            /// Rows per page, set only in glGetRptPageCount and reused by grsGetRptBody.
            /// </summary>
            private int mlPageSize;
            //-----------------------------------------------------------------------------
            public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
            {
                // Parsing must come before the count, because msGetClause reads the fields that
                // GetUserInput fills.
                GetUserInput(oClientInfo, sParams);
                mlPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                int lCount = DataMethods.glGetDBCount(oClientInfo, msGetTables(oClientInfo), msGetClause(oClientInfo), "*");
                // Ceiling division without floating point: 45 rows at 20 per page give (44 / 20) +
                // 1 = 3 pages, 40 rows give (39 / 20) + 1 = 2, and 0 rows give 0 pages.
                if (lCount > 0) return ((lCount - 1) / mlPageSize) + 1; else return 0;
            }
            //-----------------------------------------------------------------------------
            public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
            {
                return null;
            }
            //-----------------------------------------------------------------------------
            public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
            {
                return null;
            }
            //-----------------------------------------------------------------------------
            public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
            {
                clsRptHeader oRptHeader = new clsRptHeader();

                // Header columns must line up with the visible columns selected in grsGetRptBody,
                // so this one exists only in address mode, where the body builds FullName.
                if (mbAllContactsOfCompany == true)
                    oRptHeader.gAddItem("100", "Ansprechpartner", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

                oRptHeader.gAddItem("100", "Veranstaltung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oRptHeader.gAddItem("100", "Veranstaltungsgruppe", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oRptHeader.gAddItem("100", "Veranstaltungsort", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oRptHeader.gAddItem("100", "Datum von", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "", 32);
                oRptHeader.gAddItem("100", "Datum bis", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "", 32);

                // Matches the CASE column that grsGetRptBody appends when the state is 1; both
                // checks must stay in step or headers and data shift.
                if (Convert.ToInt32(msParticipateState) == 1)
                    oRptHeader.gAddItem("100", "Teilnahmestatus", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

                oRptHeader.gbTranslateDescriptions(oClientInfo);

                return oRptHeader;
            }
            //-----------------------------------------------------------------------------
            public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
            {
                Recordset oClassReturn = null;
                string sFields;

                // In address mode the two name columns are fetched under separate aliases, and
                // FullName is selected as an empty literal that the loop below fills in.
                if (mbAllContactsOfCompany == true)
                    sFields = "c.FirstName as hiddenFirstName, c.LastName as hiddenLastName, '' as FullName, e.CRMEventName, eg.CRMEventGroupDesc, e.CRMEventCity, e.CRMEventDate, e.CRMEventDateTo ";
                else
                    sFields = "e.CRMEventName, eg.CRMEventGroupDesc, e.CRMEventCity, e.CRMEventDate, e.CRMEventDateTo ";

                // Participated 0 shows as registered and -1 as attended; any other value yields
                // NULL from the CASE.
                if (Convert.ToInt32(msParticipateState) == 1)
                    sFields += ",CASE p.Participated WHEN 0 THEN 'Angemeldet' WHEN -1 THEN 'Teilgenommen' END ";

                string sTables = msGetTables(oClientInfo);
                string sClause = msGetClause(oClientInfo);

                // Fetches only page lPage using the page size stored by glGetRptPageCount, ordered
                // by event start date.
                oClassReturn = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, mlPageSize, sFields, sTables, sClause, "", "e.CRMEventDate");

                if (mbAllContactsOfCompany == true)
                {
                    // Writes first name, a space and last name into FullName for each row of the
                    // page. The loop leaves the recordset at EOF before it is returned.
                    while(!oClassReturn.EOF)
                    {
                        oClassReturn.get_Item("FullName").Value = oClassReturn.get_Item("hiddenFirstName").sValue + " " + oClassReturn.get_Item("hiddenLastName").sValue;
                        oClassReturn.MoveNext();
                    }
                }

                return oClassReturn;
            }
            //-----------------------------------------------------------------------------
            public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
            {
                string sClassReturn = string.Empty;

                // The title is translated first, and a participant suffix is appended only when
                // the lookup below finds a row.
                sClassReturn = Dictionary.gsTranslate(oClientInfo, "Veranstaltungliste");

                if (mbAllContactsOfCompany == true)
                {
                    // Address mode names the report after the address Matchcode; the ID goes
                    // through DataTools.gsStr2Sql before it is concatenated into the query.
                    string sSQL = "SELECT [Matchcode] FROM tdAddresses WHERE AddressID=" + DataTools.gsStr2Sql(msAddressID);
                    Recordset oRecordset = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
                    if (oRecordset.RecordCount > 0)
                        sClassReturn += " " + Dictionary.gsTranslate(oClientInfo, string.Format("für Teilnehmeradresse {0}", oRecordset.get_Item(0).sValue));
                }
                else
                {
                    // Contact mode looks up the contact's first and last name, read below by
                    // position as item 0 and item 1.
                    string sSQL = "SELECT FirstName, LastName FROM tdContacts WHERE ContactID=" + DataTools.gsStr2Sql(msContactID);
                    Recordset oRecordset = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
                    if (oRecordset.RecordCount > 0)
                        sClassReturn += " " + Dictionary.gsTranslate(oClientInfo, string.Format("für Ansprechpartner {0} {1}", oRecordset.get_Item(0).sValue, oRecordset.get_Item(1).sValue));
                }

                return sClassReturn;
            }
            //-----------------------------------------------------------------------------
            public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
            {
                string sClassReturn = string.Empty;

                // An end date before the start date counts as invalid only when the end date
                // passes gbDate.
                if (mdtToDate < mdtFromDate && DataTypeFunctions.gbDate(mdtToDate))
                    sClassReturn = Dictionary.gsTranslate(oClientInfo, "Der Veranstaltungszeitraum ist ungültig");

                // Appended with a leading <br>, so when the date range is valid the text starts
                // with the break.
                if (msAddressID == string.Empty)
                    sClassReturn = sClassReturn + "<br>" + Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine gültige Teilnehmeradresse an");

                // The generic no-records message is used only when neither check above produced
                // text.
                if (sClassReturn == string.Empty)
                    sClassReturn = Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden");

                return sClassReturn;
            }
            //-----------------------------------------------------------------------------
            private void GetUserInput(ClientInfo oClientInfo, string sParams)
            {
                // All values default to an empty string when the XML element is missing.
                msAddressID = XmlFunctions.gsGetXMLText(sParams, "txtAddressID", "");
                msContactID = XmlFunctions.gsGetXMLText(sParams, "txtContactID", "");
                msEventGroup = XmlFunctions.gsGetXMLText(sParams, "txtEventGroup", "");
                msParticipateState = XmlFunctions.gsGetXMLText(sParams, "cboParticipateState", "");

                // An empty contact ID selects address mode. A contact ID switches the clause to
                // that contact even if an address ID is also present.
                if (msContactID == string.Empty)
                    mbAllContactsOfCompany = true;
                else
                    mbAllContactsOfCompany = false;

                // Dates are converted unconditionally; msGetClause later decides through gbDate
                // whether each one is usable.
                mdtFromDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtCRMEventDateFrom", ""));
                mdtToDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtCRMEventDateTo", ""));
            }
            //---------------------------------------------------------------------------
            private string msGetClause(ClientInfo oClientInfo)
            {
                string sClassReturn = string.Empty;

                // The participant filter is on the address or on the contact, depending on the
                // mode chosen in GetUserInput.
                if (mbAllContactsOfCompany == true)
                    sClassReturn = "p.CRMAddressID=" + DataTools.gsStr2Sql(msAddressID);
                else
                    sClassReturn = "p.CRMContactID=" + DataTools.gsStr2Sql(msContactID);

                // Any state other than 1 is compared literally with p.Participated; for example 0
                // keeps only the rows that the CASE in the body would label as registered.
                if (Convert.ToInt32(msParticipateState) != 1)
                    sClassReturn = DataTools.gsClauseAnd(sClassReturn, "p.Participated=" + DataTools.gsStr2Sql(msParticipateState));

                if (DataTypeFunctions.gbDate(mdtFromDate))
                    sClassReturn = DataTools.gsClauseAnd(sClassReturn, "e.CRMEventDate>=" + DataTools.gsDate2Sql(mdtFromDate));

                if (DataTypeFunctions.gbDate(mdtToDate))
                {
                    // The end bound is exclusive and moved one day forward, so events on the end
                    // day itself are kept: a "to" of day D becomes e.CRMEventDate < D+1, which
                    // includes D at any time of day.
                    DateTime dtToDate = mdtToDate.AddDays(1);
                    sClassReturn = DataTools.gsClauseAnd(sClassReturn, "e.CRMEventDate<" + DataTools.gsDate2Sql(dtToDate));
                }

                // Clauses are chained with DataTools.gsClauseAnd, so each optional filter adds a
                // condition to the one before it.
                if (msEventGroup != string.Empty)
                    sClassReturn = DataTools.gsClauseAnd(sClassReturn, "e.CRMEventGroup=" + DataTools.gsStr2Sql(msEventGroup));

                return sClassReturn;
            }
            //-----------------------------------------------------------------------------
            private string msGetTables(ClientInfo oClientInfo)
            {
                // Participants inner join events, so only participant rows with a matching event
                // are counted. Groups and contacts are joined through full outer joins, and the
                // same table string serves both the count and the page query.
                return "tdCRMEventParticipants p INNER JOIN tdCRMEvents e ON p.CRMEventID=e.CRMEventID " +
                       "FULL OUTER JOIN tdCRMEventGroups eg ON e.CRMEventGroup=eg.CRMEventGroupName " +
                       "FULL OUTER JOIN tdContacts c ON p.CRMContactID=c.ContactID ";
            }
        }
        #endregion
        #region "AddressSourceQuality"
        /// <summary>
        /// Summarises address sources: for each row of tdAddressSources it counts matching
        /// addresses, prospects and customers within optional creation-date ranges, then fills in
        /// three percentages in code.
        /// </summary>
        public class AddressSourceQuality : IRptInterface
        {
            /// <summary>
            /// Each pair bounds the CreationDate of one table only: addresses, prospects or
            /// customers. A pair is set only when its input parses as a date.
            /// </summary>
            private DateTime mdtAddressCreationDateFrom;
            private DateTime mdtAddressCreationDateTo;
            private DateTime mdtProspectCreationDateFrom;
            private DateTime mdtProspectCreationDateTo;
            private DateTime mdtCustomerCreationDateFrom;
            private DateTime mdtCustomerCreationDateTo;
            private int mlPageSize;

            /// <summary>
            /// Chooses which table alias and which date pair msGetClause filters on.
            /// </summary>
            private enum wfEnumClauseType : int
            {
                wfClauseTypeAddresses = 0, wfClauseTypeProspects, wfClauseTypeCustomers
            }

            public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
            {
                GetUserInput(oClientInfo, sParams);
                mlPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Counts rows of tdAddressSources with no clause, which matches the body query
                // returning exactly one row per source.
                int lCount = DataMethods.glGetDBCount(oClientInfo, msGetTables(oClientInfo), "", "*");
                if(lCount > 0) return ((lCount - 1) / mlPageSize) + 1; else return 0;
            }
            //-----------------------------------------------------------------------------
            public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
            {
                return null;
            }
            //-----------------------------------------------------------------------------
            public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
            {
                return null;
            }
            //-----------------------------------------------------------------------------
            public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
            {
                clsRptHeader oRptHeader = new clsRptHeader();

                oRptHeader.gAddItem("100", "Adressherkunft", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                // Seven header columns in the same order as the query's visible columns: the
                // description, three counts and three percentages.
                oRptHeader.gAddItem( "70", "Anzahl Adressen", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oRptHeader.gAddItem( "70", "Anzahl Interessenten", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oRptHeader.gAddItem( "70", "Anzahl Kunden", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oRptHeader.gAddItem("120", "Prozentsatz Interessenten zu Adresse", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptHeader.gAddItem("120", "Prozentsatz Interessenten zu Kunden", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptHeader.gAddItem("120", "Prozentsatz Kunden zu Adresse", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

                oRptHeader.gbTranslateDescriptions(oClientInfo);

                return oRptHeader;
            }
            //-----------------------------------------------------------------------------
            public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
            {
                Recordset oClassReturn = null;

                // The complete SQL from msGetQuery is paged directly, with the page size stored by
                // glGetRptPageCount.
                oClassReturn = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, mlPageSize, msGetQuery(oClientInfo));

                while(!oClassReturn.EOF)
                {
                    // Prospects as a percentage of addresses. The first argument of
                    // mlCalculatePercentage is the base and the second is the value.
                    oClassReturn.get_Item("PercentProspectToAddress").Value =
                        mlCalculatePercentage(oClassReturn.get_Item("AddressCount").sValue, oClassReturn.get_Item("ProspectCount").sValue);

                    // Prospects as a percentage of customers, with the customer count as the base,
                    // so a source with no customers shows 0.
                    oClassReturn.get_Item("PercentProspectToCustomer").Value =
                        mlCalculatePercentage(oClassReturn.get_Item("CustomerCount").sValue, oClassReturn.get_Item("ProspectCount").sValue);

                    // Customers as a percentage of addresses.
                    oClassReturn.get_Item("PercentCustomerToAddress").Value =
                        mlCalculatePercentage(oClassReturn.get_Item("AddressCount").sValue, oClassReturn.get_Item("CustomerCount").sValue);

                    // The loop overwrites the three empty placeholder columns on the current page,
                    // leaving the recordset at EOF.
                    oClassReturn.MoveNext();
                }

                return oClassReturn;
            }
            //-----------------------------------------------------------------------------
            public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
            {
                string sClassReturn = string.Empty;

                sClassReturn = Dictionary.gsTranslate(oClientInfo, "Adressqualitätsliste");

                return sClassReturn;
            }
            //-----------------------------------------------------------------------------
            public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
            {
                // Returns the same translated no-records text whatever nInfoString asks for.
                return Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden");
            }
            //-----------------------------------------------------------------------------
            private bool GetUserInput(ClientInfo oClientInfo, string sParams)
            {
                // A missing or unparsable value leaves the field untouched, which on a fresh
                // instance is DateTime's default value, and gbDate later decides whether it
                // filters.
                string sValue = XmlFunctions.gsGetXMLText(sParams, "txtAddressCreationDateFrom", "");
                if (DataTypeFunctions.gbDate(sValue))
                    mdtAddressCreationDateFrom = DataTypeFunctions.gdtCDate(sValue);

                sValue = XmlFunctions.gsGetXMLText(sParams, "txtAddressCreationDateTo", "");
                if (DataTypeFunctions.gbDate(sValue))
                    mdtAddressCreationDateTo = DataTypeFunctions.gdtCDate(sValue);

                sValue = XmlFunctions.gsGetXMLText(sParams, "txtProspectCreationDateFrom", "");
                if (DataTypeFunctions.gbDate(sValue))
                    mdtProspectCreationDateFrom = DataTypeFunctions.gdtCDate(sValue);

                sValue = XmlFunctions.gsGetXMLText(sParams, "txtProspectCreationDateTo", "");
                if (DataTypeFunctions.gbDate(sValue))
                    mdtProspectCreationDateTo = DataTypeFunctions.gdtCDate(sValue);

                sValue = XmlFunctions.gsGetXMLText(sParams, "txtCustomerCreationDateFrom", "");
                if (DataTypeFunctions.gbDate(sValue))
                    mdtCustomerCreationDateFrom = DataTypeFunctions.gdtCDate(sValue);

                sValue = XmlFunctions.gsGetXMLText(sParams, "txtCustomerCreationDateTo", "");
                if (DataTypeFunctions.gbDate(sValue))
                    mdtCustomerCreationDateTo = DataTypeFunctions.gdtCDate(sValue);

                // Always returns true, since no input is treated as an error.
                return true;
            }
            //---------------------------------------------------------------------------
            private string msGetClause(ClientInfo oClientInfo, wfEnumClauseType clauseType)
            {
                string sClassReturn = string.Empty;

                // Correlates each COUNT subquery with the outer tdAddressSources row through the
                // address source column on the address alias a, which is why prospects and
                // customers are joined to tdAddresses.
                sClassReturn = "a.AdressSource=tdAddressSources.AddressSourceName";

                switch (clauseType)
                {
                    case wfEnumClauseType.wfClauseTypeAddresses:
                        // From bounds are inclusive.
                        if (DataTypeFunctions.gbDate(mdtAddressCreationDateFrom))
                            sClassReturn = DataTools.gsClauseAnd(sClassReturn, "a.CreationDate>=" + DataTools.gsDate2Sql(mdtAddressCreationDateFrom));

                        if (DataTypeFunctions.gbDate(mdtAddressCreationDateTo))
                            sClassReturn = DataTools.gsClauseAnd(sClassReturn, "a.CreationDate<" + DataTools.gsDate2Sql(mdtAddressCreationDateTo.AddDays(1)));
                        break;

                    case wfEnumClauseType.wfClauseTypeProspects:
                        // Prospect dates filter on p, the prospect row's own creation date, not
                        // the address's.
                        if (DataTypeFunctions.gbDate(mdtProspectCreationDateFrom))
                            sClassReturn = DataTools.gsClauseAnd(sClassReturn, "p.CreationDate>=" + DataTools.gsDate2Sql(mdtProspectCreationDateFrom));

                        if (DataTypeFunctions.gbDate(mdtProspectCreationDateTo))
                            sClassReturn = DataTools.gsClauseAnd(sClassReturn, "p.CreationDate<" + DataTools.gsDate2Sql(mdtProspectCreationDateTo.AddDays(1)));
                        break;

                    case wfEnumClauseType.wfClauseTypeCustomers:
                        // Customer dates filter on c in the same way.
                        if (DataTypeFunctions.gbDate(mdtCustomerCreationDateFrom))
                            sClassReturn = DataTools.gsClauseAnd(sClassReturn, "c.CreationDate>=" + DataTools.gsDate2Sql(mdtCustomerCreationDateFrom));

                        if (DataTypeFunctions.gbDate(mdtCustomerCreationDateTo))
                            sClassReturn = DataTools.gsClauseAnd(sClassReturn, "c.CreationDate<" + DataTools.gsDate2Sql(mdtCustomerCreationDateTo.AddDays(1)));
                        break;
                }

                return sClassReturn;
            }
            //---------------------------------------------------------------------------
            private string msGetQuery(ClientInfo oClientInfo)
            {
                string sQuery;
                // Three correlated COUNT subqueries, each with its own date clause, produce the
                // counts for every source. The three empty-string columns are placeholders that
                // grsGetRptBody overwrites, and sorting by AddressCount descending puts the
                // busiest sources first.
                sQuery = "SELECT AddressSourceDesc, " +
                    " (SELECT COUNT(*) FROM tdAddresses a WHERE (" + msGetClause(oClientInfo, wfEnumClauseType.wfClauseTypeAddresses) + ")) AS AddressCount, " +
                    " (SELECT COUNT(*) FROM tdProspects p INNER JOIN tdAddresses a ON p.AddressID=a.AddressID WHERE (" + msGetClause(oClientInfo, wfEnumClauseType.wfClauseTypeProspects) + ")) AS ProspectCount, " +
                    " (SELECT COUNT(*) FROM tdCustomers c INNER JOIN tdAddresses a ON c.AddressID=a.AddressID WHERE (" + msGetClause(oClientInfo, wfEnumClauseType.wfClauseTypeCustomers) + ")) AS CustomerCount, " +
                    " '' as PercentProspectToAddress, " +
                    " '' as PercentProspectToCustomer, '' as PercentCustomerToAddress " +
                    " FROM tdAddressSources ORDER BY AddressCount DESC";
                return sQuery;
            }
            //---------------------------------------------------------------------------
            private string msGetTables(ClientInfo oClientInfo)
            {
                string sClassReturn = string.Empty;

                // Used only for the page count, so it has to stay the same row source as the FROM
                // in msGetQuery.
                sClassReturn = "tdAddressSources";

                return sClassReturn;
            }
            //---------------------------------------------------------------------------
            private string mlCalculatePercentage(string sBase, string sValue)
            {
                // Both inputs come from COUNT columns and are converted to decimal, so the
                // division is exact before formatting.
                decimal decBase = Convert.ToDecimal(sBase);
                decimal decValue = Convert.ToDecimal(sValue);

                // A zero base returns "0" instead of dividing by zero; for example, prospects
                // against zero customers.
                if(decBase == 0)
                    return Convert.ToString(0);
                else
                {
                    // Value times 100 over base: 3 prospects on 8 addresses give 300 / 8 = 37.5,
                    // formatted with two decimals by gsFormatNumber, and a zero result returns the
                    // plain "0".
                    decimal decReturn = decValue * 100 / decBase;
                    if(decReturn > 0)
                        return DataTypeFunctions.gsFormatNumber(decReturn, 2);
                    else
                        return "0";
                }
            }
        }
        #endregion
    }
}
