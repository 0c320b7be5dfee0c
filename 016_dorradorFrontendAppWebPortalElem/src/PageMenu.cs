/*
 * Renders a one-level page menu as a `<ul>`, with one `<li>` for each visible child page of a
 * start page, by default the element's own page, plus an optional leading entry for that own page.
 * bDraw resolves the CSS class fields and options, then calls mbAddEntry for each entry.
 * mbAddEntry reads those fields, so bDraw must set them before it runs. A page counts as active
 * when the current page is that page or, for child entries, one of its descendants; mbActPage
 * finds this by climbing the ParentPage chain.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    /// <summary>
    /// Webelement: Menu / Table / HorizontalVerticalXHTML 
    /// </summary>
    public class PageMenu : WPElement
    {
        /// <summary>
        /// Only the value 1 changes the output: it adds float:left to each `&lt;li&gt;` so the
        /// items line up horizontally.
        /// </summary>
        private int mlDirection;//0=Vertikal, 1=Horizontal
        private string msClass;
        private string msClassA;
        private string msClassAAct;
        private string msClassAActSub;
        private string msClassLI;
        private string msClassLIAct;
        private string msClassLIActSub;

        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps()) { return false; }
            // Each class takes the WPFormat...Ext property first and the Class... property second.
            // The A-active class falls back to ClassA, the A-ActSub class to the A-active class,
            // and LI-ActSub to LI-active; LI-active itself has no fallback to LI. Example: only
            // ClassA="m" set gives "m" for all three anchor classes and no class on any `<li>`.
            msClass = oProps.get_sProp("WPFormatExt", "");
            if (msClass.bIsNullOrEmpty()) { msClass = oProps.get_sProp("Class", ""); }
            msClassA = oProps.get_sProp("WPFormatAExt", "");
            if (msClassA.bIsNullOrEmpty()) { msClassA = oProps.get_sProp("ClassA", ""); }
            msClassAAct = oProps.get_sProp("WPFormatAActExt", "");
            if (msClassAAct.bIsNullOrEmpty()) { msClassAAct = oProps.get_sProp("ClassAAct", ""); }
            if (msClassAAct.bIsNullOrEmpty()) { msClassAAct = msClassA; }
            msClassAActSub = oProps.get_sProp("WPFormatAActSubExt", "");
            if (msClassAActSub.bIsNullOrEmpty()) { msClassAActSub = oProps.get_sProp("ClassAActSub", ""); }
            if (msClassAActSub.bIsNullOrEmpty()) { msClassAActSub = msClassAAct; }
            msClassLI = oProps.get_sProp("WPFormatLIExt", "");
            if (msClassLI.bIsNullOrEmpty()) { msClassLI = oProps.get_sProp("ClassLI", ""); }
            msClassLIAct = oProps.get_sProp("WPFormatLIActExt", "");
            if (msClassLIAct.bIsNullOrEmpty()) { msClassLIAct = oProps.get_sProp("ClassLIAct", ""); }
            msClassLIActSub = oProps.get_sProp("WPFormatLIActSubExt", "");
            if (msClassLIActSub.bIsNullOrEmpty()) { msClassLIActSub = oProps.get_sProp("ClassLIActSub", ""); }
            if (msClassLIActSub.bIsNullOrEmpty()) { msClassLIActSub = msClassLIAct; }
            bool bShowSelf = oProps.get_bProp("ShowSelf", false);
            bool bSubPageAsLink = oProps.get_bProp("SubPageAsLink", false);
            mlDirection = oProps.get_lProp("MenuDirection", 0);
            bool bCurrentAsLink = oProps.get_bProp("CurrentAsLink", false);
            // 0 means the children of the element's own page are listed (see the reset below).
            int lStartPageID = oProps.get_lProp("StartPageID", 0);
            // 0 writes no title attribute, 1 uses the page description, 2 uses TextContentLong
            // from tdWPPageTexts for the portal's current language.
            int lShowTitle = oProps.get_lProp("ShowTitle", 0);

            //<UL>-Anweisung schreiben
            osHTML.bAppend("<ul ");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (msClass.bIsNotNullOrEmpty()) { osHTML.bAppend(" class=\"" + msClass + "\""); }
            if (mlDirection == 1) { osHTML.bAppend(" style=\"list-style:none\" "); } else { osHTML.bAppend(" style=\"list-style:none\" "); }
            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            // "$$$" is a marker that makes mbAddEntry look up the description itself: first the
            // page text, then the page setting.
            if (bShowSelf)
            {
                var sMenuAction = Toolfunctions.gsGetPageSetting(moPortalInfo, lPageID, "MenuAction");
                mbAddEntry(moPortalInfo.oClientInfo, osHTML, lPageID, "$$$", bSubPageAsLink, bCurrentAsLink, sMenuAction, lShowTitle);
            }

            if (lStartPageID == 0) { lStartPageID = lPageID; }
            // Column indexes used below: 0 PageID, 1 PageDesc, 2 ShowInMenu, 4 CheckRights, 5
            // ShowCondition, 6 MenuAction. Rows are ordered by PageIndex, then PageID.
            FastRecordset frsSubPages = DataMethods.gfrsGetFastRecordsetCache(moPortalInfo.oClientInfo, "PageID,PageDesc,ShowInMenu,IsIntranetPage,CheckRights,ShowCondition,MenuAction", "tdWPPages", "ParentPage=" + lStartPageID.ToString(), "", "PageIndex,PageID");
            while (!frsSubPages.EOF)
            {
                // Visibility is a short-circuit chain. The show condition is evaluated only when
                // ShowInMenu is set and the condition id is nonzero, and rights are checked only
                // if the page is still visible and CheckRights is set.
                bool bws = frsSubPages[2].bValue;// ShowInMenu
                if (bws && frsSubPages[5].lValue != 0) { bws = Toolfunctions.gbCheckShowCondition(moPortalInfo, frsSubPages[5].lValue, 0, frsSubPages[0].lValue); }
                if (bws && frsSubPages[4].bValue) { bws = Toolfunctions.gbCheckRights(moPortalInfo, frsSubPages[0].lValue, wfEnumRecordEntityIDs.wfPage); }
                if (bws)
                {
                    // The translated page text wins, and the raw PageDesc column is only the
                    // fallback.
                    string Anzeigename = Toolfunctions.gsGetPageText(moPortalInfo, frsSubPages[0].lValue, "PageDesc");// PageDesc
                    if (Anzeigename.bIsNullOrEmpty()) { Anzeigename = frsSubPages[1].sValue; }
                    // Menu Eintrag hinzufügen
                    mbAddEntry(moPortalInfo.oClientInfo, osHTML, frsSubPages[0].lValue, Anzeigename, bSubPageAsLink, bCurrentAsLink, frsSubPages[6].sValue, lShowTitle);
                }
                // The cursor advances outside the if, so hidden rows are skipped too.
                frsSubPages.MoveNext();
            }
            // </UL>-Anweisung schreiben
            osHTML.bAppend("</ul>" + StringFunctions.vbCrLf());
            return true;
        }

        #region mbAddEntry
        /// <summary>
        /// Convenience overload that renders without a title attribute (ShowTitle 0).
        /// </summary>
        private bool mbAddEntry(ClientInfo oClientInfo, FastString osHTML, int lPageID, string sPageDesc, bool bSubPageAsLink, bool bCurrentAsLink, string sMenuAction)
        { return mbAddEntry(oClientInfo, osHTML, lPageID, sPageDesc, bSubPageAsLink, bCurrentAsLink, sMenuAction, 0); }
        private bool mbAddEntry(ClientInfo oClientInfo, FastString osHTML, int lPageID, string sPageDesc, bool bSubPageAsLink, bool bCurrentAsLink, string sMenuAction, int lShowTitle)
        {
            string sHref;
            bool bActPage;
            bool bAsLink = false;
            string sTitle = string.Empty;

            // The self entry is active only when it is exactly the current page, and it never
            // becomes a SubPageAsLink link. A child entry is also active when the current page
            // lies anywhere below it.
            if (lPageID == base.lPageID) { bActPage = (lPageID == moPage.lCurrentPageID); }
            else
            {
                bActPage = mbActPage(oClientInfo, lPageID, moPage.lCurrentPageID);
                // With SubPageAsLink, an active ancestor of the current page keeps its anchor and
                // uses the ActSub classes. The current page itself does not.
                if (bSubPageAsLink && lPageID != moPage.lCurrentPageID) { bAsLink = true; }
            }

            if (sPageDesc == "$$$") 
            { 
                sPageDesc = Toolfunctions.gsGetPageText(moPortalInfo, lPageID, "PageDesc");// PageDesc
                if (sPageDesc.bIsNullOrEmpty()) { sPageDesc = Toolfunctions.gsGetPageSetting(moPortalInfo, lPageID, "PageDesc"); }// PageDesc
            }

            string sMenuAddOn = "";
            int lMenuPageID = 0;
            if (sMenuAction.bIsNotNullOrEmpty()) 
            {
                // For SetMainCatalog the link target is the shop's StartCatalog. If the shop has
                // none (0), the action goes into the query as SysPageAction instead. If that
                // catalog is already current, no target is passed. Example: StartCatalog 12 and
                // current catalog 12 give lMenuPageID 0 and no add-on.
                if (sMenuAction == "SetMainCatalog")
                {
                    int lShopID = ShopFunctions.glGetCurrentShopID(moPortalInfo);
                    lMenuPageID = DataMethods.glGetDBValue(oClientInfo, "StartCatalog", "tdWPShops", "ShopID=" + lShopID.ToString(), 0);
                    int lCurrentCatalog = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
                    if (lMenuPageID == 0) { sMenuAddOn = "SysPageAction=" + sMenuAction; }
                    if (lCurrentCatalog == lMenuPageID) { lMenuPageID = 0; }
                }
                else
                {
                    sMenuAddOn = "SysPageAction=" + sMenuAction;
                }
            }

            // Both the add-on and lMenuPageID from the step above feed the generated link.
            sHref = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, sMenuAddOn, 0, 0, lMenuPageID);

            switch (lShowTitle)
            {
                case 1:
                    sTitle = sPageDesc;
                    break;
                case 2: ;
                    sTitle = DataMethods.gsGetDBValue(oClientInfo, "TextContentLong", "tdWPPageTexts", "PageID=" + lPageID.ToString() + " AND LanguageID=" + moPortalInfo.sLanguage.gs2Sql(), "");
                    break;
            }

            // für die aktuelle Seite wird kein Link mit href eingebaut, 
            // dadurch wird die Seite nicht neu geöffnet (wg. Geschwindigkeit)
            osHTML.bAppend("<li");
            // LI class priority is active plus link (LIActSub), then active (LIAct), then plain
            // LI. An empty class name writes no class attribute.
            if (bActPage && bAsLink)
            {
                if (msClassLIActSub.bIsNotNullOrEmpty()) { osHTML.bAppend(" class=\"" + msClassLIActSub + "\""); }
            }
            else if (bActPage)
            {
                if (msClassLIAct.bIsNotNullOrEmpty()) { osHTML.bAppend(" class=\"" + msClassLIAct + "\""); }
            }
            else
            {
                if (msClassLI.bIsNotNullOrEmpty()) { osHTML.bAppend(" class=\"" + msClassLI + "\""); }
            }
            if (mlDirection == 1) { osHTML.bAppend(" style=\"float:left\" "); }
            osHTML.bAppend(">" + StringFunctions.vbCrLf());
            // Any active entry without a link flag, including an ancestor of the current page when
            // SubPageAsLink is off, is written as plain text. CurrentAsLink forces an anchor for
            // all of them.
            if (bActPage && !bAsLink && !bCurrentAsLink)
            {
                osHTML.bAppend(sPageDesc);
            }
            else
            {
                osHTML.bAppend("<a ");
                // The anchor id combines the element name and the page id, e.g. "Menu1_A42".
                osHTML.bAppend(" id=\"" + sElementName + "_A" + lPageID.ToString() + "\"");
                if (bActPage && bAsLink)
                {
                    if (msClassAActSub.bIsNotNullOrEmpty()) { osHTML.bAppend(" class=\"" + msClassAActSub + "\""); }
                }
                else if (bActPage)
                {
                    if (msClassAAct.bIsNotNullOrEmpty()) { osHTML.bAppend(" class=\"" + msClassAAct + "\""); }
                }
                else
                {
                    if (msClassA.bIsNotNullOrEmpty()) { osHTML.bAppend(" class=\"" + msClassA + "\""); }
                }
                // An empty href leaves the anchor without an href attribute, and an empty title is
                // omitted.
                if (sHref.bIsNotNullOrEmpty()) { osHTML.bAppend(" href=\"" + sHref + "\""); }
                if (!string.IsNullOrEmpty(sTitle)) { osHTML.bAppend(" title=\"" + sTitle + "\" "); }

                osHTML.bAppend(">");
                osHTML.bAppend(sPageDesc);
                osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
            }
            osHTML.bAppend("</li>" + StringFunctions.vbCrLf());
            return true;
        }

        #region mbActPage
        /// <summary>
        /// Es wird überprüft, ob eine bestimmte Seite/Unterseite der Hauptseite aktuell ist
        /// </summary>
        /// <param name="oClientInfo">Datenbankverbindung</param>
        /// <param name="lPageID">Baumseite</param>
        /// <param name="lCheckPageID"></param>
        /// <returns>true = aktuelle Seite</returns>
        private bool mbActPage(ClientInfo oClientInfo, int lPageID, int lCheckPageID)
        {
            // Recursively walks up from lCheckPageID through ParentPage settings until it meets
            // lPageID (true) or a parent of 0 (false). Example: current page 30, parent 20, parent
            // 10, parent 0; checking 10 goes 30, 20, 10 and returns true. oClientInfo is only
            // passed along.
            if (lCheckPageID == lPageID) { return true; }//Control ist aktuell
            int lParentPageID = Toolfunctions.glGetPageSetting(moPortalInfo, lCheckPageID, "ParentPage");
            if (lParentPageID == 0) { return false; }
            return mbActPage(oClientInfo, lPageID, lParentPageID);
        }
        #endregion
        #endregion
    }
}
