/*
 * Builds the list of fields an entity's info page can show, stores which fields are chosen, and
 * renders their labels and values for one record as an HTML table. Each field is named by a
 * three-character prefix: OF_ plus a position index for optional entity fields, AF_ plus an
 * attribute name for attributes, and UF_ plus a fixed or suffixed name for built-in user fields.
 * gcolGetFields offers the candidates, gbAddField and gbRemoveField maintain the chosen set in
 * tsInfoPageFields, and gsGetHTML reads that set in PosIndex order and calls gsGetFieldValue for
 * each field. Every public lookup dispatches on the prefix. The UF_ description and value helpers
 * raise after-events whose returned Desc or Value replaces the computed one.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using PublicEnums = dorrador.Sys.Data.PublicEnums;
using System;
using System.Net;

namespace dorrador.FrontendApp.AspGeneral
{
    /// <summary>
    /// Has no fields, and every member is static, so the only state is in the database and the
    /// passed ClientInfo. The one order that matters is that a field must be added through
    /// gbAddField before gsGetHTML can render it.
    /// </summary>
    public class InfoPageTools
    {


        /// <summary>
        /// Returns one DynamicObject per field with FieldName and FieldDesc, in three blocks:
        /// optional fields in PosIndex order, then attributes in database order, then user fields.
        /// With bTranslateDesc set, each description goes through the dictionary. Otherwise the
        /// stored text is returned unchanged, except that user-field labels are still built by
        /// msGetUserFieldDesc.
        /// </summary>
        public static Collection gcolGetFields(ClientInfo oClientInfo, int lEntityID, bool bTranslateDesc)
        {
            // Single accumulator for all three blocks. mGetUserFields appends to this same
            // instance before it is returned.
            Collection col = new dorrador.Sys.Tools.Collection();

            DynamicObject item;
            Recordset rs;

            // Optional fields are keyed by entity name rather than ID, so the name is resolved
            // first and quoted into the filter through gs2Sql.
            string sEntityName = Entities.gsGetEntityName(oClientInfo, lEntityID);
            // Reads from the system data source, sorted by PosIndex. PosIndex becomes the numeric
            // part of the OF_ field name, and PartnerID and ModuleID feed the availability check
            // below.
            rs = DataMethods.grsGetDBRecordset(oClientInfo,
                                                    "PosIndex,FieldDesc,PartnerID,ModuleID",
                                                    "tsEntityOptionalFields",
                                                    "EntityName=" + Extensions.gs2Sql(sEntityName),
                                                    "",
                                                    "PosIndex",
                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            // An empty recordset adds nothing, and the attribute and user-field blocks still run.
            while (!rs.EOF)
            {
                // A row whose partner module is not available is skipped entirely, so the returned
                // list can be shorter than the table and can have gaps in the OF_ numbers.
                if (AddInModules.gbModuleAvailable(oClientInfo, rs["PartnerID"].sValue, rs["ModuleID"].sValue))
                {
                    item = new dorrador.Sys.Tools.DynamicObject();
                    // Example: PosIndex 7 gives FieldName OF_7. gsGetDefaultFieldDesc and
                    // gsGetFieldValue later split off the first three characters and read 7 back
                    // with Mid from position 4.
                    item.set_Prop("FieldName", "OF_" + rs["PosIndex"].lValue.ToString());
                    if (bTranslateDesc)
                        item.set_Prop("FieldDesc", Dictionary.gsTranslate(oClientInfo, rs["FieldDesc"].sValue));
                    else
                        item.set_Prop("FieldDesc", rs["FieldDesc"].sValue);
                    col.Add(item);
                }
                rs.MoveNext();
            }

            // Employee attributes are stored against addresses, so this lookup uses the Addresses
            // entity ID. lEntityID itself stays unchanged and is passed on to the user-field step.
            int EntityID = lEntityID;
            switch (EntityID)
            {
                case (int)Entities.wfEnumEntities.Employees:
                    EntityID = (int)Entities.wfEnumEntities.Addresses;
                    break;
            }
            // Attributes come from the client data source and are those whose target rows name
            // this entity. No sort column is given, so their order is whatever the database
            // returns.
            rs = DataMethods.grsGetDBRecordset(oClientInfo,
                                                    "a.AttributeName, a.AttributeDesc",
                                                    "tdAttributes a INNER JOIN tdAttributeTargets at ON a.AttributeName=at.AttributeName",
                                                    "at.AttributeEntity=" + EntityID.ToString(),
                                                    "",
                                                    "",
                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!rs.EOF)
            {
                item = new dorrador.Sys.Tools.DynamicObject();
                // The attribute name follows AF_ verbatim. For example, attribute Region becomes
                // AF_Region, and gsGetFieldValue reads its value from column Attr_Region.
                item.set_Prop("FieldName", "AF_" + rs["AttributeName"].sValue);
                if (bTranslateDesc)
                    item.set_Prop("FieldDesc", Dictionary.gsTranslate(oClientInfo, rs["AttributeDesc"].sValue));
                else
                    item.set_Prop("FieldDesc", rs["AttributeDesc"].sValue);
                col.Add(item);

                rs.MoveNext();
            }

            // Called with the original entity ID, so Employees gets no built-in user fields; only
            // Addresses and Products have a built-in list in mGetUserFields.
            mGetUserFields(oClientInfo, col, lEntityID, bTranslateDesc);
            return col;
        }

        /// <summary>
        /// Returns the default label for one field name by dispatching on its prefix and querying
        /// the same tables gcolGetFields reads. bTranslate controls the final dictionary pass.
        /// gbAddField passes false so the stored label stays untranslated, and gsGetHTML translates
        /// it when rendering.
        /// </summary>
        public static string gsGetDefaultFieldDesc(ClientInfo oClientInfo, int lEntityID, string sFieldName, bool bTranslate)
        {
            // Example: OF_12 splits into module code OF_ and field ID 12, and UF_MF_LangDesc
            // splits into UF_ and MF_LangDesc.
            string sModuleCode = StringFunctions.Left(sFieldName, 3);
            string sFieldID = StringFunctions.Mid(sFieldName, 4);
            string sWhere;
            string sFieldDesc = "";

            // The prefix comparison is exact and case-sensitive, so a lowercase prefix reaches the
            // default branch.
            switch (sModuleCode)
            {
                case "OF_":
                    string sEntityName = Entities.gsGetEntityName(oClientInfo, lEntityID);
                    // The ID part is converted to an integer before it enters the SQL, so a
                    // non-numeric suffix is reduced to whatever glCInt returns instead of being
                    // inserted as text.
                    sWhere = "EntityName=" + Extensions.gs2Sql(sEntityName) + " AND PosIndex=" + DataTypeFunctions.glCInt(sFieldID).ToString();
                    sFieldDesc = DataMethods.gsGetDBValue(oClientInfo,
                                                            "FieldDesc",
                                                            "tsEntityOptionalFields",
                                                            sWhere,
                                                            "",
                                                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                    break;

                // Attribute labels come from the client data source, while optional-field labels
                // come from system data. The attribute name is quoted through gs2Sql.
                case "AF_":
                    sWhere = "AttributeName=" + Extensions.gs2Sql(sFieldID);
                    sFieldDesc = DataMethods.gsGetDBValue(oClientInfo,
                                                            "AttributeDesc",
                                                            "tdAttributes",
                                                            sWhere,
                                                            "",
                                                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    break;

                // msGetUserFieldDesc takes the full name, not just the ID part, because it matches
                // whole names and longer prefixes such as UF_MF_Turnover_.
                case "UF_":
                    sFieldDesc = msGetUserFieldDesc(oClientInfo, sFieldName, lEntityID, bTranslate);
                    bTranslate = false; // user field desc is already translated
                    break;

                // An unrecognised prefix uses the field name itself as the label, and that name
                // may still be translated below.
                default:
                    sFieldDesc = sFieldName;
                    break;
            }

            // Single translation point for the OF_, AF_ and default branches. The UF_ branch has
            // already switched it off.
            if (bTranslate)
                sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);

            return sFieldDesc;
        }


        /// <summary>
        /// Appends a field to the entity's chosen info-page set. If the entity and field name are
        /// already present, nothing is written and true is returned, so adding twice still leaves
        /// one row. The new row receives the next PosIndex and the untranslated default label.
        /// </summary>
        public static bool gbAddField(ClientInfo oClientInfo, int lEntityID, string sFieldName)
        {
            string sTableName = "tsInfoPageFields";
            // Parameterised filter for the existence check. The same qp is reused for the MAX
            // query below, which references only @EntityID but receives both parameters.
            string sWhere = "EntityID=@EntityID AND FieldName=@FieldName";
            QueryParams qp = new QueryParams();
            qp.AddParam("EntityID", lEntityID);
            qp.AddParam("FieldName", sFieldName);

            if (DataMethods.gbDBExistsPQ(oClientInfo,
                                            "PosID",
                                            sTableName,
                                            sWhere,
                                            qp,
                                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                return true;


            // The new key comes from the record ID generator for this table, before the insert
            // runs.
            int lPosID = RecordID.glGetNextRecordID(oClientInfo, sTableName);
            // MAX(PosIndex) is read with 0 as the default value. An entity without fields
            // therefore gets PosIndex 1, and later fields get 2, 3 and so on, which places each
            // new field last in gsGetHTML's ordering.
            int lPosIndex = DataMethods.glGetDBValuePQ(oClientInfo,
                                                        "MAX(PosIndex)",
                                                        sTableName,
                                                        "EntityID=@EntityID",
                                                        qp,
                                                        0,
                                                        dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            lPosIndex++;
            // Stores the untranslated default label. gsGetHTML translates stored labels at render
            // time, except UF_ labels, which it rebuilds instead of reading this column.
            string sFieldDesc = gsGetDefaultFieldDesc(oClientInfo, lEntityID, sFieldName, false);

            // insert new item
            string sSqlIns = "INSERT INTO " + sTableName + " (PosID,PosIndex,EntityID,FieldName,FieldDesc) VALUES(" +
                                lPosID.ToString() + ", " +
                                lPosIndex.ToString() + ", " +
                                lEntityID.ToString() + ", " +
                                Extensions.gs2Sql(sFieldName) + ", " +
                                Extensions.gs2Sql(sFieldDesc) + ")";
            // The insert is written as literal SQL. Text values are quoted through gs2Sql and
            // numbers are written with ToString.
            DataMethods2.glDBExecute(oClientInfo, sSqlIns);

            // Both paths return true, whether the row already existed or was just inserted.
            return true;
        }

        /// <summary>
        /// Deletes every row for this entity and field name. A field that is not present causes no
        /// error, and true is still returned. Remaining PosIndex values are not renumbered, so gaps
        /// can appear while the relative order stays intact.
        /// </summary>
        public static bool gbRemoveField(ClientInfo oClientInfo,
                                            int lEntityID, string sFieldName)
        {
            string sWhere = "EntityID=@EntityID AND FieldName=@FieldName";
            QueryParams qp = new QueryParams();
            qp.AddParam("EntityID", lEntityID);
            qp.AddParam("FieldName", sFieldName);

            DataMethods2.glDBDeletePQ(oClientInfo, "tsInfoPageFields", sWhere, qp);
            return true;
        }

        /// <summary>
        /// Renders the chosen fields of one record as an HTML table with one label cell and one
        /// value cell per field. Labels and values are both HTML-encoded. Each value is fetched
        /// separately through gsGetFieldValue, so most fields cost their own database queries.
        /// </summary>
        public static string gsGetHTML(ClientInfo oClientInfo, int lEntityID, int lRecordID)
        {
            FastString sb = new FastString();
            Recordset rsFields;

            // Per-entity layout switch. For example, entity 3 reads property
            // InfoPageFieldsTwoCols3; the default of false gives one field per row.
            bool bTwoCols = GeneralProperties.gbGetGeneralProperty(oClientInfo, "InfoPageFieldsTwoCols" + lEntityID.ToString(), false);

            // Reads fields in PosIndex order, which is the order gbAddField assigns. An entity
            // with no chosen fields yields an empty table element.
            rsFields = DataMethods.grsGetDBRecordset(oClientInfo,
                                                        "FieldName,FieldDesc",
                                                        "tsInfoPageFields",
                                                        "EntityID=" + lEntityID.ToString(),
                                                        "",
                                                        "PosIndex",
                                                        dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            sb.bAppend("<table>");
            string sFieldDesc;
            // Each pass writes one table row and consumes one field, or two fields in two-column
            // mode.
            while (!rsFields.EOF)
            {
                sb.bAppend("<tr>");
                // Column 0 is FieldName and column 1 is the stored FieldDesc, following the select
                // list above.
                string sFieldName = rsFields[0].sValue;
                // User-field labels are rebuilt here instead of using the stored FieldDesc, so
                // they reflect the current language, fiscal year suffix or price list name and
                // pass through the GetUserFieldDesc event.
                if (StringFunctions.Left(sFieldName, 3) == "UF_")
                    sFieldDesc = msGetUserFieldDesc(oClientInfo, sFieldName, lEntityID, true); // translation of user fields is done inside
                else
                    sFieldDesc = Dictionary.gsTranslate(oClientInfo, rsFields[1].sValue);

                // The colon is appended after the encoded label, so it is not part of the
                // dictionary text.
                sb.bAppend("<td class=\"clsInfoTextSmall\" >" + WebUtility.HtmlEncode(sFieldDesc) + ": </td>");
                sb.bAppend("<td class=\"clsInfoTextSmall\" style=\"padding-left:10px\" >" +
                                WebUtility.HtmlEncode(gsGetFieldValue(oClientInfo, rsFields[0].sValue, lEntityID, lRecordID)) +
                            "</td>");

                // In two-column mode the loop consumes a second field for the same row. Example
                // with five fields: the rows hold fields 1 and 2, 3 and 4, and 5 alone, because
                // the inner MoveNext reaches EOF and the right-hand cells are skipped.
                if (bTwoCols)
                {
                    rsFields.MoveNext();
                    if (!rsFields.EOF)
                    {
                        sFieldName = rsFields[0].sValue;
                        if (StringFunctions.Left(sFieldName, 3) == "UF_")
                            sFieldDesc = msGetUserFieldDesc(oClientInfo, sFieldName, lEntityID, true); // translation of user fields is done inside
                        else
                            sFieldDesc = Dictionary.gsTranslate(oClientInfo, rsFields[1].sValue);
                        // The wider left padding separates the second pair from the first within
                        // the row.
                        sb.bAppend("<td class=\"clsInfoTextSmall\" style=\"padding-left:50px\" >" + WebUtility.HtmlEncode(sFieldDesc) + ": </td>");
                        sb.bAppend("<td class=\"clsInfoTextSmall\" style=\"padding-left:10px\" >" +
                                        WebUtility.HtmlEncode(gsGetFieldValue(oClientInfo, rsFields[0].sValue, lEntityID, lRecordID)) +
                                    "</td>");
                    }
                }

                // The row is closed even when the second field was missing, so the table stays
                // well formed.
                sb.bAppend("</tr>");
                // This guard matters in two-column mode. When the inner MoveNext has already
                // reached EOF, no further move is made, and the while condition ends the loop.
                if (!rsFields.EOF)
                    rsFields.MoveNext();
            }
            sb.bAppend("</table>");

            return sb.sString;
        }

        /// <summary>
        /// Returns the display text for one field of one record, dispatching on the prefix as
        /// gsGetDefaultFieldDesc does. An unknown prefix returns the field name itself. A missing
        /// entity, optional field or attribute definition leaves the result as an empty string.
        /// </summary>
        public static string gsGetFieldValue(ClientInfo oClientInfo, string sFieldName, int lEntityID, int lRecordID)
        {
            // Same split as in gsGetDefaultFieldDesc: three characters of prefix, then the
            // remainder from position 4.
            string sModuleCode = StringFunctions.Left(sFieldName, 3);
            string sFieldID = StringFunctions.Mid(sFieldName, 4);
            string sValue = "";
            String sWhere;

            switch (sModuleCode)
            {
                // Optional fields are SQL expressions stored per entity. The entity row supplies
                // the table, the key column and a default clause, which are combined with the
                // record key.
                case "OF_":
                    Recordset rsEntity = DataMethods.grsGetDBRecordset(oClientInfo,
                                                                "EntityName,DBTableName,DBIndexField,DBDefaultClause",
                                                                "tsEntities",
                                                                "EntityID=" + lEntityID.ToString(),
                                                                "",
                                                                "",
                                                                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                    // If the entity ID is unknown, or no optional field has this PosIndex, no
                    // value query runs and the result stays empty.
                    if (!rsEntity.EOF)
                    {
                        string sEntityName = rsEntity["EntityName"].sValue;
                        // FieldName holds the column or expression to select. FieldType chooses
                        // date or text handling, and FieldTranslation decides whether the result
                        // is translated.
                        Recordset rsFields = DataMethods.grsGetDBRecordset(oClientInfo,
                                                                    "FieldName,FieldTranslation,FieldType",
                                                                    "tsEntityOptionalFields",
                                                                    "EntityName=" + Extensions.gs2Sql(sEntityName) + " AND PosIndex=" + DataTypeFunctions.glCInt(sFieldID).ToString(),
                                                                    "",
                                                                    "",
                                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

                        if (!rsFields.EOF)
                        {
                            // The entity's default clause is joined by gsClauseAnd with the key
                            // condition. For example, index field AddressID and record 42 add
                            // AddressID = 42.
                            sWhere = rsEntity["DBDefaultClause"].sValue;
                            sWhere = Extensions.gsClauseAnd(sWhere, rsEntity["DBIndexField"].sValue + " = " + lRecordID.ToString());
                            string sTable = rsEntity["DBTableName"].sValue;
                            // employees come from Employees and Addresses
                            if (StringFunctions.LCase(sEntityName) == "employees" && StringFunctions.InStr(-1, rsFields["FieldName"].sValue, "tdAddresses.", false) > 0)
                                sTable = "tdEmployees INNER JOIN tdAddresses ON tdEmployees.AddressID=tdAddresses.AddressID";
                            string FieldName = rsFields["FieldName"].sValue;
                            // Placeholders in the stored expression are replaced with the current
                            // database, user, division number and language, so one definition can
                            // serve every client session.
                            FieldName = StringFunctions.Replace(FieldName, "$Database$", oClientInfo.oClientProperties.get_sCurrentDatabase(false), true);
                            FieldName = StringFunctions.Replace(FieldName, "$User$", oClientInfo.oClientProperties.sCurrentUser, true);
                            FieldName = StringFunctions.Replace(FieldName, "$Division$", oClientInfo.oClientProperties.lDivisionNr, true);
                            FieldName = StringFunctions.Replace(FieldName, "$Language$", oClientInfo.oClientProperties.sCurrentLanguage, true);

                            // Date fields are read as DateTime and shown as a short date. Every
                            // other type is read as text.
                            switch (rsFields["FieldType"].lValue)
                            {
                                case (int)DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime:
                                    DateTime dtmFieldValue = DataMethods.gdtGetDBValue(oClientInfo,
                                                                                        FieldName,
                                                                                        sTable,
                                                                                        sWhere,
                                                                                        DateTime.MinValue,
                                                                                        dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    // Only a value that gbDate accepts is shown, in the current
                                    // culture's short date format; otherwise the result stays
                                    // empty.
                                    if (DataTypeFunctions.gbDate(dtmFieldValue))
                                        sValue = dtmFieldValue.ToShortDateString();
                                    break;

                                // Non-date fields are returned as text exactly as the database
                                // gives them, and may then be translated.
                                default:
                                    sValue = DataMethods.gsGetDBValue(oClientInfo,
                                                                        FieldName,
                                                                        sTable,
                                                                        sWhere,
                                                                        "",
                                                                        dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    break;
                            }

                            // translate
                            if (rsFields["FieldTranslation"].bValue)
                                sValue = Dictionary.gsTranslate(oClientInfo, sValue);
                        }
                    }
                    break;

                case "AF_":
                    // in Addresses / Statistics
                    // but some are also in Employees, means we have to search the AddressID
                    if (lEntityID == (int)Entities.wfEnumEntities.Employees)
                    {
                        // For an employee, the record ID becomes the employee's AddressID, read
                        // with 0 as the default, and the entity becomes Addresses, because
                        // attribute values are stored against the address.
                        lRecordID = DataMethods.glGetDBValue(oClientInfo,
                                                                "AddressID",
                                                                "tdEmployees",
                                                                "EmployeeID=" + lRecordID.ToString(),
                                                                0,
                                                                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        lEntityID = (int)Entities.wfEnumEntities.Addresses;
                    }

                    // Loads the attribute's type and, for entity-valued attributes, the entity it
                    // refers to. The name is quoted through gs2Sql.
                    sWhere = "AttributeName=" + Extensions.gs2Sql(sFieldID);
                    Recordset rsAttributes = DataMethods.grsGetDBRecordset(oClientInfo,
                                                                "AttributeType,FieldEntity",
                                                                "tdAttributes",
                                                                sWhere,
                                                                "",
                                                                "",
                                                                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // An unknown attribute name skips every value lookup and returns an empty
                    // string.
                    if (!rsAttributes.EOF)
                    {
                        // Values are stored in tdAttributeValues, one row per record and entity,
                        // with one Attr_ column per attribute. For example, AF_Region for address
                        // 42 reads Attr_Region where RecordID=42 and EntityID is the Addresses ID.
                        sWhere = "RecordID=" + lRecordID.ToString() + " AND EntityID=" + lEntityID.ToString();
                        switch (rsAttributes["AttributeType"].lValue)
                        {
                            // Dates are shown as a short date only when gbDate accepts them;
                            // otherwise the result stays empty.
                            case (int)PublicEnums.wfEnumAttributeTypes.wfAttrDate:
                                DateTime dtmFieldValue = DataMethods.gdtGetDBValue(oClientInfo,
                                                                                    "Attr_" + sFieldID,
                                                                                    "tdAttributeValues",
                                                                                    sWhere,
                                                                                    DateTime.MinValue,
                                                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                if (DataTypeFunctions.gbDate(dtmFieldValue))
                                    sValue = dtmFieldValue.ToShortDateString();
                                break;

                            case (int)PublicEnums.wfEnumAttributeTypes.wfAttrBool:
                                sValue = DataMethods.gsGetDBValue(oClientInfo,
                                                                    "Attr_" + sFieldID,
                                                                    "tdAttributeValues",
                                                                    sWhere,
                                                                    "",
                                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                // Booleans are shown as x when gbCBool reads the stored text as
                                // true, and as an empty string otherwise, so false and missing
                                // look the same.
                                if (DataTypeFunctions.gbCBool(sValue))
                                    sValue = "x";
                                else
                                    sValue = "";
                                break;

                            case (int)PublicEnums.wfEnumAttributeTypes.wfAttrEntity:
                                sValue = DataMethods.gsGetDBValue(oClientInfo,
                                                                    "Attr_" + sFieldID,
                                                                    "tdAttributeValues",
                                                                    sWhere,
                                                                    "",
                                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                // The stored value is a key of the target entity, and it is
                                // replaced by that record's description, found through the
                                // attribute's FieldEntity.
                                sValue = Entities.gsGetEntityDesc(oClientInfo,
                                                                    rsAttributes["FieldEntity"].sValue,
                                                                    sValue,
                                                                    (int)wfEnumEntityDescType.wfEntityDescTypeRecordDesc);
                                break;

                            // Any other attribute type is shown as the raw stored text, with no
                            // formatting or translation.
                            default:
                                sValue = DataMethods.gsGetDBValue(oClientInfo,
                                                                    "Attr_" + sFieldID,
                                                                    "tdAttributeValues",
                                                                    sWhere,
                                                                    "",
                                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                break;
                        }
                    }
                    break;

                // User fields need the whole name and the record ID. The helper recognises names
                // only for Addresses and Products, and otherwise returns an empty value before its
                // event runs.
                case "UF_":
                    sValue = msGetUserFieldValue(oClientInfo, sFieldName, lEntityID, lRecordID);
                    break;

                // An unknown prefix echoes the field name, matching the label fallback in
                // gsGetDefaultFieldDesc.
                default:
                    sValue = sFieldName;
                    break;
            }

            return sValue;
        }


        // ------------------------------------------------------------------- helpers

        private static void mGetUserFields(ClientInfo oClientInfo, Collection oCol, int lEntityID, bool bTranslate)
        {
            // Appends the built-in user fields of Addresses and Products to oCol, each labelled
            // through gsGetDefaultFieldDesc and so through msGetUserFieldDesc. It then raises the
            // GetUserFields after-event with the entity, the collection and the translate flag.
            // Other entity IDs add no built-in items before the event.
            DynamicObject item;

            switch (lEntityID)
            {
                // Address order: seven fixed fields, one turnover field per fiscal year, two
                // open-item sums, then one plan-turnover field per fiscal year when the MIS4
                // edition check passes.
                case (int)Entities.wfEnumEntities.Addresses:
                    item = new dorrador.Sys.Tools.DynamicObject();
                    item.set_Prop("FieldName", "UF_MF_CustomerNumber");
                    item.set_Prop("FieldDesc", gsGetDefaultFieldDesc(oClientInfo, lEntityID, item.get_sProp("FieldName"), bTranslate));
                    oCol.Add(item);

                    item = new dorrador.Sys.Tools.DynamicObject();
                    item.set_Prop("FieldName", "UF_MF_SupplierNumber");
                    item.set_Prop("FieldDesc", gsGetDefaultFieldDesc(oClientInfo, lEntityID, item.get_sProp("FieldName"), bTranslate));
                    oCol.Add(item);

                    item = new dorrador.Sys.Tools.DynamicObject();
                    item.set_Prop("FieldName", "UF_MF_LastTurnover");
                    item.set_Prop("FieldDesc", gsGetDefaultFieldDesc(oClientInfo, lEntityID, item.get_sProp("FieldName"), bTranslate));
                    oCol.Add(item);

                    item = new dorrador.Sys.Tools.DynamicObject();
                    item.set_Prop("FieldName", "UF_MF_ABCcategory");
                    item.set_Prop("FieldDesc", gsGetDefaultFieldDesc(oClientInfo, lEntityID, item.get_sProp("FieldName"), bTranslate));
                    oCol.Add(item);

                    item = new dorrador.Sys.Tools.DynamicObject();
                    item.set_Prop("FieldName", "UF_MF_PaymentConditions");
                    item.set_Prop("FieldDesc", gsGetDefaultFieldDesc(oClientInfo, lEntityID, item.get_sProp("FieldName"), bTranslate));
                    oCol.Add(item);

                    item = new dorrador.Sys.Tools.DynamicObject();
                    item.set_Prop("FieldName", "UF_MF_PaymentBehavior");
                    item.set_Prop("FieldDesc", gsGetDefaultFieldDesc(oClientInfo, lEntityID, item.get_sProp("FieldName"), bTranslate));
                    oCol.Add(item);

                    item = new dorrador.Sys.Tools.DynamicObject();
                    item.set_Prop("FieldName", "UF_MF_RepresentativeDesc");
                    item.set_Prop("FieldDesc", gsGetDefaultFieldDesc(oClientInfo, lEntityID, item.get_sProp("FieldName"), bTranslate));
                    oCol.Add(item);

                    // Fiscal years are read from vwFiscalYears, filtered to FiscalYear>2011 and
                    // sorted ascending. Each year yields one field; for example, 2015 gives
                    // UF_MF_Turnover_2015.
                    Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "FiscalYear", "vwFiscalYears", "FiscalYear>2011", "", "FiscalYear", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    while (!rs.EOF)
                    {
                        item = new dorrador.Sys.Tools.DynamicObject();
                        item.set_Prop("FieldName", "UF_MF_Turnover_" + rs[0].lValue.ToString());
                        item.set_Prop("FieldDesc", gsGetDefaultFieldDesc(oClientInfo, lEntityID, item.get_sProp("FieldName"), bTranslate));
                        oCol.Add(item);
                        rs.MoveNext();
                    }

                    item = new dorrador.Sys.Tools.DynamicObject();
                    item.set_Prop("FieldName", "UF_MF_OpenItemSum");
                    item.set_Prop("FieldDesc", gsGetDefaultFieldDesc(oClientInfo, lEntityID, item.get_sProp("FieldName"), bTranslate));
                    oCol.Add(item);

                    item = new dorrador.Sys.Tools.DynamicObject();
                    item.set_Prop("FieldName", "UF_MF_OpenItemSumDue");
                    item.set_Prop("FieldDesc", gsGetDefaultFieldDesc(oClientInfo, lEntityID, item.get_sProp("FieldName"), bTranslate));
                    oCol.Add(item);

                    // Plan-turnover fields are offered only when the database edition check for
                    // MIS4 passes. The same fiscal-year query runs again to generate them.
                    if (dorrador.Sys.Permissions.Editions.gbCheckDBEditions(oClientInfo, "MIS4"))
                    {
                        rs = DataMethods.grsGetDBRecordset(oClientInfo, "FiscalYear", "vwFiscalYears", "FiscalYear>2011", "", "FiscalYear", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        while (!rs.EOF)
                        {
                            item = new dorrador.Sys.Tools.DynamicObject();
                            item.set_Prop("FieldName", "UF_MF_PlanTurnover_" + rs[0].lValue.ToString());
                            item.set_Prop("FieldDesc", gsGetDefaultFieldDesc(oClientInfo, lEntityID, item.get_sProp("FieldName"), bTranslate));
                            oCol.Add(item);
                            rs.MoveNext();
                        }
                    }
                    break;

                // Product order: turnover per fiscal year, one field per selected price list, plan
                // turnover per year when the edition check passes, then the long description.
                case (int)Entities.wfEnumEntities.Products:
                    rs = DataMethods.grsGetDBRecordset(oClientInfo, "FiscalYear", "vwFiscalYears", "FiscalYear>2011", "", "FiscalYear", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    while (!rs.EOF)
                    {
                        item = new dorrador.Sys.Tools.DynamicObject();
                        item.set_Prop("FieldName", "UF_MF_Turnover_" + rs[0].lValue.ToString());
                        item.set_Prop("FieldDesc", gsGetDefaultFieldDesc(oClientInfo, lEntityID, item.get_sProp("FieldName"), bTranslate));
                        oCol.Add(item);
                        rs.MoveNext();
                    }

                    // The cap on price lists comes from a general property. Any value below 1
                    // falls back to 300.
                    int lMax = GeneralProperties.glGetGeneralProperty(oClientInfo, "InfoPageProductsMaxPriceLists");
                    if (lMax < 1)
                        lMax = 300;
                    // TOP n limits the query to the first lMax active price lists sorted by
                    // description. The list ID becomes the suffix; for example, list 17 gives
                    // UF_MF_PriceList_17.
                    rs = DataMethods.grsGetDBRecordset(oClientInfo, "TOP " + lMax.ToString() + " PriceListID", "tdPriceLists", "InActive=0", "", "PriceListDesc", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    while (!rs.EOF)
                    {
                        item = new dorrador.Sys.Tools.DynamicObject();
                        item.set_Prop("FieldName", "UF_MF_PriceList_" + rs[0].lValue.ToString());
                        item.set_Prop("FieldDesc", gsGetDefaultFieldDesc(oClientInfo, lEntityID, item.get_sProp("FieldName"), bTranslate));
                        oCol.Add(item);
                        rs.MoveNext();
                    }

                    if (dorrador.Sys.Permissions.Editions.gbCheckDBEditions(oClientInfo, "MIS4"))
                    {
                        rs = DataMethods.grsGetDBRecordset(oClientInfo, "FiscalYear", "vwFiscalYears", "FiscalYear>2011", "", "FiscalYear", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        while (!rs.EOF)
                        {
                            item = new dorrador.Sys.Tools.DynamicObject();
                            item.set_Prop("FieldName", "UF_MF_PlanTurnover_" + rs[0].lValue.ToString());
                            item.set_Prop("FieldDesc", gsGetDefaultFieldDesc(oClientInfo, lEntityID, item.get_sProp("FieldName"), bTranslate));
                            oCol.Add(item);
                            rs.MoveNext();
                        }
                    }

                    // The long-description field is added last, after all year- and list-based
                    // product fields.
                    item = new dorrador.Sys.Tools.DynamicObject();
                    item.set_Prop("FieldName", "UF_MF_LangDesc");
                    item.set_Prop("FieldDesc", gsGetDefaultFieldDesc(oClientInfo, lEntityID, item.get_sProp("FieldName"), bTranslate));
                    oCol.Add(item);
                    break;
            }


            // ----- events
            DynamicObject oArgs = new DynamicObject();
            // The event arguments carry the entity, the collection and the translate flag. Nothing
            // is read back from oArgs afterwards, unlike the description and value helpers.
            oArgs.set_Prop("EntityID", lEntityID);
            oArgs.set_Prop("Col", oCol);
            oArgs.set_Prop("Translate", bTranslate);
            dorrador.Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "InfoPageTools", "GetUserFields", "", oArgs);
        }

        /// <summary>
        /// Returns the label of a built-in user field. It starts from a fixed literal text,
        /// translates it through the dictionary when bTranslate is set, and then lets the
        /// GetUserFieldDesc after-event replace it. An unmatched name or entity yields an empty
        /// label before the event.
        /// </summary>
        private static string msGetUserFieldDesc(ClientInfo oClientInfo, string sFieldName, int lEntityID, bool bTranslate)
        {
            string sFieldDesc = "";

            switch (lEntityID)
            {
                case (int)Entities.wfEnumEntities.Addresses:
                    // Exact names are compared first. Names with a year or ID suffix are matched
                    // by a Left length that equals the character count of their prefix.
                    if (sFieldName == "UF_MF_CustomerNumber")
                    {
                        sFieldDesc = "Kundennummer";
                        if (bTranslate) sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);
                    }
                    else if (sFieldName == "UF_MF_SupplierNumber")
                    {
                        sFieldDesc = "Lieferantennummer";
                        if (bTranslate) sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);
                    }
                    else if (sFieldName == "UF_MF_ABCcategory")
                    {
                        sFieldDesc = "ABC-Klasse";
                        if (bTranslate) sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);
                    }
                    else if (sFieldName == "UF_MF_PaymentConditions")
                    {
                        sFieldDesc = "Zahlungskonditionen";
                        if (bTranslate) sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);
                    }
                    else if (sFieldName == "UF_MF_PaymentBehavior")
                    {
                        sFieldDesc = "Zahlungsmoral";
                        if (bTranslate) sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);
                    }
                    else if (StringFunctions.Left(sFieldName, 15) == "UF_MF_Turnover_")
                    {
                        // Year parsing example: UF_MF_Turnover_2015 has a 15-character prefix, so
                        // Mid from 16 yields 2015.
                        int lYear = DataTypeFunctions.glCInt(StringFunctions.Mid(sFieldName, 16));
                        sFieldDesc = "Umsatz";
                        if (bTranslate) sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);
                        // The year is appended after translation, so the dictionary lookup uses
                        // only the fixed text and one entry serves every year.
                        sFieldDesc += " " + lYear.ToString();
                    }
                    else if (sFieldName == "UF_MF_LastTurnover")
                    {
                        sFieldDesc = "Letzter Umsatz";
                        if (bTranslate) sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);
                    }
                    else if (sFieldName == "UF_MF_OpenItemSum")
                    {
                        sFieldDesc = "Offene Posten";
                        if (bTranslate) sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);
                    }
                    else if (sFieldName == "UF_MF_OpenItemSumDue")
                    {
                        sFieldDesc = "Offene Posten fällig";
                        if (bTranslate) sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);
                    }
                    else if (StringFunctions.Left(sFieldName, 19) == "UF_MF_PlanTurnover_")
                    {
                        // UF_MF_PlanTurnover_ is 19 characters long, so the year starts at
                        // position 20.
                        int lYear = DataTypeFunctions.glCInt(StringFunctions.Mid(sFieldName, 20));
                        sFieldDesc = "Planumsatz";
                        if (bTranslate) sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);
                        sFieldDesc += " " + lYear.ToString();
                    }
                    else if (sFieldName == "UF_MF_RepresentativeDesc")
                    {
                        sFieldDesc = "Vertreterbez.";
                        if (bTranslate) sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);
                    }
                    break;

                // Products share the turnover and plan-turnover prefixes with Addresses, and add
                // price lists and the long description.
                case (int)Entities.wfEnumEntities.Products:
                    if (StringFunctions.Left(sFieldName, 15) == "UF_MF_Turnover_")
                    {
                        int lYear = DataTypeFunctions.glCInt(StringFunctions.Mid(sFieldName, 16));
                        sFieldDesc = "Umsatz";
                        if (bTranslate) sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);
                        sFieldDesc += " " + lYear.ToString();
                    }
                    else if (StringFunctions.Left(sFieldName, 16) == "UF_MF_PriceList_")
                    {
                        // UF_MF_PriceList_ is 16 characters long, so the ID starts at 17. The
                        // label ends with the price list's entity description, looked up by that
                        // ID.
                        int lPriceListID = DataTypeFunctions.glCInt(StringFunctions.Mid(sFieldName, 17));
                        sFieldDesc = "Preisliste";
                        if (bTranslate) sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);
                        sFieldDesc += " " + Entities.gsGetEntityDesc(oClientInfo, "PriceLists", lPriceListID);

                    }
                    else if (StringFunctions.Left(sFieldName, 19) == "UF_MF_PlanTurnover_")
                    {
                        int lYear = DataTypeFunctions.glCInt(StringFunctions.Mid(sFieldName, 20));
                        sFieldDesc = "Planumsatz";
                        if (bTranslate) sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);
                        sFieldDesc += " " + lYear.ToString();
                    }
                    else if (sFieldName == "UF_MF_LangDesc")
                    {
                        sFieldDesc = "Langtext (in Benutzersprache)";
                        if (bTranslate) sFieldDesc = Dictionary.gsTranslate(oClientInfo, sFieldDesc);
                    }
                    break;
            }


            // ----- events
            DynamicObject oArgs = new DynamicObject();
            // The name, entity and computed label go to event handlers, including an empty label
            // for names this method does not recognise.
            oArgs.set_Prop("FieldName", sFieldName);
            oArgs.set_Prop("EntityID", lEntityID);
            oArgs.set_Prop("Desc", sFieldDesc);
            dorrador.Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "InfoPageTools", "GetUserFieldDesc", "", oArgs);
            // The label is read back after the event, so a handler that sets Desc replaces the
            // computed text, for example to label a field it added in GetUserFields.
            sFieldDesc = oArgs.get_sProp("Desc");

            return sFieldDesc;
        }

        /// <summary>
        /// Computes the display value of a built-in user field for one address or product record
        /// and passes it through the GetUserFieldValue after-event. Lookups that return several
        /// rows join the values with ", ". When a permission check fails, the method returns x
        /// immediately and the event is not raised.
        /// </summary>
        private static string msGetUserFieldValue(ClientInfo oClientInfo, string sFieldName, int lEntityID, int lRecordID)
        {
            string sValue = "";

            switch (lEntityID)
            {
                case (int)Entities.wfEnumEntities.Addresses:
                    // Address fields read active customer, supplier or prospect rows linked by
                    // AddressID, because one address can hold several such records.
                    if (sFieldName == "UF_MF_CustomerNumber")
                    {
                        Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "CustomerNumber", "tdCustomers", "InActive=0 AND AddressID=" + lRecordID.ToString(), "", "CustomerNumber", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        while (!rs.EOF)
                        {
                            // The separator is added only once a value exists. For example,
                            // customer numbers 1001 and 1002 give "1001, 1002".
                            if (Extensions.bIsNotNullOrEmpty(sValue))
                                sValue += ", ";
                            sValue += rs[0].sValue;
                            rs.MoveNext();
                        }
                    }

                    // This is a separate if rather than part of the chain above. For
                    // UF_MF_CustomerNumber it is false and no later branch matches, so the
                    // customer numbers remain the result.
                    if (sFieldName == "UF_MF_LastTurnover")
                    {
                        // Reads LastActivity of each active customer of the address, sorted by
                        // customer number.
                        Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "LastActivity", "tdCustomers", "InActive=0 AND AddressID=" + lRecordID.ToString(), "", "CustomerNumber", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        while (!rs.EOF)
                        {
                            if (Extensions.bIsNotNullOrEmpty(sValue))
                                sValue += ", ";
                            sValue += rs[0].sValue;
                            rs.MoveNext();
                        }
                    }
                    else if (sFieldName == "UF_MF_SupplierNumber")
                    {
                        // Supplier numbers of active suppliers for the address, sorted and joined
                        // like the customer numbers.
                        Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "SupplierNumber", "tdSuppliers", "InActive=0 AND AddressID=" + lRecordID.ToString(), "", "SupplierNumber", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        while (!rs.EOF)
                        {
                            if (Extensions.bIsNotNullOrEmpty(sValue))
                                sValue += ", ";
                            sValue += rs[0].sValue;
                            rs.MoveNext();
                        }
                    }
                    else if (sFieldName == "UF_MF_ABCcategory")
                    {
                        // The ABC category is collected from customers first, then from suppliers.
                        string[] sArrTables = new string[] { "tdCustomers", "tdSuppliers" };
                        // The leading dot lets the table name be prepended, as in
                        // tdCustomers.InActive=0 AND AddressID=42. This qualifies InActive, which
                        // the payment-conditions join below needs.
                        string sWhere = ".InActive=0 AND AddressID=" + lRecordID.ToString();
                        // lCntPersons counts active customer and supplier rows for the address.
                        // When it is above 1, each value gets its record's external index in
                        // parentheses so the entries can be told apart, for example "A (1001), B
                        // (70002)".
                        int lCntPersons = 0;
                        string sSortAddField = "";
                        foreach (string sTableName in sArrTables)
                            lCntPersons += DataMethods.glGetDBCount(oClientInfo, sTableName, sTableName + sWhere);

                        foreach (string sTableName in sArrTables)
                        {
                            // When the count is above 1, the external index column is looked up
                            // per table in tsEntities and appended to the select list, so it
                            // becomes column 1.
                            if (lCntPersons > 1)
                                sSortAddField = ", " + DataMethods.gsGetDBValue(oClientInfo, "ExternalIndexField", "tsEntities", "EntityID > 0 AND DBTableName = " + Extensions.gs2Sql(sTableName), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

                            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "ABCCategory" + sSortAddField, sTableName, sTableName + sWhere, "", "ABCCategory", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            while (!rs.EOF)
                            {
                                // Empty categories are skipped, so an address whose records all
                                // lack a category returns an empty string.
                                if (Extensions.bIsNotNullOrEmpty(rs[0].sValue))
                                {
                                    if (Extensions.bIsNotNullOrEmpty(sValue))
                                        sValue += ", ";
                                    sValue += rs[0].sValue;
                                    if (lCntPersons > 1)
                                        sValue += " (" + rs[1].sValue + ")";
                                }
                                rs.MoveNext();
                            }
                        }
                    }
                    else if (sFieldName == "UF_MF_PaymentConditions")
                    {
                        // Same pattern as the ABC category, but the description comes from
                        // tdPaymentConditions, joined on the PaymentConditions column.
                        string[] sArrTables = new string[] { "tdCustomers", "tdSuppliers" };
                        string sWhere = ".InActive=0 AND AddressID=" + lRecordID.ToString();
                        int lCntPersons = 0;
                        string sSortAddField = "";
                        foreach (string sTableName in sArrTables)
                            lCntPersons += DataMethods.glGetDBCount(oClientInfo, sTableName, sTableName + sWhere);

                        foreach (string sTableName in sArrTables)
                        {
                            if (lCntPersons > 1)
                                sSortAddField = ", " + DataMethods.gsGetDBValue(oClientInfo, "ExternalIndexField", "tsEntities", "EntityID > 0 AND DBTableName = " + Extensions.gs2Sql(sTableName), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

                            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "ConditionDesc" + sSortAddField, sTableName + " JOIN tdPaymentConditions ON PaymentConditions = ConditionID", sTableName + sWhere, "", "ConditionDesc", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            while (!rs.EOF)
                            {
                                if (Extensions.bIsNotNullOrEmpty(rs[0].sValue))
                                {
                                    if (Extensions.bIsNotNullOrEmpty(sValue))
                                        sValue += ", ";
                                    sValue += rs[0].sValue;
                                    if (lCntPersons > 1)
                                        sValue += " (" + rs[1].sValue + ")";
                                }
                                rs.MoveNext();
                            }
                        }
                    }
                    else if (sFieldName == "UF_MF_PaymentBehavior")
                    {
                        // Payment behaviour is taken from active customers only, sorted by
                        // customer number.
                        Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "PaymentBehavior", "tdCustomers", "InActive=0 AND AddressID=" + lRecordID.ToString(), "", "CustomerNumber", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        while (!rs.EOF)
                        {
                            if (Extensions.bIsNotNullOrEmpty(sValue))
                                sValue += ", ";
                            sValue += rs[0].sValue;
                            rs.MoveNext();
                        }
                    }
                    else if (sFieldName == "UF_MF_RepresentativeDesc")
                    {
                        // Representative IDs are gathered from customers, prospects and suppliers,
                        // in that order, into a semicolon-separated list without duplicates, and
                        // then turned into descriptions.
                        string sRepIDs = "";
                        Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "Representative", "tdCustomers", "InActive=0 AND AddressID=" + lRecordID.ToString(), "", "CustomerNumber", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        while (!rs.EOF)
                        {
                            int lRepID = rs[0].lValue;
                            // Wrapping both sides in semicolons makes the check match whole IDs.
                            // With the list 5;12, ID 2 is not found because ;2; does not occur in
                            // ;5;12;, while ID 12 is found. IDs of 0 or less are ignored.
                            if (lRepID > 0 && !(";" + sRepIDs + ";").Contains(";" + lRepID.ToString() + ";"))
                            {
                                if (Extensions.bIsNotNullOrEmpty(sRepIDs))
                                    sRepIDs += ";";
                                sRepIDs += lRepID.ToString();
                            }
                            rs.MoveNext();
                        }
                        rs = DataMethods.grsGetDBRecordset(oClientInfo, "Representative", "tdProspects", "InActive=0 AND AddressID=" + lRecordID.ToString(), "", "ProspectNumber", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        while (!rs.EOF)
                        {
                            int lRepID = rs[0].lValue;
                            if (lRepID > 0 && !(";" + sRepIDs + ";").Contains(";" + lRepID.ToString() + ";"))
                            {
                                if (Extensions.bIsNotNullOrEmpty(sRepIDs))
                                    sRepIDs += ";";
                                sRepIDs += lRepID.ToString();
                            }
                            rs.MoveNext();
                        }
                        rs = DataMethods.grsGetDBRecordset(oClientInfo, "Representative", "tdSuppliers", "InActive=0 AND AddressID=" + lRecordID.ToString(), "", "SupplierNumber", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        while (!rs.EOF)
                        {
                            int lRepID = rs[0].lValue;
                            if (lRepID > 0 && !(";" + sRepIDs + ";").Contains(";" + lRepID.ToString() + ";"))
                            {
                                if (Extensions.bIsNotNullOrEmpty(sRepIDs))
                                    sRepIDs += ";";
                                sRepIDs += lRepID.ToString();
                            }
                            rs.MoveNext();
                        }
                        if (Extensions.bIsNotNullOrEmpty(sRepIDs))
                        {
                            // Each ID is resolved to the record description of the Representatives
                            // entity. The descriptions are joined with ", " in the order the IDs
                            // were collected.
                            string[] sRepIDparts = StringFunctions.Split(sRepIDs, ";");
                            for (int i = 0; i <= BasicFunctions.UBound(sRepIDparts); i++)
                            {
                                int lRepID = DataTypeFunctions.glCInt(sRepIDparts[i]);
                                if (lRepID > 0)
                                {
                                    string sRepDesc = Entities.gsGetEntityDesc(oClientInfo, "Representatives", lRepID, (int)wfEnumEntityDescType.wfEntityDescTypeRecordDesc);
                                    if (Extensions.bIsNotNullOrEmpty(sValue))
                                        sValue += ", ";
                                    sValue += sRepDesc;
                                }
                            }
                        }
                    }
                    else if (StringFunctions.Left(sFieldName, 15) == "UF_MF_Turnover_")
                    {
                        // Without read permission on InfoPage_Turnover, the value is x and nothing
                        // below runs.
                        if (!dorrador.Sys.Permissions.Permissions.gbCheckFieldPermissionRead(oClientInfo, "InfoPage_Turnover", "", "Übersichtsregister Umatz"))
                            return "x";

                        // The year is parsed from the suffix in the same way as in
                        // msGetUserFieldDesc.
                        int lYear = DataTypeFunctions.glCInt(StringFunctions.Mid(sFieldName, 16));
                        // Customer data takes precedence. Supplier purchase turnover is used only
                        // when the address has no active customer, and " - " is shown when it has
                        // neither.
                        if (DataMethods.gbDBExists(oClientInfo, "CustomerID", "tdCustomers", "InActive=0 AND AddressID=" + lRecordID.ToString()))
                        {
                            // The period bounds are built by appending digits to the year. For
                            // 2015 the filter is SalesPeriod>2015000 AND SalesPeriod<=2015999,
                            // which covers periods 2015001 through 2015999.
                            decimal cTurnover = DataMethods.gcGetDBValue(oClientInfo,
                                                                            "SUM(s.Turnover)",
                                                                            "tdStatSalesCustomers s INNER JOIN tdCustomers c ON s.CustomerID=c.CustomerID",
                                                                            "c.AddressID=" + lRecordID.ToString() + " AND s.SalesPeriod>" + lYear.ToString() + "000 AND s.SalesPeriod<=" + lYear.ToString() + "999",
                                                                            (decimal)0,
                                                                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            // The sum is formatted with 0 decimals and followed by the internal
                            // currency unit. When no rows match, the 0 default is shown as a
                            // number.
                            sValue = DataTypeFunctions.gsFormatNumber(cTurnover, 0) + " " + Currencies.gsCurrUnitInternal(oClientInfo);
                        }
                        else if (DataMethods.gbDBExists(oClientInfo, "SupplierID", "tdSuppliers", "InActive=0 AND AddressID=" + lRecordID.ToString()))
                        {
                            decimal cTurnover = DataMethods.gcGetDBValue(oClientInfo,
                                                                            "SUM(s.Turnover)",
                                                                            "tdStatPurchaseSuppliers s INNER JOIN tdSuppliers c ON s.SupplierID=c.SupplierID",
                                                                            "c.AddressID=" + lRecordID.ToString() + " AND s.PurchasePeriod>" + lYear.ToString() + "000 AND s.PurchasePeriod<=" + lYear.ToString() + "999",
                                                                            (decimal)0,
                                                                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            // Supplier figures are prefixed with the translated text EK in
                            // parentheses, which separates them from sales figures.
                            sValue = "(" + Dictionary.gsTranslate(oClientInfo, "EK") + ") " + DataTypeFunctions.gsFormatNumber(cTurnover, 0) + " " + Currencies.gsCurrUnitInternal(oClientInfo);
                        }
                        else
                            sValue = " - ";
                    }
                    else if (StringFunctions.Left(sFieldName, 19) == "UF_MF_PlanTurnover_")
                    {
                        // Plan turnover is checked against its own permission key,
                        // InfoPage_TurnoverPlan.
                        if (!dorrador.Sys.Permissions.Permissions.gbCheckFieldPermissionRead(oClientInfo, "InfoPage_TurnoverPlan", "", "Übersichtsregister Planumatz"))
                            return "x";

                        int lYear = DataTypeFunctions.glCInt(StringFunctions.Mid(sFieldName, 20));
                        // Starts as " - " and is replaced only for a non-zero budget. Actual
                        // turnover, by contrast, shows a zero.
                        sValue = " - ";
                        if (DataMethods.gbDBExists(oClientInfo, "CustomerID", "tdCustomers", "InActive=0 AND AddressID=" + lRecordID.ToString()))
                        {
                            decimal cTurnover = DataMethods.gcGetDBValue(oClientInfo,
                                                                            "SUM(s.TurnoverBudget)",
                                                                            "tdBudgetSalesCustomers s INNER JOIN tdCustomers c ON s.CustomerID=c.CustomerID",
                                                                            "c.AddressID=" + lRecordID.ToString() + " AND s.SalesPeriod>" + lYear.ToString() + "000 AND s.SalesPeriod<=" + lYear.ToString() + "999",
                                                                            (decimal)0,
                                                                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            if (cTurnover != 0)
                                sValue = DataTypeFunctions.gsFormatNumber(cTurnover, 0) + " " + Currencies.gsCurrUnitInternal(oClientInfo);
                        }
                        else if (DataMethods.gbDBExists(oClientInfo, "SupplierID", "tdSuppliers", "InActive=0 AND AddressID=" + lRecordID.ToString()))
                        {
                            decimal cTurnover = DataMethods.gcGetDBValue(oClientInfo,
                                                                            "SUM(s.TurnoverBudget)",
                                                                            "tdBudgetPurchaseSuppliers s INNER JOIN tdSuppliers c ON s.SupplierID=c.SupplierID",
                                                                            "c.AddressID=" + lRecordID.ToString() + " AND s.PurchasePeriod>" + lYear.ToString() + "000 AND s.PurchasePeriod<=" + lYear.ToString() + "999",
                                                                            (decimal)0,
                                                                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            if (cTurnover != 0)
                                sValue = "(" + Dictionary.gsTranslate(oClientInfo, "EK") + ") " + DataTypeFunctions.gsFormatNumber(cTurnover, 0) + " " + Currencies.gsCurrUnitInternal(oClientInfo);
                        }
                    }
                    else if (sFieldName == "UF_MF_OpenItemSum")
                    {
                        // The total and the due sum of open items both use the InfoPage_OpenItems
                        // permission key.
                        if (!dorrador.Sys.Permissions.Permissions.gbCheckFieldPermissionRead(oClientInfo, "InfoPage_OpenItems", "", "Übersichtsregister Offene Posten"))
                            return "x";

                        if (DataMethods.gbDBExists(oClientInfo, "CustomerID", "tdCustomers", "InActive=0 AND AddressID=" + lRecordID.ToString()))
                        {
                            // The open amount is invoiced minus paid, in internal currency, summed
                            // over uncompleted open items of the address's customers. Supplier
                            // items are used only when no active customer exists.
                            decimal cTurnover = DataMethods.gcGetDBValue(oClientInfo,
                                                                            "SUM(SumInvoicedInternal-SumPayedInternal)",
                                                                            "tdOpenItemsDebtMain oi INNER JOIN tdCustomers c ON oi.CustomerID=c.CustomerID",
                                                                            "c.AddressID=" + lRecordID.ToString() + " AND oi.Completed=0",
                                                                            (decimal)0,
                                                                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            sValue = DataTypeFunctions.gsFormatNumber(cTurnover, 0) + " " + Currencies.gsCurrUnitInternal(oClientInfo);
                        }
                        else if (DataMethods.gbDBExists(oClientInfo, "SupplierID", "tdSuppliers", "InActive=0 AND AddressID=" + lRecordID.ToString()))
                        {
                            decimal cTurnover = DataMethods.gcGetDBValue(oClientInfo,
                                                                            "SUM(SumInvoicedInternal-SumPayedInternal)",
                                                                            "tdOpenItemsCredMain oi INNER JOIN tdSuppliers c ON oi.SupplierID=c.SupplierID",
                                                                            "c.AddressID=" + lRecordID.ToString() + " AND oi.Completed=0",
                                                                            (decimal)0,
                                                                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            sValue = "(" + Dictionary.gsTranslate(oClientInfo, "EK") + ") " + DataTypeFunctions.gsFormatNumber(cTurnover, 0) + " " + Currencies.gsCurrUnitInternal(oClientInfo);
                        }
                        else
                            sValue = " - ";
                    }
                    else if (sFieldName == "UF_MF_OpenItemSumDue")
                    {
                        if (!dorrador.Sys.Permissions.Permissions.gbCheckFieldPermissionRead(oClientInfo, "InfoPage_OpenItems", "", "Übersichtsregister Offene Posten"))
                            return "x";

                        if (DataMethods.gbDBExists(oClientInfo, "CustomerID", "tdCustomers", "InActive=0 AND AddressID=" + lRecordID.ToString()))
                        {
                            // The due variant adds DueDate on or before today, with the date
                            // quoted through gs2Sql.
                            decimal cTurnover = DataMethods.gcGetDBValue(oClientInfo,
                                                                            "SUM(SumInvoicedInternal-SumPayedInternal)",
                                                                            "tdOpenItemsDebtMain oi INNER JOIN tdCustomers c ON oi.CustomerID=c.CustomerID",
                                                                            "c.AddressID=" + lRecordID.ToString() + " AND oi.Completed=0 AND DueDate<=" + Extensions.gs2Sql(DateTime.Today),
                                                                            (decimal)0,
                                                                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            sValue = DataTypeFunctions.gsFormatNumber(cTurnover, 0) + " " + Currencies.gsCurrUnitInternal(oClientInfo);
                        }
                        else if (DataMethods.gbDBExists(oClientInfo, "SupplierID", "tdSuppliers", "InActive=0 AND AddressID=" + lRecordID.ToString()))
                        {
                            decimal cTurnover = DataMethods.gcGetDBValue(oClientInfo,
                                                                            "SUM(SumInvoicedInternal-SumPayedInternal)",
                                                                            "tdOpenItemsCredMain oi INNER JOIN tdSuppliers c ON oi.SupplierID=c.SupplierID",
                                                                            "c.AddressID=" + lRecordID.ToString() + " AND oi.Completed=0 AND DueDate<=" + Extensions.gs2Sql(DateTime.Today),
                                                                            (decimal)0,
                                                                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            sValue = "(" + Dictionary.gsTranslate(oClientInfo, "EK") + ") " + DataTypeFunctions.gsFormatNumber(cTurnover, 0) + " " + Currencies.gsCurrUnitInternal(oClientInfo);
                        }
                        else
                            sValue = " - ";
                    }
                    break;

                case (int)Entities.wfEnumEntities.Products:
                    // For products the record ID is the product ID, and there is no
                    // customer/supplier split.
                    if (StringFunctions.Left(sFieldName, 15) == "UF_MF_Turnover_")
                    {
                        if (!dorrador.Sys.Permissions.Permissions.gbCheckFieldPermissionRead(oClientInfo, "InfoPage_Turnover", "", "Übersichtsregister Umatz"))
                            return "x";

                        int lYear = DataTypeFunctions.glCInt(StringFunctions.Mid(sFieldName, 16));
                        // Only rows with CombinationsMark below 2 are summed. The period bounds
                        // work as in the address branch.
                        decimal cTurnover = DataMethods.gcGetDBValue(oClientInfo,
                                                                        "SUM(Turnover)",
                                                                        "tdStatSalesProducts",
                                                                        "CombinationsMark<2 AND ProductID=" + lRecordID.ToString() + " AND SalesPeriod>" + lYear.ToString() + "000 AND SalesPeriod<=" + lYear.ToString() + "999",
                                                                        (decimal)0,
                                                                        dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        sValue = DataTypeFunctions.gsFormatNumber(cTurnover, 0) + " " + Currencies.gsCurrUnitInternal(oClientInfo);
                    }
                    else if (StringFunctions.Left(sFieldName, 19) == "UF_MF_PlanTurnover_")
                    {
                        if (!dorrador.Sys.Permissions.Permissions.gbCheckFieldPermissionRead(oClientInfo, "InfoPage_TurnoverPlan", "", "Übersichtsregister Planumatz"))
                            return "x";

                        int lYear = DataTypeFunctions.glCInt(StringFunctions.Mid(sFieldName, 20));
                        // As for addresses, a zero budget leaves " - ".
                        sValue = " - ";
                        decimal cTurnover = DataMethods.gcGetDBValue(oClientInfo,
                                                                        "SUM(s.TurnoverBudget)",
                                                                        "tdBudgetSalesProducts s",
                                                                        "CombinationsMark<2 AND s.ProductID=" + lRecordID.ToString() + " AND s.SalesPeriod>" + lYear.ToString() + "000 AND s.SalesPeriod<=" + lYear.ToString() + "999",
                                                                        (decimal)0,
                                                                        dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (cTurnover != 0)
                            sValue = DataTypeFunctions.gsFormatNumber(cTurnover, 0) + " " + Currencies.gsCurrUnitInternal(oClientInfo);
                    }
                    else if (StringFunctions.Left(sFieldName, 16) == "UF_MF_PriceList_")
                    {
                        // The price list ID is parsed from the text after the 16-character prefix.
                        int lPriceListID = DataTypeFunctions.glCInt(StringFunctions.Mid(sFieldName, 17));

                        // The list's price type, decimal count and currency unit are needed to
                        // format the price. An unknown list leaves the value empty.
                        Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "PriceType,PriceDecimals,CurrUnit", "tdPriceLists", "PriceListID=" + lPriceListID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (!rs.EOF)
                        {
                            // ORDER BY Quantity is appended to the where text, so the price comes
                            // from the row sorted first by quantity. A product missing from the
                            // list gets the 0 default, which is formatted as a price.
                            decimal cPrice = DataMethods.gcGetDBValue(oClientInfo, "Price", "tdPriceListProducts", "PriceListID=" + lPriceListID.ToString() + " AND ProductID=" + lRecordID.ToString() + " ORDER BY Quantity", (decimal)0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                            // A PriceDecimals value of -1 means 2 decimals, so 12.5 is shown with
                            // two decimals. Any other value is used as given.
                            int lDecimals = rs[1].lValue;
                            if (lDecimals == -1)
                                lDecimals = 2;
                            sValue = DataTypeFunctions.gsFormatNumber(cPrice, lDecimals) + " " + rs[2].sValue;
                            // PriceType 0 adds the translated label netto, and any other value
                            // adds brutto.
                            if (rs[0].lValue == 0)
                                sValue += " (" + Dictionary.gsTranslate(oClientInfo, "netto") + ")";
                            else
                                sValue += " (" + Dictionary.gsTranslate(oClientInfo, "brutto") + ")";
                        }
                    }
                    else if (sFieldName == "UF_MF_LangDesc")
                    {
                        // Looks up the long text in the user's current language first.
                        string sLang = oClientInfo.oClientProperties.sCurrentLanguage;
                        sValue = DataMethods.gsGetDBValue(oClientInfo, "DescriptionText", "tdProductDesc", "ProductID=" + lRecordID.ToString() + " AND Language=" + Extensions.gs2Sql(sLang));
                        // When no text was found, it falls back to the InternalLanguage general
                        // property, default D, but only if that language differs, so the same
                        // query is not repeated.
                        if (string.IsNullOrEmpty(sValue))
                        {
                            string sLangI = GeneralProperties.gsGetGeneralProperty(oClientInfo, "InternalLanguage", "D");
                            if (sLangI != sLang)
                            {
                                sValue = DataMethods.gsGetDBValue(oClientInfo, "DescriptionText", "tdProductDesc", "ProductID=" + lRecordID.ToString() + " AND Language=" + Extensions.gs2Sql(sLangI));
                            }
                        }
                    }
                    break;
            }

            // ----- events
            DynamicObject oArgs = new DynamicObject();
            // The value from the branches above goes to event handlers, including an empty value
            // for unknown names or entities.
            oArgs.set_Prop("FieldName", sFieldName);
            oArgs.set_Prop("EntityID", lEntityID);
            oArgs.set_Prop("RecordID", lRecordID);
            oArgs.set_Prop("Value", sValue);
            dorrador.Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "InfoPageTools", "GetUserFieldValue", "", oArgs);
            // Value is read back after the event, so a handler that sets it replaces the computed
            // text.
            sValue = oArgs.get_sProp("Value");

            return sValue;
        }

    }
}
