/*
 * Renders one link that sets how many records a list shows per page, and handles the click on it.
 * bDraw gives the link the active class when the list's current page size matches this element's
 * RecordsPerPage. The current size comes from the ListRecordsPerPage_ web portal param, or from
 * the list element's own RecordsPerPage property when that param is 0. bExecuteCmd stores the
 * chosen size in that param and sets the list back to page 1.
 */
using dorrador.FrontendApp.WebPortal.Base;
using System.Collections.Generic;
using System.Runtime;
using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using BasicFunctions = dorrador.Sys.Tools.BasicFunctions;
using DataTypeFunctions = dorrador.Sys.Tools.DataTypeFunctions;
using wfEnumRoundMode = dorrador.Sys.Tools.DataTypeFunctions.wfEnumRoundMode;
using FastString = dorrador.Sys.Tools.FastString;
using StringFunctions = dorrador.Sys.Tools.StringFunctions;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
    public class RecordCount : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (bReadProps() == false) return false;

            DynamicObject oProps = base.oProps;

            string sClassMain = oProps.sGetProp("WPFormatExt");
            if (sClassMain.bIsNullOrEmpty()) sClassMain = oProps.sGetProp("Class");
            string sClassActive = oProps.sGetProp("WPFormatActiveExt");
            if (sClassActive.bIsNullOrEmpty()) sClassActive = oProps.sGetProp("ClassActive");
            // With no active class configured, the active state falls back to the main class and
            // looks the same as the inactive one.
            if(sClassActive.bIsNullOrEmpty()) sClassActive = sClassMain;

            int lListID = oProps.lGetProp("ListID");
            int lRecordsPerPage = oProps.lGetProp("RecordsPerPage");

            string sText;

            // Without a list, edit mode shows a translated prompt and live mode writes an empty
            // anchor.
            if (lListID == 0)
            {
                if (moPortalInfo.bInEditMode)
                    sText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte wählen Sie ein Listen-Element aus");
                else
                    sText = "";
            }
            else
            {
                sText = Toolfunctions.gsGetElementText(moPortalInfo, base.lElementID, "Text");
            }

            string sParams = "";
            string sLink = "";
            // The link is built only when both a page size and a list are set; otherwise the
            // anchor is written without href.
            if (lRecordsPerPage > 0 && lListID > 0)
            {
                sParams = "RecordsPerPage=" + lRecordsPerPage;
                sLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, false, sParams, base.lElementID);
            }

            bool bIsActive = false;
            int lRecordsPerPageRead = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListRecordsPerPage_" + lListID.ToString());
            // A param of 0 means no size has been chosen yet, so the list's configured size counts
            // as current. For example, a list set to 25 and this element set to 10 leaves the link
            // inactive.
            if (lRecordsPerPageRead == 0) lRecordsPerPageRead = DataTypeFunctions.glCInt(dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gsGetElementPropertyValue(moPortalInfo.oClientInfo, lListID, "RecordsPerPage"));
            if (lRecordsPerPageRead == lRecordsPerPage)
                bIsActive = true;

            if (bIsActive) sClassMain = sClassActive;

            osHTML.bAppend("<a ");
            osHTML.bAppend(" id=\"" + base.sElementName + "\"");
            if (sClassMain.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassMain + "\"");
            if (sLink.bIsNotNullOrEmpty()) osHTML.bAppend(" href=\"" + sLink + "\"");
            osHTML.bAppend(">");
            osHTML.bAppend(sText);
            osHTML.bAppend("</a>" + StringFunctions.vbCrLf());

            return true;
        }

        /// <summary>
        /// New elements start with a page size of 10 and the label "10", so the text and the value
        /// agree until edited.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "Text", "10", false);
            dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID, "RecordsPerPage", "10");
            return true;
        }

        public override bool bExecuteCmd()
        {
            if (bReadProps() == false) return false;

            string sWPParams = moPortalInfo.oRequest.QueryString["WPParams"];

            if (sWPParams.bIsNullOrEmpty()) return false;

            sWPParams = Toolfunctions.gsGetDecryptedParams(moPortalInfo, sWPParams);
            if (sWPParams.bIsNullOrEmpty()) return false;

            int lRecordsPerPage = DataTypeFunctions.glCInt(Toolfunctions.gsGetParamValue(moPortalInfo, sWPParams, "RecordsPerPage"));
            // A RecordsPerPage value that converts to 0 ends the command without storing anything.
            if (lRecordsPerPage == 0) return false;
            int lListID = base.oProps.get_lProp("ListID", 0);
            if (lListID == 0) return false;

            // The page is reset to 1 because a page number from the old size can exceed the page
            // count under the new size.
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPage_" + lListID.ToString(), 1);
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListRecordsPerPage_" + lListID.ToString(), lRecordsPerPage);

            return true;
        }
    }
}
