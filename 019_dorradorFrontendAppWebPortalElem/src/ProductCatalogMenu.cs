/*
 * Renders a product-catalog navigation menu as nested HTML unordered lists. bDraw reads the
 * element properties into the instance fields, writes the outer list and queries the child
 * catalogs of the configured catalog (or of the current catalog in single-level mode). It passes
 * each child to mbAddEntry, which writes one list item and recurses when that entry is the current
 * catalog or one of its ancestors, within the MaxLevel limit. Hierarchy lives in CatalogTree path
 * strings, where the queries treat each level as four characters plus a dot. Optional filters
 * limit entries to catalogs with visible products and apply catalog assignment and approval
 * clauses.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Xml;
using dorrador.FrontendApp.WebPortal.Shop;
using PublicEnums = dorrador.Sys.Data.PublicEnums;




namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    /// <summary>
    /// Menu element; the instance fields are filled by bDraw and read during the recursive
    /// mbAddEntry calls, so they only hold meaningful values while a draw is in progress.
    /// </summary>
    public class ProductCatalogMenu :WPElement
    {
        /// <summary>
        /// CSS class names for the list, anchor and list-item tags; the Sub variants apply to
        /// nested levels and the Act variants to the item of the current catalog.
        /// </summary>
        private string msClass;
        private string msClassSub;
        private string msClassA;
        private string msClassASub;
        private string msClassLI;
        private string msClassLISub;
        private string msClassLIAct;
        private string msClassLIActSub;
        /// <summary>
        /// Number of menu levels to render; 0 means no limit.
        /// </summary>
        private int mlMaxLevel;
        /// <summary>
        /// When true, the menu lists only the children of the current catalog and never expands
        /// sub-lists.
        /// </summary>
        private bool mbSingleLevelMode;

        public override bool bDraw(FastString osHTML)
        {
            FastRecordset ofrsCatalog;
            int lPortalID;
            int lCatalogID;
            int lPageID;
            bool bCurrentAsLink, bCheckEmpty, bAllowListSymbols;

            lPortalID = moPortalInfo.lPortalID;
            // Nothing is written to the output when the properties cannot be read.
            if (!bReadProps()) return false;

            // Aktuell gültige Freigaberegel holen
            bool bUseProductApprovals = DataMethods.gbGetDBValue(moPortalInfo.oClientInfo, "UseApprovals", "tdWPPortals", "PortalID=" + moPortalInfo.lPortalID.ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);


            // Each class comes from its WPFormat...Ext property first and falls back to the
            // matching plain Class... property only when that is empty.
            msClass = oProps.get_sProp("WPFormatExt", string.Empty);
            if (msClass.bIsNullOrEmpty()) msClass = oProps.get_sProp("Class");
            msClassSub = oProps.get_sProp("WPFormatSubExt", string.Empty);
            if (msClassSub.bIsNullOrEmpty()) msClassSub = oProps.get_sProp("ClassSub");
            msClassA = oProps.get_sProp("WPFormatAExt", string.Empty);
            if (msClassA.bIsNullOrEmpty()) msClassA = oProps.get_sProp("ClassA");
            msClassASub = oProps.get_sProp("WPFormatASubExt", string.Empty);
            if (msClassASub.bIsNullOrEmpty()) msClassASub = oProps.get_sProp("ClassASub");
            msClassLI = oProps.get_sProp("WPFormatLIExt", string.Empty);
            if (msClassLI.bIsNullOrEmpty()) msClassLI = oProps.get_sProp("ClassLI");
            msClassLISub = oProps.get_sProp("WPFormatLISubExt", string.Empty);
            if (msClassLISub.bIsNullOrEmpty()) msClassLISub = oProps.get_sProp("ClassLISub");
            msClassLIAct = oProps.get_sProp("WPFormatLIActExt", string.Empty);
            if (msClassLIAct.bIsNullOrEmpty()) msClassLIAct = oProps.get_sProp("ClassLIAct");
            msClassLIActSub = oProps.get_sProp("WPFormatLIActSubExt", string.Empty);
            if (msClassLIActSub.bIsNullOrEmpty()) msClassLIActSub = oProps.get_sProp("ClassLIActSub");
            // A catalog ID of 0 leaves the tree path empty below, so the child pattern then
            // matches the top-level catalogs.
            lCatalogID = oProps.get_lProp("ProductCatalog", 0);
            lPageID = oProps.get_lProp("LinkPageID", 0);
            bCurrentAsLink = oProps.get_bProp("CurrentAsLink", false);
            bCheckEmpty = oProps.get_bProp("CheckEmpty", false);
            bAllowListSymbols = oProps.get_bProp("AllowListSymbols", false);
            mlMaxLevel = oProps.get_lProp("MaxLevel", 0);
            mbSingleLevelMode = oProps.get_bProp("SingleLevelMode", false);

            // The outer list gets the element name as id so the menu can be addressed as a whole.
            osHTML.bAppend("<ul ");


            osHTML.bAppend(" id=\"" + base.sElementName + "\"");
            if (msClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + msClass + "\"");
            // Bullets are suppressed unless AllowListSymbols is set; nested lists always suppress
            // them.
            if (!bAllowListSymbols) osHTML.bAppend(" style=\"list-style:none\" ");

            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            if (mbSingleLevelMode)
            {
                // In single-level mode the current catalog replaces the configured one, so the
                // menu shows the children of whatever catalog is being viewed; a current ID of 0
                // keeps the configured catalog.
                int lCurrentCatalogID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
                if (lCurrentCatalogID != 0) lCatalogID = lCurrentCatalogID;
            }

            string sCatalogTree = string.Empty;
            if (lCatalogID != 0)
                sCatalogTree = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lCatalogID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            string sCatalogApprovalClause = string.Empty;
            string sApprovalClause2 = string.Empty;
            // Both approval clauses stay empty when the portal does not use approvals, and every
            // query appends them only when they are non-empty.
            if (bUseProductApprovals)
            {
                sApprovalClause2 = msGetProductApprovalClause(moPortalInfo);
                sCatalogApprovalClause = ShopFunctions.gsGetCatalogApprovalClause(moPortalInfo);
            }
            // The assignment clause is fetched regardless of the approval setting.
            string sCatalogAssignClause = ShopFunctions.gsGetCatalogAssignClause(moPortalInfo);

            string strSql = string.Empty;
            if (bCheckEmpty)
            {
                // Finds children that have visible products anywhere beneath them. The inner query
                // matches all descendants, then cuts each tree to the parent length plus 5 to get
                // the child's path. For example, parent "0001." with a product in
                // "0001.0003.0007." gives LEFT(...,10) = "0001.0003.", which the outer join maps
                // back to that child catalog. DISTINCT collapses children reached through several
                // products. The catalog clauses are rewritten from tdProductCatalogs. to the pc
                // alias inside the subquery. The outer WHERE 1=1 lets the following AND attach
                // whether or not an approval clause exists.
                strSql = "SELECT DISTINCT tdProductCatalogs.CatalogID,tdProductCatalogs.CatalogTree " +
                    " FROM " +
                    " (SELECT LEFT(pc.CatalogTree, LEN(" + sCatalogTree.gs2Sql() + ")+5) AS CatalogTree " +
                    " FROM tdProductCatalogs pc WITH (NOLOCK) " +
                    " INNER JOIN tdProductCatalogProducts pcp WITH (NOLOCK) ON pc.CatalogID = pcp.CatalogID " +
                    " INNER JOIN tdWebShopProducts WITH (NOLOCK) ON tdWebShopProducts.ProductID = pcp.ProductID " +
                    " INNER JOIN tdProducts WITH (NOLOCK) ON tdProducts.ProductID = pcp.ProductID " +
                    " WHERE pc.CatalogTree LIKE " + (sCatalogTree + "%.").gs2Sql() + " AND tdProducts.InActive <> -1 AND tdWebShopProducts.HideProduct <> -1 " +
                        (sApprovalClause2.bIsNotNullOrEmpty() ? " AND " + sApprovalClause2 : "") +
                        (sCatalogApprovalClause.bIsNotNullOrEmpty() ? " AND " + sCatalogApprovalClause.Replace("tdProductCatalogs.", "pc.") : "") +
                        (sCatalogAssignClause.bIsNotNullOrEmpty() ? " AND " + sCatalogAssignClause.Replace("tdProductCatalogs.", "pc.") : "") + " ) AS sub " +
                    " INNER JOIN tdProductCatalogs " +
                    " ON sub.CatalogTree =tdProductCatalogs.CatalogTree " +
                    (sCatalogApprovalClause.bIsNotNullOrEmpty() ? " WHERE " + sCatalogApprovalClause : " WHERE 1=1 ") +
                    (sCatalogAssignClause.bIsNotNullOrEmpty() ? " AND " + sCatalogAssignClause : "") + " ORDER BY tdProductCatalogs.CatalogTree ";
            }
            else
            {
                // Without the product check, only direct children are selected: each underscore
                // matches one character, so "0001.____." matches "0001.0003." but not "0001." or
                // "0001.0003.0007.".
                strSql = "SELECT tdProductCatalogs.CatalogID " +
                    " FROM tdProductCatalogs WITH (NOLOCK) " +
                    " WHERE CatalogTree like " + (sCatalogTree + "____.").gs2Sql() +
                    (sCatalogApprovalClause.bIsNotNullOrEmpty() ? " AND " + sCatalogApprovalClause : "") +
                    (sCatalogAssignClause.bIsNotNullOrEmpty() ? " AND " + sCatalogAssignClause : "") + " ORDER BY tdProductCatalogs.CatalogTree ";
            }
            // Rows arrive ordered by tree path, so sibling entries appear in path order.
            ofrsCatalog = DataMethods.gfrsGetFastRecordsetDirect(moPortalInfo.oClientInfo, strSql);
            while (!ofrsCatalog.EOF)
            {

                // Top-level entries start at level 0; the ShowTitle property is read again for
                // every row.
                mbAddEntry(moPortalInfo.oClientInfo, osHTML, ofrsCatalog[0].lValue, lPageID, lPortalID, bCurrentAsLink, 0,
                    sCatalogApprovalClause, oProps.get_lProp("ShowTitle", 0), bUseProductApprovals, bCheckEmpty);
                ofrsCatalog.MoveNext();


            }
            osHTML.bAppend("</ul>" + StringFunctions.vbCrLf());

            return true;

        }

        /// <summary>
        /// Convenience overload that renders an entry with no approval clause, no title, no product
        /// approvals and no empty-catalog check.
        /// </summary>
        private bool mbAddEntry(ClientInfo oClientInfo, FastString osHTML, int lCatalogID, int lPageID, int lPortalID, bool bCurrentAsLink, int lLevel)
        {
            return mbAddEntry(oClientInfo, osHTML, lCatalogID, lPageID, lPortalID, bCurrentAsLink, lLevel, string.Empty, 0, false, false);

        }

        /// <summary>
        /// Writes one li element for a catalog and, if the entry lies on the path to the current
        /// catalog, a nested list of its children built by calling itself with lLevel + 1.
        /// sApprovalClause is the catalog approval clause passed down unchanged to every level.
        /// </summary>
        private bool mbAddEntry(ClientInfo oClientInfo, FastString osHTML, int lCatalogID, int lPageID, int lPortalID, bool bCurrentAsLink, int lLevel, string sApprovalClause, int lShowTitle
            , bool bUseApprovals, bool bCheckEmpty)
        {
            string sUrl = "";
            bool bActive = false;
            string sCatalogDesc;
            int lCurrentCatalogID;
            string sClause;
            int lPortPageIDForCatalog;
            bool bShowSub = false;

            // The current catalog is re-read from the portal parameters on every entry and decides
            // both highlighting and expansion.
            lCurrentCatalogID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
            if (lCurrentCatalogID == lCatalogID) bActive = true;

            // Titel am Katalog suchen
            sClause = "CatalogID=" + lCatalogID.ToString() + " AND Language=" + DataTools.gsStr2Sql(moPortalInfo.sLanguage);
            sCatalogDesc = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "CatalogDesc", "tdProductCatalogDesc", sClause, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // The language-specific description wins; the catalog's own description is the
            // fallback when none exists for the portal language.
            if (sCatalogDesc.bIsNullOrEmpty()) sCatalogDesc = DataMethods.gsGetDBValue(oClientInfo, "CatalogDesc", "tdProductCatalogs", "CatalogID=" + lCatalogID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Zugeordnete Portalseite, falls vorhanden
            lPortPageIDForCatalog = DataMethods.glGetDBValue(oClientInfo, "PageID", "tdProductCatalogWPPages", "PortalID=" + lPortalID.ToString() + " AND CatalogID=" + lCatalogID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // A page assigned to this catalog on this portal takes priority over the menu's link
            // page; with neither, sUrl stays empty and the anchor gets no href.
            if (lPortPageIDForCatalog != 0) sUrl = Links.gsGetPageLink(moPortalInfo, lPortPageIDForCatalog, 0, false, "", 0, 0, lCatalogID);
            else if (lPageID != 0) sUrl = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, "", 0, 0, lCatalogID);

            string sTitle = string.Empty;
            // ShowTitle 1 uses the catalog description as the tooltip, 2 uses the long page text
            // of the assigned page or else the link page, and any other value leaves the title
            // out.
            if (lShowTitle == 1)
                sTitle = sCatalogDesc;
            else if (lShowTitle == 2)
            {
                if (lPortPageIDForCatalog != 0)
                    sTitle = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "TextContentLong", "tdWPPageTexts", "PageID=" + lPortPageIDForCatalog.ToString() + " AND LanguageID=" + moPortalInfo.sLanguage.gs2Sql(), string.Empty, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                else
                    sTitle = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "TextContentLong", "tdWPPageTexts", "PageID=" + lPageID.ToString() + " AND LanguageID=" + moPortalInfo.sLanguage.gs2Sql(), string.Empty, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            }

            osHTML.bAppend("<li");
            if (bActive)
            {
                // The active item gets a class only when the LIAct class is set; the LIActSub
                // class alone is not used.
                if (msClassLIAct.bIsNotNullOrEmpty())
                {
                    if (lLevel > 0 && msClassLIActSub.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + msClassLIActSub + "\"");
                    else osHTML.bAppend(" class=\"" + msClassLIAct + "\"");
                }
            }
            else
            {
                // Nested items prefer the LISub class and fall back to the LI class; top-level
                // items use only the LI class.
                if (lLevel > 0 && msClassLISub.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + msClassLISub + "\"");
                else if (msClassLI.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + msClassLI + "\"");
            }
            osHTML.bAppend(">" + StringFunctions.vbCrLf());
            // The current catalog is written as plain text unless CurrentAsLink is set.
            if (bActive && !bCurrentAsLink) osHTML.bAppend(sCatalogDesc);
            else
            {
                osHTML.bAppend("<a ");
                // The anchor id combines the element name with the link page ID passed in, not
                // with the catalog ID.
                osHTML.bAppend(" id=\"" + base.sElementName + "_A" + lPageID.ToString() + "\"");
                if (!string.IsNullOrEmpty(sTitle))
                    osHTML.bAppend(" title=\"" + sTitle + "\" ");
                if (lLevel > 0 && msClassASub.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + msClassASub + "\"");
                else if (msClassA.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + msClassA + "\"");
                if (sUrl.bIsNotNullOrEmpty()) osHTML.bAppend(" href=\"" + sUrl + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sCatalogDesc);
                osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
            }

            string sPageCatalogTree = "";
            string sCurrentCatalogTree = "";
            // The current catalog's path stays empty when no current catalog is set, so the prefix
            // test below cannot match.
            sPageCatalogTree = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lCatalogID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lCurrentCatalogID != 0) sCurrentCatalogTree = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lCurrentCatalogID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // An entry expands when it is current or an ancestor of the current one. For example,
            // entry "0001." and current "0001.0003.0007." give Left(current, 5) = "0001.", so it
            // expands; entry "0002." does not.
            if (bActive) bShowSub = true;
            else if (sPageCatalogTree.bIsNotNullOrEmpty() && sPageCatalogTree == StringFunctions.Left(sCurrentCatalogTree, StringFunctions.Len(sPageCatalogTree))) bShowSub = true;

            // With MaxLevel 2, level 0 expands (1 < 2) but level 1 does not (2 < 2 is false), so
            // exactly two levels are shown; MaxLevel 1 shows only the top level.
            if (mlMaxLevel > 0)
            {
                if (!(lLevel + 1 < mlMaxLevel))
                    bShowSub = false;
            }
            if (mbSingleLevelMode)
                bShowSub = false;

            if (bShowSub)
            {
                // The assignment and product approval clauses are rebuilt for each expanded entry
                // rather than passed down.
                string sOptApprovalClause = ShopFunctions.gsGetCatalogAssignClause(moPortalInfo);
                string sSql = string.Empty;
                string sProductApprovalClause = (bUseApprovals ? msGetProductApprovalClause(moPortalInfo) : string.Empty);
                if (bCheckEmpty)
                {
                    // Same descendant-truncation query as the top level, anchored at this entry's
                    // path instead of the configured catalog's.
                    sSql = "SELECT DISTINCT tdProductCatalogs.CatalogID,tdProductCatalogs.CatalogTree " +
                        " FROM " +
                        " (SELECT LEFT(pc.CatalogTree, LEN(" + sPageCatalogTree.gs2Sql() + ")+5) AS CatalogTree " +
                        " FROM tdProductCatalogs pc WITH (NOLOCK) INNER JOIN tdProductCatalogProducts pcp WITH (NOLOCK) ON pc.CatalogID = pcp.CatalogID " +
                        " INNER JOIN tdWebShopProducts WITH (NOLOCK) " +
                        " ON tdWebShopProducts.ProductID = pcp.ProductID " +
                        " INNER JOIN tdProducts WITH (NOLOCK) ON tdProducts.ProductID = pcp.ProductID " +
                        " WHERE pc.CatalogTree LIKE " + (sPageCatalogTree + "%.").gs2Sql() + " AND tdProducts.InActive <> -1 AND tdWebShopProducts.HideProduct <> -1 " +
                        (sProductApprovalClause.bIsNotNullOrEmpty() ? " AND " + sProductApprovalClause : "") +
                        (sApprovalClause.bIsNotNullOrEmpty() ? " AND " + sApprovalClause.Replace("tdProductCatalogs.", "pc.") : "") +

                        (sOptApprovalClause.bIsNotNullOrEmpty() ? " AND " + sOptApprovalClause.Replace("tdProductCatalogs.", "pc.") : "") + " ) AS sub " +
                        " INNER JOIN tdProductCatalogs WITH (NOLOCK) " +
                        " ON sub.CatalogTree =tdProductCatalogs.CatalogTree " +
                        (sApprovalClause.bIsNotNullOrEmpty() ? " WHERE " + sApprovalClause : " WHERE 1=1 ") +
                        (sOptApprovalClause.bIsNotNullOrEmpty() ? " AND " + sOptApprovalClause : "") + " ORDER BY tdProductCatalogs.CatalogTree ";
                }
                else
                {
                    // Direct children of this entry, using the same four-character-plus-dot
                    // pattern as the top level.
                    sSql = "SELECT tdProductCatalogs.CatalogID " +
                        " FROM tdProductCatalogs WITH (NOLOCK) " +
                        " WHERE CatalogTree like " + (sPageCatalogTree + "____.").gs2Sql() +
                        (sApprovalClause.bIsNotNullOrEmpty() ? " AND " + sApprovalClause : "") +
                        (sOptApprovalClause.bIsNotNullOrEmpty() ? " AND " + sOptApprovalClause : "") + " ORDER BY tdProductCatalogs.CatalogTree ";
                }
                FastRecordset ofrsCatalog = DataMethods.gfrsGetFastRecordsetDirect(moPortalInfo.oClientInfo, sSql);
                // The nested list is written only when children exist, so leaf entries contain no
                // empty ul.
                if (!ofrsCatalog.EOF)
                {
                    osHTML.bAppend("<ul ");
                    osHTML.bAppend(" id=\"" + base.sElementName + "\"");
                    // The nested list reuses the element name as its id and takes the Sub class,
                    // falling back to the main list class.
                    if (msClassSub.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + msClassSub + "\"");
                    else if (msClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + msClass + "\"");
                    osHTML.bAppend(" style=\"list-style:none\" ");
                    osHTML.bAppend(">" + StringFunctions.vbCrLf());

                    while (!ofrsCatalog.EOF)
                    {
                        // Recursion stops where no entry on the deeper level qualifies for
                        // expansion, or at the MaxLevel or single-level limits.
                        mbAddEntry(moPortalInfo.oClientInfo, osHTML, ofrsCatalog[0].lValue, lPageID, lPortalID, bCurrentAsLink, lLevel + 1, sApprovalClause, lShowTitle
                            , bUseApprovals, bCheckEmpty);
                        ofrsCatalog.MoveNext();


                    }
                    osHTML.bAppend("</ul>" + StringFunctions.vbCrLf());
                }
            }
            // The li is closed after any nested list so that the children sit inside their parent
            // item.
            osHTML.bAppend("</li>" + StringFunctions.vbCrLf());

            return true;
        }

        /// <summary>
        /// Builds the product approval filter for the portal's template customer: products with
        /// RequiresPermission 0 pass, and products with -1 pass only if an approval row names that
        /// customer ID or the customer's group.
        /// </summary>
        private static string msGetProductApprovalClause(PortalInfo oPortalInfo)
        {
            string sWhere = string.Empty;
            int lTemplateCustomerID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);
            string CustomerGroup = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "CustomerGroup", "tdCustomers", "CustomerID=" + lTemplateCustomerID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // The clause refers to tdWebshopProducts by table name, so queries that use it must
            // join that table without an alias.
            sWhere = "((tdWebshopProducts.RequiresPermission = 0) OR (tdWebshopProducts.RequiresPermission = -1 AND ";
            sWhere += "((tdWebshopProducts.ProductID IN (SELECT CA.ProductID from tdWebShopProductApprovals CA WHERE CA.ProductID = tdWebshopProducts.ProductID AND (CA.CustomerID = " + lTemplateCustomerID.ToString() + " OR CA.CustomerGroupName = " + CustomerGroup.gs2Sql() + "))))))"; //>6.10 Kundengruppenzuordnung hinzugefügt

            return sWhere;
        }

        /// <summary>
        /// Builds an EXISTS clause, correlated to the outer query's tdProductCatalogs row, that is
        /// true when an active, non-hidden product sits in that catalog or any catalog below it.
        /// </summary>
        private static string msAnyProductExists(PortalInfo oPortalInfo, int lCatalogID, bool bUseProductApprovalClause, string sApprovalClause)
        {
            string strClause;
            string sProductApprovalClause = string.Empty;
            DynamicObject oEventClause;

            // Same template-customer permission filter as msGetProductApprovalClause, here with
            // NOLOCK on the approvals subquery.
            if (bUseProductApprovalClause)
            {
                // Berechtigung am Artikel auf Template.Kunde beziehen
                int lTemplateCustomerID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);
                string sCustomerGroup = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "CustomerGroup", "tdCustomers", "CustomerID=" + lTemplateCustomerID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sProductApprovalClause = "((tdWebshopProducts.RequiresPermission = 0) OR (tdWebshopProducts.RequiresPermission = -1 AND ";
                sProductApprovalClause += "((tdWebshopProducts.ProductID IN (SELECT CA.ProductID from tdWebShopProductApprovals CA WITH (NOLOCK)  WHERE CA.ProductID = tdWebshopProducts.ProductID AND (CA.CustomerID = " + lTemplateCustomerID.ToString() + " OR CA.CustomerGroupName = " + sCustomerGroup.gs2Sql() + " ))))))";
            }

            strClause = "EXISTS ( SELECT PCP.ProductID FROM tdProductCatalogProducts PCP WITH (NOLOCK)  ";
            strClause += " INNER JOIN tdWebShopProducts WITH (NOLOCK)  ON tdWebshopProducts.ProductID = PCP.ProductID ";
            strClause += " INNER JOIN tdProducts WITH (NOLOCK)  ON tdProducts.ProductID = PCP.ProductID WHERE tdProducts.InActive=0 AND PCP.CatalogID IN ";
            // The LIKE with a trailing '%' includes the catalog itself and all of its descendants;
            // the catalog approval clause is retargeted to the A alias so it filters those
            // catalogs.
            strClause += " ( SELECT A.CatalogID FROM tdProductCatalogs A WITH (NOLOCK)  WHERE A.CatalogTree like tdProductCatalogs.CatalogTree + '%' ";
            if (!string.IsNullOrEmpty(sApprovalClause))
                strClause += " AND " + sApprovalClause.Replace("tdProductCatalogs.", "A.") + " ";
            strClause += ")";
            if (!string.IsNullOrEmpty(sProductApprovalClause))
                strClause += " AND " + sProductApprovalClause + " ";
            strClause += " AND tdWebShopProducts.HideProduct=0 )";

            // The clause is placed in an event object and a before-event
            // WebPortal/CheckCatalogEmpty is raised, so handlers can replace it; whatever the
            // Clause property holds afterwards is returned.
            oEventClause = new DynamicObject();  // Objekt erzeugen
            oEventClause.set_Prop("Clause", strClause);
            SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "CheckCatalogEmpty", string.Empty, oEventClause);
            strClause = oEventClause.get_sProp("Clause");

            return strClause;
        }
    }
}
