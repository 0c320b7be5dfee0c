/*
 * Draws previous and next links that page through the proposals of the appointment-choice element
 * named in the FormAppointmentChooseElementID property. The current page number is a portal
 * parameter keyed by that element id and PublicProposalID. Both links point to the current page
 * with the page number shifted by one. Whether the current page is the last one comes from JSON
 * stored under a page-values parameter keyed by element, proposal and page.
 */
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using ElementAttributes = dorrador.FrontendApp.WebPortal.Base.ElementAttributes;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    [ElementAttributes(
        sCateg     = "CRM",
        sName      = "PublicAppointmentChooseNav",
        sDescTS    = "@PublicAppointmentChooseNav",
        lLabelID   = 70416,
        lSortOrder = 10
    )]
    public class PublicAppointmentChooseNav : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
                return false;

            string sClassButton = oProps.get_sProp("WPFormatButtonExt", "");
            if (string.IsNullOrWhiteSpace(sClassButton)) sClassButton = oProps.get_sProp("ClassButton", "");

            string sClassContainer = oProps.get_sProp("WPFormatContainerExt", "");
            if (string.IsNullOrWhiteSpace(sClassContainer)) sClassContainer = oProps.get_sProp("ClassContainer", "");

            string sText   = string.Empty;
            string sURL    = string.Empty;
            int lAppointmentChooseElementID = oProps.get_lProp("FormAppointmentChooseElementID");

            // Without a configured choose element, nothing is drawn and the call still succeeds.
            if (lAppointmentChooseElementID == 0) return true;

            int lProposalID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "PublicProposalID");

            // For example, choose element 55 and proposal 7 give "PublicProposalPageNumber_55_7".
            string sParamNamePageNumber = "PublicProposalPageNumber_" + lAppointmentChooseElementID.ToString() + "_" + lProposalID.ToString();

            bool bIsLastPage      = false;
            int  lLastPageNumber  = Toolfunctions.glGetWebPortalParam(moPortalInfo, sParamNamePageNumber);

            // A missing or non-positive page number is treated as page 1.
            if (!(lLastPageNumber > 0))
                lLastPageNumber = 1;

            // For example, page 3 of the case above reads "PublicProposalPageValues_55_7_3".
            // Without a stored value, the page is not treated as the last one.
            string sPageValues = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "PublicProposalPageValues_" + lAppointmentChooseElementID.ToString() + "_" + lProposalID.ToString() + "_" + lLastPageNumber.ToString());

            if (!string.IsNullOrEmpty(sPageValues))
            {
                PageParams pageParams = DataTypeFunctions.goParseJSONString<PageParams>(sPageValues);
                bIsLastPage = pageParams.bIsLastPage;
            }
            osHTML.bAppend("<div");
            osHTML.bAppend(" id=\"" + sElementName + "\" ");
            if (!string.IsNullOrEmpty(sClassContainer)) osHTML.bAppend(" class=\"" + sClassContainer + "\" ");
            osHTML.bAppend(">");

            //prev button
            sText = this.gsGetShortText("ButtonPrev");
            sURL = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, false, sParamNamePageNumber + "=" + (lLastPageNumber - 1).ToString());
            osHTML.bAppend("<a");
            // On page 1 the previous link becomes "#" with a blank caption, so the link is still
            // drawn but leads nowhere.
            if (lLastPageNumber == 1) sURL = "#";
            osHTML.bAppend(" href=\"" + sURL + "\" ");
            osHTML.bAppend(" id=\"" + sElementName + "_prev\" ");
            if (!string.IsNullOrEmpty(sClassButton)) osHTML.bAppend(" class=\"" + sClassButton + "\" ");
            osHTML.bAppend(">");
            if(lLastPageNumber == 1)  sText = "&nbsp;";//keep space so the client css does not hide it
            osHTML.bAppend(sText);
            osHTML.bAppend("</a>");

            //next button
            sURL = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, false, sParamNamePageNumber+"="+(lLastPageNumber+1).ToString());
            sText = this.gsGetShortText("ButtonNext");
            osHTML.bAppend("<a");
            osHTML.bAppend(" id=\"" + sElementName + "_next\" ");
            // On the last page the next link is made inert in the same way.
            if(bIsLastPage) sURL = "#";
            osHTML.bAppend(" href=\"" + sURL + "\" ");
            if (!string.IsNullOrEmpty(sClassButton)) osHTML.bAppend(" class=\"" + sClassButton + "\" ");
            osHTML.bAppend(">");
            if (bIsLastPage) sText = "&nbsp;";//keep space so the client css does not hide it
            osHTML.bAppend(sText);
            osHTML.bAppend("</a>");

            osHTML.bAppend("</div>");

            return true;
        }
    }
}
