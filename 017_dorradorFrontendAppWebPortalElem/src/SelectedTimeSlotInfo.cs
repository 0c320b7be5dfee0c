/*
 * Shows the time slot chosen in an appointment-choice element. bDraw builds the parameter name
 * from the configured choose element id and either PublicProposalID or AppointmentProposalID,
 * depending on the Datasource property. It reads the stored slot and renders it through
 * gsGetInnerHTML. The empty-text class is used when no slot is stored. The div's key and elementId
 * attributes expose that parameter name and this element's id. bOnInsertNewElement seeds the
 * default template texts.
 */
using System;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using ElementAttributes = dorrador.FrontendApp.WebPortal.Base.ElementAttributes;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    [ElementAttributes(
    sCateg = "CRM",
    sName = "SelectedTimeSlotInfo",
    sDescTS = "@SelectedTimeSlotInfo",
    lLabelID = 70412,
    lSortOrder = 10
    )]
    public class SelectedTimeSlotInfo : WPElement
    {
        /// <summary>
        /// The slot is "from:to", each part a tick count turned into a DateTime, so at least two
        /// parts are needed. $1 and $2 become full weekday names, $3 and $4 short ones, $5 and $6
        /// dd.MM.yyyy dates, and $7 and $8 HH:mm times, with "from" on the odd placeholders. For
        /// example, "$5 von $7 bis $8" becomes a date followed by the start and end times. A blank
        /// slot returns the empty text.
        /// </summary>
        public static string gsGetInnerHTML(string sSelectedTimeSlot, string sTextTemplate, string sEmptyText)
        {
            string sTextTemplateInner = sTextTemplate;

            if(string.IsNullOrWhiteSpace(sSelectedTimeSlot))
            {
                sTextTemplateInner = sEmptyText;
            }
            else
            {
                //!! sSelectedTimeSlot can only contain from,to for now
                DateTime dateFrom = new DateTime(DataTypeFunctions.glCLong(sSelectedTimeSlot.Split(':')[0]));
                DateTime dateTo = new DateTime(DataTypeFunctions.glCLong(sSelectedTimeSlot.Split(':')[1]));

                sTextTemplateInner = sTextTemplateInner.Replace("$1", dateFrom.ToString("dddd"));
                sTextTemplateInner = sTextTemplateInner.Replace("$2", dateTo.ToString("dddd"));
                sTextTemplateInner = sTextTemplateInner.Replace("$3", dateFrom.ToString("ddd"));
                sTextTemplateInner = sTextTemplateInner.Replace("$4", dateTo.ToString("ddd"));
                sTextTemplateInner = sTextTemplateInner.Replace("$5", dateFrom.ToString("dd.MM.yyyy"));
                sTextTemplateInner = sTextTemplateInner.Replace("$6", dateTo.ToString("dd.MM.yyyy"));
                sTextTemplateInner = sTextTemplateInner.Replace("$7", dateFrom.ToString("HH:mm"));
                sTextTemplateInner = sTextTemplateInner.Replace("$8", dateTo.ToString("HH:mm"));
            }

            return sTextTemplateInner;
        }

        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            // The default texts use $1, $5, $7 and $8, which give the weekday, date, start time
            // and end time.
            EditTools.gbSetElementTextTrans(oClientInfo, this.lElementID, "Text", "Auswahl: $1 den $5 von $7 bis $8 Uhr", false);
            EditTools.gbSetElementTextTrans(oClientInfo, this.lElementID, "TextEmpty", "Bitte wählen Sie einen Termin aus", false);
            return true;
        }

        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
                return false;

            string sClassText =  oProps.get_sProp("WPFormatTextExt","");
            if (string.IsNullOrWhiteSpace(sClassText)) sClassText = oProps.get_sProp("ClassText","");

            string sClassTextEmpty =  oProps.get_sProp("WPFormatTextEmptyExt","");
            if (string.IsNullOrWhiteSpace(sClassTextEmpty)) sClassTextEmpty = oProps.get_sProp("ClassTextEmpty","");

            int lPublicProposalID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "PublicProposalID");
            int lAppointmentProposalID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "AppointmentProposalID");

            int lAppointmentChooseElementID = oProps.get_lProp("AppointmentChooseElementID");

            // This is an exact, case-sensitive comparison. Any other Datasource keys the parameter
            // by AppointmentProposalID.
            bool bPublicProposal = (oProps.get_sProp("Datasource", "") == "PublicAppointmentProposals");

            string sParamName = "SelectedTimeSlot_" + lAppointmentChooseElementID.ToString() + "_" + (bPublicProposal ? lPublicProposalID : lAppointmentProposalID).ToString();

            string sParamValue = Toolfunctions.gsGetWebPortalParam(moPortalInfo, sParamName);

            string sElementText = this.gsGetShortText("Text");
            string sElementTextEmpty = this.gsGetShortText("TextEmpty");

            // With no stored slot, the empty-text class replaces the normal one even when it is
            // blank.
            if (string.IsNullOrWhiteSpace(sParamValue))
                sClassText = sClassTextEmpty;

            osHTML.bAppend("<div");
            osHTML.bAppend(" id=\"" + sElementName + "\" ");
            osHTML.bAppend(" key=\"" + sParamName + "\" ");
            osHTML.bAppend(" elementId=\"" + this.lElementID.ToString() + "\" ");
            if (!string.IsNullOrWhiteSpace(sClassText)) osHTML.bAppend(" class=\"" + sClassText + "\" ");
            osHTML.bAppend(">");
            osHTML.bAppend(gsGetInnerHTML(sParamValue, sElementText, sElementTextEmpty));
            osHTML.bAppend("</div>");
            return true;
        }
    }
}
