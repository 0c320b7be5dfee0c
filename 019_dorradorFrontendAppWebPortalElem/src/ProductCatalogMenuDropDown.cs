/*
 * Renders a two-level product catalog menu as nested HTML lists appended to the FastString passed
 * to bDraw. bDraw selects the direct children of the configured catalog, or the top-level catalogs
 * when none is set, and hands each one to mbAddMainCatalog. That method writes the catalog's list
 * item and link, then queries the catalog's own children and writes each of them through
 * mbAddSubCatalog. Children are found by a SQL LIKE on CatalogTree that appends exactly four
 * single-character wildcards and a dot to the parent path, so each query matches only one level
 * below. The portal's assign clause filters both levels, and the approval clause, built only when
 * the portal uses approvals, is handed down so main and sub levels are filtered alike.
 */
using System.Web;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    /*******************************************************************************
     * Name        : ProductCatalogMenuDropDown
     * Description : liefert ein Produktkatalog-Menü für die WebPortal-Anwendung
     * Props       :   - ProductCatalog = lCatalogID des MainKatalogs im Menu (0=RootCatalog)
     *                 - LinkPageID = lPageID der aufzurufenden Seite (0=nichts auzurufen)
     *                 - ClassMainListStyle = css Klasse für die Zuweisung des Elements-Style
     *                 - ClassMain = css Klasse für das Styling des Listenelements der Hauptebene
     *                 - ClassMainFirst = css Klasse für das Styling des ersten Listenelements der Hauptebene
     *                 - ClassMainLink = css Klasse für den Link in der Hauptebene
     *                 - ClassMainActive = css Klasse für das Styling des Listenelements der Hauptebene aktiven Punkt
     *                 - ClassMainFirstActive = css Klasse für das Styling des ersten Listenelements der Hauptebene aktiven Punkt
     *                 - ClassMainActiveLink = css Klasse für den Link in der Hauptebene aktiven Punkt
     *                 - ClassSubList = css Klasse für das Styling des Listenelements der Subebene
     *                 - ClassSub = css Klasse für das Styling des Listenelements der Subebene
     *                 - ClassSubActive = css Klasse für das Styling des Listenelements der Subebene aktiv
     *                 - ClassSubLink = css Klasse für den Link in der Subebene
     *                 - ClassSubActiveLink = css Klasse für den Link in der Subebene aktiv
     *                 - ClassSubFirst = css Klasse für das Styling des ersten Listenelements der Subebene
     *                 - ClassSubFirstActive = css Klasse für das Styling des ersten Listenelements der Subebene aktiv
     * 
     * created     : 23.06.2018
     ******************************************************************************/
    public class ProductCatalogMenuDropDown : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            // Without readable properties nothing is written and false goes back to the caller.
            if (!bReadProps())
                return false;

            // A ProductCatalog of 0 selects the top-level catalogs. A LinkPageID of 0 means an
            // entry only gets a link when its catalog has its own page assigned for this portal.
            int lCatalogID = oProps.lProp("ProductCatalog");
            int lLinkPageID = oProps.lProp("LinkPageID");

            // The WPFormat...Ext property wins, and the Class... property is used only when it is
            // null or empty. Every CSS class below is resolved with the same fallback.
            string sStyle = oProps.sProp("WPFormatMainListExt");
            if (sStyle.bIsNullOrEmpty()) sStyle = oProps.sProp("ClassMainListStyle");

            string sQuery = "";
            string sWhere = "";

            // Catalog
            if (lCatalogID == 0)
                sWhere = "CatalogTree like '____.'";
            else
            {
                // holen des BaseTrees
                string sCatalogTree = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lCatalogID.ToString());
                // In LIKE each underscore matches exactly one character. A parent tree of "0001."
                // yields "0001.____.", which matches "0001.0003." but not the longer
                // "0001.0003.0002.". The top-level pattern '____.' works the same way without a
                // prefix.
                sWhere = "CatalogTree like " + DataTools.gsStr2Sql(sCatalogTree + "____.");
            }

            // Sortierung auf Ordnungsnummern bzw. auf Sprache
            sQuery = "CatalogTree ASC";

            // Anwendung der Approvals
            var approvalClause = string.Empty;
            // Approvals apply only when the current portal's UseApprovals flag is set. Otherwise
            // approvalClause stays empty, and mbAddMainCatalog then adds no approval filter to the
            // sub level either.
            if (DataMethods.gbGetDBValue(moPortalInfo.oClientInfo, "UseApprovals", "tdWPPortals", $"PortalID={moPortalInfo.lPortalID}"))
            {
                approvalClause = ShopFunctions.gsGetCatalogApprovalClause(moPortalInfo);

                sWhere = sWhere.gsClauseAnd(approvalClause);
            }

            // The assign clause is added regardless of approvals. mbAddMainCatalog builds it again
            // for each sub-catalog query.
            var assignClause = ShopFunctions.gsGetCatalogAssignClause(moPortalInfo);
            sWhere = sWhere.gsClauseAnd(assignClause);

            // Only CatalogID is read. Sorting by CatalogTree puts siblings in their tree-path
            // order.
            FastRecordset frs = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "CatalogID", "tdProductCatalogs", sWhere, "", sQuery);

            osHTML.bAppend("<ul ");
            // The element name becomes the list id. Each sub list takes its id from it with an _MC
            // suffix plus the catalog ID, which the hover handlers look up.
            osHTML.bAppend(" id=\"" + base.sElementName + "\"");
            if (sStyle.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sStyle + "\"");
            osHTML.bAppend(" style=\"list-style:none\" ");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            while (!frs.EOF)
            {
                // The first row is flagged so its item can take the ...First classes. The approval
                // clause is forwarded so the sub level is filtered like this one.
                mbAddMainCatalog(moPortalInfo.oClientInfo, osHTML, frs[0].lValue, lLinkPageID, frs.AbsolutePosition == 0, approvalClause);

                frs.MoveNext();
            }

            osHTML.bAppend("</ul>" + StringFunctions.vbCrLf());

            return true;
        }



        /// <summary>
        /// Overload that draws a main entry with no approval filter on its sub-catalogs, by passing
        /// an empty clause.
        /// </summary>
        private bool mbAddMainCatalog(ClientInfo oClientInfo, FastString osHTML, int lCatalogID, int lPageID, bool bFirstCatalog)
        {
            return mbAddMainCatalog(oClientInfo, osHTML, lCatalogID, lPageID, bFirstCatalog, string.Empty);
        }

        /// <summary>
        /// Writes one main-level li: chooses CSS classes from the active and first flags, links to
        /// the catalog's assigned page or else to lPageID, then nests the catalog's direct children
        /// as a sub list. It returns true even when the entry is skipped for missing page rights.
        /// </summary>
        private bool mbAddMainCatalog(ClientInfo oClientInfo, FastString osHTML, int lCatalogID, int lPageID, bool bFirstCatalog, string sApprovalClause)
        {
            int lActive = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
            // The entry is active when its CatalogTree equals the leading part of the current
            // catalog's tree of the same length, so it is the current catalog or one of its
            // ancestors. For example, tree "0001." against current "0001.0003." gives LEFT(...,5)
            // = "0001.", which matches.
            bool bActive = DataMethods.gbDBExists(oClientInfo, "pc.CatalogID", "tdProductCatalogs pc", "pc.CatalogID=" + lCatalogID.ToString() + " AND pc.CatalogTree=(SELECT LEFT(CatalogTree,LEN(pc.CatalogTree)) FROM tdProductCatalogs WHERE CatalogID=" + lActive.ToString() + ")");

            string sClass = oProps.sProp("WPFormatMainExt");
            if (sClass.bIsNullOrEmpty())
                sClass = oProps.sProp("ClassMain");

            string sClassActive = oProps.sProp("WPFormatMainActiveExt");
            if (sClassActive.bIsNullOrEmpty())
                sClassActive = oProps.sProp("ClassMainActive");

            string sClassFirst = oProps.sProp("WPFormatMainFirstExt");
            if (sClassFirst.bIsNullOrEmpty())
                sClassFirst = oProps.sProp("ClassMainFirst");

            string sClassFirstActive = oProps.sProp("WPFormatMainFirstActiveExt"); ;
            if (sClassFirstActive.bIsNullOrEmpty())
                sClassFirstActive = oProps.sProp("ClassMainFirstActive");

            string sClassLink = oProps.sProp("WPFormatMainLinkExt");
            if (sClassLink.bIsNullOrEmpty())
                sClassLink = oProps.sProp("ClassMainLink");

            string sClassSubList = oProps.sProp("WPFormatSubListExt");
            if (sClassSubList.bIsNullOrEmpty())
                sClassSubList = oProps.sProp("ClassSubList");

            string sClassLinkActive = oProps.sProp("WPFormatMainActiveLinkExt");
            if (string.IsNullOrEmpty(sClassLinkActive))
                sClassLinkActive = oProps.sProp("ClassMainActiveLink");

            // NoEvents drops the hover handlers and also the inline display:none on the sub list,
            // so the sub list is then not hidden inline.
            bool bNoEvents = oProps.bProp("NoEvents");

            // hole CatalogDesc
            string sWhere = "CatalogID=" + lCatalogID.ToString() + " AND Language=" + DataTools.gsStr2Sql(moPortalInfo.sLanguage);
            // The description in the portal's language comes first. The base description in
            // tdProductCatalogs is used when that is null or empty.
            string sCatalogDesc = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "CatalogDesc", "tdProductCatalogDesc", sWhere);
            if (sCatalogDesc.bIsNullOrEmpty())
                sCatalogDesc = DataMethods.gsGetDBValue(oClientInfo, "CatalogDesc", "tdProductCatalogs", "CatalogID=" + lCatalogID.ToString());

            // hole eventuellen PageLink
            int linkedPageID = DataMethods.glGetDBValue(oClientInfo, "PageID", "tdProductCatalogWPPages", "PortalID=" + moPortalInfo.lPortalID.ToString() + " AND CatalogID=" + lCatalogID.ToString());
            string sLink = "";
            // A page assigned to this catalog for the current portal takes precedence over the
            // lPageID passed in.
            if (linkedPageID != 0)
            {

                bool bPageRights = Toolfunctions.gbCheckRights(moPortalInfo, linkedPageID, wfEnumRecordEntityIDs.wfPage);
                // Without rights on the assigned page, the whole entry, including its
                // sub-catalogs, is left out. Returning true keeps the caller's loop going.
                if (!bPageRights)
                    return true;

                sLink = Links.gsGetPageLink(moPortalInfo, linkedPageID, 0, false, "", 0, 0, lCatalogID);

            }
            else
            {
                // With neither an assigned page nor a LinkPageID, sLink stays empty and the anchor
                // is written without href.
                if (lPageID != 0)
                {
                    sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, "", 0, 0, lCatalogID);
                }
            }

            osHTML.bAppend("<li");
            // Class precedence: active and first uses the first-active class, falling back to the
            // active class. Active alone uses only the active class. First alone uses the first
            // class, falling back to the plain class. All other items use the plain class. An
            // active item with no active class set gets no class attribute.
            if (bActive && bFirstCatalog)
            {
                if (!string.IsNullOrEmpty(sClassFirstActive))
                    osHTML.bAppend(" class=\"" + sClassFirstActive + "\"");
                else if (!string.IsNullOrEmpty(sClassActive))
                    osHTML.bAppend(" class=\"" + sClassActive + "\"");
            }
            else if (bActive)
            {
                if (!string.IsNullOrEmpty(sClassActive))
                    osHTML.bAppend(" class=\"" + sClassActive + "\"");
            }
            else if (bFirstCatalog)
            {
                if (!string.IsNullOrEmpty(sClassFirst))
                    osHTML.bAppend(" class=\"" + sClassFirst + "\"");
                else if (!string.IsNullOrEmpty(sClass))
                    osHTML.bAppend(" class=\"" + sClass + "\"");
            }
            else
                if (!string.IsNullOrEmpty(sClass))
                    osHTML.bAppend(" class=\"" + sClass + "\"");

            if (!bNoEvents)
            {
                // The handlers show or hide the list with id <element>_MC<catalogID>. The
                // try/catch covers catalogs without children: no such list is written for them, so
                // getElementById finds nothing and the style access would throw.
                osHTML.bAppend(" onmouseover=\"try{document.getElementById('" + base.sElementName + "_MC" + lCatalogID.ToString() + "').style.display='inline';}catch(e){};\"");
                osHTML.bAppend(" onmouseout=\"try{document.getElementById('" + base.sElementName + "_MC" + lCatalogID.ToString() + "').style.display='none';}catch(e){};\"");
            }
            osHTML.bAppend(">" + StringFunctions.vbCrLf());
            osHTML.bAppend("<a ");
            // für Ajax Redraw
            osHTML.bAppend(" id=\"" + base.sElementName + "_A" + lPageID.ToString() + "\"");
            if (bActive)
            {
                // An active link falls back to ClassMainLink when no active link class is set.
                if (!string.IsNullOrEmpty(sClassLinkActive))
                    osHTML.bAppend(" class=\"" + sClassLinkActive + "\"");
                else if (!string.IsNullOrEmpty(sClassLink))
                    osHTML.bAppend(" class=\"" + sClassLink + "\"");
            }
            else
                if (!string.IsNullOrEmpty(sClassLink))
                osHTML.bAppend(" class=\"" + sClassLink + "\"");
            if (!string.IsNullOrEmpty(sLink))
                osHTML.bAppend(" href=\"" + sLink + "\"");
            osHTML.bAppend(">");
            osHTML.bAppend(sCatalogDesc);
            osHTML.bAppend("</a>" + StringFunctions.vbCrLf());

            // Subkatalog hinzufügen
            string sCatalogTree = DataMethods.gsGetDBValue(oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lCatalogID.ToString());
            // The tree is read again to build the same one-level child pattern as in bDraw, this
            // time below this catalog.
            sWhere = "CatalogTree like " + DataTools.gsStr2Sql(sCatalogTree + "____.");

            // The approval clause is added only when bDraw built one, since the overload above
            // passes an empty string.
            if (!string.IsNullOrEmpty(sApprovalClause))
            {
                sWhere = sWhere.gsClauseAnd(sApprovalClause);
            }

            // Applic ggf. hinzufügen
            var assignClause = ShopFunctions.gsGetCatalogAssignClause(moPortalInfo);
            sWhere = sWhere.gsClauseAnd(assignClause);

            FastRecordset frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "CatalogID", "tdProductCatalogs", sWhere, "", "CatalogTree ASC");
            // A catalog without children gets no sub list, so its hover handlers find no element.
            if (!frs.EOF)
            {
                osHTML.bAppend("<ul ");
                // für Ajax Redraw ggf...
                osHTML.bAppend(" id=\"" + base.sElementName + "_MC" + lCatalogID.ToString() + "\"");
                if (sClassSubList.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sClassSubList + "\"");
                // The sub list starts hidden only when hover events are on to reveal it.
                if (!bNoEvents)
                    osHTML.bAppend(" style=\"list-style:none;display:none;\" ");
                osHTML.bAppend(">" + StringFunctions.vbCrLf());
                while (!frs.EOF)
                {
                    // Children are drawn by mbAddSubCatalog, which does not recurse, so the menu
                    // never goes deeper than two levels.
                    mbAddSubCatalog(oClientInfo, osHTML, frs[0].lValue, lCatalogID, lPageID, frs.AbsolutePosition == 0);

                    frs.MoveNext();
                }
                osHTML.bAppend("</ul>");
            }

            // The li is closed after the sub list, so the nested ul sits inside its parent item.
            osHTML.bAppend("</li>" + StringFunctions.vbCrLf());

            return true;
        }

        /// <summary>
        /// Writes one sub-level li with the same description, link and page-rights logic as the
        /// main level, but without hover handlers or further nesting.
        /// </summary>
        private bool mbAddSubCatalog(ClientInfo oClientInfo, FastString osHTML, int lCatalogID, int lParentCatalogID, int lPageID, bool bFirstCatalog)
        {
            int lActive = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
            bool bActive;
            // Unlike the main level, a sub entry is active only when it is exactly the current
            // catalog, not an ancestor of it.
            if (lActive == lCatalogID)
                bActive = true;
            else
                bActive = false;

            string sClass = "";
            string sClassActive = "";
            string sClassLink = "";
            string sClassLinkActive = "";
            string sClassFirst = "";
            string sClassFirstActive = "";

            // The Sub classes use the same fallback as the main level: the WPFormat...Ext value
            // first, then the Class... property.
            sClass = oProps.sProp("WPFormatSubExt");
            if (string.IsNullOrEmpty(sClass))
                sClass = oProps.sProp("ClassSub");

            sClassActive = oProps.sProp("WPFormatSubActiveExt");
            if (string.IsNullOrEmpty(sClassActive))
                sClassActive = oProps.sProp("ClassSubActive");

            sClassLinkActive = oProps.sProp("WPFormatSubActiveLinkExt");
            if (string.IsNullOrEmpty(sClassLinkActive))
                sClassLinkActive = oProps.sProp("ClassSubActiveLink");

            sClassFirst = oProps.sProp("WPFormatSubFirstExt");
            if (string.IsNullOrEmpty(sClassFirst))
                sClassFirst = oProps.sProp("ClassSubFirst");

            sClassFirstActive = oProps.sProp("WPFormatSubFirstActiveExt");
            if (string.IsNullOrEmpty(sClassFirstActive))
                sClassFirstActive = oProps.sProp("ClassSubFirstActive");

            sClassLink = oProps.sProp("WPFormatSubLinkExt");
            if (string.IsNullOrEmpty(sClassLink))
                sClassLink = oProps.sProp("ClassSubLink");

            string sWhere = "CatalogID=" + lCatalogID.ToString() + " AND Language=" + DataTools.gsStr2Sql(moPortalInfo.sLanguage);
            string sCatalogDesc = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "CatalogDesc", "tdProductCatalogDesc", sWhere);
            if (sCatalogDesc.bIsNullOrEmpty())
                sCatalogDesc = DataMethods.gsGetDBValue(oClientInfo, "CatalogDesc", "tdProductCatalogs", "CatalogID=" + lCatalogID.ToString());

            int linkedPageID = DataMethods.glGetDBValue(oClientInfo, "PageID", "tdProductCatalogWPPages", "PortalID=" + moPortalInfo.lPortalID.ToString() + " AND CatalogID=" + lCatalogID.ToString());
            string sLink = "";
            if (linkedPageID != 0)
            {
                bool bPageRights = Toolfunctions.gbCheckRights(moPortalInfo, linkedPageID, wfEnumRecordEntityIDs.wfPage);
                // Missing rights on the assigned page drop this entry silently. Returning true
                // lets the parent loop continue with the next sibling.
                if (!bPageRights)
                    return true;

                sLink = Links.gsGetPageLink(moPortalInfo, linkedPageID, 0, false, "", 0, 0, lCatalogID);
            }
            else
            {
                if (lPageID != 0)
                {
                    sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, "", 0, 0, lCatalogID);
                }
            }

            osHTML.bAppend("<li");
            // Same class precedence as for main entries, using the sub-level classes.
            if (bActive && bFirstCatalog)
            {
                if (!string.IsNullOrEmpty(sClassFirstActive))
                    osHTML.bAppend(" class=\"" + sClassFirstActive + "\"");
                else if (!string.IsNullOrEmpty(sClassActive))
                    osHTML.bAppend(" class=\"" + sClassActive + "\"");
            }
            else if (bActive)
            {
                if (!string.IsNullOrEmpty(sClassActive))
                    osHTML.bAppend(" class=\"" + sClassActive + "\"");
            }
            else if (bFirstCatalog)
            {
                if (!string.IsNullOrEmpty(sClassFirst))
                    osHTML.bAppend(" class=\"" + sClassFirst + "\"");
                else if (!string.IsNullOrEmpty(sClass))
                    osHTML.bAppend(" class=\"" + sClass + "\"");
            }
            else
                if (!string.IsNullOrEmpty(sClass))
                osHTML.bAppend(" class=\"" + sClass + "\"");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());
            osHTML.bAppend("<a ");
            // Page and catalog IDs are concatenated without a separator. For example, page 12 and
            // catalog 7 give <element>_A127.
            osHTML.bAppend(" id=\"" + base.sElementName + "_A" + lPageID.ToString() + lCatalogID.ToString() + "\""); // für Ajax Redraw
            if (bActive)
            {
                // An active link falls back to ClassSubLink when no active sub link class is set.
                if (!string.IsNullOrEmpty(sClassLinkActive))
                    osHTML.bAppend(" class=\"" + sClassLinkActive + "\"");
                else if (!string.IsNullOrEmpty(sClassLink))
                    osHTML.bAppend(" class=\"" + sClassLink + "\"");
            }
            else
                if (!string.IsNullOrEmpty(sClassLink))
                osHTML.bAppend(" class=\"" + sClassLink + "\"");

            if (!string.IsNullOrEmpty(sLink))
                osHTML.bAppend(" href=\"" + sLink + "\"");
            osHTML.bAppend(">");
            osHTML.bAppend(sCatalogDesc);
            osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
            // No nested list at this level: the li is closed right after its anchor.
            osHTML.bAppend("</li>" + StringFunctions.vbCrLf());

            return true;
        }

    }
}
