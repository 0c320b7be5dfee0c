/*
 * Portal integration tests that build small pages in the demo portal through raw SQL, drive them
 * with in-process requests via PortalTests.msCallPage, and check the HTML or the rows the elements
 * wrote. Each test first deletes and reinserts its fixed-ID rows, so reruns start from the same
 * state. The logged-in scenarios share msLogIn, which returns a client ID that later calls pass
 * back as the session cookie. Portal parameters set on a returned PortalInfo between calls are
 * expected to reach the next request of that session. The shipment test drives the carrier code
 * against DpdStandIn's parcels and token check.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Portal lists (018), CRM elements (017) through 013's chain on a page of the demo portal; shipment (042) with the DPD stand-ins.</summary>
    public sealed class PortalCrmShipmentTests
    {
        /// <summary>
        /// Shares PortalTests' connection and scalar query.
        /// </summary>
        private static object mvntDB(string sSql) => PortalTests.mvntDB(sSql);

        /// <summary>
        /// Same request pipeline as PortalTests, but with "PortalCrmTests" stored as the
        /// application name.
        /// </summary>
        private static string msCallPage(string sQuery, out PortalInfo oPortalInfo, string sForm = null, string sClientID = null) =>
            PortalTests.msCallPage(sQuery, out oPortalInfo, sForm, sClientID, "PortalCrmTests");

        /// <summary>A page of the demo portal named sName holding the elements (ID, parent, type, name) with their properties.</summary>
        private static void mPage(int lPageID, string sName, string sElements, string sProps)
        {
            // Deletes the page with its elements and properties first, so calling mPage again
            // replaces the page. The regex widens each "(ID, parent, type, 'name')" tuple into a
            // full tdWPElements row, so (9311, 9310, 1, 'Row') on page 93 becomes (9311, 93, 9310,
            // 1, 'Row', 9311, 0, 0, 0, 0), with the ID doubling as ElementIndex. sProps is
            // inserted as written. The page belongs to portal 1 and gets the page name sName in
            // language 'D', which the request key demo/<sName>.aspx finds.
            mvntDB($"DELETE FROM tdWPElementProperties WHERE ElementID IN (SELECT ElementID FROM tdWPElements WHERE PageID={lPageID}); DELETE FROM tdWPElements WHERE PageID={lPageID};"
                + $"DELETE FROM tdWPPageNames WHERE PageID={lPageID}; DELETE FROM tdWPPages WHERE PageID={lPageID};"
                + $"INSERT INTO tdWPPages (PageID, PortalID, PageDesc, ParentPage, PageIndex, ShowInMenu) VALUES ({lPageID}, 1, '{sName}', 0, 9, 0);"
                + $"INSERT INTO tdWPPageNames (EntryID, PageID, LanguageID, PageName) VALUES ({lPageID}, {lPageID}, 'D', '{sName}');"
                + "INSERT INTO tdWPElements (ElementID, PageID, ParentElement, ElementType, ElementName, ElementIndex, OverwriteElementID, InheritMode, ShowCondition, CheckRights) VALUES "
                + Regex.Replace(sElements, @"\((\d+), (\d+), (\d+), '(\w+)'\)", m => $"({m.Groups[1]}, {lPageID}, {m.Groups[2]}, {m.Groups[3]}, '{m.Groups[4]}', {m.Groups[1]}, 0, 0, 0, 0)") + ";"
                + "INSERT INTO tdWPElementProperties (ElementID, PropertyName, PropertyValue) VALUES " + sProps);
        }

        /// <summary>
        /// Collects the record IDs of list lListID in page order from the
        /// listRow_&lt;list&gt;_RecordID_&lt;id&gt; markers, comma-separated; the result is empty
        /// when none match.
        /// </summary>
        private static string msRows(string sHTML, int lListID) => string.Join(",", Regex.Matches(sHTML, "listRow_" + lListID + "_RecordID_(\\d+)").Cast<Match>().Select(m => m.Groups[1].Value));

        /// <summary>J30: a configured list shows its page of records in the data source's order; the order field element sorts it descending, the page navigation turns to page 2.</summary>
        [Fact]
        public void ListPagesAndSorts()
        {
            // Five addresses whose names sort Anna 9302, Berta 9301, Carl 9305, Dora 9304, Emil
            // 9303. The data source orders them by Name1, and order field 9301 sorts by Name1 with
            // direction -1.
            mvntDB("DELETE FROM tdAddresses WHERE AddressID BETWEEN 9301 AND 9305; DELETE FROM tdWPDataSources WHERE DataSourceName='CrmTestAddresses'; DELETE FROM tdWPDataSourceOrderFields WHERE OrderFieldID=9301;"
                + "INSERT INTO tdAddresses (AddressID, Name1, InActive) VALUES (9301, 'Berta', 0), (9302, 'Anna', 0), (9303, 'Emil', 0), (9304, 'Dora', 0), (9305, 'Carl', 0);"
                + "INSERT INTO tdWPDataSources (DataSourceName, DBTables, DefaultClause, ItemClause, OrderField) VALUES ('CrmTestAddresses', 'tdAddresses', 'AddressID BETWEEN 9301 AND 9305', 'AddressID=$WPParam,CrmTestAddress$', 'Name1');"
                + "INSERT INTO tdWPDataSourceOrderFields (OrderFieldID, DataSourceName, OrderFieldDesc, OrderFieldSQL, OrderFieldDirection) VALUES (9301, 'CrmTestAddresses', 'Name absteigend', 'Name1', -1)");
            // List 9310 with row element 9311 shows two records per page; order element 9312 and
            // navigation 9313 both point at it through ListID.
            mPage(93, "crmliste", "(9310, 0, 1805, 'List'), (9311, 9310, 1, 'Row'), (9312, 0, 1817, 'Order'), (9313, 0, 1810, 'Nav')",
                "(9310, 'DatasourceName', 'CrmTestAddresses'), (9310, 'RecordsPerPage', '2'), (9310, 'HTMLTagRecord', 'div'), (9312, 'ListID', '9310'), (9313, 'ListID', '9310')");
            string sHTML = msCallPage("Key=demo/crmliste.aspx", out PortalInfo oPortalInfo);
            // Sorted ascending by name, page 1 holds Anna and Berta.
            Assert.Equal("9302,9301", msRows(sHTML, 9310));
            // Later calls send this client ID as the cookie, so the chosen sort stays with the
            // session.
            string sClientID = oPortalInfo.oClientInfo.sClientID;
            // WebPortalCmd=9312 runs the order element with field 9301. Descending, the order is
            // Emil, Dora, Carl, Berta, Anna, so page 1 shows 9303 and 9304.
            sHTML = msCallPage("Key=demo/crmliste.aspx&WebPortalCmd=9312&SetOrderField=9301", out oPortalInfo, null, sClientID);
            Assert.Equal("9303,9304", msRows(sHTML, 9310));
            // Takes the query string of the Nav_Next link; HtmlDecode turns &amp; in the attribute
            // back into &.
            string sNext = Regex.Match(sHTML, "id=\"Nav_Next\"\\s+href=\"[^\"?]*\\?([^\"]*)\"").Groups[1].Value;
            sHTML = msCallPage("Key=demo/crmliste.aspx&" + HttpUtility.HtmlDecode(sNext), out oPortalInfo, null, sClientID);
            // Page 2 of the descending order is Carl 9305 and Berta 9301, so the sort held across
            // the navigation.
            Assert.Equal("9305,9301", msRows(sHTML, 9310));
        }

        /// <summary>Logs the customer lAddressID (password "geheim") in through the login element of the home page; returns the session.</summary>
        private static string msLogIn(int lAddressID)
        {
            // Address and CMS user are recreated with an e-mail built from the ID, so each test
            // logs in its own account.
            mvntDB($"DELETE FROM tdAddresses WHERE AddressID={lAddressID}; DELETE FROM tdCMSUsers WHERE CMSAccount={lAddressID}; DELETE FROM tdCMSUsersPassword WHERE CMSAccount={lAddressID};"
                + $"INSERT INTO tdAddresses (AddressID, EMail, Name1, InActive, CMSEntry) VALUES ({lAddressID}, 'crm{lAddressID}@example.test', 'Kunde {lAddressID}', 0, -1); INSERT INTO tdCMSUsers (CMSAccount, CMSAccountType) VALUES ({lAddressID}, 1000)");
            // This first call only creates a session to hand to gbSetPWD and to the login post.
            msCallPage("Key=demo/home.aspx", out PortalInfo oPortalInfo);
            Assert.True(LogInFunctions.gbSetPWD(oPortalInfo.oClientInfo, (int)Portal.wfEnumPublicPortalCMSType.Addresses, lAddressID, "geheim"));
            // Posted to the home page under the same session, with command 6 and the login fields;
            // the assert below expects this to log in.
            msCallPage("Key=demo/home.aspx", out oPortalInfo, $"txtWebPortalCmd=6&txtLogin=crm{lAddressID}@example.test&txtPWD=geheim", oPortalInfo.oClientInfo.sClientID);
            Assert.True(oPortalInfo.oLogInInfo.bLoggedIn);
            // Callers send this client ID back so their requests run as the logged-in customer.
            return oPortalInfo.oClientInfo.sClientID;
        }

        /// <summary>J31: a logged-in customer submits a support case (a required field left empty is refused); the case list with the state clause shows it and not his case of another state.</summary>
        [Fact]
        public void SupportCaseIsSubmittedAndFound()
        {
            string sClientID = msLogIn(9306);
            // Old case 9309 in state 1 belongs to the same address; the data source limits cases
            // to the logged-in address through $Login_AddressID$.
            mvntDB("DELETE FROM tdSupportCases WHERE AddressID=9306; DELETE FROM tdWPDataSources WHERE DataSourceName='SupportCases';"
                + "INSERT INTO tdSupportCases (CaseID, CaseNumber, CaseDesc, AddressID, CaseState) VALUES (9309, 'S-9309', 'Alter Fall', 9306, 1);"
                + "INSERT INTO tdWPDataSources (DataSourceName, DBTables, DefaultClause, ItemClause, OrderField) VALUES ('SupportCases', 'tdSupportCases', 'AddressID=$Login_AddressID$', 'CaseID=$WPParam,CrmCase$', 'CaseID')");
            // Form 9320 names CaseDesc under Check_CaseDesc and writes CaseState 2; clause 9321
            // applies state 2 to list 9322.
            mPage(94, "crmfall", "(9320, 0, 1718, 'CaseForm'), (9321, 0, 1715, 'StateClause'), (9322, 0, 1805, 'Cases'), (9323, 9322, 1, 'CaseRow')",
                "(9320, 'Check_CaseDesc', 'CaseDesc'), (9320, 'CaseState', '2'), (9321, 'ListID', '9322'), (9321, 'CaseState', '2'), (9322, 'DatasourceName', 'SupportCases'), (9322, 'HTMLTagRecord', 'div')");
            // CaseDesc is empty, so the form is refused and only the old case remains, as the
            // count checks.
            msCallPage("Key=demo/crmfall.aspx", out PortalInfo oPortalInfo, "CaseDesc=&SupportQuestion=Kein+Druck&txtWebPortalCmd=9320", sClientID);
            Assert.Equal(1L, Convert.ToInt64(mvntDB("SELECT COUNT(*) FROM tdSupportCases WHERE AddressID=9306")));
            string sHTML = msCallPage("Key=demo/crmfall.aspx", out oPortalInfo, "CaseDesc=Drucker+defekt&SupportQuestion=Kein+Druck&txtWebPortalCmd=9320", sClientID);
            // The second post must create one case with both fields and the form's state 2; if it
            // does not, the assert message shows the session's errors.
            object vntCaseID = mvntDB("SELECT CaseID FROM tdSupportCases WHERE AddressID=9306 AND CaseDesc='Drucker defekt' AND SupportQuestion='Kein Druck' AND CaseState=2");
            Assert.True(vntCaseID != null, oPortalInfo.oClientInfo.oErrors.sErrText());
            // The element stores the new ID as portal parameter CaseID.
            Assert.Equal(vntCaseID.ToString(), Toolfunctions.gsGetWebPortalParam(oPortalInfo, "CaseID"));
            // The list shows only the new case, because the old one is in state 1 and the clause
            // keeps state 2.
            Assert.Equal(vntCaseID.ToString(), msRows(sHTML, 9322));
        }

        /// <summary>J32: a logged-in customer books a slot of a public appointment offer (a task for the resource), then cancels the booking: state 1 with the comment, task gone.</summary>
        [Fact]
        public void AppointmentIsBookedAndCancelled()
        {
            string sClientID = msLogIn(9309);
            // Resource 9371 has a time model with one available entry; proposal 9370 lasts 60
            // minutes, has offset 15, and is served by that resource.
            mvntDB("DELETE FROM tdPublicAppointmentBookings WHERE AddressID=9309; DELETE FROM tdPublicAppointmentProposals WHERE PublicProposalID=9370; DELETE FROM tdResources WHERE ResourceID=9371; DELETE FROM tdTimeModelEntries WHERE TimeModelID=9371; DELETE FROM tdResourcePlanningAllocation WHERE ResourceID=9371;"
                + "INSERT INTO tdResources (ResourceID, ResourceDesc, TimeModelID) VALUES (9371, 'Berater', 9371);"
                + "INSERT INTO tdTimeModelEntries (TimeModelID, IsDay, FromTime, ToTime, Available) VALUES (9371, 2, '1900-01-01 08:00', '1900-01-01 18:00', -1);"
                + "INSERT INTO tdPublicAppointmentProposals (PublicProposalID, Description, Location, Duration, PorposalOffset, ResourceID) VALUES (9370, 'Beratung', 'Ulm', 60, 15, 9371)");
            // Element 9372 picks slots from PublicAppointmentProposals, and element 9373 is set to
            // cancel bookings of public proposals.
            mPage(97, "crmtermin", "(9372, 0, 1703, 'Choose'), (9373, 0, 1702, 'Cancel')", "(9372, 'Datasource', 'PublicAppointmentProposals'), (9373, 'UseForPublicProposal', '-1')");
            // A plain call yields the session's PortalInfo, so the proposal parameter can be set
            // before posting.
            msCallPage("Key=demo/crmtermin.aspx", out PortalInfo oPortalInfo, null, sClientID);
            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "PublicProposalID", 9370);
            // Slot start at 09:00, inside the 08:00–18:00 window of the time model entry.
            DateTime dtFrom = new DateTime(2027, 4, 6, 9, 0, 0);
            // selected-ts-data carries start and end as .NET ticks joined by a colon, one hour
            // apart to match Duration 60; rid names the resource.
            msCallPage("Key=demo/crmtermin.aspx", out oPortalInfo, $"selected-ts-data={dtFrom.Ticks}:{dtFrom.AddHours(1).Ticks}&rid=9371&UserComment=Bitte+Unterlagen&txtWebPortalCmd=9372", sClientID);
            // A new booking is expected for this customer, proposal and resource, with state 0.
            object vntBookingID = mvntDB("SELECT BookingID FROM tdPublicAppointmentBookings WHERE AddressID=9309 AND PublicProposalID=9370 AND ResourceID=9371 AND State=0");
            Assert.True(vntBookingID != null, oPortalInfo.oClientInfo.oErrors.sErrText());
            // The booking keeps the ID of the task it created, which is used to check the task now
            // and to find it gone later.
            int lTaskID = Convert.ToInt32(mvntDB($"SELECT TaskID FROM tdPublicAppointmentBookings WHERE BookingID={vntBookingID}"));
            // The task takes its description from the proposal and its start and due time from the
            // posted slot.
            Assert.Equal(1L, Convert.ToInt64(mvntDB($"SELECT COUNT(*) FROM tsTasks WHERE TaskID={lTaskID} AND TaskDesc='Beratung' AND TaskDate='2027-04-06 09:00' AND TaskDueDate='2027-04-06 10:00'")));
            // The cancel element finds the booking through this parameter.
            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "PublicProposalBookingID", Convert.ToInt32(vntBookingID));
            msCallPage("Key=demo/crmtermin.aspx", out oPortalInfo, "CancelComment=Krank&txtWebPortalCmd=9373", sClientID);
            // Cancelling is expected to set state 1 and store the posted comment.
            Assert.Equal("Krank", mvntDB($"SELECT CancelComment FROM tdPublicAppointmentBookings WHERE BookingID={vntBookingID} AND State=1"));
            // The booking's task is expected to be deleted as well.
            Assert.Equal(0L, Convert.ToInt64(mvntDB($"SELECT COUNT(*) FROM tsTasks WHERE TaskID={lTaskID}")));
        }

        /// <summary>J33: a logged-in partner registers a lead: address (matchcode name, city), lead of that partner and its transfer; an incomplete form is refused.</summary>
        [Fact]
        public void PartnerRegistersLead()
        {
            // Partner 9308 is tied to address 9308, the account logged in here.
            string sClientID = msLogIn(9308);
            mvntDB("DELETE FROM tdPartners WHERE PartnerID=9308; DELETE FROM tdLeadTransfers WHERE PartnerID=9308; DELETE FROM tdLeads WHERE PartnerID=9308; DELETE FROM tdAddresses WHERE Name1='Neulead GmbH';"
                + "INSERT INTO tdPartners (PartnerID, AddressID, InActive) VALUES (9308, 9308, 0)");
            // Element 9360 registers leads, with state 2 taken from its LeadState property.
            mPage(96, "crmlead", "(9360, 0, 1704, 'Lead')", "(9360, 'LeadState', '2')");
            // The string ends with AddressMemo=, so the second post can append a value to that
            // field.
            string sForm = "Name1=Neulead+GmbH&Street=Weg+1&Country=1&PostalCode=89073&City=Ulm&AddressMemo=";
            msCallPage("Key=demo/crmlead.aspx", out PortalInfo oPortalInfo, sForm + "&txtWebPortalCmd=9360", sClientID);
            // With AddressMemo empty, the form is refused and no address is written.
            Assert.Equal(0L, Convert.ToInt64(mvntDB("SELECT COUNT(*) FROM tdAddresses WHERE Name1='Neulead GmbH'")));
            msCallPage("Key=demo/crmlead.aspx", out oPortalInfo, sForm + "Messe&txtWebPortalCmd=9360", sClientID);
            // The address is looked up by its built matchcode: name and city joined by a comma.
            object vntAddressID = mvntDB("SELECT AddressID FROM tdAddresses WHERE Name1='Neulead GmbH' AND Matchcode='Neulead GmbH, Ulm'");
            Assert.True(vntAddressID != null, oPortalInfo.oClientInfo.oErrors.sErrText());
            // Exactly one lead in state 2 for the new address and partner, with a transfer row of
            // the same partner.
            Assert.Equal(1L, Convert.ToInt64(mvntDB($"SELECT COUNT(*) FROM tdLeads l JOIN tdLeadTransfers t ON t.LeadID=l.LeadID AND t.PartnerID=9308 WHERE l.AddressID={vntAddressID} AND l.PartnerID=9308 AND l.LeadState=2")));
        }

        /// <summary>J34: the invitation element mails the logged-in customer the template with the event as calendar.ics attached.</summary>
        [Fact]
        public void EventInvitationIsMailedWithIcs()
        {
            string sClientID = msLogIn(9307);
            // The template body holds $CRMEventDate$ and $CRMEventCity$ placeholders. Old mails
            // with the same subject are cleared, their contents before the mail rows.
            mvntDB("DELETE FROM tdCRMEvents WHERE CRMEventID=9340; DELETE FROM tdMailTemplates WHERE MailTemplateID=9341;"
                + "DELETE FROM tdMailContents WHERE MailID IN (SELECT MailID FROM tdMailInfos WHERE Subject='Einladung Hausmesse'); DELETE FROM tdMailInfos WHERE Subject='Einladung Hausmesse';"
                + "INSERT INTO tdCRMEvents (CRMEventID, CRMEventName, CRMEventDate, CRMEventDateTo, CRMEventCity) VALUES (9340, 'Hausmesse', '2027-03-01 10:00', '2027-03-01 16:00', 'Ulm');"
                + "INSERT INTO tdMailTemplates (MailTemplateID, MailTemplateSubject, MailTemplateText) VALUES (9341, 'Einladung Hausmesse', '<p>Am $CRMEventDate$ in $CRMEventCity$</p>')");
            // Element 9350 names the organizer and the mail template to send.
            mPage(95, "crmeinladung", "(9350, 0, 1711, 'Invite')", "(9350, 'Organizer', 'Vertrieb'), (9350, 'MailTemplateID', '9341')");
            msCallPage("Key=demo/crmeinladung.aspx", out PortalInfo oPortalInfo, null, sClientID);
            // The invitation element reads the event from portal parameter CRMEventID.
            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CRMEventID", 9340);
            // Here the command travels in the query string with no form body, so the request is a
            // GET.
            msCallPage("Key=demo/crmeinladung.aspx&WebPortalCmd=9350", out oPortalInfo, null, sClientID);
            // The mail is found by the template's subject.
            object vntMailID = mvntDB("SELECT MailID FROM tdMailInfos WHERE Subject='Einladung Hausmesse'");
            Assert.True(vntMailID != null, oPortalInfo.oClientInfo.oErrors.sErrText());
            // The recipient is the logged-in customer's e-mail as created by msLogIn.
            Assert.Equal(1L, Convert.ToInt64(mvntDB($"SELECT COUNT(*) FROM tdMailAddresses WHERE MailID={vntMailID} AND AddressEMail='crm9307@example.test'")));
            // One content of the mail is named calendar.ics.
            Assert.Equal(1L, Convert.ToInt64(mvntDB($"SELECT COUNT(*) FROM tdMailContents WHERE MailID={vntMailID} AND ContentTypeName='calendar.ics'")));
        }

        /// <summary>
        /// No login here: the shipment code only needs a ClientInfo, which a home page call
        /// supplies.
        /// </summary>
        [Fact]
        public void DpdTrackingStoresStatusHistory()
        {
            msCallPage("Key=demo/home.aspx", out PortalInfo oPortalInfo);
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;
            // DpdStandIn.sNewParcel creates a "Classic" parcel and returns its label; the added
            // "Delivered." status with the current time gives tracking a second status to report.
            string sLabel = dorrador.Stubs.DPD.DpdStandIn.sNewParcel("Classic");
            dorrador.Stubs.DPD.DpdStandIn.Parcels[sLabel].colStatus.Add(new System.Collections.Generic.KeyValuePair<DateTime, string>(DateTime.Now, "Delivered."));
            // Earlier DPD carrier and tracking rows are removed. The new carrier row holds the
            // user, the password in the form bEncrytDPDLogin returns, and the language.
            mvntDB("DELETE FROM tdShipmentCarriers WHERE ShipmentCarrier='DPD'; DELETE FROM tdShipmentCarrierTracking WHERE ShipmentCarrier='DPD';"
                + "INSERT INTO tdShipmentCarriers (ShipmentCarrier, ShipmentCarrierUser, ShipmentCarrierPassword, ShipmentCarrierLanguage) VALUES ('DPD', 'delis1', '"
                + dorrador.TalsaLor.Sales.Shipment.ShipmentCarrier.bEncrytDPDLogin(oClientInfo, "pw1") + "', 'de_DE')");
            // Creating the shipment is expected to store a token and write the tracking history
            // checked below.
            Assert.True(dorrador.TalsaLor.Sales.Shipment.ShipmentCarrier.bCreateShipment(oClientInfo, "DPD", sLabel, true));
            // The token saved in ShipmentCarrierAuthToken must be one that DpdStandIn.bValidToken
            // accepts.
            Assert.True(dorrador.Stubs.DPD.DpdStandIn.bValidToken((string)mvntDB("SELECT ShipmentCarrierAuthToken FROM tdShipmentCarriers WHERE ShipmentCarrier='DPD'")));
            // Rows are joined as StatusInfo|CurrentStatus|ShipmentInfo in CurrentStatus order: the
            // transmission message at 0, then Delivered. at 1, both for Classic. Any "\r" is
            // stripped so line endings do not affect the comparison.
            Assert.Equal("Order information has been transmitted to DPD.\n|0|Classic,Delivered.\n|1|Classic",
                mvntDB($"SELECT string_agg(StatusInfo || '|' || CurrentStatus || '|' || ShipmentInfo, ',' ORDER BY CurrentStatus) FROM tdShipmentCarrierTracking WHERE TrackingNumber='{sLabel}'").ToString().Replace("\r", ""));
        }
    }
}
