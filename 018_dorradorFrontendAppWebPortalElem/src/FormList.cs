/*
 * Renders a paged list element. It loads a named data source definition from tdWPDatasources and
 * builds the SQL clause from the definition, named and user clauses, stored filter values and
 * event handlers. It then counts the matching records and fetches one page of rows. For each row
 * it publishes the row's key as a WebPortal parameter, keeps the page recordset in the session
 * cache, and draws the list's child form element inside an optional row tag. Page number, records
 * per page, sort field and last clicked row are kept as WebPortal parameters keyed by element ID,
 * and the values changed per row are restored after the loop.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using static dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
    /// <summary>
    /// List element that repeats one child form element once per record of its data source,
    /// wrapping the rows in a configurable container tag.
    /// </summary>
    public class FormList : WPElement
    {

        /// <summary>
        /// Appends the list's HTML to osHTML. Returns false when the properties cannot be read, the
        /// data source definition is not found or no page recordset is obtained. Returns true
        /// otherwise, including when no data source is configured, when only a count is stored or
        /// when no child form exists.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {

            string sElementClass;
            string sRecordClass;
            string sRecordAlterClass;
            string sRecordInactiveClass;
            string sEmptyClass;
            string sRowMouseOverClass;
            string sRowActiveClass;
            string sResetParamValue;
            string sLastClickedListID;

            Recordset oRS;
            string sDataSourceName;
            string sDataSourceClause;
            string sDataSourceBaseClause;
            string sUserClause;
            int lRecordsPerPage;
            int lOrderFieldID;
            string sResetParam;
            int lShowFrom;
            int lShowTo;
            // Stays 0 unless UseFilterEntity is set, in which case it takes the FilterEntity
            // column of the data source row.
            int lFilterEntity = 0;
            int lNoOfCountElementID;

            int lFormElementID;
            int lFormElementType;

            string sRowLink;
            string sListContainer;
            string sRecordElement;
            bool bRowClickable;
            bool bUseFilterEntity;
            bool bTableList;
            int lRowLinkPage;
            // Set from the ResetParamWhenReselectFailed property; used after the loop to clear the
            // selection when no row matched the last click.
            bool bResetPageWhenResetParamWhenReselectFailed;
            bool bDontResetRecordsPerPage;
            bool bNoSearch;
            bool bResetPageOnSearch;

            // Fills oProps; every property lookup below depends on it.
            if (!bReadProps()) return false;

            // Properties auslesen
            sElementClass = oProps.get_sProp("WPFormatExt", "");
            // Each CSS class is taken from its ...Ext property first and falls back to the
            // matching Class... property when that is empty.
            if (sElementClass.bIsNullOrEmpty()) sElementClass = oProps.get_sProp("Class", "");

            sRecordClass = oProps.get_sProp("WPFormatRowExt", "");
            if (sRecordClass.bIsNullOrEmpty()) sRecordClass = oProps.get_sProp("ClassFormatRow", "");

            sRecordAlterClass = oProps.get_sProp("WPFormatRowAExt", "");
            if (sRecordAlterClass.bIsNullOrEmpty()) sRecordAlterClass = oProps.get_sProp("ClassFormatRowA", "");

            sEmptyClass = oProps.get_sProp("WPFormatEmptyTextExt", "");
            if (sEmptyClass.bIsNullOrEmpty()) sEmptyClass = oProps.get_sProp("ClassEmptyText", "");


            sRowMouseOverClass = oProps.get_sProp("WPFormatRowMouseOverExt", "");
            // Mouse-over and active classes are only used on clickable or selected rows further
            // down.
            if (string.IsNullOrEmpty(sRowMouseOverClass)) sRowMouseOverClass = oProps.get_sProp("ClassFormatRowMouseOver", "");

            sRowActiveClass = oProps.get_sProp("WPFormatRowActiveExt", "");
            if (string.IsNullOrEmpty(sRowActiveClass)) sRowActiveClass = oProps.get_sProp("ClassFormatRowActive", "");



            // RowAsLink makes each row navigate on click; ListAsHTMLTable forces table and tr tags
            // regardless of the HTMLTag properties.
            bRowClickable = oProps.get_bProp("RowAsLink", false);
            bTableList = oProps.get_bProp("ListAsHTMLTable", false);

            lRowLinkPage = oProps.get_lProp("RowLinkTargetPage", 0);
            // A target page of 0 means the row links point back to the page currently being drawn.
            if (lRowLinkPage == 0)
                lRowLinkPage = moPage.lCurrentPageID;

            // Datasource, default Paging und UserClause auslesen
            sDataSourceName = oProps.get_sProp("DatasourceName", "");

            // DataSourceClause and UserClause are names of rows in tdWPDataSourceClauses, not SQL
            // text; the SQL is looked up by name below.
            sDataSourceClause = oProps.get_sProp("DataSourceClause", "");

            sUserClause = oProps.get_sProp("UserClause", "");


            // Not final: a positive session value overrides it, and 200 is used when both are 0.
            lRecordsPerPage = oProps.get_lProp("RecordsPerPage", 0);

            lOrderFieldID = oProps.get_lProp("OrderFieldID", 0);

            // Name of a WebPortal parameter; when its value differs from the one seen on the
            // previous render, the list goes back to page 1.
            sResetParam = oProps.get_sProp("ResetParam", "");

            // ShowFrom and ShowTo are row positions within the current page, counted from 1; 0
            // switches the respective bound off.
            lShowFrom = oProps.get_lProp("ShowFrom", 0);
            lShowTo = oProps.get_lProp("ShowTo", 0);

            bUseFilterEntity = oProps.get_bProp("UseFilterEntity", false);
            bResetPageWhenResetParamWhenReselectFailed = oProps.get_bProp("ResetParamWhenReselectFailed", false);

            bDontResetRecordsPerPage = oProps.get_bProp("DontResetRecordsPerPage", false);

            bNoSearch = oProps.get_bProp("NoSearch", false);
            // Only acts when a page number is already stored and the ProductSearchSubmitted
            // parameter reads -1.
            bResetPageOnSearch = oProps.get_bProp("ResetPageOnSearch", false);

            // Read directly from tdWPElementProperties rather than through oProps. A value above 0
            // switches the element into count-only mode further down, and the property is reset to
            // "0" when the named element has no child elements.
            lNoOfCountElementID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "PropertyValue", "tdWPElementProperties", "PropertyName='OnlyCountElementID' AND ElementID=" + lElementID, 0, wfEnumDataSources.wfDataSourceClient);

            // Container - bzw. Zeilenformatierung auslesen
            if (bTableList)
            {
                // Table mode fixes the container and row tags, so the HTMLTag properties are
                // ignored.
                sListContainer = "table";
                sRecordElement = "tr";
            }
            else
            {
                sListContainer = oProps.get_sProp("HTMLTagContainer", "");
                sRecordElement = oProps.get_sProp("HTMLTagRecord", "");

                // Empty tag properties default to div, while the literal value none becomes an
                // empty string, which suppresses that tag both when opening and when closing.
                if (String.IsNullOrEmpty(sListContainer))
                    sListContainer = "div";

                if (String.IsNullOrEmpty(sRecordElement))
                    sRecordElement = "div";

                if (sListContainer == "none")
                    sListContainer = String.Empty;

                if (sRecordElement == "none")
                    sRecordElement = String.Empty;
            }

            // Without a data source there is nothing to list; returns before any HTML is written.
            if (sDataSourceName.bIsNullOrEmpty())
                return true;

            // Datasource auslesen
            oRS = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo,
                                                       "DBTables,DefaultClause,SettingClause,ItemClause,SelectAllFields,OrderField,GroupField,FilterEntity",
                                                       "tdWPDatasources",
                                                       "DatasourceName=" + DataTools.gsStr2Sql(sDataSourceName),
                                                       "",
                                                       "",
                                                       wfEnumDataSources.wfDataSourceClient);
            // Unknown data source name: fails before the container tag is opened.
            if (oRS.EOF) return false;

            // Paging festlegen (falls vorhanden)
            string sWPParamField = "";
            string sItemClause = "";
            string sItemParam = "";

            // sListID keys the page, page count and record count parameters. For a list nested in
            // another list, it is the element ID followed by "_" and the string returned for the
            // parent's current record, so each parent record keeps its own paging. Otherwise it is
            // the plain element ID.
            string sListID = lElementID.ToString();
            string sParentListID = Toolfunctions.gsGetParentListDataSourceName(moPortalInfo, lElementID);
            string sCurrentID = string.Empty;
            if (!string.IsNullOrEmpty(sParentListID))
            {
                sCurrentID = Toolfunctions.gsGetCurrentDataSourceAndRecordID(moPortalInfo, sParentListID);
                sListID = sListID + "_" + sCurrentID;
            }

            // The container tag is opened before the count-only check, the form lookup and the
            // data fetch.
            if (!string.IsNullOrEmpty(sListContainer))
            {
                osHTML.bAppend("<" + sListContainer + " ");
                osHTML.bAppend(" id=\"" + sElementName + "\"");
                if (sElementClass.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sElementClass + "\"");
                osHTML.bAppend(">" + StringFunctions.vbCrLf());
            }
            Recordset oDataRS = null;
            string sDataSourceBaseTables = "";
            string sDataSourceSettingClause = "";
            sDataSourceBaseTables = oRS["DBTables"].sValue;
            sDataSourceBaseClause = oRS["DefaultClause"].sValue;
            sDataSourceSettingClause = oRS["SettingClause"].sValue;
            // The setting clause is first resolved through gsReplaceSettingClause and then
            // combined with the default clause.
            sDataSourceSettingClause = ListFunctions.gsReplaceSettingClause(moPortalInfo, sDataSourceSettingClause);

            sDataSourceBaseClause = DataTools.gsClauseAnd(sDataSourceBaseClause, sDataSourceSettingClause);

            //Params ersetzen
            sDataSourceBaseTables = Toolfunctions.gsReplaceWPParams(moPortalInfo, sDataSourceBaseTables);
            // Placeholders in tables and clause are replaced here; clauses added later get their
            // own replacement passes.
            sDataSourceBaseClause = Toolfunctions.gsReplaceWPParams(moPortalInfo, sDataSourceBaseClause);

            // ItemParam holen (falls vorhanden)
            sItemClause = oRS["ItemClause"].sValue;


            if (bUseFilterEntity)
                lFilterEntity = oRS["FilterEntity"].lValue;

            // Payload for the DataSourceGeneralClause event. Handlers may return a new ItemClause
            // and an extra Clause, which is combined with the base clause when not empty.
            DynamicObject dData = new DynamicObject();
            dData.set_Prop("DataSourceName", sDataSourceName);
            dData.set_Prop("DataSourceClause", sDataSourceClause);
            dData.set_Prop("PortalInfo", moPortalInfo);
            dData.set_Prop("ItemClause", sItemClause);
            dData.set_Prop("FilterEntity", lFilterEntity);
            dData.set_Prop("ElementID", lElementID);
            dData.set_Prop("NoSearch", bNoSearch);

            SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "WebPortal", "DataSourceGeneralClause", sDataSourceName, dData);

            // The ItemClause is always read back, so a handler that leaves it alone keeps the
            // value set above.
            sItemClause = dData.get_sProp("ItemClause", "");
            if (dData.get_sProp("Clause", "").bIsNotNullOrEmpty())
                sDataSourceBaseClause = DataTools.gsClauseAnd(sDataSourceBaseClause, dData.get_sProp("Clause", ""));

            // DataSourceClause holen (falls vorhanden) und Clause anpassen
            if (sDataSourceClause.bIsNotNullOrEmpty())
            {
                // The SQL text of the named clause is combined with the base clause after
                // parameter replacement. The DataSourceClause event is raised even when no SQL
                // text was found, so handlers can supply the clause themselves.
                string sDSClause = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "SQLClause",
                                                                "tdWPDataSourceClauses",
                                                                "ClauseName=" + DataTools.gsStr2Sql(sDataSourceClause),
                                                                "",
                                                                wfEnumDataSources.wfDataSourceClient);
                if (sDSClause.bIsNotNullOrEmpty())
                {
                    sDSClause = Toolfunctions.gsReplaceWPParams(moPortalInfo, sDSClause);

                    sDataSourceBaseClause = DataTools.gsClauseAnd(sDataSourceBaseClause, sDSClause);

                }

                // A fresh payload keeps values from the general event from carrying over; unlike
                // that one, it carries no FilterEntity.
                dData = new DynamicObject();
                dData.set_Prop("DataSourceName", sDataSourceName);
                dData.set_Prop("DataSourceClause", sDataSourceClause);
                dData.set_Prop("PortalInfo", moPortalInfo);
                dData.set_Prop("ItemClause", sItemClause);
                dData.set_Prop("ElementID", lElementID);
                dData.set_Prop("NoSearch", bNoSearch);

                SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "WebPortal", "DataSourceClause", sDataSourceClause, dData);

                sItemClause = dData.get_sProp("ItemClause", "");

                if (dData.get_sProp("Clause", "").bIsNotNullOrEmpty())
                    sDataSourceBaseClause = DataTools.gsClauseAnd(sDataSourceBaseClause, dData.get_sProp("Clause", ""));

            }

            // Splits the item clause into key column and parameter name. Example:
            // "P.ProductID=$WPParamProductID$" gives sWPParamField "P.ProductID AS WPParamField".
            // Removing "$", "WPParam" and commas and then trimming gives sItemParam "ProductID". A
            // clause without exactly one "=" leaves both empty, and rows then have no key.
            string[] arrItemCauseParts = StringFunctions.Split(sItemClause, "=");
            if (arrItemCauseParts.Length == 2)
            {
                sWPParamField = arrItemCauseParts[0];
                sItemParam = arrItemCauseParts[1];
                sWPParamField = sWPParamField + " AS WPParamField";

                // "$wpParam","WPParam",
                sItemParam = StringFunctions.Replace(sItemParam, "$", "", true);
                sItemParam = StringFunctions.Replace(sItemParam, "WPParam", "", false);
                sItemParam = StringFunctions.Replace(sItemParam, ",", "", true);
                sItemParam = StringFunctions.Trim(sItemParam);
            }

            //använda ett element med namnet AddFilterClause i listan och lägga in ett textfält som name=ListUserClause_ListID så kan man skriva in en filtertext här...
            string sTemp = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "ListUserClause_" + mlElementID.ToString());
            if (sTemp.bIsNotNullOrEmpty())
                sUserClause = sTemp;

            if (sUserClause.bIsNotNullOrEmpty())
            {
                string sUSClause = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "SQLClause",
                                                                "tdWPDataSourceClauses",
                                                                "ClauseName=" + DataTools.gsStr2Sql(sUserClause),
                                                                "",
                                                                wfEnumDataSources.wfDataSourceClient);
                if (sUSClause.bIsNotNullOrEmpty())
                {
                    sUSClause = Toolfunctions.gsReplaceWPParams(moPortalInfo, sUSClause);

                    sDataSourceBaseClause = DataTools.gsClauseAnd(sDataSourceBaseClause, sUSClause);

                }

                // Raises the same event name as for the named clause, keyed by the user clause.
                // Only the returned Clause is used; ItemClause is not read back here.
                dData = new DynamicObject();
                dData.set_Prop("DataSourceName", sDataSourceName);
                dData.set_Prop("DataSourceClause", sUserClause);
                dData.set_Prop("PortalInfo", moPortalInfo);
                dData.set_Prop("ItemClause", sItemClause);
                dData.set_Prop("ElementID", lElementID);
                dData.set_Prop("NoSearch", bNoSearch);

                SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "WebPortal", "DataSourceClause", sUserClause, dData);

                if (dData.get_sProp("Clause", "").bIsNotNullOrEmpty())
                    sDataSourceBaseClause = DataTools.gsClauseAnd(sDataSourceBaseClause, dData.get_sProp("Clause", ""));

            }

            {
                //ändrad 160428, läser in alla filter som bifogas via js/ajax.
                //Se filter element wpSearch.cs

                var frsFilterField = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "ValueName, ClientValue", "tsClientValues WITH (NOLOCK)", "ClientID=" + moPortalInfo.oClientInfo.sClientID.gs2Sql()
                    + " AND ValueName like 'WebPortalParams_FilterField_" + lElementID.ToString() + "%' ", "", "", wfEnumDataSources.wfDataSourceCache);
                // Walks the filter values stored for this client and list. Only ValueNames ending
                // in _Clause are applied, and each holds a complete SQL condition in ClientValue.
                while (!frsFilterField.EOF)
                {
                    if (frsFilterField[0].sValue.EndsWith("_Clause"))
                    {
                        //ev innehåller clause sql injection vilket måste skrivas in... så vi kollar ändå att vi har ett fält med tanke på tex CT_ elementtypen
                        string sFilterFieldname = frsFilterField[0].sValue;

                        if (!string.IsNullOrEmpty(sFilterFieldname))
                        {
                            // Strips prefix and suffix to get the field name: for element 512,
                            // "WebPortalParams_FilterField_512_Price_Clause" becomes "Price". The
                            // condition is only added when that name is a field of this data
                            // source in tdWPDataSourceFields.
                            sFilterFieldname = sFilterFieldname.Replace("WebPortalParams_FilterField_" + lElementID.ToString() + "_", "");
                            sFilterFieldname = sFilterFieldname.Replace("_Clause", "");

                            if (dorrador.Sys.Data.DataMethods.gbDBExists(moPortalInfo.oClientInfo, "FieldName", "tdWPDataSourceFields", "DataSourceName=" + sDataSourceName.gs2Sql()
                                                                            + " AND FieldName= " + sFilterFieldname.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
                            {
                                sDataSourceBaseClause = sDataSourceBaseClause.gsClauseAnd(frsFilterField[1].sValue);
                            }
                        }
                    }
                    // Advances to the next stored value; rows that fail a check are skipped.
                    frsFilterField.MoveNext();
                }

                //ev läsa in datumfiltren som kan ligga separat i listan:
                var frsClientDates = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "ValueName, ClientValue", "tsClientValues WITH (NOLOCK)", "ClientID=" + moPortalInfo.oClientInfo.sClientID.gs2Sql()
                    + " AND ValueName like 'WebPortalParams_FormListDateClause_" + lElementID.ToString() + "_%' ", "", "", wfEnumDataSources.wfDataSourceCache);
                // Date clauses stored for this list are added without a field check. Each client
                // value is cleared right after use, so it affects only one render.
                while (!frsClientDates.EOF)
                {
                    sDataSourceBaseClause = sDataSourceBaseClause.gsClauseAnd(frsClientDates[1].sValue);
                    ClientValues.gbClearClientValue(moPortalInfo.oClientInfo, frsClientDates[0].sValue);
                    frsClientDates.MoveNext();
                }

                // Clauses from client values may contain placeholders too, so parameters are
                // replaced once more.
                sDataSourceBaseClause = Toolfunctions.gsReplaceWPParams(moPortalInfo, sDataSourceBaseClause);
            }
            // Count-only mode applies when the element named by OnlyCountElementID has at least
            // one child. The matching records are counted and stored as ListRecordCount_ plus the
            // element ID, and drawing stops without fetching rows. Otherwise the property is set
            // to "0" and the list is drawn normally.
            if (lNoOfCountElementID > 0)
            {
                if (DataMethods.gbDBExists(moPortalInfo.oClientInfo, "1", "tdWPElements E INNER JOIN tdWPElements P ON E.ParentElement=P.ElementID ", "P.ElementID=" + lNoOfCountElementID, wfEnumDataSources.wfDataSourceClient))
                {
                    int lRecordCountOnlyCount = DataMethods.glGetDBCount(moPortalInfo.oClientInfo, sDataSourceBaseTables, sDataSourceBaseClause, "*", wfEnumDataSources.wfDataSourceClient);
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListRecordCount_" + lElementID.ToString(), lRecordCountOnlyCount);

                    return true;
                }
                else
                    BaseUpdates.EditTools.gbSetElementPropertyValue(moPortalInfo.oClientInfo, lElementID, "OnlyCountElementID", "0");
            }

            // Felder auslesen - ist dies nicht gefüllt > Alle Felder außer ets. lade alle Felder
            string sDataSourceField = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "TextContentLong",
                                                                    "tdWPElementTexts",
                                                                    "TextName='SelectedFields' AND ElementID="+ lElementID,
                                                                    "",
                                                                    wfEnumDataSources.wfDataSourceClient);



            // With SelectAllFields every column is selected. Otherwise the columns come from the
            // data source field definitions, narrowed by the element's SelectedFields text.
            string sFields;
            if (oRS["SelectAllFields"].bValue) 
            {
                sFields = "*"; // due to reselection for pdf - sada funktionen behöver läsa in alla fält
            }
            else 
                sFields = DataSourceFunctions.gsGetDataSourceSQLFields(moPortalInfo, sDataSourceName, sDataSourceField);

            // The key column is put first when an item clause exists, and is the only column when
            // there are no other fields. With neither, "0 AS Dummy" keeps the select list from
            // being empty.
            if (sWPParamField.bIsNotNullOrEmpty()) 
            {
                if (sFields.bIsNullOrEmpty()) 
                    sFields = sWPParamField;
                else 
                    sFields = sWPParamField + "," + sFields;
            }
            else if (sFields.bIsNullOrEmpty())
                sFields = "0 AS Dummy";

            // ResetParam auswerten - ist dieser Wert ein anderer als der letzte bekannte Wert, wird die Seitenzahl auf 1 gestellt
            if (sResetParam.bIsNotNullOrEmpty())
            {
                // Compares the reset parameter's current value with the copy stored under
                // ListResetParam_ plus the element ID. On a change, the copy is updated and the
                // page is set to 1. Unless DontResetRecordsPerPage is set, records per page also
                // go back to the property value.
                sResetParamValue = Toolfunctions.gsGetWebPortalParam(moPortalInfo, sResetParam);
                sLastClickedListID = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "ListResetParam_" + lElementID.ToString());

                if (sResetParamValue != sLastClickedListID)
                {
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListResetParam_" + lElementID.ToString(), sResetParamValue);
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPage_" + lElementID.ToString(), 1);
                    if (!bDontResetRecordsPerPage)
                        Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListRecordsPerPage_" + lElementID.ToString(), lRecordsPerPage);
                }
            }

            // Aktuelle Seite auslesen
            int lRecordCount = 0;
            // A stored page of 0 means the session has no value, so page 1 is stored and used.
            int lPage = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListPage_" + sListID);
            if (lPage == 0)
            {
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPage_" + sListID, 1);  // step back to one of you do not have that session value any more
                lPage = 1;
            }
            else if (bResetPageOnSearch)
            {
                // A search flag of -1 resets the page to 1 once; the flag is then cleared, so
                // later renders keep their page.
                if (Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductSearchSubmitted") == -1)
                {
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ProductSearchSubmitted", string.Empty);
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPage_" + sListID, 1);
                    lPage = 1;
                }
            }

            // Recordsperpage setzen
            int lRecordsPerPageCurr;
            // A positive session value overrides the RecordsPerPage property. The 200 fallback
            // also keeps the page count division below from dividing by zero.
            lRecordsPerPageCurr = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListRecordsPerPage_" + lElementID.ToString());
            if (lRecordsPerPageCurr > 0)
                lRecordsPerPage = lRecordsPerPageCurr;

            if (lRecordsPerPage == 0)
                lRecordsPerPage = 200;

            // Bei Paging > RecordsPerPage auch in der Session abspeichern
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListRecordsPerPageCurr_" + sListID, lRecordsPerPage);

            // Übergeordnetes Formular herausfinden
            lFormElementID = 0;
            // The form drawn for each row is a child element of this list, found by ParentElement.
            // If that child's ElementType is 191, its own child is looked up into
            // lFormElementIDTemp, while lFormElementID keeps the direct child that is drawn.
            int lFormElementIDTemp = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "ElementID", "tdWPElements", "ParentElement=" + lElementID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);

            if (lFormElementIDTemp != 0)
            {
                lFormElementID = lFormElementIDTemp;
                int lPDFElementID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "ElementType", "tdWPElements", "ElementID=" + lFormElementID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
                if (lPDFElementID == 191)
                    lFormElementIDTemp = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "ElementID", "tdWPElements", "ParentElement=" + lFormElementID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
            }

            // With no form below the list, edit mode shows a translated hint. In both cases the
            // method returns true without drawing rows.
            if (lFormElementIDTemp == 0)
            {
                if (moPortalInfo.bInEditMode)
                    osHTML.bAppend(Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte fügen Sie das Formular innerhalb der Liste ein."));

                return true;
            }

            // Sortierung setzen
            int lOrderFieldSession = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListOrderField_" + lElementID.ToString());

            // A sort field chosen in the session overrides the OrderFieldID property.
            if (lOrderFieldSession != 0)
                lOrderFieldID = lOrderFieldSession;

            if (lOrderFieldID != 0)
            {
                string sDataSourceFromOrderField = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "DataSourceName", "tdWPDataSourceOrderFields",
                    "OrderFieldID=" + lOrderFieldID.ToString(),
                    "",
                    wfEnumDataSources.wfDataSourceClient);

                // The chosen sort field must belong to this data source, compared
                // case-insensitively; otherwise the data source's default OrderField is used.
                if (StringFunctions.LCase(sDataSourceFromOrderField) != StringFunctions.LCase(sDataSourceName)) lOrderFieldID = 0;
            }

            string sDataSourceOrderField;
            if (lOrderFieldID == 0)
                sDataSourceOrderField = oRS["OrderField"].sValue;
            else
            {
                sDataSourceOrderField = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "OrderFieldSQL",
                    "tdWPDataSourceOrderFields",
                    "OrderFieldID=" + lOrderFieldID.ToString(),
                    "",
                    wfEnumDataSources.wfDataSourceClient);

                if (sDataSourceOrderField.bIsNotNullOrEmpty())
                {
                    // OrderFieldDirection true means descending. DESC is added at the end and in
                    // place of each comma replaced, so "Name,Price" becomes "Name DESC,Price
                    // DESC".
                    bool bOrderDirectionDesc = DataMethods.gbGetDBValue(moPortalInfo.oClientInfo, "OrderFieldDirection", "tdWPDataSourceOrderFields",
                        "OrderFieldID=" + lOrderFieldID.ToString(),
                        false,
                        wfEnumDataSources.wfDataSourceClient);

                    if (bOrderDirectionDesc)
                    {
                        sDataSourceOrderField = StringFunctions.Replace(sDataSourceOrderField, ",", " DESC,", true);
                        sDataSourceOrderField = sDataSourceOrderField + " DESC";
                    }

                }

                // DataSourceOrder is raised only for a selected sort field. Handlers may change
                // both the order expression and the table list.
                dData = new DynamicObject();
                dData.set_Prop("PortalInfo", moPortalInfo);
                dData.set_Prop("DataSourceName", sDataSourceName);
                dData.set_Prop("OrderFieldID", lOrderFieldID);
                dData.set_Prop("Tables", sDataSourceBaseTables);
                dData.set_Prop("OrderField", sDataSourceOrderField);
                dData.set_Prop("ElementID", lElementID);

                SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "WebPortal", "DataSourceOrder", sDataSourceName, dData);

                sDataSourceBaseTables = dData.get_sProp("Tables", "");
                sDataSourceOrderField = dData.get_sProp("OrderField", "");

            }

            // The group field comes only from the data source row, though the FormListClause event
            // may still change it.
            string sDataSourceGroupField = oRS["GroupField"].sValue;

            // FormListClause receives all query parts and every one of them is read back, so a
            // handler that clears a value removes it from the query.
            dData = new DynamicObject();
            dData.set_Prop("PortalInfo", moPortalInfo);
            dData.set_Prop("DataSourceName", sDataSourceName);
            dData.set_Prop("Fields", sFields);
            dData.set_Prop("Tables", sDataSourceBaseTables);
            dData.set_Prop("Clause", sDataSourceBaseClause);
            dData.set_Prop("Order", sDataSourceOrderField);
            dData.set_Prop("Group", sDataSourceGroupField);
            dData.set_Prop("ElementID", lElementID);
            dData.set_Prop("DataSourceClause", sDataSourceClause);
            dData.set_Prop("ItemClause", sItemClause);

            SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "WebPortal", "FormListClause", sDataSourceName, dData);

            sDataSourceBaseTables = dData.get_sProp("Tables", "");
            sFields = dData.get_sProp("Fields", "");
            sDataSourceBaseClause = dData.get_sProp("Clause", "");
            sDataSourceOrderField = dData.get_sProp("Order", "");
            sDataSourceGroupField = dData.get_sProp("Group", "");

            // Placeholders introduced by handlers are replaced before the query runs.
            sDataSourceBaseClause = Toolfunctions.gsReplaceWPParams(moPortalInfo, sDataSourceBaseClause);

            // Daten holen
            if (sDataSourceName == "WebshopProductScaleCustomer") { oDataRS = ListFunctions.grsGetProductScalesCustomer(moPortalInfo, ref lRecordCount); } //function generates oDataRS      
            // For the WebshopProductScaleCustomer data source, ListFunctions has already supplied
            // the recordset and record count, so counting and page fetching are skipped.
            if (oDataRS == null)
            {
                // With a group field, the count is the number of rows the grouped query returns,
                // that is, groups rather than underlying records.
                if (!string.IsNullOrEmpty(sDataSourceGroupField))
                    lRecordCount = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "count(*)", sDataSourceBaseTables, sDataSourceBaseClause, sDataSourceGroupField, sDataSourceOrderField, wfEnumDataSources.wfDataSourceClient).RecordCount;
                else
                    lRecordCount = DataMethods.glGetDBCount(moPortalInfo.oClientInfo, sDataSourceBaseTables, sDataSourceBaseClause, "*", wfEnumDataSources.wfDataSourceClient);
            }

            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListRecordCount_" + sListID, lRecordCount);

            // Integer division rounded up. Example: 45 records at 20 per page give 1 + 44 / 20 = 3
            // pages. 0 records give 1 + (-1) / 20 = 1, because C# integer division truncates
            // toward zero.
            int lPageCount = 1 + (lRecordCount - 1) / lRecordsPerPage;
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPageCount_" + sListID, lPageCount);

            // A stored page beyond the last page is clamped and saved back. Example: page 5 after
            // a filter shrank the result to 3 pages becomes page 3.
            if (lPage > lPageCount)
            {
                lPage = lPageCount; // start page higher than page count not allowed
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPage_" + sListID, lPage);
            }

            // Fetches only the rows of lPage at lRecordsPerPage each, with the same tables, clause
            // and group used for the count.
            if (oDataRS == null) oDataRS =
                      DataMethods.grsGetDBRecordsetPage(moPortalInfo.oClientInfo,
                                                     lPage,
                                                     lRecordsPerPage,
                                                     sFields,
                                                     sDataSourceBaseTables,
                                                     sDataSourceBaseClause,
                                                     sDataSourceGroupField,
                                                     sDataSourceOrderField,
                                                     wfEnumDataSources.wfDataSourceClient);

            // Without a recordset the method fails.
            if (oDataRS == null) return false;

            // With no rows, the EmptyText element text is written in a div with id element name
            // plus _Empty. The EmptyElementID element is also drawn, unless it is this list
            // itself, which would draw the list again.
            if (oDataRS.EOF)
            {
                string sEmptyText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "EmptyText", false);
                if (sEmptyText.bIsNotNullOrEmpty())
                {
                    osHTML.bAppend("<div ");
                    osHTML.bAppend(" id=\"" + sElementName + "_Empty\"");
                    if (sEmptyClass.bIsNotNullOrEmpty())
                        osHTML.bAppend(" class=\"" + sEmptyClass + "\"");
                    osHTML.bAppend(">");
                    osHTML.bAppend(sEmptyText);
                    osHTML.bAppend("</div>" + StringFunctions.vbCrLf());
                }

                int lEmptyElement = oProps.get_lProp("EmptyElementID", 0);

                if (lEmptyElement != 0)
                    if (lEmptyElement != lElementID) bDrawElement(osHTML, lEmptyElement);
            }

            string sID = "";
            int lRowNumber = 0;
            string sURL = "";
            string sTargetName = sDataSourceName;
            string sTargetClause = string.Empty;
            string sLastRecordID;
            string sLastRecordsetClientValue = "";
            string sRowClass;
            Recordset oCurrentRS;
            DynamicObject oCurrentDV;
            bool bDraw;

            // Key of the row last clicked in a list of this data source. Clickable rows write it
            // into their link, and it is used to mark the active row.
            sLastRecordID = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "LastClickedListID_" + sDataSourceName);
            var bActiveRowSelected = false;

            // Form context in the session cache is saved here and written back after the loop, so
            // values left there while drawing the rows are replaced by the ones from before the
            // list.
            oCurrentRS = (Recordset)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentRecord", null);
            oCurrentDV = (DynamicObject)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues", null);
            // Value of the item parameter before the loop; it is put back afterwards because the
            // loop overwrites it with each row's key.
            if (sWPParamField.bIsNotNullOrEmpty())
                sLastRecordsetClientValue = Toolfunctions.gsGetWebPortalParam(moPortalInfo, sItemParam);  // holds the value from the session variable $wpParam$... so that this will not be changed as the user changes page/selects other record

            int lCurrentFilterEntity = 0;
            int lCurrentFilterEntityRecordID = 0;
            bool bIsFilterPackageList = false;

            // For WebshopCart, the ProductID and VariantID parameters are saved here, set per row
            // in the loop and restored after it.
            if (sDataSourceName == "WebshopCart")
            {
                bIsFilterPackageList = true;
                lCurrentFilterEntity = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                lCurrentFilterEntityRecordID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "VariantID");
            }

            // One payload is reused for every row; HideRecord is set before each DataSourceRecord
            // event.
            dData = new DynamicObject();
            dData.set_Prop("DataSourceName", sDataSourceName);
            dData.set_Prop("Recordset", oDataRS);
            dData.set_Prop("PortalInfo", moPortalInfo);
            dData.set_Prop("ElementID", lElementID);

            // Shares the page recordset through the session cache under the form's ID; it is
            // cleared after the loop.
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "FormRecord", lFormElementIDTemp.ToString(), oDataRS);

            if (moPortalInfo.bTextEditorialMode)
                moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "EditorialInfo", "DataSourceName", sDataSourceName);

            while (!oDataRS.EOF)
            {

                // Each row's key becomes the item parameter and the session CurrentFormRecordID,
                // where the form drawn for this row can read which record it shows.
                if (sWPParamField.bIsNotNullOrEmpty())
                {
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, sItemParam, oDataRS["WPParamField"].sValue);
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "CurrentFormRecordID", "ID", oDataRS["WPParamField"].sValue);
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "CurrentFormRecordID", "Name", sItemParam);

                    if (bIsFilterPackageList)
                    {
                        // Any exception from these lookups is ignored, and the parameters keep
                        // their previous values for that row.
                        try //may fail on other filter lists than WebshopCart
                        {
                            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ProductID", oDataRS["ProductID"].lValue);
                            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "VariantID", oDataRS["VariantID"].lValue);
                        }
                        catch { }
                    }

                }

                // Counts fetched rows on this page from 1. Example: ShowFrom 3 and ShowTo 5 draw
                // rows 3, 4 and 5. Rows outside the range are still iterated and still publish
                // their key.
                lRowNumber = lRowNumber + 1;
                bDraw = true;

                //„ShowFrom“ und „ShowTo“ auswerten - hier ob die Inhalte für diesen Datensatz drauf angezeigt werden sollen
                if (lShowFrom != 0)
                {
                    if (lRowNumber < lShowFrom)
                        bDraw = false;
                }

                // „ShowFrom“ und „ShowTo“ auswerten - hier ob die Inhalte für diesen Datensatz drauf angezeigt werden sollen
                if (lShowTo != 0)
                {
                    if (lRowNumber > lShowTo)
                        bDraw = false;
                }

                // DataSourceRecord handlers see the planned visibility and may change HideRecord
                // in either direction.
                dData.set_Prop("HideRecord", !bDraw);

                // Event auslösen, welches gegebenenfalls noch weitere Elemente oder Daten an die Datasource anhängt
                // z.B.: dso.datasourceadditionalvalues
                SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "WebPortal", "DataSourceRecord", sDataSourceName, dData);

                if (!dData.get_bProp("HideRecord", false))
                {

                    // Row classes alternate by recordset position: even positions take the row
                    // class, odd ones the alternate class.
                    if (oDataRS.AbsolutePosition % 2 == 0)
                        sRowClass = sRecordClass;
                    else
                        sRowClass = sRecordAlterClass;

                    // A row tag is written when rows are clickable, a row class exists, table mode
                    // is on or an HTMLTagRecord property is set.
                    if ((bRowClickable || !string.IsNullOrEmpty(sRowClass)) | bTableList || !string.IsNullOrEmpty(oProps.get_sProp("HTMLTagRecord", "")))
                    {
                        // select row if link is in use
                        if (sWPParamField.bIsNotNullOrEmpty())
                            sID = oDataRS["WPParamField"].sValue;
                        else
                            sID = "NoItemClause";
                        // A row becomes active when its key matches the last click and the link
                        // target is unset or is this page. Unless HoldMarkedRow is set, the stored
                        // click is cleared, so the mark shows only once.
                        if (!string.IsNullOrEmpty(sLastRecordID) && sLastRecordID == sID && (oProps.get_lProp("RowLinkTargetPage", 0) == 0 || oProps.get_lProp("RowLinkTargetPage", 0) == moPage.lCurrentPageID))
                        {
                            bActiveRowSelected = true;
                            sRowClass = sRowActiveClass;
                            if (!oProps.get_bProp("HoldMarkedRow", false))
                                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "LastClickedListID_" + sDataSourceName, "");
                        }

                        // Builds the row's element ID, such as listRow_512_RecordID_42. Rows
                        // without an item clause all share the suffix NoItemClause.
                        string sRecordId = "listRow_" + lElementID.ToString() + "_RecordID_" + sID;


                        //open element tag
                        if (!string.IsNullOrEmpty(sRecordElement)) osHTML.bAppend("<" + sRecordElement + " id=\"" + sRecordId + "\" ");

                        // Example: item parameter ProductID, key 42 and data source Products give
                        // "ProductID=42&LastClickedListID_Products=42". This selects the record on
                        // the target page and marks the row when the list is drawn again. The
                        // mouse handlers switch between the mouse-over class and the row class.
                        if ((bRowClickable) && sWPParamField.bIsNotNullOrEmpty())
                        {
                            if (sTargetName.bIsNotNullOrEmpty() && sID.bIsNotNullOrEmpty())
                                sTargetClause = sItemParam + "=" + sID + "&LastClickedListID_" + sDataSourceName + "=" + sID;

                            sURL = Links.gsGetPageLink(moPortalInfo, lRowLinkPage, 0, false, sTargetClause);

                            sRowLink = " onmouseover=\" this.className='" + sRowMouseOverClass + "'; \" ";
                            sRowLink = sRowLink + " onmouseout=\" this.className='" + sRowClass + "'; \" ";
                            sRowLink = sRowLink + " onclick=\" window.location='" + sURL + "'\" ";

                            osHTML.bAppend(sRowLink);
                        }

                        if (!string.IsNullOrEmpty(sRowClass))
                            osHTML.bAppend(" class=\"" + sRowClass + "\" ");

                        if (!string.IsNullOrEmpty(sRecordElement))
                            osHTML.bAppend(">");
                    }

                    // Draws the child form for every visible row, inside the row tag when one was
                    // opened.
                    bDrawElement(osHTML, lFormElementID);

                    // Closes the row tag when rows are clickable, have a class or are table rows.
                    if ((bRowClickable) || !string.IsNullOrEmpty(sRowClass) | bTableList)
                    {

                        if (!string.IsNullOrEmpty(sRecordElement)) osHTML.bAppend("</" + sRecordElement + ">");
                    }
                }

                oDataRS.MoveNext();

            } //while data

            // Removes the per-row session values so they are not seen outside this list.
            moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "FormRecord", lFormElementIDTemp.ToString());
            moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "CurrentFormRecordID", "ID");
            moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "CurrentFormRecordID", "Name");

            // Closes the container opened before the data fetch; with the none setting no tag is
            // written.
            if (!string.IsNullOrEmpty(sListContainer)) osHTML.bAppend("</" + sListContainer + ">" + StringFunctions.vbCrLf());

            // Falls es für die Liste ein WP-Param gibt und einen Datasatz in der Datasource angeklickt wurde, dann setzt das dann wieder auf den anfänglichen Wert, sodass die
            // Datasouce nicht verändert wird. Dies hat den Hintergrund, dass ein anderes Formular von den Daten genutzt werden kann und setzt ansonsten alle Dependencies um.
            // Bsp.: In verschiedenen Artikelgruppen (Edelstein / Perlen) gibt es die selben Formulare und Datasources, Listen, ... Diese werden mit dem WP-Param $wpProductGroup$ von
            // einander unterschieden (ausgewertent). Wenn nicht gesetzt würde, dann haben immer nur die Perlen das Artikelgruppen bzw. umgedreht.

            if (sWPParamField.bIsNotNullOrEmpty())
            {
               
                // If rows are links, none matched the last click and ResetParamWhenReselectFailed
                // is set, the item parameter and last click are cleared. Otherwise the item
                // parameter goes back to its value from before the loop.
                if (bRowClickable && !bActiveRowSelected && bResetPageWhenResetParamWhenReselectFailed)
                {
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, sItemParam, "");
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "LastClickedListID_" + sDataSourceName, "");
                }
                else
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, sItemParam, sLastRecordsetClientValue);
            }

            // Restores the WebshopCart product and variant saved before the loop.
            if (bIsFilterPackageList) //reset products
            {
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ProductID", lCurrentFilterEntity);
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "VariantID", lCurrentFilterEntityRecordID);
            }

            // Puts back the form context saved before the loop.
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", oCurrentRS);
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oCurrentDV);
            return true;
        }


    }
}
