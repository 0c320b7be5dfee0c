/*
 * Builds page HTML from element rows in tdWPElements. To draw an element, the code reads its
 * type's class names, creates that class, calls bInit, checks gbElementIsAllowed and calls the
 * overridden bDraw. bDrawElement does this for one given ID; bDrawChildElements does it for every
 * row whose ParentElement is this element and applies the page's inheritance rules. Both keep a
 * per-element counter in the session cache to stop runaway recursion. Short texts and properties
 * load lazily, from the global memory cache outside edit mode or from the database otherwise.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;


namespace dorrador.FrontendApp.WebPortal.Base
{
    /// <summary>
    /// Struktur WPElement
    /// enthält alle benötigten Daten um ein GUI Element im Content Management System zu erzeugen.
    /// </summary>
    public class WPElement
    {
        /// <summary>
        /// Portal, page and element identity are set only by bInit, and every member that queries
        /// data depends on it having run.
        /// </summary>
        protected PortalInfo moPortalInfo;
        private WPElement moParentElement;
        /// <summary>
        /// Null means the texts are not loaded yet. gsGetShortText also appends default-language
        /// fallbacks to this list.
        /// </summary>
        private List<DynamicObject> moShortTexts;        
        private int mlPageID;
        protected int mlElementID;
        protected string msElementName;
        protected int mlElementType;
        protected DynamicObject moProps;
        protected WPPage moPage;
        /// <summary>
        /// Set by bReadProps so that properties are read only once per instance.
        /// </summary>
        private bool mbPropsRead=false;

        public WPElement oParentElement
        {
            get { return moParentElement; }
            set { moParentElement = value; }
        }


        public string sElementName { get { return msElementName; } set { msElementName = value; } }
        public int lElementID { get { return mlElementID; } set { mlElementID = value; } }
        public int lElementType { get { return mlElementType; } set { mlElementType = value; } }

        

        public List<DynamicObject> oShortTexts
        {
            // The first read loads the texts for the portal language. Assigning a list replaces
            // them and skips that load.
            get { if (moShortTexts == null) mbReadShortTexts(); return moShortTexts; }
            set { moShortTexts = value; }
        }

        /// <summary>
        /// DynamicObjet mit allen Eigenschaften des WPElements
        /// ist per Default leer
        /// </summary>
        public DynamicObject oProps
        {
            get
            {
                // The getter never returns null, but it holds values only after bReadProps has
                // run.
                if (moProps == null)
                    moProps = new DynamicObject();

                return moProps;
            }
        }
        /// <summary>
        /// hierarchische Position des Seitenelements
        /// </summary>
        public int lPageID
        {
            // Zero marks "not loaded", so an element whose stored PageID is 0 queries again on
            // every access.
            get { if (mlPageID == 0) mlPageID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "PageID", "tdWPElements", "ElementID=" + mlElementID.ToString(),0,PublicEnums.wfEnumDataSources.wfDataSourceCache); return mlPageID; }
        }

        public virtual bool bDraw(FastString osHTML)
        {
            // Placeholder output for the base class; element types override this to render
            // themselves.
            osHTML.bAppend("<div>BaseElement</div>");

            return true;
        }

        /// <summary>
        /// Führt ein WebElement aus und hängt den gerenderten Inhalt an osHTML 
        /// </summary>
        public virtual bool bDrawElement(FastString osHTML, int lElementID)
        {
            return bDrawElement(osHTML, lElementID, null);
        }

        public virtual bool bDrawElement(FastString osHTML, int lElementID, WPElement oParentElement)
        {
            WPElement oElement;
            FastRecordset frs;
            string sClass, sBusinessComponent, sElementName;
            int lElementType;

            // The limit is taken from the session cache and defaults to 1000. Once Security_<ID>
            // reaches it, the call returns true with no output. This method never clears the
            // counter, and bDrawChildElements reads and clears the same key, so both share one
            // count per element ID.
            int lMaxRecursionCounter= moPortalInfo.oClientInfo.oSessionCache.glGetValue("WebPortalElement", "ChildElements", "MaxRecursionCounter", 1000);
            int lSecurityCounter = moPortalInfo.oClientInfo.oSessionCache.glGetValue("WebPortalElement", "ChildElements", "Security_" + lElementID.ToString(), 0);
            if (lSecurityCounter >= lMaxRecursionCounter) 
                return true; // um eine Endlose Rekursion zu vermeiden wird hier Abgebrochen

            lSecurityCounter++;
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortalElement", "ChildElements", "Security_" + lElementID.ToString(), lSecurityCounter);

            // BusinessComponent lands in sClass and BusinessTaskFullName in sBusinessComponent.
            // CreateObject therefore receives them in column order, the same order
            // bDrawChildElements passes them.
            frs = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "et.BusinessComponent,et.BusinessTaskFullName, e.ElementName, e.ElementType",
                                                        "tdWPElements e INNER JOIN tdWPElementTypes et ON e.ElementType=et.TypeID", "ElementID=" + lElementID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceCache);

            // Only a missing element row gives false. A failed creation, a denied check or the
            // recursion stop all still return true.
            if (frs.EOF) return false;

            sClass = frs[0].sValue;
            sBusinessComponent = frs[1].sValue;
            sElementName = frs[2].sValue;
            lElementType = frs[3].lValue;
            frs.Close();

            oElement = null;
            try
            {
                // Creation errors are caught and logged, so one broken element type leaves a gap
                // in the page instead of ending the render.
                oElement = (WPElement)BasicFunctions.CreateObject(sClass, sBusinessComponent);
            }
            catch 
            {
                moPortalInfo.oClientInfo.LogSysEvent("Error creating WPElement:" + sBusinessComponent);
            }

            if (oElement != null)
            {
              // bInit must run before bIsAllowed and bDraw, because both use the portal info and
              // element ID it stores. A parent is set only when one was passed in.
              oElement.bInit(moPortalInfo, moPage, lElementID,sElementName, lElementType);
              if (oParentElement != null) oElement.oParentElement = oParentElement;
            
              if (oElement.bIsAllowed())
                  oElement.bDraw(osHTML);
            }

            return true;
        }

        /// <summary>
        /// wird vor allem für das aufrufen der Childelements von WPPage und Containern benötigt
        /// </summary>
        /// <param name="osHTML"></param>
        /// <returns></returns>
        public virtual bool bDrawChildElements(FastString osHTML)
        {
            // The page's child container outputs the child page HTML that was already rendered, in
            // place of its own children. The recursion counter is not touched on this path.
            if (moPage.lChildContainer == mlElementID) // Das ist das Element das die Unterelemente enthält
            {
                osHTML.bAppend(moPage.osChildPageHTML.sString);
                return true;
            }

            FastRecordset frsChildren, frs;
            string sSQL, sElementName, sBusinessComponent, sClass;
            int lElementID, lElementType, lOverwriteElementID;
            WPElement oChildElement;
            bool bVisible;
            int lInheritMode;

            int lSecurityCounter = 0;
            // Each nested entry for the same element raises Security_<ID>. At 999 the call
            // proceeds and stores 1000, and the next entry sees more than 999 and returns true
            // with no output.
            lSecurityCounter = moPortalInfo.oClientInfo.oSessionCache.glGetValue("WebPortalElement","ChildElements", "Security_" + mlElementID.ToString(), 0);
            if (lSecurityCounter > 999) 
                return true; // um eine Endlose Rekursion zu vermeiden wird hier Abgebrochen

            lSecurityCounter++;
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortalElement", "ChildElements", "Security_" + mlElementID.ToString(), lSecurityCounter);

            // Alle Childelements abfragen
            QueryParams oQP = new QueryParams();
            oQP.AddParamLong("ElementID", mlElementID);
            // Children are ordered by ElementIndex, with ElementID breaking ties.
            frsChildren = DataMethods.gfrsGetFastRecordsetPQ(moPortalInfo.oClientInfo, "e.ElementID,e.ElementName,et.BusinessComponent,et.BusinessTaskFullName,e.ElementType,e.OverwriteElementID,e.InheritMode",
                                                        "tdWPElements e INNER JOIN tdWPElementTypes et ON e.ElementType=et.TypeID", "ParentElement=@ElementID", oQP, "", "ElementIndex,ElementID", PublicEnums.wfEnumDataSources.wfDataSourceCache);

            while (!frsChildren.EOF)
            {
                lElementID = frsChildren[0].lValue;
                sElementName = frsChildren[1].sValue;
                sBusinessComponent = frsChildren[2].sValue;
                sClass = frsChildren[3].sValue;
                lElementType = frsChildren[4].lValue;
                lOverwriteElementID = frsChildren[5].lValue;
                lInheritMode = frsChildren[6].lValue;

                // InheritMode 1 keeps a child only when the current page is this page, InheritMode
                // 2 only when it is not, and any other value adds no rule.
                bVisible = true;
                // nur anzeigen wenn der Redirect mit der aktuellen Fatherpage übereinstimmt
                if (lInheritMode == 1)
                {
                    if (moPage.lCurrentPageID != moPage.lPageID)
                        bVisible = false;
                }
                else if (lInheritMode == 2)
                {
                    if (moPage.lCurrentPageID == moPage.lPageID)
                        bVisible = false;
                }

                // kein Overwrite anzeigen, wird nur bei Inherit per Redirect angezeigt
                if (lOverwriteElementID != 0)
                    bVisible = false;
                else if (moPage.bInheritMode) //Wir gehen in den Vererbungsmodus. Falls ein inheritables Element existiert, soll dieses angezeigt werden.
                {
                    // A child with an OverwriteElementID is hidden. Otherwise, in inherit mode,
                    // the page may name a replacement element whose ID, name, classes and type
                    // take the child's place at the same position. The InheritMode check above
                    // still uses the child's own row, and if the replacement row is missing the
                    // child is drawn unchanged.
                    int lInheritElementID = moPage.glGetInheritElement(lElementID);
                    if (lInheritElementID != 0)
                    {
                        frs = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "e.ElementID,e.ElementName,et.BusinessComponent,et.BusinessTaskFullName,e.ElementType",
                                              "tdWPElements e INNER JOIN tdWPElementTypes et ON e.ElementType=et.TypeID", "e.ElementID=" + lInheritElementID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceCache);
                        if (!frs.EOF)
                        {
                            lElementID = frs[0].lValue;
                            sElementName = frs[1].sValue;
                            sBusinessComponent = frs[2].sValue;
                            sClass = frs[3].sValue;
                            lElementType = frs[4].lValue;
                        }
                    }
                }

                if (bVisible == true)
                {
                    oChildElement = null;
                    try
                    {
                        oChildElement = (WPElement)BasicFunctions.CreateObject(sBusinessComponent, sClass);
                    }
                    catch
                    {
                        moPortalInfo.oClientInfo.LogSysEvent("Error creating WPElement:" + sClass);
                    }

                    if (oChildElement != null)
                    {
                        // As in bDrawElement, bInit runs before the permission check and drawing,
                        // but no parent element is assigned here.
                        oChildElement.bInit(moPortalInfo, moPage, lElementID, sElementName, lElementType);

                        if (oChildElement.bIsAllowed())
                            oChildElement.bDraw(osHTML);
                    }
                }

                frsChildren.MoveNext();

            }

            // Clearing the key means the counter only measures nesting that is still open, so
            // later sequential calls start again from zero.
            moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortalElement", "ChildElements", "Security_" + mlElementID.ToString());
            return true;
        }


        public virtual bool bInit(PortalInfo oPortalInfo, WPPage oPage, int lElementID, string sElementName, int lElementType)
        {
            // This only stores state. Every element that gets drawn must receive this call before
            // any lookups.
            moPortalInfo = oPortalInfo;
            moPage = oPage;
            mlElementID = lElementID;
            msElementName = sElementName;
            mlElementType = lElementType;

            return true;
        }

        public string gsGetShortText(string sTextName)
        {
            string sValue = string.Empty;

            // With the global memory cache on, enabled for the portal and not in edit mode, the
            // text comes from CacheTools and the instance list is not used.
            if (moPortalInfo.oClientInfo.oGlobalMemoryCache.bUseCache() && moPortalInfo.bUseGlobalCache && !moPortalInfo.bInEditMode)
            {

                return CacheTools.gsGetElementShortTextCache(moPortalInfo, lElementID, sTextName);

            }
            else
            {

                if (moShortTexts == null)
                {
                    if (!mbReadShortTexts())
                        return sValue;
                }


                DynamicObject oText = moShortTexts.Find(new Predicate<DynamicObject>(t => t.get_sProp("TextName", "") == sTextName));
                // A miss in the portal language falls back to the default text language, compared
                // case-insensitively. When the two languages are equal, a miss simply returns an
                // empty string.
                if (oText != null)
                    sValue = oText.get_sProp("TextContent", "");
                else if (moPortalInfo.sLanguage.ToLower() != moPortalInfo.sDefaultTextLanguage.ToLower())
                {

                    QueryParams oQP = new QueryParams();
                    oQP.AddParam("LanguageID", moPortalInfo.sDefaultTextLanguage);
                    oQP.AddParam("TextName", sTextName);
                    oQP.AddParam("ElementID", lElementID);

                    sValue = DataMethods.gsGetDBValuePQ(moPortalInfo.oClientInfo, "TextContent", "tdWPElementTexts", "ElementID=@ElementID AND TextName=@TextName AND LanguageID=@LanguageID",
                                                    oQP, "", PublicEnums.wfEnumDataSources.wfDataSourceCache);

                    // The fallback result is stored under the requested name even when it is
                    // empty, so the next lookup for that name finds it without another query.
                    DynamicObject o = new DynamicObject();
                    o.set_Prop("TextContent", sValue);
                    o.set_Prop("TextName", sTextName);
                    moShortTexts.Add(o);

                }
                    return sValue;
            }
        }
        

        private bool mbReadShortTexts()
        {
            // Texts already present, including a list assigned through oShortTexts, are kept and
            // not reloaded.
            if (moShortTexts != null)
                return true;

            QueryParams oQP = new QueryParams();
            oQP.AddParam("LanguageID", moPortalInfo.sLanguage);
            oQP.AddParam("ElementID", lElementID);

            Recordset rs = DataMethods.grsGetDBRecordsetCachePQ(moPortalInfo.oClientInfo, "TextName,TextContent", "tdWPElementTexts", "ElementID=@ElementID AND LanguageID=@LanguageID", oQP,"","",PublicEnums.wfEnumDataSources.wfDataSourceCache);
            moShortTexts=rs.goDynObjectList();
            return true;
        }
                

        public virtual bool bReadProps()
        {
            // Properties load once per instance; later calls return true even if the edit mode or
            // cache settings have changed since.
            if (mbPropsRead)
                return true;

            if (moPortalInfo.oClientInfo.oGlobalMemoryCache.bUseCache() && moPortalInfo.bUseGlobalCache && !moPortalInfo.bInEditMode)
            {

                // The cached path replaces moProps entirely, dropping any values set earlier
                // through oProps.
                moProps = CacheTools.goGetElementProprtiesCache(moPortalInfo, lElementID);

            }
            else
            {

                // The database path keeps any existing object and adds each PropertyName and
                // PropertyValue pair to it as strings.
                if (moProps == null)
                    moProps = new DynamicObject();

                FastRecordset frs = DataMethods.gfrsGetFastRecordsetCache(moPortalInfo.oClientInfo, "PropertyName,PropertyValue", "tdWPElementProperties", "ElementID=" + mlElementID.ToString());
                while (!frs.EOF)
                {
                    moProps.set_Prop(frs[0].sValue, frs[1].sValue);
                    frs.MoveNext();
                }
                frs.Close();

            }

            mbPropsRead = true;

            return true;
        }

        public virtual bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            // Hook for element types; the base does nothing and reports success.
            return true;
        }

        public virtual bool bExecuteCmd()
        {
            return true;
        }

        public bool bIsAllowed()
        {
            // Uses this element's ID, so bInit must already have set moPortalInfo and the ID.
            return gbElementIsAllowed(moPortalInfo, lElementID);
        }

        public static bool gbElementIsAllowed(PortalInfo oPortalInfo, int lElementID)
        {
            FastRecordset frs;
            DateTime dtFrom, dtTo;
            int lShowCondition;
            bool bCheckRights;

            frs = DataMethods.gfrsGetFastRecordsetCachePQ(oPortalInfo.oClientInfo, "ShowDateFrom,ShowDateTo,ShowCondition,CheckRights",
                                                       "tdWPElements", "ElementID=@ElementID", new QueryParams("ElementID",lElementID), "", "", PublicEnums.wfEnumDataSources.wfDataSourceCache);

            // An element without a row in tdWPElements is never allowed.
            if (frs.EOF)
                return false;

            dtFrom = frs[0].dtValue;
            dtTo = frs[1].dtValue;
            lShowCondition = frs[2].lValue;
            bCheckRights = frs[3].bValue;

            // A bound applies only when gbDate accepts it. The element is hidden before
            // ShowDateFrom or after ShowDateTo, so today equal to either bound still passes.
            if (DataTypeFunctions.gbDate(dtFrom))
            {
                if (DateTime.Today < dtFrom)
                    return false;
            }
            if (DataTypeFunctions.gbDate(dtTo))
            {
                if (DateTime.Today > dtTo)
                    return false;
            }

            // Checks run in order, and the first failure returns false: dates first, then the
            // show-condition script when ShowCondition is non-zero, then rights when CheckRights
            // is set.
            if (lShowCondition != 0) // Showcondition-Script-Abfrage
            {
                if (!Toolfunctions.gbCheckShowCondition(oPortalInfo, lShowCondition, lElementID))
                    return false;
            }

            if (bCheckRights)
            {
                if (!Toolfunctions.gbCheckRights(oPortalInfo, lElementID, wfEnumRecordEntityIDs.wfElement))
                    return false;
            }

            return true;
        }
    }
}
