/*
 * Page-level helpers for an ASP.NET frontend, in three groups. A per-client security cookie is
 * issued, then bound to the client row in tsClients on the first check and compared on later
 * checks. Attribute columns are added to list views together with a matching SQL select fragment,
 * and a companion routine copies the selected values back into rows. XML or JSON request bodies
 * are read by two methods that cache the raw input stream in the client's session cache, so it can
 * be reread. Both readers run the same input filter over the query string, the form and, for XML,
 * every element text; the filter consults a per-page whitelist, logs hits to tsErrorLog and,
 * depending on URLFilterMode, rejects them or only records them.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using static dorrador.Sys.Data.PublicEnums;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendSystem.AspTools
{
    /// <summary>
    /// Static helpers with no shared state; each method works against the data sources and settings
    /// selected by the ClientInfo it is given.
    /// </summary>
    public class ToolFunctions
    {
        /// <summary>
        /// True when the HTTPS server variable, upper-cased, equals "ON", so "on" and "On" also
        /// count as an SSL request.
        /// </summary>
        public static bool gbSSLRequest(HttpRequest oRequest)
        {
            return Operators.CompareString(StringFunctions.UCase(oRequest.ServerVariables["HTTPS"]), "ON", false) == 0;
        }

        /// <summary>
        /// Issues the security cookie and resets the stored value to "-1". The next
        /// gbCheckSecurityCookie call sees "-1" and records whatever cookie value the browser sends
        /// back. Always returns true.
        /// </summary>
        public static bool gbStartSecurityCookie(ClientInfo oClientInfo, HttpResponse oResponse)
        {
            var sSQLWhere = "ClientID=" + oClientInfo.sClientID.gs2Sql();
            DataMethods2.glDBUpdate(oClientInfo, "tsClients", "ClientCookie='-1'", sSQLWhere, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            // The cookie carries only the first 12 characters of the client ID, so that prefix is
            // also what later gets stored and compared.
            var sClientIDValue = StringFunctions.Left(oClientInfo.sClientID, 12);
            // The name is per user, and CMSUsed 11 appends "_M"; gbCheckSecurityCookie builds the
            // name the same way, so both must stay in step. For example, user "smith" with CMSUsed
            // 11 gives "wfClientID_smith_M".
            var sCookie = "wfClientID_" + oClientInfo.oClientProperties.sCurrentUser;
            var lCMSUsed = DataMethods.glGetDBValue(oClientInfo, "CMSUsed", "tsClients", sSQLWhere, 0, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            if (lCMSUsed == 11)
                sCookie += "_M";
            oResponse.Cookies[sCookie].Value = sClientIDValue;
            // Expires five days after today's midnight, not five days after the current time.
            oResponse.Cookies[sCookie].Expires = DataTypeFunctions.DateAdd("d", 5d, DateTime.Today);
            oResponse.Cookies[sCookie].HttpOnly = true;
            // Secure is decided in priority order. SecurityCookieSSL forces it; otherwise
            // SecurityCookieNoSSL suppresses it; otherwise it follows the UseSSL option being
            // "-1", either globally or for this application.
            if (DataTypeFunctions.gbCBool(Settings.gsGetSetting(oClientInfo, "SecurityCookieSSL", "")))
                oResponse.Cookies[sCookie].Secure = true;
            else if (!DataTypeFunctions.gbCBool(Settings.gsGetSetting(oClientInfo, "SecurityCookieNoSSL", "")))
            {
                if (Operators.CompareString(SysOptions.get_sOption("UseSSL", ""), "-1", false) == 0 || Operators.CompareString(SysOptions.get_sOption("UseSSL", oClientInfo.sAppName), "-1", false) == 0)
                    oResponse.Cookies[sCookie].Secure = true;
            }
            // SameSite defaults to Lax unless SecurityCookieNoSameSite is set; a non-empty
            // SecurityCookieSameSiteValue then overrides either choice.
            if (!DataTypeFunctions.gbCBool(Settings.gsGetSetting(oClientInfo, "SecurityCookieNoSameSite", "")))
                oResponse.Cookies[sCookie].SameSite = SameSiteMode.Lax;
            var sSecurityCookieSameSiteValue = Settings.gsGetSetting(oClientInfo, "SecurityCookieSameSiteValue", "");
            if (sSecurityCookieSameSiteValue.bIsNotNullOrEmpty())
                oResponse.Cookies[sCookie].SameSite = (SameSiteMode)Conversions.ToInteger(sSecurityCookieSameSiteValue);
            return true;
        }

        /// <summary>
        /// The URL filter runs first, and a rejection there fails the check before any cookie work.
        /// CMSUsed 12, 13 or 14 always fail, and the DisableSecurityCookie option, global or per
        /// application, passes. A stored value of "" passes; "-1" stores the received cookie and
        /// passes; any other stored value must equal the cookie.
        /// </summary>
        public static bool gbCheckSecurityCookie(ClientInfo oClientInfo, HttpRequest oRequest)
        {
            var bCheckSecurityCookie = false;
            if (!mbCheckURLFilter(oClientInfo, oRequest, null))
                return false;
            var lCMSUsed = ToolFunctions.glGetCMSUsed(oClientInfo);
            switch (lCMSUsed)
            {
                case 12:
                case 13:
                case 14:
                    return false;
            }
            // Both options are compared case-sensitively with "True", so "true" does not disable
            // the check.
            if (Operators.CompareString(SysOptions.get_sOption("DisableSecurityCookie", ""), "True", false) == 0)
                return true;
            if (Operators.CompareString(SysOptions.get_sOption("DisableSecurityCookie", oClientInfo.sAppName), "True", false) == 0)
                return true;
            var sSQLWhere = "ClientID=" + oClientInfo.sClientID.gs2Sql();
            var sCookieDB = DataMethods.gsGetDBValue(oClientInfo, "ClientCookie", "tsClients", sSQLWhere, "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            // An empty stored value means no cookie has been issued for this client, and the check
            // passes.
            if (Operators.CompareString(sCookieDB, "", false) == 0)
                return true;
            var sCookie = "wfClientID_" + oClientInfo.oClientProperties.sCurrentUser;
            if (lCMSUsed == 11)
                sCookie += "_M";
            var sClientIDCookie = "";
            // Reading the cookie can throw when the request lacks it; the exception is discarded
            // and the value stays empty.
            try
            {
                sClientIDCookie = oRequest.Cookies[sCookie].Value;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var exception = ex;
                ProjectData.ClearProjectError();
            }
            // "-1" is the marker written by gbStartSecurityCookie, so the first check after
            // issuing binds the stored value to the received cookie.
            if (Operators.CompareString(sCookieDB, "-1", false) == 0)
            {
                DataMethods2.glDBUpdate(oClientInfo, "tsClients", "ClientCookie=" + DataTools.gsStr2Sql(sClientIDCookie), sSQLWhere, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                return true;
            }
            else
            {
                // Binary, case-sensitive comparison between the stored and the received value.
                if (Operators.CompareString(sCookieDB, sClientIDCookie, false) == 0)
                    return true;
            }
            return bCheckSecurityCookie;
        }

        /// <summary>
        /// Stores the CMSUsed number for the current client; it selects the cookie name and the
        /// early failures in gbCheckSecurityCookie. Always returns true.
        /// </summary>
        public static bool gbSetCMSUsed(ClientInfo oClientInfo, int lCMSUsed)
        {
            DataMethods2.glDBUpdate(oClientInfo, "tsClients", "CMSUsed=" + Conversions.ToString(lCMSUsed), "ClientID=" + DataTools.gsStr2Sql(oClientInfo.sClientID), PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            return true;
        }

        public static int glGetCMSUsed(ClientInfo oClientInfo)
        {
            // 0 is passed as the fallback when no value is found for the client.
            return DataMethods.glGetDBValue(oClientInfo, "CMSUsed", "tsClients", "ClientID=" + DataTools.gsStr2Sql(oClientInfo.sClientID), 0, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
        }

        /// <summary>
        /// Uses HttpUtility.UrlEncode form encoding, where spaces become "+": "a b&amp;c" becomes
        /// "a+b%26c".
        /// </summary>
        public static string gsEncodeStringURL(string sValue)
        {
            return HttpUtility.UrlEncode(sValue);
        }

        public static string gsDecodeStringURL(string sValue)
        {
            // Reverses gsEncodeStringURL, so "+" decodes back to a space.
            return HttpUtility.UrlDecode(sValue);
        }

        public static bool gbIsIE(ClientInfo oClientInfo)
        {
            return Tools.gbIsIE(oClientInfo);
        }

        /// <summary>
        /// Each shorter overload fills in defaults and calls the next. The final defaults are
        /// sGroupByAttributes "", sTableName "", bReplaceBoolWithX true, bOrder and bFilter true,
        /// and bEditMode false.
        /// </summary>
        public static string gsAddListViewAttributeCols(ClientInfo oClientInfo, AspListView oListView, int lEntityID, ref bool bVisible)
        {
            var sGroupByAttributes = "";
            return ToolFunctions.gsAddListViewAttributeCols(oClientInfo, oListView, lEntityID, ref bVisible, ref sGroupByAttributes, "");
        }

        public static string gsAddListViewAttributeCols(ClientInfo oClientInfo, AspListView oListView, int lEntityID, ref bool bVisible, ref string sGroupByAttributes, string sTableName)
        {
            return ToolFunctions.gsAddListViewAttributeCols(oClientInfo, oListView, lEntityID, ref bVisible, ref sGroupByAttributes, sTableName, true);
        }

        public static string gsAddListViewAttributeCols(ClientInfo oClientInfo, AspListView oListView, int lEntityID, ref bool bVisible, ref string sGroupByAttributes, string sTableName, bool bReplaceBoolWithX)
        {
            return ToolFunctions.gsAddListViewAttributeCols(oClientInfo, oListView, lEntityID, ref bVisible, ref sGroupByAttributes, sTableName, bReplaceBoolWithX, true, true);
        }

        public static string gsAddListViewAttributeCols(ClientInfo oClientInfo, AspListView oListView, int lEntityID, ref bool bVisible, ref string sGroupByAttributes, string sTableName, bool bReplaceBoolWithX, bool bOrder, bool bFilter)
        {
            return ToolFunctions.gsAddListViewAttributeCols(oClientInfo, oListView, lEntityID, ref bVisible, ref sGroupByAttributes, sTableName, bReplaceBoolWithX, bOrder, bFilter, false);
        }

        /// <summary>
        /// Adds one list-view column per attribute targeted at lEntityID, in query order, and
        /// returns a comma-separated SQL select fragment for those columns for the caller to splice
        /// into its query. bVisible ends true only if at least one attribute selects a real field,
        /// and sGroupByAttributes gains each such field. In edit mode, types 3, 9 and 10 also get a
        /// narrow companion "cmd" column right after their own, so select order and column order
        /// stay identical.
        /// </summary>
        public static string gsAddListViewAttributeCols(ClientInfo oClientInfo, AspListView oListView, int lEntityID, ref bool bVisible, ref string sGroupByAttributes, string sTableName, bool bReplaceBoolWithX, bool bOrder, bool bFilter, bool bEditMode)
        {
            // Reset first, so an entity with no attributes, or with only hidden ones, reports
            // false.
            bVisible = false;
            AspListViewCol aspListViewCol;
            var sGroupFields = "ag.AttributeGroupTree, ag.AttributeGroupDesc, ag.AttributeGroupName, a.SortKey, a.AttributeDesc";
            var sWhere = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Attributes", "");
            // The permission clause is written against tdAttributes, but the query aliases that
            // table as a, so the prefix is rewritten.
            sWhere = StringFunctions.Replace(sWhere, "tdAttributes.", "a.", false);
            var rsAttr = DataMethods.grsGetDBRecordset(oClientInfo, "a.AttributeName, a.AttributeDesc, a.AttributeType, a.FieldEntity, a.FieldEntityDescType, FieldLength",
                                                       "tdAttributes a " + " INNER JOIN tdAttributeTargets at ON a.AttributeName=at.AttributeName And at.AttributeEntity=" + Conversions.ToString(lEntityID) + " LEFT JOIN tdAttributeGroups ag ON a.AttributeGroup=ag.AttributeGroupName ",
                                                       sWhere, "", sGroupFields, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            var sSQLAttrib = "";
            while (!rsAttr.EOF)
            {
                var lAttributeType = rsAttr.get_Item("AttributeType").lValue;
                var sFieldName = "Attr_" + rsAttr.get_Item("AttributeName").sValue;
                var sOrderFieldName = sFieldName;
                var sFieldAlias = sFieldName;
                var sOrderFieldNameAlias = sFieldName;
                // With table name T and attribute X, the column key and order field become
                // "T.Attr_X" and the select alias "TAttr_X"; without a table name all three stay
                // "Attr_X".
                if (Operators.CompareString(sTableName, "", false) != 0)
                {
                    sOrderFieldName = sTableName + "." + sFieldName;
                    sFieldAlias = sTableName + sFieldName;
                    sOrderFieldNameAlias = sOrderFieldName;
                }
                // Type 4 values are shown as 'x' for a stored -1 and blank otherwise. The
                // expression carries its own alias, e.g. "(CASE T.Attr_X WHEN -1 THEN 'x' ELSE ''
                // END) AS TAttr_X".
                if (bReplaceBoolWithX && lAttributeType == 4)
                    sFieldName = "(CASE " + sOrderFieldName + " WHEN -1 THEN 'x' ELSE '' END) AS " + sFieldAlias;
                AspListViewCol anon;
                // The column is keyed by the qualified field name, is 120 wide and is string-typed
                // by default; the switch below refines the data type and editor per attribute
                // type.
                aspListViewCol = anon = oListView.oCols.oAddCol(sOrderFieldName, rsAttr.get_Item("AttributeDesc").sValue, "120", DataTypeFunctions.wfEnumDataTypes.wfDataTypeString, wfEnumAligns.wfAlignLeft, bOrder, bFilter);
                anon.bOptional = true;
                // sUserData keeps the attribute type number on the column.
                anon.sUserData = lAttributeType.ToString();
                anon.sSettingText = "Kennzeichen " + anon.sText;
                switch (lAttributeType)
                {
                    case 0:
                        if (bEditMode)
                        {
                            anon.lType = wfEnumAspListViewColTypes.wfColTypeInput;
                            anon.lMaxLength = rsAttr.get_Item("FieldLength").lValue;
                        }
                        break;

                    case 1:
                        anon.lDataType = DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger;
                        if (bEditMode)
                            anon.lType = wfEnumAspListViewColTypes.wfColTypeInputNumber;
                        break;

                    case 2:
                        anon.lDataType = DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble;
                        if (bEditMode)
                            anon.lType = wfEnumAspListViewColTypes.wfColTypeInputNumber;
                        break;

                    case 3:
                        anon.lDataType = DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate;
                        if (bEditMode)
                            anon.lType = wfEnumAspListViewColTypes.wfColTypeInput;
                        break;

                    // With the 'x' replacement, filtering must run on the same CASE expression
                    // because the stored values are -1/0. Without it the column becomes a checkbox
                    // with filtering off. The column is editable only in edit mode.
                    case 4:
                        if (bReplaceBoolWithX)
                            anon.sFilterFieldName = "(CASE " + sOrderFieldName + " WHEN -1 THEN 'x' ELSE '' END)";
                        else
                        {
                            anon.lType = wfEnumAspListViewColTypes.wfColTypeCheckBox;
                            anon.bFilter = false;
                        }
                        if (bEditMode)
                            anon.bDisabled = false;
                        else
                        {
                            anon.bDisabled = true;
                        }
                        break;

                    case 5:
                        if (bEditMode)
                        {
                            anon.lType = wfEnumAspListViewColTypes.wfColTypeListCombo;
                            var sComboValues = ToolFunctions.msGetAttributeComboValues(oClientInfo, rsAttr.get_Item("AttributeName").sValue);
                            anon.sComboData = sComboValues;
                            anon.sComboSrc = sComboValues;
                        }
                        break;

                    case 6:
                        if (bEditMode)
                            anon.lType = wfEnumAspListViewColTypes.wfColTypeInput;
                        break;

                    // Types 7 and 8 are never sortable; in edit mode they get a details button
                    // instead of inline text.
                    case 7:
                        if (bEditMode)
                        {
                            anon.SetDefaultButton(wfEnumAspListViewButtonTypes.wfButtonDetails);
                            anon.sText = rsAttr.get_Item("AttributeDesc").sValue;
                            anon.sSettingText = "Kennzeichen " + anon.sText;
                            anon.sWidth = "120";
                        }
                        else
                        {
                            anon.lType = wfEnumAspListViewColTypes.wfColTypeText;
                        }
                        anon.bNoBr = true;
                        anon.bOrder = false;
                        anon.bMemoText = true;
                        break;

                    case 8:
                        if (bEditMode)
                        {
                            anon.SetDefaultButton(wfEnumAspListViewButtonTypes.wfButtonDetails);
                            anon.sText = rsAttr.get_Item("AttributeDesc").sValue;
                            anon.sSettingText = "Kennzeichen " + anon.sText;
                            anon.sWidth = "120";
                        }
                        else
                        {
                            anon.lType = wfEnumAspListViewColTypes.wfColTypeText;
                        }
                        anon.bHtml = true;
                        anon.bNoBr = true;
                        anon.bOrder = false;
                        anon.bFilter = false;
                        break;

                    // FieldEntity names the entity this column refers to and FieldEntityDescType
                    // is passed on as the description type; the column is read-only outside edit
                    // mode.
                    case 9:
                        anon.lType = wfEnumAspListViewColTypes.wfColTypeEntityInput;
                        anon.sEntity = rsAttr.get_Item("FieldEntity").sValue;
                        if (!bEditMode)
                            anon.bDisabled = true;
                        anon.bOrder = false;
                        anon.bFilter = false;
                        anon.lEntityDescType = rsAttr.get_Item("FieldEntityDescType").lValue;
                        break;

                    case 10:
                        anon.lType = wfEnumAspListViewColTypes.wfColTypeText;
                        anon.bHtml = false;
                        anon.bNoBr = true;
                        anon.bOrder = false;
                        break;
                }
                // A separator goes in before every entry except the first.
                if (Operators.CompareString(sSQLAttrib, "", false) != 0)
                    sSQLAttrib += ", ";
                // A column hidden by user setting, and in edit mode a type 7 or 8 column, still
                // takes a slot as NULL under its alias, so the select list keeps one field per
                // added column.
                if (oListView.gbSettingHidden(anon))
                    sSQLAttrib = sSQLAttrib + "NULL AS " + sFieldAlias;
                else if (bEditMode && lAttributeType == 7 | lAttributeType == 8)
                    sSQLAttrib = sSQLAttrib + "NULL AS " + sFieldAlias;
                else
                {
                    if (Operators.CompareString(sGroupByAttributes, "", false) != 0)
                        sGroupByAttributes += ", ";
                    // A table prefix is added only to plain field names; the CASE expression
                    // already references T.Attr_X and holds its own alias. The result is, for
                    // example, "T.Attr_X AS TAttr_X".
                    if (Operators.CompareString(sTableName, "", false) != 0 && Operators.CompareString(StringFunctions.Left(sFieldName, 5), "(CASE", false) != 0)
                        sSQLAttrib += sTableName + ".";
                    sSQLAttrib += sFieldName;
                    // Grouping uses the qualified field rather than the CASE expression, so it
                    // works on the stored value.
                    sGroupByAttributes += sOrderFieldNameAlias;
                    if (Operators.CompareString(sTableName, "", false) != 0 && Operators.CompareString(StringFunctions.Left(sFieldName, 5), "(CASE", false) != 0)
                        sSQLAttrib = sSQLAttrib + " AS " + sFieldAlias;
                    bVisible = true;
                }
                // The companion column is keyed "cmd" plus the field name. It holds a details
                // button for types 3 and 10, and for type 9 an option button whose context menu is
                // linked to the main column.
                if (bEditMode)
                    if (lAttributeType == 3 | lAttributeType == 9 | lAttributeType == 10)
                    {
                        aspListViewCol = (anon = oListView.oCols.oAddCol("cmd" + sOrderFieldName, "", "20", DataTypeFunctions.wfEnumDataTypes.wfDataTypeString, wfEnumAligns.wfAlignLeft, false, false));
                        anon.bOptional = true;
                        switch (lAttributeType)
                        {
                            case 3:
                                anon.SetDefaultButton(wfEnumAspListViewButtonTypes.wfButtonDetails);
                                break;

                            case 9:
                                anon.lType = wfEnumAspListViewColTypes.wfColTypeOptionButton;
                                anon.sContextMenuName = rsAttr.get_Item("FieldEntity").sValue;
                                anon.bEntityContextMenu = true;
                                anon.sLinkCol = sOrderFieldName;
                                break;

                            case 10:
                                anon.SetDefaultButton(wfEnumAspListViewButtonTypes.wfButtonDetails);
                                break;
                        }
                        anon.sUserData = lAttributeType.ToString();
                        anon.sSettingText = "Kennzeichen-Optionen " + rsAttr.get_Item("AttributeDesc").sValue;
                        if (Operators.CompareString(sSQLAttrib, "", false) != 0)
                            sSQLAttrib += ", ";
                        if (oListView.gbSettingHidden(anon))
                            sSQLAttrib = sSQLAttrib + "NULL AS cmd" + sFieldAlias;
                        else
                        {
                            // The companion selects the constant '..' under "cmd" plus the alias,
                            // or NULL when hidden, keeping it aligned with the column just added.
                            sSQLAttrib = sSQLAttrib + "'..' AS cmd" + sFieldAlias;
                        }
                    }
                rsAttr.MoveNext();
            }
            return sSQLAttrib;
        }

        /// <summary>
        /// Returns the list values of an attribute, each preceded by ";": values A and B give
        /// ";A;B", and no list rows give "". Type-5 columns use the result as both combo data and
        /// combo source.
        /// </summary>
        public static string msGetAttributeComboValues(ClientInfo oClientInfo, string sAttribute)
        {
            var rsAttrL = DataMethods.grsGetDBRecordset(oClientInfo, "ListValue", "tdAttributesLists", "AttributeName=" + DataTools.gsStr2Sql(sAttribute), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            var sReturn = "";
            while (!rsAttrL.EOF)
            {
                sReturn = sReturn + ";" + rsAttrL.get_Item("ListValue").sValue;
                rsAttrL.MoveNext();
            }
            rsAttrL.Close();
            return sReturn;
        }

        public static bool gbSetListViewColsAttributeColsValues(ClientInfo oClientInfo, AspListView oListView, AspListViewRow oRow, int lStartCol, Recordset rs)
        {
            return ToolFunctions.gbSetListViewColsAttributeColsValues(oClientInfo, oListView, oRow, lStartCol, rs, "");
        }

        /// <summary>
        /// Copies the current recordset row into consecutive cells of oRow from lStartCol, taking
        /// fields in recordset order whose names start with sTableName plus "Attr_" or "cmdAttr_".
        /// With an empty sTableName, the aliases produced by gsAddListViewAttributeCols match these
        /// prefixes. An exhausted recordset or a null row leaves the row untouched; the result is
        /// always true.
        /// </summary>
        public static bool gbSetListViewColsAttributeColsValues(ClientInfo oClientInfo, AspListView oListView, AspListViewRow oRow, int lStartCol, Recordset rs, string sTableName)
        {
            if (rs.EOF || oRow == null)
                return true;
            Field field;
            var field2 = 0;
            var count = rs.Fields.Count();
            var num = count - 1;
            field2 = 0;
            while (field2 <= num)
            {
                field = rs.get_Fields(field2);
                if (field.Name.StartsWith(sTableName + "Attr_") || field.Name.StartsWith(sTableName + "cmdAttr_"))
                {
                    // DBNull becomes "", so a cell never holds a database null.
                    if (DataTypeFunctions.IsDBNull(field.Value))
                        oRow.set_Value(lStartCol, "");
                    else
                    {
                        oRow.set_Value(lStartCol, field.Value);
                    }
                    // Checked arithmetic makes an index overflow throw instead of wrapping.
                    lStartCol = checked(lStartCol + 1);
                }
                field2 = checked(field2 + 1);
            }
            return true;
        }

        /// <summary>
        /// Loads the request body into oXml, then runs the input filter over the query string, the
        /// form and every element text. On rejection the document is emptied and parseError carries
        /// a translated message, so callers reading parseError.reason see the rejection like a
        /// parse failure. Returns false on either failure.
        /// </summary>
        public static bool gbLoadXMLFromRequest(ClientInfo oClientInfo, HttpRequest oRequest, XmlDocument oXml)
        {
            // The body is cached in the session cache under General/RequestInputStream, so this
            // method and gsLoadJSONStringFromRequest can read it again after the request stream
            // has been consumed.
            var Input = (MemoryStream)oClientInfo.oSessionCache.gvntGetValue("General", "RequestInputStream", "Object", null);
            if (Input is null)
            {
                Input = new MemoryStream();
                oRequest.InputStream.CopyTo(Input);
                oClientInfo.oSessionCache.gbSetValue("General", "RequestInputStream", "Object", Input);
            }
            // Rewinds every time, because an earlier read leaves the cached stream at its end.
            Input.Position = 0L;
            var bLoadXMLFromRequest = oXml.load(Input);
            if (bLoadXMLFromRequest)
            {
                bLoadXMLFromRequest = mbCheckURLFilter(oClientInfo, oRequest, oXml);
                if (!bLoadXMLFromRequest)
                {
                    oXml.clear();
                    oXml.parseError = new XmlParseError();
                    oXml.parseError.reason = Dictionary.gsTranslate(oClientInfo, "Ein potenziell gefährlicher Eingabewert wurde gefunden.");
                }
            }
            return bLoadXMLFromRequest;
        }

        /// <summary>
        /// Returns the request body as text, or "" when the input filter rejects the query string
        /// or form; the JSON text is not passed to the filter. An empty body skips the filter.
        /// </summary>
        public static string gsLoadJSONStringFromRequest(ClientInfo oClientInfo, HttpRequest oRequest)
        {
            var Input = (MemoryStream)oClientInfo.oSessionCache.gvntGetValue("General", "RequestInputStream", "Object", null);
            if (Input is null)
            {
                Input = new MemoryStream();
                oRequest.InputStream.CopyTo(Input);
                oClientInfo.oSessionCache.gbSetValue("General", "RequestInputStream", "Object", Input);
            }
            Input.Position = 0L;
            // Disposing this reader would also close the cached stream that later reads depend on.
            var sr = new StreamReader(Input);
            var sJSONString = sr.ReadToEnd();
            if (sJSONString.bIsNotNullOrEmpty())
            {
                var bJsonString = mbCheckURLFilter(oClientInfo, oRequest, null);
                if (!bJsonString)
                {
                    // The rejection is reported through oClientInfo.oErrors rather than by
                    // throwing.
                    oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Ein potenziell gefährlicher Eingabewert wurde gefunden."));
                    return "";
                }
            }

            return sJSONString;
        }

        /// <summary>
        /// Emits stylesheet links cumulatively by UI version: 70 gives only the version-60 sheet,
        /// 80 or higher gives both, and below 60 gives "".
        /// </summary>
        public static string gsGetUIVersionStyles(ClientInfo oClientInfo)
        {
            var oFastString = new FastString();
            if (!(Tools.glGetUIVersion(oClientInfo) < 60))
                oFastString.bAppend("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + oClientInfo.sWebPageRoot + "/css/wfUIVersion60.css\" /> " + StringFunctions.vbCrLf());
            if (!(Tools.glGetUIVersion(oClientInfo) < 80))
                oFastString.bAppend("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + oClientInfo.sWebPageRoot + "/css/wfUIVersion80.css\" /> " + StringFunctions.vbCrLf());
            return oFastString.sString;
        }

        /// <summary>
        /// Returns true when the request passes. Values are checked in order: query string, form
        /// fields, then the decoded text of every element of oXml when one is given. The scan stops
        /// at the first value gbRemoveXSS flags whose parameter is not whitelisted for this page.
        /// gbRemoveXSS only changes a local copy, so the request is not altered.
        /// </summary>
        private static bool mbCheckURLFilter(ClientInfo oClientInfo, HttpRequest oRequest, XmlDocument oXml)
        {
            var sStr = "";
            var bFound = false;
            foreach (string key in oRequest.QueryString.Keys)
            {
                var param = key;
                var sQueryString = oRequest.QueryString[param];
                bFound = StringFunctions.gbRemoveXSS(ref sQueryString);
                if (bFound)
                    bFound = !mbOnWhiteList(oClientInfo, oRequest, param);
                if (bFound)
                {
                    // For a query-string hit, the whole query string is appended to the logged
                    // text.
                    sStr = param + ": " + oRequest.QueryString[param] + "   " + oRequest.QueryString.ToString();
                    break;
                }
            }
            if (!bFound)
            {
                foreach (string key in oRequest.Form.Keys)
                {
                    var param = key;
                    var sForm = oRequest.Form[param];
                    bFound = StringFunctions.gbRemoveXSS(ref sForm);
                    if (bFound)
                        bFound = !mbOnWhiteList(oClientInfo, oRequest, param);
                    if (bFound)
                    {
                        sStr = param + ": " + oRequest.Form[param];
                        break;
                    }
                }
            }
            if (!bFound && !(oXml is null))
            {
                foreach (XmlNode node in oXml.documentElement.selectNodes("//*"))
                {
                    var param = node.nodeName;
                    // Element text is XML-decoded before checking, so entity-encoded markup is
                    // tested in its decoded form.
                    var sXmlText = XmlFunctions.gsXMLDecode(node.text);
                    bFound = StringFunctions.gbRemoveXSS(ref sXmlText);
                    if (bFound)
                        bFound = !mbOnWhiteList(oClientInfo, oRequest, param);
                    if (bFound)
                    {
                        sStr = param + ": " + XmlFunctions.gsXMLDecode(node.text);
                        break;
                    }
                }
            }
            if (!bFound) //Input validation passed
                return true;

            // URLFilterMode comes from the general property when a database is selected, otherwise
            // from the setting; 0 at both falls back to 1. Mode 3 passes without logging, mode 1
            // logs and passes, and any other value, e.g. 2, logs and rejects.
            var URLFilterMode = 0;
            if (oClientInfo.oClientProperties.get_sCurrentDatabase(false).bIsNotNullOrEmpty())
                URLFilterMode = GeneralProperties.glGetGeneralProperty(oClientInfo, "URLFilterMode");
            if (URLFilterMode == 0)
                URLFilterMode = DataTypeFunctions.glCInt(Sys.Main.Settings.gsGetSetting(oClientInfo, "URLFilterMode", ""));
            if (URLFilterMode == 0)
                URLFilterMode = 1;
            if (URLFilterMode == 3) //Validation disabled
                return true;
            sStr = "URLFilter: " + sStr;
            var sCallstack = oRequest.Path;
            // Each logged hit gets a new tsErrorLog row with ID, time, database and user. The
            // message text and request path are then written as memo updates against the same
            // LogID.
            var lErrorLog = RecordID.glGetNextRecordID(oClientInfo, "tsErrorLog", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            var sLogSQL = " INSERT INTO tsErrorLog(LogID,LogDate,DatabaseName,UserName) VALUES(" + Conversions.ToString(lErrorLog) + ", " + DataTools.gsDateTime2Sql(DateTime.Now) + ", " + DataTools.gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false)) + ", " + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + ")";
            DataMethods2.glDBExecuteNoTrans(oClientInfo, sLogSQL, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            DataMethods2.gbUpdateMemo(oClientInfo, "tsErrorLog", "MessageText", sStr, "LogID=" + Conversions.ToString(lErrorLog), PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            DataMethods2.gbUpdateMemo(oClientInfo, "tsErrorLog", "CallStack", sCallstack, "LogID=" + Conversions.ToString(lErrorLog), PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            if (URLFilterMode == 1)
                return true;
            return false;
        }

        /// <summary>
        /// True when the whitelist for the request path allows sParam. An entry with ParamName "*"
        /// or sParam and an empty QueryString allows it on the whole page. An entry with a
        /// QueryString allows it only when the lower-cased raw URL contains that text, e.g.
        /// "mode=edit" matches "/p.aspx?Mode=Edit&amp;id=5". ParamName matching is case-sensitive.
        /// </summary>
        private static bool mbOnWhiteList(ClientInfo oClientInfo, HttpRequest oRequest, string sParam)
        {
            var qp = new QueryParams();
            qp.AddParamString("PageName", oRequest.Path);
            // The page match is an exact, parameterized comparison on the request path against the
            // global data source, repeated for every flagged parameter.
            var rsURLFilterWhiteList = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tsURLFilterWhiteList", "PageName=@PageName", qp, "", "", PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
            if (rsURLFilterWhiteList.EOF)
                return false;
            var lstWhiteList = rsURLFilterWhiteList.goDynObjectList();

            //Whole page allowed for the param
            var PageFindAll = lstWhiteList.Exists(x => (x.get_sProp("ParamName", "") == "*" || x.get_sProp("ParamName", "") == sParam) && x.get_sProp("QueryString", "").bIsNullOrEmpty());
            if (PageFindAll)
                return true;

            //Page with specific QueryString
            var sQueryStringEx = oRequest.RawUrl.ToLower();
            var lstPageParams = lstWhiteList.FindAll(x => x.get_sProp("QueryString", "").bIsNotNullOrEmpty());
            foreach (DynamicObject dxlWhiteListParams in lstPageParams)
            {
                if (sQueryStringEx.Contains(dxlWhiteListParams.get_sProp("QueryString", "").ToLower()) && (dxlWhiteListParams.get_sProp("ParamName", "") == "*" || dxlWhiteListParams.get_sProp("ParamName", "") == sParam))
                    return true;
            }

            return false;
        }

    }
}
