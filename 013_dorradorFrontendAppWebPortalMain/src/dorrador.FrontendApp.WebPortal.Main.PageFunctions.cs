/*
 * Resolves incoming portal URLs and page IDs into the page to render, then writes that page's
 * HTML. bDrawPage follows redirects through glGetRedirectPage and lets a before-event replace the
 * page ID. It then falls back to the portal's error or start pages, checks gbPagePermissions up
 * the parent chain and hands drawing to WPPage. gsGetPageCallName splits a request key into a page
 * call name and a trailing direct name, then tries that direct name in turn as a text, text group,
 * product, catalog, online-help topic and general record. Each hit is stored in the session cache
 * and client values and the page call is logged, while the returned string is only the call name
 * used with glGetPage.
 */
namespace dorrador.FrontendApp.WebPortal.Main
{
    using dorrador.FrontendApp.WebPortal.Base;
    using dorrador.Sys.Data;
    using static dorrador.Sys.Data.PublicEnums;
    using dorrador.Sys.Main;
    using dorrador.Sys.Tools;
    using dorrador.Sys.Xml;
    using System;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Summary description for PageFunctions.
    /// </summary>
    public class PageFunctions
    {
        /// <summary>
        /// Zeichnet die Seite
        /// </summary>
        /// <param name="lPageID"></param>
        /// <returns></returns>
        public static bool bDrawPage(PortalInfo oPortalInfo, int lPageID, FastString osHTML)
        {
           WPPage oPage = new WPPage();

            // Without a buffer nothing can be drawn, so false is returned before any lookup or
            // event runs.
            if(null == osHTML) return false;

            //Ermittlung und Behandlung von redirected Pages
            
            lPageID = glGetRedirectPage(oPortalInfo, lPageID);

            //Ermitteln ob die Page wirklich existiert. ist das nicht der Fall
            //wird eine Standard Seite gezeichnet oder die Seitenmarkierung auf 0 gesetzt
            
            var oDyn = new DynamicObject();
            // The page ID, portal and output buffer go to the before-event in a DynamicObject so
            // handlers can read the target and replace it. The ID is read back afterwards, and a
            // missing property yields 0, which sends the request down the not-found path.
            oDyn.set_Prop("PageID", lPageID);
            oDyn.set_Prop("PortalInfo", oPortalInfo);
            oDyn.set_Prop("osHTML", osHTML);
            SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "DrawPage", string.Empty, oDyn);
            lPageID = oDyn.get_lProp("PageID", 0);

            // A page ID of 0, whether from a redirect chain that gave up or from the event, is
            // tried first against the portal's ErrorPageNotFound setting and then against its
            // StartPage.
            if (0 == lPageID)
            {
                lPageID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ErrorPageNotFound", "tdWPPortals", "PortalID="+oPortalInfo.lPortalID, 0);
                if (0 == lPageID)
                    lPageID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "StartPage", "tdWPPortals", "PortalID="+oPortalInfo.lPortalID, 0);

