/*
 * Builds portal page URLs from a page ID plus optional text, product, catalog or text-group
 * context, and rewrites anchor hrefs in HTML from embedded link-info attributes. The gsGetPageLink
 * overloads fill in defaults and end in the eleven-argument version. That version loads per-page
 * settings from a JSON session cache, takes the root from gsGetWebPageRoot, and resolves a page
 * name plus a "direct call name" second segment. It then appends the remaining values as query
 * parameters. gsGetCatalogDirectName and msGetTextGroupHirarchy build slash-separated paths by
 * cutting tree strings five characters per level. The replace methods find each link-info
 * attribute, build a link through gsGetLinkByLinkInfoString or gsGetLinkByPortalLinkInfos, swap
 * the href of the enclosing anchor tag, and recurse past that tag until no attribute is left.
 */
using System;
using System.Collections.Generic;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using Newtonsoft.Json;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Base
{
    public class Links
    {
        /// <summary>
        /// Per-page values that gsGetPageLink reads once and stores as JSON in the session cache;
        /// the public get/set properties let JsonConvert round-trip them.
        /// </summary>
        public class PageSettings
        {
            public Boolean bUseParentPageDirectName { get; set; }
            public Int32 lLogValueID { get; set; }
            public String sPageName { get; set; }
            public Boolean bTextGroupASPageName { get; set; }

            /// <summary>
            /// For page ID 0 this returns at once, so every property keeps its default (false, 0,
            /// null) and that empty settings object is what gets cached. Otherwise three page
            /// settings are read through Toolfunctions and converted, and the page name is read for
            /// the portal language.
            /// </summary>
            internal void gbInit(PortalInfo oPortalInfo, Int32 lPageID)
            {
                if (lPageID == 0) { return; }

                this.bUseParentPageDirectName = DataTypeFunctions.gbCBool(Toolfunctions.gsGetPageSetting(oPortalInfo, lPageID, "UseParentPageDirectName"));
                this.lLogValueID = DataTypeFunctions.glCInt(Toolfunctions.gsGetPageSetting(oPortalInfo, lPageID, "LogValueID"));
                this.bTextGroupASPageName = DataTypeFunctions.gbCBool(Toolfunctions.gsGetPageSetting(oPortalInfo, lPageID, "TextGroupASPageName"));
                this.sPageName = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "PageName", "tdWPPageNames", "PageID=" + lPageID + " AND LanguageID=" + DataTools.gsStr2Sql(oPortalInfo.sLanguage));

            }
        }

        /// <summary>
        /// Each overload in this chain supplies one default (0, false or an empty string) and hands
        /// off to the next, so all of them end in the overload that also takes bKeepClientID.
        /// </summary>
        public static string gsGetPageLink(PortalInfo oPortalInfo, Int32 lPageID)
        {
            return Links.gsGetPageLink(oPortalInfo, lPageID, 0);
        }
        public static string gsGetPageLink(PortalInfo oPortalInfo, Int32 lPageID, Int32 lTextID)
        {
            return Links.gsGetPageLink(oPortalInfo, lPageID, lTextID, false);
        }
        public static string gsGetPageLink(PortalInfo oPortalInfo, Int32 lPageID, Int32 lTextID, Boolean bForceSSL)
        {
            return Links.gsGetPageLink(oPortalInfo, lPageID, lTextID, bForceSSL, "");
        }
        public static string gsGetPageLink(PortalInfo oPortalInfo, Int32 lPageID, string sAddParams)
        {
            return Links.gsGetPageLink(oPortalInfo, lPageID, 0, false, sAddParams);
        }
        public static string gsGetPageLink(PortalInfo oPortalInfo, Int32 lPageID, Int32 lTextID, Boolean bForceSSL, String sAddParams)
        {
            return Links.gsGetPageLink(oPortalInfo, lPageID, lTextID, bForceSSL, sAddParams, 0);
        }
        public static string gsGetPageLink(PortalInfo oPortalInfo, Int32 lPageID, Int32 lTextID, Boolean bForceSSL, String sAddParams, Int32 lCmdElementID)
        {
            return Links.gsGetPageLink(oPortalInfo, lPageID, lTextID, bForceSSL, sAddParams, lCmdElementID, 0);
        }
        public static string gsGetPageLink(PortalInfo oPortalInfo, Int32 lPageID, Int32 lTextID, Boolean bForceSSL, String sAddParams, Int32 lCmdElementID, Int32 lProductID)
        {
            return Links.gsGetPageLink(oPortalInfo, lPageID, lTextID, bForceSSL, sAddParams, lCmdElementID, lProductID, 0);
        }
        public static string gsGetPageLink(PortalInfo oPortalInfo, Int32 lPageID, Int32 lTextID, Boolean bForceSSL, String sAddParams, Int32 lCmdElementID, Int32 lProductID, Int32 lProductCatalogID)
        {
            return Links.gsGetPageLink(oPortalInfo, lPageID, lTextID, bForceSSL, sAddParams, lCmdElementID, lProductID, lProductCatalogID, false);
        }
        public static string gsGetPageLink(PortalInfo oPortalInfo, Int32 lPageID, Int32 lTextID, Boolean bForceSSL, String sAddParams, Int32 lCmdElementID, Int32 lProductID, Int32 lProductCatalogID, bool bForceAbsolute)
        {
            // Passing String.Empty as the text group name moves the call onto the overload with
            // sTextGroupName and an optional bForceAbsolute, not back onto this one.
            return Links.gsGetPageLink(oPortalInfo, lPageID, lTextID, bForceSSL, sAddParams, lCmdElementID, lProductID, lProductCatalogID, String.Empty, bForceAbsolute);

        }

        /// <summary>
        /// Prepends the catalog's direct name to sTree, trying the language-specific description
        /// before the catalog row. With bCompleteTree it finds the parent by cutting five
        /// characters off CatalogTree and recurses, so the result reads top level first. Example: a
        /// leaf with a ten-character tree and name "sport" gives "sport"; its five-character parent
        /// named "shoes" then gives "shoes/sport", and cutting five more leaves an empty tree,
        /// which stops the walk.
        /// </summary>
        public static string gsGetCatalogDirectName(PortalInfo oPortalInfo, Int32 lFinalCatalogID, Boolean bCompleteTree, string sTree)
        {
            string sCatalogDirect = sTree;

            string sActDirectName = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DirectCallName", "tdProductCatalogDesc", "CatalogID=" + lFinalCatalogID + " AND Language=" + DataTools.gsStr2Sql(oPortalInfo.sLanguage), "");
            if (sActDirectName.bIsNullOrEmpty())
                sActDirectName = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DirectCallName", "tdProductCatalogs", "CatalogID=" + lFinalCatalogID);

            // A level without any direct name leaves sCatalogDirect unchanged, so it adds no empty
            // segment and no stray slash.
            if (!String.IsNullOrEmpty(sActDirectName))
            {
                if (String.IsNullOrEmpty(sCatalogDirect))
                    sCatalogDirect = sActDirectName;
                else
                    sCatalogDirect = sActDirectName + "/" + sCatalogDirect;
            }

            if (bCompleteTree)
            {
                Int32 lUpperCatalogID = 0;
                string sUpperTree = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lFinalCatalogID);
                if (!String.IsNullOrEmpty(sUpperTree))
                {
                    // A tree shorter than five characters has no parent lookup; a tree of exactly
                    // five characters becomes empty and is not looked up either, which ends the
                    // recursion at the top level.
                    if (sUpperTree.Length - 5 >= 0)
                    {
                        sUpperTree = sUpperTree.Substring(0, sUpperTree.Length - 5);
                        if (!String.IsNullOrEmpty(sUpperTree))
                            lUpperCatalogID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CatalogID", "tdProductCatalogs", "CatalogTree=" + sUpperTree.gs2Sql());
                    }
                }
                // Recursion only continues while a parent row with a positive ID is found; the
                // accumulated path is passed down as sTree.
                if (lUpperCatalogID > 0)
                    return gsGetCatalogDirectName(oPortalInfo, lUpperCatalogID, bCompleteTree, sCatalogDirect);

                return sCatalogDirect;
            }

            return sCatalogDirect;
        }

        /// <summary>
        /// Follows ParentPage upward as long as the current page has UseParentPageDirectName stored
        /// as -1, and returns the last page reached. When the flag is not set or no parent is
        /// found, lPageID itself comes back.
        /// </summary>
        private static int mlGetTopParentPage(ClientInfo oClientInfo, Int32 lPageID)
        {
            int lActPageID = DataMethods.glGetDBValueCache(oClientInfo, "ParentPage", "tdWPPages", "PageID=" + lPageID + " AND UseParentPageDirectName = -1");

            if (lActPageID > 0)
                return mlGetTopParentPage(oClientInfo, lActPageID);

            return lPageID;
        }
        public static string gsGetPageLink(PortalInfo oPortalInfo, Int32 lPageID, Int32 lTextID, Boolean bForceSSL, String sAddParams,
            Int32 lCmdElementID, Int32 lProductID, Int32 lProductCatalogID, string sTextGroupName, bool bForceAbsolute = false)
        {
            return Links.gsGetPageLink(oPortalInfo, lPageID, lTextID, bForceSSL, sAddParams, lCmdElementID, lProductID, lProductCatalogID, sTextGroupName, bForceAbsolute, false);
        }

        /// <summary>
        /// Decides whether URL rewriting is on and which prefix every link starts with. The flag is
        /// read from the session cache first; on a miss it comes from the per-portal general
        /// property and is cached as bool.ToString(). The cache key carries no portal ID, which is
        /// why the link-info methods clear it before building a PortalInfo for a given portal.
        /// </summary>
        public static string gsGetWebPageRoot(PortalInfo oPortalInfo, bool bForceSSL, bool bForceAbsolute, out bool bUseURLRewrite)
        {
            bUseURLRewrite = false;

            string sWebPageRoot = String.Empty;
            string sUseURLRewrite = oPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "GetPageLink", "URLRewrite", "");
            if (sUseURLRewrite.bIsNullOrEmpty())
            {
                bUseURLRewrite = GeneralProperties.gbGetGeneralProperty(oPortalInfo.oClientInfo, "WebPortalUseURLRewrite" + oPortalInfo.lPortalID, false);
                oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "GetPageLink", "URLRewrite", bUseURLRewrite.ToString());
            }
            else
                bUseURLRewrite = DataTypeFunctions.gbCBool(sUseURLRewrite);

            //Sonderfall Design: Wenn wir mit URL Rewrite arbeiten, dann erzeugt 
            //ein doppelt geöffnetes Portal im Design Modus (Öffnen im Development + Klick im Development) falsche Links.
            if (oPortalInfo.bInEditMode)
            {
                // In edit mode, a general property can switch rewriting off.
                if (GeneralProperties.gbGetGeneralProperty(oPortalInfo.oClientInfo, "WebportalDesignerIgnoreURLRewrite", false))
                    bUseURLRewrite = false;
            }

            // Editorial mode always disables rewriting, and it also blocks the portal's own link
            // URLs below.
            if (oPortalInfo.bEditorialMode)
                bUseURLRewrite = false;

            // Without rewriting the root is the application's web page root; with rewriting links
            // start at the site root "/".
            sWebPageRoot = oPortalInfo.oClientInfo.sWebPageRoot;
            if (bUseURLRewrite)
                sWebPageRoot = "/";

            // Forcing SSL from a non-SSL request prefixes the portal's SSL link URL. If there is
            // none, or in editorial mode, the system's SSL web root name replaces the root
            // entirely, including the "/" set for rewriting.
            if (bForceSSL && !oPortalInfo.bSSL)
            {
                if (oPortalInfo.sLinkURLSSL.bIsNotNullOrEmpty() && !oPortalInfo.bEditorialMode)
                    sWebPageRoot = oPortalInfo.sLinkURLSSL + sWebPageRoot;
                else
                    sWebPageRoot = SysOptions.get_sWebRootName(true, oPortalInfo.oClientInfo.sAppName);
            }
            else if (bForceAbsolute || oPortalInfo.bUseAbsoluteLinks)
            {
                // Absolute links keep the scheme of the current request: the SSL link URL or SSL
                // root name for SSL requests, the plain link URL or plain root name otherwise.
                if (oPortalInfo.bSSL)
                {
                    if (oPortalInfo.sLinkURLSSL.bIsNotNullOrEmpty() && !oPortalInfo.bEditorialMode)
                        sWebPageRoot = oPortalInfo.sLinkURLSSL + sWebPageRoot;
                    else
                        sWebPageRoot = SysOptions.get_sWebRootName(true, oPortalInfo.oClientInfo.sAppName);
                }
                else
                {
                    if (oPortalInfo.sLinkURL.bIsNotNullOrEmpty() && !oPortalInfo.bEditorialMode)
                        sWebPageRoot = oPortalInfo.sLinkURL + sWebPageRoot;
                    else
                        sWebPageRoot = SysOptions.get_sWebRootName(false, oPortalInfo.oClientInfo.sAppName);
                }
            }

            return sWebPageRoot;
        }

        /// <summary>
        /// Steps run in a fixed order: settings from cache, parent page, values pulled from portal
        /// parameters, catalog page override, root, page name, second path segment, fallback names
        /// from extra parameters, and finally query parameters. Later steps read the IDs as changed
        /// by earlier ones.
        /// </summary>
        public static string gsGetPageLink(PortalInfo oPortalInfo, Int32 lPageID, Int32 lTextID, Boolean bForceSSL, String sAddParams,
                                           Int32 lCmdElementID, Int32 lProductID, Int32 lProductCatalogID, string sTextGroupName,
                                           bool bForceAbsolute, bool bKeepClientID)
        {
            string sLink;
            string sPageName;
            string sTextOrProduct = "";
            bool bEncrParams = false;
            
            // The key combines database, page and language because the cached page name is
            // language-specific; the value is the JSON of PageSettings.
            String sPortalCacheKey = oPortalInfo.oClientInfo.oClientProperties.get_sCurrentDatabase()  + "_" + lPageID + "_" + oPortalInfo.sLanguage;
            String sPortalCacheValue = oPortalInfo.oClientInfo.oSessionCache.gsGetValue("Webportal", "gsGetPageLink", sPortalCacheKey, String.Empty);

            Links.PageSettings settings = null;

            if (!String.IsNullOrEmpty(sPortalCacheValue))
                settings = JsonConvert.DeserializeObject<Links.PageSettings>(sPortalCacheValue);

            // A missing or empty cache entry builds the settings and stores them, so later links
            // to the same page in this session skip the database reads in gbInit.
            if (settings == null)
            {
                settings = new Links.PageSettings();
                settings.gbInit(oPortalInfo, lPageID);

                sPortalCacheValue = JsonConvert.SerializeObject(settings);
                oPortalInfo.oClientInfo.oSessionCache.gbSetValue("Webportal", "gsGetPageLink", sPortalCacheKey, sPortalCacheValue);
            }


            Boolean bUseParentPageDirectName = settings.bUseParentPageDirectName;
            Int32 lTopParentPageID = 0;
            // The top parent is only used when it differs from the page; 0 then means "no separate
            // parent name".
            if (bUseParentPageDirectName)
            {
                lTopParentPageID = mlGetTopParentPage(oPortalInfo.oClientInfo, lPageID);
                if (lTopParentPageID == lPageID)
                    lTopParentPageID = 0;
            }

            // Only when no text, product or catalog ID was passed does the page's LogValueID pull
            // the current value from the portal parameters. Example: LogValueID is wpProductID and
            // the visitor is on product 42, so the link carries product 42. A text group is only
            // pulled when the caller gave none.
            if ((lProductCatalogID + lTextID + lProductID) <= 0)
            {
                Int32 lPortalLogValueID = settings.lLogValueID;
                switch (lPortalLogValueID)
                {
                    case (Int32)Toolfunctions.wpWebportalValues.wpProductID:
                        lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");
                        break;
                    case (Int32)Toolfunctions.wpWebportalValues.wpCurrentCatalogID:
                        lProductCatalogID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "CurrentCatalogID");
                        break;
                    case (Int32)Toolfunctions.wpWebportalValues.wpTextID:
                        lTextID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "TextID");
                        break;
                    case (Int32)Toolfunctions.wpWebportalValues.wpTextGroup:
                        if (String.IsNullOrEmpty(sTextGroupName))
                            sTextGroupName = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "TextGroup");
                        break;
                    default:
                        break;
                }
            }

            Int32 lArticlesPageId = 0;
            // A catalog mapped to its own page for this portal replaces lPageID; lArticlesPageId
            // stays 0 when no mapping exists and is used again for the page name.
            if (lProductCatalogID > 0)
            {
                lArticlesPageId = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "PageID", "tdProductCatalogWPPages", "PortalID=" + oPortalInfo.lPortalID + " AND CatalogID=" + lProductCatalogID);
                if (lArticlesPageId != 0)
                    lPageID = lArticlesPageId;
            }

            bool bUseURLRewrite = false;
            sLink = gsGetWebPageRoot(oPortalInfo, bForceSSL, bForceAbsolute, out bUseURLRewrite);

            // Without rewriting the path becomes root + "/web/" + portal name + "/"; with
            // rewriting only a trailing slash is ensured, so the page name can follow directly.
            if (!bUseURLRewrite)
            {
                sLink += "/web/";
                sLink = sLink + oPortalInfo.sPortalName + "/";
            }
            else if (sLink.Right(1) != "/")
                sLink += "/";

            // Page name priority: the top parent's name, then the catalog page's name, then the
            // cached name. The first two are direct database reads, not taken from the settings
            // cache.
            if (bUseParentPageDirectName && lTopParentPageID > 0)
                sPageName = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "PageName", "tdWPPageNames", "PageID=" + lTopParentPageID + " AND LanguageID=" + DataTools.gsStr2Sql(oPortalInfo.sLanguage));
            else
            {
                if (lArticlesPageId > 0)
                {
                    sPageName = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "PageName", "tdWPPageNames", "PageID=" + lArticlesPageId + " AND LanguageID=" + DataTools.gsStr2Sql(oPortalInfo.sLanguage));
                }
                else
                {
                    sPageName = settings.sPageName;
                }

            }

            // Only one second segment is chosen, checked in the order text, product, catalog, text
            // group, and only when a page name exists. Without a page name the IDs travel as
            // parameters instead.
            if (lTextID != 0 && sPageName.bIsNotNullOrEmpty())
            {
                sTextOrProduct = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DirectCallName", "tdWPTextContents", "TextID=" + lTextID + " AND LanguageID=" + DataTools.gsStr2Sql(oPortalInfo.sLanguage), "");
                // When the page uses the text group as page name, the current TextGroup
                // parameter's hierarchy, including the group's own level, is put in front of the
                // text's direct name.
                if (!String.IsNullOrEmpty(sTextOrProduct) && settings.bTextGroupASPageName)
                {
                    sTextGroupName = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "TextGroup");
                    string sHirarchy = msGetTextGroupHirarchy(oPortalInfo, sTextGroupName, false);
                    if (!String.IsNullOrEmpty(sHirarchy))
                        sTextOrProduct = sHirarchy + "/" + sTextOrProduct;
                }
            }
            else if (lProductID != 0 && sPageName.bIsNotNullOrEmpty())
            {
                sTextOrProduct = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DirectCallName", "tdWebShopProductDirectNames", "ProductID=" + lProductID + " AND LanguageID=" + DataTools.gsStr2Sql(oPortalInfo.sLanguage));
                if (sTextOrProduct.bIsNullOrEmpty())
                {
                    // The language-neutral product name is only used when there is no fixed
                    // product detail page, or when the current language is the default text
                    // language.
                    if (oPortalInfo.lFixedProductDetailPage == 0 || oPortalInfo.sDefaultTextLanguage == oPortalInfo.sLanguage)
                        sTextOrProduct = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DirectCallName", "tdWebShopProducts", "ProductID=" + lProductID);
                }

                if (!String.IsNullOrEmpty(sTextOrProduct))
                {
                    // On the fixed product detail page the page name is replaced by the catalog
                    // path, so the URL shows the catalog tree followed by the product name.
                    if (oPortalInfo.lFixedProductDetailPage > 0 && oPortalInfo.lFixedProductDetailPage == lPageID && lProductID > 0)
                    {//Generate path to find correct catalog in url
                        String sProductDirectName = "";
                        // The current catalog is kept only if it contains the product. Otherwise a
                        // catalog holding the product is taken, limited to the shop's start
                        // catalog subtree (tree LIKE prefix + "%") when the shop has one.
                        Int32 currentCatalogId = Toolfunctions.glGetWebPortalParam(oPortalInfo, "CurrentCatalogID");

                        if (lProductID > 0)
                        {
                            Int32 shopID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "Shop_CurrentShopID");
                            // Without a current shop parameter, the portal's FallbackShopID is
                            // used; 0 leaves no shop catalog tree.
                            if (shopID == 0)
                                shopID = DataMethods.glGetDBValuePQ(oPortalInfo.oClientInfo, "FallbackShopID", "tdWPPortals", "PortalID=@PortalID", new QueryParams("PortalID", oPortalInfo.lPortalID));

                            int shopCatalog = shopID > 0 ? DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "StartCatalog", "tdWPShops", "ShopID=" + shopID) : 0;
                            string shopCatalogTree = shopCatalog > 0 ? DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + shopCatalog) : string.Empty;

                            if (!string.IsNullOrEmpty(shopCatalogTree))
                            {
                                string filter = "tdProductCatalogProducts.ProductID=" + lProductID + " AND tdProductCatalogs.CatalogTree like " + (shopCatalogTree + "%").gs2Sql();
                                string queryTables = "tdProductCatalogProducts INNER JOIN tdProductCatalogs ON tdProductCatalogs.CatalogID = tdProductCatalogProducts.CatalogID";
                                if (!DataMethods.gbDBExists(oPortalInfo.oClientInfo, "1", queryTables, filter.gsClauseAnd(" tdProductCatalogs.CatalogID=" + currentCatalogId)))
                                    currentCatalogId = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "tdProductCatalogProducts.CatalogID", queryTables, filter);
                            }
                            else
                            {
                                if (!(DataMethods.gbDBExists(oPortalInfo.oClientInfo, "CatalogID", "tdProductCatalogProducts", "ProductID=" + lProductID + " AND CatalogID=" + currentCatalogId)))
                                    currentCatalogId = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CatalogID", "tdProductCatalogProducts", "ProductID=" + lProductID);
                            }
                        }

                        // The portal's bCompleteHierarchy decides whether the full catalog path or
                        // only the leaf catalog name replaces the page name; an empty result keeps
                        // the old page name.
                        if (currentCatalogId > 0)
                            sProductDirectName = gsGetCatalogDirectName(oPortalInfo, currentCatalogId, oPortalInfo.bCompleteHierarchy, "");

                        if (sProductDirectName.bIsNotNullOrEmpty())
                            sPageName = sProductDirectName;
                    }

                }
            }
            else if (lProductCatalogID != 0 && sPageName.bIsNotNullOrEmpty())
            {
                // Catalog links use the language-specific description first, then the catalog row,
                // the same lookup as the first step of gsGetCatalogDirectName.
                sTextOrProduct = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DirectCallName", "tdProductCatalogDesc", "CatalogID=" + lProductCatalogID + " AND Language=" + DataTools.gsStr2Sql(oPortalInfo.sLanguage), "");
                if (sTextOrProduct.bIsNullOrEmpty())
                    sTextOrProduct = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DirectCallName", "tdProductCatalogs", "CatalogID=" + lProductCatalogID);
            }
            else if (!String.IsNullOrEmpty(sTextGroupName) && !String.IsNullOrEmpty(sPageName))
            {
                sTextOrProduct = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DirectCallName", "tdWPTextGroupDirectNames", "TextGroupName=" + sTextGroupName.gs2Sql() + " AND Language=" + oPortalInfo.sLanguage.gs2Sql(), "");
                if (!String.IsNullOrEmpty(sTextOrProduct) && settings.bTextGroupASPageName)
                {
                    // bSkipFirst true drops the group's own level, because its direct name is
                    // already the last segment in sTextOrProduct.
                    string sHirarchy = msGetTextGroupHirarchy(oPortalInfo, sTextGroupName, true);
                    if (!String.IsNullOrEmpty(sHirarchy))
                        sTextOrProduct = sHirarchy + "/" + sTextOrProduct;
                }
            }

            Int32 lRecordID = 0;
            Int32 lEntityID = 0;
            // With a page name but no second segment, the extra parameters are scanned for a
            // record whose general direct name can serve as that segment.
            if (sPageName.bIsNotNullOrEmpty() && sTextOrProduct.bIsNullOrEmpty() && sAddParams.bIsNotNullOrEmpty())
            {
                String[] sParamArray = sAddParams.Split('&');
                for (Int32 x = 0; x <= sParamArray.GetUpperBound(0); x++)
                {
                    // Appending "=" guarantees at least two elements, so oParam[1] always exists.
                    // Example: "KnowledgeBaseID=5" becomes "KnowledgeBaseID=5=" and splits into
                    // "KnowledgeBaseID", "5" and "". A bare "CRMEventID" gives an empty value.
                    var oParam = (sParamArray[x] + "=").Split('=');
                    string sParamName = oParam[0];
                    if (sParamName == "KnowledgeBaseID")
                    {
                        lRecordID = DataTypeFunctions.glCInt(oParam[1]);
                        // Each recognised parameter name sets a fixed entity number, which
                        // together with the record ID selects the row in tdWPGeneralDirectNames.
                        lEntityID = 7900;
                    }
                    else if (sParamName == "CRMEventID")
                    {
                        lRecordID = DataTypeFunctions.glCInt(oParam[1]);
                        lEntityID = 7500;
                    }

                    if (lEntityID != 0)
                    {
                        String filterExpression = "RecordID=" + lRecordID + " AND EntityID=" + lEntityID;
                        // The portal language is tried first, then a row for any language.
                        sTextOrProduct = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DirectCallName", "tdWPGeneralDirectNames", filterExpression + " AND LanguageID=" + DataTools.gsStr2Sql(oPortalInfo.sLanguage), "");
                        if (sTextOrProduct.bIsNullOrEmpty()) sTextOrProduct = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DirectCallName", "tdWPGeneralDirectNames", filterExpression, "");
                    }

                    // The first name found ends the scan. The parameters are cleared only when
                    // that was the sole parameter; with more than one, all of them stay, including
                    // the matched one.
                    if (sTextOrProduct.bIsNotNullOrEmpty())
                    {
                        if (sParamArray.GetUpperBound(0) == 0)
                            sAddParams = "";

                        break;
                    }
                }
            }

            // A per-portal general property decides whether ".aspx" is appended to page paths.
            bool bLinkWithoutASPX = GeneralProperties.gbGetGeneralPropertyCache(oPortalInfo.oClientInfo, "WebportalLinksWithoutASPX_" + oPortalInfo.lPortalID, 0);
            // Without a page name the link falls back to "web[.aspx]?PageID=n" and all context IDs
            // move into the parameter string. bEncrParams is set because a "?" now exists, so
            // every later parameter is joined with "&".
            if (sPageName.bIsNullOrEmpty())
            {
                sLink = sLink +
                       "web" + (bLinkWithoutASPX ? string.Empty : ".aspx") + "?PageID=" + lPageID;
                if (lTextID != 0)
                {
                    if (sAddParams.bIsNotNullOrEmpty())
                        sAddParams = sAddParams + "&";
                    sAddParams = sAddParams + "TextID=" + lTextID;
                }
                if (lProductID != 0)
                {
                    if (sAddParams.bIsNotNullOrEmpty())
                        sAddParams = sAddParams + "&";
                    sAddParams = sAddParams + "ProductID=" + lProductID;
                }
                if (lProductCatalogID != 0)
                {
                    if (sAddParams.bIsNotNullOrEmpty())
                        sAddParams = sAddParams + "&";
                    sAddParams = sAddParams + "CurrentCatalogID=" + lProductCatalogID;
                }
                if (sTextGroupName.bIsNotNullOrEmpty())
                {
                    if (sAddParams.bIsNotNullOrEmpty())
                        sAddParams = sAddParams + "&";
                    sAddParams = sAddParams + "TextGroup=" + sTextGroupName;
                }
                bEncrParams = true;
            }
            else
            {
                // With a second segment the context is carried by the path alone; without one, the
                // page path is followed by the IDs as encrypted parameters.
                if (sTextOrProduct.bIsNotNullOrEmpty())
                    sLink = sLink + sPageName + "/" + sTextOrProduct + (bLinkWithoutASPX ? string.Empty : ".aspx");
                else
                {
                    sLink = sLink + sPageName + (bLinkWithoutASPX ? string.Empty : ".aspx");
                    if (lTextID != 0)
                    {
                        if (sAddParams.bIsNotNullOrEmpty())
                            sAddParams = sAddParams + "&";
                        sAddParams = sAddParams + "TextID=" + lTextID;
                    }
                    if (lProductID != 0)
                    {
                        if (sAddParams.bIsNotNullOrEmpty())
                            sAddParams = sAddParams + "&";
                        sAddParams = sAddParams + "ProductID=" + lProductID;
                    }
                    if (lProductCatalogID != 0)
                    {
                        if (sAddParams.bIsNotNullOrEmpty())
                            sAddParams = sAddParams + "&";
                        sAddParams = sAddParams + "CurrentCatalogID=" + lProductCatalogID;
                    }
                    if (sTextGroupName.bIsNotNullOrEmpty())
                    {
                        if (sAddParams.bIsNotNullOrEmpty())
                            sAddParams = sAddParams + "&";
                        sAddParams = sAddParams + "TextGroup=" + sTextGroupName;
                    }
                }
            }

            // Each block below appends "?" for the first query parameter and "&" afterwards,
            // tracked through bEncrParams.
            if (lCmdElementID != 0)
            {
                if (bEncrParams)
                    sLink = sLink + "&";
                else
                    sLink = sLink + "?";
                sLink = sLink + "WebPortalCmd=" + lCmdElementID;
                bEncrParams = true;
            }
            if (sAddParams.bIsNotNullOrEmpty())
            {
                // The whole parameter string is encrypted by Toolfunctions and sent as the single
                // WPParams value.
                sAddParams = Toolfunctions.gsGetEncryptedParams(oPortalInfo, sAddParams);
                if (bEncrParams)
                    sLink = sLink + "&";
                else
                    sLink = sLink + "?";
                sLink = sLink + "WPParams=" + sAddParams;
                bEncrParams = true;
            }

            // Without cookies, and when no robot key is set, the client ID is put in the URL so
            // the session can continue.
            if (!oPortalInfo.bUseCookies && oPortalInfo.lRobotKey == 0)
            {
                if (bEncrParams)
                    sLink = sLink + "&";
                else
                    sLink = sLink + "?";

                sLink = sLink + "ClientID=" + oPortalInfo.oClientInfo.sClientID;

                bEncrParams = true;
            }

            bool bNeedsClientIDCall = false;
            // When switching to SSL, a general property can request a KeepClientID parameter,
            // unless a ClientID parameter is already in the link; bKeepClientID forces it
            // regardless.
            if (bForceSSL && !oPortalInfo.bSSL && !sLink.Contains("ClientID="))
            {
                if (GeneralProperties.gbGetGeneralProperty(oPortalInfo.oClientInfo, "WebportalClientIDParamOnSSLSwitch", false))
                    bNeedsClientIDCall = true;
            }

            if (bKeepClientID)
                bNeedsClientIDCall = true;

            if (bNeedsClientIDCall)
            {
                if (bEncrParams)
                    sLink = sLink + "&";
                else
                    sLink = sLink + "?";

                sLink = sLink + "KeepClientID=" + oPortalInfo.oClientInfo.sClientID;
                bEncrParams = true;

                // Building this link also sets KeepClientIDCall on the current portal's parameters
                // as a side effect.
                Toolfunctions.gbSetWebPortalParam(oPortalInfo, "KeepClientIDCall", "-1");
            }
            return sLink;
        }

        /// <summary>
        /// Walks GroupTree upward five characters per level, looking up each level's direct name in
        /// the portal language and putting it in front, so the result reads top level first. Levels
        /// without a name are skipped. Example: a 15-character tree with bSkipFirst true is cut to
        /// 10, then the 10- and 5-character levels give "top/middle".
        /// </summary>
        private static string msGetTextGroupHirarchy(PortalInfo oPortalInfo, string sTextGroupName, bool bSkipFirst)
        {
            String sHirarchy = String.Empty;
            String sActHirarchy;

            if (String.IsNullOrEmpty(sTextGroupName))
                return sHirarchy;

            string sTextGroupTree = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "GroupTree", "tdWPTextGroups", "GroupName=" + sTextGroupName.gs2Sql());
            if (!String.IsNullOrEmpty(sTextGroupTree))
            {
                if(bSkipFirst)
                    sTextGroupTree = sTextGroupTree.Left(sTextGroupTree.Length - 5);

                sActHirarchy = String.Empty;

                // Levels of five characters are still looked up; a shorter remainder, including
                // empty, ends the loop.
                while (sTextGroupTree.Length > 4)
                {
                    sActHirarchy = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DirectCallName", "tdWPTextGroups TG LEFT JOIN tdWPTextGroupDirectNames GN ON TG.GroupName=GN.TextGroupName", "TG.GroupTree=" + sTextGroupTree.gs2Sql() +
                                                                 " AND GN.Language=" + oPortalInfo.sLanguage.gs2Sql());
                    if (!String.IsNullOrEmpty(sActHirarchy))
                        sHirarchy = sActHirarchy + "/" + sHirarchy;

                    sTextGroupTree = sTextGroupTree.Left(sTextGroupTree.Length - 5);
                }
            }

            // The first name found is stored with a trailing "/", which is removed here.
            return sHirarchy.TrimEnd('/');
        }

        /// <summary>
        /// Reads "portal;page" from the link info; the seven appended semicolons make sure both
        /// indexes exist even for short or empty input. It builds a minimal PortalInfo for that
        /// portal and always requests an absolute link.
        /// </summary>
        public static string gsGetLinkByLinkInfoString(ClientInfo oClientInfo, String sLinkInfos, String sAddParams, out Int32 lPortalID)
        {
            String[] sLinkInfoArray = (sLinkInfos + ";;;;;;;").Split(';');
            lPortalID = DataTypeFunctions.glCInt(sLinkInfoArray[0]);

            Int32 lPageID = DataTypeFunctions.glCInt(sLinkInfoArray[1]);
            string sPortalName = DataMethods.gsGetDBValue(oClientInfo, "PortalName", "tdWebPortals", "DatabaseName=" + oClientInfo.oClientProperties.get_sCurrentDatabase().gs2Sql() + " AND  PortalID=" + lPortalID, String.Empty, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            // SSL comes from the current request or the UseSSL setting and is also passed as
            // bForceSSL.
            bool bSSL = oClientInfo.bSSLRequest || DataTypeFunctions.gbCBool(Settings.gsGetSetting(oClientInfo, "UseSSL", ""));
            PortalInfo oPortalInfo = new PortalInfo();
            oPortalInfo.oClientInfo = oClientInfo;
            oPortalInfo.lPortalID = lPortalID;
            oPortalInfo.sPortalName = sPortalName;
            oPortalInfo.sLanguage = oClientInfo.oClientProperties.sCurrentLanguage;
            oPortalInfo.bSSL = bSSL;
            // The cached URL-rewrite flag is cleared so gsGetWebPageRoot reads it again for this
            // portal ID.
            oPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "GetPageLink", "URLRewrite");
            // With cookies marked as on, no ClientID parameter is added to the link.
            oPortalInfo.bUseCookies = true;
            oPortalInfo.bInitDefaultValues();
            return gsGetPageLink(oPortalInfo, lPageID, 0, bSSL, sAddParams, 0, 0, 0, true);
        }

        public static string gsGetLinkByOrderLinkInfos(ClientInfo oClientInfo, String sLinkInfos, Int32 lOrderID, out Int32 lPortalID)
        {
            return gsGetLinkByLinkInfoString(oClientInfo, sLinkInfos, "OrderID=" + lOrderID, out lPortalID);
        }

        /// <summary>
        /// Replaces the href of each anchor that carries a wf_order_link_infos attribute with an
        /// order link holding an OrderID parameter. Each call handles one attribute and recurses
        /// from past that tag, so the HTML is returned once no attribute is left after lStartIndex.
        /// </summary>
        public static string gsReplaceOrderLinks(ClientInfo oClientInfo, String sHTML, int lOrderID, int lStartIndex = 0)
        {
            String sLinkInfosStartString = "wf_order_link_infos=\"";
            Int32 lStartTag = sHTML.IndexOf(sLinkInfosStartString, lStartIndex);
            Int32 lEndTag = sHTML.IndexOf("\"", lStartTag + sLinkInfosStartString.Length);
            if (lStartTag < 0)
                return sHTML;
            else
            {
                lStartTag += sLinkInfosStartString.Length;

                Int32 lPortalID = 0;
                String sLinkInfos = sHTML.Substring(lStartTag, lEndTag - lStartTag);

                string sActLink = gsGetLinkByOrderLinkInfos(oClientInfo, sLinkInfos, lOrderID, out lPortalID);

                // The login parameter is joined with "&" because a link built with a non-empty
                // parameter string always already contains a query.
                if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "PortalOfferURLWithLoginParam", false))
                {
                    var oFRs = DataMethods.gfrsGetFastRecordset(oClientInfo, "AddressID,ContactID", "tdSalesOrders", "OrderID=" + lOrderID);

                    if (!oFRs.EOF)
                    {
                        // The first two columns of the recordset are the order's address and
                        // contact.
                        sActLink = sActLink + "&LIP=" + Toolfunctions.gsGetURLLoginParam(oClientInfo, oFRs[0].lValue /* addressID */, oFRs[1].lValue /* contactID */, lPortalID, "", "");
                    }
                }

                

                string sActHref = "href=\"" + sActLink + "\"";


                //Letzten Aufruf von <a im Dokumentheader ermitteln
                Int32 lLinkTagStart = sHTML.LastIndexOf("<a ", lStartTag);
                // The anchor is the last "<a " before the attribute. If the href's closing quote
                // lies past that tag's ">", the href belongs to a later tag and the HTML is left
                // unchanged.
                Int32 lLinkTagEnd = sHTML.IndexOf(">", lLinkTagStart);

                string sHrefString = "href=\"";
                Int32 lHrefStart = sHTML.IndexOf(sHrefString, lLinkTagStart);
                Int32 lHrefEnd = sHTML.IndexOf("\"", lHrefStart + sHrefString.Length);

                String sReplacedHTML = sHTML;

                if (lHrefEnd > lLinkTagEnd)
                {//Mit href gibt es einen Fehler in den Ausschreibungsdaten
                }
                else
                {
                    Int32 lOldLinkLenght = (lHrefEnd - lHrefStart) - sHrefString.Length;

                    sReplacedHTML = sHTML.Remove(lHrefStart, lHrefEnd - lHrefStart + 1);
                    sReplacedHTML = sReplacedHTML.Insert(lHrefStart, sActHref);

                    // lLinkTagEnd is shifted by the length change of the href so the recursive
                    // search resumes after the rewritten tag.
                    lLinkTagEnd = lLinkTagEnd - lOldLinkLenght + sActHref.Length - sHrefString.Length;
                }

                return gsReplaceOrderLinks(oClientInfo, sReplacedHTML, lOrderID, lLinkTagEnd);
            }
        }


        /// <summary>
        /// Same scan-and-replace as for order links, for wf_ap_link_infos attributes, with an
        /// AppointmentProposalID parameter and no login parameter.
        /// </summary>
        public static string gsReplaceAppointmentProposalLinks(ClientInfo oClientInfo, String sHTML, int lAppointmentProposal, int lStartIndex = 0)
        {
            String sLinkInfosStartString = "wf_ap_link_infos=\"";
            Int32 lStartTag = sHTML.IndexOf(sLinkInfosStartString, lStartIndex);
            Int32 lEndTag = sHTML.IndexOf("\"", lStartTag + sLinkInfosStartString.Length);
            if (lStartTag < 0)
                return sHTML;
            else
            {
                lStartTag += sLinkInfosStartString.Length;

                Int32 lPortalID = 0;
                String sLinkInfos = sHTML.Substring(lStartTag, lEndTag - lStartTag);

                string sActHref = "href=\"" + gsGetLinkByLinkInfoString(oClientInfo, sLinkInfos, "AppointmentProposalID=" + lAppointmentProposal, out lPortalID) + "\"";


                //Letzten Aufruf von <a im Dokumentheader ermitteln
                Int32 lLinkTagStart = sHTML.LastIndexOf("<a ", lStartTag);
                Int32 lLinkTagEnd = sHTML.IndexOf(">", lLinkTagStart);

                string sHrefString = "href=\"";
                Int32 lHrefStart = sHTML.IndexOf(sHrefString, lLinkTagStart);
                Int32 lHrefEnd = sHTML.IndexOf("\"", lHrefStart + sHrefString.Length);

                String sReplacedHTML = sHTML;

                if (lHrefEnd > lLinkTagEnd)
                {//Mit href gibt es einen Fehler in den Ausschreibungsdaten
                }
                else
                {
                    Int32 lOldLinkLenght = (lHrefEnd - lHrefStart) - sHrefString.Length;

                    sReplacedHTML = sHTML.Remove(lHrefStart, lHrefEnd - lHrefStart + 1);
                    sReplacedHTML = sReplacedHTML.Insert(lHrefStart, sActHref);

                    lLinkTagEnd = lLinkTagEnd - lOldLinkLenght + sActHref.Length - sHrefString.Length;
                }

                return gsReplaceAppointmentProposalLinks(oClientInfo, sReplacedHTML, lAppointmentProposal, lLinkTagEnd);
            }
        }

        /// <summary>
        /// Link info has the form "portal;page;pathtype;product;catalog;text". Path type 1 keeps
        /// only the product, 2 only the catalog, 3 only the text, and any other value keeps all
        /// three. Example: "3;12;2;7;5;9" links page 12 with catalog 5 only.
        /// </summary>
        public static string gsGetLinkByPortalLinkInfos(PortalInfo oPortalInfo, String sLinkInfos)
        {
            String[] sLinkInfoArray = (sLinkInfos + ";;;;;;;").Split(';');

            int lPortalID = DataTypeFunctions.glCInt(sLinkInfoArray[0]);
            int lPageID = DataTypeFunctions.glCInt(sLinkInfoArray[1]);
            int lPathType = DataTypeFunctions.glCInt(sLinkInfoArray[2]);
            int lProductID = DataTypeFunctions.glCInt(sLinkInfoArray[3]);
            int lCatalogID = DataTypeFunctions.glCInt(sLinkInfoArray[4]);
            int lTextID = DataTypeFunctions.glCInt(sLinkInfoArray[5]);

            switch (lPathType)
            {
                case 0:
                    break;
                case 1:
                    lCatalogID = 0;
                    lTextID = 0;
                    break;
                case 2:
                    lProductID = 0;
                    lTextID = 0;
                    break;
                case 3:
                    lProductID = 0;
                    lCatalogID = 0;
                    break;
                default:
                    break;
            }

            // A link into another portal gets its own PortalInfo, copying client, request,
            // language and SSL state, and is built as an absolute link without forced SSL.
            if (lPortalID != oPortalInfo.lPortalID)
            {
                //We need to switch to different Portal
                string sPortalName = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "PortalName", "tdWebPortals", "DatabaseName=" + oPortalInfo.oClientInfo.oClientProperties.get_sCurrentDatabase().gs2Sql() + " AND  PortalID=" + lPortalID, String.Empty, PublicEnums.wfEnumDataSources.wfDataSourceSystem);


                PortalInfo oNewPortalInfo = new PortalInfo();
                oNewPortalInfo.oClientInfo = oPortalInfo.oClientInfo;
                oNewPortalInfo.oRequest = oPortalInfo.oRequest;
                oNewPortalInfo.lPortalID = lPortalID;
                oNewPortalInfo.sPortalName = sPortalName;
                oNewPortalInfo.sLanguage = oPortalInfo.sLanguage;
                oNewPortalInfo.bSSL = oPortalInfo.bSSL;
                oNewPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "GetPageLink", "URLRewrite");
                oNewPortalInfo.bUseCookies = true;
                oNewPortalInfo.bInitDefaultValues();
                return gsGetPageLink(oNewPortalInfo, lPageID, lTextID, false, string.Empty, 0, lProductID, lCatalogID, true);
            }
            else
            {
                // Same portal: the current PortalInfo decides whether the link is relative or
                // absolute.
                return gsGetPageLink(oPortalInfo, lPageID, lTextID, false, string.Empty, 0, lProductID, lCatalogID);
            }
        }

        /// <summary>
        /// Same scan-and-replace as for order links, for wf_portal_link_infos attributes, building
        /// each link through gsGetLinkByPortalLinkInfos with the current PortalInfo.
        /// </summary>
        internal static string msReplacePortalLinks(PortalInfo oPortalInfo, String sHTML, int lStartIndex = 0)
        {
            String sLinkInfosStartString = "wf_portal_link_infos=\"";
            Int32 lStartTag = sHTML.IndexOf(sLinkInfosStartString, lStartIndex);
            Int32 lEndTag = sHTML.IndexOf("\"", lStartTag + sLinkInfosStartString.Length);
            if (lStartTag < 0)
                return sHTML;
            else
            {
                lStartTag += sLinkInfosStartString.Length;

                String sLinkInfos = sHTML.Substring(lStartTag, lEndTag - lStartTag);

                string sActLink = gsGetLinkByPortalLinkInfos(oPortalInfo, sLinkInfos);

                string sActHref = "href=\"" + sActLink + "\"";


                //Letzten Aufruf von <a im Dokumentheader ermitteln
                Int32 lLinkTagStart = sHTML.LastIndexOf("<a ", lStartTag);
                Int32 lLinkTagEnd = sHTML.IndexOf(">", lLinkTagStart);

                string sHrefString = "href=\"";
                Int32 lHrefStart = sHTML.IndexOf(sHrefString, lLinkTagStart);
                Int32 lHrefEnd = sHTML.IndexOf("\"", lHrefStart + sHrefString.Length);

                String sReplacedHTML = sHTML;

                if (lHrefEnd > lLinkTagEnd)
                {//Mit href gibt es einen Fehler in den Ausschreibungsdaten
                }
                else
                {
                    Int32 lOldLinkLenght = (lHrefEnd - lHrefStart) - sHrefString.Length;

                    sReplacedHTML = sHTML.Remove(lHrefStart, lHrefEnd - lHrefStart + 1);
                    sReplacedHTML = sReplacedHTML.Insert(lHrefStart, sActHref);

                    lLinkTagEnd = lLinkTagEnd - lOldLinkLenght + sActHref.Length - sHrefString.Length;
                }

                return msReplacePortalLinks(oPortalInfo, sReplacedHTML, lLinkTagEnd);
            }
        }
    }
}
