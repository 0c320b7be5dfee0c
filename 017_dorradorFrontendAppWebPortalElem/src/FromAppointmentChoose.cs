/*
 * Renders a portal element where a visitor picks a free appointment slot, then books the slot when
 * the element's form is posted. The element has two data sources. The first is a per-visitor
 * proposal, whose positions in tdAppointmentProposalPos are the allowed windows. The second is a
 * public proposal, which a logged-in user books and whose free slots are computed page by page.
 * bDraw reads the proposal and feeds an AppointmentTimeSlots calculator, then writes the slots
 * grouped by day, a form and a click script. bExecuteCmd parses the posted "ticks:ticks" key,
 * reruns the same slot calculation to confirm the slot is still free, creates the tasks, records
 * the booking, raises events and sends mail. The two methods share state through portal parameters
 * keyed by element ID and proposal ID ("SelectedTimeSlot_", "PublicProposalPage...") and through
 * the session cache entry "CurrentDynValues_<elementID>".
 */
using dorrador.TalsaLor.Base.General;
using dorrador.TalsaLor.Base.MailTools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.Sys.Data;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM {
    /// <summary>
    /// Portal element type. bDraw renders the slot picker, bExecuteCmd handles the post from the
    /// picker's form, and bOnInsertNewElement writes default properties when an editor adds the
    /// element.
    /// </summary>
    public class FromAppointmentChoose : WPElement {

        /// <summary>
        /// Returns false only when the element properties cannot be read. Every other path returns
        /// true, including error paths, which either add an error to oErrors or append nothing.
        /// </summary>
        public override bool bDraw(FastString osHTML) {
            if (!bReadProps()) return false;
            int lDuration = 0;
            int lProposalSpan = 0;

            int lDurationBefore = 0;
            int lDurationAfter = 0;
            int lFirstProposalDelay = 0;
            int lTimeModelID = 0;
            // Element drawn in place of the picker when the calculation succeeds but finds no free
            // slot.
            int lEmptyElementID = oProps.get_lProp("EmptyElementID");
            // The "Offset" property is only a starting value. Both data-source branches overwrite
            // it from the proposal record before the calculator is built.
            int lPorposalOffset = oProps.get_lProp("Offset");
            List<TimeSlot> olPossibleSlots = null;
            HashSet<int> olResourceIDs = new HashSet<int>();
            // Both proposal IDs come from portal parameters. Only the one matching the data source
            // is used; the other may be 0.
            int lAppointmentProposalID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "AppointmentProposalID");
            bool bAlreadyAccepted = false;
            // Both accepted dates default to now and are replaced only in the per-visitor branch,
            // which is the only branch that can set bAlreadyAccepted.
            DateTime dtAcceptedFrom = DateTime.Now;
            DateTime dtAcceptedTo = DateTime.Now;
            DateTime? dtFirstProposal = null;
            DateTime? dtLastProposal = null;
            int lPublicProposalID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "PublicProposalID");
            string sDateTimeFormatDay = oProps.get_sProp("DateTimeFormatDay");
            string sDateTimeFormatTime = oProps.get_sProp("DateTimeFormatTime");
            // Any Datasource value other than "PublicAppointmentProposals", including an empty
            // one, selects per-visitor proposals.
            bool bUsedForPublicProposals = oProps.get_sProp("Datasource", "") == "PublicAppointmentProposals";
            string sShortTextSelectButton = gsGetShortText("SelectButton");
            string sShortTextSubmitButton = gsGetShortText("SubmitButton");
            // The key combines the element ID with the proposal ID of the active source. For
            // example, element 12 showing public proposal 5 reads "SelectedTimeSlot_12_5". The
            // value has the same "fromTicks:toTicks" form as the slot keys written below.
            // bExecuteCmd clears this key and the matching resource key after a booking.
            string sSelectedProposalSlot = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "SelectedTimeSlot_" + lElementID + "_" + (bUsedForPublicProposals ? lPublicProposalID : lAppointmentProposalID));
            string sSelectedSlotResourceID = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "SelectedTimeSlotResID_" + lElementID + "_" + (bUsedForPublicProposals ? lPublicProposalID : lAppointmentProposalID));

            // Each CSS class follows the same rule: the "WPFormat...Ext" property wins if it is
            // not blank, otherwise the "Class..." property is used. A blank result means no class
            // attribute is written.
            string sMainContainerClass = oProps.get_sProp("WPFormatMainContainerExt");
            if (string.IsNullOrWhiteSpace(sMainContainerClass)) sMainContainerClass = oProps.get_sProp("ClassMainContainer");

            string sAcceptedTextClass = oProps.get_sProp("WPFormatAcceptedTextExt");
            if (string.IsNullOrWhiteSpace(sAcceptedTextClass)) sAcceptedTextClass = oProps.get_sProp("ClassAcceptedText");

            string sTSContainerClass = oProps.get_sProp("WPFormatTSContainerExt");
            if (string.IsNullOrWhiteSpace(sTSContainerClass)) sTSContainerClass = oProps.get_sProp("ClassTSContainer");

            string sFormContainerClass = oProps.get_sProp("WPFormatFormContainerExt");
            if (string.IsNullOrWhiteSpace(sFormContainerClass)) sFormContainerClass = oProps.get_sProp("ClassFormContainer");

            string sDayContainerClass = oProps.get_sProp("WPFormatDayContainerExt");
            if (string.IsNullOrWhiteSpace(sDayContainerClass)) sDayContainerClass = oProps.get_sProp("ClassDayContainer");

            string sEmptyDayContainerClass = oProps.get_sProp("WPFormatEmptyDayContainerExt");
            if (string.IsNullOrWhiteSpace(sEmptyDayContainerClass)) sEmptyDayContainerClass = oProps.get_sProp("ClassEmptyDayContainer");

            string sDayHeadClass = oProps.get_sProp("WPFormatDayHeadExt");
            if (string.IsNullOrWhiteSpace(sDayHeadClass)) sDayHeadClass = oProps.get_sProp("ClassDayHead");

            string sTSClass = oProps.get_sProp("WPFormatTimeSlotExt");
            if (string.IsNullOrWhiteSpace(sTSClass)) sTSClass = oProps.get_sProp("ClassTimeSlot");

            string sTSActiveClass = oProps.get_sProp("WPFormatTimeSlotSelectedExt");
            if (string.IsNullOrWhiteSpace(sTSActiveClass)) sTSActiveClass = oProps.get_sProp("ClassTimeSlotSelected");

            string sSubmitButtonClass = oProps.get_sProp("WPFormatSubmitButtonExt");
            if (string.IsNullOrWhiteSpace(sSubmitButtonClass)) sSubmitButtonClass = oProps.get_sProp("ClassSubmitButton");

            Recordset oRSPublicProposal = null;
            if (bUsedForPublicProposals) {
                #region PublicAppointmentProposals

                // A missing record or a PublicProposalID of 0 adds the translated "no proposals"
                // error and ends drawing with nothing appended.
                oRSPublicProposal = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "*", "tdPublicAppointmentProposals", "PublicProposalID=" + lPublicProposalID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (oRSPublicProposal.EOF || lPublicProposalID == 0) {
                    moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Es wurden keine Terminvorschläge bereitgestellt."));
                    return true;
                }
                // A fixed ResourceID takes precedence. Otherwise every resource of the resource
                // catalog is added, ordered by NEWID(), which gives a random order in SQL Server.
                // If neither field is positive the resource set stays empty.
                if (oRSPublicProposal["ResourceID"].lValue > 0) {
                    olResourceIDs.Add(oRSPublicProposal["ResourceID"].lValue);
                } else if (oRSPublicProposal["ResourceCatalogID"].lValue > 0) {
                    FastRecordset frs = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "ResourceID", "tdResourceCatalogResources", "ResourceCatalogID=" + oRSPublicProposal["ResourceCatalogID"].lValue, string.Empty, "NEWID()", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    while (!frs.EOF) {
                        if (!olResourceIDs.Contains(frs[0].lValue)) olResourceIDs.Add(frs[0].lValue);
                        frs.MoveNext();
                    }
                }

                // The public record supplies the same timing fields as the per-visitor header,
                // plus ProposalSpan and the first and last proposal dates used for paging.
                lDuration = oRSPublicProposal["Duration"].lValue;
                lDurationAfter = oRSPublicProposal["DurationAfter"].lValue;
                lDurationBefore = oRSPublicProposal["DurationBefore"].lValue;
                lPorposalOffset = oRSPublicProposal["PorposalOffset"].lValue;
                lFirstProposalDelay = oRSPublicProposal["FirstProposalDelay"].lValue;
                lTimeModelID = oRSPublicProposal["TimeModelID"].lValue;
                lProposalSpan = oRSPublicProposal["ProposalSpan"].lValue;
                // One day is added to DateLastProposal so that slots on that date itself still
                // fall before the upper bound. mbCheckSelectedTimeSlot applies the same extra day
                // when it rechecks a booking.
                if (DataTypeFunctions.gbDate(oRSPublicProposal["DateLastProposal"].Value)) dtLastProposal = oRSPublicProposal["DateLastProposal"].dtValue.AddDays(1);
                if (DataTypeFunctions.gbDate(oRSPublicProposal["DateFirstProposal"].Value)) dtFirstProposal = oRSPublicProposal["DateFirstProposal"].dtValue;
                // bExecuteCmd stores the posted form values under "CurrentDynValues_<elementID>".
                // Copying them to the generic "CurrentDynValues" entry, and clearing
                // "CurrentRecord", makes the values from the last submit current again when the
                // form is redrawn, for example after a failed validation.
                var oFormValues = (DynamicObject)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues_" + lElementID);
                if (oFormValues != null) {
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oFormValues);
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);
                }
                #endregion PublicAppointmentProposals
            } else {
                #region AppointmentProposals

                // Joins the proposal header with its positions, so each row is one allowed window
                // and the header columns repeat on every row.
                Recordset oRSProposal = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "tdAppointmentProposals.ProposalAccepted, tdAppointmentProposals.ConfirmedFromDate, tdAppointmentProposals.ConfirmedToDate, tdAppointmentProposals.ResourceID, tdAppointmentProposals.TimeModelID, tdAppointmentProposals.Duration,tdAppointmentProposals.DurationAfter,tdAppointmentProposals.DurationBefore,tdAppointmentProposalPos.FromDate,tdAppointmentProposalPos.ToDate,tdAppointmentProposals.PorposalOffset,tdAppointmentProposals.FirstProposalDelay",
                                   "tdAppointmentProposals INNER JOIN tdAppointmentProposalPos ON tdAppointmentProposalPos.AppointmentProposalID=tdAppointmentProposals.AppointmentProposalID", "tdAppointmentProposals.AppointmentProposalID=" + lAppointmentProposalID,
                                   "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // A proposal ID of 0 or a proposal without positions adds the "no proposals" error
                // and draws nothing.
                if (lAppointmentProposalID == 0 || oRSProposal.EOF) {
                    moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Es wurden keine Terminvorschläge bereitgestellt."));
                    return true;
                }
                // Per-visitor proposals always have exactly one resource, taken from the header.
                olResourceIDs.Add(oRSProposal["ResourceID"].lValue);
                lDuration = oRSProposal["Duration"].lValue;
                lDurationAfter = oRSProposal["DurationAfter"].lValue;
                lDurationBefore = oRSProposal["DurationBefore"].lValue;
                lPorposalOffset = oRSProposal["PorposalOffset"].lValue;
                lFirstProposalDelay = oRSProposal["FirstProposalDelay"].lValue;
                lTimeModelID = oRSProposal["TimeModelID"].lValue;

                // Every position row becomes one possible window for the calculator. In the public
                // branch olPossibleSlots stays null, and mGetFreeTimeSlotsPage supplies the window
                // later.
                olPossibleSlots = new List<TimeSlot>();

                while (!oRSProposal.EOF) {
                    olPossibleSlots.Add(new TimeSlot(oRSProposal["FromDate"].dtValue, oRSProposal["ToDate"].dtValue));
                    oRSProposal.MoveNext();
                }
                // The loop above has moved the recordset to EOF. MoveFirst is required before
                // reading the header fields, which are identical on every row.
                oRSProposal.MoveFirst();
                bAlreadyAccepted = oRSProposal["ProposalAccepted"].bValue;
                dtAcceptedFrom = oRSProposal["ConfirmedFromDate"].dtValue;
                dtAcceptedTo = oRSProposal["ConfirmedToDate"].dtValue;
                #endregion AppointmentProposals
            }

            // The calculator is configured the same way in mbCheckSelectedTimeSlot: start times
            // rounded up to the shift minute, the same time model, and the same durations before
            // and after and first-proposal delay. A slot offered here can therefore be reproduced
            // exactly when the booking is confirmed.
            AppointmentTimeSlots oApptTS = new AppointmentTimeSlots(moPortalInfo.oClientInfo, olPossibleSlots, olResourceIDs.ToList(), lDuration, lPorposalOffset);
            oApptTS.bRoundStartTimeUpToShiftMinute = true;
            oApptTS.lTimeModelID = lTimeModelID;
            oApptTS.lDurationAfter = lDurationAfter;
            oApptTS.lDurationBefore = lDurationBefore;
            oApptTS.lFirstProposalDelay = lFirstProposalDelay;

            List<TimeSlot> olFreeTimeSlots;
            // Public proposals are computed in date windows spread over pages. Per-visitor
            // proposals are computed once over all of their positions.
            if (bUsedForPublicProposals) {
                olFreeTimeSlots = mGetFreeTimeSlotsPage(oApptTS, lPublicProposalID, lFirstProposalDelay, dtFirstProposal, lProposalSpan, dtLastProposal);
            } else {
                oApptTS.bCalculateSlots();
                olFreeTimeSlots = oApptTS.oFreeTimeSlots;
            }

            // mGetFreeTimeSlotsPage returns null when the calculator reports an error, so
            // bHasError must be checked before the null test. Otherwise a calculation error would
            // be shown as the empty element.
            if (oApptTS.bHasError) {
                //Calculationerror
                if (moPortalInfo.bInEditMode) osHTML.bAppend(oApptTS.oErrorReasons.Aggregate((x, y) => "{ " + x + " } <br> { " + y + " }"));
                return true;
            } else if (olFreeTimeSlots == null || olFreeTimeSlots.Count == 0) {
                //Show empty element
                bDrawElement(osHTML, lEmptyElementID);
                return true;
            }

            osHTML.bAppend("<div");
            osHTML.bAppend(" id=\"" + sElementName + "_MainContainer\" ");
            if (!string.IsNullOrWhiteSpace(sMainContainerClass)) osHTML.bAppend(" class=\"" + sMainContainerClass + "\" ");
            // The selected key is HTML-encoded because it comes from a portal parameter and not
            // from the computed slots.
            if (!string.IsNullOrWhiteSpace(sSelectedProposalSlot)) {
                osHTML.bAppend(" selectedTimeSlot=\"" + System.Net.WebUtility.HtmlEncode(sSelectedProposalSlot) + "\" ");
            }
            osHTML.bAppend(">");

            // For a proposal that is already accepted, only the confirmation text with the
            // confirmed date and times is written. The times use the current culture's short
            // formats. Both open divs are closed and no slot list or form is rendered.
            if (bAlreadyAccepted) {
                osHTML.bAppend("<div");
                osHTML.bAppend(" id=\"" + sElementName + "_AcceptedText\" ");
                if (!string.IsNullOrWhiteSpace(sAcceptedTextClass)) osHTML.bAppend(" class=\"" + sAcceptedTextClass + "\" ");
                osHTML.bAppend(">");
                osHTML.bAppend("Termin gebucht und bestätigt! Ihr Termin ist am " + dtAcceptedFrom.ToShortDateString() + " von " + dtAcceptedFrom.ToShortTimeString() + " bis " + dtAcceptedTo.ToShortTimeString() + " Uhr.");
                osHTML.bAppend("</div>");
                osHTML.bAppend("</div>");
                return true;
            }

            osHTML.bAppend("<div");
            osHTML.bAppend(" id=\"" + sElementName + "_TSContainer\" ");
            if (!string.IsNullOrWhiteSpace(sTSContainerClass)) osHTML.bAppend(" class=\"" + sTSContainerClass + "\" ");
            osHTML.bAppend(">");

            // Tracks whether the previous calendar day had no slots, so that a run of empty days
            // produces a single empty-day container.
            bool bLastDayEmpty = false;
            TimeSpan tsOneDay = new TimeSpan(24, 0, 0);
            // Walks from the earliest to the latest slot day in steps of 24 hours of ticks. For
            // example, slots on Monday, Tuesday and Friday give a Monday container, a Tuesday
            // container, one empty container standing for both Wednesday and Thursday, and then a
            // Friday container.
            for (var lDate = olFreeTimeSlots.Min(x => x.dtDateFrom.Date.Ticks); lDate <= olFreeTimeSlots.Max(x => x.dtDateFrom.Date.Ticks); lDate += tsOneDay.Ticks) {
                if (olFreeTimeSlots.Exists(x => x.dtDateFrom.Date.Ticks == lDate)) {
                    bLastDayEmpty = false;
                    osHTML.bAppend("<div");
                    if (!string.IsNullOrWhiteSpace(sDayContainerClass)) osHTML.bAppend(" class=\"" + sDayContainerClass + "\" ");
                    osHTML.bAppend(">");

                    osHTML.bAppend("<div");
                    if (!string.IsNullOrWhiteSpace(sDayHeadClass)) osHTML.bAppend(" class=\"" + sDayHeadClass + "\" ");
                    osHTML.bAppend(">");
                    // The day heading is the first slot of that day formatted with
                    // DateTimeFormatDay, which defaults to "ddd dd.MM.yyyy" when the element is
                    // inserted.
                    osHTML.bAppend(olFreeTimeSlots.Find(x => x.dtDateFrom.Date.Ticks == lDate).dtDateFrom.ToString(sDateTimeFormatDay));
                    osHTML.bAppend("</div>");

                    string sKey = string.Empty;
                    foreach (var oTimeSlot in olFreeTimeSlots.FindAll(x => x.dtDateFrom.Date.Ticks == lDate)) {
                        // The slot key is the start and end DateTime.Ticks joined by a colon.
                        // bExecuteCmd splits the posted key on ':' and rebuilds both DateTimes
                        // from these tick values, so the format must stay the same on both sides.
                        sKey = oTimeSlot.dtDateFrom.Ticks + ":" + oTimeSlot.dtDateTo.Ticks;
                        osHTML.bAppend("<div");
                        osHTML.bAppend(" ts-data=\"" + sKey + "\" ");
                        // The resource of each slot is written as "rid". With a resource catalog,
                        // slots can belong to different resources, and the chosen one is posted
                        // back in the hidden "rid" input.
                        osHTML.bAppend(" rid=\"" + oTimeSlot.lResourceID + "\" ");
                        // The slot whose key matches the stored selection gets the selected class.
                        // Every other slot gets the normal class.
                        if (!string.IsNullOrWhiteSpace(sSelectedProposalSlot) && sKey == sSelectedProposalSlot) {
                            if (!string.IsNullOrWhiteSpace(sTSActiveClass)) osHTML.bAppend(" class=\"" + sTSActiveClass + "\" ");
                        } else {
                            if (!string.IsNullOrWhiteSpace(sTSClass)) osHTML.bAppend(" class=\"" + sTSClass + "\" ");
                        }
                        osHTML.bAppend(">");
                        osHTML.bAppend(oTimeSlot.dtDateFrom.ToString(sDateTimeFormatTime));
                        osHTML.bAppend("&nbsp;-&nbsp;");
                        osHTML.bAppend(oTimeSlot.dtDateTo.ToString(sDateTimeFormatTime));
                        osHTML.bAppend("</div>");
                    }
                    osHTML.bAppend("</div>");
                } else {
                    // Writes an empty-day container only for the first day of a run of empty days.
                    if (!bLastDayEmpty) {
                        osHTML.bAppend("<div");
                        if (!string.IsNullOrWhiteSpace(sEmptyDayContainerClass)) osHTML.bAppend(" class=\"" + sEmptyDayContainerClass + "\" ");
                        osHTML.bAppend(">");
                        osHTML.bAppend("</div>");
                    }
                    bLastDayEmpty = true;
                }
            }
            osHTML.bAppend("</div>");
            //bei PublicProposals wird ein Login vorausgesetzt
            if (!bUsedForPublicProposals || (bUsedForPublicProposals && moPortalInfo.oLogInInfo.bLoggedIn)) {
                osHTML.bAppend("<div");
                osHTML.bAppend(" id=\"" + sElementName + "_FormContainer\" ");
                if (!string.IsNullOrWhiteSpace(sFormContainerClass)) osHTML.bAppend(" class=\"" + sFormContainerClass + "\" ");
                // The form posts to the current page, addressed to this element's ID.
                string sFormLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, false, string.Empty, lElementID);
                osHTML.bAppend(">");
                osHTML.bAppend("<form ");
                osHTML.bAppend(" method=\"post\" action=\"" + sFormLink + "\"");
                osHTML.bAppend(">");
                // Child elements are drawn inside the form, so their inputs are posted together
                // with the slot. bExecuteCmd collects every posted field into the task text and
                // the session values.
                bDrawChildElements(osHTML);

                osHTML.bAppend("<button type=\"submit\" ");
                // The button stays disabled, and shows the select text instead of the submit text,
                // until a selection exists in the portal parameter.
                if (string.IsNullOrWhiteSpace(sSelectedProposalSlot)) osHTML.bAppend(" disabled=\"disabled\" ");
                osHTML.bAppend(" id=\"" + sElementName + "_submit_button\" ");
                osHTML.bAppend(" title=\"" + Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Bitte wählen Sie einen Termin aus.") + "\" ");
                if (!string.IsNullOrWhiteSpace(sSubmitButtonClass)) osHTML.bAppend(" class=\"" + sSubmitButtonClass + "\" ");
                osHTML.bAppend(">");
                osHTML.bAppend(string.IsNullOrWhiteSpace(sSelectedProposalSlot) ? sShortTextSelectButton : sShortTextSubmitButton);
                osHTML.bAppend("</button>");
                // The names "selected-ts-data" and "rid" are the form keys that bExecuteCmd reads,
                // so they must match there.
                osHTML.bAppend("<input type=\"hidden\" value=\"" + System.Net.WebUtility.HtmlEncode(sSelectedProposalSlot) + "\" name=\"selected-ts-data\" id=\"" + sElementName + "_selected_ts_data\" />");
                osHTML.bAppend("<input type=\"hidden\" value=\"" + System.Net.WebUtility.HtmlEncode(sSelectedSlotResourceID) + "\" name =\"rid\" id=\"" + sElementName + "_rid\" />");
                osHTML.bAppend("</form>");
                osHTML.bAppend("</div>");
            }
            osHTML.bAppend("</div>");
            // Server page URL handed to the client script, built from the web root and the portal
            // name.
            string sServerPageLink = moPortalInfo.oClientInfo.sWebPageRoot + "/ie50/webportal/elementtypes/AJAXTools/AJAXTools.aspx?Key=" + moPortalInfo.sPortalName + "/";
            moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalTools.js");
            moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalLoadingFunctions.js");
            // Settings serialized to JSON for OnTimeSlotClick. The two classes let the script
            // switch the highlight between slots. sInfoElementsKey is the same portal-parameter
            // key that bDraw reads the current selection from.
            Dictionary<string, object> dAdditionalParma = new Dictionary<string, object>() {
                { "sTimeSlotActiveClass", sTSActiveClass},
                { "sTimeSlotClass", sTSClass},
                { "sElementName", sElementName},
                { "sSelectedButtonText", sShortTextSelectButton},
                { "sCommitButtonText", sShortTextSubmitButton},
                { "lElementID", lElementID},
                { "sServerPage", sServerPageLink},
                { "lProposalID", bUsedForPublicProposals?lPublicProposalID: lAppointmentProposalID},
                { "sInfoElementsKey", "SelectedTimeSlot_" + lElementID + "_" + (bUsedForPublicProposals?lPublicProposalID: lAppointmentProposalID)}
            };

            // A single click listener on the main container handles clicks on every slot. It
            // passes the JSON settings as a string literal.
            osHTML.bAppend("<script>" +
                "gAddEventListener(document.getElementById('" + sElementName + "_MainContainer'),'click', function() { " +
                "OnTimeSlotClick('" + DataTypeFunctions.gsGetJSONString(dAdditionalParma) + "');});</script>");

            return true;
        }

        /// <summary>
        /// Computes the free slots for one page of a public proposal. The page number and each
        /// page's window are kept in portal parameters, the window as JSON PageParams under
        /// "PublicProposalPageValues_&lt;element&gt;_&lt;proposal&gt;_&lt;page&gt;". The first page
        /// starts at now plus the delay, and later pages start where the previous stored window
        /// ended. The window grows in 30-day steps until at least 15 days with slots are found, the
        /// end of the proposal is reached, or 25 extensions have been tried. The final window is
        /// then stored for this page.
        /// </summary>
        private List<TimeSlot> mGetFreeTimeSlotsPage(AppointmentTimeSlots oAppointmentTimeSlots, int lPublicProposalID, int lFirstProposalDelay, DateTime? dtDateFirstProposal, int lProposalSpan, DateTime? dtDateLastProposal) {
            // A ProposalSpan of 0 is treated as 720 days from now.
            if (lProposalSpan == 0) lProposalSpan = 720;
            int lPageNumber = Toolfunctions.glGetWebPortalParam(moPortalInfo, "PublicProposalPageNumber_" + lElementID + "_" + lPublicProposalID);
            // A missing page parameter reads as 0 and is treated as page 1.
            if (lPageNumber == 0) lPageNumber++;
            bool bLastPage = false;
            DateTime dtFirstPossible;
            DateTime dtLastPossible;
            PageParams oPageParams = null;

            string sPageValue = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "PublicProposalPageValues_" + lElementID + "_" + lPublicProposalID + "_" + lPageNumber);
            // There are three cases: page 1 with no stored window starts fresh, a later page with
            // no stored window continues from the previous page, and a page with a stored window
            // reuses it.
            if (string.IsNullOrEmpty(sPageValue) && lPageNumber == 1) {
                // For example, a FirstProposalDelay of 120 minutes makes the earliest start two
                // hours from now. A later DateFirstProposal replaces it.
                dtFirstPossible = DateTime.Now.AddMinutes(lFirstProposalDelay);
                if (dtDateFirstProposal != null && dtFirstPossible < dtDateFirstProposal) dtFirstPossible = (DateTime)dtDateFirstProposal;
                dtLastPossible = dtFirstPossible.AddDays(30);
            } else if (string.IsNullOrEmpty(sPageValue)) {
                string sLastValue = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "PublicProposalPageValues_" + lElementID + "_" + lPublicProposalID + "_" + (lPageNumber - 1));
                // If the previous page has no stored window, the page number is reset to 1 and the
                // method calls itself. This recursion ends because page 1 never reaches this
                // branch.
                if (string.IsNullOrEmpty(sLastValue)) {
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "PublicProposalPageNumber_" + lElementID + "_" + lPublicProposalID, "1");
                    return mGetFreeTimeSlotsPage(oAppointmentTimeSlots, lPublicProposalID, lFirstProposalDelay, dtDateFirstProposal, lProposalSpan, dtDateLastProposal);//Reset to first page
                }
                oPageParams = DataTypeFunctions.goParseJSONString<PageParams>(sLastValue);
                // The new page starts at the previous page's stored end and initially covers 30
                // days.
                dtFirstPossible = oPageParams.dtTo;
                dtLastPossible = dtFirstPossible.AddDays(30);
            } else {
                oPageParams = DataTypeFunctions.goParseJSONString<PageParams>(sPageValue);
                // A page that was already computed reuses its stored window, so navigating back
                // shows the same range. The slots inside it are still recomputed.
                dtFirstPossible = oPageParams.dtFrom;
                dtLastPossible = oPageParams.dtTo;
            }

            //Is on last Page?
            if (dtDateFirstProposal != null && dtFirstPossible < dtDateFirstProposal) dtFirstPossible = (DateTime)dtDateFirstProposal;
            // The end is capped at DateLastProposal, which already includes the extra day, or
            // otherwise at now plus the span. Hitting either cap marks this as the last page and
            // stops the extension loop.
            if (dtDateLastProposal != null) {
                if (dtLastPossible >= dtDateLastProposal) {
                    dtLastPossible = (DateTime)dtDateLastProposal;
                    bLastPage = true;
                }
            } else if (dtLastPossible >= DateTime.Now.AddDays(lProposalSpan)) {
                dtLastPossible = DateTime.Now.AddDays(lProposalSpan);
                bLastPage = true;
            }

            //Get the slots of the slot
            oAppointmentTimeSlots.gSetPossibleSlots(new List<TimeSlot>() { new TimeSlot(dtFirstPossible, dtLastPossible) });
            oAppointmentTimeSlots.bCalculateSlots();
            // On a calculation error, null is returned. bDraw checks bHasError first.
            if (oAppointmentTimeSlots.bHasError) return null;
            List<TimeSlot> olFreeSlots = new List<TimeSlot>();
            foreach (var oTimeSlot in oAppointmentTimeSlots.oFreeTimeSlots) olFreeSlots.Add(oTimeSlot);
            int iTries = 0;
            // Counts distinct days that have free slots, keyed by day of year.
            int iDays = olFreeSlots.GroupBy(x => x.dtDateFrom.DayOfYear).Count();

            //Min each day has 1 slot. Get 15 days or until last page is reached. 25 is max
            while (iDays < 15 && !bLastPage && iTries < 25) {
                iTries++;
                dtLastPossible = dtLastPossible.AddDays(30);
                if (dtDateLastProposal != null) {
                    if (dtLastPossible >= dtDateLastProposal) {
                        dtLastPossible = (DateTime)dtDateLastProposal;
                        bLastPage = true;
                    }
                } else if (dtLastPossible > DateTime.Now.AddDays(lProposalSpan)) {
                    dtLastPossible = DateTime.Now.AddDays(lProposalSpan);
                    bLastPage = true;
                }
                oAppointmentTimeSlots.oPossibleSlots[0].dtDateTo = dtLastPossible;
                oAppointmentTimeSlots.bCalculateSlots();
                // Each recomputation covers the whole window again, so olFreeSlots collects
                // repeated slots. It is used only for the distinct-day count, and the return value
                // comes from the last calculation.
                foreach (var oTimeSlot in oAppointmentTimeSlots.oFreeTimeSlots) olFreeSlots.Add(oTimeSlot);
                iDays = olFreeSlots.GroupBy(x => x.dtDateFrom.DayOfYear).Count();
            }
            // Stores the final window of this page. The next page number then starts at this dtTo.
            // For example, if page 1 ends 30 days out, page 2 begins there.
            oPageParams = new PageParams();
            oPageParams.bIsLastPage = bLastPage;
            oPageParams.dtFrom = dtFirstPossible;
            oPageParams.dtTo = dtLastPossible;
            oPageParams.lPageNumber = lPageNumber;
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "PublicProposalPageValues_" + lElementID + "_" + lPublicProposalID + "_" + lPageNumber, DataTypeFunctions.gsGetJSONString(oPageParams));
            return oAppointmentTimeSlots.oFreeTimeSlots;
        }

        /// <summary>
        /// Handles the post from the form. It validates the selection and the configured check
        /// fields, loads the proposal data, rechecks that the slot is still free, creates the main
        /// task and any before or after tasks unless event handlers supplied them, records the
        /// booking, raises the after event, clears the selection, sends mail and sets a redirect.
        /// Every user-facing failure adds an error and returns true. Only failing to read
        /// properties returns false.
        /// </summary>
        public override bool bExecuteCmd() {
            if (!bReadProps()) return false;
            // The expected value is "fromTicks:toTicks", as written by bDraw into the hidden
            // input.
            string sFromToDate = moPortalInfo.oRequest.Form["selected-ts-data"];
            string sUserComment = moPortalInfo.oRequest.Form["UserComment"];
            // The comment is cleaned by gsRemoveXSS before it reaches tasks, events and mail
            // placeholders.
            if (!string.IsNullOrWhiteSpace(sUserComment)) sUserComment = StringFunctions.gsRemoveXSS(sUserComment);
            int lTargetPageID = oProps.get_lProp("TargetPageID");
            int lMailTemplateID = 0;
            int lCancelPageID = oProps.get_lProp("CancelPageID");
            int lResourceID = 0;
            int lPublicProposalBookingID = 0;
            int lReminderMinutes = 0;
            int lBeforeTaskID = 0;
            int lAfterTaskID = 0;
            int lTaskID = 0;
            int lDurationBefore = 0;
            int lDurationAfter = 0;
            int lAppointmentType = 0;
            string sEMail = string.Empty;
            string sDescriptionLong = string.Empty;
            string sDescription = string.Empty;
            string sDestination = string.Empty;
            int lAddressID = 0;
            int lAppointmentProposalID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "AppointmentProposalID");
            int lPublicProposalID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "PublicProposalID");
            int lContactID = 0;
            string sUserName = string.Empty;
            bool bUsedForPublicProposals = oProps.get_sProp("Datasource", "") == "PublicAppointmentProposals";
            int lCaseID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CaseID");
            bool bWithSupportCase = oProps.get_bProp("WithSupportCase");

            // With no selected slot, a translated error is added and nothing is saved.
            if (string.IsNullOrEmpty(sFromToDate)) {
                moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Die Anfrage konnte nicht verarbeitet werden. Es wurde kein Termin ausgewählt.", moPortalInfo.sLanguage));
                return true;
            }

            // Both halves are parsed as Int64 ticks. A value without a colon makes the index
            // access throw, and non-numeric parts make Convert.ToInt64 throw.
            DateTime dtFrom = new DateTime(Convert.ToInt64(sFromToDate.Split(':')[0]));
            DateTime dtTo = new DateTime(Convert.ToInt64(sFromToDate.Split(':')[1]));

            // Every posted field is XSS-cleaned into oDynValues. dAddFormInfos keeps the fields
            // other than selected-ts-data, usercomment and rid (compared case-insensitively), with
            // the first occurrence of each name winning. These extra fields are listed in the task
            // text.
            DynamicObject oDynValues = new DynamicObject();
            string sS = string.Empty;
            Dictionary<string, string> dAddFormInfos = new Dictionary<string, string>();
            for (var i = 0; i < moPortalInfo.oRequest.Form.AllKeys.Length; i++) {
                sS = moPortalInfo.oRequest.Form[i];
                StringFunctions.gbRemoveXSS(ref sS);
                oDynValues.set_Prop(moPortalInfo.oRequest.Form.Keys[i], sS);
                string sFieldName = moPortalInfo.oRequest.Form.Keys[i];

                if (sFieldName.ToLower() == "selected-ts-data" || sFieldName.ToLower() == "usercomment" || sFieldName.ToLower() == "rid") continue;

                if (dAddFormInfos.ContainsKey(sFieldName)) continue;

                dAddFormInfos.Add(moPortalInfo.oRequest.Form.Keys[i], sS);
            }

            // Stored before validation so that bDraw can restore the entered values if validation
            // or booking fails. The entry is cleared only after a public booking.
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues_" + lElementID, oDynValues);

            // mbValidateCheckFields adds its own error message before returning false.
            if (!mbValidateCheckFields()) return true;

            if (bUsedForPublicProposals) {
                #region PublicAppointmentProposals

                if (!moPortalInfo.oLogInInfo.bLoggedIn) {
                    moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Sie müssen am Portal angemeldet sein, um Termine buchen zu können.", moPortalInfo.sLanguage));
                    return true;
                }
                // Address and contact come from the login. The email is taken from the contact and
                // falls back to the address when the contact has none.
                lAddressID = moPortalInfo.oLogInInfo.lAddressID;
                lContactID = moPortalInfo.oLogInInfo.lContactID;
                sEMail = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "EMail", "tdContacts", "ContactID=" + lContactID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (string.IsNullOrWhiteSpace(sEMail))
                    sEMail = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "EMail", "tdAddresses", "AddressID=" + lAddressID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // The public record supplies the task texts, location, durations, mail template
                // and appointment type.
                Recordset oRsPAB = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "*", "tdPublicAppointmentProposals", "PublicProposalID=" + lPublicProposalID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                lReminderMinutes = oRsPAB["ReminderMinutes"].lValue;
                sDescription = oRsPAB["Description"].sValue;
                sDescriptionLong = oRsPAB["DescriptionLong"].sValue;
                sDestination = oRsPAB["Location"].sValue;
                lDurationBefore = oRsPAB["DurationBefore"].lValue;
                lDurationAfter = oRsPAB["DurationAfter"].lValue;
                lMailTemplateID = oRsPAB["MailTemplateID"].lValue;
                lAppointmentType = oRsPAB["AppointmentType"].lValue;
                // The resource comes from the posted "rid", because a catalog can offer slots of
                // several resources. A non-positive value adds a generic error.
                lResourceID = DataTypeFunctions.glCInt(moPortalInfo.oRequest.Form["rid"]);
                if (lResourceID <= 0) {
                    moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Leider ist ein Fehler aufgetreten und die Anfrage konnte nicht verarbeitet werden.", moPortalInfo.sLanguage));
                    return true;
                }

                #endregion PublicAppointmentProposals
            } else {
                #region AppointmentProposals

                // The per-visitor record supplies the resource, address, contact and email. The
                // mail template and appointment type stay 0 here, so the mail template falls back
                // to the element property further down.
                Recordset oRSProposal = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "*", "tdAppointmentProposals", "AppointmentProposalID=" + lAppointmentProposalID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                lResourceID = oRSProposal["ResourceID"].lValue;
                lAddressID = oRSProposal["AddressID"].lValue;
                lContactID = oRSProposal["ContactID"].lValue;
                lReminderMinutes = oRSProposal["ReminderMinutes"].lValue;
                sEMail = oRSProposal["EMailAddress"].sValue;
                sDescription = oRSProposal["Description"].sValue;
                sDescriptionLong = oRSProposal["DescriptionLong"].sValue;
                sDestination = oRSProposal["Destination"].sValue;
                lDurationBefore = oRSProposal["DurationBefore"].lValue;
                lDurationAfter = oRSProposal["DurationAfter"].lValue;
                #endregion AppointmentProposals
            }
            // The resource's UserInitials become user, creator and planning owner of every task
            // created below.
            sUserName = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "UserInitials", "tdResources", "ResourceID=" + lResourceID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Rejects the slot if it has started, lies outside the proposal's limits, or is no
            // longer exactly free for the resource.
            if (!mbCheckSelectedTimeSlot(bUsedForPublicProposals, lAppointmentProposalID, lPublicProposalID, lResourceID, dtFrom, dtTo)) {
                moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Der von Ihnen gewählte Termin steht mittlerweile leider nicht mehr zur Verfügung. Bitte wählen Sie einen anderen Termin aus.", moPortalInfo.sLanguage));
                return true;
            }

            // Before event: handlers can set TaskID, BeforeTaskID, AfterTaskID and SupportCaseID
            // in dParams. Any ID they set to a non-zero value suppresses the matching task
            // creation below.
            var dParams = new DynamicObject();
            dParams.set_Prop("PortalInfo", moPortalInfo);
            dParams.set_Prop("FormValues", oDynValues);
            dParams.set_Prop("Element", this);
            dParams.set_Prop("UsedForPublicProposals", bUsedForPublicProposals);
            dParams.set_Prop("PublicProposalID", lPublicProposalID);
            dParams.set_Prop("AppointmentProposalID", lAppointmentProposalID);
            dParams.set_Prop("ResourceID", lResourceID);
            dParams.set_Prop("EMailAddress", sEMail);
            dParams.set_Prop("AddressID", lAddressID);
            dParams.set_Prop("ContactID", lContactID);
            dParams.set_Prop("AppointmentFrom", dtFrom);
            dParams.set_Prop("AppointmentTo", dtTo);
            dParams.set_Prop("UserComment", sUserComment);
            dParams.set_Prop("SupportCaseID", lCaseID);
            SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "Webportal", "AppointmentProposalCreateTask", string.Empty, dParams);
            lTaskID = dParams.get_lProp("TaskID");
            lBeforeTaskID = dParams.get_lProp("BeforeTaskID");
            lAfterTaskID = dParams.get_lProp("AfterTaskID");
            lCaseID = dParams.get_lProp("SupportCaseID");

            // The text is built once. The before and after tasks reuse it behind their own heading
            // line.
            string sText = msBuildTaskText(moPortalInfo.oClientInfo, sEMail, sDescription, sDescriptionLong, sUserComment, dAddFormInfos, lAddressID, lContactID, lCaseID, bWithSupportCase);
            // Only the main task uses the appointment's description as location and passes the
            // email as external attendee.
            if (lTaskID == 0) lTaskID = mlCreateAppointmentTask(moPortalInfo.oClientInfo, lResourceID, lAppointmentType, sUserName, sDescription, sDescription, sText, dtFrom, dtTo, lReminderMinutes, lAddressID, lContactID, bWithSupportCase, lCaseID, sEMail);
            // The preparation task ends at the appointment start. For example, a start of 10:00
            // with DurationBefore 30 gives a task from 09:30 to 10:00 with the same reminder.
            if (lDurationBefore > 0 && lBeforeTaskID == 0) {
                string sTextBefore = " - VORBEREITUNGS ZEIT / ANFAHRT - " + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + sText;
                lBeforeTaskID = mlCreateAppointmentTask(moPortalInfo.oClientInfo, lResourceID, lAppointmentType, sUserName, sDestination, "Vorbereitung/ Anfahrt: " + sDescription, sTextBefore, dtFrom.AddMinutes(-lDurationBefore), dtFrom, lReminderMinutes, lAddressID, lContactID, false, lCaseID);
            }
            // The follow-up task runs from the appointment end for DurationAfter minutes. A
            // reminder of -1 means no ReminderDate is set.
            if (lDurationAfter > 0 && lAfterTaskID == 0) {
                string sTextAfter = " - NACHBEREITUNGS ZEIT - " + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + sText;
                lAfterTaskID = mlCreateAppointmentTask(moPortalInfo.oClientInfo, lResourceID, lAppointmentType, sUserName, sDestination, "Nachbereitung: " + sDescription, sTextAfter, dtTo, dtTo.AddMinutes(lDurationAfter), -1, lAddressID, lContactID, false, lCaseID);
            }

            if (bUsedForPublicProposals) {
                // Booking IDs are drawn from RecordID for tdPublicAppointmentBookings. Without
                // WithSupportCase the case ID is stored as 0, even if an event handler supplied
                // one.
                lPublicProposalBookingID = RecordID.glGetNextRecordID(moPortalInfo.oClientInfo, "tdPublicAppointmentBookings");
                if (!bWithSupportCase) {
                    lCaseID = 0;
                }
                string sBuilder = "";
                sBuilder = "INSERT INTO tdPublicAppointmentBookings (BookingID, PublicProposalID,AddressID, ContactID,CreationDate,ResourceID, FromDate, ToDAte,TaskID, BeforeTaskID, AfterTaskID, CaseID) VALUES ("
                + lPublicProposalBookingID + "," + lPublicProposalID + "," + lAddressID + "," + lContactID + "," + DateTime.Now.gs2Sql() + "," + lResourceID + "," + dtFrom.gs2Sql() + "," + dtTo.gs2Sql() + "," + lTaskID + "," + lBeforeTaskID + "," + lAfterTaskID + "," + lCaseID + ")";
                DataMethods2.glDBExecute(moPortalInfo.oClientInfo, sBuilder);
                // After a successful public booking the cached form values are dropped, so the
                // next draw starts empty.
                moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "Form", "CurrentDynValues_" + lElementID);
            } else {
                // For a per-visitor proposal, the task IDs, ProposalAccepted and the confirmed
                // window are written on the proposal. bDraw reads these fields to show the
                // accepted text.
                var sBuilder = "BeforeTaskID=" + lBeforeTaskID + ", AfterTaskID=" + lAfterTaskID + ", TaskID = " + lTaskID + ",ProposalAccepted=-1, ConfirmedFromDate=" + dtFrom.gs2Sql() + ", ConfirmedToDate=" + dtTo.gs2Sql();
                DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdAppointmentProposals", sBuilder, "AppointmentProposalID=" + lAppointmentProposalID);
            }
            // The after event gets the same data as the before event, plus the booking ID, which
            // is 0 for per-visitor proposals.
            var dParams2 = new DynamicObject();
            dParams2.set_Prop("PortalInfo", moPortalInfo);
            dParams2.set_Prop("FormValues", oDynValues);
            dParams2.set_Prop("Element", this);
            dParams2.set_Prop("UsedForPublicProposals", bUsedForPublicProposals);
            dParams2.set_Prop("PublicProposalBookingID", lPublicProposalBookingID);
            dParams2.set_Prop("PublicProposalID", lPublicProposalID);
            dParams2.set_Prop("AppointmentProposalID", lAppointmentProposalID);
            dParams2.set_Prop("ResourceID", lResourceID);
            dParams2.set_Prop("EMailAddress", sEMail);
            dParams2.set_Prop("AddressID", lAddressID);
            dParams2.set_Prop("ContactID", lContactID);
            dParams2.set_Prop("AppointmentFrom", dtFrom);
            dParams2.set_Prop("AppointmentTo", dtTo);
            dParams2.set_Prop("UserComment", sUserComment);
            dParams2.set_Prop("SupportCaseID", lCaseID);
            SysEvents.gbRaiseAfterEventObject(moPortalInfo.oClientInfo, "WebPortal", "FromAppointmentChoose_SaveAppointment", string.Empty, dParams2);

            // Clears the stored selection and resource for this element and proposal, so a redraw
            // shows no selected slot.
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "SelectedTimeSlot_" + lElementID + "_" + (bUsedForPublicProposals ? lPublicProposalID : lAppointmentProposalID), string.Empty);
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "SelectedTimeSlotResID_" + lElementID + "_" + (bUsedForPublicProposals ? lPublicProposalID : lAppointmentProposalID), string.Empty);
            //Mail
            if (lMailTemplateID == 0) lMailTemplateID = oProps.get_lProp("MailTemplateID");
            if (lMailTemplateID > 0 && !string.IsNullOrWhiteSpace(sEMail)) {
                Dictionary<string, string> dPlaceholders = moGetEMailPlaceholders(bUsedForPublicProposals, lAppointmentProposalID, lPublicProposalID, lPublicProposalBookingID, lCancelPageID, sUserComment, lCaseID, bWithSupportCase);
                var sDefaultFromMail = EMailAddress.GetDefaultFromEMail(moPortalInfo.oClientInfo);
                MailTools.gbSendMailTemplate(moPortalInfo.oClientInfo, lMailTemplateID, lAddressID, lContactID, sDefaultFromMail, sEMail, dPlaceholders.Keys.ToArray(), dPlaceholders.Values.ToArray());
            }

            // The redirect is set only when a target page is configured. Otherwise the current
            // page is redrawn.
            if (lTargetPageID > 0) {
                moPortalInfo.sRedirectLink = Links.gsGetPageLink(moPortalInfo, lTargetPageID);
            }

            return true;
        }

        /// <summary>
        /// Builds the "$Name$" placeholders for the confirmation mail. Every selected column
        /// becomes a placeholder; for example, the column Destination gives "$Destination$". The
        /// public query aliases Location AS Destination and the booking dates as ConfirmedFromDate
        /// and ConfirmedToDate, so both sources produce the same placeholder names. Formatted dates
        /// and times, the cancel link, resource person data, the comment and support case data are
        /// added to these.
        /// </summary>
        private Dictionary<string, string> moGetEMailPlaceholders(bool bUsedForPublicProposals, int lAppointmentProposalID, int lPublicProposalID, int lPublicProposalBookingID, int lCancelPageID, string sUserComment, int lCaseID, bool bWithSupportCase) {
            Dictionary<string, string> dPlaceholders = new Dictionary<string, string>();
            #region AppointmentInfos

            string sSelect = string.Empty;
            string sTableName = string.Empty;
            string sWhere = string.Empty;

            if (bUsedForPublicProposals) {
                sSelect = "B.FromDate AS ConfirmedFromDate, B.ToDate AS ConfirmedToDate, PAP.Location AS Destination, PAP.Description, PAP.DescriptionLong, PAP.Duration,B.ResourceID";
                sTableName = "tdPublicAppointmentBookings B INNER JOIN tdPublicAppointmentProposals PAP ON PAP.PublicProposalID=B.PublicProposalID";
                sWhere = "B.BookingID=" + lPublicProposalBookingID;
            } else {
                sSelect = "ConfirmedFromDate,ConfirmedToDate, Destination, Description, DescriptionLong, Duration,ResourceID";
                sTableName = "tdAppointmentProposals";
                sWhere = "AppointmentProposalID=" + lAppointmentProposalID;
            }

            Recordset rsAppoints;
            // Reads the booking just inserted, or the proposal just updated with its confirmed
            // dates. No row means only the comment and case placeholders are produced.
            rsAppoints = rsAppoints = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, sSelect, sTableName, sWhere, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (!rsAppoints.EOF) {
                foreach (Field oField in rsAppoints.Fields) {
                    dPlaceholders.Add("$" + oField.Name + "$", oField.sValue);
                }

                dPlaceholders.Add("$AppointmentFromDate$", rsAppoints["ConfirmedFromDate"].dtValue.ToShortDateString());
                dPlaceholders.Add("$AppointmentToDate$", rsAppoints["ConfirmedToDate"].dtValue.ToShortDateString());
                // Times use the fixed "HH:mm" format, and dates use the current culture's short
                // date format.
                dPlaceholders.Add("$AppointmentFromTime$", rsAppoints["ConfirmedFromDate"].dtValue.ToString("HH:mm"));
                dPlaceholders.Add("$AppointmentToTime$", rsAppoints["ConfirmedToDate"].dtValue.ToString("HH:mm"));
                var sCancelLink = string.Empty;
                // The cancel link carries the booking ID for public proposals and the proposal ID
                // otherwise. It stays empty when no cancel page is configured.
                if (lCancelPageID > 0) sCancelLink = Links.gsGetPageLink(moPortalInfo, lCancelPageID, 0, false, (bUsedForPublicProposals ? "PublicProposalBookingID=" + lPublicProposalBookingID : "AppointmentProposalID=" + lAppointmentProposalID));
                dPlaceholders.Add("$CancelLink$", sCancelLink);
                var lResourceID = rsAppoints["ResourceID"].lValue;
                // The resource is linked through its UserInitials to an employee account and then
                // to that employee's address. The LEFT JOINs keep the row when either link is
                // missing, leaving the name fields empty.
                Recordset rs = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "tdAddresses.EMail, tdAddresses.Name1, tdAddresses.Name2, tdAddresses.AddrTitle, tdResources.ResourceDesc", "tdResources LEFT JOIN tdEmployees ON  tdResources.UserInitials = tdEmployees.UserAccount LEFT JOIN tdAddresses ON tdEmployees.AddressID = tdAddresses.AddressID", "tdResources.ResourceID = " + lResourceID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                dPlaceholders.Add("$ResourceName1$", rs["Name1"].sValue);
                dPlaceholders.Add("$ResourceName2$", rs["Name2"].sValue);
                dPlaceholders.Add("$ResourceEMail$", rs["EMail"].sValue);
                dPlaceholders.Add("$ResourceTitle$", rs["AddrTitle"].sValue);
                dPlaceholders.Add("$ResourceDesc$", rs["ResourceDesc"].sValue);
            }

            #endregion AppointmentInfos

            // Added only if no selected column already produced "$UserComment$", which avoids a
            // duplicate key.
            if (!dPlaceholders.ContainsKey("$UserComment$")) dPlaceholders.Add("$UserComment$", sUserComment);

            // Case placeholders exist only with WithSupportCase and a positive case ID. They are
            // empty strings when the case row is not found.
            if (bWithSupportCase && lCaseID > 0) {
                string sNumber = string.Empty;
                string sDescr = string.Empty;
                Recordset oRs = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "CaseNumber, CaseDesc", "tdSupportCases", "CaseID=" + lCaseID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!oRs.EOF) {
                    sNumber = oRs["CaseNumber"].sValue;
                    sDescr = oRs["CaseDesc"].sValue;
                }
                dPlaceholders.Add("$SupportCaseNumber$", sNumber);
                dPlaceholders.Add("$SupportCaseDesc$", sDescr);
            }
            return dPlaceholders;
        }

        /// <summary>
        /// Builds the German plain-text task body, using vbCrLf line breaks. The address and
        /// contact lines appear only for positive IDs. With WithSupportCase the description line
        /// appears only when a case ID exists, and then includes the case number. Without it, the
        /// line is always written. Extra posted fields follow as "name: value" lines.
        /// </summary>
        private string msBuildTaskText(ClientInfo oClientInfo, string sEMailAddress, string sDescription, string sDescriptionLong, string sUserComment, Dictionary<string, string> oAddFormInfos, int lAddressID, int lContactID, int lCaseID, bool bWithSupportCase) {
            FastString sText = new FastString();
            sText.bAppend("Terminanfrage im Webportal angenommen!");
            sText.bAppend(StringFunctions.vbCrLf());
            // Records the booking moment in server local time with a fixed day-month-year format.
            sText.bAppend("Zeitpunkt der Annahme: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            sText.bAppend(StringFunctions.vbCrLf());
            sText.bAppend(StringFunctions.vbCrLf());
            sText.bAppend("Teilnehmer 2 (Email): " + sEMailAddress);
            sText.bAppend(StringFunctions.vbCrLf());
            if (lAddressID > 0) {
                sText.bAppend("Teilnehmer 2 (Adresse): " + DataMethods.gsGetDBValue(oClientInfo, "AddressNumber + ' ' + Matchcode", "tdAddresses", "AddressID=" + lAddressID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
                sText.bAppend(StringFunctions.vbCrLf());
            }
            if (lContactID > 0) {
                sText.bAppend("Teilnehmer 2 (Ansprechpartner): " + DataMethods.gsGetDBValue(oClientInfo, "ContactNumber + ' ' + Matchcode", "tdContacts", "ContactID=" + lContactID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
                sText.bAppend(StringFunctions.vbCrLf());
            }
            sText.bAppend(StringFunctions.vbCrLf());

            if (bWithSupportCase) {
                if (lCaseID > 0) {
                    var sCaseNumber = DataMethods.gsGetDBValue(oClientInfo, "CaseNumber", "tdSupportCases", "CaseID=" + lCaseID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    sText.bAppend("Termin Bezeichnung: " + sDescription + "  Supportfall " + sCaseNumber);
                    sText.bAppend(StringFunctions.vbCrLf());
                }
            } else {
                sText.bAppend("Termin Bezeichnung: " + sDescription);
                sText.bAppend(StringFunctions.vbCrLf());
            }

            sText.bAppend("Termin Beschreibung: " + sDescriptionLong);
            sText.bAppend(StringFunctions.vbCrLf());
            sText.bAppend(StringFunctions.vbCrLf());
            sText.bAppend("Kommentar (Teilnehmer 2): " + sUserComment);
            sText.bAppend(StringFunctions.vbCrLf());

            if (oAddFormInfos != null && oAddFormInfos.Count > 0) {
                sText.bAppend(StringFunctions.vbCrLf());
                sText.bAppend("Weitere Formulardaten:");
                sText.bAppend(StringFunctions.vbCrLf());

                foreach (var key in oAddFormInfos.Keys) {
                    sText.bAppend(key + ": ");
                    sText.bAppend(oAddFormInfos[key]);
                    sText.bAppend(StringFunctions.vbCrLf());
                }
            }

            return sText.sString;
        }

        /// <summary>
        /// Returns true only if the requested window can still be booked. The start must lie in the
        /// future. A public proposal's window must respect DateFirstProposal, DateLastProposal plus
        /// one day, or else the span from now. A per-visitor window must lie entirely inside one
        /// position. A fresh calculation over exactly that window must then yield one free slot
        /// equal to it. For example, a request for 10:00 to 10:30 fails if the resource has been
        /// booked from 10:15 in the meantime.
        /// </summary>
        private bool mbCheckSelectedTimeSlot(bool bUsedForPublicProposals, int lAppointmentProposalID, int lPublicProposalID, int lResourceID, DateTime dtFrom, DateTime dtTo) {
            Recordset orsProp = null;
            if (dtFrom < DateTime.Now) return false;
            if (bUsedForPublicProposals && lPublicProposalID > 0) {
                orsProp = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "*", "tdPublicAppointmentProposals", "PublicProposalID=" + lPublicProposalID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // An empty date field is treated as no limit.
                DateTime? oDateFirstProposal = string.IsNullOrEmpty(orsProp["DateFirstProposal"].sValue) ? (DateTime?)null : orsProp["DateFirstProposal"].dtValue;
                DateTime? oDateLastProposal = string.IsNullOrEmpty(orsProp["DateLastProposal"].sValue) ? (DateTime?)null : orsProp["DateLastProposal"].dtValue;
                int iProposalSpan = orsProp["ProposalSpan"].lValue;
                if (oDateFirstProposal != null && dtFrom < oDateFirstProposal) return false;
                if (oDateLastProposal != null) {
                    // The extra day matches the upper bound bDraw uses, so slots on the last
                    // proposal date remain valid.
                    if (dtTo > ((DateTime)oDateLastProposal).AddDays(1)) return false;
                } else if (iProposalSpan > 0) {
                    // A ProposalSpan of 0 skips this check.
                    if (dtTo > DateTime.Now.AddDays(iProposalSpan)) return false;
                }
            } else if (!bUsedForPublicProposals && lAppointmentProposalID > 0) {
                // The window must fit inside a single position row, with FromDate at or before the
                // start and ToDate at or after the end.
                if (!DataMethods.gbDBExists(moPortalInfo.oClientInfo, "1", "tdAppointmentProposalPos", "AppointmentProposalID = " + lAppointmentProposalID + " AND FromDate <= " + dtFrom.gs2Sql() + " AND ToDate >= " + dtTo.gs2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceClient)) {
                    return false;
                }
                orsProp = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "*", "tdAppointmentProposals", "AppointmentProposalID=" + lAppointmentProposalID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // For per-visitor proposals the resource stored on the proposal replaces the
                // resource passed in.
                lResourceID = orsProp["ResourceID"].lValue;
            } else return false;

            int iDurationBefore = orsProp["DurationBefore"].lValue;
            int iDurationAfter = orsProp["DurationAfter"].lValue;
            int iDuration = orsProp["Duration"].lValue;
            int iTimeModelID = orsProp["TimeModelID"].lValue;
            int iFirstProposalDelay = orsProp["FirstProposalDelay"].lValue;
            int iPorposalOffset = orsProp["PorposalOffset"].lValue;

            // The calculator is restricted to the requested window and the single resource. Its
            // settings match those used in bDraw, so an untouched slot reappears identically.
            AppointmentTimeSlots oApptTS = new AppointmentTimeSlots(moPortalInfo.oClientInfo, dtFrom, dtTo, lResourceID, iDuration, iPorposalOffset);
            oApptTS.bRoundStartTimeUpToShiftMinute = true;
            oApptTS.lTimeModelID = iTimeModelID;
            oApptTS.lDurationAfter = iDurationAfter;
            oApptTS.lDurationBefore = iDurationBefore;
            oApptTS.lFirstProposalDelay = iFirstProposalDelay;
            oApptTS.bCalculateSlots();

            return oApptTS.oFreeTimeSlots.Count == 1 && oApptTS.oFreeTimeSlots[0].dtDateFrom == dtFrom && oApptTS.oFreeTimeSlots[0].dtDateTo == dtTo;
        }

        /// <summary>
        /// Creates and saves one appointment with a single resource allocation, then sets the
        /// resulting resource planning's Owner to sUserName. sExtAttendees is combined with the
        /// address and contact into the ExtAttendees text. A reminder of -1 leaves ReminderDate
        /// unset, while 0 puts the reminder at the start. With WithSupportCase, TaskCommand links
        /// the task to the case as "SupportCases;&lt;caseID&gt;".
        /// </summary>
        private int mlCreateAppointmentTask(ClientInfo oClientInfo, int lResourceID, int lAppointmentTypeID, string sUserName, string sDestination, string sTaskDesc, string sTaskText, DateTime dtFrom, DateTime dtTo, int lReminderMinutes, int lAddressID, int lContactID, bool bWithSupportCase, int lCaseID, string sExtAttendees = "") {
            EMailAddress oEMailAddress = new EMailAddress();
            oEMailAddress.lAddressID = lAddressID;
            oEMailAddress.lContactID = lContactID;
            oEMailAddress.sEMail = sExtAttendees;
            int lTaskID = 0;
            int lResourcePlanningID = 0;
            Appointment oAppointment = new Appointment();
            oAppointment.gbNew(moPortalInfo.oClientInfo);
            oAppointment.oMember.set_Prop("UserName", sUserName);
            oAppointment.oMember.set_Prop("CreatorName", sUserName);
            oAppointment.oMember.set_Prop("CreationDate", DateTime.Now);
            oAppointment.oMember.set_Prop("TaskLocation", sDestination);
            oAppointment.oMember.set_Prop("TaskDesc", sTaskDesc);
            oAppointment.oMember.set_Prop("TaskText", sTaskText);
            oAppointment.oMember.set_Prop("AppointmentTypeID", lAppointmentTypeID);
            oAppointment.oMember.set_Prop("TaskDate", dtFrom);
            if (lReminderMinutes > -1) oAppointment.oMember.set_Prop("ReminderDate", dtFrom.AddMinutes(-lReminderMinutes));
            oAppointment.oMember.set_Prop("TaskDueDate", dtTo);
            // Date fields carry the full DateTime values, while the time fields hold short time
            // strings in the current culture.
            oAppointment.oMember.set_Prop("TaskTimeFrom", dtFrom.ToShortTimeString());
            oAppointment.oMember.set_Prop("TaskTimeTo", dtTo.ToShortTimeString());
            oAppointment.oMember.set_Prop("ExtAttendees", oEMailAddress.sAddress);
            if (bWithSupportCase) {
                var sTaskCommand = "SupportCases;" + lCaseID;
                oAppointment.oMember.set_Prop("TaskCommand", sTaskCommand);
            }
            AppointmentResource oApptResource = new AppointmentResource();
            oApptResource.lResourceID = lResourceID;
            oApptResource.sAllocationDesc = sTaskDesc;
            oAppointment.AppointmentResources.bAdd(oApptResource);

            // Saving returns the new task ID, which is used to find the planning row below.
            lTaskID = oAppointment.glSave(moPortalInfo.oClientInfo, false, false, true);

            //Set the owner of the planning
            lResourcePlanningID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "ResourcePlanningID", "tsTasks", "TaskId=" + lTaskID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdResourcePlannings", "Owner = " + sUserName.gs2Sql(), "PlanningID=" + lResourcePlanningID);
            return lTaskID;
        }

        /// <summary>
        /// Defaults for a newly inserted element: day and time formats, the two button texts, and
        /// the per-visitor data source.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo) {
            EditTools.gbSetElementPropertyValue(oClientInfo, lElementID, "DateTimeFormatDay", "ddd dd.MM.yyyy");
            EditTools.gbSetElementPropertyValue(oClientInfo, lElementID, "DateTimeFormatTime", "HH:mm");
            EditTools.gbSetElementTextTrans(oClientInfo, lElementID, "SubmitButton", "Termin jetzt buchen");
            EditTools.gbSetElementTextTrans(oClientInfo, lElementID, "SelectButton", "Bitte wählen Sie einen Termin");
            EditTools.gbSetElementPropertyValue(oClientInfo, lElementID, "Datasource", "AppointmentProposals");
            return true;
        }

        /// <summary>
        /// Checks posted fields against element properties. A field is checked only if the property
        /// "Check_&lt;name&gt;" equals the field name, ignoring case. An empty value, or one
        /// shorter than "CheckLen_&lt;name&gt;", fails. The message comes from the element text
        /// "CheckField_&lt;name&gt;" or "CheckFieldLen_&lt;name&gt;", or else from a translated
        /// generic text with the label from the Contacts data source fields. The first failure adds
        /// its message and returns false.
        /// </summary>
        private bool mbValidateCheckFields() {
            string sMsg = "";
            ClientInfo oClientInfo = moPortalInfo.oClientInfo;
            DynamicObject oDynValues = new DynamicObject();
            string sS = string.Empty;
            // Field values are XSS-cleaned the same way as in bExecuteCmd before they are checked.
            for (int i = 0; i <= moPortalInfo.oRequest.Form.Count - 1; i++) {
                sS = moPortalInfo.oRequest.Form[i];
                StringFunctions.gbRemoveXSS(ref sS);
                oDynValues.set_Prop(moPortalInfo.oRequest.Form.Keys[i], sS);
            }
            for (int i = 0; i <= oDynValues.lPropertyCount - 1; i++) {
                DynamicObjectProperty oPropValue = oDynValues.get_oProperty(i);
                string sFieldName = oPropValue.sName;
                if (sFieldName.ToLower() ==
                  oProps.get_sProp("Check_" + sFieldName, "").ToLower()) {
                    string sFieldValue = DataTypeFunctions.gsCStr(oPropValue.vntValue);

                    if (sFieldValue.bIsNullOrEmpty()) {
                        sMsg = gsGetShortText("CheckField_" + sFieldName);
                        if (sMsg.bIsNullOrEmpty()) {
                            sMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Bitte geben Sie einen Wert für das Feld $1 an.", moPortalInfo.sLanguage);
                            string sLabel = DataMethods.gsGetDBValue(oClientInfo, "FieldDesc", "tdWPDataSourceFields", "DataSourceName='Contacts' AND FieldName=" + sFieldName.gsStr2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            sLabel = Dictionary.gsTranslateUserLanguage(oClientInfo, sLabel, moPortalInfo.sLanguage);
                            sMsg = StringFunctions.Replace(sMsg, "$1", sLabel, true);
                        }
                        moPortalInfo.oClientInfo.oErrors.bAdd(sMsg);
                        return false;
                    }

                    // For example, Check_Phone set to "Phone" and CheckLen_Phone set to 6 reject
                    // the value "123", with "$2" replaced by 6 in the generic message.
                    int lMinLen = oProps.get_lProp("CheckLen_" + sFieldName);
                    if (lMinLen > 0 && sFieldValue.Len() < lMinLen) {
                        sMsg = gsGetShortText("CheckFieldLen_" + sFieldName);
                        if (sMsg.bIsNullOrEmpty()) {
                            sMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Bitte geben Sie im Feld $1 mindestens $2 Zeichen an.", moPortalInfo.sLanguage);
                            string sLabel = DataMethods.gsGetDBValue(oClientInfo, "FieldDesc", "tdWPDataSourceFields", "DataSourceName='Contacts' AND FieldName=" + sFieldName.gsStr2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            sLabel = Dictionary.gsTranslateUserLanguage(oClientInfo, sLabel, moPortalInfo.sLanguage);
                            sMsg = StringFunctions.Replace(sMsg, "$1", sLabel, true);
                            sMsg = StringFunctions.Replace(sMsg, "$2", lMinLen, true);
                        }
                        moPortalInfo.oClientInfo.oErrors.bAdd(sMsg);
                        return false;
                    }
                } // if keyname...
            } // for

            return true;
        }

        /// <summary>
        /// Checks four fixed form fields and returns the translated message of the first one found
        /// missing or empty. It returns an empty string when all four are present.
        /// </summary>
        private string msValidateInputs() {
            string sMsg = string.Empty;
            Dictionary<string, string> dInputs = new Dictionary<string, string>();
            dInputs.Add("EMailAddress", "Bitte geben Sie Ihre E-Mail-Adresse an.");
            dInputs.Add("Lastname", "Bitte geben Sie Ihren Namen an.");
            dInputs.Add("Firstname", "Bitte geben Sie Ihren Vornamen an.");
            dInputs.Add("PrivatePolicyAccpeted", "Bitte lesen und bestätigen Sie die Datenschutzbestimmungen.");

            string sInput = string.Empty;
            foreach (string key in dInputs.Keys) {
                sInput = moPortalInfo.oRequest.Form[key];
                if (string.IsNullOrEmpty(sInput)) {
                    sMsg = dInputs[key];
                    break;
                }
            }

            if (!string.IsNullOrEmpty(sMsg))
                sMsg = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sMsg, moPortalInfo.sLanguage);

            return sMsg;
        }
    }
}