                // When neither portal page is configured, a minimal HTML document with the
                // translated not-found message is written and true is returned, so callers treat
                // the request as drawn.
                if (0 == lPageID)
                {
                    osHTML.bAppend("<html>"+ StringFunctions.vbCrLf());
                    osHTML.bAppend("<head>"+ StringFunctions.vbCrLf());
                    osHTML.bAppend("</head>"+ StringFunctions.vbCrLf());
                    osHTML.bAppend("<body>"+ StringFunctions.vbCrLf());
                    osHTML.bAppend(Dictionary.gsTranslate(oPortalInfo.oClientInfo, "Die angegebene Seite wurde leider nicht gefunden", oPortalInfo.sLanguage));
                    osHTML.bAppend("</body>"+ StringFunctions.vbCrLf());
                    osHTML.bAppend("</html>"+ StringFunctions.vbCrLf());
                    return true;
                }
            }
            // Permissions are checked on whatever page survived the not-found handling, including
            // an error or start page substituted above. On failure the ErrorPagePermission page
            // replaces the ID without a second permission check; with none configured, an inline
            // message page is written instead.
            if (!gbPagePermissions(oPortalInfo, lPageID))
            {
                lPageID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ErrorPagePermission", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID, 0);
                if (0 == lPageID)
                {
                    osHTML.bAppend("<html>"+ StringFunctions.vbCrLf());
                    osHTML.bAppend("<head>"+ StringFunctions.vbCrLf());
                    osHTML.bAppend("</head>"+ StringFunctions.vbCrLf());
                    osHTML.bAppend("<body>"+ StringFunctions.vbCrLf());
                    osHTML.bAppend(Dictionary.gsTranslate(oPortalInfo.oClientInfo, "Sie haben keine Berechtigung für diese Seite", oPortalInfo.sLanguage));
                    osHTML.bAppend("</body>"+ StringFunctions.vbCrLf());
                    osHTML.bAppend("</html>"+ StringFunctions.vbCrLf());
                    return true;
                }
            }

            // Only now is the page loaded; a failed init returns false and skips both drawing and
            // history tracking.
            if (!oPage.bInit(oPortalInfo, lPageID))
                    return false;

            bool blnDrawPage = oPage.bDraw(osHTML);

