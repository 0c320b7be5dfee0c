/*
 * Builds the SQL WHERE clause that picks products for web shop lists. It also works out
 * per-product shop values: price, discount, tax key, stock, weight and display data. Most methods
 * read web portal parameters and database rows, hand the core calculation to sales, stock or tax
 * routines, then raise a system event with a DynamicObject and read the result back, so event
 * hooks can replace the returned value. glGetTemplateCustomer is shared: prices, discounts, scaled
 * prices, tax keys and the approval conditions all use the customer it resolves. Price and
 * discount results can be kept in database cache tables for a configured number of minutes, and
 * combination stock and weight recurse through tdProductCombinations.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using wfClientInfo = dorrador.Sys.Data.ClientInfo;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Shop {
    /// <summary>
    /// All methods are static and the class has no fields, so every value carried between calls
    /// lives in web portal parameters, the session cache or the database.
    /// </summary>
    public class ProductFunctions {
        #region "Product clauses"

        
        /// <summary>
        /// Convenience overload with no data source and no clause name, and with search enabled.
        /// </summary>
        public static String gsGetProductListClause(PortalInfo oPortalInfo) {
            return gsGetProductListClause(oPortalInfo, "");
        }

        
        /// <summary>
        /// Convenience overload with no clause name, and with search enabled.
        /// </summary>
        public static String gsGetProductListClause(PortalInfo oPortalInfo, String sDataSource) {
            return gsGetProductListClause(oPortalInfo, sDataSource, "");
        }

        
        /// <summary>
        /// Convenience overload that leaves search enabled (bNoSearch false).
        /// </summary>
        public static String gsGetProductListClause(PortalInfo oPortalInfo, String sDataSource, String sClauseName) {
            return gsGetProductListClause(oPortalInfo, sDataSource, sClauseName, false);
        }

        
        /// <summary>
        /// Assembles the clause in a fixed order: before-event, reset of stale search state, choice
        /// of the products table, search conditions, product group, catalog restriction, hot
        /// topics, approvals, catalog assignment and a final after-event whose Clause is returned.
        /// sClauseName ending in "hottopics" or "allhottopics" changes the filters, and bNoSearch
        /// ignores any stored search. Calling it can change portal parameters: a pending live
        /// search is consumed and a stale stored search may be cleared.
        /// </summary>
        public static String gsGetProductListClause(PortalInfo oPortalInfo, String sDataSource, String sClauseName, Boolean bNoSearch) {
            Int32 lCatalogID;
            String sCatalogSearch;
            // Holds only the search condition, which is handed to the final after-event as
            // SearchClause.
            String sConnectSelect = string.Empty;
            String sClause = "";
            String sSearch = string.Empty;
            String sWPClause = string.Empty;

            // Hooks receive the still-empty clause and may return a starting clause plus an Exit
            // flag. With Exit set, the hook's clause is returned as is and none of the conditions
            // below are built.
            DynamicObject _with1 = new DynamicObject();
            _with1.set_Prop("PortalInfo", oPortalInfo);
            _with1.set_Prop("DataSource", sDataSource);
            _with1.set_Prop("ClauseName", sClauseName);
            _with1.set_Prop("Clause", sClause);
            SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "GetProductListClause", "", _with1);
            // The hook's clause is read before the Exit check. It is then the early return value,
            // or else the base that all later conditions are joined onto.
            sClause = _with1.get_sProp("Clause", "");
            if (_with1.get_bProp("Exit", false))
                return sClause;

            // CurrentCatalogID 0 means no catalog is selected. That case can switch the method to
            // start-catalog filtering further down, or be replaced by the shop's start catalog.
            lCatalogID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "CurrentCatalogID");
            // A non-zero value records the catalog in which the current search was made, with -1
            // standing for catalog 0. Example: reset -1, current catalog 5, flag 0 gives 0 != 5,
            // so the search strings and the marker are cleared.
            Int32 lCurrentProductSearchCatalogReset = Toolfunctions.glGetWebPortalParam(oPortalInfo, "CurrentProductSearchCatalogReset");
            if (lCurrentProductSearchCatalogReset != 0)
            {
                if (lCurrentProductSearchCatalogReset == -1) lCurrentProductSearchCatalogReset = 0;
                if (Toolfunctions.glGetWebPortalParam(oPortalInfo, "CatalogWasResettedByProductSearch") == -1)
                {
                    // A -1 flag is consumed here and the search is kept for this one call; the
                    // next call applies the catalog comparison again.
                    Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CatalogWasResettedByProductSearch", 0);
                }
                else
                {
                    if (lCurrentProductSearchCatalogReset != lCatalogID)
                    {
                        // Clearing here takes effect in this same call, because the stored search
                        // string is read again below when no live search is pending.
                        Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductSearchString", "");
                        Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductSearchStringSQL", "");
                        Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductSearchCatalogReset", 0);
                    }
                }
            }

            // Table name that qualifies ProductGroup and ProductID in the product group and
            // catalog conditions. Data sources without a table of their own keep tdProducts.
            String sProductsTable = "tdProducts";

            if (Extensions.bIsNotNullOrEmpty(sDataSource))
            {
                if ((sDataSource ?? "") != "WebshopProducts")
                {
                    if ((sDataSource ?? "") != "Products")
                    {
                        // For a custom data source its SQL is loaded from tdWPDataSources. When
                        // the search for "tdProducts" in it yields 0, the first space-separated
                        // token is taken as the table name, e.g. "vwShopItems WHERE Active=-1"
                        // gives vwShopItems.
                        String sSQL = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DBTables", "tdWPDataSources", "DataSourceName=" + DataTools.gsStr2Sql(sDataSource), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        Int32 PosIndividualFilter = StringFunctions.InStr(-1, sSQL, "tdProducts", false);
                        if (PosIndividualFilter == 0)
                        {
                            String[] arrSqlParts = StringFunctions.Split(sSQL, " ");
                            // An empty first token keeps the default tdProducts.
                            if (Extensions.bIsNotNullOrEmpty(arrSqlParts[0]))
                                sProductsTable = arrSqlParts[0];
                        }
                    }
                }
            }

            // With bNoSearch both search sources are skipped and sSearch stays empty. The search
            // filter and the HideInProductSearch condition are then left out, and the catalog
            // choice follows the no-search rules.
            if (!bNoSearch)
            {
                // A pending live search takes priority and is one-shot: it is cleared in the
                // parameters at once, so the next call falls back to CurrentProductSearchString.
                String sLiveSearchString = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "CurrentProductLiveSearchString");
                if (!string.IsNullOrEmpty(sLiveSearchString))
                {
                    sSearch = sLiveSearchString;
                    Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductLiveSearchString", string.Empty);
                }

                if (string.IsNullOrEmpty(sSearch))
                    sSearch = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "CurrentProductSearchString");
            }

            if (Extensions.bIsNotNullOrEmpty(sSearch))
            {
                Int32 Jdx;
                String[] arrSearch;
                // Search method values used here: 2 treats the whole string as one term, 1 joins
                // the terms with OR, and any other value joins them with AND. Example: "red shoe"
                // with method 0 gives two terms that must both match; with method 2 it is the
                // single term "red shoe".
                Int32 lSearchMethode = Toolfunctions.glGetWebPortalParam(oPortalInfo, "CurrentProductSearchMethodeType");

                if (lSearchMethode == 2) // Genaue Suche
                    arrSearch = new String[] {
                        sSearch
                    };
                else
                    arrSearch = StringFunctions.Split(sSearch, " ");

                // Cache variant: terms are matched against SearchTerm in tdWPProductSearchCache
                // and combined into one ProductID IN subquery. That subquery is also kept in
                // sConnectSelect for the after-event.
                if (oPortalInfo.bUseProductSearchCache)
                {
                    String sCacheClausePart2 = string.Empty;

                    for (Jdx = 0; Jdx <= arrSearch.Length - 1; Jdx++)
                    {
                        if (lSearchMethode == 1)
                        {
                            // Each term becomes a contains pattern, e.g. "bolt" becomes %bolt%.
                            // Terms are joined with OR for method 1 and with AND otherwise.
                            sCacheClausePart2 = Extensions.gsClauseOr(sCacheClausePart2, " SearchTerm like " + Extensions.gs2Sql("%" + arrSearch[Jdx] + "%"));
                        }
                        else
                        {
                            sCacheClausePart2 = Extensions.gsClauseAnd(sCacheClausePart2, " SearchTerm like " + Extensions.gs2Sql("%" + arrSearch[Jdx] + "%"));
                        }
                    }

                    sConnectSelect = "tdProducts.ProductID IN (SELECT ProductID FROM tdWPProductSearchCache WHERE " + sCacheClausePart2 + " )";
                    sClause = Extensions.gsClauseAnd(sClause, sConnectSelect);
                }
                else
                {
                    String sSQL;
                    // The field list comes from the portal parameter as semicolon-separated
                    // FieldIDs. When it is empty, every FieldID in tdWPSearchProductFields is
                    // loaded in FieldID order and joined the same way, e.g. "3;7;9".
                    String sCheckFieldIDList = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "CurrentProductSearchFields");
                    if (Extensions.bIsNullOrEmpty(sCheckFieldIDList))
                    {
                        FastRecordset rs = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "FieldID", "tdWPSearchProductFields", "", "", "FieldID", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        while (! (rs.EOF))
                        {
                            if (Extensions.bIsNotNullOrEmpty(sCheckFieldIDList))
                                sCheckFieldIDList += ";";
                            sCheckFieldIDList += rs[0].sValue;
                            rs.MoveNext();
                        }
                    }

                    String[] arrCheckFieldIDs = StringFunctions.Split(sCheckFieldIDList, ";");
                    // Each non-empty term yields one parenthesised group that ORs all search
                    // fields, and the groups are joined by the search method. sSearch is
                    // overwritten per term, so after the loop it holds the last term, wrapped in %
                    // when it was non-empty, not the original search string.
                    Int32 Udx = (arrSearch.Length - 1);
                    String sSearchClause = string.Empty;
                    for (Jdx = 0; Jdx <= Udx; Jdx++)
                    {
                        sSearch = arrSearch[Jdx];
                        if (Extensions.bIsNotNullOrEmpty(sSearch))
                        {
                            sSQL = string.Empty;
                            sSearch = "%" + sSearch + "%";

                            Int32 x = (arrCheckFieldIDs.Length - 1);
                            for (Int32 i = 0; i <= x; i++)
                            {
                                // The field's FieldSQL comes from the cached lookup, and portal
                                // parameter placeholders in it are replaced before use.
                                sWPClause = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "FieldSQL", "tdWPSearchProductFields", "FieldID=" + DataTypeFunctions.glCInt(arrCheckFieldIDs[i]), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                if (Extensions.bIsNotNullOrEmpty(sWPClause))
                                {
                                    sWPClause = Toolfunctions.gsReplaceWPParams(oPortalInfo, sWPClause);
                                    // A FieldSQL containing $Search$ is a full condition template
                                    // and gets the SQL literal of the pattern in place of the
                                    // placeholder. Any other FieldSQL is treated as an expression
                                    // and " Like " plus the literal is appended, e.g. "p.Name1"
                                    // with term "bolt" becomes p.Name1 Like the literal for
                                    // %bolt%.
                                    Int32 posSearch = StringFunctions.InStr(-1, sWPClause, "$Search$", false);
                                    if (posSearch != 0)
                                        sSQL = DataTools.gsClauseOr(sSQL, StringFunctions.Replace(sWPClause, "$Search$", DataTools.gsStr2Sql(sSearch), false));
                                    else
                                        sSQL = DataTools.gsClauseOr(sSQL, sWPClause + " Like " + DataTools.gsStr2Sql(sSearch));
                                }
                            }

                            // Groups go into sClause, which may already hold a hook's base clause,
                            // and into sSearchClause. sSearchClause holds only the search part and
                            // is passed to the after-event.
                            if (lSearchMethode == 1)
                            {
                                sClause = DataTools.gsClauseOr(sClause, "(" + sSQL + ")");
                                sSearchClause = DataTools.gsClauseOr(sSearchClause, "(" + sSQL + ")");
                            }
                            else
                            {
                                sClause = DataTools.gsClauseAnd(sClause, "(" + sSQL + ")");
                                sSearchClause = DataTools.gsClauseAnd(sSearchClause, "(" + sSQL + ")");
                            }
                        }
                    }

                    sConnectSelect = sSearchClause;
                    // Wenn die Suchkriterien mit OR angeklebt sind, dann müssen bei der Where Clause noch Klammern gesetzt werden.
                    if (lSearchMethode == 1)
                    {
                        // This wrap also encloses any base clause from the before-event. With
                        // method 1 that base is therefore one more OR alternative rather than a
                        // required condition.
                        sClause = "(" + sClause + ")";
                    }
                }

                // Check if the Product HideInProductSearch is set
                sClause = DataTools.gsClauseAnd(sClause, "tdWebshopProducts.HideInProductSearch <> -1");
            }

            // *** Produktgruppe ***
            String sProductGroup = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "CurrentProductGroup");
            // Restricts to the selected product group, qualified with the chosen products table.
            if (Extensions.bIsNotNullOrEmpty(sProductGroup))
                sClause = DataTools.gsClauseAnd(sClause, sProductsTable + ".ProductGroup=" + DataTools.gsStr2Sql(sProductGroup));

            sCatalogSearch = string.Empty;
            Boolean bStartCatalogOnly = false;

            Int32 iShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);
            // During a search, these two parameters decide whether the catalog filter uses the
            // shop's start catalog or the current catalog; without a search they are ignored. Type
            // 3, and type 1 or 2 depending on the flag, select the start catalog. Types 0 and 4,
            // and any other value, keep the current catalog.
            Int32 lCurrentProductSearchCatalogType = Toolfunctions.glGetWebPortalParam(oPortalInfo, "CurrentProductSearchCatalogType");
            Int32 lCurrentProductSearchCatalogFlag = Toolfunctions.glGetWebPortalParam(oPortalInfo, "CurrentProductSearchCatalogFlag");
            // Without a search, the start catalog is used when no catalog is selected or the
            // clause name ends in "allhottopics", compared case-insensitively. Because sSearch
            // holds the last term after the field loop, a search whose last term is empty also
            // takes this branch.
            if ((Extensions.bIsNullOrEmpty(sSearch) | bNoSearch))
            {
                if (lCatalogID == 0)
                    bStartCatalogOnly = true;
                if (StringFunctions.LCase(StringFunctions.Right(sClauseName, 12)) == "allhottopics")
                    bStartCatalogOnly = true;
            }
            else if (lCurrentProductSearchCatalogType == 0) // exclude catalogs
            {
                bStartCatalogOnly = false;
            }
            else if (lCurrentProductSearchCatalogType == 1) // only import catalogs
            {
                // Example: flag 0 gives start-catalog filtering and flag 5 gives current-catalog
                // filtering; type 2 below is the reverse.
                bStartCatalogOnly = lCurrentProductSearchCatalogFlag == 0;
            }
            else if (lCurrentProductSearchCatalogType == 2) // only not import catalogs
            {
                bStartCatalogOnly = lCurrentProductSearchCatalogFlag != 0;

            }
            else if (lCurrentProductSearchCatalogType == 3) // all catalogs
            {
                bStartCatalogOnly = true;
            }
            else if (lCurrentProductSearchCatalogType == 4) // only this catalogs
            {
                bStartCatalogOnly = false;
            }

            // Wenn kein Katalog (z.B. Webshopstart) definiert wurde, dann werden alle Artikel (außer Suchergebnis) angezeigt
            if (bStartCatalogOnly)
            {
                String sShopCatalogTree = "";
                Boolean bShowNoSubCatalogs;
                //Berechtigungssuche - Kategoriesuche inkl Unterkategorien

                bShowNoSubCatalogs = !DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "ShowNoSubCatalogsStart", "tdWPShops", "ShopID=" + iShopID, false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (Extensions.bIsNotNullOrEmpty(sSearch))
                    bShowNoSubCatalogs = true;

                Int32 lStartCatalog = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "StartCatalog", "tdWPShops", "ShopID=" + iShopID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (bShowNoSubCatalogs)
                {
                    // Without a start catalog the tree stays empty and the pattern becomes "%",
                    // which matches any catalog, so the product only has to belong to some
                    // catalog. With the general property WebShopSearchWithoutCatalog set, no
                    // catalog condition is built in this branch.
                    if (lStartCatalog != 0)
                        sShopCatalogTree = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lStartCatalog, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    sShopCatalogTree += "%";
                    if (!GeneralProperties.gbGetGeneralProperty(oPortalInfo.oClientInfo, "WebShopSearchWithoutCatalog"))
                        sCatalogSearch = "EXISTS(SELECT pc.CatalogID " + " FROM tdProductCatalogProducts pcp " + "   INNER JOIN tdProductCatalogs pc ON pcp.CatalogID=pc.CatalogID " + " WHERE pcp.ProductID=" + sProductsTable + ".ProductID And pc.CatalogTree like " + DataTools.gsStr2Sql(sShopCatalogTree) + ")";
                }
                else
                {
                    // Direct assignment only; with no start catalog this compares against
                    // CatalogID 0.
                    sCatalogSearch = "EXISTS(SELECT CatalogID FROM tdProductCatalogProducts pcp WHERE pcp.ProductID=" + sProductsTable + ".ProductID and pcp.CatalogID=" + lStartCatalog + ")";
                }
            }
            else
            {
                Boolean bShowNoSubCatalogs;
                // Here ShowSubCatalogs is used as read, not negated, and type 4 forces the subtree
                // form.
                if (lCurrentProductSearchCatalogType != 4) // nicht nur diese kategorie
                    bShowNoSubCatalogs = DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "ShowSubCatalogs", "tdWPShops", "ShopID=" + iShopID, false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                else
                    bShowNoSubCatalogs = true;

                // With no catalog selected, the shop's start catalog stands in, unless
                // WebShopSearchWithoutCatalog is set; then catalog 0 is used.
                if (lCatalogID == 0 && GeneralProperties.gbGetGeneralProperty(oPortalInfo.oClientInfo, "WebShopSearchWithoutCatalog") == false)
                    lCatalogID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "StartCatalog", "tdWPShops", "ShopID=" + iShopID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (bShowNoSubCatalogs)
                {
                    // The catalog's CatalogTree plus % matches every catalog whose tree value
                    // starts with it, including the catalog itself. A blank or missing tree falls
                    // back to direct assignment to lCatalogID.
                    String sShopCatalogTree = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lCatalogID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!string.IsNullOrWhiteSpace(sShopCatalogTree))
                    {
                        sShopCatalogTree = sShopCatalogTree + "%";
                        // Alle Unterkategorien
                        sCatalogSearch = "EXISTS(SELECT pc.CatalogID " + " FROM tdProductCatalogProducts pcp " + "   INNER JOIN tdProductCatalogs pc ON pcp.CatalogID=pc.CatalogID " + " WHERE pcp.ProductID=" + sProductsTable + ".ProductID And pc.CatalogTree like " + DataTools.gsStr2Sql(sShopCatalogTree) + ")";
                    }
                    else
                    {
                        sCatalogSearch = "EXISTS(SELECT CatalogID FROM tdProductCatalogProducts pcp WHERE pcp.ProductID=" + sProductsTable + ".ProductID and pcp.CatalogID=" + lCatalogID + ")";
                    }
                }
                else
                {
                    // In diesem Katalog
                    sCatalogSearch = "EXISTS(SELECT CatalogID FROM tdProductCatalogProducts pcp WHERE pcp.ProductID=" + sProductsTable + ".ProductID and pcp.CatalogID=" + lCatalogID + ")";
                }
            }

            // After-event for the catalog condition alone. Hooks can rewrite or replace
            // CatalogClause before it is ANDed onto the clause.
            DynamicObject _with2 = new DynamicObject();
            _with2.set_Prop("PortalInfo", oPortalInfo);
            _with2.set_Prop("DataSource", sDataSource);
            _with2.set_Prop("ClauseName", sClauseName);
            _with2.set_Prop("Clause", sClause);
            _with2.set_Prop("CatalogClause", sCatalogSearch);
            SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "WebPortal", "GetProductListClause_CatalogClause", "", _with2);
            sCatalogSearch = _with2.get_sProp("CatalogClause", "");

            sClause = DataTools.gsClauseAnd(sClause, sCatalogSearch);

            //***  Hot Topics  ***
            //Hot Topics werden noch aus Kompatibilitätsgründen gepflegt
            if (StringFunctions.LCase(StringFunctions.Right(sClauseName, 9)) == "hottopics")
                sClause = DataTools.gsClauseAnd(sClause, "HotTopic=-1");

            // Approval filtering runs only when the portal row in tdWPPortals has UseApprovals
            // set.
            if (DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "UseApprovals", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID, false, PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                // With neither a pricing customer nor a logged-in representative, the
                // permission-free condition is returned on its own. Everything built above, the
                // catalog assignment and the final after-event are then skipped.
                Int32 lCustomer = glGetTemplateCustomer(oPortalInfo);
                if (lCustomer == 0 && oPortalInfo.oLogInInfo.lRepresentativeID == 0)
                    return "tdWebshopProducts.RequiresPermission = 0";

                String lCustomersQuery = string.Empty;
                String sCustomerGroup = string.Empty;
                // Builds the approval match from the customer or its customer group, then ORs the
                // representative or its group. Example: customer 42 in group A and representative
                // 7 in group R give CA.CustomerID=42 OR CA.CustomerGroupName for A, ORed with
                // CA.RepresentativeID=7 OR CA.RepresentativeGroupName for R.
                if (lCustomer > 0)
                {
                    sCustomerGroup = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "CustomerGroup", "tdCustomers", string.Format("CustomerID={0}", lCustomer), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    lCustomersQuery = string.Format("CA.CustomerID={0} OR CA.CustomerGroupName={1}", lCustomer, Extensions.gs2Sql(sCustomerGroup));
                }

                String sRepresentativeGroup = string.Empty;
                if (oPortalInfo.oLogInInfo.lRepresentativeID > 0)
                {
                    sRepresentativeGroup = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "RepresentativeGroup", "tdRepresentatives", "RepresentativeID=" + oPortalInfo.oLogInInfo.lRepresentativeID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    lCustomersQuery = Extensions.gsClauseOr(lCustomersQuery, "CA.RepresentativeID=" + oPortalInfo.oLogInInfo.lRepresentativeID + " OR CA.RepresentativeGroupName=" + Extensions.gs2Sql(sRepresentativeGroup));
                }

                // A product passes when it needs no permission (0). It also passes when it needs
                // permission (-1) and has a row in tdWebShopProductApprovals that matches the
                // customer or representative terms.
                String sExistApproval = "((tdWebshopProducts.RequiresPermission = 0) OR (tdWebshopProducts.RequiresPermission = -1 AND ";
                sExistApproval += "((tdWebshopProducts.ProductID IN (SELECT CA.ProductID from tdWebShopProductApprovals CA WHERE CA.ProductID = tdWebshopProducts.ProductID AND (" + lCustomersQuery + ")))";
                sExistApproval += ")))";

                // In addition, the product must sit in at least one catalog that needs no
                // permission, or that has a matching row in tdWebShopCatalogApprovals not marked
                // ManualRemoved.
                String sExistCatalogApproval = "EXISTS(SELECT PC.CatalogID " + " FROM tdProductCatalogProducts PCP " + "   INNER JOIN tdProductCatalogs PC ON PCP.CatalogID=PC.CatalogID " + " WHERE PCP.ProductID=" + sProductsTable + ".ProductID AND (PC.RequiresPermission=0 OR" + " (PC.RequiresPermission=-1 AND " + " ((PC.CatalogID IN " + " (SELECT CA.CatalogID from tdWebShopCatalogApprovals CA WHERE CA.CatalogID = PC.CatalogID AND (" + lCustomersQuery + ") AND CA.ManualRemoved = 0))) ))) ";

                // The before-event's object is reused, so its earlier properties, including
                // DataSource, ClauseName, Clause and any Exit value, are still present for these
                // hooks.
                _with1.set_Prop("PortalInfo", oPortalInfo);
                _with1.set_Prop("ApprovalClause", sExistApproval);
                _with1.set_Prop("ApprovalCatalogClause", sExistCatalogApproval);
                _with1.set_Prop("CustomerID", lCustomer);
                _with1.set_Prop("CustomerGroup", sCustomerGroup);
                _with1.set_Prop("RepresentativeID", oPortalInfo.oLogInInfo.lRepresentativeID);
                _with1.set_Prop("RepresentativeGroup", sRepresentativeGroup);
                // Hooks may rewrite either approval clause, and the values read back are ANDed in.
                SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "WebPortal", "GetProductListClause_ApprovalClauses", "", _with1);
                sExistApproval = _with1.get_sProp("ApprovalClause", "");
                sExistCatalogApproval = _with1.get_sProp("ApprovalCatalogClause", "");

                sClause = Extensions.gsClauseAnd(sClause, sExistApproval);
                sClause = Extensions.gsClauseAnd(sClause, sExistCatalogApproval);
            }

            // Optional shop-specific condition on tdProductCatalogs. A product passes when it is
            // assigned to at least one catalog that meets it.
            String sCatalogAssignClause = ShopFunctions.gsGetCatalogAssignClause(oPortalInfo);
            if (! string.IsNullOrEmpty(sCatalogAssignClause))
                sClause = Extensions.gsClauseAnd(sClause, "tdWebshopProducts.ProductID IN (SELECT ProductID FROM tdProductCatalogProducts WHERE tdProductCatalogProducts.CatalogID IN (SELECT tdProductCatalogs.CatalogID from tdProductCatalogs WHERE " + sCatalogAssignClause + "))");

            // Final after-event: hooks see the full clause, the search value and the search-only
            // clause, and the Clause they leave is what the method returns.
            DynamicObject _with4 = new DynamicObject();
            _with4.set_Prop("PortalInfo", oPortalInfo);
            _with4.set_Prop("DataSource", sDataSource);
            _with4.set_Prop("ClauseName", sClauseName);
            _with4.set_Prop("Clause", sClause);
            // On the cache path this is the raw search string; on the field path it is the last
            // processed term, wrapped in %.
            _with4.set_Prop("Search", sSearch);
            _with4.set_Prop("SearchClause", sConnectSelect);

            SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "WebPortal", "GetProductListClause", "", _with4);
            sClause = _with4.get_sProp("Clause", "");

            return sClause;
        }
        #endregion


        #region "Product information"
        
        /// <summary>
        /// Convenience overload with quantity 1.
        /// </summary>
        public static Decimal gcGetProductPrice(PortalInfo oPortalInfo, Int32 lProductID, Int32 lVariantID)
        {
            return gcGetProductPrice(oPortalInfo, lProductID, lVariantID, 1);
        }

        
        /// <summary>
        /// Convenience overload with an empty unit.
        /// </summary>
        public static Decimal gcGetProductPrice(PortalInfo oPortalInfo, Int32 lProductID, Int32 lVariantID, Decimal cQuantity)
        {
            return gcGetProductPrice(oPortalInfo, lProductID, lVariantID, cQuantity, "");
        }

        
        /// <summary>
        /// Convenience overload that honours the price cache.
        /// </summary>
        public static Decimal gcGetProductPrice(PortalInfo oPortalInfo, Int32 lProductID, Int32 lVariantID, Decimal cQuantity, String sUnit)
        {
            return gcGetProductPrice(oPortalInfo, lProductID, lVariantID, cQuantity, sUnit, false);
        }

        
        /// <summary>
        /// Returns the per-unit sales price for the resolved pricing customer. Order: optional
        /// cache hit, sales price calculation, division by PriceUnit, after-event override, then a
        /// cache insert. For products without VariantPrices the variant is set to 0 first. All
        /// variants of such a product therefore share one cache row and one price.
        /// </summary>
        public static Decimal gcGetProductPrice(PortalInfo oPortalInfo, Int32 lProductID, Int32 lVariantID, Decimal cQuantity, String sUnit, Boolean bIgnoreCache)
        {
            wfClientInfo oClientInfo = oPortalInfo.oClientInfo;
            // The customer comes from glGetTemplateCustomer. Representatives, logged-in and
            // anonymous visitors can therefore get different prices and separate cache rows.
            Int32 lCustomerID = glGetTemplateCustomer(oPortalInfo);
            Decimal cPrice;

            // Wenn nur 'Produkt ohne Varianten' gewählt ist
            if ((lVariantID > 0) && (DataMethods.glGetDBValue(oClientInfo, "VariantPrices", "tdProducts", "ProductID=" + lProductID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient) == 0))
                lVariantID = 0;

            
            // Cache lifetime in minutes, taken from the general property WebPortalPriceCacheTime.
            // bIgnoreCache forces 0, which turns off both the lookup and the insert below.
            Int32 lPriceCacheTime = DataTypeFunctions.glCInt(GeneralProperties.gsGetGeneralPropertyCache(oClientInfo, "WebPortalPriceCacheTime"));
            if (bIgnoreCache)
                lPriceCacheTime = 0;
            if (lPriceCacheTime > 0)
            {
                FastRecordset frs = new FastRecordset();
                DateTime dEntryDate = DataTypeFunctions.dtNull;
                DateTime dOldDate;

                // Cache rows are keyed on product, customer, variant, unit and quantity; the
                // cutoff is now minus the lifetime. Example: lifetime 10 at 12:00 gives cutoff
                // 11:50, so an entry from 11:55 is returned directly.
                String sWhere = "ProductID=" + lProductID + " AND CustomerID=" + lCustomerID + " AND VariantID=" + lVariantID + " AND Unit " + DataTools.gsStr2SqlClause(sUnit) + " AND Quantity=" + Extensions.gs2Sql(cQuantity);
                dOldDate = DateTime.Now.AddMinutes(-lPriceCacheTime);
                frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "EntryDate,Price", "tsTempWPCachePrice", sWhere, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (! frs.EOF)
                    dEntryDate = frs[0].dtValue;
                if (DataTypeFunctions.gbDate(dEntryDate))
                {
                    // An expired hit, e.g. an entry from 11:45 against cutoff 11:50, deletes every
                    // row older than the cutoff in the whole table, not only this key. The price
                    // is then recalculated.
                    if (dEntryDate < dOldDate)
                        DataMethods2.glDBDelete(oClientInfo, "tsTempWPCachePrice", "EntryDate<" + Extensions.gs2Sql(dOldDate, true));
                    else
                        return frs[1].cValue;
                }
            }

            // Core price from the sales pricing module, using customer, product, quantity, variant
            // and unit.
            cPrice = dorrador.TalsaLor.Sales.Prices.SalesPrices.gcGetProductPrice(oPortalInfo.oClientInfo, lCustomerID, lProductID, cQuantity, lVariantID, sUnit);

            // Turns a price quoted per PriceUnit into a price per single unit; PriceUnit 0 or 1
            // leaves it unchanged. Example: 25.00 with PriceUnit 100 gives 0.25.
            Decimal cProductPriceUnit = DataMethods.gcGetDBValue(oPortalInfo.oClientInfo, "PriceUnit", "tdProducts", "ProductID=" + lProductID, 0m, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (cProductPriceUnit != 0m & cProductPriceUnit != 1m)
                cPrice = cPrice / cProductPriceUnit;

            // Hooks may replace Price, and the replaced value is what gets cached and returned.
            var _with2 = new DynamicObject();
            _with2.set_Prop("PortalInfo", oPortalInfo);
            _with2.set_Prop("ProductID", lProductID);
            _with2.set_Prop("VariantID", lVariantID);
            _with2.set_Prop("Quantity", cQuantity);
            _with2.set_Prop("Price", cPrice);
            _with2.set_Prop("Unit", sUnit);
            SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "WebPortal", "GetProductPrice", "", _with2);
            cPrice = _with2.get_cProp("Price", 0m);

            // A fresh row with the current time is written for each calculated price. A failing
            // insert is swallowed, so the price is still returned.
            if (lPriceCacheTime > 0)
            {
                String sSQL = "INSERT INTO tsTempWPCachePrice(ProductID, CustomerID, VariantID, Unit, Quantity, Price, EntryDate) " + " VALUES(" + lProductID + "," + lCustomerID + ", " + lVariantID + ", " + Extensions.gs2Sql(sUnit) + ", " + Extensions.gs2Sql(cQuantity) + ", " + Extensions.gs2Sql(cPrice) + ", " + Extensions.gs2Sql(DateTime.Now, true) + ")";
                try
                {
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                }
                catch
                {
                }
            }
            return cPrice;
        }
        
        /// <summary>
        /// Overload that takes ProductID and VariantID from the web portal parameters.
        /// </summary>
        public static String gsGetProductScaleQuantities(PortalInfo oPortalInfo)
        {
            Int32 lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");
            Int32 lVariantID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "VariantID");
            String sScaleQuantities = gsGetProductScaleQuantities(oPortalInfo, lProductID, lVariantID);

            return sScaleQuantities;
        }

        
        /// <summary>
        /// Variant 0 is passed as -1 to the scaled price routine. Its "0" result is turned into an
        /// empty string, and any other string is returned unchanged.
        /// </summary>
        public static String gsGetProductScaleQuantities(PortalInfo oPortalInfo, Int32 lProductID, Int32 lVariantID)
        {
            Int32 lCustomerID = glGetTemplateCustomer(oPortalInfo);
            if (lVariantID == 0)
                lVariantID = -1;
            String sScaledPrice = dorrador.TalsaLor.Sales.Prices.SalesPrices.gsGetProductScaledPrice(oPortalInfo.oClientInfo, lCustomerID, lProductID, System.DateTime.Now, lVariantID);
            if (sScaledPrice == "0")
                return string.Empty;
            else
                return sScaledPrice;
        }

        
        /// <summary>
        /// Price of a product in one fixed price list for quantity 1, converted to a single unit. A
        /// price list of 0 or less returns 0 without raising the event. Nothing is cached here.
        /// </summary>
        public static Decimal gcGetProductPriceListPrice(PortalInfo oPortalInfo, Int32 lProductID, Int32 lVariantID, Int32 lPriceList)
        {
            if (lPriceList <= 0)
                return decimal.Zero;
            wfClientInfo oClientInfo = oPortalInfo.oClientInfo;
            Decimal cPrice;
            // The tax key from glGetTaxKey and the cart currency go into the price-list lookup.
            // The negation of gbNetPrices is passed as its tax flag. lTaxItemType, passed by
            // reference starting at 2, is not read afterwards.
            Int32 lTaxKey = glGetTaxKey(oPortalInfo, lProductID);
            Boolean bPriceWithTax = ShoppingCartFunctions.gbNetPrices(oPortalInfo);
            String sCurrUnit = ShoppingCartFunctions.gsGetCurrUnit(oPortalInfo);
            Int32 lTaxItemType = 2;
            cPrice = dorrador.TalsaLor.Sales.Prices.SalesPrices.gcGetPriceListProductPrice(oPortalInfo.oClientInfo, lProductID, 1, sCurrUnit, !bPriceWithTax, DateTime.Now, lTaxKey, ref lTaxItemType, string.Empty, lPriceList, 0, lVariantID);

            Decimal cProductPriceUnit = DataMethods.gcGetDBValue(oPortalInfo.oClientInfo, "PriceUnit", "tdProducts", "ProductID=" + lProductID, 0m, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (cProductPriceUnit != 0m & cProductPriceUnit != 1m)
                cPrice = cPrice / cProductPriceUnit;

            // Raises the same GetProductPrice event as gcGetProductPrice, with quantity 1, an
            // empty unit and FixPriceListID set, so hooks can tell the two callers apart.
            var _with3 = new DynamicObject();
            _with3.set_Prop("PortalInfo", oPortalInfo);
            _with3.set_Prop("ProductID", lProductID);
            _with3.set_Prop("VariantID", lVariantID);
            _with3.set_Prop("Quantity", 1);
            _with3.set_Prop("Price", cPrice);
            _with3.set_Prop("Unit", string.Empty);
            _with3.set_Prop("FixPriceListID", lPriceList);
            SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "WebPortal", "GetProductPrice", "", _with3);
            cPrice = _with3.get_cProp("Price", 0m);

            return cPrice;
        }

        
        /// <summary>
        /// Convenience overload with quantity 1.
        /// </summary>
        public static Decimal gcGetProductDiscount(PortalInfo oPortalInfo, Int32 lProductID, Int32 lVariantID)
        {
            return gcGetProductDiscount(oPortalInfo, lProductID, lVariantID, 1);
        }

        
        /// <summary>
        /// Convenience overload with an empty unit.
        /// </summary>
        public static Decimal gcGetProductDiscount(PortalInfo oPortalInfo, Int32 lProductID, Int32 lVariantID, Decimal cQuantity)
        {
            return gcGetProductDiscount(oPortalInfo, lProductID, lVariantID, cQuantity, "");
        }

        
        /// <summary>
        /// Returns the customer discount with the same cache scheme as gcGetProductPrice, but in
        /// tsTempWPCacheDiscount. Rows are keyed on product, customer, variant, unit and quantity,
        /// expired hits purge all older rows, and hook results are cached. Unlike the price, there
        /// is no bIgnoreCache switch and no VariantPrices adjustment of the variant.
        /// </summary>
        public static Decimal gcGetProductDiscount(PortalInfo oPortalInfo, Int32 lProductID, Int32 lVariantID, Decimal cQuantity, String sUnit)
        {
            wfClientInfo oClientInfo = oPortalInfo.oClientInfo;
            Int32 lCustomerID = glGetTemplateCustomer(oPortalInfo);
            // Receives a by-reference output of the discount routine that is not read afterwards.
            Boolean dummy = false;
            Boolean bGetsDiscount;
            Decimal cDiscount = default(Decimal);
            Int32 lPriceCacheTime = DataTypeFunctions.glCInt(GeneralProperties.gsGetGeneralPropertyCache(oClientInfo, "WebPortalPriceCacheTime"));

            if (lPriceCacheTime > 0)
            {
                FastRecordset frs;
                DateTime dEntryDate = DataTypeFunctions.dtNull;
                DateTime dOldDate;

                String sWhere = "ProductID=" + lProductID + " AND CustomerID=" + lCustomerID + " AND VariantID=" + lVariantID + " AND Unit " + DataTools.gsStr2SqlClause(sUnit) + " AND Quantity=" + Extensions.gs2Sql(cQuantity);
                dOldDate = DateTime.Now.AddMinutes(-lPriceCacheTime);
                frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "EntryDate,Discount", "tsTempWPCacheDiscount", sWhere, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (! frs.EOF)
                    dEntryDate = frs[0].dtValue;
                if (DataTypeFunctions.gbDate(dEntryDate))
                {
                    if (dEntryDate < dOldDate)
                        DataMethods2.glDBDelete(oClientInfo, "tsTempWPCacheDiscount", "EntryDate<" + Extensions.gs2Sql(dOldDate, true));
                    else
                        return frs[1].cValue;
                }
            }

            // Products without GetsDiscount skip the calculation and keep a discount of 0. That 0
            // is still offered to hooks and cached.
            bGetsDiscount = DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "GetsDiscount", "tdProducts", "ProductID=" + lProductID, false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (bGetsDiscount)
                cDiscount = dorrador.TalsaLor.Sales.Prices.SalesPrices.gcGetProductDiscount(oPortalInfo.oClientInfo, lCustomerID, lProductID, cQuantity, DateTime.Today, ref dummy, sUnit, lVariantID);

            var _with4 = new DynamicObject();
            _with4.set_Prop("PortalInfo", oPortalInfo);
            _with4.set_Prop("ProductID", lProductID);
            _with4.set_Prop("VariantID", lVariantID);
            _with4.set_Prop("Quantity", cQuantity);
            _with4.set_Prop("Discount", cDiscount);
            _with4.set_Prop("Unit", sUnit);
            SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "WebPortal", "GetProductDiscount", "", _with4);
            cDiscount = _with4.get_cProp("Discount", 0m);

            if (lPriceCacheTime > 0)
            {
                String sSQL = "INSERT INTO tsTempWPCacheDiscount(ProductID, CustomerID, VariantID, Unit, Quantity, Discount, EntryDate) " + " VALUES(" + lProductID + "," + lCustomerID + ", " + lVariantID + ", " + Extensions.gs2Sql(sUnit) + ", " + Extensions.gs2Sql(cQuantity) + ", " + Extensions.gs2Sql(cDiscount) + ", " + Extensions.gs2Sql(DateTime.Now, true) + ")";
                try
                {
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                }
                catch
                {
                }
            }
            return cDiscount;
        }

        
        /// <summary>
        /// First non-empty wins: language-specific web description, general web description,
        /// language-specific product name, then the product's Name1. The result is empty if all
        /// four are empty.
        /// </summary>
        public static String gsGetProductDesc(PortalInfo oPortalInfo, Int32 lProductID, Int32 lVariantID)
        {
            String sLanguage = oPortalInfo.sLanguage;
            String sDesc = "";
            wfClientInfo oClientInfo = oPortalInfo.oClientInfo;

            // sDesc starts empty, so this first lookup always runs.
            if (Extensions.bIsNullOrEmpty(sDesc))
                sDesc = DataMethods.gsGetDBValue(oClientInfo, "WebDescription", "tdWebShopProductDesc", "ProductID=" + lProductID + " AND Language=" + DataTools.gsStr2Sql(sLanguage), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (Extensions.bIsNullOrEmpty(sDesc))
                sDesc = DataMethods.gsGetDBValue(oClientInfo, "WebDescription", "tdWebShopProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (Extensions.bIsNullOrEmpty(sDesc))
                sDesc = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdProductDesc", "ProductID=" + lProductID + " AND Language=" + DataTools.gsStr2Sql(sLanguage), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (Extensions.bIsNullOrEmpty(sDesc))
                sDesc = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "Name1", "tdProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            return sDesc;
        }

        
        public static String gsGetProductUnit(PortalInfo oPortalInfo, Int32 lProductID)
        {
            // The field is an SQL expression, so the sales unit is returned, and the base unit
            // only when SalesUnit is NULL. The result is empty if the product is not found.
            String sDATA = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "ISNULL(SalesUnit,BaseUnit)", "tdProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return sDATA;
        }
        
        /// <summary>
        /// Finds the variant made of each dimension's default value; product 0 returns 0 and no
        /// matching variant returns -1. The filter joins "DimensionID-DefaultValueID" pairs with
        /// "_", e.g. dimension 3 default 12 and dimension 5 default 40 give "3-12_5-40". No sort
        /// order is requested for the rows.
        /// </summary>
        public static Int32 glGetDefaultVariantID(PortalInfo oPortalInfo, Int32 lProductID)
        {
            if (lProductID == 0)
                return 0;
            Int32 lVariantID = 0;
            FastRecordset rs = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "DimensionID, DefaultValueID", "tdProductDimensions", "DefaultValueID IS NOT NULL AND ProductID=" + lProductID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            String sFilter = string.Empty;
            while (!(rs.EOF))
            {
                if (!string.IsNullOrEmpty(sFilter))
                    sFilter += "_";
                sFilter += rs[0].sValue + "-" + rs[1].sValue;
                rs.MoveNext();
            }
            lVariantID = dorrador.TalsaLor.Stock.StockVariants.StockVariant.glGetVariantID(oPortalInfo.oClientInfo, lProductID, sFilter);

            if (!(lVariantID > 0))
                return -1;
            return lVariantID;
        }

        
        /// <summary>
        /// Convenience overload that honours the login.
        /// </summary>
        public static Int32 glGetTemplateCustomer(PortalInfo oPortalInfo)
        {
            return glGetTemplateCustomer(oPortalInfo, false);
        }

        
        /// <summary>
        /// Convenience overload without an address.
        /// </summary>
        public static Int32 glGetTemplateCustomer(PortalInfo oPortalInfo, Boolean bIgnoreLogin)
        {
            return glGetTemplateCustomer(oPortalInfo, bIgnoreLogin, 0);
        }

        
        /// <summary>
        /// Resolves the customer whose prices and tax settings apply, taking the first non-zero of:
        /// the order customer (representatives only), the price customer parameter, the logged-in
        /// customer unless bIgnoreLogin, the default customer of the price country, then of the
        /// price country group. Then come the shop's template customer, the division's template
        /// customer and two general properties. Returns 0 when all are empty.
        /// </summary>
        public static Int32 glGetTemplateCustomer(PortalInfo oPortalInfo, Boolean bIgnoreLogin, Int32 lAddressID)
        {
            Int32 lCustomerID = 0;
            if (oPortalInfo.oLogInInfo.lRepresentativeID > 0)
                lCustomerID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ShopOrderCustomer");
            if (lCustomerID == 0)
                lCustomerID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ShopPriceCustomer");
            if (lCustomerID == 0)
                if (oPortalInfo.oLogInInfo.bLoggedIn & !bIgnoreLogin)
                    lCustomerID = oPortalInfo.oLogInInfo.lCustomerID;

            if (lCustomerID == 0)
            {
                // The price country comes from ShopPriceCountry, else from the country of
                // lAddressID. When no address is passed and the login is not ignored, the login
                // address is used.
                String sPriceCountry = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "ShopPriceCountry");
                if (lAddressID == 0 && bIgnoreLogin == false && oPortalInfo.oLogInInfo.bLoggedIn)
                    lAddressID = oPortalInfo.oLogInInfo.lAddressID;

                if (string.IsNullOrEmpty(sPriceCountry) && lAddressID > 0)
                {
                    sPriceCountry = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "Country", "tdAddresses", "AddressID=" + lAddressID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                if (Extensions.bIsNotNullOrEmpty(sPriceCountry))
                    lCustomerID = DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "DefaultCustomer", "tdCountries", "CountryID=" + DataTools.gsStr2Sql(sPriceCountry), "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
            }

            if (lCustomerID == 0)
            {
                String sPriceCountryGroup = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "ShopPriceCountryGroup");
                if (Extensions.bIsNotNullOrEmpty(sPriceCountryGroup))
                    lCustomerID = DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "DefaultCustomer", "tdCountryGroups", "CountryGroupName=" + DataTools.gsStr2Sql(sPriceCountryGroup), "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
            }

            if (lCustomerID == 0)
            {
                Int32 lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);
                if (lShopID != 0)
                    lCustomerID = DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "TemplateCustomer", "tdWPShops", "ShopID=" + lShopID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
            }

            // The division template uses the division number from the client properties.
            if (lCustomerID == 0)
                lCustomerID = DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "DivisionTemplateCustomer", "tdDivisions", "DivisionID=" + oPortalInfo.oClientInfo.oClientProperties.lDivisionNr, "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
            if (lCustomerID == 0)
                lCustomerID = GeneralProperties.glGetGeneralPropertyCache(oPortalInfo.oClientInfo, "WebportalShop_TemplateCustomer");
            if (lCustomerID == 0)
                lCustomerID = GeneralProperties.glGetGeneralPropertyCache(oPortalInfo.oClientInfo, "Template_WebShopCustomer");

            return lCustomerID;
        }
        
        /// <summary>
        /// Tax key for a product, as seen by the current pricing customer and delivery country. It
        /// uses two session-cache layers and a final after-event.
        /// </summary>
        public static Int32 glGetTaxKey(PortalInfo oPortalInfo, Int32 lProductID)
        {
            Int32 lCustomerID = glGetTemplateCustomer(oPortalInfo);
            Int32 lTaxStatus;
            // The delivery country is kept in the session cache. When none is found, "EMPTY" is
            // stored so later calls skip the cart lookup too, and this method never refreshes a
            // stored value.
            var sDeliveryCountry = oPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "Tax", "DeliveryCountry");
            Int32 lDeliveryAddressID;
            String sTaxEUCountry;
            Int32 lProductTaxGroup;
            String sProductTaxGroup;
            Int32 lTaxKey;

            // Lookup path: the current shopping cart, its DeliveryAddressID, then that address's
            // Country.
            if (Extensions.bIsNullOrEmpty(sDeliveryCountry))
            {
                Int32 lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
                if (lShoppingCartID != 0)
                {
                    lDeliveryAddressID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "DeliveryAddressID", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lDeliveryAddressID != 0)
                        sDeliveryCountry = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "Country", "tdAddresses", "AddressID=" + lDeliveryAddressID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                if (Extensions.bIsNullOrEmpty(sDeliveryCountry))
                    sDeliveryCountry = "EMPTY";
                oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Tax", "DeliveryCountry", sDeliveryCountry);
            }

            sTaxEUCountry = "";
            // Without a delivery country the customer's own Taxation and TaxEUCountry are used.
            // Otherwise glGetCustomerDeliveryTax derives the status and fills sTaxEUCountry by
            // reference.
            if (sDeliveryCountry == "EMPTY")
            {
                lTaxStatus = DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "Taxation", "tdCustomers", "CustomerID=" + lCustomerID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
                sTaxEUCountry = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "TaxEUCountry", "tdCustomers", "CustomerID=" + lCustomerID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            else
            {
                lTaxStatus = Tax.glGetCustomerDeliveryTax(oPortalInfo.oClientInfo, lCustomerID, sDeliveryCountry, ref sTaxEUCountry);
            }

            // Second cache: the key for each tax group and EU country is stored as text under
            // "WebPortalTayKey". A miss calculates the key for today and stores it.
            lProductTaxGroup = Tax.glGetTaxGroup(oPortalInfo.oClientInfo, true, lProductID, lTaxStatus, sTaxEUCountry, -1);
            sProductTaxGroup = oPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortalTayKey", lProductTaxGroup.ToString(), sTaxEUCountry);

            if (Extensions.bIsNullOrEmpty(sProductTaxGroup))
            {
                lTaxKey = Tax.glGetTaxKey(oPortalInfo.oClientInfo, lProductTaxGroup, sTaxEUCountry, DateTime.Today);
                oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortalTayKey", lProductTaxGroup.ToString(), sTaxEUCountry, lTaxKey.ToString());
            }
            else
            {
                lTaxKey = DataTypeFunctions.glCInt(sProductTaxGroup);
            }

            // Hooks may change TaxKey on every call; the cached value is the one from before the
            // hook.
            var _with5 = new DynamicObject();
            _with5.set_Prop("PortalInfo", oPortalInfo);
            _with5.set_Prop("ProductID", lProductID);
            _with5.set_Prop("TaxKey", lTaxKey);
            SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "WebPortal", "GetProductTaxKey", "", _with5);
            lTaxKey = _with5.get_lProp("TaxKey", 0);

            return lTaxKey;
        }

        /// <summary>
        /// Overload that discards the no-stock flag.
        /// </summary>
        public static Boolean gbGetStockInfo(PortalInfo oPortalInfo, Int32 lProductID, Int32 lCalcType, ref Decimal cStock, ref Decimal cStockNotification, ref Int32 lProcurementTime)
        {
            Boolean dummy = false;
            return gbGetStockInfo(oPortalInfo, lProductID, lCalcType, ref cStock, ref cStockNotification, ref lProcurementTime, ref dummy);
        }

        
        /// <summary>
        /// Overload for variant 0.
        /// </summary>
        public static Boolean gbGetStockInfo(PortalInfo oPortalInfo, Int32 lProductID, Int32 lCalcType, ref Decimal cStock, ref Decimal cStockNotification, ref Int32 lProcurementTime, ref Boolean bNoStockProduct)
        {
            return gbGetStockInfo(oPortalInfo, lProductID, 0, lCalcType, ref cStock, ref cStockNotification, ref lProcurementTime, ref bNoStockProduct);
        }

        
        /// <summary>
        /// Fills the stock figures for a product and returns false only when the product is missing
        /// or a hook says so. StockNotification and ProcurementTime are set before any branching,
        /// so every later path has them. Non-stock product types set bNoStockProduct and leave
        /// cStock as passed.
        /// </summary>
        public static Boolean gbGetStockInfo(PortalInfo oPortalInfo, Int32 lProductID, Int32 lVariantID, Int32 lCalcType, ref Decimal cStock, ref Decimal cStockNotification, ref Int32 lProcurementTime, ref Boolean bNoStockProduct)
        {
            FastRecordset frs;
            wfClientInfo oClientInfo = oPortalInfo.oClientInfo;
            Int32 lDivisionNr = 0;
            // The shop's division limits stock only when WebportalShop_ProductStockDivision is set
            // and a shop is current. Otherwise division 0 is passed.
            Boolean bStockProductionDivision = GeneralProperties.gbGetGeneralProperty(oClientInfo, "WebportalShop_ProductStockDivision");
            Int32 iShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);
            Int32 lWarehouseID = DataMethods.glGetDBValueCache(oClientInfo, "WarehouseID", "tdWPShops", "ShopID=" + iShopID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Reads the notification level, procurement time and the product type's IsStock and
            // IsCombination flags. IsCombination is checked first.
            frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "p.StockNotification, p.ProcurementTime, pt.IsStock, pt.IsCombination", "tdProducts p INNER JOIN tdProductTypes pt ON p.ProductType=pt.ProductTypeID", "p.ProductID=" + lProductID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (frs.EOF)
                return false;

            if (bStockProductionDivision)
            {
                if (iShopID != 0)
                    lDivisionNr = DataMethods.glGetDBValueCache(oClientInfo, "DivisionNr", "tdWPShops", "ShopID=" + iShopID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            cStockNotification = frs[0].cValue;
            lProcurementTime = frs[1].lValue;
            if (frs[3].bValue)
                return gbGetCombinationsStock(oClientInfo, lProductID, lVariantID, lCalcType, ref cStock, lDivisionNr, lWarehouseID);
            else if (!(frs[2].bValue))
            {
                bNoStockProduct = true;
                return true;
            }

            var _with6 = new DynamicObject();
            _with6.set_Prop("ProductID", lProductID);
            _with6.set_Prop("VariantID", lVariantID);
            _with6.set_Prop("DivisionNr", lDivisionNr);
            _with6.set_Prop("CalcType", lCalcType);
            // Before-event: when a hook sets Return, its Stock and Result become the outcome and
            // the standard calculation is skipped.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WPShopProductFunctions", "GetStockInfo", "", _with6);
            if (_with6.get_bProp("Return", false))
            {
                cStock = _with6.get_cProp("Stock", decimal.Zero);
                return _with6.get_bProp("Result", false);
            }

            // A shop with its own warehouse uses warehouse stock. Otherwise calc type 0 takes the
            // product stock, and any other value takes the available stock at the current time.
            if (lWarehouseID > 0)
            {
                cStock = mcGetProductStockShopWarehouse(oClientInfo, lCalcType, lProductID, lVariantID, lWarehouseID);
            }
            else
            {
                // lCalcType = 0: VERKAUFEN | x=1: ECHTER BEDARF 
                if (lCalcType == 0)
                {
                    cStock = dorrador.TalsaLor.Stock.StockMain.StockProductInfo.gcGetProductStock(oClientInfo, lProductID, lVariantID, "", lDivisionNr);
                }
                else
                {
                    cStock = dorrador.TalsaLor.Stock.StockMain.StockProductInfo.gcGetProductAvailableStock(oClientInfo, lProductID, lVariantID, string.Empty, -1, 0, 0, lDivisionNr, DateTime.Now);
                }
            }
            return true;
        }

        /// <summary>
        /// Warehouse stock for one product. Calc type 1 subtracts positive planned quantities of
        /// sales order positions (PlanningType 0) in the same warehouse, and the result is clamped
        /// at 0, e.g. stock 10 with 12 planned gives 0. Any other calc type returns the plain
        /// warehouse stock.
        /// </summary>
        private static Decimal mcGetProductStockShopWarehouse(wfClientInfo oClientInfo, Int32 lCalcType, Int32 lProductID, Int32 lVariantID, Int32 lWarehouseID)
        {
            Decimal cStock = dorrador.TalsaLor.Stock.StockMain.StockProductInfo.gcGetWarehouseStock(oClientInfo, lProductID, lVariantID, lWarehouseID);

            if (lCalcType == 1)
            {
                cStock -= DataMethods.gcGetDBValue(oClientInfo, "SUM(PP.Quantity)",
                    "tdProductPlanning PP INNER JOIN tdSalesOrderPos OP ON OP.OrderPosID = PP.OrderPosID AND PP.PlanningType = 0",
                    "PP.ProductID=" + lProductID + " AND PP.VariantID=" + lVariantID + " AND OP.WarehouseID=" + lWarehouseID + " AND PP.Quantity > 0",
                    decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            if (cStock < 0) cStock = 0;
            return cStock;
        }

        
        /// <summary>
        /// Overload without a warehouse.
        /// </summary>
        public static Boolean gbGetCombinationsStock(wfClientInfo oClientInfo, Int32 lProductID, Int32 lVariantID, Int32 lCalcType, ref Decimal cStock, Int32 lDivisionNr)
        {
            return gbGetCombinationsStock(oClientInfo, lProductID, lVariantID, lCalcType, ref cStock, lDivisionNr, 0);
        }

        
        /// <summary>
        /// Sets cStock to how many complete combination units the components allow, taken as a
        /// minimum over the components in PosIndex order. Nested combinations recurse, and
        /// non-stock components are given 999999999. Components with BaseQuantity 0 or less are
        /// skipped. With no usable component, cStock keeps its incoming value. Always returns true.
        /// </summary>
        public static Boolean gbGetCombinationsStock(wfClientInfo oClientInfo, Int32 lProductID, Int32 lVariantID, Int32 lCalcType, ref Decimal cStock, Int32 lDivisionNr, Int32 lWarehouseID)
        {
            FastRecordset rsCombination;
            Decimal cCombinationStock;

            Boolean bFirstRun = true;

            rsCombination = DataMethods.gfrsGetFastRecordset(oClientInfo, "pc.SubProductID, pc.VariantID, pc.BaseQuantity, pt.IsStock, pt.IsCombination, p.BaseDecimals", "tdProductCombinations pc "
                + " INNER JOIN tdProducts p ON pc.SubProductID=p.ProductID "
                + " INNER JOIN tdProductTypes pt ON p.ProductType=pt.ProductTypeID ", "pc.MainProductID=" + lProductID, "", "pc.PosIndex", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Kombinationen werden auch verschachtelt ermittelt
            DynamicObject _with7 = new DynamicObject();
            // One event object is reused for all components. Hooks may replace SubVariantID per
            // component, and the value read back drives the stock lookup and any recursion.
            _with7.set_Prop("ProductID", lProductID);
            _with7.set_Prop("VariantID", lVariantID);
            while (! (rsCombination.EOF))
            {
                _with7.set_Prop("SubVariantID", rsCombination[1].lValue);
                _with7.set_Prop("SubProductID", rsCombination[0].lValue);
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WPShopProductFunctions", "gbGetCombinationsStock", string.Empty, _with7);
                Int32 lSubVariantID = _with7.get_lProp("SubVariantID", 0);
                // IsCombination is checked before IsStock, as in gbGetStockInfo.
                if (rsCombination[4].bValue)
                {
                    // Recursion starts from 0, so a nested combination without usable components
                    // counts as 0.
                    cCombinationStock = 0;
                    gbGetCombinationsStock(oClientInfo, rsCombination[0].lValue, lSubVariantID, lCalcType, ref cCombinationStock, lDivisionNr, lWarehouseID);
                }
                else if (rsCombination[3].bValue)
                {
                    if (lWarehouseID > 0)
                    {
                        cCombinationStock = mcGetProductStockShopWarehouse(oClientInfo, lCalcType, rsCombination[0].lValue, lSubVariantID, lWarehouseID);
                    }
                    else
                    {
                        if (lCalcType == 0)
                            cCombinationStock = dorrador.TalsaLor.Stock.StockMain.StockProductInfo.gcGetProductStock(oClientInfo, rsCombination[0].lValue, lSubVariantID, "", lDivisionNr);
                        else
                            cCombinationStock = dorrador.TalsaLor.Stock.StockMain.StockProductInfo.gcGetProductAvailableStock(oClientInfo, rsCombination[0].lValue, lSubVariantID, string.Empty, -1, 0, 0, lDivisionNr, DateTime.Now);
                    }
                }
                else
                    cCombinationStock = 999999999;

                // Example: component A with stock 10 and BaseQuantity 3 gives 3.33, rounded down
                // to 3 with 0 BaseDecimals. B with stock 7 and BaseQuantity 2 gives 3.5, rounded
                // down to 3. cStock becomes 3.
                if (rsCombination[2].cValue > 0)
                {
                    cCombinationStock = cCombinationStock / rsCombination[2].cValue;
                    cCombinationStock = DataTypeFunctions.gcRound(cCombinationStock, rsCombination[5].lValue, DataTypeFunctions.wfEnumRoundMode.wfRoundDown);

                    // The first usable component sets cStock outright, so the incoming value never
                    // takes part in the minimum.
                    if (bFirstRun)
                    {
                        cStock = cCombinationStock;
                        bFirstRun = false;
                    }
                    else
                    {
                        if (cCombinationStock < cStock)
                            cStock = cCombinationStock;
                    }
                }
                rsCombination.MoveNext();
            }

            return true;
        }
        
        /// <summary>
        /// Uses the method configured in WebportalShop_CalcCombinationsWeight.
        /// </summary>
        public static Decimal gcCalcCombinationsWeight(wfClientInfo oClientInfo, Int32 lProductID)
        {
            Int32 lCalcMethod = DataTypeFunctions.glCInt(GeneralProperties.gsGetGeneralPropertyCache(oClientInfo, "WebportalShop_CalcCombinationsWeight"));
            return gcCalcCombinationsWeight(oClientInfo, lProductID, lCalcMethod);
        }

        
        /// <summary>
        /// Sums BaseQuantity times each component's weight in kg. Own weight is the first non-zero
        /// of variant weight, variant net weight, product weight and product net weight, converted
        /// with WeightUnit. Method 0 and components of any ProductType other than 7 use own weight.
        /// For ProductType 7, method -1 uses the recursive weight, method 2 own plus recursive
        /// weight, and other methods 0. Example: BaseQuantity 2 at 0.5 kg adds 1.0.
        /// </summary>
        public static Decimal gcCalcCombinationsWeight(wfClientInfo oClientInfo, Int32 lProductID, Int32 lCalcMethod)
        {
            FastRecordset frsCombination;
            FastRecordset frsProduct;
            Decimal cWeight;
            Decimal cBaseQuantity;

            cWeight = default(Decimal);
            Decimal cCombinationWeight = default(Decimal);

            frsCombination = DataMethods.gfrsGetFastRecordset(oClientInfo, "SubProductID,BaseQuantity,VariantID", "tdProductCombinations", "MainProductID=" + lProductID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (! (frsCombination.EOF))
            {
                // Reset for each component, so a value from the previous component never carries
                // over.
                cCombinationWeight = 0;
                frsProduct = DataMethods.gfrsGetFastRecordset(oClientInfo, "ProductWeight,WeightUnit,ProductType,ProductNetWeight", "tdProducts", "ProductID=" + frsCombination[0].lValue, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                cBaseQuantity = frsCombination[1].cValue;

                if (lCalcMethod == 0 || frsProduct[2].lValue != 7)
                {
                    if (frsCombination[2].lValue > 0)
                    {
                        cCombinationWeight = DataMethods.gcGetDBValuePQ(oClientInfo, "VariantWeight", "tdProductVariants", "VariantID=@VariantID", new QueryParams("VariantID", frsCombination[2].lValue), decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (cCombinationWeight == 0)
                            cCombinationWeight = DataMethods.gcGetDBValuePQ(oClientInfo, "VariantNetWeight", "tdProductVariants", "VariantID=@VariantID", new QueryParams("VariantID", frsCombination[2].lValue), decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    }
                    if (cCombinationWeight == 0)
                        cCombinationWeight = frsProduct[0].cValue;

                    if (cCombinationWeight == 0)
                        cCombinationWeight = frsProduct[3].cValue;

                    // Converts to kg using the component product's WeightUnit, so all summed
                    // values share one unit.
                    cCombinationWeight = dorrador.TalsaLor.Base.ProductUnits.WeightUnits.gcConvertToKg(oClientInfo, cCombinationWeight, frsProduct[1].sValue);
                }
                else if (lCalcMethod == -1)
                    cCombinationWeight = gcCalcCombinationsWeight(oClientInfo, frsCombination[0].lValue, lCalcMethod);
                else if (lCalcMethod == 2)
                {
                    if (frsCombination[2].lValue > 0)
                    {
                        cCombinationWeight = DataMethods.gcGetDBValuePQ(oClientInfo, "VariantWeight", "tdProductVariants", "VariantID=@VariantID", new QueryParams("VariantID", frsCombination[2].lValue), decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (cCombinationWeight == 0)
                            cCombinationWeight = DataMethods.gcGetDBValuePQ(oClientInfo, "VariantNetWeight", "tdProductVariants", "VariantID=@VariantID", new QueryParams("VariantID", frsCombination[2].lValue), decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    }
                    if (cCombinationWeight == 0)
                        cCombinationWeight = frsProduct[0].cValue;

                    if (cCombinationWeight == 0)
                        cCombinationWeight = frsProduct[3].cValue;

                    cCombinationWeight = dorrador.TalsaLor.Base.ProductUnits.WeightUnits.gcConvertToKg(oClientInfo, cCombinationWeight, frsProduct[1].sValue);

                    cCombinationWeight += gcCalcCombinationsWeight(oClientInfo, frsCombination[0].lValue, lCalcMethod);
                }

                cWeight += cBaseQuantity * cCombinationWeight;
                frsCombination.MoveNext();
            }
            return cWeight;
        }


        #endregion

        
        /// <summary>
        /// True when the stock module reports the variant as active and tdProductVariants does not
        /// mark it HideInWebshop. The optional date defaults to the zero-tick DateTime,
        /// DateTime.MinValue, and is passed on unchanged.
        /// </summary>
        public static Boolean gbGetVariantStatus(PortalInfo oPortalInfo, Int32 lProductID, Int32 lVariantID, [Optional, DateTimeConstant(0)]
        DateTime dDate)
        {
            Boolean bStatus = dorrador.TalsaLor.Stock.StockVariants.StockVariant.gbGetVariantStatus(oPortalInfo.oClientInfo, lProductID, lVariantID, dDate);
            if (bStatus)
            {
                QueryParams qp = new QueryParams();
                qp.AddParam("ProductID", lProductID);
                qp.AddParam("VariantID", lVariantID);
                // The lookup's default is false, so the status is turned off only when
                // HideInWebshop reads as true.
                bStatus = !DataMethods.gbGetDBValuePQ(oPortalInfo.oClientInfo, "HideInWebshop", "tdProductVariants","ProductID=@ProductID AND VariantID=@VariantID",qp, false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            return bStatus;
        }
    }
}
