/*
 * Renders HTML and script for drop-down controls: select boxes filled from a configured data combo
 * or from a delimited value list, entity menu buttons with their context menus, and option buttons
 * that open a popup or context menu. A data combo definition is read from tsDataCombo, and its SQL
 * then gets placeholder substitution, extra edition, module and inactive columns, permission and
 * caller clauses, and an optional before-event that may change the query or supply the recordset.
 * gbGetDataComboValues runs the same pipeline but returns semicolon lists instead of markup.
 * Entity menus are built by gbGetEntityContextMenuData as two parallel ";"-separated strings, one
 * of action keys and one of labels. These strings go either to AspContextMenu or to the older
 * div-based renderers, which are used when the client is neither in tablet mode nor an IE browser.
 * The members are static apart from the empty constructor and share no state.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendSystem.AspTools {
    public class AspCombo {
        
        /// <summary>
        /// The constructor does nothing; every other member is static and is called without an
        /// instance.
        /// </summary>
        public AspCombo() {
        }
        
        /// <summary>
        /// Start of the gsWriteDataCombo overload chain. Each shorter overload adds one more
        /// argument, an empty string or false, and forwards until the full overload that takes
        /// bRequired and sRequiredMsg is reached.
        /// </summary>
        public static string gsWriteDataCombo(ClientInfo oClientInfo, string sCtlName, string sDataCombo, string sCtlTags = "", string sParams = "", string sValue = "", bool bNullEntry = false) {
            return gsWriteDataCombo(oClientInfo, sCtlName, sDataCombo, sCtlTags, sParams, sValue, bNullEntry, "");
        }
        
        /// <summary>
        /// The integer value is converted with Conversions.ToString, so an option is selected when
        /// its value column matches the decimal text, for example 7 selects the option whose value
        /// is "7".
        /// </summary>
        public static string gsWriteDataCombo(ClientInfo oClientInfo, string sCtlName, string sDataCombo, string sCtlTags, string sParams, int lValue, bool bNullEntry = false) {
            return gsWriteDataCombo(oClientInfo, sCtlName, sDataCombo, sCtlTags, sParams, Conversions.ToString(lValue), bNullEntry, "");
        }
        
        /// <summary>
        /// A single integer parameter becomes the whole sParams string, so it fills only the $P1
        /// placeholder of the source query.
        /// </summary>
        public static string gsWriteDataCombo(ClientInfo oClientInfo, string sCtlName, string sDataCombo, string sCtlTags, int lParam, int lValue, bool bNullEntry = false) {
            return gsWriteDataCombo(oClientInfo, sCtlName, sDataCombo, sCtlTags, Conversions.ToString(lParam), Conversions.ToString(lValue), bNullEntry, "");
        }
        
        public static string gsWriteDataCombo(ClientInfo oClientInfo, string sCtlName, string sDataCombo, string sCtlTags, int lParam, string sValue, bool bNullEntry = false) {
            return gsWriteDataCombo(oClientInfo, sCtlName, sDataCombo, sCtlTags, Conversions.ToString(lParam), sValue, bNullEntry, "");
        }
        
        public static string gsWriteDataCombo(ClientInfo oClientInfo, string sCtlName, string sDataCombo, string sCtlTags, string sParams, string sValue, bool bNullEntry, string sNullEntry) {
            return gsWriteDataCombo(oClientInfo, sCtlName, sDataCombo, sCtlTags, sParams, sValue, bNullEntry, sNullEntry, "");
        }
        
        public static string gsWriteDataCombo(ClientInfo oClientInfo, string sCtlName, string sDataCombo, string sCtlTags, string sParams, string sValue, bool bNullEntry, string sNullEntry, string sOptionTags) {
            return gsWriteDataCombo(oClientInfo, sCtlName, sDataCombo, sCtlTags, sParams, sValue, bNullEntry, sNullEntry, sOptionTags, "");
        }
        
        public static string gsWriteDataCombo(ClientInfo oClientInfo, string sCtlName, string sDataCombo, string sCtlTags, string sParams, string sValue, bool bNullEntry, string sNullEntry, string sOptionTags, string sLanguage) {
            return gsWriteDataCombo(oClientInfo, sCtlName, sDataCombo, sCtlTags, sParams, sValue, bNullEntry, sNullEntry, sOptionTags, sLanguage, "");
        }
        
        public static string gsWriteDataCombo(ClientInfo oClientInfo, string sCtlName, string sDataCombo, string sCtlTags, string sParams, string sValue, bool bNullEntry, string sNullEntry, string sOptionTags, string sLanguage, string sCategory) {
            return gsWriteDataCombo(oClientInfo, sCtlName, sDataCombo, sCtlTags, sParams, sValue, bNullEntry, sNullEntry, sOptionTags, sLanguage, sCategory, "");
        }
        
        public static string gsWriteDataCombo(ClientInfo oClientInfo, string sCtlName, string sDataCombo, string sCtlTags, string sParams, string sValue, bool bNullEntry, string sNullEntry, string sOptionTags, string sLanguage, string sCategory, string sNullData) {
            return gsWriteDataCombo(oClientInfo, sCtlName, sDataCombo, sCtlTags, sParams, sValue, bNullEntry, sNullEntry, sOptionTags, sLanguage, sCategory, sNullData, "");
        }
        
        public static string gsWriteDataCombo(ClientInfo oClientInfo, string sCtlName, string sDataCombo, string sCtlTags, string sParams, string sValue, bool bNullEntry, string sNullEntry, string sOptionTags, string sLanguage, string sCategory, string sNullData, string sAddClause) {
            return gsWriteDataCombo(oClientInfo, sCtlName, sDataCombo, sCtlTags, sParams, sValue, bNullEntry, sNullEntry, sOptionTags, sLanguage, sCategory, sNullData, sAddClause, false, string.Empty);
        }
        
        /// <summary>
        /// Builds the complete SELECT element for a named data combo. It loads the SourceQuery,
        /// substitutes placeholders, possibly rewrites the query to add helper columns and
        /// permission clauses, runs it, and then relabels, reorders and filters the rows before
        /// writing one OPTION per visible row. The query must return the option value in column 0
        /// and the description in column 1. An optional column 2 is used as an edition filter. An
        /// unknown combo name is logged and yields an empty string.
        /// </summary>
        public static string gsWriteDataCombo(ClientInfo oClientInfo, string sCtlName, string sDataCombo, string sCtlTags, string sParams, string sValue, bool bNullEntry, string sNullEntry, string sOptionTags, string sLanguage, string sCategory, string sNullData, string sAddClause, bool bRequired, string sRequiredMsg) {
            // Stays 0 on the "$" branch, so built-in lists are never translated; only the
            // configured row sets this value.
            int lTranslateDesc = 0;
            int lSortType;
            // Set only when the system-source probe finds both ModuleID and PartnerID columns; it
            // switches on the per-row module permission check in the output loop.
            bool bHideEditions = false;
            string sReturn = "";
            // Read once up front. It is used only for inactive rows, which get the translated
            // marker text in front of their description.
            bool bMac = dorrador.Sys.Main.Tools.gbIsMac(oClientInfo);
            // An empty result covers both a missing tsDataCombo row and an empty SourceQuery. In
            // both cases the problem is logged and the empty string is returned without any
            // markup.
            string sQry = DataMethods.gsGetDBValue(oClientInfo, "SourceQuery", "tsDataCombo", ("DataComboName=" + dorrador.Sys.Data.Extensions.gs2Sql(sDataCombo)), "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            if ((sQry == "")) {
                oClientInfo.LogSysEvent((StringFunctions.vbCrLf() + "Illegal DataComboName: \"" + sDataCombo + "\" at sCtlName: " + sCtlName + StringFunctions.vbCrLf() + "May be you\'ve forgotten the <SRC>DataComboName</SRC> in the .XML that matches the SourceQuery-field in the DB for this DataCombo?"));
                return sReturn;
            }
            string sInActiveField;
            Recordset oRS;
            // A query starting with "$" names a built-in list. The text after the dollar goes to
            // DataCombo.grsDataComboList, and only SortType and InActiveField are read from the
            // configuration. Placeholders, permission clauses, the caller's add clause and the
            // event are all skipped on this path.
            if ((StringFunctions.Left(sQry, 1) == "$")) {
                oRS = DataCombo.grsDataComboList(oClientInfo, StringFunctions.Mid(sQry, 2));
                sInActiveField = DataMethods.gsGetDBValue(oClientInfo, "InActiveField", "tsDataCombo", ("DataComboName=" + dorrador.Sys.Data.Extensions.gs2Sql(sDataCombo)), "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                lSortType = DataMethods.glGetDBValue(oClientInfo, "SortType", "tsDataCombo", ("DataComboName=" + dorrador.Sys.Data.Extensions.gs2Sql(sDataCombo)), 0, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            }
            else {
                // The configuration row supplies the data source, sort type, translation mode,
                // permission entity, inactive column and event flag for the SQL path. No row here
                // means the combo is logged and nothing is written.
                oRS = DataMethods.grsGetDBRecordset(oClientInfo, "DataSource,SortType,TranslateDesc,PermissionEntity,InActiveField,UseSysEvent", "tsDataCombo", ("DataComboName=" + DataTools.gsStr2Sql(sDataCombo)), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                if (oRS.EOF) {
                    oClientInfo.LogSysEvent((StringFunctions.vbCrLf() + "Illegal DataComboName: \"" + sDataCombo + "\" at sCtlName: " + sCtlName + StringFunctions.vbCrLf() + "May be the SourceQuery doesn\'t return values?"));
                    return sReturn;
                }
                // The stored DataSource number is cast directly to the enum and decides which
                // connection runs the final query. It is also what enables the schema probe below.
                PublicEnums.wfEnumDataSources lDataSource = ((PublicEnums.wfEnumDataSources)(oRS.get_Item("DataSource").lValue));
                lTranslateDesc = oRS.get_Item("TranslateDesc").lValue;
                lSortType = oRS.get_Item("SortType").lValue;
                string sPermissionEntity = oRS.get_Item("PermissionEntity").sValue;
                sInActiveField = oRS.get_Item("InActiveField").sValue;
                bool bUseSysEvent = oRS.get_Item("UseSysEvent").bValue;
                // "$1" is replaced with the client's division number before the $P parameters are
                // filled in.
                sQry = StringFunctions.Replace(sQry, "$1", Conversions.ToString(oClientInfo.oClientProperties.lDivisionNr), true);
                if (!(sParams == "")) {
                    // Parameters are split on ";", and element i replaces "$P" followed by i+1.
                    // For example, sParams "5;ABC" turns $P1 into 5 and $P2 into ABC. Values are
                    // inserted as raw text, so a quoted string parameter needs its quotes in the
                    // query text or in the value.
                    string[] sParamValues = StringFunctions.Split(sParams, ";");
                    for (int i = 0; (i <= BasicFunctions.UBound(sParamValues)); i = (i + 1)) {
                        sQry = StringFunctions.Replace(sQry, ("$P" + Conversions.ToString(i + 1)), sParamValues[i], true);
                    }
                }
                else {
                    if ((StringFunctions.InStr(-1, sQry, "$P1", true) > 0)) {
                        sQry = "SELECT 1 WHERE 1=2";
                    }
                }
                // Session placeholders are replaced in the same way for every SQL combo: current
                // database, user, division number and language.
                sQry = StringFunctions.Replace(sQry, "$Database$", oClientInfo.oClientProperties.get_sCurrentDatabase(false), true);
                sQry = StringFunctions.Replace(sQry, "$User$", oClientInfo.oClientProperties.sCurrentUser, true);
                sQry = StringFunctions.Replace(sQry, "$Division$", Conversions.ToString(oClientInfo.oClientProperties.lDivisionNr), true);
                sQry = StringFunctions.Replace(sQry, "$Language$", oClientInfo.oClientProperties.sCurrentLanguage, true);
                // For the system data source, the query is first run as a zero-row probe to learn
                // whether its result contains ModuleID and PartnerID columns.
                if ((lDataSource == PublicEnums.wfEnumDataSources.wfDataSourceSystem)) {
                    Field oField = null;
                    Field oField2 = null;
                    // ",*" is inserted before every " FROM " so that the probe sees all table
                    // columns. For example, "SELECT ID,Name FROM tX" becomes "SELECT ID,Name,*
                    // FROM tX". A FROM written as "_FROM " is not matched because of the
                    // underscore, so authors can shield it from injection; the next line then
                    // turns it back into a normal " FROM ".
                    string sSelect = StringFunctions.Replace(sQry, " FROM ", ",* FROM ", false);
                    sSelect = StringFunctions.Replace(sSelect, "_FROM ", " FROM ", false);
                    string sClause;
                    // The probe gets a false condition, so it returns the column list but no rows.
                    // The condition is joined with WHERE or AND depending on whether the query
                    // already contains "where" anywhere.
                    if ((StringFunctions.InStr(-1, sQry, "where", false) == 0)) {
                        sClause = " WHERE 1=2 ";
                    }
                    else {
                        sClause = " AND 1=2 ";
                    }
                    // Everything from " Order By " on is cut off, so the false condition is not
                    // appended after an ORDER BY clause.
                    int lPos = StringFunctions.InStr(-1, sSelect, " Order By ", false);
                    if ((lPos > 0)) {
                        sSelect = StringFunctions.Left(sSelect, lPos);
                    }
                    sSelect = (sSelect + sClause);
                    oRS = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSelect, lDataSource);
                    // get_Item throws when a column is missing. The exception is swallowed, which
                    // leaves the field null, and only both columns being present enables module
                    // filtering.
                    try {
                        oField = oRS.get_Item("ModuleID");
                        oField2 = oRS.get_Item("PartnerID");
                    }
                    catch (Exception) {
                    }
                    if ((!ReferenceEquals(oField, null) & !ReferenceEquals(oField2, null))) {
                        bHideEditions = true;
                    }
                    oRS.Close();
                    // The real query gets a literal '*' column named wfSysEdition, plus ModuleID
                    // and PartnerID when they exist. A query with only value and description
                    // thereby gets a third column, which the output loop checks as a user edition.
                    // If the author already placed an edition column third, that column keeps
                    // index 2 and the injected one comes after it.
                    if ((bHideEditions == true)) {
                        sQry = StringFunctions.Replace(sQry, " FROM ", ",\'*\' AS wfSysEdition,ModuleID,PartnerID FROM ", false);
                    }
                    else {
                        sQry = StringFunctions.Replace(sQry, " FROM ", ",\'*\' AS wfSysEdition FROM ", false);
                    }
                    sQry = StringFunctions.Replace(sQry, "_FROM ", " FROM ", false);
                }
                // For any data source, the inactive column is added to the select list behind
                // another literal '*' column, so the loops below can read the flag by name.
                if ((sInActiveField != "")) {
                    sQry = StringFunctions.Replace(sQry, " FROM ", (",\'*\' AS wfSysEdition2," + (sInActiveField + " FROM ")), false);
                }
                bool bEventExists = false;
                // With UseSysEvent set, the combo's data is placed on a DynamicObject and a
                // before-event is raised. A handler can rewrite the query, permission entity, add
                // clause and data source, or can put a finished Recordset on the object.
                if (bUseSysEvent) {
                    DynamicObject oHelper = new DynamicObject();
                    oHelper.set_Prop("DataCombo", sDataCombo);
                    oHelper.set_Prop("AddClause", sAddClause);
                    oHelper.set_Prop("PermissionEntity", sPermissionEntity);
                    oHelper.set_Prop("Qry", sQry);
                    oHelper.set_Prop("Params", sParams);
                    oHelper.set_Prop("DataSource", lDataSource);
                    string sError = "";
                    // When the raise call returns true and the helper carries a non-null
                    // Recordset, that recordset is used as is, and bEventExists skips the
                    // permission and add-clause steps and the final query.
                    if (SysEvents.gbRaiseBeforeEventObject(oClientInfo, "AspCombo", "gsWriteDataCombo", sDataCombo, oHelper, ref sError)) {
                        if ((oHelper.bPropExists("Recordset") 
                                    && !ReferenceEquals(oHelper.get_oProp("Recordset", null), null))) {
                            oRS = ((Recordset)(oHelper.get_oProp("Recordset", null)));
                            bEventExists = true;
                        }
                        else {
                            // In both cases the helper's current AddClause, PermissionEntity, Qry
                            // and DataSource replace the local values. Missing properties fall
                            // back to empty text or data source 0.
                            sAddClause = oHelper.get_sProp("AddClause", "");
                            sPermissionEntity = oHelper.get_sProp("PermissionEntity", "");
                            sQry = oHelper.get_sProp("Qry", "");
                            lDataSource = ((PublicEnums.wfEnumDataSources)(oHelper.get_lProp("DataSource", 0)));
                        }
                        sAddClause = oHelper.get_sProp("AddClause", "");
                        sPermissionEntity = oHelper.get_sProp("PermissionEntity", "");
                        sQry = oHelper.get_sProp("Qry", "");
                        lDataSource = ((PublicEnums.wfEnumDataSources)(oHelper.get_lProp("DataSource", 0)));
                    }
                }
                // Without an event recordset, the permission clause and the caller's add clause
                // are merged into the query before it runs.
                if ((bEventExists != true)) {
                    string sClause;
                    if ((sPermissionEntity != "")) {
                        // The entity permission clause is joined with WHERE or AND and placed
                        // either at the end or in front of "order by". For example, "SELECT a,b
                        // FROM t ORDER BY b" with clause "X=1" becomes "SELECT a,b FROM t  WHERE
                        // X=1 ORDER BY  b".
                        sClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, sPermissionEntity);
                        if ((sClause != "")) {
                            if ((StringFunctions.InStr(-1, sQry, "where", false) == 0)) {
                                sClause = (" WHERE " + sClause);
                            }
                            else {
                                sClause = (" AND " + sClause);
                            }
                            if ((StringFunctions.InStr(-1, sQry, "order by", false) == 0)) {
                                sQry = (sQry + sClause);
                            }
                            else {
                                sQry = StringFunctions.Replace(sQry, "order by", (sClause + " ORDER BY "), false);
                            }
                        }
                    }
                    // The no-parameter sentinel must stay exactly as it is, because adding a
                    // clause to it would produce a different statement. The add clause is
                    // therefore discarded here.
                    if ((sQry == "SELECT 1 WHERE 1=2")) {
                        sAddClause = "";
                    }
                    // The caller's add clause gets the same session placeholders and is wrapped in
                    // parentheses, so an OR inside it cannot loosen the WHERE and AND conditions
                    // already in the query. It is placed at the end or before "order by" by the
                    // same rule as the permission clause.
                    if (!(sAddClause == "")) {
                        sAddClause = StringFunctions.Replace(sAddClause, "$Database$", oClientInfo.oClientProperties.get_sCurrentDatabase(false), true);
                        sAddClause = StringFunctions.Replace(sAddClause, "$User$", oClientInfo.oClientProperties.sCurrentUser, true);
                        sAddClause = StringFunctions.Replace(sAddClause, "$Division$", oClientInfo.oClientProperties.lDivisionNr, true);
                        sAddClause = StringFunctions.Replace(sAddClause, "$Language$", oClientInfo.oClientProperties.sCurrentLanguage, true);
                        if ((StringFunctions.InStr(-1, sQry, "where", false) == 0)) {
                            sAddClause = (" WHERE (" + (sAddClause + ") "));
                        }
                        else {
                            sAddClause = (" AND (" + (sAddClause + ") "));
                        }
                        if ((StringFunctions.InStr(-1, sQry, "order by", false) == 0)) {
                            sQry = (sQry + sAddClause);
                        }
                        else {
                            sQry = StringFunctions.Replace(sQry, "order by", (sAddClause + " ORDER BY "), false);
                        }
                    }
                    // Runs the assembled query on the configured data source. This recordset is
                    // the one rendered below.
                    oRS = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQry, lDataSource);
                }
            }
            // A qualified inactive column such as "a.IsInactive" appears in the recordset under
            // the part after the dot, here "IsInactive". This applies to the "$" branch as well.
            if ((StringFunctions.InStr(-1, sInActiveField, ".", true) > 0)) {
                string[] sTmp = StringFunctions.Split(sInActiveField, ".");
                sInActiveField = sTmp[1];
            }
            // With translation on, column 1 is rewritten row by row. An explicit sLanguage uses
            // user-language translation with that language and the category, mode 2 uses
            // user-language translation with no language, and any other non-zero mode uses plain
            // gsTranslate.
            if ((lTranslateDesc != 0)) {
                string sLine;
                while (!oRS.EOF) {
                    // Column 1 is always the description; the recordset is modified in place, so
                    // the output loop reads the translated text.
                    sLine = oRS.get_Fields(1).sValue;
                    if ((sLanguage != "")) {
                        sLine = Dictionary.gsTranslateUserLanguage(oClientInfo, sLine, sLanguage, sCategory);
                    }
                    else {
                        if ((lTranslateDesc == 2)) {
                            sLine = Dictionary.gsTranslateUserLanguage(oClientInfo, sLine, "", sCategory);
                        }
                        else {
                            sLine = Dictionary.gsTranslate(oClientInfo, sLine);
                        }
                    }
                    // Inactive rows get a three-letter "zzz" prefix on the description. The prefix
                    // moves them to the end of a text sort, and the output loop strips it again by
                    // taking the description from position 4.
                    if ((sInActiveField != "")) {
                        if (oRS.get_Item(sInActiveField).bValue) {
                            sLine = ("zzz" + sLine);
                        }
                    }
                    oRS.get_Fields(1).Value = sLine;
                    oRS.MoveNext();
                }
                // The loop left the recordset at EOF. MoveFirst is required before reordering and
                // before the output loop, which would otherwise write no options.
                oRS.MoveFirst();
                if ((lSortType == 1)) {
                    DataTools.gbReOrderRs(ref oRS, 1);
                }
            }
            else {
                // Without translation, descriptions are touched only to mark inactive rows. A
                // reorder happens only when at least one row was marked, because otherwise the
                // query's own order is unchanged.
                if ((sInActiveField != "")) {
                    bool bInActiveExists = false;
                    while (!oRS.EOF) {
                        if (oRS.get_Item(sInActiveField).bValue) {
                            oRS.get_Fields(1).Value = ("zzz" + oRS.get_Fields(1).sValue);
                            bInActiveExists = true;
                        }
                        oRS.MoveNext();
                    }
                    oRS.MoveFirst();
                    if (((bInActiveExists 
                                && (lSortType == 1)))) {
                        DataTools.gbReOrderRs(ref oRS, 1);
                    }
                }
            }
            // The opening tag uses sCtlName for both ID and NAME and inserts sCtlTags unescaped,
            // so callers pass complete attribute text.
            FastString oSb = new FastString();
            oSb.bAppend(("<SELECT ID=\"" + sCtlName + "\" NAME=\"" + sCtlName + "\" " + sCtlTags + " "));
            // Required fields get the wfrequired and wfrequiredmsg attributes. The message is
            // inserted as is, inside double quotes.
            if (bRequired) {
                oSb.bAppend((" wfrequired=\"-1\" wfrequiredmsg=\"" 
                                + (sRequiredMsg + "\" ")));
            }
            oSb.bAppend((">" + StringFunctions.vbCrLf()));
            // The optional null entry comes first. Its label has < and > escaped, while its value
            // sNullData is written unchanged.
            if (bNullEntry) {
                if ((sNullEntry != "")) {
                    sNullEntry = StringFunctions.Replace(sNullEntry, "<", "&lt;", true);
                    sNullEntry = StringFunctions.Replace(sNullEntry, ">", "&gt;", true);
                }
                oSb.bAppend(("   <OPTION " + sOptionTags + " VALUE=\"" + sNullData + "\" >" + sNullEntry + "</OPTION>" + StringFunctions.vbCrLf()));
            }
            string sDesc;
            string sOptionValue;
            bool bGrayed = false;
            string sAttribute = "";
            // The marker text is translated once before the loop. It is used only for Mac clients
            // on inactive rows.
            string sGrayedString = Dictionary.gsTranslate(oClientInfo, "inaktiv");
            // Inactive options are also disabled, not just grayed, when a current database is set
            // and the general property BaseData_DisableInactiveComboValues converts to true.
            if ((oClientInfo.oClientProperties.get_sCurrentDatabase(false) != "")) {
                string sCache = GeneralProperties.gsGetGeneralPropertyCache(oClientInfo, "BaseData_DisableInactiveComboValues");
                if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sCache)) {
                    bGrayed = DataTypeFunctions.gbCBool(sCache);
                }
            }
            if (bGrayed) {
                sAttribute = " disabled=\"disabled\" ";
            }
            // Each row is checked before output. A third column named "DBEdition" is checked
            // against the database editions, any other third column against the user's editions,
            // and rows with only two columns are always shown.
            while (!oRS.EOF) {
                bool bEditionOK;
                if ((oRS.Fields.Count() > 2)) {
                    if ((oRS.get_Fields(2).Name == "DBEdition")) {
                        bEditionOK = Editions.gbCheckDBEditions(oClientInfo, oRS.get_Fields(2).sValue);
                    }
                    else {
                        bEditionOK = Editions.gbCheckUserEditions(oClientInfo, oRS.get_Fields(2).sValue);
                    }
                }
                else {
                    bEditionOK = true;
                }
                // When the probe found ModuleID and PartnerID, rows that passed the edition check
                // must also pass the module permission check.
                if (((bEditionOK 
                            && (bHideEditions == true)))) {
                    bEditionOK = AddInModules.gbModulePermission(oClientInfo, oRS.get_Item("PartnerID").sValue, oRS.get_Item("ModuleID").sValue);
                }
                if ((bEditionOK == true)) {
                    // The value has double quotes escaped to &quot;. The selection test compares
                    // the raw value case-insensitively, so sValue "abc" selects a row whose value
                    // is "ABC".
                    sOptionValue = oRS.get_Fields(0).sValue;
                    sOptionValue = StringFunctions.Replace(sOptionValue, "\"", "&quot;", true);
                    oSb.bAppend(("   <OPTION " + sOptionTags + " VALUE=\"" + sOptionValue + "\""));
                    if ((sValue != "")) {
                        if ((StringFunctions.UCase(sValue) == StringFunctions.UCase(oRS.get_Fields(0).sValue))) {
                            oSb.bAppend(" SELECTED ");
                        }
                    }
                    // Inactive rows get the gray style and, when enabled, the disabled attribute.
                    // The "zzz" marker is removed by taking the text from position 4, and Mac
                    // clients also get the translated marker in parentheses in front of the text.
                    sDesc = oRS.get_Fields(1).sValue;
                    if ((sInActiveField != "")) {
                        if (oRS.get_Item(sInActiveField).bValue) {
                            oSb.bAppend((" style=\"color: #d0d0d0\" " + sAttribute));
                            sDesc = StringFunctions.Mid(sDesc, 4);
                            if (bMac)
                            { 
                                sDesc = "(" + sGrayedString + ") " + sDesc;
                            }
                        }
                    }
                    // Only < and > are escaped in the visible description, so existing entities or
                    // quotes in the text pass through.
                    sDesc = StringFunctions.Replace(sDesc, "<", "&lt;", true);
                    sDesc = StringFunctions.Replace(sDesc, ">", "&gt;", true);
                    oSb.bAppend((" >" + (sDesc + ("</OPTION>" + StringFunctions.vbCrLf()))));
                }
                oRS.MoveNext();
            }
            oSb.bAppend(("</SELECT>" + StringFunctions.vbCrLf()));
            // The recordset is closed in every path that reaches the output, including one
            // supplied by an event handler.
            oRS.Close();
            oRS = null;
            sReturn = oSb.sString;
            return sReturn;
        }
        
        /// <summary>
        /// gsWriteListCombo overloads default to ";" as delimiter and forward with empty option
        /// tags, language and category, translation on, and no entry editions until the full
        /// overload.
        /// </summary>
        public static string gsWriteListCombo(ClientInfo oClientInfo, string sCtlName, string sValues, string sDesc, string sCtlTags = "", string sValue = "", string sDelimiter = ";") {
            return gsWriteListCombo(oClientInfo, sCtlName, sValues, sDesc, sCtlTags, sValue, sDelimiter, "");
        }
        
        public static string gsWriteListCombo(ClientInfo oClientInfo, string sCtlName, string sValues, string sDesc, string sCtlTags, string sValue, string sDelimiter, string sOptionTags) {
            return gsWriteListCombo(oClientInfo, sCtlName, sValues, sDesc, sCtlTags, sValue, sDelimiter, sOptionTags, "");
        }
        
        public static string gsWriteListCombo(ClientInfo oClientInfo, string sCtlName, string sValues, string sDesc, string sCtlTags, string sValue, string sDelimiter, string sOptionTags, string sLanguage) {
            return gsWriteListCombo(oClientInfo, sCtlName, sValues, sDesc, sCtlTags, sValue, sDelimiter, sOptionTags, sLanguage, "");
        }
        
        public static string gsWriteListCombo(ClientInfo oClientInfo, string sCtlName, string sValues, string sDesc, string sCtlTags, string sValue, string sDelimiter, string sOptionTags, string sLanguage, string sCategory) {
            return gsWriteListCombo(oClientInfo, sCtlName, sValues, sDesc, sCtlTags, sValue, sDelimiter, sOptionTags, sLanguage, sCategory, false);
        }
        
        public static string gsWriteListCombo(ClientInfo oClientInfo, string sCtlName, string sValues, string sDesc, string sCtlTags, string sValue, string sDelimiter, string sOptionTags, string sLanguage, string sCategory, bool bNoTranslate) {
            return gsWriteListCombo(oClientInfo, sCtlName, sValues, sDesc, sCtlTags, sValue, sDelimiter, sOptionTags, sLanguage, sCategory, bNoTranslate, "");
        }
        
        public static string gsWriteListCombo(ClientInfo oClientInfo, string sCtlName, string sValues, string sDesc, string sCtlTags, string sValue, string sDelimiter, string sOptionTags, string sLanguage, string sCategory, bool bNoTranslate, string sEntryEditions) {
            return gsWriteListCombo(oClientInfo, sCtlName, sValues, sDesc, sCtlTags, sValue, sDelimiter, sOptionTags, sLanguage, sCategory, bNoTranslate, sEntryEditions, false, string.Empty);
        }
        
        /// <summary>
        /// Builds a SELECT from two parallel delimited strings, with values in sValues and labels
        /// in sDesc. Labels are translated unless bNoTranslate is set, and each entry can be
        /// restricted to a user edition. The result is plain string concatenation with no database
        /// access other than through translation and edition checks.
        /// </summary>
        public static string gsWriteListCombo(ClientInfo oClientInfo, string sCtlName, string sValues, string sDesc, string sCtlTags, string sValue, string sDelimiter, string sOptionTags, string sLanguage, string sCategory, bool bNoTranslate, string sEntryEditions, bool bRequired, string sRequiredMsg) {
            // An empty delimiter would make the split meaningless, so it falls back to ";".
            if ((sDelimiter == "")) {
                sDelimiter = ";";
            }
            string[] arrValue = StringFunctions.Split(sValues, sDelimiter);
            string[] arrDesc = StringFunctions.Split(sDesc, sDelimiter);
            if ((bNoTranslate != true)) {
                if ((sLanguage != "")) {
                    // The translation helpers rewrite arrDesc in place through ref. An explicit
                    // language uses user-language translation with the category; otherwise the
                    // default translation is used.
                    Dictionary.gbTranslateUserLanguageArray(oClientInfo, ref  arrDesc, sLanguage, sCategory);
                }
                else {
                    Dictionary.gbTranslateArray(oClientInfo, ref  arrDesc);
                }
            }
            string combo;
            int i;
            int ub;
            // ID and NAME both take sCtlName, and sCtlTags is appended raw, just as in the data
            // combo.
            combo = ("<SELECT ID=\"" + sCtlName + "\" NAME=\"" + sCtlName + "\" " + sCtlTags + " ");
            if (bRequired) {
                combo = (combo + ("wfrequired=\"-1\" wfrequiredmsg=\"" 
                                + (sRequiredMsg + "\" ")));
            }
            
            combo = (combo + (">" + StringFunctions.vbCrLf()));
            // The loop bound comes from the value list. arrDesc is indexed with the same i, so
            // sDesc must hold at least as many items as sValues.
            ub = BasicFunctions.UBound(arrValue);
            // One ";" per value is appended so the edition list always has enough elements. For
            // example, "E1;E2" with three values becomes "E1;E2;;;", which splits into five items,
            // and the empty items always show. The edition list is split on ";" whatever
            // sDelimiter is.
            sEntryEditions = (sEntryEditions + new string(';', arrValue.Length));
            string[] arrEntryEditions = StringFunctions.Split(sEntryEditions, ";");
            bool bShow;
            string sEdition;
            for (i = 0; (i <= ub); i = (i + 1)) {
                bShow = true;
                sEdition = arrEntryEditions[i];
                // A non-empty edition entry hides the option unless the user has that edition.
                if ((sEdition != "")) {
                    bShow = Editions.gbCheckUserEditions(oClientInfo, sEdition);
                }
                if ((bShow == true)) {
                    // Only the value has quotes escaped. Selection compares sValue
                    // case-insensitively with the raw value, as in the data combo.
                    combo = (combo + "   <OPTION " + sOptionTags + " VALUE=\"" + arrValue[i].Replace("\"", "&quot;") + "\"");
                    if ((sValue != "")) {
                        if ((StringFunctions.UCase(sValue) == StringFunctions.UCase(arrValue[i]))) {
                            combo = (combo + " SELECTED ");
                        }
                    }
                    string sTmp = arrDesc[i];
                    // A label starting with "$GRAY$" is written in gray with the six-character
                    // marker removed, for example "$GRAY$Old" shows "Old". Labels are not
                    // HTML-escaped, so markup in them reaches the page.
                    if ((StringFunctions.Left(sTmp, 6) == "$GRAY$")) {
                        combo = (combo + "  style=\"color:#d0d0d0\" ");
                        sTmp = StringFunctions.Mid(sTmp, 7);
                    }
                    combo = (combo + ((">" + (sTmp + "</OPTION>")) + StringFunctions.vbCrLf()));
                }
            }
            combo = (combo + ("</SELECT>" + StringFunctions.vbCrLf()));
            return combo;
        }
        
        /// <summary>
        /// The integer value overload converts lValue to text and uses the remaining defaults of
        /// the string overload.
        /// </summary>
        public static string gsWriteListCombo(ClientInfo oClientInfo, string sCtlName, string sValues, string sDesc, string sCtlTags, int lValue, string sDelimiter = ";") {
            return gsWriteListCombo(oClientInfo, sCtlName, sValues, sDesc, sCtlTags, Conversions.ToString(lValue), sDelimiter);
        }
        
        /// <summary>
        /// Overloads of gbGetEntityContextMenuData default bNew to false, lType to -1, which means
        /// all method types, and bShowTask to true.
        /// </summary>
        public static bool gbGetEntityContextMenuData(ClientInfo oClientInfo, string sEntity, bool bSearch, bool bEdit, bool bBaseEdit, bool bShowMethods, ref string sData, ref string sDesc) {
            return gbGetEntityContextMenuData(oClientInfo, sEntity, bSearch, bEdit, bBaseEdit, bShowMethods, ref  sData, ref  sDesc, false);
        }
        
        public static bool gbGetEntityContextMenuData(ClientInfo oClientInfo, string sEntity, bool bSearch, bool bEdit, bool bBaseEdit, bool bShowMethods, ref string sData, ref string sDesc, bool bNew) {
            return gbGetEntityContextMenuData(oClientInfo, sEntity, bSearch, bEdit, bBaseEdit, bShowMethods, ref  sData, ref  sDesc, bNew, -1);
        }
        
        public static bool gbGetEntityContextMenuData(ClientInfo oClientInfo, string sEntity, bool bSearch, bool bEdit, bool bBaseEdit, bool bShowMethods, ref string sData, ref string sDesc, bool bNew, int lType) {
            return gbGetEntityContextMenuData(oClientInfo, sEntity, bSearch, bEdit, bBaseEdit, bShowMethods, ref  sData, ref  sDesc, bNew, lType, true);
        }
        
        /// <summary>
        /// Fills two parallel ";"-lists for an entity menu: sData holds action keys such as method
        /// indexes, "EDITPAGE_" names, "Edit", "New", "Search", "Task" and "Appointment", and sDesc
        /// holds the matching labels. Items are appended to whatever the ref strings already
        /// contain. An empty item, produced by ";;", serves as a separator, and the old renderer
        /// draws it as a rule. The method always returns true.
        /// </summary>
        public static bool gbGetEntityContextMenuData(ClientInfo oClientInfo, string sEntity, bool bSearch, bool bEdit, bool bBaseEdit, bool bShowMethods, ref string sData, ref string sDesc, bool bNew, int lType, bool bShowTask) {
            string sQry;
            Recordset oRS;
            bool bRecordsetValues = false;
            string sBaseEditSettingYes = "";
            string sBaseEditSettingNo = "";
            // The methods section lists tsEntityMethods rows for the entity, optionally narrowed
            // to one MethodType, in MethodIndex order from the cached recordset.
            if (bShowMethods) {
                sQry = ("EntityName=" + dorrador.Sys.Data.Extensions.gs2Sql(sEntity));
                if (!(lType == -1)) {
                    sQry = (sQry + (" AND MethodType=" + Conversions.ToString(lType)));
                }
                // Per-user overrides are loaded first as ";name;" lists of methods forced on or
                // off. See mGetBaseEditSettingsMethods.
                mGetBaseEditSettingsMethods(oClientInfo, sEntity, bBaseEdit, ref  sBaseEditSettingYes, ref  sBaseEditSettingNo);
                oRS = DataMethods.grsGetDBRecordsetCache(oClientInfo, "MethodIndex,MethodDesc,Edition,NotEdition,MethodName,PartnerID,ModuleID,ShowInBaseDialog,ShowInContext", "tsEntityMethods", sQry, "", "MethodIndex", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                while (!oRS.EOF) {
                    bool bShow = false;
                    // A method needs the user edition in Edition and the task permission
                    // "EntityMethod_<entity>_<method>". It is then dropped again if NotEdition is
                    // set to something other than "*" or "0" and the user has that edition.
                    if (Editions.gbCheckUserEditions(oClientInfo, oRS.get_Fields("Edition").sValue)) {
                        if (dorrador.Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, ("EntityMethod_" + (sEntity + ("_" + oRS.get_Fields("MethodName").sValue))))) {
                            bShow = true;
                            if ((oRS.get_Fields("NotEdition").sValue != "*" & oRS.get_Fields("NotEdition").sValue != "0"))
                            {   
                                if (Editions.gbCheckUserEditions(oClientInfo, oRS.get_Fields("NotEdition").sValue)) bShow = false;
                            }
                        }
                    }
                    
                    // Methods that passed so far must also pass the add-in module permission check
                    // for their PartnerID and ModuleID.
                    if (bShow) {
                        bShow = AddInModules.gbModulePermission(oClientInfo, oRS.get_Item("PartnerID").sValue, oRS.get_Item("ModuleID").sValue);
                    }
                    if (bShow) {
                        // The method name is wrapped in semicolons so the override lists match
                        // whole names only; "Copy" does not match ";CopyAll;".
                        string sTmp = ";" + oRS.get_Item("MethodName").sValue + ";";
                        // The default visibility comes from ShowInBaseDialog in base edit mode and
                        // from ShowInContext otherwise. A user "no" override wins over a "yes"
                        // override, and either one beats the default.
                        if ((bBaseEdit == true)) {
                            bShow = oRS.get_Item("ShowInBaseDialog").bValue;
                        }
                        else {
                            bShow = oRS.get_Item("ShowInContext").bValue;
                        }
                        if ((StringFunctions.InStr(-1, sBaseEditSettingNo, sTmp, true) != 0)) {
                            bShow = false;
                        }
                        else {
                            if ((StringFunctions.InStr(-1, sBaseEditSettingYes, sTmp, true) != 0)) {
                                bShow = true;
                            }
                        }
                    }
                    // Items are joined with ";" only between entries. The data item is the
                    // MethodIndex and the label is MethodDesc, kept at the same position in both
                    // lists.
                    if ((bShow == true)) {
                        if ((sDesc != "")) {
                            sDesc = (sDesc + ";");
                        }
                        sDesc = (sDesc + oRS.get_Fields("MethodDesc").sValue);
                        if ((sData != "")) {
                            sData = (sData + ";");
                        }
                        sData = (sData + oRS.get_Fields("MethodIndex").sValue);
                        bRecordsetValues = true;
                    }
                    oRS.MoveNext();
                }
                oRS.Close();
                // For all types or type 0, base edit pages that the user's settings mark for the
                // dialog or for the context menu are added after the methods.
                if (((lType == -1) 
                            || (lType == 0))) {
                    bool bNotFirst = true;
                    // Basedialog-Seiten als Menu hinzufuegen
                    string sRegisters = "";
                    string sBaseEditName = "";
                    // The join collects the user's marked tab names as a comma list of SQL
                    // literals for an IN clause. sBaseEditName keeps the value from the last row
                    // read.
                    sQry = ("s.UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "   AND s.EntityName=" + DataTools.gsStr2Sql(sEntity));
                    if (bBaseEdit) {
                        sQry = (sQry + " AND r.ShowInDialog=-1");
                    }
                    else {
                        sQry = (sQry + " AND r.ShowInContext=-1");
                    }
                    oRS = DataMethods.grsGetDBRecordsetCache(oClientInfo, "r.TabName,s.BaseEditName", "tsBaseEditSettings s INNER JOIN tsBaseEditSettingRegisters r ON s.SettingID=r.SettingID", sQry, "", "");
                    while (!oRS.EOF) {
                        if (!((sRegisters == ""))) {
                            sRegisters = (sRegisters + ",");
                        }
                        sRegisters = (sRegisters + DataTools.gsStr2Sql(oRS.get_Item(0).sValue));
                        sBaseEditName = oRS.get_Item(1).sValue;
                        oRS.MoveNext();
                    }
                    oRS.Close();
                    if (!((sRegisters == ""))) {
                        // Pages are read in PageIndex order and shown only with a matching user
                        // edition and module permission.
                        oRS = DataMethods.grsGetDBRecordset(oClientInfo, "PageDesc,PageName,Edition,PartnerID,ModuleID", "tsBaseEditPages", ("BaseEditName=" + DataTools.gsStr2Sql(sBaseEditName) + " AND PageName IN (" + sRegisters + ")"), "", "PageIndex", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                        while (!oRS.EOF) {
                            bool bShow = Editions.gbCheckUserEditions(oClientInfo, oRS.get_Item("Edition").sValue);
                            if (bShow == true) {
                                bShow = AddInModules.gbModulePermission(oClientInfo, oRS.get_Item("PartnerID").sValue, oRS.get_Item("ModuleID").sValue);
                            }
                            if ((bShow == true)) {
                                // Before the first page, and only if methods were listed, one ";"
                                // is appended, and the non-empty check then adds another. This
                                // leaves an empty separator item, for example "3;5" becomes
                                // "3;5;;EDITPAGE_X".
                                if (((bRecordsetValues 
                                            && bNotFirst))) {
                                    sData = (sData + ";");
                                    sDesc = (sDesc + ";");
                                }
                                if ((sDesc != "")) {
                                    sDesc = (sDesc + ";");
                                }
                                sDesc = (sDesc + oRS.get_Item("PageDesc").sValue);
                                if ((sData != "")) {
                                    sData = (sData + ";");
                                }
                                // Page items use "EDITPAGE_" plus PageName as their key.
                                // bRecordsetValues is set so later entries add their separators.
                                sData = (sData + ("EDITPAGE_" + oRS.get_Item("PageName").sValue));
                                bNotFirst = false;
                                bRecordsetValues = true;
                            }
                            oRS.MoveNext();
                        }
                    }
                }
            }
            // The Edit entry depends on the entity's EditEdition: "-1" turns it off, any other
            // value must match a user edition, and read permission on "BaseEdit_<entity>" is also
            // required.
            if ((bEdit == true)) {
                sQry = DataMethods.gsGetDBValueCache(oClientInfo, "EditEdition", "tsEntities", ("EntityName=" + DataTools.gsStr2Sql(sEntity)), "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                if ((sQry == "-1")) {
                    bEdit = false;
                }
                else {
                    bEdit = Editions.gbCheckUserEditions(oClientInfo, sQry);
                }
                if (((bEdit == true) 
                            && (dorrador.Sys.Permissions.Permissions.gbCheckDataPermissionRead(oClientInfo, ("BaseEdit_" + sEntity)) == false))) {
                    bEdit = false;
                }
                if ((bEdit == true)) {
                    // Edit goes in front of everything. When other items exist, ";;" inserts a
                    // separator, for example "3;5" becomes "Edit;;3;5".
                    if (bRecordsetValues == true) {
                        sData = (";;" + sData);
                        sDesc = (";;" + sDesc);
                    }
                    sDesc = ("Bearbeiten" + sDesc);
                    sData = ("Edit" + sData);
                }
            }
            // The New entry uses the same EditEdition rule, requires insert permission on
            // "BaseEdit_<entity>", and requires a tsBaseEdit row for the entity with
            // AllowNewRecords set.
            if (bNew) {
                sQry = DataMethods.gsGetDBValueCache(oClientInfo, "EditEdition", "tsEntities", ("EntityName=" + dorrador.Sys.Data.Extensions.gs2Sql(sEntity)), "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                if ((sQry == "-1")) {
                    bNew = false;
                }
                else {
                    bNew = Editions.gbCheckUserEditions(oClientInfo, sQry);
                }
                if (((bNew == true) 
                            && (dorrador.Sys.Permissions.Permissions.gbCheckDataPermissionInsert(oClientInfo, ("BaseEdit_" + sEntity)) == false))) {
                    bNew = false;
                }
                if (bNew) {
                    bNew = DataMethods.gbDBExists(oClientInfo, "BaseEditName", "tsBaseEdit", ("AllowNewRecords=-1 AND EntityName=" + DataTools.gsStr2Sql(sEntity)), PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                }
                if ((bNew == true)) {
                    // New goes in front of Edit with a plain ";", so the two stay adjacent, as in
                    // "New;Edit;;3". Without Edit, it gets a ";;" separator before the method
                    // items instead.
                    if (bEdit == true) {
                        sData = (";" + sData);
                        sDesc = (";" + sDesc);
                    }
                    else {
                        if (bRecordsetValues == true) {
                            sData = (";;" + sData);
                            sDesc = (";;" + sDesc);
                        }
                    }
                    sDesc = ("Neu" + sDesc);
                    sData = ("New" + sData);
                }
            }
            // Search is placed first, with a separator after it whenever any other entry exists,
            // for example "Search;;New;Edit;;3".
            if ((bSearch == true)) {
                if (((bNew == true) 
                            | ((bEdit == true) 
                            | (bRecordsetValues == true)))) {
                    sData = (";;" + sData);
                    sDesc = (";;" + sDesc);
                }
                sDesc = ("Suchen" + sDesc);
                sData = ("Search" + sData);
            }
            // An after-event can rewrite the assembled lists. Data and Desc are read back from the
            // helper, so handlers can add, remove or reorder entries.
            DynamicObject oHelper = new DynamicObject();
            oHelper.set_Prop("Type", lType);
            oHelper.set_Prop("Desc", sDesc);
            oHelper.set_Prop("Data", sData);
            oHelper.set_Prop("EntityName", sEntity);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "EntityMethod", "BuildMenuCombo", "", oHelper);
            sData = oHelper.get_sProp("Data", "");
            sDesc = oHelper.get_sProp("Desc", "");
            // Task and appointment entries are added at the end only for types -1 or 2, and only
            // when both methods and tasks are shown.
            if (((((lType == -1) 
                        | (lType == 2)) 
                        && (bShowMethods && bShowTask)))) {
                // When earlier entries exist, the explicit ";" plus the non-empty check produce a
                // separator before the task entry, as on the page branch.
                if (((bNew == true) 
                            | ((bRecordsetValues == true) 
                            | ((bEdit == true) 
                            | (bSearch == true))))) {
                    sData = (sData + ";");
                    sDesc = (sDesc + ";");
                }
                if ((sDesc != "")) {
                    sDesc = (sDesc + ";");
                }
                sDesc = (sDesc + "Neue Aufgabe");
                if ((sData != "")) {
                    sData = (sData + ";");
                }
                sData = (sData + "Task");
                bool bAppEnt = false;
                // The appointment entry also needs the general property EntityMenu_Appointments to
                // convert to true. In addition, the entity must be "Addresses" or an entity that
                // Entities.gbAddressEntity reports as an address entity.
                string sCache = GeneralProperties.gsGetGeneralPropertyCache(oClientInfo, "EntityMenu_Appointments");
                if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sCache)) {
                    bAppEnt = DataTypeFunctions.gbCBool(sCache);
                }
                if ((bAppEnt && (sEntity != "Addresses") && (Entities.gbAddressEntity(oClientInfo, sEntity) == false)))
                {
                     bAppEnt = false;
                }
                if (bAppEnt)
                {
                    if ((sDesc != ""))
                    {
                        sDesc = (sDesc + ";");
                    }
                    sDesc = (sDesc + "Neuer Termin");
                    if ((sData != ""))
                    {
                        sData = (sData + ";");
                    }
                    sData = (sData + "Appointment");
                }
            }
            // The result is always true; callers read the ref strings for the actual menu content.
            return true;
        }
        
        /// <summary>
        /// gsWriteEntityContextMenu overloads default to an empty sUserData, no parent element and
        /// no New entry.
        /// </summary>
        public static string gsWriteEntityContextMenu(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch = true, bool bEdit = true, int lWidth = 115, bool bBaseEdit = false, bool bShowMethods = true) {
            return gsWriteEntityContextMenu(oClientInfo, sCtlName, sEntity, bSearch, bEdit, lWidth, bBaseEdit, bShowMethods, "");
        }
        
        public static string gsWriteEntityContextMenu(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch, bool bEdit, int lWidth, bool bBaseEdit, bool bShowMethods, string sUserData) {
            return gsWriteEntityContextMenu(oClientInfo, sCtlName, sEntity, bSearch, bEdit, lWidth, bBaseEdit, bShowMethods, sUserData, "");
        }
        
        public static string gsWriteEntityContextMenu(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch, bool bEdit, int lWidth, bool bBaseEdit, bool bShowMethods, string sUserData, string sParentElement) {
            return gsWriteEntityContextMenu(oClientInfo, sCtlName, sEntity, bSearch, bEdit, lWidth, bBaseEdit, bShowMethods, sUserData, sParentElement, false);
        }
        
        /// <summary>
        /// Produces a script block that defines the entity menu through AspContextMenu. In
        /// developer design mode, detected from the session cache, it returns an empty string so
        /// that no menu interferes with design.
        /// </summary>
        public static string gsWriteEntityContextMenu(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch, bool bEdit, int lWidth, bool bBaseEdit, bool bShowMethods, string sUserData, string sParentElement, bool bNew) {
            AspContextMenu oCtx = new AspContextMenu();
            string sAspDesc = "";
            string sAspData = "";
            if ((oClientInfo.oSessionCache.gsGetValue("Developer", "DesignMode", "Active", "") == "True")) {
                return "";
            }
            oCtx.sMenuName = sCtlName;
            // The menu gets 25 pixels more than the requested width.
            oCtx.lWidth = (lWidth + 25);
            // Which default click handler the menu uses depends only on whether sUserData is
            // empty.
            if ((sUserData == "")) {
                oCtx.bDefaultFunction = true;
            }
            else {
                oCtx.bDefaultFunction2 = true;
            }
            oCtx.sParentElement = sParentElement;
            // The return value is ignored because the data method always returns true. The menu
            // content comes from the filled ref strings.
            gbGetEntityContextMenuData(oClientInfo, sEntity, bSearch, bEdit, bBaseEdit, bShowMethods, ref  sAspData, ref  sAspDesc, bNew);
            oCtx.sData = sAspData;
            oCtx.sDesc = sAspDesc;
            oCtx.bAdjustWidth(25);
            return ("<script language=\"javascript\">" + oCtx.gsWriteContextMenu(oClientInfo) + "</script>");
        }
        
        public static string gsWriteEntityButton(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch = true, bool bEdit = true, bool bSmall = false, string sStyles = "", bool bMethods = true) {
            return gsWriteEntityButton(oClientInfo, sCtlName, sEntity, bSearch, bEdit, bSmall, sStyles, bMethods, "");
        }
        
        public static string gsWriteEntityButton(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch, bool bEdit, bool bSmall, string sStyles, bool bMethods, string sUserData) {
            return gsWriteEntityButton(oClientInfo, sCtlName, sEntity, bSearch, bEdit, bSmall, sStyles, bMethods, sUserData, "");
        }
        
        public static string gsWriteEntityButton(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch, bool bEdit, bool bSmall, string sStyles, bool bMethods, string sUserData, string sEntityCtlType) {
            return gsWriteEntityButton(oClientInfo, sCtlName, sEntity, bSearch, bEdit, bSmall, sStyles, bMethods, sUserData, sEntityCtlType, false, "");
        }
        
        public static string gsWriteEntityButton(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch, bool bEdit, bool bSmall, string sStyles, bool bMethods, string sUserData, string sEntityCtlType, bool bNew, string sMenuName) {
            return gsWriteEntityButton(oClientInfo, sCtlName, sEntity, bSearch, bEdit, bSmall, sStyles, bMethods, sUserData, sEntityCtlType, bNew, sMenuName, -1);
        }
        
        /// <summary>
        /// Writes the small button that opens an entity menu. Clients that are neither in tablet
        /// mode nor IE get the older div-based version. A leading "cmd" is stripped from both names
        /// and added back in the ids. For example, "cmdCust" yields button "cmdCust" and menus
        /// "mnuCust" and "mnuEntEmpCust". sMenuName defaults to sCtlName.
        /// </summary>
        public static string gsWriteEntityButton(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch, bool bEdit, bool bSmall, string sStyles, bool bMethods, string sUserData, string sEntityCtlType, bool bNew, string sMenuName, int lCtlIndex) {
            int lUIVersion = dorrador.Sys.Main.Tools.glGetUIVersion(oClientInfo);
            if (((oClientInfo.bTabletMode == false) 
                        && (dorrador.Sys.Main.Tools.gbIsIEAny(oClientInfo) == false))) {
                return gsWriteEntityButtonOld(oClientInfo, sCtlName, sEntity, bSearch, bEdit, bSmall, sStyles, bMethods, sUserData, bNew, sMenuName);
            }
            FastString oSb = new FastString();
            if ((sMenuName == "")) {
                sMenuName = sCtlName;
            }
            if ((StringFunctions.Left(sCtlName, 3) == "cmd")) {
                sCtlName = StringFunctions.Mid(sCtlName, 4);
            }
            if ((StringFunctions.Left(sMenuName, 3) == "cmd")) {
                sMenuName = StringFunctions.Mid(sMenuName, 4);
            }
            oSb.bAppend(("<button type=\"button\" id=\"cmd" + sMenuName + "\" name=\"cmd" + sMenuName + "\" " + sStyles));
            // UI versions below 60 get fixed inline sizes, 15 pixels high when bSmall and 17
            // otherwise. Newer versions use the cmdEntityButton class.
            if ((lUIVersion < 60)) {
                if (bSmall) {
                    oSb.bAppend(" style=\"width:15px;height:15px;padding:0px;\" ");
                }
                else {
                    oSb.bAppend(" style=\"width:15px;height:17px;padding:0px;\" ");
                }
            }
            else {
                oSb.bAppend(" class=\"cmdEntityButton\" ");
            }
            // No click handler is written in developer design mode. Tablets open the entity search
            // directly with the entity and control name.
            if ((oClientInfo.oSessionCache.gsGetValue("Developer", "DesignMode", "Active", "") != "True")) {
                if (oClientInfo.bTabletMode) {
                    oSb.bAppend((" onclick=\"mShowEntitySearch(\'" + sEntity + "\',\'" + sCtlName + "\',false)\" "));
                }
                else {
                    // For "txt" and "cbo" controls, the handler checks whether the bound field is
                    // empty. An empty field opens the "mnuEntEmp" menu and a filled field opens
                    // the normal menu. lCtlIndex addresses one element of a control array.
                    if (((sEntityCtlType == "txt") 
                                || (sEntityCtlType == "cbo"))) {
                        if ((lCtlIndex > -1)) {
                            oSb.bAppend((" onclick=\"if(document.all." + sCtlName + "[" + Conversions.ToString(lCtlIndex) + "].value==\'\') "));
                        }
                        else {
                            oSb.bAppend((" onclick=\"if(document.all." 
                                        + (sCtlName + ".value==\'\') ")));
                        }
                        // The function names are built from the same sMenuName used for the menus
                        // written below, so button and menus must share that name.
                        oSb.bAppend((" {mOpenContextMenumnuEntEmp" + sMenuName + "(\'" + sUserData + "\');} " + " else " + " {mOpenContextMenumnu" + sMenuName + "(\'" + sUserData + "\'); }\" "));
                    }
                    else {
                        oSb.bAppend((" onclick=\"mOpenContextMenumnu" + sMenuName + "(\'" + sUserData + "\')\" "));
                    }
                }
            }
            oSb.bAppend("><img src=\"" + oClientInfo.sWebPageRoot + "/images/button_menu.gif\"></button>");
            // Tablets get no context menus. Otherwise the full menu is written, and for bound
            // control types a second menu for the empty field that has no Edit entry and no
            // methods.
            if (oClientInfo.bTabletMode) {
            }
            else {
                oSb.bAppend(gsWriteEntityContextMenu(oClientInfo, ("mnu" + sMenuName), sEntity, bSearch, bEdit, 115, false, bMethods, sUserData, ("cmd" + sMenuName), bNew));
                if ((sEntityCtlType != "")) {
                    oSb.bAppend(gsWriteEntityContextMenu(oClientInfo, ("mnuEntEmp" + sMenuName), sEntity, bSearch, false, 115, false, false, sUserData, ("cmd" + sMenuName), bNew));
                }
            }

            return oSb.sString;
        }
        
        /// <summary>
        /// gsWriteOptionButton overloads default to no user data, enabled state and no icon.
        /// </summary>
        public static string gsWriteOptionButton(ClientInfo oClientInfo, string sCtlName, string sCtlDesc, string sData, string sDesc, string sStyles = "", int lWidth = 115, bool bImage = false) {
            return gsWriteOptionButton(oClientInfo, sCtlName, sCtlDesc, sData, sDesc, sStyles, lWidth, bImage, "");
        }
        
        public static string gsWriteOptionButton(ClientInfo oClientInfo, string sCtlName, string sCtlDesc, string sData, string sDesc, string sStyles, int lWidth, bool bImage, string sUserData) {
            return gsWriteOptionButton(oClientInfo, sCtlName, sCtlDesc, sData, sDesc, sStyles, lWidth, bImage, sUserData, false);
        }
        
        public static string gsWriteOptionButton(ClientInfo oClientInfo, string sCtlName, string sCtlDesc, string sData, string sDesc, string sStyles, int lWidth, bool bImage, string sUserData, bool bDisabled) {
            return gsWriteOptionButton(oClientInfo, sCtlName, sCtlDesc, sData, sDesc, sStyles, lWidth, bImage, sUserData, bDisabled, "");
        }
        
        /// <summary>
        /// Writes a button whose ";"-lists sData and sDesc become its menu entries. Non-tablet,
        /// non-IE clients get gsWriteOptionButtonOld. Tablets get a CSS popup inside the button,
        /// and other clients get an AspContextMenu script.
        /// </summary>
        public static string gsWriteOptionButton(ClientInfo oClientInfo, string sCtlName, string sCtlDesc, string sData, string sDesc, string sStyles, int lWidth, bool bImage, string sUserData, bool bDisabled, string sIcon) {
            int lUIVersion = dorrador.Sys.Main.Tools.glGetUIVersion(oClientInfo);
            if (((oClientInfo.bTabletMode == false) 
                        && (dorrador.Sys.Main.Tools.gbIsIEAny(oClientInfo) == false))) {
                return gsWriteOptionButtonOld(oClientInfo, sCtlName, sCtlDesc, sData, sDesc, sStyles, lWidth, bImage, sUserData, bDisabled, sIcon);
            }
            FastString oSb = new FastString();
            AspContextMenu oCtx = new AspContextMenu();
            if (oClientInfo.bTabletMode) {
                if ((StringFunctions.Left(sCtlName, 3) == "cmd")) {
                    sCtlName = StringFunctions.Mid(sCtlName, 4);
                }
                string sUp = "";
                // A control name ending in "MenuUp" selects the "Up" variants of the popup
                // classes. The trailing space keeps the class list separate.
                if (sCtlName.EndsWith("MenuUp")) {
                    sUp = "Up ";
                }
                oSb.bAppend(("<button type=\"button\" id=\"cmd" + sCtlName + "\" name=\"cmd" + sCtlName + "\" " + sStyles));
                if (bDisabled) {
                    oSb.bAppend(" DISABLED ");
                }
                oSb.bAppend((" onclick=\"document.getElementById(\'" 
                                + (sCtlName + "\').style.display=\'block\';\">")));
                // The caption is translated unless it starts with "<img", compared
                // case-insensitively; an image caption is written unchanged.
                if ((StringFunctions.LCase(StringFunctions.Left(sCtlDesc, 4)) != "<img"))
                {
                    sCtlDesc = Dictionary.gsTranslate(oClientInfo, sCtlDesc);
                }
                oSb.bAppend(sCtlDesc);
                
                string[] arr = StringFunctions.Split(sData, ";");
                string[] arrDesc = StringFunctions.Split(sDesc, ";");
                // The popup is written only when both lists have the same number of items. Each
                // item gets 65 pixels. For example, four items give a height of 260 pixels and a
                // top offset of -227 pixels. More than ten items use a fixed bottom and a scroll
                // area instead.
                if (((arr.Length == arrDesc.Length) 
                            && (arr.Length > 0))) {
                    string sHei = "";
                    if ((arr.Length > 10)) {
                        sHei = "bottom:20px";
                    }
                    else {
                        sHei = ("height:" + Conversions.ToString(arr.Length * 65) + "px");
                    }
                    // style pop up button
                    oSb.bAppend(("<style type=\"text/css\">" + StringFunctions.vbCrLf()));
                    oSb.bAppend(("#" + (sCtlName + ("{" + StringFunctions.vbCrLf()))));
                    oSb.bAppend(("\tdisplay: none;" + StringFunctions.vbCrLf()));
                    oSb.bAppend(("}" + StringFunctions.vbCrLf()));
                    oSb.bAppend(("button:focus #" + (sCtlName + ("{" + StringFunctions.vbCrLf()))));
                    oSb.bAppend(("\tdisplay: block;" + StringFunctions.vbCrLf()));
                    oSb.bAppend(("}" + StringFunctions.vbCrLf()));
                    oSb.bAppend(("#popup-wrap" + (sCtlName + ("{" + StringFunctions.vbCrLf()))));
                    oSb.bAppend(("\ttop: -" + Conversions.ToString((arr.Length * 65) - 33) + "px !important;" + StringFunctions.vbCrLf()));
                    oSb.bAppend(("\theight: " + Conversions.ToString(arr.Length * 65) + "px;" + StringFunctions.vbCrLf()));
                    oSb.bAppend(("}" + StringFunctions.vbCrLf()));
                    // End style pop up button
                    oSb.bAppend(("</style>" + StringFunctions.vbCrLf()));
                    oSb.bAppend(("<div id=\"" + sCtlName + "\" class=\"popup" + sUp + "\" style=\"" + sHei + "\">"));
                    oSb.bAppend(("<div class=\"pointer-wrap" + (sUp + "\">")));
                    oSb.bAppend(("<div class=\"pointer" + (sUp + "\"></div>")));
                    oSb.bAppend("</div>");
                    oSb.bAppend(("<div id=\"popup-wrap" + sCtlName + "\" class=\"popup-wrap" + sUp + "\" style=\"" + sHei + "\">"));
                    oSb.bAppend(("<h1>" + (sCtlDesc + "</h1>")));
                    if ((arr.Length > 10)) {
                        oSb.bAppend(("<div class=\"popup-content" + (sUp + " scroll-area\">")));
                    }
                    else {
                        oSb.bAppend(("<div class=\"popup-content" + (sUp + "\">")));
                    }
                    // content
                    oSb.bAppend("<ul>");
                    // Each item calls the function "mnu" plus the control name plus "Click" with
                    // the raw data value. Values and labels are inserted without escaping.
                    for (int i = 0; (i <= (arr.Length - 1)); i = (i + 1)) {
                        oSb.bAppend(("<li onclick=\"mnu" + sCtlName + "Click(\'" + arr[i] + "\')\">"));
                        oSb.bAppend(("<h1>" + (arrDesc[i] + "</h1>")));
                        oSb.bAppend("</li>");
                    }
                    oSb.bAppend("</ul>");
                    // End content
                    oSb.bAppend("</div>");
                    oSb.bAppend("</div>");
                    oSb.bAppend("</div>");
                }
                oSb.bAppend("</button>");
                return oSb.sString;
            }
            // The non-tablet IE path writes the button and then a context menu named "mnu" plus
            // the control name, opened from the onclick handler.
            if ((StringFunctions.Left(sCtlName, 3) == "cmd")) {
                sCtlName = StringFunctions.Mid(sCtlName, 4);
            }
            oSb.bAppend(("<button type=\"button\" id=\"cmd" + sCtlName + "\" name=\"cmd" + sCtlName + "\" " + sStyles));
            if (bDisabled) {
                oSb.bAppend(" DISABLED ");
            }
            oSb.bAppend((" onclick=\"mOpenContextMenumnu" + sCtlName + "(\'" + sUserData + "\')\">"));
            // An icon name without a leading "/" is taken from /images/button/. The icon and
            // caption are laid out in a one-row table.
            if ((sIcon != "")) {
                if ((StringFunctions.Left(sIcon, 1) != "/")) {
                    sIcon = ("/images/button/" + sIcon);
                }
                oSb.bAppend("<table cellpadding=0 cellspacing=0><tr>");
                oSb.bAppend(("<td><img src=\"" + oClientInfo.sWebPageRoot + sIcon + "\"></td><td><nobr>&nbsp;"));
            }
            if ((StringFunctions.LCase(StringFunctions.Left(sCtlDesc, 4)) != "<img"))
            {
                sCtlDesc = Dictionary.gsTranslate(oClientInfo, sCtlDesc);
            }
            oSb.bAppend(sCtlDesc);
            // With bImage, a down arrow follows the caption: a dimmed variant when disabled, an
            // SVG chevron for UI version 60 and later, and a GIF otherwise.
            if (bImage)
            {
                if ((sIcon != ""))
                {
                    oSb.bAppend("</nobr></td><td>");
                }
                if ((bDisabled != false))
                {
                    if (lUIVersion >= 60)
                    {
                        oSb.bAppend(("<img src=\"" + oClientInfo.sWebPageRoot + "/images/button/chevron-down.svg\" style=\"width: 13px; height: 13px; filter: invert(0.6); opacity: 0.5;\">"));
                    }
                    else
                    {
                        oSb.bAppend(("<img src=\"" + (oClientInfo.sWebPageRoot + "/images/arrow_down_dis.gif\">")));
                    }
                }
                else
                {
                    if (lUIVersion >= 60)
                    {
                        oSb.bAppend(("<img src=\"" + oClientInfo.sWebPageRoot + "/images/button/chevron-down.svg\" style=\"width: 13px; height: 13px; filter: invert(0.6);\">"));
                    }
                    else
                    {
                        oSb.bAppend(("<img src=\"" + (oClientInfo.sWebPageRoot + "/images/arrow_down.gif\">")));
                    }
                }
            }
            if ((sIcon != ""))
            {
                oSb.bAppend("</nobr></td></tr></table>");
            }
            oSb.bAppend("</button>");
            // The menu gets the unmodified lists, 25 extra pixels of width, and the button as its
            // parent element. The default handler depends on whether sUserData is empty, as in
            // gsWriteEntityContextMenu.
            oCtx.sMenuName = ("mnu" + sCtlName);
            oCtx.sData = sData;
            oCtx.sDesc = sDesc;
            oCtx.lWidth = (lWidth + 25);
            oCtx.sParentElement = ("cmd" + sCtlName);
            if ((sUserData == "")) {
                oCtx.bDefaultFunction = true;
            }
            else {
                oCtx.bDefaultFunction2 = true;
            }
            oCtx.bAdjustWidth(0);
            oSb.bAppend(("<script language=\"javascript\">" + oCtx.gsWriteContextMenu(oClientInfo) + "</script>"));
            return oSb.sString;
        }

        
        /// <summary>
        /// gbGetDataComboValues overloads default to translation on and throw away the sDisabled
        /// list.
        /// </summary>
        public static bool gbGetDataComboValues(ClientInfo oClientInfo, string sDataCombo, bool bNullEntry, ref string sData, ref string sSrc, string sParams = "") {
            return gbGetDataComboValues(oClientInfo, sDataCombo, bNullEntry, ref  sData, ref  sSrc, sParams, true);
        }
        
        public static bool gbGetDataComboValues(ClientInfo oClientInfo, string sDataCombo, bool bNullEntry, ref string sData, ref string sSrc, string sParams, bool bTranslate) {
            string sDisabled = null;
            return gbGetDataComboValues(oClientInfo, sDataCombo, bNullEntry, ref sData, ref sSrc, ref  sDisabled, sParams, bTranslate);
        }
        
        /// <summary>
        /// Produces the rows of a data combo as three parallel ";"-lists instead of HTML: values in
        /// sData, descriptions in sSrc, and flags in sDisabled. It follows the same pipeline as
        /// gsWriteDataCombo, with these differences: missing $P parameters become zeros, there is
        /// no add clause, an event can change the query but not supply a recordset, and translation
        /// always uses gsTranslate. Returns false after logging when the combo is unknown.
        /// </summary>
        public static bool gbGetDataComboValues(ClientInfo oClientInfo, string sDataCombo, bool bNullEntry, ref string sData, ref string sSrc, ref string sDisabled, string sParams, bool bTranslate) {
            bool bGetDataComboValues = false;
            bool bHideEditions = false;
            bool bMac = false;
            bool bGrayed = false;
            // All three outputs are cleared first, so nothing the caller passes in survives, even
            // when the method returns false.
            sData = "";
            sSrc = "";
            sDisabled = "";
            string sQuery = DataMethods.gsGetDBValue(oClientInfo, "SourceQuery", "tsDataCombo", ("DataComboName=" + dorrador.Sys.Data.Extensions.gs2Sql(sDataCombo)), "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            if ((sQuery == "")) {
                oClientInfo.LogSysEvent((StringFunctions.vbCrLf() + ("Illegal DataComboName: " 
                    + (sDataCombo + StringFunctions.vbCrLf()))));
                return bGetDataComboValues;
            }
            Recordset oRS;
            int lSortType;
            string sInActiveField;
            string sGrayedString = string.Empty;
            // A leading "$" again names a built-in list, and only SortType and InActiveField are
            // read for it.
            if ((StringFunctions.Left(sQuery, 1) == "$")) {
                oRS = DataCombo.grsDataComboList(oClientInfo, StringFunctions.Mid(sQuery, 2));
                lSortType = DataMethods.glGetDBValue(oClientInfo, "SortType", "tsDataCombo", ("DataComboName=" + dorrador.Sys.Data.Extensions.gs2Sql(sDataCombo)), 0, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                sInActiveField = DataMethods.gsGetDBValue(oClientInfo, "InActiveField", "tsDataCombo", ("DataComboName=" + dorrador.Sys.Data.Extensions.gs2Sql(sDataCombo)), "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            }
            else {
                oRS = DataMethods.grsGetDBRecordset(oClientInfo, "DataSource,SortType,TranslateDesc,PermissionEntity,InActiveField,UseSysEvent", "tsDataCombo", ("DataComboName=" + DataTools.gsStr2Sql(sDataCombo)), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                if (oRS.EOF) {
                    oClientInfo.LogSysEvent((StringFunctions.vbCrLf() + ("Illegal DataComboName: " 
                        + (sDataCombo + StringFunctions.vbCrLf()))));
                    return bGetDataComboValues;
                }
                PublicEnums.wfEnumDataSources lDataSource = ((PublicEnums.wfEnumDataSources)(oRS.get_Item("DataSource").lValue));
                // Translation happens only when the caller allows it and the combo's TranslateDesc
                // field reads as true.
                if (bTranslate) {
                    bTranslate = oRS.get_Item("TranslateDesc").bValue;
                }
                lSortType = oRS.get_Item("SortType").lValue;
                string sPermissionEntity = oRS.get_Item("PermissionEntity").sValue;
                bool bUseSysEvent = oRS.get_Item("UseSysEvent").bValue;
                sInActiveField = oRS.get_Item("InActiveField").sValue;
                sQuery = StringFunctions.Replace(sQuery, "$1", Conversions.ToString(oClientInfo.oClientProperties.lDivisionNr), true);
                // A query that needs $P1 without parameters gets "0;0;0;0", so $P1 to $P4 become 0
                // and the query still runs.
                if (((StringFunctions.InStr(-1, sQuery, "$P1", true) != 0) 
                            && (sParams == ""))) {
                    sParams = "0;0;0;0";
                }
                if ((sParams != "")) {
                    string[] sParameters = StringFunctions.Split(sParams, ";");
                    int lParams = BasicFunctions.UBound(sParameters);
                    for (int i = 0; (i 
                                <= lParams); i = (i + 1)) {
                        sQuery = StringFunctions.Replace(sQuery, ("$P" + Conversions.ToString((i + 1))), sParameters[i], true);
                    }
                }
                sQuery = StringFunctions.Replace(sQuery, "$Database$", oClientInfo.oClientProperties.get_sCurrentDatabase(false), true);
                sQuery = StringFunctions.Replace(sQuery, "$User$", oClientInfo.oClientProperties.sCurrentUser, true);
                sQuery = StringFunctions.Replace(sQuery, "$Division$", Conversions.ToString(oClientInfo.oClientProperties.lDivisionNr), true);
                sQuery = StringFunctions.Replace(sQuery, "$Language$", oClientInfo.oClientProperties.sCurrentLanguage, true);
                string sClause;
                // Same zero-row probe as in gsWriteDataCombo: ModuleID and PartnerID enable module
                // filtering, and a literal '*' wfSysEdition column is appended for the edition
                // check.
                if ((lDataSource == PublicEnums.wfEnumDataSources.wfDataSourceSystem)) {
                    Field oField = null;
                    Field oField2 = null;
                    string sSelect = StringFunctions.Replace(sQuery, " FROM ", ",* FROM ", false);
                    sSelect = StringFunctions.Replace(sSelect, "_FROM ", " FROM ", false);
                    if ((StringFunctions.InStr(-1, sQuery, "where", false) == 0)) {
                        sClause = " WHERE 1=2 ";
                    }
                    else {
                        sClause = " AND 1=2 ";
                    }
                    int lPos = StringFunctions.InStr(-1, sSelect, " Order By ", false);
                    if ((lPos > 0)) {
                        sSelect = StringFunctions.Left(sSelect, lPos);
                    }
                    sSelect = (sSelect + sClause);
                    oRS = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSelect, lDataSource);
                    try {
                        oField = oRS.get_Item("ModuleID");
                        oField2 = oRS.get_Item("PartnerID");
                    }
                    catch (Exception) {
                    }
                    if ((!ReferenceEquals(oField, null) & !ReferenceEquals(oField2, null))) {
                        bHideEditions = true;
                    }
                    oRS.Close();
                    if ((bHideEditions == true)) {
                        sQuery = StringFunctions.Replace(sQuery, " FROM ", ",\'*\' AS wfSysEdition,ModuleID,PartnerID FROM ", false);
                    }
                    else {
                        sQuery = StringFunctions.Replace(sQuery, " FROM ", ",\'*\' AS wfSysEdition FROM ", false);
                    }
                    sQuery = StringFunctions.Replace(sQuery, "_FROM ", " FROM ", false);
                }
                if ((sInActiveField != "")) {
                    sQuery = StringFunctions.Replace(sQuery, " FROM ", (",\'*\' AS wfSysEdition2," + (sInActiveField + " FROM ")), false);
                }
                // The before-event here is raised under the name gbGetDataComboValues. When it
                // returns true, the query, permission entity and data source are taken from the
                // helper. Any Recordset a handler sets is not used.
                if (bUseSysEvent) {
                    DynamicObject oHelper = new DynamicObject();
                    oHelper.set_Prop("DataCombo", sDataCombo);
                    oHelper.set_Prop("PermissionEntity", sPermissionEntity);
                    oHelper.set_Prop("Qry", sQuery);
                    oHelper.set_Prop("Params", sParams);
                    oHelper.set_Prop("DataSource", lDataSource);
                    string sError = "";
                    if (SysEvents.gbRaiseBeforeEventObject(oClientInfo, "AspCombo", "gbGetDataComboValues", sDataCombo, oHelper, ref  sError)) {
                        sPermissionEntity = oHelper.get_sProp("PermissionEntity", "");
                        sQuery = oHelper.get_sProp("Qry", "");
                        lDataSource = ((PublicEnums.wfEnumDataSources)(oHelper.get_lProp("DataSource", 0)));
                    }
                }
                // The permission clause is joined with WHERE or AND and placed at the end or in
                // front of "order by", by the same rule as in gsWriteDataCombo.
                if ((sPermissionEntity != "")) {
                    sClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, sPermissionEntity);
                    if ((sClause != "")) {
                        if ((StringFunctions.InStr(-1, sQuery, "where", false) == 0)) {
                            sClause = (" WHERE " + sClause);
                        }
                        else {
                            sClause = (" AND " + sClause);
                        }
                        if ((StringFunctions.InStr(-1, sQuery, "order by", false) == 0)) {
                            sQuery = (sQuery + sClause);
                        }
                        else {
                            sQuery = StringFunctions.Replace(sQuery, "order by", (sClause + " ORDER BY "), false);
                        }
                    }
                }
                // This recordset, or the built-in list from the "$" branch, feeds the loops below.
                oRS = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQuery, lDataSource);
            }
            // Everything that concerns inactive rows is prepared only when an inactive column is
            // configured. bGrayed needs a current database and the
            // BaseData_DisableInactiveComboValues property to be true.
            if ((sInActiveField != "")) {
                bMac = dorrador.Sys.Main.Tools.gbIsMac(oClientInfo);
                sGrayedString = Dictionary.gsTranslate(oClientInfo, "inaktiv");
                if ((oClientInfo.oClientProperties.get_sCurrentDatabase(false) != "")) {
                    string sCache = GeneralProperties.gsGetGeneralPropertyCache(oClientInfo, "BaseData_DisableInactiveComboValues");
                    bGrayed = (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sCache) && DataTypeFunctions.gbCBool(sCache));
                }
                if ((StringFunctions.InStr(-1, sInActiveField, ".", true) > 0)) {
                    string[] sTmp = StringFunctions.Split(sInActiveField, ".");
                    sInActiveField = sTmp[1];
                }
            }
            // Descriptions are translated with gsTranslate, and inactive rows get the "zzz"
            // marker. With SortType 1 the rows are reordered after the rewrite, as in
            // gsWriteDataCombo.
            if (bTranslate) {
                string sLine;
                while (!oRS.EOF) {
                    sLine = Dictionary.gsTranslate(oClientInfo, oRS.get_Fields(1).sValue);
                    if ((sInActiveField != "")) {
                        if (oRS.get_Item(sInActiveField).bValue) {
                            sLine = ("zzz" + sLine);
                        }
                    }
                    oRS.get_Fields(1).Value = sLine;
                    oRS.MoveNext();
                }
                oRS.MoveFirst();
                if ((lSortType == 1)) {
                    DataTools.gbReOrderRs(ref oRS, 1);
                }
            }
            else {
                if ((sInActiveField != "")) {
                    bool bInActiveExists = false;
                    while (!oRS.EOF) {
                        if (oRS.get_Item(sInActiveField).bValue) {
                            oRS.get_Fields(1).Value = ("zzz" + oRS.get_Fields(1).sValue);
                            bInActiveExists = true;
                        }
                        oRS.MoveNext();
                    }
                    oRS.MoveFirst();
                    if (((bInActiveExists 
                                && (lSortType == 1)))) {
                        DataTools.gbReOrderRs(ref oRS, 1);
                    }
                }
            }
            // Rows pass the same edition and module checks as in the HTML version, but each
            // visible row adds an item to all three lists.
            while (!oRS.EOF) {
                bool bShow;
                if ((oRS.Fields.Count() > 2)) {
                    if ((oRS.get_Fields(2).Name == "DBEdition")) {
                        bShow = Editions.gbCheckDBEditions(oClientInfo, oRS.get_Fields(2).sValue);
                    }
                    else {
                        bShow = Editions.gbCheckUserEditions(oClientInfo, oRS.get_Fields(2).sValue);
                    }
                }
                else {
                    bShow = true;
                }
                if (((bShow 
                            && bHideEditions))) {
                    bShow = AddInModules.gbModulePermission(oClientInfo, oRS.get_Item("PartnerID").sValue, oRS.get_Item("ModuleID").sValue);
                }
                if ((bShow == true)) {
                    sData = (sData + (";" + oRS.get_Fields(0).sValue));
                    string sDesc = oRS.get_Fields(1).sValue;
                    // The flag for each row is empty for an active row, "1" for an inactive row,
                    // and "2" for an inactive row that should be disabled. For example, rows A
                    // active and B inactive with disabling on give sDisabled ";;2".
                    sDisabled = (sDisabled + ";");
                    if ((sInActiveField != "")) {
                        if (oRS.get_Item(sInActiveField).bValue) {
                            sDesc = StringFunctions.Mid(sDesc, 4);
                            if (bMac)
                            {
                                sDesc = "(" + sGrayedString + ") " + sDesc;
                            }
                            if (bGrayed)
                            {
                                sDisabled = (sDisabled + "2");
                            }
                            else
                            {
                                sDisabled = (sDisabled + "1");
                            }
                        }
                    }
                    // A ";" inside a description is turned into "," so that it cannot shift the
                    // positions of the parallel lists.
                    sDesc = StringFunctions.Replace(sDesc, ";", ",", true);
                    sSrc = (sSrc + (";" + sDesc));
                }
                oRS.MoveNext();
            }
            oRS.Close();
            oRS = null;
            // Every item was written with a leading ";". Without a null entry, the first character
            // is removed, so ";A;B" becomes "A;B". With a null entry, the leading empty item stays
            // as the null choice.
            if ((bNullEntry == false)) {
                sData = StringFunctions.Mid(sData, 2);
                sSrc = StringFunctions.Mid(sSrc, 2);
                sDisabled = StringFunctions.Mid(sDisabled, 2);
            }
            bGetDataComboValues = true;
            return bGetDataComboValues;
        }
        
        /// <summary>
        /// The gsWriteEntityContextMenuOld overloads default to no user data, no New entry, and a
        /// menu name equal to sCtlName.
        /// </summary>
        public static string gsWriteEntityContextMenuOld(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch = true, bool bEdit = true, int lWidth = 115, bool bBaseEdit = false, bool bShowMethods = true) {
            return gsWriteEntityContextMenuOld(oClientInfo, sCtlName, sEntity, bSearch, bEdit, lWidth, bBaseEdit, bShowMethods, "");
        }
        
        public static string gsWriteEntityContextMenuOld(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch, bool bEdit, int lWidth, bool bBaseEdit, bool bShowMethods, string sUserData) {
            return gsWriteEntityContextMenuOld(oClientInfo, sCtlName, sEntity, bSearch, bEdit, lWidth, bBaseEdit, bShowMethods, sUserData, false);
        }
        
        public static string gsWriteEntityContextMenuOld(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch, bool bEdit, int lWidth, bool bBaseEdit, bool bShowMethods, string sUserData, bool bNew) {
            return gsWriteEntityContextMenuOld(oClientInfo, sCtlName, sEntity, bSearch, bEdit, lWidth, bBaseEdit, bShowMethods, sUserData, bNew, "");
        }
        
        /// <summary>
        /// Renders the entity menu as a hidden div of anchor items that carry wfCtlName and
        /// wfMethod attributes, for clients that do not use AspContextMenu. It returns an empty
        /// string in developer design mode.
        /// </summary>
        public static string gsWriteEntityContextMenuOld(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch, bool bEdit, int lWidth, bool bBaseEdit, bool bShowMethods, string sUserData, bool bNew, string sMenuName) {
            string sTmp;
            int lTmp;
            FastString oSb = new FastString();
            string sAspDesc = "";
            string sAspData = "";
            if ((oClientInfo.oSessionCache.gsGetValue("Developer", "DesignMode", "Active", "") == "True")) {
                return "";
            }
            if ((sMenuName == "")) {
                sMenuName = sCtlName;
            }
            gbGetEntityContextMenuData(oClientInfo, sEntity, bSearch, bEdit, bBaseEdit, bShowMethods, ref  sAspData, ref  sAspDesc, bNew);
            string[] arr = StringFunctions.Split(sAspData, ";");
            // Thirty semicolons are appended to the labels so that arrDesc stays at least as long
            // as arr, even when a handler left the lists uneven.
            string[] arrDesc = StringFunctions.Split((sAspDesc + new string(';', 30)), ";");
            for (int i = 0; (i 
                        <= (arr.Length - 1)); i = (i + 1)) {
                if ((arr[i] != "")) {
                    sTmp = Dictionary.gsTranslate(oClientInfo, arrDesc[i]);
                    // The width grows to fit the longest translated label at 6 pixels per
                    // character plus 15. For example, a 20-character label needs 135 pixels, so
                    // the default 115 grows to 135.
                    lTmp = ((StringFunctions.Len(sTmp) * 6) + 15);
                    if ((lTmp > lWidth)) {
                        lWidth = lTmp;
                    }
                }
            }
            oSb.bAppend(("<div class=\"clsContextMenu\" id=\"" + sMenuName + "\" name=\"" + sMenuName + "\" style=\"width:" + Conversions.ToString(lWidth) + ";\">" + StringFunctions.vbCrLf()));
            // Items are 13 pixels narrower than the div, and the value falls back to 20 if it
            // drops below zero. Overflowing text is clipped.
            lWidth = (lWidth - 13);
            if ((lWidth < 0)) {
                lWidth = 20;
            }
            string sTextOverflow = "";
            sTextOverflow = (" style=\"width:" + Conversions.ToString(lWidth) + "px;overflow:hidden;display:inline-block;\" ");
            for (int i = 0; (i 
                        <= (arr.Length - 1)); i = (i + 1)) {
                // An empty data item, produced by the ";;" separators, becomes a horizontal rule.
                // All other items become anchors with the translated label and the shared event
                // handlers.
                if ((arr[i] == "")) {
                    oSb.bAppend(("<hr style=\"padding:0px;\">" + StringFunctions.vbCrLf()));
                }
                else {
                    sTmp = Dictionary.gsTranslate(oClientInfo, arrDesc[i]);
                    oSb.bAppend(("<a class=\"clsContextMenuItem\" " + sTextOverflow + " tabindex=-1 " + msContextMenuEvents(sUserData) + "wfCtlName=\"" + sMenuName + "\" wfMethod=\"" + arr[i] + "\" >" + sTmp + "</a><br>" + StringFunctions.vbCrLf()));
                }
            }
            oSb.bAppend(("</div>" + StringFunctions.vbCrLf()));
            return oSb.sString;
        }
        
        public static string gsWriteEntityButtonOld(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch = true, bool bEdit = true, bool bSmall = false, string sStyles = "", bool bMethods = true) {
            return gsWriteEntityButtonOld(oClientInfo, sCtlName, sEntity, bSearch, bEdit, bSmall, sStyles, bMethods, "");
        }
        
        public static string gsWriteEntityButtonOld(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch, bool bEdit, bool bSmall, string sStyles, bool bMethods, string sUserData) {
            return gsWriteEntityButtonOld(oClientInfo, sCtlName, sEntity, bSearch, bEdit, bSmall, sStyles, bMethods, sUserData, false);
        }
        
        public static string gsWriteEntityButtonOld(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch, bool bEdit, bool bSmall, string sStyles, bool bMethods, string sUserData, bool bNew) {
            return gsWriteEntityButtonOld(oClientInfo, sCtlName, sEntity, bSearch, bEdit, bSmall, sStyles, bMethods, sUserData, bNew, "");
        }
        
        /// <summary>
        /// Old-style entity button: the onclick passes "mnu" plus sMenuName to EntityButtonClick,
        /// and the menu div is written with that same id. For example, sMenuName "Cust" gives
        /// button "cmdCust" and div "mnuCust".
        /// </summary>
        public static string gsWriteEntityButtonOld(ClientInfo oClientInfo, string sCtlName, string sEntity, bool bSearch, bool bEdit, bool bSmall, string sStyles, bool bMethods, string sUserData, bool bNew, string sMenuName) {
            string sRet;
            if ((sMenuName == "")) {
                sMenuName = sCtlName;
            }
            if ((StringFunctions.Left(sCtlName, 3) == "cmd")) {
                sCtlName = StringFunctions.Mid(sCtlName, 4);
            }
            if ((StringFunctions.Left(sMenuName, 3) == "cmd")) {
                sMenuName = StringFunctions.Mid(sMenuName, 4);
            }
            // The style text is rebuilt unquoted. An empty value becomes "style=", and a given
            // value loses its double quotes and gets ";" appended before the sizes. For example,
            // style="color:red" becomes style=color:red;width:15px;...
            if ((sStyles == "")) {
                sStyles = "style=";
            }
            else {
                sStyles = StringFunctions.Replace(sStyles, "\"", "", true);
                sStyles = (sStyles + ";");
            }
            if (bSmall) {
                sStyles = (sStyles + "width:15px;height:15px;padding:0px;border:0;");
            }
            else {
                sStyles = (sStyles + "width:15px;height:17px;padding:0px;border:0;");
            }
            sRet = ("<button type=\"button\" id=\"cmd" + sMenuName + "\" name=\"cmd" + sMenuName + "\" " + sStyles);
            sRet = (sRet + " onclick=\"gSetEventVariable(event);EntityButtonClick(\'mnu" + sMenuName + "\')\"><img style=\'height:16px;width:16px;\' src=\"" + oClientInfo.sWebPageRoot + "/images/button/info-square.svg\"></button>");
            return (sRet + gsWriteEntityContextMenuOld(oClientInfo, ("mnu" + sCtlName), sEntity, bSearch, bEdit, 115, false, bMethods, sUserData, bNew, ("mnu" + sMenuName)));
        }
        
        public static string gsWriteOptionButtonOld(ClientInfo oClientInfo, string sCtlName, string sCtlDesc, string sData, string sDesc, string sStyles = "", int lWidth = 115, bool bImage = false) {
            return gsWriteOptionButtonOld(oClientInfo, sCtlName, sCtlDesc, sData, sDesc, sStyles, lWidth, bImage, "");
        }
        
        public static string gsWriteOptionButtonOld(ClientInfo oClientInfo, string sCtlName, string sCtlDesc, string sData, string sDesc, string sStyles, int lWidth, bool bImage, string sUserData) {
            return gsWriteOptionButtonOld(oClientInfo, sCtlName, sCtlDesc, sData, sDesc, sStyles, lWidth, bImage, sUserData, false, "");
        }
        
        /// <summary>
        /// Old-style option button: writes the button with optional icon and arrow, followed by a
        /// hidden div menu built from the ";"-lists. Labels are translated as an array and padded
        /// with eleven extra empty items so indexing stays within the array.
        /// </summary>
        public static string gsWriteOptionButtonOld(ClientInfo oClientInfo, string sCtlName, string sCtlDesc, string sData, string sDesc, string sStyles, int lWidth, bool bImage, string sUserData, bool bDisabled, string sIcon) {
            FastString oSb = new FastString();
            string[] arr = StringFunctions.Split(sData, ";");
            string[] arrDesc = StringFunctions.Split((sDesc + new string(';', 11)), ";");
            Dictionary.gbTranslateArray(oClientInfo, ref  arrDesc);
            int lUIVersion = dorrador.Sys.Main.Tools.glGetUIVersion(oClientInfo);
            // adjust width for new button design (=UI version 6.0)
            if (((lWidth == 115) 
                        && (lUIVersion >= 60))) {
                int maxLength = 0;
                for (int i = 0; (i 
                            <= BasicFunctions.UBound(arrDesc)); i = (i + 1)) {
                    int curLength = StringFunctions.Len(arrDesc[i]);
                    if ((curLength > maxLength)) {
                        maxLength = curLength;
                    }
                }
                if ((maxLength > 16)) {
                    lWidth = ((maxLength * 7) + 10);
                }
            }
            if ((StringFunctions.Left(sCtlName, 3) == "cmd")) {
                sCtlName = StringFunctions.Mid(sCtlName, 4);
            }
            oSb.bAppend(("<button type=\"button\" id=\"cmd" + sCtlName + "\" name=\"cmd" + sCtlName + "\" " + sStyles));
            if (bDisabled) {
                oSb.bAppend(" DISABLED ");
            }
            oSb.bAppend((" onclick=\"gSetEventVariable(event);EntityButtonClick(\'mnu" 
                            + (sCtlName + "\')\">")));
            if ((sIcon != "")) {
                if ((StringFunctions.Left(sIcon, 1) != "/")) {
                    sIcon = ("/images/button/" + sIcon);
                }
                oSb.bAppend("<table cellpadding=0 cellspacing=0><tr>");
                oSb.bAppend(("<td><img src=\"" + oClientInfo.sWebPageRoot + sIcon + "\"></td><td><nobr>&nbsp;"));
            }
            if ((StringFunctions.LCase(StringFunctions.Left(sCtlDesc, 4)) != "<img"))
            {
                sCtlDesc = Dictionary.gsTranslate(oClientInfo, sCtlDesc);
            }
            oSb.bAppend(sCtlDesc);
            if (bImage)
            {
                if ((sIcon != ""))
                {
                    oSb.bAppend("</nobr></td><td>");
                }
                if ((bDisabled != false))
                {
                    if ((lUIVersion >= 60))
                    {
                        oSb.bAppend(("<img src=\"" + oClientInfo.sWebPageRoot + "/images/button/chevron-down.svg\" style=\"width: 13px; height: 13px; filter: invert(0.6); opacity: 0.5\">"));
                    }
                    else
                    {
                        oSb.bAppend(("<img src=\"" + (oClientInfo.sWebPageRoot + "/images/arrow_down_dis.gif\" style=\"padding-left:4px;\">")));
                    }
                }
                else
                {
                    // An enabled arrow on a button whose styles contain class="cmdButton" is drawn
                    // without the invert filter that other buttons get.
                    if (((lUIVersion >= 60) 
                                && dorrador.Sys.Data.Extensions.bContainsIgnoreCase(sStyles, "class=\"cmdButton\""))) {
                        oSb.bAppend(("<img src=\"" + oClientInfo.sWebPageRoot + "/images/button/chevron-down.svg\" style=\"width: 13px; height: 13px; padding-left:4px;\">"));
                    }
                    else {
                        oSb.bAppend(("<img src=\"" + oClientInfo.sWebPageRoot + "/images/button/chevron-down.svg\" style=\"width: 13px; height: 13px; padding-left:4px; filter: invert(0.6);\">"));
                    }
                }
            }
            if ((sIcon != ""))
            {
                oSb.bAppend("</nobr></td></tr></table>");
            }
            oSb.bAppend("</button>");
            // The menu div id is "mnu" plus the control name, matching the EntityButtonClick
            // argument written above.
            oSb.bAppend(("<div class=\"clsContextMenu\" id=\"mnu" + sCtlName + "\" name=\"mnu" + sCtlName + "\" tabindex=0 style=\"width:" + Conversions.ToString(lWidth) + "px;text-align:left;\">" + StringFunctions.vbCrLf()));
            lWidth = (lWidth - 13);
            if ((lWidth < 0)) {
                lWidth = 20;
            }
            string sTextOverflow = "";
            sTextOverflow = (" style=\"width:" + Conversions.ToString(lWidth) + "px;overflow:hidden;display:inline-block;\" ");
            for (int i = 0; (i 
                        <= BasicFunctions.UBound(arr)); i = (i + 1)) {
                // Here an empty label, rather than an empty value, produces a rule. Labels are
                // escaped for < and >, while values go into wfMethod unchanged.
                if ((arrDesc[i] == "")) {
                    oSb.bAppend("<hr style=\"padding:0px;\">");
                }
                else {
                    arrDesc[i] = StringFunctions.Replace(arrDesc[i], "<", "&lt;", true);
                    arrDesc[i] = StringFunctions.Replace(arrDesc[i], ">", "&gt;", true);
                    oSb.bAppend(("<a class=\"clsContextMenuItem\" " + sTextOverflow + " tabindex=-1 " + msContextMenuEvents(sUserData) + "wfCtlName=\"mnu" + sCtlName + "\" wfMethod=\"" + arr[i] + "\" >" + arrDesc[i] + "</a><br>" + StringFunctions.vbCrLf()));
                }
            }
            oSb.bAppend(("</div>" + StringFunctions.vbCrLf()));
            return oSb.sString;
        }
        
        /// <summary>
        /// Fills a user-defined combo through a component listed in tsUserCombo. For a dotted name
        /// only the last segment is looked up, so "a.b.MyCombo" uses "MyCombo". A missing row or an
        /// object that cannot be created or cast to IAspUserCombo is logged and yields false.
        /// </summary>
        public static bool gbGetUserComboValues(ClientInfo oClientInfo, string sDataCombo, string sParams, ref string sDescriptions, ref string sValues) {
            string sInterface;
            Recordset oRstFrm;
            if ((StringFunctions.InStr(-1, sDataCombo, ".", true) == 0)) {
                sInterface = sDataCombo;
            }
            else {
                string[] sTmp = StringFunctions.Split(sDataCombo, ".");
                sInterface = sTmp[BasicFunctions.UBound(sTmp)];
            }
            oRstFrm = DataMethods.grsGetDBRecordset(oClientInfo, "BusinessComponent,BusinessTaskFullName", "tsUserCombo", ("UserComboName=" + DataTools.gsStr2Sql(sInterface)), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            if (oRstFrm.EOF) {
                oClientInfo.LogSysEvent(("UserCombo missing in table tsUserCombo: " + sDataCombo));
                return false;
            }
            IAspUserCombo oObj;
            try {
                // Lade Objekt
                oObj = (IAspUserCombo)BasicFunctions.CreateObject(oRstFrm.get_Item(0).sValue, oRstFrm.get_Item(1).sValue);
            }
            catch (Exception) {
                oClientInfo.LogSysEvent(("Error Creating object for UserCombo: " + sDataCombo));
                return false;
            }
            // The created object fills the description and value lists itself, and its result is
            // returned unchanged.
            return oObj.gbGetUserCombo(oClientInfo, sParams, ref  sDescriptions, ref  sValues);
        }
        
        /// <summary>
        /// Builds the shared event attributes for old-style menu items. Single quotes are removed
        /// from sUserData because it is embedded inside single-quoted script strings. Hover and
        /// focus switch the CSS class, and a click evaluates a call such as
        /// mnuXClick('Edit','data'), built from the item's wfCtlName and wfMethod.
        /// </summary>
        private static string msContextMenuEvents(string sUserData) {
            sUserData = StringFunctions.Replace(sUserData, "\'", "", true);
            string sRet = "";
            sRet = (sRet + " onmouseover=\"this.className=\'clsContextMenuItemHover\';\" ");
            sRet = (sRet + " onmouseout=\"this.className=\'clsContextMenuItem\';\" ");
            sRet = (sRet + " onfocus=\"this.className=\'clsContextMenuItemHover\';\" ");
            sRet = (sRet + " onblur=\"this.className=\'clsContextMenuItem\';\" ");
            sRet = (sRet + " onkeydown=\"gOnContextMenuKeyDown(this.getAttribute(\'wfCtlName\'),this.getAttribute(\'wfMethod\'),\'" + sUserData + "\')\" ");
            sRet = (sRet + " onclick=\"eval(this.getAttribute(\'wfCtlName\') + \'Click(\\\'\' + this.getAttribute(\'wfMethod\') + \'\\\',\\\'" + sUserData + "\\\')\')\" ");
            return sRet;
        }
        
        /// <summary>
        /// Looks up the user's settings row for the entity and splits its method rows by their
        /// flag. Methods marked visible go to sSettingYes and all others to sSettingNo, each list
        /// starting and ending with ";". For example, rows (A,true) and (B,false) give ";A;" and
        /// ";B;". Without a settings row both stay ";".
        /// </summary>
        internal static void mGetBaseEditSettingsMethods(ClientInfo oClientInfo, string sEntity, bool bBaseEdit, ref string sSettingYes, ref string sSettingNo) {
            int lSettingID = DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oClientInfo, "SettingID", "tsBaseEditSettings", ("EntityName=" 
                                + (DataTools.gsStr2Sql(sEntity) 
                                + (" AND UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser))))));
            sSettingYes = ";";
            sSettingNo = ";";
            if ((lSettingID == 0)) {
                return;
            }
            string sCol;
            // The flag column matches the caller's mode: ShowInDialog for the base edit dialog and
            // ShowInContext for the context menu.
            if (bBaseEdit) {
                sCol = "MethodName,ShowInDialog";
            }
            else {
                sCol = "MethodName,ShowInContext";
            }
            FastRecordset oRS = DataMethods.gfrsGetFastRecordset(oClientInfo, sCol, "tsBaseEditSettingMethods", ("SettingID=" + Conversions.ToString(lSettingID)), "", "");
            while (!oRS.EOF) {
                if (oRS.get_Item(1).bValue) {
                    sSettingYes = (sSettingYes 
                                + (oRS.get_Item(0).sValue + ";"));
                }
                else {
                    sSettingNo = (sSettingNo 
                                + (oRS.get_Item(0).sValue + ";"));
                }
                oRS.MoveNext();
            }
        }
    }
}
