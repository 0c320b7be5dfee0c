/*
 * Renders a pager for a list element and handles clicks on it. The pager has first, previous,
 * numbered, next and last links, written either as anchors inside a span or as li items inside a
 * ul. bDraw reads the element's props into fields and loads the current page and page count from
 * web portal params keyed by the list ID, plus the parent record ID for child lists. It then
 * writes the outer tag and the edge links, and calls mbCreatePageNumbers for the numbers in
 * between; that method relies on the fields bDraw has just set. bExecuteCmd reads Page and
 * ListIDString from the decrypted WPParams query value and stores the page under the same key, so
 * the next bDraw shows it.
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
    public class PageNavNumbers : WPElement
    {
        /// <summary>
        /// CSS classes filled by bDraw, each from its WPFormat...Ext prop or, when that is empty,
        /// from the matching Class... prop. mbCreatePageNumbers reads them, so they hold usable
        /// values only after bDraw has set them.
        /// </summary>
        string msClassMore;
        string msClassNumber;
        string msClassActiveNumber;
        string msClassLinkUL;

        /// <summary>
        /// How many page numbers the pager shows at once. bDraw turns a ShowNumbers prop of 0 into
        /// 1.
        /// </summary>
        int mlShowNumbers;

        /// <summary>
        /// Current page, total page count and the ID of the page the links return to. All three are
        /// set in bDraw before mbCreatePageNumbers runs.
        /// </summary>
        int mlPage;
        int mlPageCount;
        int mlPageID;

        /// <summary>
        /// Returns false only when bReadProps fails. A missing list, or a pager hidden by AutoShow,
        /// still returns true, with a prompt or with no output.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            if (bReadProps() == false) return false;

            string sClassMain;
            string sClassEL;
            string sClassNE;
            int lListID;
            bool bAutoShow;
            bool bUseUL;
            string sText;
            string sParams;
            string sLink;
            string sListID;

            DynamicObject oProps = base.oProps;
            // Every class here takes the WPFormat...Ext value first and uses the Class... prop
            // only when that value is empty.
            sClassMain = oProps.get_sProp("WPFormatExt", "");
            if (string.IsNullOrEmpty(sClassMain)) sClassMain = oProps.get_sProp("ClassMain", "");
            sClassEL = oProps.get_sProp("WPFormatBeginEndPageExt", "");
            if (string.IsNullOrEmpty(sClassEL)) sClassEL = oProps.get_sProp("ClassListBeginEndPage", "");
            sClassNE = oProps.get_sProp("WPFormatNearPageExt", "");
            if (string.IsNullOrEmpty(sClassNE)) sClassNE = oProps.get_sProp("ClassListNearPage", "");

            msClassMore = oProps.get_sProp("WPFormatMoreExt", "");
            if (string.IsNullOrEmpty(msClassMore)) msClassMore = oProps.get_sProp("ClassMore", "");
            msClassNumber = oProps.get_sProp("WPFormatNumberExt", "");
            if (string.IsNullOrEmpty(msClassNumber)) msClassNumber = oProps.get_sProp("ClassNumber", "");
            msClassActiveNumber = oProps.get_sProp("WPFormatActiveNumberExt", "");
            if (string.IsNullOrEmpty(msClassActiveNumber)) msClassActiveNumber = oProps.get_sProp("ClassActiveNumber", "");
            msClassLinkUL = oProps.get_sProp("WPFormatLinkULExt", "");
            if (string.IsNullOrEmpty(msClassLinkUL)) msClassLinkUL = oProps.get_sProp("ClassLinkUL", "");

            mlShowNumbers = oProps.get_lProp("ShowNumbers", 0);
            // A zero ShowNumbers would leave no numbers to draw, so it is treated as 1.
            if (mlShowNumbers == 0) mlShowNumbers = 1;

            lListID = oProps.get_lProp("ListID", 0);
            bAutoShow = oProps.get_bProp("AutoShow", false);
            bUseUL = oProps.get_bProp("UseUL", false);

            sListID = lListID.ToString();

            string sParentListID = Toolfunctions.gsGetParentListDataSourceName(moPortalInfo, lListID);
            string sParentRecordID = string.Empty;
            // For a list fed by a parent list, the key also carries the parent's current record
            // ID. For example, list 12 under parent record 7 gives 12_7, so each parent record
            // keeps its own page.
            if (!string.IsNullOrEmpty(sParentListID))
            {
                sParentRecordID = Toolfunctions.gsGetCurrentDataSourceAndRecordID(moPortalInfo, sParentListID);
                sListID = sListID + "_" + sParentRecordID;
            }

            // Without a list there is nothing to page. Edit mode shows a translated prompt to pick
            // a list and live mode writes nothing; both count as success.
            if (lListID == 0)
            {
                if (moPortalInfo.bInEditMode)
                {
                    osHTML.bAppend("<div>");
                    osHTML.bAppend(Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte wählen Sie ein Listen-Element aus"));
                    osHTML.bAppend("</div>");
                    return true;
                }
                else return true;
            }

            //Seiten Link
            mlPage = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListPage_" + sListID);
            // Both values are read from web portal params keyed by sListID. This class writes only
            // the page, in bExecuteCmd; the count is only read here.
            mlPageCount = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListPageCount_" + sListID);
            mlPageID = moPage.lCurrentPageID;

            if (bAutoShow)
            {
                // With AutoShow on, a page count below 2 hides the whole pager.
                if (mlPageCount < 2)
                {
                    return true;
                }
            }

            // UseUL switches the wrapper to ul and puts every link inside an li. Otherwise the
            // links are bare anchors inside a span.
            string sTagBeginEnde = "span";
            if (bUseUL)
            {
                sTagBeginEnde = "ul";
            }

            //Begin Output
            osHTML.bAppend("<");
            osHTML.bAppend(sTagBeginEnde);
            if (!string.IsNullOrEmpty(sClassMain)) osHTML.bAppend(" class=\"" + sClassMain + "\"");
            osHTML.bAppend(">");

            //Erste Seite
            sText = Toolfunctions.gsGetElementText(moPortalInfo, base.lElementID, "FirstPage", false);
            if (!string.IsNullOrEmpty(sText))
            {
                // Page and ListIDString are the names bExecuteCmd looks up in the params. This
                // link always targets page 1.
                sParams = "Page=1";
                sParams = sParams + "&ListIDString=" + sListID;
                sLink = Links.gsGetPageLink(moPortalInfo, mlPageID, 0, false, sParams, base.lElementID);

                // In li mode the id and the edge class go on the li and the anchor gets
                // ClassLinkUL. In span mode the id and the class go on the anchor itself. The
                // previous, next and last links and the page numbers follow the same layout.
                if (bUseUL)
                {
                    osHTML.bAppend("<li");
                    osHTML.bAppend(" id=\"" + base.sElementName + "_First\"");
                    if (!string.IsNullOrEmpty(sClassEL)) osHTML.bAppend(" class=\"" + sClassEL + "\"");
                    osHTML.bAppend(">");
                }

                osHTML.bAppend("<a ");
                if (!bUseUL)
                {
                    osHTML.bAppend(" id=\"" + base.sElementName + "_First\"");
                    if (!string.IsNullOrEmpty(sClassEL)) osHTML.bAppend(" class=\"" + sClassEL + "\"");
                }
                else
                {
                    if (!string.IsNullOrEmpty(msClassLinkUL)) osHTML.bAppend(" class=\"" + msClassLinkUL + "\"");
                }
                osHTML.bAppend(" href=\"" + sLink + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sText);
                osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
                if (bUseUL) osHTML.bAppend("</li>");
            }

            //Vorherige Seite
            sText = Toolfunctions.gsGetElementText(moPortalInfo, base.lElementID, "PrevPage", false);
            if (!string.IsNullOrEmpty(sText))
            {
                // No bounds check is made here, so on page 1 this yields Page=0. bExecuteCmd
                // returns false for that value and stores nothing.
                sParams = "Page=" + (mlPage - 1).ToString();
                sParams = sParams + "&ListIDString=" + sListID;
                sLink = Links.gsGetPageLink(moPortalInfo, mlPageID, 0, false, sParams, base.lElementID);

                if (bUseUL)
                {
                    osHTML.bAppend("<li");
                    osHTML.bAppend(" id=\"" + base.sElementName + "_Prev\"");
                    if (!string.IsNullOrEmpty(sClassNE)) osHTML.bAppend(" class=\"" + sClassNE + "\"");
                    osHTML.bAppend(">");
                }

                osHTML.bAppend("<a ");
                if (!bUseUL)
                {
                    osHTML.bAppend(" id=\"" + base.sElementName + "_Prev\"");
                    if (!string.IsNullOrEmpty(sClassNE)) osHTML.bAppend(" class=\"" + sClassNE + "\"");
                }
                else
                {
                    if (!string.IsNullOrEmpty(msClassLinkUL)) osHTML.bAppend(" class=\"" + msClassLinkUL + "\"");
                }
                osHTML.bAppend(" href=\"" + sLink + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sText);
                osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
                if (bUseUL) osHTML.bAppend("</li>");
            }

            //Seitenzahlen
            mbCreatePageNumbers(moPortalInfo, osHTML, sListID, bUseUL);

            //Nachste Seite
            sText = Toolfunctions.gsGetElementText(moPortalInfo, base.lElementID, "NextPage", false);
            if (!string.IsNullOrEmpty(sText))
            {
                // Computed from mlPage alone, without comparing against mlPageCount.
                sParams = "Page=" + (mlPage + 1).ToString();
                sParams = sParams + "&ListIDString=" + sListID;
                sLink = Links.gsGetPageLink(moPortalInfo, mlPageID, 0, false, sParams, base.lElementID);

                if (bUseUL)
                {
                    osHTML.bAppend("<li");
                    osHTML.bAppend(" id=\"" + base.sElementName + "_Next\"");
                    if (!string.IsNullOrEmpty(sClassNE)) osHTML.bAppend(" class=\"" + sClassNE + "\"");
                    osHTML.bAppend(">");
                }

                osHTML.bAppend("<a ");
                if (!bUseUL)
                {
                    osHTML.bAppend(" id=\"" + base.sElementName + "_Next\"");
                    if (!string.IsNullOrEmpty(sClassNE)) osHTML.bAppend(" class=\"" + sClassNE + "\"");
                }
                else
                {
                    if (!string.IsNullOrEmpty(msClassLinkUL)) osHTML.bAppend(" class=\"" + msClassLinkUL + "\"");
                }
                osHTML.bAppend(" href=\"" + sLink + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sText);
                osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
                if (bUseUL) osHTML.bAppend("</li>");
            }

            //Letzte Seite
            sText = Toolfunctions.gsGetElementText(moPortalInfo, base.lElementID, "LastPage", false);
            if (!string.IsNullOrEmpty(sText))
            {
                // Targets mlPageCount directly; a count of 0 gives Page=0 here.
                sParams = "Page=" + mlPageCount.ToString();
                sParams = sParams + "&ListIDString=" + sListID;
                sLink = Links.gsGetPageLink(moPortalInfo, mlPageID, 0, false, sParams, base.lElementID);

                if (bUseUL)
                {
                    osHTML.bAppend("<li");
                    osHTML.bAppend(" id=\"" + base.sElementName + "_Last\"");
                    if (!string.IsNullOrEmpty(sClassEL)) osHTML.bAppend(" class=\"" + sClassEL + "\"");
                    osHTML.bAppend(">");
                }

                osHTML.bAppend("<a ");
                if (!bUseUL)
                {
                    osHTML.bAppend(" id=\"" + base.sElementName + "_Last\"");
                    if (!string.IsNullOrEmpty(sClassEL)) osHTML.bAppend(" class=\"" + sClassEL + "\"");
                }
                else
                {
                    if (!string.IsNullOrEmpty(msClassLinkUL)) osHTML.bAppend(" class=\"" + msClassLinkUL + "\"");
                }
                osHTML.bAppend(" href=\"" + sLink + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sText);
                osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
                if (bUseUL) osHTML.bAppend("</li>");
            }

            //End-Output
            osHTML.bAppend("</" + sTagBeginEnde + ">");

            return true;
        }

        /// <summary>
        /// Writes the window of page numbers around mlPage, plus a "..." entry on each side where
        /// pages are left out. It picks lEnd (how many numbers) and lStart (offset of the first
        /// number from mlPage) in one of four cases. It then draws page mlPage + lStart + lLoop for
        /// lLoop from 0 to lEnd - 1.
        /// </summary>
        bool mbCreatePageNumbers(PortalInfo oPortalInfo, FastString osHTML, string sListID, bool bUseUL)
        {
            int lLoop;
            int lPage;
            int lStart;
            int lEnd;

            string sLink;
            bool bMoreBefore;
            bool bMoreAfter;
            string sParams;

            string sTag = bUseUL ? "li" : "span";

            // lBefore is how many numbers appear before the current page in the middle case, taken
            // as (mlShowNumbers - 1) / 2 rounded. For example, 5 numbers give 2.0, so 2 before and
            // 2 after.
            int lBefore = DataTypeFunctions.glCInt(DataTypeFunctions.gcRound(DataTypeFunctions.gcCCur((mlShowNumbers - 1) / 2.0), 0, wfEnumRoundMode.wfRoundCommercial));

            // Case where all pages fit: lStart works out to 1 - mlPage, so pages 1 to mlPageCount
            // are drawn. For example, 3 pages with 5 slots give 1, 2, 3; a count of 0 draws
            // nothing.
            if (mlPageCount <= mlShowNumbers)
            {
                lEnd = mlPageCount;
                lStart = mlShowNumbers - mlPage - (mlShowNumbers - 1);
                bMoreBefore = false;
                bMoreAfter = false;
            }
            else if (mlPageCount - mlShowNumbers + lBefore < mlPage)
            {
                // Case near the end: the window ends on the last page. With 20 pages, 5 slots and
                // lBefore 2, 20 - 5 + 2 = 17 < mlPage holds from page 18 on, so pages 16 to 20 are
                // drawn with "..." only before them.
                lEnd = mlShowNumbers;
                lStart = (mlPageCount - mlPage) - (mlShowNumbers - 1);
                bMoreBefore = true;
                bMoreAfter = false;
            }
            else if (mlShowNumbers - mlPage >= lBefore)
            {
                // Case near the start: lStart = 1 - mlPage pins the window to pages 1 to
                // mlShowNumbers. With 5 slots and lBefore 2 this applies to pages 1 to 3, with
                // "..." only after them.
                lEnd = mlShowNumbers;
                lStart = mlShowNumbers - mlPage - (mlShowNumbers - 1);
                bMoreBefore = false;
                bMoreAfter = true;
            }
            else
            {
                // Middle case: the window starts lBefore pages ahead of the current one. For
                // example, page 10 with 5 slots draws 8 to 12, with "..." on both sides.
                lEnd = mlShowNumbers;
                lStart = -1 * lBefore;
                bMoreBefore = true;
                bMoreAfter = true;
            }

            // The "..." markers are plain entries with ClassMore and no link.
            if (bMoreBefore)
            {
                osHTML.bAppend("<");
                osHTML.bAppend(sTag);
                if (!string.IsNullOrEmpty(msClassMore)) osHTML.bAppend(" " + "class=\"" + msClassMore + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend("...");
                osHTML.bAppend("</" + sTag + ">" + StringFunctions.vbCrLf());
            }

            for (lLoop = 0; lLoop <= lEnd - 1; lLoop++)
            {
                // lStart is relative to mlPage, so adding mlPage back gives the absolute page
                // number.
                lPage = mlPage + (lLoop + lStart);

                sParams = "Page=" + lPage.ToString();
                sParams = sParams + "&ListIDString=" + sListID;
                sLink = Links.gsGetPageLink(moPortalInfo, mlPageID, 0, false, sParams, base.lElementID);

                // The current page is drawn as a plain tag with the active class and no anchor, so
                // it cannot be clicked.
                if (lPage == mlPage)
                {
                    osHTML.bAppend("<");
                    osHTML.bAppend(sTag);
                    if (!string.IsNullOrEmpty(msClassActiveNumber)) osHTML.bAppend(" " + "class=\"" + msClassActiveNumber + "\"");
                    osHTML.bAppend(">");
                    osHTML.bAppend(lPage);
                    osHTML.bAppend("</" + sTag + ">" + StringFunctions.vbCrLf());
                }
                else
                {
                    if (bUseUL)
                    {
                        osHTML.bAppend("<li");
                        osHTML.bAppend(" id=\"" + base.sElementName + "_Prev\"");
                        if (!string.IsNullOrEmpty(msClassNumber)) osHTML.bAppend(" class=\"" + msClassNumber + "\"");
                        osHTML.bAppend(">");
                    }
                    osHTML.bAppend("<a ");
                    if (!bUseUL)
                    {
                        osHTML.bAppend(" id=\"" + base.sElementName + "_Prev\"");
                        if (!string.IsNullOrEmpty(msClassNumber)) osHTML.bAppend(" class=\"" + msClassNumber + "\"");
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(msClassLinkUL)) osHTML.bAppend(" class=\"" + msClassLinkUL + "\"");
                    }
                    osHTML.bAppend(" href=\"" + sLink + "\"");
                    osHTML.bAppend(">");
                    osHTML.bAppend(lPage);
                    osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
                    if (bUseUL) osHTML.bAppend("</li>");
                }
            }

            if (bMoreAfter)
            {
                osHTML.bAppend("<");
                osHTML.bAppend(sTag);
                if (!string.IsNullOrEmpty(msClassMore)) osHTML.bAppend(" " + "class=\"" + msClassMore + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend("...");
                osHTML.bAppend("</" + sTag + ">" + StringFunctions.vbCrLf());
            }

            return true;
        }

        /// <summary>
        /// Seeds the four edge-link texts for a new element, so all four links show until an editor
        /// changes or clears a text.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "FirstPage", "<<", false);
            dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "PrevPage", "<", false);
            dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "NextPage", ">", false);
            dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "LastPage", ">>", false);

            return true;
        }

        /// <summary>
        /// Handles a click on a pager link. It decrypts WPParams, reads Page and ListIDString, and
        /// stores the page under ListPage_ plus that string, which is the key bDraw reads. It
        /// returns false without storing when the params are empty before or after decryption, when
        /// Page converts to 0, or when the element has no ListID.
        /// </summary>
        public override bool bExecuteCmd()
        {
            if (bReadProps() == false) return false;

            string sWPParams = moPortalInfo.oRequest.QueryString["WPParams"];

            if (sWPParams.bIsNullOrEmpty()) return false;

            sWPParams = Toolfunctions.gsGetDecryptedParams(moPortalInfo, sWPParams);
            if (sWPParams.bIsNullOrEmpty()) return false;

            int lPage = DataTypeFunctions.glCInt(Toolfunctions.gsGetParamValue(moPortalInfo, sWPParams, "Page"));
            if (lPage == 0) return false;

            int lListID = base.oProps.get_lProp("ListID", 0);
            if (lListID == 0) return false;
            // The key comes from the link's own ListIDString, not from ListID. That way a child
            // list's parent record suffix, added in bDraw, carries through to the stored page.
            string sListID = Toolfunctions.gsGetParamValue(moPortalInfo, sWPParams, "ListIDString");

            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPage_" + sListID, lPage);

            return true;
        }
    }
}