            // Keeps a two-step history of visited pages as web portal params. Updating only when
            // the page changes keeps a reload from filling both slots with the same page: with
            // PrevPageID 5 and page 7 drawn, PrevPageID2 becomes 5 and PrevPageID becomes 7, and
            // drawing 7 again leaves both unchanged.
            var lPrevPageID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "PrevPageID");
            var lPrevPageID2 = Toolfunctions.glGetWebPortalParam(oPortalInfo, "PrevPageID2");
                
            if (lPrevPageID != lPageID)
            {                    
                Toolfunctions.gbSetWebPortalParam(oPortalInfo, "PrevPageID2", lPrevPageID);
                Toolfunctions.gbSetWebPortalParam(oPortalInfo, "PrevPageID", lPageID);
            }

            // History is updated whatever bDraw returned; only the draw result decides the return
            // value.
            return blnDrawPage;
        }

        /// <summary>
        /// Gibt den PageCallName zurück, wenn es nur diesen gibt
        /// </summary>
        /// <param name="oPortalInfo"></param>
        /// <param name="sKey"></param>
        /// <returns></returns>
        public static string gsGetPageCallName(PortalInfo oPortalInfo, string sKey)
        {
                        // Convenience overload for callers that only need the call name; the
                        // throwaway locals absorb the ref outputs.
                        bool  bPageAlreadyLogged = false;
            int lPageID = 0;
            string sLanguageID = "";

            return gsGetPageCallName(oPortalInfo, sKey, ref bPageAlreadyLogged, ref lPageID, ref sLanguageID);
        }

        public static string gsGetPageCallName(PortalInfo oPortalInfo, string sKey,ref bool bPageAlreadyLogged, ref int lPageID, ref string sLanguageID)
        {
            // Both direct-name flags start false here and are discarded after the call.
            bool bHasDirectname = false, 
                bDirectNameNotFound = false;
            
            return gsGetPageCallName(oPortalInfo, sKey, ref bPageAlreadyLogged, ref lPageID, ref sLanguageID, ref  bHasDirectname, ref  bDirectNameNotFound);
        }

       
        
        
        /// <summary>
        /// Gibt den PageCallName zurück
        /// </summary>
        /// <param name="oPortalInfo"></param>
        /// <param name="sKey"></param>
        /// <param name="bPageAlreadyLogged"></param>
        /// <param name="lPageID"></param>
        /// <param name="sLanguageID"></param>
        /// <returns></returns>
        public static string gsGetPageCallName(PortalInfo oPortalInfo, string sKey, ref bool bPageAlreadyLogged, ref int lPageID, ref string sLanguageID, ref bool bHasDirectname, ref bool bDirectNameNotFound)
        {
            // sOriginalKey keeps the full request path because the hierarchy, catalog and help
            // lookups below need every segment, while sKey is cut down to the call name.
            bool bFound = false;
            int l;
            string sDirectName = "";
            string sOriginalKey = sKey;

            // Empty input, or a key without any slash, yields an empty call name and leaves every
            // ref output untouched.
            if (string.IsNullOrEmpty(sKey)) return "";

            // InStr gives a 1-based position and 0 when absent, so Mid from l+1 keeps the text
            // after the slash and Left to l-1 keeps the text before it.
            l = StringFunctions.InStr(-1, sKey, "/", true);
            if (l == 0) return "";
            sKey = StringFunctions.Mid(sKey, l + 1);

            // A second slash splits off a direct name. When the leading slash of "/shop/boot.aspx"
            // is the one found first, sKey becomes "shop/boot.aspx", and this step then yields
            // sKey "shop" and sDirectName "boot.aspx". Only keys with such a direct name run the
            // lookups below.
            l = StringFunctions.InStr(-1, sKey, "/", true);
            if (l != 0)
            {
                sDirectName = StringFunctions.Mid(sKey, l + 1);
                sKey = StringFunctions.Left(sKey, l - 1);
                bFound = true;
                bHasDirectname = true;
            }

            //remove fileextension
            l = StringFunctions.InStr(-1, sKey, ".", true);
            // Cuts sKey at the found dot, so "shop.aspx" becomes "shop"; the direct name gets the
            // same treatment below.
            if (l != 0) sKey = StringFunctions.Left(sKey, l - 1);

            if (bFound)
            {
                int lTextID;
                int lProductID;
                int lCatalogID = 0;
              

                l = StringFunctions.InStr(-1, sDirectName, ".", true);
                if (l != 0) sDirectName = StringFunctions.Left(sDirectName, l - 1);

                // A direct name that still holds slashes keeps only its last segment, so deeper
                // paths resolve by their final part.
                if (sDirectName.Contains("/"))
                {
                    sDirectName = sDirectName.Substring(sDirectName.LastIndexOf('/') + 1);
                }

                //2. Parameter ist TextID
                lTextID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "TextID", "tdWPTextContents", "DirectCallName=" + DataTools.gsStr2Sql(sDirectName));

                // A matching text selects the page named by sKey, then lets the text-group
                // hierarchy of the full path override that page.
                if (0 != lTextID)
                {
                    lPageID = glGetPage(oPortalInfo, sKey, ref sLanguageID);

                    // Pagehirarchy
                    var lTempTextID = GetPageByTextGroupHirarchy(oPortalInfo, sOriginalKey, ref lPageID, sLanguageID);
                    
                    // wenn ein TextGroupName aus der Hirarchy gefunden wird, dann wird er gesetzt, null wird nicht gesetzt! 
                    if (!string.IsNullOrEmpty(lTempTextID))
                    {
                        oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "PageParams", "TextGroup", lTempTextID);

                        ClientValues.gbSetClientValue(oPortalInfo.oClientInfo, "WebPortalParams_TextGroup", lTempTextID);
                        
                    }

                    // The page ID is captured before the inactive check, so the call is still
                    // logged against the resolved page when an inactive text sends lPageID to the
                    // start page. An inactive text also leaves TextID unset in session and client
                    // values.
                    var lTextIDNew = lPageID;
                    if (DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "Inactive", "tdWPTexts", "TextID=" + lTextID, false))
                        lPageID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "StartPage", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID, 0);
                    else
                    {
                        oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "PageParams", "TextID", lTextID);
                        ClientValues.gbSetClientValue(oPortalInfo.oClientInfo, "WebPortalParams_TextID", lTextID);
                    }

                    // Only a positive page ID is logged, and logging sets bPageAlreadyLogged so
                    // the caller can skip its own logging.
                    if (lTextIDNew > 0)
                    {
                        LogFunctions.gbLogPageCall(oPortalInfo, lTextIDNew, lTextID);
                        bPageAlreadyLogged = true;
                    }
                }

                // Text groups are looked up independently of the text result, so both can match
                // and later matches overwrite lPageID.
                string sTextGroup = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "TextGroupName", "tdWPTextGroupDirectNames", "DirectCallName=" + sDirectName.gs2Sql(), "");

                if (!string.IsNullOrEmpty(sTextGroup))
                {
                    //is valid?

                    lPageID = glGetPage(oPortalInfo, sKey, ref sLanguageID);

                    //PageHirarchie
                    GetPageByTextGroupHirarchy(oPortalInfo, sOriginalKey, ref lPageID, sLanguageID);

                    var lPageID2 = lPageID;
                    // The group name from the direct-name table is stored here, replacing any
                    // group the hierarchy stored in the text branch. The hierarchy's return value
                    // is ignored in this branch; only its page ID counts.
                    oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "PageParams", "TextGroup", sTextGroup);
                    ClientValues.gbSetClientValue(oPortalInfo.oClientInfo, "WebPortalParams_TextGroup", sTextGroup);

                    if (lPageID2 > 0)
                    {
                        LogFunctions.gbLogPageCall(oPortalInfo, lPageID2);
                        bPageAlreadyLogged = true;
                    }
                }

                //3. wird auf ProductiniD geprüft   
                bool bCatalogIDSet = false;
                bool bDirectNameFromStandardDirectCall = false;

                // The product's own direct name is tried first and implies the portal's default
                // text language. The separate direct-name table comes next, and its row carries a
                // language that is used below when a fixed detail page is configured.
                lProductID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ProductID", "tdWebshopProducts", "DirectCallName=" + DataTools.gsStr2Sql(sDirectName));

                if (lProductID == 0)
                {
                    lProductID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ProductID", "tdWebshopProductDirectNames", "DirectCallName=" + DataTools.gsStr2Sql(sDirectName));

                    if (lProductID > 0)
                        bDirectNameFromStandardDirectCall = true;

                }
                else
                    sLanguageID = oPortalInfo.sDefaultTextLanguage;

                // A product ID missing from tdProducts, including 0 when nothing matched, is tried
                // in the invalid-direct-name table, whose redirect product replaces it when
                // positive.
                if (!(DataMethods.gbDBExists(oPortalInfo.oClientInfo, "ProductID", "tdProducts", "ProductID=" + lProductID)))
                {
                    int lRedirectProductID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "RedirectProductID", "tdWebShopProductInvalidDirectName", "InvalidDirectCallName=" + sDirectName.gs2Sql());
                    if (lRedirectProductID > 0)
                        lProductID = lRedirectProductID;
                }
                
                if (0 != lProductID)
                {
                    // With a fixed product detail page, the page comes from portal settings and
                    // not from sKey.
                    if (oPortalInfo.lFixedProductDetailPage > 0)
                    {
                        lPageID = oPortalInfo.lFixedProductDetailPage;
                        if (bDirectNameFromStandardDirectCall)
                            sLanguageID = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "LanguageID", "tdWebshopProductDirectNames", "DirectCallName=" + DataTools.gsStr2Sql(sDirectName));

                        int lSetCatalogID = 0;
                        //CatalogID
                        if (oPortalInfo.bSetCatalogID || oPortalInfo.bMultipleProductDetailPages)
                        {
                            // The catalog is taken from the second-to-last segment of the full
                            // path. "/shop/shoes/boot.aspx" splits into "", "shop", "shoes",
                            // "boot.aspx", so "shoes" is looked up in the catalog table and then
                            // in the catalog descriptions.
                            string[] sKeys = sOriginalKey.Split('/');

                            
                            if (sKeys.Length > 1)
                            {
                                string dn = sKeys[sKeys.Length - 2];

                                
                                lSetCatalogID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CatalogID", "tdProductCatalogs", "DirectCallName=" + DataTools.gsStr2Sql(dn));
                                if (lSetCatalogID == 0) 
                                    lSetCatalogID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CatalogID", "tdProductCatalogDesc", "DirectCallName=" + DataTools.gsStr2Sql(dn));


                                                 
                            }


                            // With several detail pages, a path without a known catalog falls back
                            // to the page named by sKey; with a catalog, the fixed page stays.
                            if (oPortalInfo.bMultipleProductDetailPages)
                            {
                                if (lSetCatalogID == 0)
                                    lPageID = glGetPage(oPortalInfo, sKey, ref sLanguageID);
                            }

                            if (oPortalInfo.bSetCatalogID)
                            {
                                // Storing the catalog here sets bCatalogIDSet, which stops the
                                // catalog step below from overriding it with a lookup on the
                                // direct name.
                                if(lSetCatalogID > 0)
                                {
                                    lCatalogID = lSetCatalogID;
                                    oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "PageParams", "CurrentCatalogID", lCatalogID);
                                    ClientValues.gbSetClientValue(oPortalInfo.oClientInfo, "WebPortalParams_CurrentCatalogID", lCatalogID);
                                    bCatalogIDSet = true;
                                }
                            }
                        }
                    }
                    else
                        lPageID = glGetPage(oPortalInfo, sKey, ref sLanguageID);

                    // The page is captured before the validity check, so an invalid product
                    // switches lPageID to the start page while logging still uses the page that
                    // was resolved.
                    var lPageID3 = lPageID;
                    if (gbIsProductValid(oPortalInfo, lProductID))
                    {
                        // With approvals enabled, the product ID is also kept under PageFunctions
                        // in the session cache, apart from the usual page parameter.
                        if (DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "UseApprovals", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID, false))
                            oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "PageFunctions", "DirectCallNameProductID", lProductID);

                        oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "PageParams", "ProductID", lProductID);
                        ClientValues.gbSetClientValue(oPortalInfo.oClientInfo, "WebPortalParams_ProductID", lProductID);
                    }
                    else
                        lPageID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "StartPage", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID, 0);

                    if (lPageID3 > 0)
                    {
                        LogFunctions.gbLogPageCall(oPortalInfo,lPageID3);
                        bPageAlreadyLogged = true;
                    }
                }

                //4. CatalogID
                if (!bCatalogIDSet)
                {
                    // The catalog lookup by direct name, tried in the catalog table and then the
                    // description table, applies only when the product branch stored no catalog. A
                    // hit replaces lPageID with the page named by sKey.
                    lCatalogID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CatalogID", "tdProductCatalogs", "DirectCallName=" + DataTools.gsStr2Sql(sDirectName));
                    if (lCatalogID == 0)
                        lCatalogID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CatalogID", "tdProductCatalogDesc", "DirectCallName=" + DataTools.gsStr2Sql(sDirectName));

                    if (0 != lCatalogID)
                    {
                        lPageID = glGetPage(oPortalInfo, sKey, ref sLanguageID);
                        int lPageID3 = lPageID;
                        oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "PageParams", "CurrentCatalogID", lCatalogID);
                        ClientValues.gbSetClientValue(oPortalInfo.oClientInfo, "WebPortalParams_CurrentCatalogID", lCatalogID);

                        if (lPageID3 > 0)
                        {
                            LogFunctions.gbLogPageCall(oPortalInfo,lPageID3);
                            bPageAlreadyLogged = true;
                        }

                    }
                }

                //5. Onlinehilfe?
                int lCrmEventTopicID = 0;
                // Online help is considered only when no text, product, catalog or text group
                // matched. The page named by sKey must exist and have LogValueID 8 for a help
                // topic to be looked up.
                if (!string.IsNullOrEmpty(sKey))
                    if (lTextID == 0 && lProductID == 0 && lCatalogID == 0 && string.IsNullOrEmpty(sTextGroup))
                    {
                            lPageID = glGetPage(oPortalInfo, sKey, ref sLanguageID);

                            if (lPageID > 0)
                            {
                                if (DataTypeFunctions.glCInt(Toolfunctions.gsGetPageSetting(oPortalInfo, lPageID, "LogValueID")) == 8)
                                    lCrmEventTopicID = mlGetHelpTopicID(oPortalInfo, sKey, sOriginalKey);

                            }


                    }

                int lRecordID = 0;
                int lEntityID = 0;
                // General direct names map to a record and an entity, and only the first row is
                // used. Only knowledge base records and CRM events are stored; other entity IDs
                // are read but not stored.
                Recordset oRst = DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "RecordID,EntityID", "tdWPGeneralDirectNames", "DirectCallName=" + DataTools.gsStr2Sql(sDirectName), "", "");
                if (!oRst.EOF)
                {
                    lRecordID = oRst[0].lValue;
                    lEntityID = oRst[1].lValue;

                    if (lEntityID == (int)wfEnumRecordEntityIDs.KBRecord)
                    {
                        oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "PageParams", "KnowledgebaseID", lRecordID);
                        ClientValues.gbSetClientValue(oPortalInfo.oClientInfo, "WebPortalParams_KnowledgebaseID", lRecordID);
                    }
                    else if (lEntityID == (int)wfEnumRecordEntityIDs.CRMEvent)
                    {
                        oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "PageParams", "CRMEventID", lRecordID);
                        ClientValues.gbSetClientValue(oPortalInfo.oClientInfo, "WebPortalParams_CRMEventID", lRecordID);
                    }
                    
                }

                // The before-event receives the direct name and portal, and handlers can set
                // DirectNameFound to keep an otherwise unknown name from being flagged.
                var oEvent = new DynamicObject();
                oEvent.set_Prop("Name", sDirectName);
                oEvent.set_Prop("PortalInfo", oPortalInfo);
                SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "GetPageCallName","",oEvent);

                    
                // The flag is raised only when every ID is zero or less and no text group matched.
                // Otherwise the value passed in is kept unless the event clears it.
                if (lCatalogID + lTextID + lProductID + lRecordID + lCrmEventTopicID <= 0 && sTextGroup == string.Empty)
                    bDirectNameNotFound = true;

                // Falls im Event true zurückgegeben wird, dass der DirectName exisitert, dann wird er als nicht "nicht gefunden" gewertet    
                if (oEvent.get_bProp("DirectNameFound", false))
                    bDirectNameNotFound = false;

                    
            }

            // The call name is returned with the slash prefix, direct name and extension removed,
            // whether or not any lookup matched. IDs that were found travel only through the ref
            // parameters and the stored values.
            return sKey;
        }


        /// <summary>
        /// Finds the online help topic for the current path in the cached help-tree XML stored as a
        /// general property. It returns 0 for empty inputs, no cache, unparsable XML or no matching
        /// node; on success the topic ID is also stored as a client value.
        /// </summary>
        private static int mlGetHelpTopicID(PortalInfo oPortalInfo, string sKey, string sOriginalKey)
        {
            if (string.IsNullOrEmpty(sKey) || string.IsNullOrEmpty(sOriginalKey)) return 0;

            int lTopicID;
            var sXml = GeneralProperties.gsGetGeneralPropertyMemo(oPortalInfo.oClientInfo, "WP_OnlineHelpTree_Cache", "");

            if (string.IsNullOrEmpty(sXml)) return 0;

            XmlDocument oXml = new XmlDocument();

            if (oXml.loadXML(sXml))
            {
                // The direct call name is the text after "/sKey/" in the full path, minus ".aspx".
                // For "/help/install.aspx" and sKey "help", the start is 0 + 4 + 2 = 6, which
                // gives "install".
                string sDirectCallName = sOriginalKey.Substring(sOriginalKey.IndexOf("/" + sKey + "/") + sKey.Length + 2).Replace(".aspx", string.Empty);
                // The node is matched by its DirectCallName child, and the text of its ID child is
                // converted to the topic ID.
                XmlNode oNode = oXml.selectSingleNode("//TreeViewNode[DirectCallName='" + sDirectCallName + "']");
                if (null != oNode)
                {
                    oNode = oNode.selectSingleNode("ID");
                    if (null != oNode)
                    {
                        lTopicID = DataTypeFunctions.glCInt(oNode.text);
                        ClientValues.gbSetClientValue(oPortalInfo.oClientInfo, "WebPortalParams_OnlineHelpTopicID", lTopicID);
                        return lTopicID;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Walks the full path's segments from last to first, looking each one up as a text group
        /// direct name in the client data source. The first group found is returned. Each match
        /// replaces lPageID with the page mapped to that group in this portal, including 0 when
        /// none is mapped, and the walk stops at the first positive page. sLanguageID is a value
        /// parameter, so the language read here stays local.
        /// </summary>
        private static string GetPageByTextGroupHirarchy(PortalInfo oPortalInfo, string sOriginalKey, ref int lPageID, string sLanguageID)
        {
            string sTextGroup = string.Empty;

            if (!string.IsNullOrEmpty(sOriginalKey))
            {
                // Surrounding slashes and ".aspx" are removed first, so "/shop/news.aspx" splits
                // into "shop" and "news", with "news" tried first.
                sOriginalKey = sOriginalKey.TrimStart('/').TrimEnd('/');
                sOriginalKey = sOriginalKey.Replace(".aspx", string.Empty);

                var keys = sOriginalKey.Split('/');
                if (keys.Length > 0)
                {
                    FastRecordset frs;
                    for (int i = keys.Length - 1; i >= 0; i += -1)
                    {
                        // Empty segments from doubled slashes are skipped.
                        if (string.IsNullOrEmpty(keys[i])) continue;

                        frs = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "TextGroupName,Language", "tdWPTextGroupDirectNames", "DirectCallName=" + keys[i].gs2Sql(), "", "", wfEnumDataSources.wfDataSourceClient);
                        if (!frs.EOF)
                        {
                            if (string.IsNullOrEmpty(sTextGroup))
                                sTextGroup = frs[0].sValue;

                            sLanguageID = frs[1].sValue;

                            lPageID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "PageID", "tdWPTextGroupWPPages", "TextGroupName=" + frs[0].sValue.gs2Sql() + " AND PortalID=" + oPortalInfo.lPortalID, 0);

                            if (lPageID > 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            return sTextGroup;
        }
        


        /// <summary>
        /// Prüft ob das Product für WebPortal gültig ist
        /// </summary>
        /// <param name="oPortalInfo"></param>
        /// <param name="lProductID"></param>
        /// <returns></returns>
        public static bool gbIsProductValid(PortalInfo oPortalInfo, int lProductID)
        {
            // The inactive flag is checked only when the AllowInActiveProductsInWebPortal general
            // property is off. In both cases the product must also have a row in the webshop
            // product table.
            if (!GeneralProperties.gbGetGeneralProperty(oPortalInfo.oClientInfo, "AllowInActiveProductsInWebPortal", false))
                if (DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "inactive", "tdProducts", "ProductID=" + lProductID, false))
                    return false;

            if( !DataMethods.gbDBExists(oPortalInfo.oClientInfo, "ProductID", "tdwebshopproducts", " ProductID = " + lProductID))
                    return false;

            return true;
        }

        /// <summary>
        /// Looks up the page named sCallName among the portal's pages. On a hit the page's language
        /// is written to sLanguage and the first row returned wins. With no row, 0 is returned and
        /// sLanguage keeps its value.
        /// </summary>
        public static int glGetPage(PortalInfo oPortalInfo, string sCallName, ref string sLanguage)
        {
            FastRecordset oFrs = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo,
                      "pn.PageID, pn.LanguageID",
                      "tdWPPageNames pn INNER JOIN tdWPPages p ON pn.PageID=p.PageID",
                      "pn.PageName=" + DataTools.gsStr2Sql(sCallName) + " AND p.PortalID=" + oPortalInfo.lPortalID);

            if (oFrs.EOF)
                return 0;

            sLanguage = oFrs[1].sValue;

            return oFrs[0].lValue;
        }
        /// <summary>
        /// Follows page redirects. A page whose ShowCondition fails goes straight to the portal
        /// start page without further redirects. Otherwise the target comes from the RedirectPage
        /// setting, or else from the first row of tdWPPageRedirects, in SortIndex order, whose
        /// condition passes. That target is then resolved the same way.
        /// </summary>
        public static int glGetRedirectPage(PortalInfo oPortalInfo, int lPageID, int lCounter = 0)
        {
            int lConditionID;
            FastRecordset oFrs;

            lConditionID = Toolfunctions.glGetPageSetting(oPortalInfo, lPageID, "ShowCondition");

            if (lConditionID != 0)
            {
                if (!Toolfunctions.gbCheckShowCondition(oPortalInfo, lConditionID, 0, lPageID)) 
                {
                    lPageID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "StartPage", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID);
                    return lPageID;
                }    
            }

            // lConditionID is reused from here on to hold a target page ID, not a condition.
            lConditionID = Toolfunctions.glGetPageSetting(oPortalInfo, lPageID, "RedirectPage");
            if (lConditionID == 0)
            {
                oFrs = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "ConditionID,TargetPageID", "tdWPPageRedirects", "PageID=" + lPageID, "", "SortIndex,ConditionID");

                while (!oFrs.EOF)
                {

                    if (Toolfunctions.gbCheckShowCondition(oPortalInfo, oFrs[0].lValue, 0, lPageID))
                    {
                        lConditionID = oFrs[1].lValue;
                        break;
                    }

                    oFrs.MoveNext();
                }
            }

            if (lConditionID == 0)
                return lPageID;
            else
            {
                // Each hop raises lCounter. The 101st hop logs the page and returns 0, which
                // bDrawPage treats as page not found, so redirect loops end.
                lCounter = lCounter + 1;
                if (lCounter > 100)
                {
                    oPortalInfo.oClientInfo.LogSysEvent("Recursive Redirect Portal Page:" + lConditionID);
                    return 0;
                }
                return glGetRedirectPage(oPortalInfo, lConditionID, lCounter);
            }
        }

        /// <summary>
        /// Checks the page and then each parent through the ParentPage setting, and every page in
        /// the chain must pass. A page passes when rights checking is off or the rights check
        /// succeeds. It fails when the user logged in by system hash and that page doesn't allow
        /// portal URL login. The chain stops at a page with no parent, or returns false past a
        /// depth of 100.
        /// </summary>
        public static bool gbPagePermissions(PortalInfo oPortalInfo, int lPageID, int lCounter = 0)
        {
            bool bCheckRights = Toolfunctions.gbGetPageSetting(oPortalInfo, lPageID, "CheckRights");
            bool bHasRights;
            bool bAllowPortalURLLogin = Toolfunctions.gbGetPageSetting(oPortalInfo, lPageID, "AllowPortalURLLogin");
            int lParentPageID = Toolfunctions.glGetPageSetting(oPortalInfo, lPageID, "ParentPage");

            if(bCheckRights)
                bHasRights = Toolfunctions.gbCheckRights(oPortalInfo, lPageID, wfEnumRecordEntityIDs.wfPage);
            else
                bHasRights = true; //Rechteprüfung ist deaktiviert 

            //Hat der Benutzer keine Rechte auf diese Seite?
            if (!bHasRights) return false;
            
            //Ist der Benutzer normal angemeldet und versucht sich über die URL anzumelden?
            if (oPortalInfo.oLogInInfo.bLoggedIn && oPortalInfo.oLogInInfo.bLoggedInBySysHash && !bAllowPortalURLLogin) return false;

            if (lParentPageID == 0) 
                return true;
            else
            {
                if (lCounter > 100) return false; //Rekursionsentprrung
                lCounter = lCounter + 1;
                return gbPagePermissions(oPortalInfo, lParentPageID, lCounter);
            }

        }
    }
}
