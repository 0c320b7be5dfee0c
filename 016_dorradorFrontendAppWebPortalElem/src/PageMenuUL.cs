/*
 * Renders a nested page menu as `<ul>`/`<li>` markup, descending through visible child pages up to
 * MaxLevels levels. bDraw resolves class fields and options, optionally writes an entry for the
 * element's own page, and then calls mbAddSubEntries for the start page at level 1.
 * mbAddSubEntries filters the child pages and calls mbAddEntry for each one. mbAddEntry writes the
 * `<li>` and, when the page has visible children below the level limit, opens a nested `<ul>` and
 * calls mbAddSubEntries again with the next level. An entry counts as active when it is the
 * current page, when it matches the current catalog, or, depending on ParentPageActiveMode, when
 * it is an ancestor of the current page.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    //https://www.w3schools.com/html/html_lists.asp

    /// <summary>
    /// Webelement: Vertikales Web-Menu 
    /// </summary>
    public class PageMenuUL : WPElement
    {
        #region Variable

        private string msClass;
        private string msClassA;
        private string msClassLI;
        /// <summary>
        /// Used for a `&lt;li&gt;` whose page has visible children, whether or not a nested list is
        /// actually written.
        /// </summary>
        private string msClassLIHasSub;

        /// <summary>
        /// Anchor class for active entries; it falls back to ClassA when no active-link class is
        /// configured.
        /// </summary>
        private string msClassActiveLink;

        /// <summary>
        /// msClassSubUL goes on each nested `&lt;ul&gt;`; msClassSubLI goes on entries below level
        /// 1 that have no visible children.
        /// </summary>
        private string msClassSubUL;
        private string msClassSubLI;

        private string msClassLIActive;
        private string msClassSubLIActive;

        /// <summary>
        /// UL-Listen Klasse der <li></li>-Element welche ein weiteres <ul></ul>
        /// enthält damit die Sub-Einträge angezeigt werden (ClassLIHasSub)
        /// </summary>
        private string msClassLIHasSubActive;

        /// <summary>
        /// Nested lists open only while level &lt; MaxLevels. With the default 0, only level 1 is
        /// written, though entries with children still get the HasSub class. With 2, levels 1 and 2
        /// appear.
        /// </summary>
        private int mlMaxLevels;
        /// <summary>
        /// When set, the link text is wrapped in a `&lt;span&gt;` inside the anchor.
        /// </summary>
        private bool mbUseSpan;
        /// <summary>
        /// Kept as a field. A value of 0 is replaced with the element's own page before the
        /// top-level entries are built.
        /// </summary>
        private int lStartPageID;
        #endregion

        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps()) { return false; }
            // The local variable refers to the same properties object. mbAddEntry reads
            // ParentPageActiveMode from base.oProps on each call.
            DynamicObject oProps = base.oProps;

            // Each class takes WPFormat...Ext first and Class... second. Only the active-link
            // class has a further fallback, to the A class.
            msClass = oProps.get_sProp("WPFormatExt", "");
            if (msClass.bIsNullOrEmpty()) { msClass = oProps.get_sProp("Class", ""); }

            msClassLI = oProps.get_sProp("WPFormatLIExt", "");
            if (msClassLI.bIsNullOrEmpty()) { msClassLI = oProps.get_sProp("ClassLI", ""); }

            msClassLIHasSub = oProps.get_sProp("WPFormatLIHasSubExt", "");
            if (msClassLIHasSub.bIsNullOrEmpty()) { msClassLIHasSub = oProps.get_sProp("ClassLIHasSub", ""); }

            msClassA = oProps.get_sProp("WPFormatAExt", "");
            if (msClassA.bIsNullOrEmpty()) { msClassA = oProps.get_sProp("ClassA", ""); }

            msClassActiveLink = oProps.get_sProp("WPFormatAActiveExt", "");
            if (msClassActiveLink.bIsNullOrEmpty()) { msClassActiveLink = oProps.get_sProp("ClassAActive", ""); }
            if (msClassActiveLink.bIsNullOrEmpty()) { msClassActiveLink = msClassA; }

            msClassSubUL = oProps.get_sProp("WPFormatSubULExt", "");
            if (msClassSubUL.bIsNullOrEmpty()) { msClassSubUL = oProps.get_sProp("ClassSubUL", ""); }

            msClassSubLI = oProps.get_sProp("WPFormatSubLIExt", "");
            if (msClassSubLI.bIsNullOrEmpty()) { msClassSubLI = oProps.get_sProp("ClassSubLI", ""); }

            msClassLIActive = oProps.get_sProp("WPFormatLIActiveExt", "");
            if (msClassLIActive.bIsNullOrEmpty()) { msClassLIActive = oProps.get_sProp("ClassLIActive", ""); }

            msClassSubLIActive = oProps.get_sProp("WPFormatSubLIActiveExt", "");
            if (msClassSubLIActive.bIsNullOrEmpty()) { msClassSubLIActive = oProps.get_sProp("ClassSubLIActive", ""); }

            msClassLIHasSubActive = oProps.get_sProp("WPFormatLIHasSubActiveExt", "");
            if (msClassLIHasSubActive.bIsNullOrEmpty()) { msClassLIHasSubActive = oProps.get_sProp("ClassLIHasSubActive", ""); }

            bool bShowSelf = oProps.get_bProp("ShowSelf", false);
            // ShowSelfNoSub stops the self entry from nesting its children. Without it, when the
            // start page is the own page and MaxLevels is at least 2, those children appear nested
            // under the self entry and again at top level.
            bool bShowSelfNoSub = oProps.get_bProp("ShowSelfNoSub", false);
            mbUseSpan = oProps.get_bProp("UseSpan", false);
            mlMaxLevels = oProps.get_lProp("MaxLevels", 0);
            lStartPageID = oProps.get_lProp("StartPageID", 0);
            int lShowTitle = oProps.get_lProp("ShowTitle", 0);

            //<UL>-Anweisung schreiben
            osHTML.bAppend("<ul ");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (msClass.bIsNotNullOrEmpty()) { osHTML.bAppend(" class=\"" + msClass + "\""); }
            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            if (bShowSelf)
            {
                var sMenuAction = Toolfunctions.gsGetPageSetting(moPortalInfo, lPageID, "MenuAction");
                //Menu Eintrag hinzufügen
                mbAddEntry(moPortalInfo.oClientInfo, osHTML, lPageID, "$$$", sMenuAction, 1, bShowSelfNoSub, lShowTitle);
            }

            if (lStartPageID == 0) { lStartPageID = lPageID; }
            // The top-level entries start at level 1. The level grows by one on each recursive
            // call and drives both class choice and nesting depth.
            mbAddSubEntries(moPortalInfo.oClientInfo, osHTML, lStartPageID, 1, lShowTitle);

            // </UL>-Anweisung schreiben
            osHTML.bAppend("</ul>" + StringFunctions.vbCrLf());
            return true;
        }

        #region mbAddSubEntries
        /// <summary>
        /// Menu-Einträge ermitteln und zum Menu hinzufügen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="osHTML"></param>
        /// <param name="lParentPage">PageID des übergeordneten Menu-Eintrages (welche Unterseiten sollen angezeigt werden)</param>
        /// <param name="lLevel">Ebene 2..x</param>
        /// <returns></returns>
        private bool mbAddSubEntries(ClientInfo oClientInfo, FastString osHTML, int lParentPage, int lLevel)
        { return mbAddSubEntries(oClientInfo, osHTML, lParentPage, lLevel, 0); }
        /// <summary>
        /// Applies the same ShowInMenu, ShowCondition and CheckRights filter as mbHasSubPages, in
        /// PageIndex, PageID order. The translated text is preferred over the PageDesc column.
        /// Child entries never hide their own children. It returns true in every case.
        /// </summary>
        private bool mbAddSubEntries(ClientInfo oClientInfo, FastString osHTML, int lParentPage, int lLevel, int lShowTitle)
        {
            FastRecordset frsSubPages = DataMethods.gfrsGetFastRecordsetCache(moPortalInfo.oClientInfo, "PageID,PageDesc,ShowInMenu,IsIntranetPage,CheckRights,ShowCondition,MenuAction", "tdWPPages", "ParentPage=" + lParentPage.ToString(), "", "PageIndex,PageID");
            while (!frsSubPages.EOF)
            {
                bool bws = frsSubPages[2].bValue; // ShowInMenu
                if (bws && frsSubPages[5].lValue != 0) { bws = Toolfunctions.gbCheckShowCondition(moPortalInfo, frsSubPages[5].lValue, 0, frsSubPages[0].lValue); }
                if (bws && frsSubPages[4].bValue) { bws = Toolfunctions.gbCheckRights(moPortalInfo, frsSubPages[0].lValue, wfEnumRecordEntityIDs.wfPage); }
                if (bws)
                {
                    string Anzeigename = Toolfunctions.gsGetPageText(moPortalInfo, frsSubPages[0].lValue, "PageDesc");
                    if (Anzeigename.bIsNullOrEmpty()) { Anzeigename = frsSubPages[1].sValue; }
                    // Menu Eintrag hinzufügen
                    mbAddEntry(moPortalInfo.oClientInfo, osHTML, frsSubPages[0].lValue, Anzeigename, frsSubPages[6].sValue, lLevel, false, lShowTitle);
                }
                frsSubPages.MoveNext();
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Convenience overload that renders without a title attribute (ShowTitle 0).
        /// </summary>
        private bool mbAddEntry(ClientInfo oClientInfo, FastString osHTML, int lSubPageID, string sPageDesc, string sMenuAction, int lLevel, bool bHideSubPages)
        { return mbAddEntry(oClientInfo, osHTML, lSubPageID, sPageDesc, sMenuAction, lLevel, bHideSubPages,0); }
        /// <summary>
        /// Builds one `&lt;li&gt;` with its anchor and, when allowed, its nested sublist. The class
        /// choices depend on the level, whether the page has visible children, and the active
        /// state.
        /// </summary>
        private bool mbAddEntry(ClientInfo oClientInfo, FastString osHTML, int lSubPageID, string sPageDesc, string sMenuAction, int lLevel, bool bHideSubPages, int lShowTitle)
        {
            string sHref;
            bool bHaveSubPages;
            string sTitle = string.Empty;

            if (sPageDesc == "$$$")
            {
                sPageDesc = Toolfunctions.gsGetPageText(moPortalInfo, lSubPageID, "PageDesc");// PageDesc
                if (sPageDesc.bIsNullOrEmpty()) { sPageDesc = Toolfunctions.gsGetPageSetting(moPortalInfo, lSubPageID, "PageDesc"); }// PageDesc
            }

            // This runs after the "$$$" lookup, so ShowTitle 1 uses the resolved description.
            // Value 2 uses the long page text in the current language.
            switch (lShowTitle)
            {
                case 1:
                    sTitle = sPageDesc;
                    break;
                case 2:; sTitle = DataMethods.gsGetDBValue(oClientInfo, "TextContentLong", "tdWPPageTexts", "PageID=" + lSubPageID.ToString() + " AND LanguageID=" + moPortalInfo.sLanguage.gs2Sql(), "");
                    break;
            }

            string sMenuAddOn = "";
            int lMenuPageID = 0;
            bool bActMenuAction = false;
            if (sMenuAction.bIsNotNullOrEmpty())
            {
                // Same target and add-on rules as in the single-level menu. In addition, the entry
                // becomes active when tdProductCatalogWPPages links the current catalog to this
                // page in this portal. That check uses the current catalog id, not the possibly
                // reset lMenuPageID.
                if (sMenuAction == "SetMainCatalog")
                {
                    int lShopID = ShopFunctions.glGetCurrentShopID(moPortalInfo);
                    lMenuPageID = DataMethods.glGetDBValue(oClientInfo, "StartCatalog", "tdWPShops", "ShopID=" + lShopID.ToString(), 0);
                    int lCurrentCatalog = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
                    if (lMenuPageID == 0) { sMenuAddOn = "SysPageAction=" + sMenuAction; }
                    if (lCurrentCatalog == lMenuPageID) { lMenuPageID = 0; }
                    bActMenuAction = (DataMethods.gbDBExists(oClientInfo, "*", "tdProductCatalogWPPages", "CatalogID=" + lCurrentCatalog.ToString() + " AND PageID=" + lSubPageID.ToString() + " AND PortalID=" + moPortalInfo.lPortalID.ToString()));
                }
                else
                {
                    sMenuAddOn = "SysPageAction=" + sMenuAction;
                }

            }

            // This check must agree with mbAddSubEntries, because it decides both the HasSub
            // classes and whether a nested `<ul>` is opened.
            bHaveSubPages = mbHasSubPages(lSubPageID);
            if (bHideSubPages) { bHaveSubPages = false; }

            // Mode 0 marks only the exact current page. Any nonzero mode also marks ancestors.
            // Mode 2 unmarks an ancestor whose children are expanded here. Example: current page
            // 30 under 20 under 10 with MaxLevels 2: entry 10 (level 1, expanded) is unmarked, and
            // entry 20 (level 2, not expanded) stays marked.
            bool bActMenu = false;
            if (lSubPageID == moPage.lCurrentPageID) { bActMenu = true; }
            if (bActMenu == false && oProps.get_lProp("ParentPageActiveMode", 0) != 0)
            {
                bActMenu = mbActPage(oClientInfo, lSubPageID, moPage.lCurrentPageID);
                if (bActMenu && oProps.get_lProp("ParentPageActiveMode", 0) == 2) { if (bHaveSubPages && lLevel < mlMaxLevels) { bActMenu = false; } }
            }

            // A catalog match overrides the ParentPageActiveMode result.
            if (bActMenuAction) { bActMenu = true; }

            sHref = Links.gsGetPageLink(moPortalInfo, lSubPageID, 0, false, sMenuAddOn, 0, 0, lMenuPageID);

            osHTML.bAppend("<li");
            // The first case that applies and has a non-empty class wins: HasSubActive, HasSub,
            // SubLIActive, SubLI, LIActive, then LI. For example, an active level-1 entry with
            // children gets HasSub, not LIActive, when HasSubActive is empty.
            if (bHaveSubPages && msClassLIHasSubActive.bIsNotNullOrEmpty() && bActMenu) { osHTML.bAppend(" class=\"" + msClassLIHasSubActive + "\""); }
            else if (bHaveSubPages && msClassLIHasSub.bIsNotNullOrEmpty()) { osHTML.bAppend(" class=\"" + msClassLIHasSub + "\""); }
            else if (lLevel > 1 && msClassSubLIActive.bIsNotNullOrEmpty() && bActMenu) { osHTML.bAppend(" class=\"" + msClassSubLIActive + "\""); }
            else if (lLevel > 1 && msClassSubLI.bIsNotNullOrEmpty()) { osHTML.bAppend(" class=\"" + msClassSubLI + "\""); }
            else if (lLevel == 1 && msClassLIActive.bIsNotNullOrEmpty() && bActMenu) { osHTML.bAppend(" class=\"" + msClassLIActive + "\""); }
            else if (msClassLI.bIsNotNullOrEmpty()) { osHTML.bAppend(" class=\"" + msClassLI + "\""); }
            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            // Every entry, including the current page, is written as an anchor.
            osHTML.bAppend("<a ");
            osHTML.bAppend(" id=\"" + sElementName + "_A" + lSubPageID.ToString() + "\"");
            if (bActMenu)
            {
                if (msClassActiveLink.bIsNotNullOrEmpty()) { osHTML.bAppend(" class=\"" + msClassActiveLink + "\""); }
            }
            else
            {
                if (msClassA.bIsNotNullOrEmpty()) { osHTML.bAppend(" class=\"" + msClassA + "\""); }
            }
            if (sHref.bIsNotNullOrEmpty()) { osHTML.bAppend(" href=\"" + sHref + "\""); }
            if (!string.IsNullOrEmpty(sTitle)) { osHTML.bAppend(" title=\"" + sTitle + "\" "); }
            osHTML.bAppend(">");
            if (mbUseSpan) { osHTML.bAppend("<span>"); }
            osHTML.bAppend(sPageDesc);
            if (mbUseSpan) { osHTML.bAppend("</span>"); }
            osHTML.bAppend("</a>" + StringFunctions.vbCrLf());

            // At the level limit no sublist is written, even though the HasSub class may already
            // be on the `<li>`.
            if (bHaveSubPages)
            {
                if (lLevel < mlMaxLevels)
                {
                    osHTML.bAppend("<ul");
                    if (msClassSubUL.bIsNotNullOrEmpty()) { osHTML.bAppend(" class=\"" + msClassSubUL + "\""); }
                    osHTML.bAppend(">" + StringFunctions.vbCrLf());
                    mbAddSubEntries(oClientInfo, osHTML, lSubPageID, lLevel + 1, lShowTitle);
                    osHTML.bAppend("</ul>" + StringFunctions.vbCrLf());
                }
            }

            osHTML.bAppend("</li>" + StringFunctions.vbCrLf());
            return true;
        }

        #region mbHasSubPages
        /// <summary>
        /// Returns at the first child that passes the same visibility filter and returns false if
        /// none passes. MenuAction is not selected, but the column indexes match those in
        /// mbAddSubEntries.
        /// </summary>
        private bool mbHasSubPages(int lPage)
        {
            FastRecordset frsPage = DataMethods.gfrsGetFastRecordsetCache(moPortalInfo.oClientInfo, "PageID,PageDesc,ShowInMenu,IsIntranetPage,CheckRights,ShowCondition", "tdWPPages", "ParentPage=" + lPage.ToString(), "", "PageIndex,PageID");
            while (!frsPage.EOF)
            {
                bool bws = frsPage[2].bValue; // ShowInMenu
                if (bws && frsPage[5].lValue != 0) { bws = Toolfunctions.gbCheckShowCondition(moPortalInfo, frsPage[5].lValue, 0, frsPage[0].lValue); }
                if (bws && frsPage[4].bValue) { bws = Toolfunctions.gbCheckRights(moPortalInfo, frsPage[0].lValue, wfEnumRecordEntityIDs.wfPage); }
                if (bws) { return true; }
                frsPage.MoveNext();
            }
            return false;
        }
        #endregion

        #region mbActPage
        /// <summary>
        /// Es wird überprüft, ob eine bestimmte Seite/Unterseite der Hauptseite aktuell ist
        /// </summary>
        /// <param name="oClientInfo">Datenbankverbindung</param>
        /// <param name="lPageID">Baumseite</param>
        /// <returns>true = aktuelle Seite</returns>
        private bool mbActPage(ClientInfo oClientInfo, int lPageID, int lCheckPageID)
        {
            // Climbs the ParentPage chain from the current page and succeeds on reaching lPageID.
            // It ends with false at a parent of 0. The recursion depth equals the current page's
            // depth in the tree.
            if (lCheckPageID == lPageID) { return true; }//Control ist aktuell

            int lParentPageID = Toolfunctions.glGetPageSetting(moPortalInfo, lCheckPageID, "ParentPage");
            if (lParentPageID == 0) { return false; }
            return mbActPage(oClientInfo, lPageID, lParentPageID);
        }
        #endregion
    }
}
