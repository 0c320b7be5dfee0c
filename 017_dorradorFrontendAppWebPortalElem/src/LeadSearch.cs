/*
 * Renders and handles a lead search box. bDraw writes a post form back to the current page with an
 * optional label, a txtText input and a submit button. bExecuteCmd stores the posted text in the
 * portal parameter PartnerleadClause_SearchClause, logs the search and can switch to a target
 * page. The next bDraw reads that parameter, so the box shows the last search.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    public class LeadSearch : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps()) return false;

            string sClassButton;
            string sClassText;
            string sClassInput;

            DynamicObject oProps;
            oProps = base.oProps;
            // Each class name takes the extended format property first and the plain one only when
            // that is empty.
            sClassButton = oProps.get_sProp("WPFormatButtonExt", "");
            if (Extensions.bIsNullOrEmpty(sClassButton)) sClassButton = oProps.get_sProp("ClassButton", "");

            sClassText = oProps.get_sProp("WPFormatTextExt", "");
            if (Extensions.bIsNullOrEmpty(sClassText)) sClassText = oProps.get_sProp("ClassText", "");
            sClassInput = oProps.get_sProp("WPFormatInputExt", "");
            if (Extensions.bIsNullOrEmpty(sClassInput)) sClassInput = oProps.get_sProp("ClassInput", "");

            string sLink;
            sLink = Links.gsGetPageLink(moPortalInfo, this.moPage.lCurrentPageID);

            osHTML.bAppend("<form method=\"post\" action=\"" + sLink + "\" ");
            osHTML.bAppend(" id=\"" + sElementName + "\" ");
            osHTML.bAppend(" >");

            // The label is written only when a Desc text exists, and its tag name comes from the
            // portal setting sLabelTag.
            string sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Desc");
            if (Extensions.bIsNotNullOrEmpty(sText))
            {
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"" + sElementName + "Desc\"");
                if (Extensions.bIsNotNullOrEmpty(sClassText)) osHTML.bAppend(" class=\"" + sClassText + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sText);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
            }

            string sValue = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "PartnerleadClause_SearchClause");

            // When no search is stored, the SearchValue element text prefills the input.
            if (Extensions.bIsNullOrEmpty(sValue)) sValue = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "SearchValue");

            osHTML.bAppend("<input type=\"text\" name=\"txtText\"");
            if (Extensions.bIsNotNullOrEmpty(sClassInput)) osHTML.bAppend(" class=\"" + sClassInput + "\"");
            if (Extensions.bIsNotNullOrEmpty(sValue))
            {
                // Double quotes become &quot; so that the value cannot end the value attribute
                // early.
                sValue = StringFunctions.Replace(sValue, "\"", "&quot;");
                osHTML.bAppend(" value=\"" + sValue + "\" ");
            }
            osHTML.bAppend(">");

            sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text");
            osHTML.bAppend("<input type=\"submit\" value=\"" + sText + "\"");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (Extensions.bIsNotNullOrEmpty(sClassButton)) osHTML.bAppend(" class=\"" + sClassButton + "\"");

            osHTML.bAppend(">");


            // Carries this element's ID as the posted command value.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");

            osHTML.bAppend("</form>");

            return true;
        }
        public override bool bExecuteCmd()
        {
            if (!bReadProps()) return false;

            string sText = moPortalInfo.oRequest.Form["txtText"];
            // The text is cleaned by reference, so the value that is stored and logged is the
            // cleaned one.
            StringFunctions.gbRemoveXSS(ref sText);
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "PartnerleadClause_SearchClause", sText);
            Toolfunctions.gbCreateSearchLog(moPortalInfo, sText, wfEnumPortalSearchType.Lead);

            // A TargetPage of 0 leaves the target page unchanged.
            if (base.oProps.get_lProp("TargetPage") != 0) moPortalInfo.lTargetPage = base.oProps.get_lProp("TargetPage");
            return true;
        }
        /// <summary>
        /// Überschreibt das Einfügen des Elements, ist für Zusatzeigenschaften gedacht
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {

            // New elements get Suchen as their translatable button text.
            EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "Text", "Suchen");

            return true;
        }
    }

}
