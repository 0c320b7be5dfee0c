/*
 * Portal form element for cancelling a booked appointment, either a public appointment booking or
 * an appointment proposal, chosen by UseForPublicProposal. bDraw first checks that the booking
 * still exists and is active. If it is not, it adds a translated error to the client's error list
 * and draws nothing; otherwise it renders a post form containing the child elements and a submit
 * button. bExecuteCmd handles the cancellation: it deletes the tasks linked to the record and, for
 * public bookings, sets State to 1 and saves the sanitised cancel comment. bOnInsertNewElement
 * presets the DataSource property.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Resources;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    public class FormAppointmentCancel : WPElement
    {
        /// <summary>
        /// Returns false only when properties cannot be read. The error paths return true after
        /// adding their message, so the page still renders without the form.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
                return false;

            // This flag selects both the check done here and the table that bExecuteCmd updates.
            // It must be the same property in both methods.
            bool bUseForPublicProposal = oProps.get_bProp("UseForPublicProposal", false);

            int lTargetPageID = oProps.get_lProp("TargetPageID", 0);
            string sButtonText = gsGetShortText("CancelText");
            // The button class is taken from WPFormatButtonExt first and falls back to
            // ClassButton.
            string sClass = oProps.get_sProp("WPFormatButtonExt", "");
            if(string.IsNullOrEmpty(sClass))
                sClass = oProps.get_sProp("ClassButton", "");


            // Prüfen, ob der Termin noch vorhanden ist.
            if (bUseForPublicProposal)
            {
                // The check runs only for a positive booking ID. With no ID the form is drawn
                // without any check.
                int lBookingID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "PublicProposalBookingID");
                if (lBookingID>0)
                {
                    string sErrorText = string.Empty;

                    FastRecordset frecBookings = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo,
                            "State",
                            "tdPublicAppointmentBookings",
                            "tdPublicAppointmentBookings.BookingID=" + lBookingID.ToString(),
                            "",
                            "",
                            PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    // The first selected field is State. Judging by the messages, 1 means already
                    // cancelled and 2 means deleted. Any other state, or no row, decides whether
                    // the form is shown.
                    if(frecBookings.EOF)
                    {
                        sErrorText = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Es wurde kein gebuchter Termin gefunden.", moPortalInfo.sLanguage);
                        moPortalInfo.oClientInfo.oErrors.bAdd(sErrorText);
                      return true;
                    }
                    if (frecBookings[0].lValue == 1)
                    {
                        sErrorText = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Dieser Termin wurde bereits storniert.", moPortalInfo.sLanguage);
                        moPortalInfo.oClientInfo.oErrors.bAdd(sErrorText);
                        return true;
                    }
                    if (frecBookings[0].lValue == 2)
                    {
                        sErrorText = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Dieser Termin wurde gelöscht.", moPortalInfo.sLanguage);
                        moPortalInfo.oClientInfo.oErrors.bAdd(sErrorText);
                       return true;
                    }
                }


            }
            else
            {
                // For proposals, cancellation is offered only when ProposalAccepted is true. A
                // missing row also reads as false through the default and shows the "no booked
                // appointment" error. An ID of 0 skips the check.
                int lAppointmentProposalID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "AppointmentProposalID");
                if(lAppointmentProposalID > 0)
                {
                    if(!DataMethods.gbGetDBValue(moPortalInfo.oClientInfo, "ProposalAccepted", "tdAppointmentProposals", "AppointmentProposalID=" + lAppointmentProposalID.ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        string sErrorText = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Es wurde kein gebuchter Termin gefunden.", moPortalInfo.sLanguage);
                        moPortalInfo.oClientInfo.oErrors.bAdd(sErrorText);
                        return true;
                    }
                }


            }


            string sFormAction = string.Empty;


            // Without a configured target page the form posts back to the current page.
            if (lTargetPageID == 0)
                lTargetPageID = this.moPage.lCurrentPageID;
            // The element ID is passed into the link, tying the post back to this element.
            sFormAction = Links.gsGetPageLink(moPortalInfo, lTargetPageID, 0, false, string.Empty, this.lElementID);



            // Neues Formular
            osHTML.bAppend("<form id=\"" + sElementName + "\" ");
            osHTML.bAppend(" method=\"post\" action=\"" + sFormAction + "\">");

            // Draw Child Elements
            bDrawChildElements(osHTML);

            // Button
            osHTML.bAppend("<button type=\"submit\" ");
            // The button id is the element name plus "_submit_button", so each cancel form on a
            // page gets a distinct button id.
            osHTML.bAppend(" id=\"" + sElementName + "_submit_button\" ");
            if (!string.IsNullOrWhiteSpace(sClass))
                osHTML.bAppend(" class=\"" + sClass + "\" ");
            osHTML.bAppend(">");
            osHTML.bAppend(sButtonText);
            osHTML.bAppend("</button>");


            osHTML.bAppend("</form>" );

            return true;
        }


        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            // New elements get "PublicProposalBookings" as their DataSource property.
            dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementPropertyValue(oClientInfo, this.lElementID, "DataSource", "PublicProposalBookings");
            return true;
        }



        /// <summary>
        /// The same UseForPublicProposal flag decides between a booking and a proposal. The record
        /// ID comes from the portal parameters, not from the posted form.
        /// </summary>
        public override bool bExecuteCmd()
        {
            if (!bReadProps())
                return false;

            bool bUseForPublicProposal = oProps.get_bProp("UseForPublicProposal", false);


            // The posted CancelComment field is passed through gsRemoveXSS only when it contains
            // non-whitespace text.
            string sCancelComment = moPortalInfo.oRequest.Form["CancelComment"];
            if (!string.IsNullOrWhiteSpace(sCancelComment)) 
                sCancelComment = sCancelComment.gsRemoveXSS();
                

            string sEditTable;
            string sFilter;


            // Table and filter are chosen together; the same filter is used both for reading the
            // task IDs and for the update.
            if (bUseForPublicProposal)
            {
                sEditTable = "tdPublicAppointmentBookings";
                sFilter = "BookingID=" + Toolfunctions.glGetWebPortalParam(moPortalInfo, "PublicProposalBookingID");
            }
            else
            {
                sEditTable = "tdAppointmentProposals";
                sFilter = "AppointmentProposalID=" + Toolfunctions.glGetWebPortalParam(moPortalInfo, "AppointmentProposalID");
            }

            // Up to three linked tasks (main, before, after) are read from the one matching row.
            var recProposal = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "TaskID, BeforeTaskID, AfterTaskID", sEditTable, sFilter, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!recProposal.EOF)
            {
                // Each task is deleted only when its ID is positive, so 0 or empty IDs are
                // skipped.
                if (recProposal["TaskID"].lValue > 0)
                    ToolFunctions.gbDelTask(moPortalInfo.oClientInfo, recProposal["TaskID"].sValue, true);
                if (recProposal["BeforeTaskID"].lValue > 0)
                    ToolFunctions.gbDelTask(moPortalInfo.oClientInfo, recProposal["BeforeTaskID"].sValue, true);
                if (recProposal["AfterTaskID"].lValue > 0)
                    ToolFunctions.gbDelTask(moPortalInfo.oClientInfo, recProposal["AfterTaskID"].sValue, true);
            }


            // Only public bookings get a status change: State becomes 1, the value bDraw treats as
            // already cancelled. The comment is cut to 1024 characters and stored through gs2Sql.
            // Proposals only lose their tasks.
            if(bUseForPublicProposal)
                DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, sEditTable, "[State]=1,CancelComment=" + sCancelComment.gsLeft(1024).gs2Sql(), sFilter);


            return true;
        }







    }


}
