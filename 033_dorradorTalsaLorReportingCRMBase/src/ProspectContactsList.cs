/*
 * Builds a paged prospect report that lists each prospect's address and communication details
 * together with one row per contact. The report engine uses the IRptInterface members: the
 * caption, the seven column headers, the page count and the body pages. The body and the page
 * count join the same tables and share the WHERE text from msGetClause, so the page count matches
 * the rows the body pages through. msGetClause combines XML parameter filters, an active-state
 * filter, the caller's own clauses and the address permission clause. It then lets a ReportClause
 * event handler replace the result.
 */
using System;
using System.Collections.Generic;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
namespace dorrador.TalsaLor.Reporting.CRMBaseLists
{
    /// <summary>
    /// Has no fields, so each call depends only on its ClientInfo and XML parameter string.
    /// </summary>
    public class ProspectContactsList : IRptInterface
    {
        #region Implementation of IRptInterface

        #region Report Selection

        string IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            // The German caption text is passed through the dictionary, so the returned caption is
            // in the client's language.
            string sRptCaption = Dictionary.gsTranslate(oClientInfo, "Interessenten-Ansprechpartnerliste");
            return sRptCaption;
        }
        string IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
        {
            // Returns null for every info-string kind, so this report supplies no extra info
            // strings.
            return null;
        }
        #endregion

        #region Content Data

