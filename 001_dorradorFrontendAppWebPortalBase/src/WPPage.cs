/*
 * Renders one portal page as a complete HTML document, or as only its elements when the page row
 * asks for that. bDraw reads the page row through mbReadParams and checks rights. It then writes
 * the doctype, html tag, head and body, filling the head through bDrawHeaderFixed, the
 * DrawPageHeader events, bDrawHeaderVar, bDrawCannonicalTag and bDrawDefaultPortalHeader in that
 * order, before bDrawElements fills the body. Layout inheritance works by creating a WPPage for
 * the parent page, linking it back through moChildPage and bInheritMode, and letting it draw its
 * own includes and elements around the child's output. Title, meta-tag and canonical placeholders
 * are filled from database lookups keyed by web portal parameters such as ProductID,
 * CurrentCatalogID and TextID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data.SqlClient;

using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Document;
using PublicEnums = dorrador.Sys.Data.PublicEnums;


namespace dorrador.FrontendApp.WebPortal.Base
{
    /// <summary>
    /// Holds the state of one page for a single draw. Instances are also created internally for
    /// parent pages, which get moChildPage, bInheritMode and lCurrentPageID set before they draw.
    /// The drawing steps are virtual, so a derived page can replace one step while bDraw keeps the
    /// order of all of them.
    /// </summary>
    public class WPPage
    {

        /// <summary>
        /// Portal and request context shared with every element and parent page created during the
        /// draw. It must be set by bInit before any other member is used, since nearly every method
        /// dereferences it.
        /// </summary>
        internal PortalInfo moPortalInfo;
        /// <summary>
        /// Database ID of the page whose row, texts and elements this instance reads. On a parent
        /// instance this is the parent's own ID, while lCurrentPageID keeps the ID of the page that
        /// was requested.
        /// </summary>
        internal Int32 mlPageID;

        /// <summary>
        /// Parent page taken from the page row, 0 when there is none. A parent is only drawn when
        /// mbInherits is also set.
        /// </summary>
        internal Int32 mlParentPageID;

        /// <summary>
        /// Gibt die angefragte PageID an, Wird von Unterseite auf die Parentseite vererbt. Da der CurrentPage-Parameter für die IntegratedForms verwendet wird, sollte der Parameter nur linsinnig gesetzt werden.
        /// </summary>
        internal Int32 mlCurrentPageID;

        /// <summary>
        /// Page-level CSS text that bDrawHeaderVar wraps in a style block after the page's
        /// StyleInclude links.
        /// </summary>
        internal string msStyleText;

        /// <summary>
        /// InheritsLayout flag from the page row. Together with a non-zero mlParentPageID it makes
        /// bDrawHeaderVar and bDrawElements delegate to a parent page.
        /// </summary>
        internal Boolean mbInherits;

        /// <summary>
        /// Container number handed to the parent page as lChildContainer when the parent draws
        /// around this page's HTML.
        /// </summary>
        internal Int32 mlInheritContainer;

        /// <summary>
        /// While this is false, gbCheckUserRights grants access without asking Toolfunctions. It
        /// stays false until mbReadParams has run, so any rights check must come after the
        /// parameters are read.
        /// </summary>
        internal Boolean mbCheckRights;

        /// <summary>
        /// HTML already produced by the child page's elements. It is set only on a parent instance,
        /// by the child's bDrawElements, just before the parent draws.
        /// </summary>
        internal FastString mosChildPageHTML;

        /// <summary>
        /// Container number the child asked for; it is set together with mosChildPageHTML on a
        /// parent instance.
        /// </summary>
        internal Int32 mlChildContainer;

        /// <summary>
        /// Filled only on the cached branch of mbReadParams; the database branch does not read a
        /// LogValueID column and leaves this field as it was.
        /// </summary>
        internal Int32 mlLogValueID;

        /// <summary>
        /// True on parent instances created for inheritance. It makes bDrawElements look up
        /// overriding elements down the child chain through glGetInheritElement.
        /// </summary>
        internal Boolean mbInheritMode;

        /// <summary>
        /// Passed inverted as the first argument of Toolfunctions.gsGetCSSPath and gsGetImagePath,
        /// so it switches how the CSS path and the include base path are built.
        /// </summary>
        internal Boolean mbExternalMode;

        /// <summary>
        /// When set, bDraw skips the document frame entirely and writes only a rights message or
        /// the elements.
        /// </summary>
        internal Boolean mbDrawOnlyElements;

        internal Boolean mbTextGroupASPageName;

        internal Boolean mbUseParentPageDirectName;

        /// <summary>
        /// Guards the database branch of mbReadParams, so the page row is queried at most once per
        /// instance. The cached branch also sets it, but that branch runs on every call regardless.
        /// </summary>
        internal Boolean mbParamsRead = false;

        /// <summary>
        /// Back link from a parent instance to the page that created it. It is null on the
        /// requested page, which ends the recursion in glGetInheritElement.
        /// </summary>
        internal WPPage moChildPage;

        /// <summary>
        /// Filled by mbReadParams from either the page row or the page parameter cache; code
        /// outside the assembly can only read it.
        /// </summary>
        public Boolean bAllowPortalURLLogin { get; internal set; }

        /// <summary>
        /// Gibt an, ob der DiretCallName einer Seite als Textgrupper für einen WPText-Element gilt, dass keine Textgroup-Element haben muss.
        /// </summary>
        public Boolean bTextGroupASPageName
        {
            get { return mbTextGroupASPageName; }
            set { mbTextGroupASPageName = value; }
        }
        /// <summary>
        /// Mit der LogValueID wird der Wert des Logs angegeben der beim Aufruf von ASPWPLogSetValue gesetzt wird. Läuft ein Eintrag zwei mal anwird er nur einmal gespeichert.
        /// </summary>
        public Int32 lLogValueID
        {
            get { return mlLogValueID; }
            set { mlLogValueID = value; }
        }

        public FastString osChildPageHTML
        {
            get { return mosChildPageHTML; }
            set { mosChildPageHTML = value; }
        }

        public Int32 lChildContainer
        {
            get { return mlChildContainer; }
            set { mlChildContainer = value; }
        }

        /// <summary>
        /// Changing the ID after the first read does not reload the row on the database branch of
        /// mbReadParams, because mbParamsRead is already set.
        /// </summary>
        public Int32 lPageID
        {
            get { return mlPageID; }
            set { mlPageID = value; }
        }

        /// <summary>
        /// Zero means not set. bDrawElements replaces 0 with mlPageID, and each parent receives the
        /// child's value, so along a chain of inherited pages it keeps the ID of the page
        /// originally requested.
        /// </summary>
        public Int32 lCurrentPageID
        {
            get { return mlCurrentPageID; }
            set { mlCurrentPageID = value; }
        }

        /// <summary>
        /// Legt fest, ob die Seite im Vererbungsmodus ist. Dadurch sind bestimmte Eigenschaften gesperrt.
        /// </summary>
        public Boolean bInheritMode
        {
            // Within this class only bDrawElements reads this flag. bDrawHeaderVar and
            // bDrawElements set it to true on every parent instance they create.
            get { return mbInheritMode; }
            set { mbInheritMode = value; }
        }

        public Boolean bExternalMode
        {
            get { return mbExternalMode;  }
            set { mbExternalMode = value;  }

        }


        /// <summary>
        /// Hier wird die Seite gezeichnet.
        /// </summary>
        /// <param name="FastString osHTML"></param>
        public virtual Boolean bDraw(FastString osHTML)
        {
            // Returns false without writing anything when the page row does not exist. The
            // DrawOnlyElements branch below sits outside the try block, so an exception raised
            // there is not caught by the handler at the end of this method.
            if (!mbReadParams()) return false;

            // Element-only output has no doctype, head or body. It still needs its own rights
            // check, because none of the code after this branch runs.
            if (mbDrawOnlyElements)
            {
                if (!gbCheckUserRights())
                {
                    osHTML.bAppend(Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Sie haben keine Berechtigung für diese Seite", moPortalInfo.sLanguage));
                    
                    return false;
                }

              
                //Hier noch Hauptelemente des eigenen Objektes zeichnen
                bDrawElements(osHTML);
                return true;

            }


            try
            {
                // DocType is read on every draw and stored on PortalInfo, where the html tag code
                // below and bDrawHeaderFixed read it. The codes recognized are x1, 4s, 4t and 5.
                moPortalInfo.sDocType = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "DocType", "tdWPPortals", "PortalID=" + moPortalInfo.lPortalID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // Only the x1 code switches PortalInfo into XHTML output.
                if (moPortalInfo.sDocType == "x1")
                {
                    moPortalInfo.bXHTML = true;
                }

                switch (moPortalInfo.sDocType)
                {
                    case "4s":
                        osHTML.bAppend("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01//EN\" \"http://www.w3.org/TR/html4/strict.dtd\">" + StringFunctions.vbCrLf());
                        break;
                    case "4t":
                        osHTML.bAppend("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\" \"http://www.w3.org/TR/html4/loose.dtd\">" + StringFunctions.vbCrLf());
                        break;
                    case "5":
                        osHTML.bAppend("<!DOCTYPE html>" + StringFunctions.vbCrLf());
                        break;
                    case "x1":
                        osHTML.bAppend("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">" + StringFunctions.vbCrLf());
                        break;
                    // Any other code, including an empty one, writes no doctype line at all.
                    default:

                        break;
                }

                // A non-empty LabelTag overrides the value on PortalInfo; an empty one leaves
                // whatever was already set.
                string sLabelTag = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "LabelTag", "tdWPPortals", "PortalID=" + moPortalInfo.lPortalID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (sLabelTag.bIsNotNullOrEmpty()) moPortalInfo.sLabelTag = sLabelTag;


                // Rights are checked after the doctype has been written, so the refusal still
                // starts with that doctype line, followed by a minimal html document carrying the
                // translated message.
                if (!gbCheckUserRights())
                {
                    osHTML.bAppend("<html>" + StringFunctions.vbCrLf());
                    osHTML.bAppend("<head>" + StringFunctions.vbCrLf());
                    osHTML.bAppend("</head>" + StringFunctions.vbCrLf());
                    osHTML.bAppend("<body>" + StringFunctions.vbCrLf());
                    osHTML.bAppend(Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Sie haben keine Berechtigung für diese Seite", moPortalInfo.sLanguage));
                    osHTML.bAppend("</body>" + StringFunctions.vbCrLf());
                    osHTML.bAppend("</html>" + StringFunctions.vbCrLf());
                    return false;
                }


                // The three columns are read by index below: 0 is HTMLTagAdd, 1 is
                // AddLanguageMetaTag and 2 is HTMLPreHeaderText. Reordering the field list would
                // change their meaning.
                FastRecordset orsPortal = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "HTMLTagAdd,AddLanguageMetaTag,HTMLPreHeaderText", "tdWPPortals", "PortalID=" + moPortalInfo.lPortalID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // When there is no portal row, a minimal error document naming the PortalID is
                // written and the draw stops with false.
                if (orsPortal.EOF)
                {
                    osHTML.bAppend("<html>" + StringFunctions.vbCrLf());
                    osHTML.bAppend("<head>" + StringFunctions.vbCrLf());
                    osHTML.bAppend("</head>" + StringFunctions.vbCrLf());
                    osHTML.bAppend("<body>" + StringFunctions.vbCrLf());
                    osHTML.bAppend(Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Fehler beim Laden der Portalparameter für diese Seite", moPortalInfo.sLanguage) + " PortalID:" + moPortalInfo.lPortalID.ToString());
                    osHTML.bAppend("</body>" + StringFunctions.vbCrLf());
                    osHTML.bAppend("</html>" + StringFunctions.vbCrLf());
                    return false;

                }

                // Builds a Content-Security-Policy frame-ancestors list from 'self', the web root,
                // and then every AncestorURL row of the portal, each followed by a space. With web
                // root W and rows A and B, the header value is frame-ancestors 'self' W A B
                // followed by a trailing space.
                if (moPortalInfo.bUseFrameAncestors)
                {
                    string AncesetorURLs = "'self' " + SysOptions.get_sWebRootName(moPortalInfo.oClientInfo.bSSLRequest, moPortalInfo.oClientInfo.sAppName) + " ";
                    List<DynamicObject> oURLList = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "AncestorURL", "tdWPPortalFrameAncestor", "PortalID=" + moPortalInfo.lPortalID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient).goDynObjectList();
                    foreach (DynamicObject oURL in oURLList)
                    {
                        AncesetorURLs += oURL.get_sProp("AncestorURL", "") + " ";
                    }

                    moPortalInfo.oResponse.Headers.Add("Content-Security-Policy", "frame-ancestors " + AncesetorURLs);
                }
                

                // The opening html tag is written in pieces, so that the lang attribute and the
                // portal's HTMLTagAdd text can be inserted before the closing bracket.
                osHTML.bAppend("<html");

                // A lang attribute is added only for doctype 5 with AddLanguageMetaTag set;
                // bDrawHeaderFixed covers the other doctypes with a Content-Language meta tag
                // instead. With language alpha-2 de and IntraCountry AT for the host country, the
                // result is lang="de-AT". Without a host country it is just de, and the country ID
                // itself is passed as the lookup's default.
                if (orsPortal[1].bValue && moPortalInfo.sDocType == "5")
                {
                    string sLang = Toolfunctions.gsGetPortalLanguageAlpha2(moPortalInfo);
                    if (!String.IsNullOrWhiteSpace(moPortalInfo.sHostCountryID))
                    {
                        sLang += "-" + DataMethods.gsGetDBValueCache(moPortalInfo.oClientInfo, "IntraCountry", "tdCountries", "CountryID=" + moPortalInfo.sHostCountryID.gs2Sql(), moPortalInfo.sHostCountryID, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    }
                    osHTML.bAppend(" lang=\"" + sLang + "\" ");
                }

                if (!String.IsNullOrWhiteSpace(orsPortal[0].sValue))
                {
                    osHTML.bAppend(" " + orsPortal[0].sValue + " ");
                }

                osHTML.bAppend(">");
                osHTML.bAppend(StringFunctions.vbCrLf());

                // HTMLPreHeaderText goes between the html tag and head, after its WP parameter
                // placeholders have been replaced.
                string PreHTMLText = orsPortal[2].sValue;

                if (PreHTMLText.bIsNotNullOrEmpty())
                {
                    PreHTMLText = Toolfunctions.gsReplaceWPParams(moPortalInfo, PreHTMLText);
                    osHTML.bAppend(PreHTMLText);
                }

                osHTML.bAppend("<head>" + StringFunctions.vbCrLf());

                // The order inside head matters. It runs: fixed header (charset, meta tags, title,
                // CSS), the DrawPageHeader before-event, page-specific includes, canonical link,
                // portal-wide includes and header text, the include marker, the page's own
                // HTMLHeaderText, optional leave logging, and the after-event.
                bDrawHeaderFixed(osHTML);

                // The event object carries PortalInfo, both page IDs and the osHTML buffer being
                // written. The same object is passed to the DrawPageHeader before and after events
                // and to the DrawPageBody after event.
                DynamicObject poDynObject = new DynamicObject();
                poDynObject.set_Prop("PortalInfo", moPortalInfo);
                poDynObject.set_Prop("PageID", mlPageID);
                poDynObject.set_Prop("ParentPageID", mlParentPageID);
                poDynObject.set_Prop("osHTML", osHTML);
                SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "WebPortal", "DrawPageHeader", mlPageID.ToString(), poDynObject);

                bDrawHeaderVar(osHTML);

                bDrawCannonicalTag(osHTML);

                bDrawDefaultPortalHeader(osHTML);
                
                // This marker is replaced only after </html> has been written. The header include
                // list is therefore computed once every drawing step has run, including
                // gbAddHeaderScriptInclude calls made while drawing the head and body.
                osHTML.bAppend("$WPPortalHeaderIncludes$");

                
                // The page-level HTMLHeaderText is written after the portal-wide HTMLHeaderText
                // from bDrawDefaultPortalHeader, so page text comes later in the head and can
                // follow portal text.
                string HTMLHeadText = Toolfunctions.gsGetPageSetting(moPortalInfo, mlPageID, "HTMLHeaderText");
                

                HTMLHeadText = Toolfunctions.gsReplaceWPParams(moPortalInfo, HTMLHeadText);
                osHTML.bAppend(HTMLHeadText);

                // Leave logging needs both an active log ID and the portal option; its inline
                // script ends up inside head.
                if (moPortalInfo.lLogID > 0 && moPortalInfo.bUsePageLeaveLogging)
                {
                    bAppendPageUnloadEvent(ref osHTML)   ;
                }



                SysEvents.gbRaiseAfterEventObject(moPortalInfo.oClientInfo, "WebPortal", "DrawPageHeader", mlPageID.ToString(), poDynObject);


                osHTML.bAppend("</head>" + StringFunctions.vbCrLf());


                // A stored BodyTag text is written as the complete opening body tag, in place of
                // the plain <body>.
                string sTemp = Toolfunctions.gsGetPageText(moPortalInfo, mlPageID, "BodyTag", false);
                if (sTemp.bIsNotNullOrEmpty())
                {
                    osHTML.bAppend(sTemp + StringFunctions.vbCrLf());
                }
                else
                {
                    osHTML.bAppend("<body>" + StringFunctions.vbCrLf());
                }

                // Portal scripts with IncludePosition 1 come right after the body tag, and those
                // with 2 come after the elements. Position 0 is written into the head by
                // bDrawDefaultPortalHeader.
                mbAddPortalScripts(1, ref osHTML);

                //Hier noch Hauptelemente des eigenen Objektes zeichnen
                bDrawElements(osHTML);


                mbAddPortalScripts(2, ref osHTML);

                // Body-end includes are added only when non-empty, and before the DrawPageBody
                // after-event and the closing tags.
                string WPPortalBodyEndIncludes = Toolfunctions.gsWPPortalBodyEndIncludes(moPortalInfo);
                if (!string.IsNullOrEmpty(WPPortalBodyEndIncludes)) osHTML.bAppend(WPPortalBodyEndIncludes);

                SysEvents.gbRaiseAfterEventObject(moPortalInfo.oClientInfo, "WebPortal", "DrawPageBody", mlPageID.ToString(), poDynObject);

                osHTML.bAppend("</body>" + StringFunctions.vbCrLf());
                osHTML.bAppend("</html>" + StringFunctions.vbCrLf());

                string WPPortalHeaderIncludes = Toolfunctions.gsWPPortalHeaderIncludes(moPortalInfo);
                // The include text replaces the marker written in head; if the text is empty, the
                // marker simply disappears.
                osHTML.bReplace("$WPPortalHeaderIncludes$", WPPortalHeaderIncludes);

                // If the finished HTML contains wf_portal_link_infos=, the whole buffer is cleared
                // and refilled with the text returned by Links.msReplacePortalLinks. This runs
                // after the include marker is replaced, so the included text goes through it as
                // well.
                string orgHTML = osHTML.sString;

                if (orgHTML.Contains("wf_portal_link_infos="))
                {
                    osHTML.bClear();
                    osHTML.bAppend(Links.msReplacePortalLinks(moPortalInfo, orgHTML, 0));
                }


                // The shop catalog check runs only when a shop is set and a start page or
                // not-found page exists. It runs after the page HTML is complete, so any redirect
                // is issued while the drawn HTML is still in osHTML.
                int lShopID;
                lShopID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "Shop_CurrentShopID");
                if (lShopID != 0 && (moPortalInfo.lStartPageID > 0 || moPortalInfo.lErrorPageNotFoundID > 0))
                {
                    FastRecordset orsShopCatalog;
                    orsShopCatalog = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "StartCatalog,RedirectPageType", "tdWPShops", "ShopID=" + lShopID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // The check needs a shop row whose StartCatalog and RedirectPageType are both
                    // above 0.
                    if (!orsShopCatalog.EOF && orsShopCatalog[0].lValue > 0 && orsShopCatalog[1].lValue > 0)
                    {
                        // This stays false unless one of the checks below fails, so a request
                        // without ProductID and without CurrentCatalogID is never redirected.
                        Boolean bInvalidCatalog = false;

                        int lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                        int lCurrentCatalogID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
                        //Prüfung Produkt und Katalog
                        if (lProductID > 0 || lCurrentCatalogID > 0)
                        {
                            // Product check: the product must sit in some catalog whose
                            // CatalogTree starts with the start catalog's CatalogTree. With start
                            // tree T, a catalog whose tree is T followed by more characters
                            // passes, and so does the start catalog itself.
                            if (lProductID > 0)
                                bInvalidCatalog = !DataMethods.gbDBExists(moPortalInfo.oClientInfo, "1", "tdProductCatalogProducts PCP", "PCP.ProductID = " + lProductID + " AND PCP.CatalogID IN " +
                                                                     "(SELECT C.CatalogID FROM tdProductCatalogs C WHERE C.CatalogTree like (SELECT C2.CatalogTree +'%' " +
                                                                                                                        "FROM tdProductCatalogs C2 WHERE C2.CatalogID = " + orsShopCatalog[0].lValue + "))", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            // Catalog check, skipped once the product check has failed: the
                            // current catalog's tree must start with the start catalog's tree, by
                            // the same prefix rule.
                            if (lCurrentCatalogID > 0 && !bInvalidCatalog)
                                bInvalidCatalog = !DataMethods.gbDBExists(moPortalInfo.oClientInfo, "1", "tdProductCatalogs C", "C.CatalogID = " + lCurrentCatalogID + " AND C.CatalogTree like" +
                                                                     "(SELECT C2.CatalogTree + '%' FROM tdProductCatalogs C2 WHERE C2.CatalogID = " + orsShopCatalog[0].lValue + " )", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            // If the shop has any catalog assignments, the current catalog must
                            // also be assigned directly with SubCatalogs=0, or lie under an
                            // assigned catalog with SubCatalogs=-1 by the tree prefix rule.
                            // Without assignments this step is skipped.
                            if (!bInvalidCatalog && lCurrentCatalogID > 0 && DataMethods.gbDBExists(moPortalInfo.oClientInfo, "*", "tdWebShopCatalogAssigns", "ShopID=" + lShopID, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                            {
                                string sCond = "tdProductCatalogs.CatalogID= " + lCurrentCatalogID;
                                sCond += " AND (tdProductCatalogs.CatalogID IN (SELECT tdWebShopCatalogAssigns.CatalogID FROM tdWebShopCatalogAssigns WHERE ShopID=" + lShopID + " AND tdWebShopCatalogAssigns.SubCatalogs=0)";
                                sCond += "OR EXISTS (SELECT CatalogID FROM tdProductCatalogs pc1 WHERE tdProductCatalogs.CatalogTree LIKE pc1.CatalogTree + '%' and pc1.CatalogID IN " +
                                " (SELECT CatalogID FROM tdWebShopCatalogAssigns WHERE tdWebShopCatalogAssigns.ShopID=" + lShopID + " AND tdWebShopCatalogAssigns.SubCatalogs=-1))) ";
                                bInvalidCatalog = !DataMethods.gbDBExists(moPortalInfo.oClientInfo, "1", "tdProductCatalogs", sCond, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            }
                            // On failure both parameters are reset to 0 first, so later lookups in
                            // this request see no product and no catalog.
                            if (bInvalidCatalog)
                            {
                                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ProductID", 0);
                                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "CurrentCatalogID", 0);
                                // RedirectPageType 1 redirects to the start page; any other
                                // positive value redirects to the not-found page.
                                int lRedirectPage = (orsShopCatalog[1].lValue == 1 ? moPortalInfo.lStartPageID : moPortalInfo.lErrorPageNotFoundID);
                                // No redirect happens when the target is the page being drawn,
                                // which keeps the start or not-found page from redirecting to
                                // itself.
                                if (lRedirectPage!=mlPageID) {
                                    string sRedirectPage = Links.gsGetPageLink(moPortalInfo, lRedirectPage);
                                    moPortalInfo.oResponse.RedirectPermanent(sRedirectPage);
                                    moPortalInfo.oResponse.StatusCode = 301;
                                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ProductID", 0);
                                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "CurrentCatalogID", 0);
                                }

                            }
                        }
                    }
                }
                
                return true;
            }
            catch (Exception ex)
            {
               // Any exception in the main path writes only its message to the current HTTP
               // response and returns false. osHTML keeps whatever had been appended before the
               // failure.
               HttpContext.Current.Response.Write(ex.Message);
                return false;

            }

        }

        /// <summary>
        /// Registers the portal tools script through gbAddHeaderScriptInclude. It then writes an
        /// inline call of gWriteLogPosLeaveDate with the AJAX tools URL (the portal name as Key),
        /// the log ID, the log position ID and this page ID. Always returns true.
        /// </summary>
        private Boolean bAppendPageUnloadEvent(ref FastString osHTML)
        {
            string sUrl;

            sUrl = moPortalInfo.oClientInfo.sWebPageRoot + "/ie50/webportal/elementtypes/AJAXTools/AJAXTools.aspx?Key=" + moPortalInfo.sPortalName + "/";


            moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalTools.js");

            osHTML.bAppend("<script>");
            osHTML.bAppend("gWriteLogPosLeaveDate('" + sUrl + "'," + moPortalInfo.lLogID + "," + moPortalInfo.lLogPosID + "," + mlPageID + ");");
            osHTML.bAppend("</script>");

            return true;
        }

        //<summary>
        //Hier wird der feste HTML Header erzeugt. Wird jeweils von der Seite selber und von der Parentseite
        //aufgerufen
        //</summary>
        //<param name="FastString osHTML"></param>
        public virtual Boolean bDrawHeaderFixed(FastString osHTML)
        {
            // Writes the parts of head that do not depend on inheritance: charset, generator meta,
            // optional early jQuery, portal HTMLHeaderText1, metatag_ page texts, title,
            // Content-Language and portal CSS. It reads moPortalInfo.sDocType, so it must run
            // after bDraw has set that value. Always returns true.
            ClientInfo oClientInfo = moPortalInfo.oClientInfo;
            

            // The editorial scripts are only registered for inclusion through PortalInfo here, not
            // written into osHTML.
            if (moPortalInfo.bTextEditorialMode)
            {
                moPortalInfo.gbAddHeaderScriptInclude(moPortalInfo.oClientInfo.sWebPageRoot + "/ie50/webportal/editorial/TextEditor/ckeditor/ckeditor.js");
                moPortalInfo.gbAddHeaderScriptInclude(moPortalInfo.oClientInfo.sWebPageRoot + "/ie50/webportal/editorial/TextEditor/wfEditorialTools.js");
            }

            
            string sCharset = DataMethods.gsGetDBValue(oClientInfo, "Charset", "tdWPPortals", "PortalID=" + moPortalInfo.lPortalID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Both branches fall back to ISO-8859-1 when the portal has no charset. Doctype 5 gets
            // the short meta charset form; all other doctypes get the http-equiv form.
            if (moPortalInfo.sDocType == "5")
            {
                if (sCharset.bIsNullOrEmpty()) sCharset = "ISO-8859-1";
                osHTML.bAppend("<meta charset=\"" + sCharset + "\"> " + StringFunctions.vbCrLf());
            }
            else
            {
                if (sCharset.bIsNullOrEmpty()) sCharset = "ISO-8859-1";
                osHTML.bAppend("<meta http-equiv=\"content-type\" content=\"text/html; charset=" + sCharset + "\">" + StringFunctions.vbCrLf());
            }

            osHTML.bAppend("<meta name=\"Generator\" content=\"dorrador.com\">" + StringFunctions.vbCrLf());

            // jQuery is written either here, before HTMLHeaderText1, or in
            // bDrawDefaultPortalHeader. Both places test the same flag, so it is written exactly
            // once per draw.
            Boolean bAddJQueryFirst = moPortalInfo.bAddJQueryFirst;
            if (bAddJQueryFirst)
            {
                mDrawJQueryIncludes(osHTML);
            }

            // Portal header text 1 is written after the charset and before the meta tags, with WP
            // parameters replaced.
            string sHeaderTexts = DataMethods.gsGetDBValue(oClientInfo, "HTMLHeaderText1", "tdWPPortals", "PortalID=" + moPortalInfo.lPortalID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            sHeaderTexts = Toolfunctions.gsReplaceWPParams(moPortalInfo, sHeaderTexts);
            osHTML.bAppend(sHeaderTexts);



            //****************** Metatags einfügen
            FastRecordset orsText = DataMethods.gfrsGetFastRecordset(oClientInfo, "TextName,TextContentLong,TextContent", "tdWPPageTexts", "PageID=" + mlPageID.ToString() + " AND TextName Like 'metatag_%'  AND LanguageID=" + DataTools.gsStr2Sql(moPortalInfo.sLanguage) + " AND TextContentLong IS NOT NULL ", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// Reads this page's texts named metatag_ in the current language that have long
			// content. Mid from position 9 strips the 8-character prefix, so metatag_description
			// yields the name description.
			string sName;
			string textcontent;
			string sTextContentLong;
            while (!orsText.EOF)
            {
                sName = StringFunctions.Mid(orsText[0].sValue, 9);
                sName = StringFunctions.Replace(sName, "\"", "&quot;", true);
                textcontent = orsText[2].sValue;
                // Quotes in the stored content are turned into &quot; before the placeholders are
                // replaced.
                sTextContentLong = StringFunctions.Replace(orsText[1].sValue, "\"", "&quot;", true);
                
                // Placeholders are replaced after quote escaping, so values inserted by
                // msReplaceMetaTags are not escaped here. A tag whose content ends up empty is
                // left out.
                sTextContentLong = msReplaceMetaTags(sTextContentLong);

                if (sTextContentLong.bIsNotNullOrEmpty())
                {
                    // A name starting with http-equiv: becomes an http-equiv tag, so
                    // metatag_http-equiv:refresh gives http-equiv="refresh". Otherwise a non-empty
                    // TextContent supplies the attribute name: TextContent property with name
                    // og:title gives <meta property="og:title" ...>. Failing both, name= is used.
                    if (StringFunctions.Left(sName, 11) == "http-equiv:")
                    {
                        osHTML.bAppend("<meta http-equiv=\"" + StringFunctions.Mid(sName, 12) + "\" content=\"" + sTextContentLong + "\">" + StringFunctions.vbCrLf());
                    } else if (!string.IsNullOrEmpty(textcontent)) {
                        osHTML.bAppend("<meta " + textcontent + "=\"" + sName + "\" content=\"" + sTextContentLong + "\">" + StringFunctions.vbCrLf());
                    }
                    else
                    {
                        osHTML.bAppend("<meta name=\"" + sName + "\" content=\"" + sTextContentLong + "\">" + StringFunctions.vbCrLf());
                    }
                }
                orsText.MoveNext();
            }


            // The title comes from the page text PageTitle, or else the portal DefaultTitle, and
            // then has its placeholders replaced.
            string sTitle = Toolfunctions.gsGetPageText(moPortalInfo, mlPageID, "PageTitle", false);

            if (sTitle.bIsNullOrEmpty())
            {
                sTitle = DataMethods.gsGetDBValue(oClientInfo, "DefaultTitle", "tdWPPortals", "PortalID=" + moPortalInfo.lPortalID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }


            sTitle = msReplaceTitle(sTitle);

            // The final title is kept in the session cache under FullPageTitle before it is
            // written, so code later in the request can read it.
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("Webportal", "WPPage", "FullPageTitle", sTitle);

            osHTML.bAppend("<title>" + sTitle + "</title>" + StringFunctions.vbCrLf());


            

            // The Content-Language meta tag is written only for doctypes other than 5; doctype 5
            // gets the lang attribute on the html tag in bDraw instead.
            if (DataMethods.gbGetDBValue(oClientInfo, "AddLanguageMetaTag", "tdWPPortals", "PortalID=" + moPortalInfo.lPortalID.ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient) && moPortalInfo.sDocType != "5")
            {
                string alpha2 = Toolfunctions.gsGetPortalLanguageAlpha2(moPortalInfo);
                osHTML.bAppend("<meta http-equiv=\"Content-Language\" content=\"" + alpha2 + "\">");
            }

            
            //neuladen des css im Editor erzwingen

            string sNRFillCSS = "";
            // In edit mode a query string built from the current second and millisecond is
            // appended to the CSS links so the browser loads them again. At 12 s and 45 ms it
            // becomes ?1245.
            if (moPortalInfo.bInEditMode)
            {
                sNRFillCSS = "?" + DateTime.Now.Second.ToString() + DateTime.Now.Millisecond.ToString();
            }

            string sPortableFilePath = Toolfunctions.gsGetCSSPath(moPortalInfo, !mbExternalMode, false);

            // General property PortalHasCompressedCSS_<PortalID>: 0 links WPPortal.css and
            // WPElements.css, 1 links only Comp.css, and any other value links neither. The same
            // property decides in bDrawDefaultPortalHeader whether the portal's StyleInclude files
            // are linked.
            int lAddPortalCSSOrCompressed = GeneralProperties.glGetGeneralProperty(moPortalInfo.oClientInfo, "PortalHasCompressedCSS_" + moPortalInfo.lPortalID.ToString(),  null, 0, 0);
             switch (lAddPortalCSSOrCompressed)
            {
                case 0:
                    osHTML.bAppend("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + sPortableFilePath + "/WPPortal.css" + sNRFillCSS + "\" />" + StringFunctions.vbCrLf());
                    osHTML.bAppend("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + sPortableFilePath + "/WPElements.css" + sNRFillCSS + "\" />" + StringFunctions.vbCrLf());
                    break;
                case 1:
                    osHTML.bAppend("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + sPortableFilePath + "/Comp.css" + sNRFillCSS + "\" />" + StringFunctions.vbCrLf());
                    break;
                default:
                    break;
            }
            


            return true;
        }


        /// <summary>
        /// Die Cannonical Tag rendern, nachdem die Platzhalter ersetzt wurden
        /// </summary>
        /// <param name="osHTML"></param>
        /// <returns></returns>
        public virtual Boolean bDrawCannonicalTag(FastString osHTML)
        {
            // Writes the canonical link only when the CanonicalURL page setting is non-empty.
            // Placeholders that find no value stay in the URL as written.
            string sCanonicalURL = Toolfunctions.gsGetPageSetting(moPortalInfo, mlPageID, "CanonicalURL");

            if (!string.IsNullOrEmpty(sCanonicalURL))
            {
                sCanonicalURL = sReplaceDirectPagePlaceholder(sCanonicalURL);
                if (!string.IsNullOrEmpty(sCanonicalURL))
                    osHTML.bAppend("<link rel=\"canonical\" href=\"" + sCanonicalURL + "\" />");
            }
            return true;
        }

        /// <summary>
        /// Ersetzt einzelne Cannonical Platzhalter 
        /// </summary>
        /// <param name="sCanonicalURL"></param>
        /// <returns></returns>
        private string sReplaceDirectPagePlaceholder(string sCanonicalURL)
        {
            // Replaces each supported $Directname...$ placeholder with a direct call name looked
            // up for the current product, catalog, page or portal text. A placeholder is replaced
            // only when its lookup returns text, and string.Replace then replaces every occurrence
            // of it. bewKennz is reassigned in each branch, so a value cannot pass to a later
            // placeholder.
            string sReturn = sCanonicalURL;
            string bewKennz = string.Empty;

            if (sReturn.Contains("$DirectnameProduct$"))
            {
                // The language-specific direct name is tried first, then the shop product's own
                // DirectCallName. With ProductID 0 no lookup happens and the placeholder stays.
                int lProductIDFor = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                if (lProductIDFor > 0)
                {
                    //WP-Sprache
                    bewKennz = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "DirectCallName", "tdWebShopProductDirectNames", "ProductID=" + lProductIDFor + " AND LanguageID=" + DataTools.gsStr2Sql(moPortalInfo.sLanguage), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    //Webshop-spezifisch
                    if (bewKennz.bIsNullOrEmpty()) bewKennz = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "DirectCallName", "tdWebShopProducts", "ProductID=" + lProductIDFor, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                if (!string.IsNullOrEmpty(bewKennz)) sReturn = sReturn.Replace("$DirectnameProduct$", bewKennz);

            }

            if (sReturn.Contains("$DirectnameProductCatalog$"))
            {
                int lCatalogID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
                // The Catalog and CatalogTree variants differ only in the boolean passed to
                // Links.gsGetCatalogDirectName: false here, true for the Tree variant.
                bewKennz = Links.gsGetCatalogDirectName(moPortalInfo, lCatalogID, false, "");
                if (!string.IsNullOrEmpty(bewKennz)) sReturn = sReturn.Replace("$DirectnameProductCatalog$", bewKennz);

            }
            if (sReturn.Contains("$DirectnameProductCatalogTree$"))
            {

                int lCatalogID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
                bewKennz = Links.gsGetCatalogDirectName(moPortalInfo, lCatalogID, true, "");
                if (!string.IsNullOrEmpty(bewKennz)) sReturn = sReturn.Replace("$DirectnameProductCatalogTree$", bewKennz);

            }
            if (sReturn.Contains("$DirectnameFirstProductCatalog$"))
            {
                // The First... variants take the catalog from the first tdProductCatalogProducts
                // row returned for the product, 0 when there is none, and then resolve it like the
                // current catalog.
                int lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                int lCatalogID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "CatalogID", "tdProductCatalogProducts", "ProductID=" + lProductID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                bewKennz = Links.gsGetCatalogDirectName(moPortalInfo, lCatalogID, false, "");
                if (!string.IsNullOrEmpty(bewKennz)) sReturn = sReturn.Replace("$DirectnameFirstProductCatalog$", bewKennz);

            }
            if (sReturn.Contains("$DirectnameFirstProductCatalogTree$"))
            {
                int lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                int lCatalogID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "CatalogID", "tdProductCatalogProducts", "ProductID=" + lProductID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                bewKennz = Links.gsGetCatalogDirectName(moPortalInfo, lCatalogID, true, "");
                if (!string.IsNullOrEmpty(bewKennz)) sReturn = sReturn.Replace("$DirectnameFirstProductCatalogTree$", bewKennz);

            }
            if (sReturn.Contains("$DirectnamePage$"))
            {
                // Uses this page's name in the current language from tdWPPageNames, not the
                // requested page's name.
                bewKennz = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "PageName", "tdWPPageNames", "PageID=" + mlPageID + " AND LanguageID=" + DataTools.gsStr2Sql(moPortalInfo.sLanguage), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!string.IsNullOrEmpty(bewKennz)) sReturn = sReturn.Replace("$DirectnamePage$", bewKennz);
            }


            if (sReturn.Contains("$DirectnamePortalText$"))
            {
                // The portal text direct name is read per language from tdWPTextContents for the
                // TextID parameter.
                int lPortalTextID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "TextID");
                bewKennz = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "DirectCallName", "tdWPTextContents", "TextID=" + lPortalTextID + " AND LanguageID=" + DataTools.gsStr2Sql(moPortalInfo.sLanguage), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!string.IsNullOrEmpty(bewKennz)) sReturn = sReturn.Replace("$DirectnamePortalText$", bewKennz);

            }

            return sReturn;
        }

        //<summary>
        //Hier werden die fesgelegten Variables headerTags eingetragen
        //</summary>
        //<param name="FastString osHTML"></param>
        public virtual Boolean bDrawHeaderVar(FastString osHTML)
        {
            // Ancestors are handled first by recursion: each parent instance calls bDrawHeaderVar
            // on its own parent before writing, so the top ancestor's includes come first and this
            // page's come last. The result of mbReadParams is ignored; a missing row leaves the
            // defaults, and then no parent is drawn.
            mbReadParams();

            Boolean bAddParentPage = (mbInherits && mlParentPageID != 0);

            if (bAddParentPage)
            {
                WPPage oParentPage = new WPPage();
                if (oParentPage.bInit(moPortalInfo, mlParentPageID))
                {
                    // The parent receives the requested page ID, or this page's ID when none was
                    // set.
                    if (mlCurrentPageID != 0)
                    {
                        oParentPage.lCurrentPageID = mlCurrentPageID;
                    }
                    else
                    {
                        oParentPage.lCurrentPageID = mlPageID;
                    }
                    // The back link and inherit mode are set as in bDrawElements, though only the
                    // includes are drawn on this path.
                    oParentPage.moChildPage = this;
                    oParentPage.bInheritMode = true;
                    oParentPage.bDrawHeaderVar(osHTML);
                  
                }

            }

            string sIncludePath = "";
            // Style includes come from this page's StyleInclude_ texts with no sort column, unlike
            // mbAddPortalScripts, which orders by SortIndex.
            FastRecordset orsVar = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "TextContentLong", "tdWPPageTexts", "PageID=" + mlPageID.ToString() + " AND TextName Like 'StyleInclude_%'  AND TextContentLong IS NOT NULL ", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!orsVar.EOF)
            {
                string FullStyleName = orsVar[0].sValue;


                // The session cache keys StyleInclude and ScriptInclude record each name once it
                // is written. A file already written by an ancestor, or found in the same cache
                // from earlier, is therefore skipped.
                if (!moPortalInfo.oClientInfo.oSessionCache.gbExistsValue("WPPage", "StyleInclude", FullStyleName))
                {

                    //Add Portalgrundpfad falls im Pfad nicht schon mitangegeben wurde
                    if (sIncludePath.bIsNullOrEmpty())
                    {
                        // The base path is fetched only for the first include that needs it.
                        sIncludePath = Toolfunctions.gsGetImagePath(moPortalInfo, !bExternalMode, false);
                    }

                    string sTemp = sIncludePath;

                    if (sIncludePath.EndsWith("/") || FullStyleName.StartsWith("/"))
                    {
                        sTemp += FullStyleName;
                    }
                    else
                    {
                        sTemp = sTemp + "/" + FullStyleName;
                    }
                    osHTML.bAppend("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + sTemp + "\" />" + StringFunctions.vbCrLf());
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WPPage", "StyleInclude", FullStyleName, -1);
                }

                orsVar.MoveNext();
            }



            // Inline page CSS goes after the linked style includes and before the page scripts.
            if (msStyleText.bIsNotNullOrEmpty())
            {
                osHTML.bAppend("<style type=\"text/css\">" + StringFunctions.vbCrLf());
                osHTML.bAppend(msStyleText + StringFunctions.vbCrLf());
                osHTML.bAppend("</style>" + StringFunctions.vbCrLf());
            }

            // Script includes follow the same once-per-cache rule. mbAddPortalScripts records
            // names under the same ScriptInclude key but never checks it.
            orsVar = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "TextContentLong", "tdWPPageTexts", "PageID=" + mlPageID.ToString() + " AND TextName Like 'ScriptInclude_%'  AND TextContentLong IS NOT NULL ", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!orsVar.EOF)
            {


                string FullScriptName = orsVar[0].sValue;

                if (!moPortalInfo.oClientInfo.oSessionCache.gbExistsValue("WPPage", "ScriptInclude", FullScriptName))
                {
                    //Add Portalgrundpfad falls im Pfad nicht schon mitangegeben wurde
                    if (sIncludePath.bIsNullOrEmpty())
                    {
                        sIncludePath = Toolfunctions.gsGetImagePath(moPortalInfo, !mbExternalMode, false);
                    }
                    string sTemp = sIncludePath;

                    if (sIncludePath.EndsWith("/") || FullScriptName.StartsWith("/"))
                    {
                        sTemp += FullScriptName;
                    }
                    else
                    {
                        sTemp = sTemp + "/" + FullScriptName;
                    }
                    osHTML.bAppend("<script type=\"text/javascript\" src=\"" + sTemp + "\" ></script>" + StringFunctions.vbCrLf());
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WPPage", "ScriptInclude", FullScriptName, -1);
                }

                orsVar.MoveNext();
            }


            return true;

        }

        /// <summary>
        /// Writes up to three includes named by the portal's JQueryInclude, JQueryUIInclude and
        /// JQueryUITheme IDs, resolving each ID to an IncludePath. A zero ID or an empty path skips
        /// that include.
        /// </summary>
        private void mDrawJQueryIncludes(FastString osHTML)
        {
            ClientInfo oClientInfo = moPortalInfo.oClientInfo;
            string incpath;
            string JQDesc = string.Empty;
            string JQVersion = string.Empty;

            //********************Einheitlich die JQuery Files dazubinden

            FastRecordset orsIncludes = DataMethods.gfrsGetFastRecordset(oClientInfo, "JQueryInclude,JQueryUIInclude,JQueryUITheme", "tdWPPortals", "PortalID=" + moPortalInfo.lPortalID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!orsIncludes.EOF)
            {
                if (orsIncludes[0].lValue != 0)
                {
                    incpath = DataMethods.gsGetDBValue(oClientInfo, "IncludePath", "tdWPPortalJQueryIncludes", "IncludeID=" + orsIncludes[0].lValue.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (incpath.bIsNotNullOrEmpty())
                    {
                        // Paths starting with /web/, in any letter case, are prefixed with the web
                        // page root; all other paths are used as stored.
                        if (StringFunctions.LCase(StringFunctions.Left(incpath, 5)) == "/web/")
                        {
                            incpath = oClientInfo.sWebPageRoot + incpath;
                        }
                        osHTML.bAppend("<script type=\"text/javascript\" src=\"" + incpath + "\" ></script>" + StringFunctions.vbCrLf());

                    }
                }



                if (orsIncludes[1].lValue != 0)
                {
                    incpath = DataMethods.gsGetDBValue(oClientInfo, "IncludePath", "tdWPPortalJQueryIncludes", "IncludeID=" + orsIncludes[1].lValue.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (incpath.bIsNotNullOrEmpty())
                    {
                        if (StringFunctions.LCase(StringFunctions.Left(incpath, 5)) == "/web/")
                        {
                            incpath = oClientInfo.sWebPageRoot + incpath;
                        }
                        // The UI include's IncludeDesc is kept as the version for the theme path
                        // below. It stays empty when no UI include is configured.
                        JQVersion = DataMethods.gsGetDBValue(oClientInfo, "IncludeDesc", "tdWPPortalJQueryIncludes", "IncludeID=" + orsIncludes[1].lValue.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        osHTML.bAppend("<script type=\"text/javascript\" src=\"" + incpath + "\" ></script>" + StringFunctions.vbCrLf());
                    }
                }


                if (orsIncludes[2].lValue != 0)
                {
                    incpath = DataMethods.gsGetDBValue(oClientInfo, "IncludePath", "tdWPPortalJQueryIncludes", "IncludeID=" + orsIncludes[2].lValue.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (incpath.bIsNotNullOrEmpty())
                    {
                        if (StringFunctions.LCase(StringFunctions.Left(incpath, 5)) == "/web/")
                        {
                            incpath = oClientInfo.sWebPageRoot + incpath;
                        }
                        JQDesc = DataMethods.gsGetDBValue(oClientInfo, "IncludeDesc", "tdWPPortalJQueryIncludes", "IncludeID=" + orsIncludes[2].lValue.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        // In the theme path, $Version$ takes the UI include's IncludeDesc and
                        // $Name$ takes the theme's own IncludeDesc. With version V and theme name
                        // N, .../$Version$/themes/$Name$/x.css becomes .../V/themes/N/x.css.
                        incpath = StringFunctions.Replace(incpath, "$Version$", JQVersion, true);
                        incpath = StringFunctions.Replace(incpath, "$Name$", JQDesc, true);
                        osHTML.bAppend("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + incpath + "\" />" + StringFunctions.vbCrLf());

                    }
                }

            }
        }



        //Hier wird der Default HTML Header von der Hauptseite erzeugt

        /// <param name="FastString osHTML"></param>

        public virtual Boolean bDrawDefaultPortalHeader(FastString osHTML)
        {

            // Writes the portal-wide part of head: jQuery when it was not written first, the
            // portal's StyleInclude files when CSS is not compressed, the ScriptInclude files with
            // IncludePosition 0, and the portal HTMLHeaderText. Unlike bDrawHeaderVar, portal
            // style includes are not checked against the session cache. Always returns true.
            FastRecordset orsText;
            string incpath;

            string sContentText;
            ClientInfo oClientInfo = moPortalInfo.oClientInfo;


            if (!moPortalInfo.bAddJQueryFirst)
            {
                mDrawJQueryIncludes(osHTML);
            }

            //********Pro Portal die StyleSheet- und ScriptEinbinden

            incpath = "";
            // Only property value 0 links the individual portal style files, matching the
            // WPPortal.css and WPElements.css case in bDrawHeaderFixed.
            if (GeneralProperties.glGetGeneralProperty(oClientInfo, "PortalHasCompressedCSS_" + moPortalInfo.lPortalID.ToString(), null, 0, 0) == 0)
            {
                orsText = DataMethods.gfrsGetFastRecordset(oClientInfo, "TextContentLong", "tdWPPortalTexts", "PortalID=" + moPortalInfo.lPortalID.ToString() + " AND TextName Like 'StyleInclude_%'  AND TextContentLong IS NOT NULL ", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                while (!orsText.EOF)
                {
                    sContentText = orsText[0].sValue;



                    //Add Portalgrundpfad falls im Pfad nicht schon mitangegeben wurde
                    if (incpath.bIsNullOrEmpty())
                    {
                        incpath = Toolfunctions.gsGetImagePath(moPortalInfo, !mbExternalMode, false);
                    }
                    string sHTML = incpath;

                    if (incpath.EndsWith("/") || sContentText.StartsWith("/"))
                    {
                        sHTML += sContentText;
                    }
                    else
                    {
                        sHTML = sHTML + "/" + sContentText;
                    }



                    osHTML.bAppend("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + sHTML + "\" />" + StringFunctions.vbCrLf());

                    orsText.MoveNext();
                }
            }
            mbAddPortalScripts(0, ref osHTML);



            // The portal HTMLHeaderText is written last here, with WP parameters replaced.
            string HTMLHeadText = DataMethods.gsGetDBValue(oClientInfo, "HTMLHeaderText", "tdWPPortals", "PortalID=" + moPortalInfo.lPortalID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            HTMLHeadText = Toolfunctions.gsReplaceWPParams(moPortalInfo, HTMLHeadText);
            osHTML.bAppend(HTMLHeadText);

            return true;

        }

        /// <summary>
        /// Writes script tags for the portal's ScriptInclude_ texts at one IncludePosition, ordered
        /// by SortIndex. bDraw uses 0 in head, 1 after the body tag and 2 after the elements. Each
        /// name is recorded in the session cache but not checked first, so these scripts are
        /// written on every call. Always returns true.
        /// </summary>
        private Boolean mbAddPortalScripts(int lIncludePosition, ref FastString osHTML)
        {
            FastRecordset orsText;
            string incpath = string.Empty;
            string sContentText = string.Empty;


            orsText = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "TextContentLong", "tdWPPortalTexts", "IncludePosition=" + lIncludePosition + " AND PortalID=" + moPortalInfo.lPortalID.ToString() + " AND TextName Like 'ScriptInclude_%'  AND TextContentLong IS NOT NULL ", "", "SortIndex", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!orsText.EOF)
            {
                sContentText = orsText[0].sValue;


                //Add Portalgrundpfad falls im Pfad nicht schon mitangegeben wurde
                if (incpath.bIsNullOrEmpty())
                {
                    incpath = Toolfunctions.gsGetImagePath(moPortalInfo, !mbExternalMode, false);
                }

                string sHTML = incpath;

                if (incpath.EndsWith("/") || sContentText.StartsWith("/"))
                {
                    sHTML += sContentText;
                }
                else
                {
                    sHTML = sHTML + "/" + sContentText;
                }

                osHTML.bAppend("<script type=\"text/javascript\" src=\"" + sHTML + "\" ></script>" + StringFunctions.vbCrLf());
                moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WPPage", "ScriptInclude", sContentText, -1);

                orsText.MoveNext();
            }
            return true;
        }
    

        /// <summary>
        /// Draws this page's top-level elements into a private buffer. It then either appends that
        /// buffer to osMain or hands it to the parent page, which draws its own elements into
        /// osMain. When there is a parent, the child's HTML reaches osMain only through the
        /// parent's drawing.
        /// </summary>
        public virtual Boolean bDrawElements(FastString osMain)
        {
            FastRecordset orsText;
            FastRecordset orsElementType;
            WPElement oElement;
            FastString oMainHTML = new FastString();
            int lElementID, lElementType, lOverwriteElementID, lInheritMode;
            string sElementName;
            string sAssemblyName;
            string sClassname;
            Boolean bOverWritten;


            // A page drawn directly counts as its own current page; parent instances receive the
            // value from below.
            if (mlCurrentPageID == 0)
            {
                mlCurrentPageID = mlPageID;
            }


            // Only elements with ParentElement=0 are read, ordered by ElementIndex and then
            // ElementID, which is the drawing order.
            QueryParams oQueryParams = new QueryParams();
            oQueryParams.AddParamLong("PageID", mlPageID);

            // Vererbung: sobald ein Element überschrieben wurde, wird es in der Vererbungsseite nicht mehr geladen
            orsText = DataMethods.gfrsGetFastRecordsetPQ(moPortalInfo.oClientInfo, "e.ElementID,e.ElementName,et.BusinessComponent," +
                                                                "et.BusinessTaskFullName,e.ElementType,e.OverwriteElementID,e.InheritMode", "tdWPElements e INNER JOIN tdWPElementTypes et ON e.ElementType=et.TypeID",
                                                                "ParentElement=0 AND PageID=@PageID", oQueryParams, "", "ElementIndex,ElementID", PublicEnums.wfEnumDataSources.wfDataSourceClient);


            while (!orsText.EOF)
            {
                lElementID = orsText[0].lValue;
                sElementName = orsText[1].sValue;
                sAssemblyName = orsText[2].sValue;
                sClassname = orsText[3].sValue;
                lElementType = orsText[4].lValue;
                lOverwriteElementID = orsText[5].lValue;
                lInheritMode = orsText[6].lValue;

                // bOverWritten means the element will be drawn. InheritMode 1 draws only when this
                // page is the requested page, 2 draws only when the page is drawn as a parent for
                // another page, and any other value always draws.
                bOverWritten = true;

                if (lInheritMode == 1)
                {
                    //Im Standardmodus Element nur direkt auf der Seite anzeigen
                    if (mlCurrentPageID != mlPageID) bOverWritten = false;
                }
                else if (lInheritMode == 2)
                {
                    //Im Subpageveererbt-Modus Element wird nur auf Child-Seiten angezeigt
                    if (mlCurrentPageID == mlPageID) bOverWritten = false;
                }


                // An element that overrides another (OverwriteElementID set) is never drawn from
                // its own row. It enters only when a parent swaps its element for it. On a parent
                // instance each element is replaced by the deepest override found down the child
                // chain, while the InheritMode decision of the parent's element is kept.
                if (lOverwriteElementID != 0) bOverWritten = false;
                else if (bInheritMode)
                {
                    //Das Element vererbe wurde ggf. von der Unterseite überschrieben
                    int lOvrElementID = glGetInheritElement(lElementID);

                    if (lOvrElementID != 0)
                    {
                        // If the override row is not found, the parent's own element data stays in
                        // use.
                        orsElementType = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "e.ElementID,e.ElementName,et.BusinessComponent," + "et.BusinessTaskFullName,e.ElementType", "tdWPElements e INNER JOIN tdWPElementTypes et ON e.ElementType=et.TypeID", "e.ElementID=" + lOvrElementID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (!orsElementType.EOF)
                        {
                            lElementID = orsElementType[0].lValue;
                            sElementName = orsElementType[1].sValue;
                            sAssemblyName = orsElementType[2].sValue;
                            sClassname = orsElementType[3].sValue;
                            lElementType = orsElementType[4].lValue;
                        }
                    }
                }



                if (bOverWritten)
                {
                    oElement = null;

                    try
                    {
                        // The element class is created from the element type's assembly and class
                        // name. A failure is logged, the element is skipped, and the loop goes on.
                        oElement = (WPElement)BasicFunctions.CreateObject(sAssemblyName, sClassname);
                    }
                    catch
                    {
                        moPortalInfo.oClientInfo.LogSysEvent("Error creating WPElement:" + sClassname);
                    }

                    if (oElement != null)
                    {
                        // Each element receives this page as its owner, so on a parent instance it
                        // can reach osChildPageHTML and lChildContainer. Elements that fail
                        // bIsAllowed are not drawn.
                        oElement.bInit(moPortalInfo, this, lElementID, sElementName, lElementType);

                        if (oElement.bIsAllowed())
                        {
                            oElement.bDraw(oMainHTML);

                        }
                    }
                }

                orsText.MoveNext();

            }


            // The parent instance is created even when it will not be used; its setup below
            // mirrors the one in bDrawHeaderVar.
            WPPage oParentPage = new WPPage();


            mbReadParams();

            // If the parent's bInit fails, the code falls back to appending this page's HTML
            // directly.
            Boolean bAddParentPage = (mbInherits && mlParentPageID != 0);
            if (bAddParentPage)
            {
                if (!oParentPage.bInit(moPortalInfo, mlParentPageID))
                {
                    bAddParentPage = false;
                }
                else
                {
                    if (lCurrentPageID != 0)
                    {
                        oParentPage.lCurrentPageID = lCurrentPageID;
                    }
                    else
                    {
                        oParentPage.lCurrentPageID = mlPageID;
                    }
                    oParentPage.moChildPage = this;
                    oParentPage.bInheritMode = true;

                }

            }



            //Parentseite aufrufen
            if (bAddParentPage)
            {
                // The parent draws with this page's HTML and mlInheritContainer attached and
                // writes straight into osMain. In a chain, each parent repeats this step with its
                // own parent.
                oParentPage.osChildPageHTML = oMainHTML;
                oParentPage.lChildContainer = mlInheritContainer;
                oParentPage.bDrawElements(osMain);
            }
            else
            {
                osMain.bAppend(oMainHTML.sString);
            }

            return true;
        }

        public virtual Boolean bInit(PortalInfo oPortalInfo, int lPageID)
        {

            // Only stores the context and page ID. The page row is read later by mbReadParams, and
            // the base version always returns true.
            moPortalInfo = oPortalInfo;

            mlPageID = lPageID;
            return true;

        }

        private Boolean mbReadParams()
        {

            // When the global memory cache is active, the portal uses it and edit mode is off, the
            // values come from the page parameter cache on every call and mbParamsRead is set.
            // Otherwise the tdWPPages row is read once per instance. Returns false only when that
            // row does not exist.
            if (moPortalInfo.oClientInfo.oGlobalMemoryCache.bUseCache() && moPortalInfo.bUseGlobalCache && !moPortalInfo.bInEditMode)
            {
                DynamicObject oCacheData = CacheTools.goGetPageParamsCache(moPortalInfo, mlPageID);
                msStyleText = oCacheData.get_sProp("StyleText", "");
                mlParentPageID = oCacheData.get_lProp("ParentPage", 0);
                mbInherits = oCacheData.get_bProp("InheritsLayout", false);
                mlInheritContainer = oCacheData.get_lProp("InheritContainer", 0);
                mbCheckRights = oCacheData.get_bProp("CheckRights", false);
                mbDrawOnlyElements = oCacheData.get_bProp("DrawOnlyElements", false);
                bAllowPortalURLLogin = oCacheData.get_bProp("AllowPortalURLLogin", false);
                mlLogValueID = oCacheData.get_lProp("LogValueID", 0);
                mbTextGroupASPageName = oCacheData.get_bProp("TextGroupASPageName", false);
                mbUseParentPageDirectName = oCacheData.get_bProp("UseParentPageDirectName", false);
                mbParamsRead = true;
            }

            if (mbParamsRead) return true;

            // The columns are read by position below, so the order of this field list and the
            // indexes must stay in step.
            FastRecordset orsPage = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "StyleText,ParentPage,InheritsLayout,InheritContainer,CheckRights,DrawOnlyElements," +
                                                                                             "AllowPortalURLLogin,TextGroupASPageName,UseParentPageDirectName", "tdWPPages",
                                                                                             "PageID=" + mlPageID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (orsPage.EOF) return false;
            msStyleText = orsPage[0].sValue;
            mlParentPageID = orsPage[1].lValue;
            mbInherits = orsPage[2].bValue;
            mlInheritContainer = orsPage[3].lValue;
            mbCheckRights = orsPage[4].bValue;
            mbDrawOnlyElements = orsPage[5].bValue;
            bAllowPortalURLLogin = orsPage[6].bValue;
            bTextGroupASPageName = orsPage[7].bValue;
            mbUseParentPageDirectName = orsPage[8].bValue;
            mbParamsRead = true;
            return true;


        }


        //<summary>
        //Sollte ein Element in das Objekt geerbt werden, kann es sein, dass das Element bereits im Child-Object definiert wurde. Wird diese Funktion aufgerufen, so wird festgestellt
        //ob das Element überschrieben wurde. Gibt es kein Überschriebenes Element zurück, so kann das ggf. übergebene lElementID verwendet werden.
        //</summary>
        //<param name="lElementID"></param>
        //<returns></returns>
        public int glGetInheritElement(int lElementID)
        {
            // Returns the element that overrides lElementID on the child pages, following the
            // chain to the deepest override, or 0 when there is none. Example: A is parent of B,
            // and B of C. B has element 20 with OverwriteElementID 10, and C has 30 with
            // OverwriteElementID 20. On A, the call with 10 finds 20 on B, then B's call with 20
            // finds 30 on C; C has no child, so 30 is returned.
            if (moChildPage == null)
            {
                return 0;
            }
            else
            {
                int lReturnID;

                QueryParams oQueryParams = new QueryParams();
                oQueryParams.AddParamLong("PageID", moChildPage.mlPageID);
                oQueryParams.AddParamLong("ElementID", lElementID);

                lReturnID = DataMethods.glGetDBValuePQ(moPortalInfo.oClientInfo, "e.ElementID", "tdWPElements e", "e.PageID=@PageID AND e.OverwriteElementID=@ElementID", oQueryParams, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (lReturnID != 0)
                {
                    //es liegt aktuell eine weitere Vererbung vor, dann mal rekursiv die nächste Vererbungsseite fragen
                    //dabei aber das aktuell ermittelte Element als Parameter übergeben, da die Parentseite der Parentseite ebenfalls ein überschriebenes Element haben kann.

                    int lInheritID = moChildPage.glGetInheritElement(lReturnID);

                    // A deeper override wins; otherwise the one found on the direct child is kept.
                    if (lInheritID != 0) lReturnID = lInheritID;

                }

                return lReturnID;
            }


        }

        public Boolean gbCheckUserRights()
        {
            // Pages without CheckRights are open to everyone. The flag is only meaningful after
            // mbReadParams has run.
            if (!mbCheckRights) return true;

            return Toolfunctions.gbCheckRights(moPortalInfo, mlPageID, wfEnumRecordEntityIDs.wfPage);

        }

        /// <summary>
        /// Replaces title placeholders one after another, each only when present. Most placeholders
        /// become empty text when their ID parameter is 0 or the lookups find nothing.
        /// $ProductAttribute_...$ placeholders are left in place when there is no ProductID.
        /// </summary>
        private string msReplaceTitle(string sTitle)
        {
            ClientInfo oClientInfo = moPortalInfo.oClientInfo;

            // Tries in order: the product's language-specific PageTitle, the shop's
            // language-specific WebDescription, the shop-wide WebDescription, the product's Name1
            // in the language, and then Name1 from tdProducts. The first non-empty value wins.
            if (StringFunctions.InStr(-1, sTitle, "$ProductDesc$", false) != 0)
            {
                int lProductID;
                String sText = "";
                lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                if (lProductID != 0)
                {
                    string sLanguageID = moPortalInfo.sLanguage;

                    //den existierenden Seitentitel verwenden
                    if (sText.bIsNullOrEmpty()) sText = DataMethods.gsGetDBValue(oClientInfo, "PageTitle", "tdWebShopProductDirectNames", "ProductID=" + lProductID + " AND LanguageID=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    //den erste Titel des Webshops versuchen
                    if (sText.bIsNullOrEmpty()) sText = DataMethods.gsGetDBValue(oClientInfo, "WebDescription", "tdWebShopProductDesc", "ProductID=" + lProductID + " AND Language=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    //den globalen Titel des Webshops versuhen
                    if (sText.bIsNullOrEmpty()) sText = DataMethods.gsGetDBValue(oClientInfo, "WebDescription", "tdWebShopProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    //den Haupttitel in der aktuellen Sprache versuchen
                    if (sText.bIsNullOrEmpty()) sText = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdProductDesc", "ProductID=" + lProductID + " AND Language=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    //den Haupttitel allgemein versuchen
                    if (sText.bIsNullOrEmpty()) sText = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                //Ersetzen
                sTitle = StringFunctions.Replace(sTitle, "$ProductDesc$", sText, false);
            }

            if (StringFunctions.InStr(-1, sTitle, "$ProductNumber$", false) != 0)
            {
                int lProductID;
                String sText = "";
                lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                // The product number comes straight from tdProducts, with no language variant.
                if (lProductID != 0) sText = DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + lProductID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sTitle = StringFunctions.Replace(sTitle, "$ProductNumber$", sText, false);


            }

            // Attribute placeholders use entity 2000, which msReplaceAttributePlaceholders maps to
            // the Product prefix.
            if (StringFunctions.InStr(-1, sTitle, "$ProductAttribute_", false) != 0)
            {
                int lProductID;
                lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                if (lProductID != 0)
                {
                    sTitle = msReplaceAttributePlaceholders(oClientInfo, sTitle, 2000, lProductID);
                }
            }

            // Catalog description and title use the language-specific text first, then the
            // catalog's own column.
            if (StringFunctions.InStr(-1, sTitle, "$ProductCatalogDesc$", false) != 0)
            {
                int lCatalogID;
                String sText = "";
                lCatalogID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
                if (lCatalogID != 0)
                {

                    string sLanguageID = moPortalInfo.sLanguage;
                    sText = DataMethods.gsGetDBValue(oClientInfo, "CatalogDesc", "tdProductCatalogDesc", "CatalogID=" + lCatalogID.ToString() + " AND Language=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (sText.bIsNullOrEmpty()) sText = DataMethods.gsGetDBValue(oClientInfo, "CatalogDesc", "tdProductCatalogs", "CatalogID=" + lCatalogID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }

                sTitle = StringFunctions.Replace(sTitle, "$ProductCatalogDesc$", sText, false);
            }

            if (StringFunctions.InStr(-1, sTitle, "$ProductCatalogTitle$", false) != 0)
            {
                int lCatalogID;
                String sText = "";
                lCatalogID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
                if (lCatalogID != 0)
                {
                    string sLanguageID = moPortalInfo.sLanguage;
                    sText = DataMethods.gsGetDBValue(oClientInfo, "CatalogTitle", "tdProductCatalogDesc", "CatalogID=" + lCatalogID.ToString() + " AND Language=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (sText.bIsNullOrEmpty()) sText = DataMethods.gsGetDBValue(oClientInfo, "CatalogTitle", "tdProductCatalogs", "CatalogID=" + lCatalogID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                sTitle = StringFunctions.Replace(sTitle, "$ProductCatalogTitle$", sText, false);
            }

            if (StringFunctions.InStr(-1, sTitle, "$KnowledgeBaseEntryDesc$", false) != 0)
            {
                int lKnowledgeBaseID;
                String sText = "";
                // The knowledge base entry uses its language-specific EntryDesc first, then the
                // entry's own EntryDesc.
                lKnowledgeBaseID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "KnowledgebaseID");
                if (lKnowledgeBaseID != 0)
                {
                    string sLanguageID = moPortalInfo.sLanguage;
                    sText = DataMethods.gsGetDBValue(oClientInfo, "EntryDesc", "tdKnowledgeBaseTexts", "KnowledgebaseID=" + lKnowledgeBaseID.ToString() + " AND LanguageID=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (sText.bIsNullOrEmpty()) sText = DataMethods.gsGetDBValue(oClientInfo, "EntryDesc", "tdKnowledgeBase", "KnowledgebaseID=" + lKnowledgeBaseID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                sTitle = StringFunctions.Replace(sTitle, "$KnowledgeBaseEntryDesc$", sText, false);
            }


            // TextDesc and CRMEventName are passed through gsTranslateUserLanguage, while
            // TextHeader is read per language without translation.
            if (StringFunctions.InStr(-1, sTitle, "$TextDesc$", false) != 0)
            {
                int lTextID;
                String sText = "";
                lTextID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "TextID");
                if (lTextID != 0)
                {
                    string sLanguageID = moPortalInfo.sLanguage;
                    sText = DataMethods.gsGetDBValue(oClientInfo, "TextDesc", "tdWPTexts", "TextID=" + lTextID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    sText = Dictionary.gsTranslateUserLanguage(oClientInfo, sText, sLanguageID);
                }
                sTitle = StringFunctions.Replace(sTitle, "$TextDesc$", sText, false);
            }

            if (StringFunctions.InStr(-1, sTitle, "$TextHeader$", false) != 0)
            {
                int lTextID;
                String sText = "";
                lTextID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "TextID");
                if (lTextID != 0)
                {
                    string sLanguageID = moPortalInfo.sLanguage;
                    sText = DataMethods.gsGetDBValue(oClientInfo, "TextHeader", "tdWPTextContents", "TextID=" + lTextID.ToString() + " AND LanguageID=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                }
                sTitle = StringFunctions.Replace(sTitle, "$TextHeader$", sText, false);
            }

            // The help topic uses the language-specific TopicDesc, or else the translated
            // TopicName. It needs OnlineHelpTopicID above 0, whereas most other placeholders only
            // need a non-zero ID.
            if (StringFunctions.InStr(-1, sTitle, "$HelpTopicDesc$", false) != 0)
            {
                int lHelpTopicID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "OnlineHelpTopicID");
                string sHelpTopicDesc = string.Empty;
                if (lHelpTopicID > 0)
                {
                    sHelpTopicDesc = DataMethods.gsGetDBValue(oClientInfo, "TopicDesc", "tdHelpTopicDesc", "TopicID=" + lHelpTopicID.ToString() + " AND LanguageID=" + moPortalInfo.sLanguage.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (sHelpTopicDesc.bIsNullOrEmpty())
                    {
                        sHelpTopicDesc = DataMethods.gsGetDBValue(oClientInfo, "TopicName", "tdHelpTopics", "TopicID=" + lHelpTopicID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        sHelpTopicDesc = Dictionary.gsTranslateUserLanguage(oClientInfo, sHelpTopicDesc, moPortalInfo.sLanguage);
                    }
                }
                sTitle = StringFunctions.Replace(sTitle, "$HelpTopicDesc$", sHelpTopicDesc, false);
            }

            if (StringFunctions.InStr(-1, sTitle, "$HelpTopicDirectCallname$", false) != 0)
            {
                int lHelpTopicID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "OnlineHelpTopicID");
                string sHelpTopicDesc = string.Empty;
                if (lHelpTopicID > 0)
                {
                    sHelpTopicDesc = DataMethods.gsGetDBValue(oClientInfo, "DirectCallName", "tdHelpTopicDesc", "TopicID=" + lHelpTopicID.ToString() + " AND LanguageID=" + moPortalInfo.sLanguage.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                }
                sTitle = StringFunctions.Replace(sTitle, "$HelpTopicDirectCallname$", sHelpTopicDesc, false);
            }

            if (StringFunctions.InStr(-1, sTitle, "$CRMEventName$", false) != 0)
            {
                int lCRMEventID;
                String sText = "";
                lCRMEventID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CRMEventID");
                if (lCRMEventID != 0)
                {
                    string sLanguageID = moPortalInfo.sLanguage;
                    sText = DataMethods.gsGetDBValue(oClientInfo, "CRMEventName", "tdCRMEvents", "CRMEventID=" + lCRMEventID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    sText = Dictionary.gsTranslateUserLanguage(oClientInfo, sText, sLanguageID);
                }
                sTitle = StringFunctions.Replace(sTitle, "$CRMEventName$", sText, false);
            }
            return sTitle;
        }

        /// <summary>
        /// Fills meta-tag placeholders from product, catalog, portal text, text group, event and
        /// knowledge base data. The product and catalog IDs are fetched when first needed and
        /// reused by later placeholders. TextID, TextGroup, CRMEventID and KnowledgebaseID are read
        /// before their groups whether or not a placeholder needs them.
        /// </summary>
        private string msReplaceMetaTags(string sContent)
        {
            int lProductID = 0;
            int lCatalogID = 0;
            string text = "";
            ClientInfo oClientInfo = moPortalInfo.oClientInfo;
            string sLanguageID = moPortalInfo.sLanguage;

            if (StringFunctions.InStr(-1, sContent, "$ProductDescription$", false) != 0)
            {
                lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                if (lProductID != 0) text = DataMethods.gsGetDBValue(oClientInfo, "MetaDescription", "tdWebShopProductDirectNames", "ProductID=" + lProductID + " AND LanguageID=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sContent = StringFunctions.Replace(sContent, "$ProductDescription$", text, false);
                // text is cleared after each placeholder, so a value does not carry into the next
                // placeholder when that one's ID is 0.
                text = "";
            }

            if (StringFunctions.InStr(-1, sContent, "$ProductKeywords$", false) != 0)
            {
                if (lProductID == 0) lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                if (lProductID != 0) text = DataMethods.gsGetDBValue(oClientInfo, "MetaKeywords", "tdWebShopProductDirectNames", "ProductID=" + lProductID + " AND LanguageID=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sContent = StringFunctions.Replace(sContent, "$ProductKeywords$", text, false);
                text = "";
            }

            // The same fallback order as the $ProductDesc$ title is used, except that the
            // product's PageTitle is not tried here.
            if (StringFunctions.InStr(-1, sContent, "$ProductDesc$", false) != 0)
            {
                string lsWebDescription = "";
                if (lProductID == 0) lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                if (lProductID != 0)
                {
                    lsWebDescription = DataMethods.gsGetDBValue(oClientInfo, "WebDescription", "tdWebShopProductDesc", "ProductID=" + lProductID + " AND Language=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lsWebDescription.bIsNullOrEmpty()) lsWebDescription = DataMethods.gsGetDBValue(oClientInfo, "WebDescription", "tdWebShopProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lsWebDescription.bIsNullOrEmpty()) lsWebDescription = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdProductDesc", "ProductID=" + lProductID + " AND Language=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lsWebDescription.bIsNullOrEmpty()) lsWebDescription = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                sContent = StringFunctions.Replace(sContent, "$ProductDesc$", lsWebDescription, false);
            }

            if (StringFunctions.InStr(-1, sContent, "$ProductDetailPageURL$", false) != 0)
            {
                string sProductDetailPageURL = "";
                if (lProductID == 0) lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                int lPageID = moPortalInfo.lFixedProductDetailPage;
                if (lPageID == 0) lPageID = mlPageID;
                // The URL uses the portal's fixed product detail page, or else this page, and is
                // built only when both the product and the page ID are set.
                if (lProductID != 0 && lPageID > 0) sProductDetailPageURL = Links.gsGetPageLink(moPortalInfo, lPageID, 0, moPortalInfo.bSSL, "", 0, lProductID, 0, true);
                sContent = StringFunctions.Replace(sContent, "$ProductDetailPageURL$", sProductDetailPageURL, false);
            }
            if (StringFunctions.InStr(-1, sContent, "$ProductDesc2$", false) != 0)
            {
                string sText = "";
                if (lProductID == 0) lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                if (lProductID != 0)
                {
                    sText = DataMethods.gsGetDBValue(oClientInfo, "Name2", "tdProductDesc", "ProductID=" + lProductID + " AND Language=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (sText.bIsNullOrEmpty()) sText = DataMethods.gsGetDBValue(oClientInfo, "Name2", "tdProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                sContent = StringFunctions.Replace(sContent, "$ProductDesc2$", sText, false);
            }

            // The main picture is the first image document, by WSPD.PosID, that is referenced to
            // the product with reference type 2, is flagged Detail=-1 in the shop product
            // documents and has no positive PrivateDocID. Its link replaces the placeholder, which
            // becomes empty when no document is found.
            if (StringFunctions.InStr(-1, sContent, "$ProductMainPicture$", false) != 0)
            {
                string lsPicURL = String.Empty;
                if (lProductID == 0) lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                if (lProductID != 0)
                {
                    string sSQLString, sTablename;
                    string sSorting = "Top 1 d.DocumentID";
                    sTablename = "tdDocuments d INNER JOIN tdDocumentReferences dr ON d.DocumentID=dr.DocumentID INNER JOIN tsDocumentReferenceTypes drt ON dr.TypeID=drt.TypeID INNER JOIN tsDocumentTypes dt ON d.DocumentType=dt.DocumentTypeID";
                    sTablename += " INNER JOIN tdWebShopProductDocuments WSPD ON WSPD.DocumentID=d.DocumentID  ";

                    sSQLString = "dt.DocumentType='" + "image" + "'" + "  AND ISNULL(d.PrivateDocID,0)<=0 ";
                    sSQLString = sSQLString + " AND dr.ReferenceID=" + lProductID + " AND drt.TypeID=2 ";

                    sSQLString = sSQLString.gsClauseAnd(" WSPD.Detail=-1  AND WSPD.ProductID=" + lProductID + " ");

                    FastRecordset oRS = DataMethods.gfrsGetFastRecordset(oClientInfo, sSorting, sTablename, sSQLString, "", " WSPD.PosID ", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!oRS.EOF)
                    {
                        string sDocURL = "";
                        lsPicURL = DocDocumentsT.gsGetDocumentLink(oClientInfo, moPortalInfo.bSSL, oRS[0].lValue, false, "", ref sDocURL,"", false);
                    }
                }
                sContent = StringFunctions.Replace(sContent, "$ProductMainPicture$", lsPicURL, false);

            }

            if (StringFunctions.InStr(-1, sContent, "$ProductAttribute_", false) != 0)
            {
                if (lProductID == 0) lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                if (lProductID != 0)
                {
                    sContent = msReplaceAttributePlaceholders(oClientInfo, sContent, 2000, lProductID);
                }
            }

            if (StringFunctions.InStr(-1, sContent, "$ProductCatalogDescription$", false) != 0)
            {
                // The catalog ID is read here regardless of any earlier value; the two
                // placeholders below read it only if it is still 0.
                lCatalogID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
                if (lCatalogID != 0) text = DataMethods.gsGetDBValue(oClientInfo, "MetaDescription", "tdProductCatalogDesc", "CatalogID=" + lCatalogID + " AND Language=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sContent = StringFunctions.Replace(sContent, "$ProductCatalogDescription$", text, false);
                text = "";
            }

            if (StringFunctions.InStr(-1, sContent, "$ProductCatalogKeywords$", false) != 0)
            {
                if (lCatalogID == 0) lCatalogID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
                if (lCatalogID != 0) text = DataMethods.gsGetDBValue(oClientInfo, "MetaKeywords", "tdProductCatalogDesc", "CatalogID=" + lCatalogID + " AND Language=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sContent = StringFunctions.Replace(sContent, "$ProductCatalogKeywords$", text, false);
                text = "";
            }

            if (StringFunctions.InStr(-1, sContent, "$ProductCatalogDesc$", false) != 0)
            {
                string lsCatDesc = "";
                if (lCatalogID == 0) lCatalogID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
                if (lCatalogID != 0)
                {
                    lsCatDesc = DataMethods.gsGetDBValue(oClientInfo, "CatalogDesc", "tdProductCatalogDesc", "CatalogID=" + lCatalogID + " AND Language=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lsCatDesc.bIsNullOrEmpty()) lsCatDesc = DataMethods.gsGetDBValue(oClientInfo, "CatalogDesc", "tdProductCatalogs", "CatalogID=" + lCatalogID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                sContent = StringFunctions.Replace(sContent, "$ProductCatalogDesc$", lsCatDesc, false);
            }




            // TextID is read once for all the portal text placeholders below.
            int lTextID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "TextID");
            if (StringFunctions.InStr(-1, sContent, "$PortalTextDescription$", false) != 0)
            {
                if (lTextID != 0) text = DataMethods.gsGetDBValue(oClientInfo, "MetaDescription", "tdWPTextContents", "TextID=" + lTextID + " AND LanguageID=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sContent = StringFunctions.Replace(sContent, "$PortalTextDescription$", text, false);
                text = "";
            }

            if (StringFunctions.InStr(-1, sContent, "$PortalTextKeywords$", false) != 0)
            {
                if (lTextID != 0) text = DataMethods.gsGetDBValue(oClientInfo, "MetaKeywords", "tdWPTextContents", "TextID=" + lTextID + " AND LanguageID=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sContent = StringFunctions.Replace(sContent, "$PortalTextKeywords$", text, false);
                text = "";
            }

            if (StringFunctions.InStr(-1, sContent, "$TextDesc$", false) != 0)
            {
                if (lTextID != 0) text = DataMethods.gsGetDBValue(oClientInfo, "TextDesc", "tdWPTexts", "TextID=" + lTextID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sContent = StringFunctions.Replace(sContent, "$TextDesc$", text, false);
                text = "";
            }

            if (StringFunctions.InStr(-1, sContent, "$TextHeader$", false) != 0)
            {
                if (lTextID != 0) text = DataMethods.gsGetDBValue(oClientInfo, "TextHeader", "tdWPTextContents", "TextID=" + lTextID.ToString() + " AND LanguageID=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sContent = StringFunctions.Replace(sContent, "$TextHeader$", text, false);
                text = "";
            }


            // TextGroup is a string parameter; when it is empty, the group placeholders become
            // empty text.
            string sTextGroup = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "TextGroup");
            if (StringFunctions.InStr(-1, sContent, "$PortalTextGroupDescription$", false) != 0)
            {
                if (!String.IsNullOrEmpty(sTextGroup)) text = DataMethods.gsGetDBValue(oClientInfo, "MetaDescription", "tdWPTextGroupDirectNames", "TextGroupName=" + sTextGroup.gs2Sql() + " AND Language=" + sLanguageID.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sContent = StringFunctions.Replace(sContent, "$PortalTextGroupDescription$", text, false);
                text = "";
            }


            if (StringFunctions.InStr(-1, sContent, "$PortalTextGroupKeywords$", false) != 0)
            {
                if (!String.IsNullOrEmpty(sTextGroup)) text = DataMethods.gsGetDBValue(oClientInfo, "MetaKeywords", "tdWPTextGroupDirectNames", "TextGroupName=" + sTextGroup.gs2Sql() + " AND Language=" + sLanguageID.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sContent = StringFunctions.Replace(sContent, "$PortalTextGroupKeywords$", text, false);
                text = "";
            }

            
            // The Or variants prefer the portal text when TextID is above 0 and use the text group
            // only otherwise.
            if (StringFunctions.InStr(-1, sContent, "$PortalTextOrGroupKeywords$", false) != 0)
            {
                if (lTextID > 0)
                    text = DataMethods.gsGetDBValue(oClientInfo, "MetaKeywords", "tdWPTextContents", "TextID=" + lTextID + " AND LanguageID=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                else if (!String.IsNullOrEmpty(sTextGroup))
                    text = DataMethods.gsGetDBValue(oClientInfo, "MetaKeywords", "tdWPTextGroupDirectNames", "TextGroupName=" + sTextGroup.gs2Sql() + " AND Language=" + sLanguageID.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sContent = StringFunctions.Replace(sContent, "$PortalTextOrGroupKeywords$", text, false);
                text = "";
            }


            if (StringFunctions.InStr(-1, sContent, "$PortalTextOrGroupDescription$", false) != 0)
            {
                if (lTextID > 0)
                    text = DataMethods.gsGetDBValue(oClientInfo, "MetaDescription", "tdWPTextContents", "TextID=" + lTextID + " AND LanguageID=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                else if (!String.IsNullOrEmpty(sTextGroup))
                    text = DataMethods.gsGetDBValue(oClientInfo, "MetaDescription", "tdWPTextGroupDirectNames", "TextGroupName=" + sTextGroup.gs2Sql() + " AND Language=" + sLanguageID.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                sContent = StringFunctions.Replace(sContent, "$PortalTextOrGroupDescription$", text, false);
                text = "";
            }
            
            // CRMEventID is read once for both event placeholders, which use the event's own meta
            // columns.
            int lEventID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CRMEventID");
            if (StringFunctions.InStr(-1, sContent, "$EventDescription$", false) != 0)
            {
                if (lEventID != 0) text = DataMethods.gsGetDBValue(oClientInfo, "MetaDescription", "tdCRMEvents", "CRMEventID=" + lEventID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sContent = StringFunctions.Replace(sContent, "$EventDescription$", text, false);
                text = "";

            }

            if (StringFunctions.InStr(-1, sContent, "$EventKeywords$", false) != 0)
            {
                if (lEventID != 0) text = DataMethods.gsGetDBValue(oClientInfo, "MetaKeywords", "tdCRMEvents", "CRMEventID=" + lEventID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sContent = StringFunctions.Replace(sContent, "$EventKeywords$", text, false);
                text = "";
            }


            // Knowledge base keywords and descriptions come from tdWPGeneralDirectNames rows with
            // EntityID 7900 and the entry as RecordID.
            int lKnowledgeBaseID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "KnowledgebaseID");

            if (StringFunctions.InStr(-1, sContent, "$KnowledgeBaseKeywords$", false) != 0)
            {
                if (lKnowledgeBaseID != 0) text = DataMethods.gsGetDBValue(oClientInfo, "MetaKeywords", "tdWPGeneralDirectNames", "EntityID=7900 AND RecordID=" + lKnowledgeBaseID.ToString() + " AND LanguageID=" + sLanguageID.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sContent = StringFunctions.Replace(sContent, "$KnowledgeBaseKeywords$", text, false);
                text = "";

            }

            if (StringFunctions.InStr(-1, sContent, "$KnowledgeBaseDescription$", false) != 0)
            {
                if (lKnowledgeBaseID != 0) text = DataMethods.gsGetDBValue(oClientInfo, "MetaDescription", "tdWPGeneralDirectNames", "EntityID=7900 AND RecordID=" + lKnowledgeBaseID.ToString() + " AND LanguageID=" + sLanguageID.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sContent = StringFunctions.Replace(sContent, "$KnowledgeBaseDescription$", text, false);
                text = "";
            }

            if (StringFunctions.InStr(-1, sContent, "$KnowledgeBaseEntryDesc$", false) != 0)
            {
                String lsBody = "";
                if (lKnowledgeBaseID != 0)
                {
                    lsBody = DataMethods.gsGetDBValue(oClientInfo, "EntryDesc", "tdKnowledgeBaseTexts", "KnowledgebaseID=" + lKnowledgeBaseID.ToString() + " AND LanguageID=" + DataTools.gsStr2Sql(sLanguageID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lsBody.bIsNullOrEmpty()) lsBody = DataMethods.gsGetDBValue(oClientInfo, "EntryDesc", "tdKnowledgeBase", "KnowledgebaseID=" + lKnowledgeBaseID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                sContent = StringFunctions.Replace(sContent, "$KnowledgeBaseEntryDesc$", lsBody, false);
            }




            return sContent;

        }
        #region msReplaceAttributePlaceholders
        /// <summary>
        /// Replaces $&lt;Entity&gt;Attribute_&lt;key&gt;$ with the value of column Attr_&lt;key&gt;
        /// in tdAttributeValues for the given entity and record. Only entity 2000, mapped to
        /// Product, is handled; any other ID returns the content unchanged. Each call handles the
        /// first placeholder found and recurses for the next one.
        /// </summary>
        private string msReplaceAttributePlaceholders(ClientInfo oClientInfo, string sContent, int lEntityID, int lRecordID)
        {
            string sEntityName = "";
            switch (lEntityID)
            {
                case 2000:
                    sEntityName = "Product";
                    break;
                default:
                    break;
            }
            if (sEntityName.bIsNullOrEmpty()) return sContent;

            string sAttrKeyName = "";
            string sReplaceValue = "";
            string sSearch = "$" + sEntityName + "Attribute_";
            int lPlaceHolderStart, lNrMax;
            // InStr gives a 1-based position, and 0 when the prefix is absent.
            lPlaceHolderStart = StringFunctions.InStr(-1, sContent, sSearch, false);
            if (lPlaceHolderStart == 0) return sContent;
            // The key is read character by character after the prefix, up to the next $. For
            // $ProductAttribute_Color$ at position 1 the prefix length is 18, so reading starts at
            // position 19 and collects Color.
            int lSearchChars = sSearch.Length;
            lNrMax = StringFunctions.Len(sContent);
            string sChar;
            while (true)
            {
                sChar = StringFunctions.Mid(sContent, lPlaceHolderStart + lSearchChars, 1);
                if (sChar == "$") break;
                lSearchChars++;
                // The loop stops once the counter exceeds the content length, so an unterminated
                // placeholder also ends it. Its key then does not match in the Replace below, the
                // next search finds the same start, and the recursion stops.
                if (lSearchChars > lNrMax) break;
                sAttrKeyName += sChar;
            }
            if (sAttrKeyName.bIsNotNullOrEmpty())
            {
                // If the lookup throws, the failure is logged and the value stays empty, so the
                // placeholder is replaced with empty text.
                try
                {
                    sReplaceValue = DataMethods.gsGetDBValue(oClientInfo, "Attr_" + sAttrKeyName, "tdAttributeValues", "EntityID=" + lEntityID + " AND RecordID=" + lRecordID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                }
                catch 
                {
                    oClientInfo.LogSysEvent("WPPage.msReplaceAttributePlaceholders() - Kennzeichen existiert nicht: Attr_" + sAttrKeyName);
                }
            }
            sContent = StringFunctions.Replace(sContent, sSearch + sAttrKeyName + "$", sReplaceValue, false);
            int lNextStart = StringFunctions.InStr(-1, sContent, sSearch, false);
            // Recursion continues only while a placeholder is found after the current start. A
            // placeholder that could not be replaced still sits at the same position and so ends
            // the recursion.
            if (lNextStart > lPlaceHolderStart)
            {
                // Folgeplatzhalter noch ersetzen
                return msReplaceAttributePlaceholders(oClientInfo, sContent, lEntityID, lRecordID);
            }
            return sContent;

        }
        #endregion

    }
}
