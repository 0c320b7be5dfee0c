/*
 * Produces the marketing activity list report through the IRptInterface members, in two layouts
 * chosen by whether the chkSubAddress parameter is non-empty: one row per activity, or one row per
 * activity-address link with address and contact details. The caption, header, body query, page
 * count and filter each test that flag on their own, so all of them must agree on the mode.
 * msGetClause builds the shared WHERE text from the XML parameters. grsGetRptBody adds a
 * selectable sort and fetches one page, while glGetRptPageCount runs a matching COUNT to size the
 * paging.
 */
using System;
using System.Collections.Generic;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.CRMMarketLists
{
    /// <summary>
    /// Listendrucke (Aktivitten)
    /// </summary>
    public class AktivitiesList : IRptInterface
    {
        string IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {

            // Any non-empty chkSubAddress value selects the address layout; the same test recurs
            // in every method below.
            if (XmlFunctions.gsGetXMLText(sParams, "chkSubAddress", "").bIsNotNullOrEmpty())
                return Dictionary.gsTranslate(oClientInfo, "Aktivitätenliste mit Adressen");
            else
                return Dictionary.gsTranslate(oClientInfo, "Aktivitätenliste");
        }

        string IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            // Only the group header gets text; every other info string kind returns an empty
            // string.
            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                Recordset rs;
                // RptGroupValue is read as an activity ID, the key the body query returns under
                // the RptGroupMarketingActivities alias, and it is passed through glCInt before
                // being joined into the SQL text.
                string sSql = "SELECT ActivityDesc,ActivityType,ActivityDate FROM tdMarketingActivities WHERE ActivityID="
                    + DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")).ToString();
                rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
                // The recordset is read without checking for a row, so the group value must name
                // an existing activity; the text is the translated label, the description, the
                // type in parentheses and the date.
                String sInfo = Dictionary.gsTranslate(oClientInfo, "Aktivität:") + " " + rs["ActivityDesc"].sValue + " (" + Dictionary.gsTranslate(oClientInfo, "Typ:") + " " + rs["ActivityType"].sValue + ") " + Dictionary.gsTranslate(oClientInfo, "vom") + " " + rs["ActivityDate"].sValue;
                return sInfo;
            }
            else
                return "";
        }

        clsRptHeader IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oReportHeader = new clsRptHeader();
            if (XmlFunctions.gsGetXMLText(sParams, "chkSubAddress", "").bIsNotNullOrEmpty())
            {
                // The nine entries line up, in order, with the nine data columns the address-mode
                // body selects after its RptGroup and Entity aliases, so a column added here must
                // also be added to that SELECT.
                oReportHeader.gAddItem("*", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                oReportHeader.gAddItem("100", "Name", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                oReportHeader.gAddItem("40", "Land", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                oReportHeader.gAddItem("70", "PLZ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                oReportHeader.gAddItem("100", "Ort", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                oReportHeader.gAddItem("100", "Strasse", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                oReportHeader.gAddItem("100", "Tel1", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                oReportHeader.gAddItem("100", "Ansprechpartner", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                oReportHeader.gAddItem("100", "Tel Anspr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            }
            else
            {
                // Three columns matching the description, type and date selected in activity mode.
                oReportHeader.gAddItem("*", "Aktivität", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                oReportHeader.gAddItem("100", "Typ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                oReportHeader.gAddItem("70", "Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            }
            oReportHeader.gbTranslateDescriptions(oClientInfo, "", "*");
            return oReportHeader;
        }

        Recordset IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset oRecordset;
            string sSql;
            string sPageSize = Convert.ToString(Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting));
            // Address mode inner-joins activities to their address links and addresses, so
            // activities without addresses drop out, and left-joins contacts so a link without a
            // contact still yields a row with empty contact columns.
            if (XmlFunctions.gsGetXMLText(sParams, "chkSubAddress", "").bIsNotNullOrEmpty())
                sSql = "SELECT tdMarketingActivities.ActivityID AS RptGroupMarketingActivities, tdAddresses.AddressID AS EntityAddresses, tdAddresses.Matchcode, tdAddresses.Name1, tdAddresses.Country, tdAddresses.PostalCode, tdAddresses.City, tdAddresses.Street, tdAddresses.PhoneNr, tdContacts.Matchcode, tdContacts.PhoneNr AS ContactsPhoneNr FROM (tdMarketingActivities INNER JOIN tdMarketingActivityAddresses ON tdMarketingActivities.ActivityID = tdMarketingActivityAddresses.ActivityID) INNER JOIN tdAddresses ON tdMarketingActivityAddresses.AddressID = tdAddresses.AddressID LEFT JOIN tdContacts ON tdMarketingActivityAddresses.ContactID = tdContacts.ContactID ";
            else
                sSql = "SELECT tdMarketingActivities.ActivityDesc, tdMarketingActivities.ActivityType, tdMarketingActivities.ActivityDate FROM tdMarketingActivities ";
            string sOrderNr = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            string sOrder = "tdMarketingActivities.ActivityDesc";

            // cboOrder picks the sort column: 1 or an unknown value sorts by description, 2 by
            // type, 3 by date; 4 to 8 pick address columns only in address mode and otherwise keep
            // the description default, because activity mode does not join tdAddresses.
            switch (sOrderNr)
            {
                case "1":
                    sOrder = "tdMarketingActivities.ActivityDesc";
                    break;
                case "2":
                    sOrder = "tdMarketingActivities.ActivityType";
                    break;
                case "3":
                    sOrder = "tdMarketingActivities.ActivityDate";
                    break;
                case "4":
                    if (XmlFunctions.gsGetXMLText(sParams, "chkSubAddress", "").bIsNotNullOrEmpty())
                        sOrder = "tdAddresses.Matchcode";
                    break;
                case "5":
                    if (XmlFunctions.gsGetXMLText(sParams, "chkSubAddress", "").bIsNotNullOrEmpty())
                        sOrder = "tdAddresses.Name1";
                    break;
                case "6":
                    if (XmlFunctions.gsGetXMLText(sParams, "chkSubAddress", "").bIsNotNullOrEmpty())
                        sOrder = "tdAddresses.Street";
                    break;
                case "7":
                    if (XmlFunctions.gsGetXMLText(sParams, "chkSubAddress", "").bIsNotNullOrEmpty())
                        sOrder = "tdAddresses.PostalCode";
                    break;
                case "8":
                    if (XmlFunctions.gsGetXMLText(sParams, "chkSubAddress", "").bIsNotNullOrEmpty())
                        sOrder = "tdAddresses.City";
                    break;
                default:
                    sOrder = "tdMarketingActivities.ActivityDesc";
                    break;
            }
            // The filter is only prefixed with WHERE when msGetClause returns non-empty text.
            string sClause = msGetClause(oClientInfo, sParams);
            if (sClause.bIsNotNullOrEmpty())
                sSql = sSql + " WHERE " + msGetClause(oClientInfo, sParams);
            // In address mode ActivityID is sorted first so all rows of one activity stay together
            // under its group header; the chosen column only orders rows within an activity.
            if (XmlFunctions.gsGetXMLText(sParams, "chkSubAddress", "").bIsNotNullOrEmpty())
                sSql = sSql + " ORDER BY tdMarketingActivities.ActivityID, " + sOrder;
            else
                sSql = sSql + " ORDER BY " + sOrder;


            // glGetRptPageCount reads the same reporting page-size setting, so its page total
            // matches the pages fetched here.
            oRecordset = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, Convert.ToInt32(sPageSize), sSql);
            return oRecordset;

        }

        clsRptFooter IRptInterface.goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // Neither a report footer nor a group footer is produced; both methods return null.
            return null;
        }

        clsRptFooter IRptInterface.goGetRptGroupFooter(ClientInfo oClientInfo, string sParams,
                                                        object vntGroupValue)
        {
            return null;
        }

        int IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            //Seitenzahl ermitteln
            int lCount, lPageSize;

            // The count repeats the body's FROM and WHERE, apart from the contacts join, so in
            // address mode it counts activity-address rows rather than activities.
            string sSql = "SELECT Count(tdMarketingActivities.ActivityID) AS Anzahl ";
            if (XmlFunctions.gsGetXMLText(sParams, "chkSubAddress", "").bIsNotNullOrEmpty())
            {
                sSql += "FROM (tdMarketingActivities INNER JOIN tdMarketingActivityAddresses ON tdMarketingActivities.ActivityID = tdMarketingActivityAddresses.ActivityID) INNER JOIN tdAddresses ON tdMarketingActivityAddresses.AddressID = tdAddresses.AddressID ";
            }
            else
            {
                sSql += "FROM tdMarketingActivities ";
            }
            Recordset rs;
            string sClause = msGetClause(oClientInfo, sParams);
            if (sClause.bIsNotNullOrEmpty())
                sSql = sSql + " WHERE " + msGetClause(oClientInfo, sParams);
            rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
            lCount = rs["Anzahl"].lValue;
            // Zero matching rows report zero pages rather than one empty page.
            if (lCount > 0)
            {
                lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Ceiling division: 45 rows at page size 20 gives (44 / 20) + 1 = 3 pages, while
                // exactly 40 rows gives (39 / 20) + 1 = 2.
                return ((lCount - 1) / lPageSize) + 1;
            }
            else
                return 0;

        }

        #region private Methods

        /// <summary>
        /// Builds the WHERE text without the keyword by appending each condition with gsClauseAnd;
        /// callers skip WHERE when the result is empty.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = "";
            string sTmpClause;
            //Pflichtangaben       
            string sMarketingActivity = XmlFunctions.gsGetXMLText(sParams, "txtMarketingActivity", "");
            // An activity ID restricts the list to one activity; activity type and creator user
            // name below are compared as SQL text via gs2Sql.
            if (sMarketingActivity.bIsNotNullOrEmpty())
                sClause = sClause.gsClauseAnd("tdMarketingActivities.ActivityID = " +
                            DataTypeFunctions.glCInt((object)sMarketingActivity).ToString());

            string sActivityType = XmlFunctions.gsGetXMLText(sParams, "cboActivityType", "");
            if (sActivityType.bIsNotNullOrEmpty())
                sClause = sClause.gsClauseAnd("tdMarketingActivities.ActivityType = " + sActivityType.gs2Sql());
            string sCreator = XmlFunctions.gsGetXMLText(sParams, "cboCreatorName", "");
            if (sCreator.bIsNotNullOrEmpty())
                sClause = sClause.gsClauseAnd("tdMarketingActivities.UserName = " + sCreator.gs2Sql());
            if (XmlFunctions.gsGetXMLText(sParams, "chkSubAddress", "").bIsNotNullOrEmpty())
            {
                // Matchcode 
                sTmpClause = "txtMatchcodeFrom:tdAddresses.Matchcode>='$1';txtMatchcodeTo:tdAddresses.Matchcode<='$1'";
                // The template pairs each parameter name with a condition in which $1 stands for
                // its value, giving a Matchcode from/to range; it is only applied in address mode,
                // since tdAddresses is not joined otherwise.
                sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sTmpClause, sParams));
            }
            // Datum
            string sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
            string sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
            // Date bounds are only added when IsDate accepts the text, so empty or unparseable
            // dates are ignored; both bounds are inclusive.
            if (DataTypeFunctions.IsDate(sDateFrom))
                sClause = sClause.gsClauseAnd("tdMarketingActivities.ActivityDate >=" + sDateFrom.gsDate2Sql());
            if (DataTypeFunctions.IsDate(sDateTo))
                sClause = sClause.gsClauseAnd("tdMarketingActivities.ActivityDate <=" + sDateTo.gsDate2Sql());

            // FilterClause is appended as given, and only in address mode.
            if (XmlFunctions.gsGetXMLText(sParams, "chkSubAddress", "").bIsNotNullOrEmpty())
                //Report Filter
                sClause = sClause.gsClauseAnd(XmlFunctions.gsGetXMLText(sParams, "FilterClause", "")); 

            return sClause;
        }

        #endregion

    }
}