        clsRptHeader IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oRptHeader = new clsRptHeader();
            // The seven items match, in order, the seven SELECT columns in grsGetRptBody that are
            // not prefixed Entity or hidden.
            oRptHeader.gAddItem("60", "Interessent", wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("60", "Gruppe", wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("60", "Herkunft", wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("60", "Vertreter", wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("*", "Adresse", wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("*", "Kommunikation", wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("*", "Ansprechpartner", wfEnumAligns.wfEnumAlignsLeft, "", 0);
            // Runs after all items are added, so every header description gets translated.
            oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");
            return oRptHeader;
        }

        Recordset IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {

            Recordset rsBody;
            string sSQL, sPageSize;
            string sOrderBy = "";

            // The page size is stored as a string here and converted back to an int for the paged
            // fetch.
            sPageSize = Convert.ToString(Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting));
            // Columns aliased '' (AddressData, CommunicationsData, ContactData) are placeholders
            // filled in by the loop below from the hidden columns. The LEFT JOIN on tdContacts
            // returns one row per contact of the prospect's address, repeating the prospect
            // columns on each row. tdCustomers contributes no columns but lets msGetClause filter
            // on CustomerNumber.
            sSQL = "SELECT tdProspects.ProspectID AS EntityProspects, tdProspects.ProspectNumber, tdProspects.ProspectGroup," +
                " tdProspects.ProspectSource, tdRepresentatives.RepresentativeNumber, tdProspects.AddressID AS EntityAddresses," +
                " '' AS AddressData, tdAddresses.Matchcode AS hiddenMatchcode, tdAddresses.Name1 AS hiddenName1, tdAddresses.Name2 AS hiddenName2," +
                " tdAddresses.Street AS hiddenStreet, tdAddresses.Street2 AS hiddenStreet2, tdAddresses.PostalCode AS hiddenPostalCode, tdAddresses.City AS hiddenCity, " +
                " '' AS CommunicationsData, tdAddresses.PhoneNr AS hiddenPhoneNr, tdAddresses.FaxNr AS hiddenFaxNr, tdAddresses.PhoneNr2 AS hiddenPhoneNr2,tdAddresses.MobilePhone AS hiddenMobilePhone,tdAddresses.EMail AS hiddenEMail,tdAddresses.HomePage AS hiddenHomePage," +
                " '' AS ContactData, tdContacts.Matchcode AS hiddenContactMatchcode, tdContacts.LastName AS hiddenContactLastName, tdContacts.FirstName AS hiddenContactFirstName, tdContacts.ContactGroup AS hiddenContactGroup, tdContacts.Department AS hiddenContactDepartment,tdContacts.PhoneNr AS hiddenContactPhoneNr,tdContacts.FaxNr AS hiddenContactFaxNr,tdContacts.PhoneNr2 AS hiddenContactPhoneNr2,tdContacts.MobilePhone AS hiddenContactMobilePhone,tdContacts.EMail AS hiddenContactEMail,tdContacts.HomePage AS hiddenContactHomePage " +
                " FROM tdProspects" +
                " INNER JOIN tdAddresses ON tdProspects.AddressID = tdAddresses.AddressID" +
                " LEFT JOIN tdCustomers ON tdAddresses.AddressID = tdCustomers.AddressID" +
                " LEFT JOIN tdRepresentatives ON tdProspects.Representative = tdRepresentatives.RepresentativeID" +
                " LEFT JOIN tdContacts ON tdContacts.AddressID=tdAddresses.AddressID";

            string sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            // Each sort adds tdAddresses.AddressID as a tie-breaker so the rows of one address
            // stay next to each other. The loop below relies on this because it compares each row
            // only with the previous one.
            switch (sOrder)
            {
                case "AdrMatchcode":
                    sOrderBy = "tdAddresses.Matchcode, tdAddresses.AddressID";
                    break;
                case "ProspectNumber":
                    sOrderBy = "tdProspects.ProspectNumber, tdAddresses.AddressID";
                    break;
                case "Name1":
                    sOrderBy = "tdAddresses.Name1, tdAddresses.AddressID";
                    break;
                case "PostalCode":
                    sOrderBy = "tdAddresses.PostalCode, tdAddresses.AddressID";
                    break;
                case "City":
                    sOrderBy = "tdAddresses.City, tdAddresses.AddressID";
                    break;
                case "ProspectGroup":
                    sOrderBy = "tdProspects.ProspectGroup, tdAddresses.AddressID";
                    break;
                case "Representatives":
                    sOrderBy = "tdRepresentatives.RepresentativeNumber, tdAddresses.AddressID";
                    break;
                
            }

            string sClause = msGetClause(oClientInfo, sParams);
            // The WHERE keyword is added only when msGetClause returns a non-empty clause.
            if (sClause.bIsNotNullOrEmpty()) sSQL += " WHERE " + msGetClause(oClientInfo, sParams);

            sSQL += " ORDER BY " + sOrderBy;
            rsBody = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, Convert.ToInt32(sPageSize), sSQL);

            // Index order is phone, phone 2, fax, mobile, e-mail, homepage; both the address and
            // the contact blocks use these indexes. The array is translated in place through ref.
            string[] sDescr = new string[] { "Telefon:", "Telefon 2:", "Telefax:", "Mobil:", "E-Mail:", "Homepage:" };
            Dictionary.gbTranslateArray(oClientInfo, ref sDescr);

            // Starts at -1 so the first row is treated as a new prospect, as long as no ProspectID
            // is -1.
            int nLastEntity = -1;
            while (!rsBody.EOF)
            {
                // Repeats the prospect from the previous row. Its IDs are zeroed and its text
                // columns cleared, and AddressData and CommunicationsData keep their '' from the
                // SELECT. As a result only the first row of a prospect shows them. Example: a
                // prospect with three contacts gives three rows; rows two and three show only
                // ContactData.
                if (nLastEntity == rsBody["EntityProspects"].lValue)
                {
                    rsBody["EntityProspects"].Value = 0;
                    rsBody["EntityAddresses"].Value = 0;

                    rsBody["ProspectNumber"].Value = "";
                    rsBody["ProspectGroup"].Value = "";
                    rsBody["ProspectSource"].Value = "";
                    rsBody["RepresentativeNumber"].Value = "";
                }
                else
                {
                    nLastEntity = rsBody["EntityProspects"].lValue;
                    string sAddressData = "";

                    // The matchcode is always the bold first line, even if it is empty. Postal
                    // code and city are always the last line. Example: matchcode MC, Name1 "A
                    // GmbH", Street "Main 1", 12345, Town gives "<B>MC</B><BR>A GmbH<BR>Main
                    // 1<BR>12345 Town<BR>".
                    sAddressData = "<B>" + rsBody["hiddenMatchcode"].sValue + "</B><BR>";
                    if (rsBody["hiddenName1"].sValue.bIsNotNullOrEmpty()) sAddressData += rsBody["hiddenName1"].sValue + "<BR>";
                    if (rsBody["hiddenName2"].sValue.bIsNotNullOrEmpty()) sAddressData += rsBody["hiddenName2"].sValue + "<BR>";
                    if (rsBody["hiddenStreet"].sValue.bIsNotNullOrEmpty()) sAddressData += rsBody["hiddenStreet"].sValue + "<BR>";
                    if (rsBody["hiddenStreet2"].sValue.bIsNotNullOrEmpty()) sAddressData += rsBody["hiddenStreet2"].sValue + "<BR>";
                    sAddressData += rsBody["hiddenPostalCode"].sValue + " " + rsBody["hiddenCity"].sValue + "<BR>";
                    rsBody["AddressData"].Value = sAddressData;

                    string sCommunicationsData = "";
                    // Only non-empty values are written, each behind its translated label and
                    // ending in <BR>. If all six values are empty, CommunicationsData is "".
                    if (rsBody["hiddenPhoneNr"].sValue.bIsNotNullOrEmpty()) sCommunicationsData += sDescr[0] + " " + rsBody["hiddenPhoneNr"].sValue + "<BR>";
                    if (rsBody["hiddenPhoneNr2"].sValue.bIsNotNullOrEmpty()) sCommunicationsData += sDescr[1] + " " + rsBody["hiddenPhoneNr2"].sValue + "<BR>";
                    if (rsBody["hiddenFaxNr"].sValue.bIsNotNullOrEmpty()) sCommunicationsData += sDescr[2] + " " + rsBody["hiddenFaxNr"].sValue + "<BR>";
                    if (rsBody["hiddenMobilePhone"].sValue.bIsNotNullOrEmpty()) sCommunicationsData += sDescr[3] + " " + rsBody["hiddenMobilePhone"].sValue + "<BR>";
                    if (rsBody["hiddenEMail"].sValue.bIsNotNullOrEmpty()) sCommunicationsData += sDescr[4] + " " + rsBody["hiddenEMail"].sValue + "<BR>";
                    if (rsBody["hiddenHomePage"].sValue.bIsNotNullOrEmpty()) sCommunicationsData += sDescr[5] + " " + rsBody["hiddenHomePage"].sValue + "<BR>";

                    rsBody["CommunicationsData"].Value = sCommunicationsData;
                }

                // Built for every row, including repeated prospect rows, because each row carries
                // a different contact from the tdContacts join.
                string sContactData = "";
                if (rsBody["hiddenContactMatchcode"].sValue.bIsNotNullOrEmpty()) sContactData += "<B>" + rsBody["hiddenContactMatchcode"].sValue + "</B><BR>";
                // Shows the name as "Last, First" or just the last name. A first name without a
                // last name is not shown.
                if (rsBody["hiddenContactLastName"].sValue.bIsNotNullOrEmpty())
                {
                    if (rsBody["hiddenContactFirstName"].sValue.bIsNotNullOrEmpty()) sContactData += rsBody["hiddenContactLastName"].sValue + ", " + rsBody["hiddenContactFirstName"].sValue + "<BR>";
                    else sContactData += rsBody["hiddenContactLastName"].sValue + "<BR>";
                }
                if (rsBody["hiddenContactGroup"].sValue.bIsNotNullOrEmpty()) sContactData += rsBody["hiddenContactGroup"].sValue + "<BR>";
                if (rsBody["hiddenContactDepartment"].sValue.bIsNotNullOrEmpty()) sContactData += rsBody["hiddenContactDepartment"].sValue + "<BR>";
                if (rsBody["hiddenContactPhoneNr"].sValue.bIsNotNullOrEmpty()) sContactData += sDescr[0] + " " + rsBody["hiddenContactPhoneNr"].sValue + "<BR>";
                if (rsBody["hiddenContactPhoneNr2"].sValue.bIsNotNullOrEmpty()) sContactData += sDescr[1] + " " + rsBody["hiddenContactPhoneNr2"].sValue + "<BR>";
                if (rsBody["hiddenContactFaxNr"].sValue.bIsNotNullOrEmpty()) sContactData += sDescr[2] + " " + rsBody["hiddenContactFaxNr"].sValue + "<BR>";
                if (rsBody["hiddenContactMobilePhone"].sValue.bIsNotNullOrEmpty()) sContactData += sDescr[3] + " " + rsBody["hiddenContactMobilePhone"].sValue + "<BR>";
                if (rsBody["hiddenContactEMail"].sValue.bIsNotNullOrEmpty()) sContactData += sDescr[4] + " " + rsBody["hiddenContactEMail"].sValue + "<BR>";
                if (rsBody["hiddenContactHomePage"].sValue.bIsNotNullOrEmpty()) sContactData += sDescr[5] + " " + rsBody["hiddenContactHomePage"].sValue + "<BR>";
                rsBody["ContactData"].Value = sContactData;

                // The edited values stay in the recordset rows returned to the caller.
                rsBody.MoveNext();
            }
            // Rewinds after the loop so the caller reads the page from its first row.
            rsBody.MoveFirst();
            return rsBody;
        }

        clsRptFooter IRptInterface.goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // The report has no footer and leaves sRepeatParam unchanged.
            return null;
        }

        clsRptFooter IRptInterface.goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            // No group footers are produced for any group value.
            return null;
        }

        int IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lNumRecords;
            int lPageSize;
            string sSQL = "";
            // Uses the same joins as the body, nested differently. Counting tdProspects.AddressID
            // counts every joined row, one per contact, because the inner join never leaves that
            // column null.
            sSQL = sSQL + "SELECT Count(tdProspects.AddressID) AS Anzahl FROM (tdProspects " + "INNER JOIN (tdAddresses LEFT JOIN tdCustomers ON tdAddresses.AddressID = tdCustomers.AddressID) ON tdProspects.AddressID = tdAddresses.AddressID) LEFT JOIN tdRepresentatives ON tdProspects.Representative = tdRepresentatives.RepresentativeID ";
            sSQL += " LEFT JOIN tdContacts ON tdContacts.AddressID=tdAddresses.AddressID";

            string sClause = msGetClause(oClientInfo, sParams);
            Recordset rs;
            // Applies the same clause as the body so the count matches the rows that will be
            // paged.
            if (sClause.bIsNotNullOrEmpty()) sSQL += " WHERE " + msGetClause(oClientInfo, sParams);

            rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

            lNumRecords = rs.get_Fields("Anzahl").lValue;
            // When there are no matching rows, 0 is returned without reading the page size.
            if (lNumRecords > 0)
            {
                lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Rounds up without floating point. Example: 45 rows with page size 20 gives (44 /
                // 20) + 1 = 2 + 1 = 3 pages; 40 rows gives 39 / 20 + 1 = 2.
                return(((lNumRecords - 1) / lPageSize) + 1);
            }
            else
                return 0;
        }

        #endregion
        #region Private
        /// <summary>
        /// Returns an AND-combined condition without the WHERE keyword, or "" when nothing applies.
        /// Both queries append it after their joins, so it may use tdAddresses, tdCustomers,
        /// tdProspects and tdRepresentatives columns.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = "";


            // Entries are separated by ';'. Each entry pairs an XML parameter name with a
            // condition in which $1 marks where that parameter's value goes.
            string sFilterString = "txtMatchcodeFrom:tdAddresses.Matchcode>='$1';txtMatchcodeTo:tdAddresses.Matchcode<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sFilterString, sParams));

            sFilterString = "txtAddressFromExt:tdAddresses.AddressNumber>='$1';txtAddressToExt:tdAddresses.AddressNumber<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sFilterString, sParams));

            // Only usable because both queries LEFT JOIN tdCustomers on the address.
            sFilterString = "txtCustomerFromExt:tdCustomers.CustomerNumber>='$1';txtCustomerToExt:tdCustomers.CustomerNumber<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sFilterString, sParams));

            sFilterString = "txtProspectNumberFrom:tdProspects.ProspectNumber>='$1';txtProspectNumberTo:tdProspects.ProspectNumber<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sFilterString, sParams));

            sFilterString = "txtPostalCodeFrom:tdAddresses.PostalCode>='$1';txtPostalCodeTo:tdAddresses.PostalCode<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sFilterString, sParams));

            sFilterString = "txtRepresentativeFromExt:tdRepresentatives.RepresentativeNumber>='$1';txtRepresentativeToExt:tdRepresentatives.RepresentativeNumber<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sFilterString, sParams));

            string sProspectGroup = XmlFunctions.gsGetXMLText(sParams, "cboProspectGroup", "");
            // The group value is passed through gs2Sql before being put into the condition, and it
            // is only added when set.
            if (sProspectGroup.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "tdProspects.ProspectGroup = " + sProspectGroup.gs2Sql());

            // 0 keeps only InActive=0, 1 keeps only InActive=-1, and any other number adds no
            // condition, so both states are listed.
            int nShowInActive = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboShowInActive", ""));
            if (nShowInActive == 0) sClause = sClause.gsClauseAnd("tdProspects.InActive=0");
            else if (nShowInActive == 1) sClause = sClause.gsClauseAnd("tdProspects.InActive=-1");

            // FilterClause and AttributeClause are taken from the parameters as ready SQL and
            // ANDed in as they stand.
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsGetXMLText(sParams, "FilterClause", ""));
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsGetXMLText(sParams, "AttributeClause", ""));

            // Limits the rows by the caller's permissions on the Addresses entity whenever a
            // permission clause is returned.
            string sPermissionClause = dorrador.Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Addresses", "");
            if (sPermissionClause.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, sPermissionClause);

            // Carries the parameters and the clause built so far to the ReportClause event
            // handlers.
            DynamicObject oRptParam = new DynamicObject();
            
            oRptParam.set_Prop("Params", sParams);
            oRptParam.set_Prop("Clause", sClause);
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");

            // The report name from the parameters is passed with the event, so handlers can change
            // the clause for specific reports.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReport, "", oRptParam);

            // Reads the clause back after the event, so a handler's change to the Clause property
            // becomes the clause used by both queries.
            sClause = oRptParam.get_sProp("Clause", "");

            return sClause;

        }

        #endregion
        #endregion
    }
}
