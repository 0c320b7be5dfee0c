/*
 * Builds an address list report for one marketing target group, served through the IRptInterface
 * members: caption, header columns, page count and one page of rows. The target group's own WHERE
 * and FROM parts come from TargetsAssignments.gGetTargetClause, and the report then adds joins for
 * customer, prospect, representative, contact title and country data. goGetRptHeader fills two
 * instance fields with attribute SQL that grsGetRptBody later splices into its query. For
 * attribute columns to appear, the header must therefore be built on the same instance before the
 * body. glGetRptPageCount repeats the body's joins and filters and counts distinct keys, so its
 * page count matches the paged body query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.TalsaLor.CRM.Marketing;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.CRMMarketLists
{
    public class TargetsAddrsList : IRptInterface
    {
        /// <summary>
        /// Extra SELECT columns for address attributes, each starting with a comma; left empty
        /// unless chkShowAttributes is "-1".
        /// </summary>
        private string msAttributesFieldsPart;
        /// <summary>
        /// The LEFT JOIN to tdAttributeValues that the attribute columns in msAttributesFieldsPart
        /// depend on.
        /// </summary>
        private string msAttributesTablePart;

        string IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sRet;
            string sMarketingTargetGroup = XmlFunctions.gsGetXMLText(sParams, "cboMarketingTargetGroup");
            // The combo value goes through glCInt before it is placed in the lookup condition, so
            // the caption reads the description of that numeric target group id.
            string sMarketingTargetGroupDesc = DataMethods.gsGetDBValue(oClientInfo, "TargetGroupDesc", "tdMarketingTargetGroups", "TargetGroupID=" + DataTypeFunctions.glCInt(sMarketingTargetGroup), "");

            sRet = Dictionary.gsTranslate(oClientInfo, @"Adressenliste nach Zielgruppe:") + " " + sMarketingTargetGroupDesc;

            return sRet;
        }

        string IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            return "";
        }

        clsRptHeader IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oHeader = new clsRptHeader();

            string sAdditionalName;
            // The name stored in the session cache depends only on whether chkCustomerData is
            // empty, while the customer columns below are added only for the exact value "-1".
            if (XmlFunctions.gsGetXMLText(sParams, "chkCustomerData").bIsNullOrEmpty())
                sAdditionalName = "NoCustomerData";
            else
                sAdditionalName = "WithCustomerData";

            oClientInfo.oSessionCache.gbSetValue("Reporting", "Settings", "Name", "TargetsAddrsList" + sAdditionalName);

            // TdAddresses
            oHeader.gAddItem("80", "Adresse");
            // The body query selects its columns in the same order as these header items are
            // added, so columns must be added, removed or reordered in both places together.
            oHeader.gAddItem("40", "Anrede", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oHeader.gAddItem("40", "Titel", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oHeader.gAddItem("140", "Kurzbezeichnung");
            oHeader.gAddItem("180", "Name");
            oHeader.gAddItem("40", "Land");
            oHeader.gAddItem("70", "PLZ");
            oHeader.gAddItem("140", "Ort");
            oHeader.gAddItem("*", "Straße");
            oHeader.gAddItem("100", "Tel1");
            oHeader.gAddItem("100", "Tel2");

            //TdRepresentatives
            oHeader.gAddItem("100", "Vertriebsbetreuernr", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oHeader.gAddItem("150", "Vertriebsbetreuerkurzbez", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);

            //TdCustomers
            if (XmlFunctions.gsGetXMLText(sParams, "chkCustomerData") == "-1")
            {
                oHeader.gAddItem("60", "Kundennr");
                oHeader.gAddItem("100", "Kundengruppe");
                //TdRepresentatives
                oHeader.gAddItem("80", "Vertreternr", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
                oHeader.gAddItem("130", "Vertreterkurzbez", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            }

            //optionale Felder
            ReportingTools.gbAddOptionalFieldsHeader(oClientInfo, oHeader, "Addresses", msGetAddressesExcludeFields());
            // MapLat and MapLng exist only if the optional address fields include them, so
            // goGetItem may return null; when present, they are shown with up to six decimal
            // places.
            var oItem = oHeader.goGetItem("MapLat");
            if (oItem != null)
            {
                oItem.sNumberFormat = "#.######";
                oItem.nStyles += 20;
            }
            oItem = oHeader.goGetItem("MapLng");
            if (oItem != null)
            {
                oItem.sNumberFormat = "#.######";
                oItem.nStyles += 20;
            }

            //Interesentenspalten
            if (XmlFunctions.gsGetXMLText(sParams, "chkProspectData") == "-1")
            {
                oHeader.gAddItem("100", "Interessentennummer");
                oHeader.gAddItem("100", "Interessentengruppe");
            }

            // Both fields are reset before the attribute method appends to them with +=, so
            // building the header again on the same instance does not repeat attribute columns.
            msAttributesTablePart = string.Empty;
            msAttributesFieldsPart = string.Empty;
            //TdAttributes
            if (XmlFunctions.gsGetXMLText(sParams, "chkShowAttributes") == "-1")
                mGetAddressAttributeColumns(ref oClientInfo, ref oHeader);

            // TdCountries
            oHeader.gAddItem("150", "Landbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oHeader.gAddItem("150", "Landpostbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);

            oHeader.gbTranslateDescriptions(oClientInfo);

            return oHeader;
        }

        /// <summary>
        /// Returns one page of rows; without a target group it returns null and runs no query.
        /// </summary>
        Recordset IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            string sMarketingTargetGroup = XmlFunctions.gsGetXMLText(sParams, "cboMarketingTargetGroup");
            if (sMarketingTargetGroup.bIsNullOrEmpty())
                return null;
            string sTargetClause = string.Empty;
            string sFrom = string.Empty;

            // Fills sTargetClause and sFrom with the target group's condition and any joins it
            // needs; the joins below are added on top of this FROM text.
            TargetsAssignments.gGetTargetClause(oClientInfo, sMarketingTargetGroup, ref sTargetClause, ref sFrom, false);

            string sOptionalFields = ReportingTools.gsGetOptionalFieldsSQL(oClientInfo, "Addresses", msGetAddressesExcludeFields(), "tdAddresses", "tdAddresses");
            if (sOptionalFields.bIsNotNullOrEmpty())
            {
                // Both forms in which MemoText can appear in the generated optional-field SQL are
                // rewritten to convert it to nvarchar(max), since the query below uses SELECT
                // DISTINCT.
                sOptionalFields = StringFunctions.Replace(sOptionalFields, "(SELECT CASE WHEN tdAddresses.MemoText IS NULL THEN '' ELSE tdAddresses.MemoText END)",
                                                               "(SELECT CASE WHEN tdAddresses.MemoText IS NULL THEN '' ELSE convert(nvarchar(max), tdAddresses.MemoText) END)");
                sOptionalFields = StringFunctions.Replace(sOptionalFields, " tdAddresses.MemoText,", " convert(nvarchar(max), tdAddresses.MemoText),");
                // Adds a leading comma so the text can follow the representative subquery in the
                // column list; when there are no optional fields the string stays empty.
                sOptionalFields = "," + sOptionalFields + " ";
            }

            if (XmlFunctions.gsGetXMLText(sParams, "chkCustomerData") == "-1")
            {
                // A join is added only if sFrom does not already name the table, so a table the
                // target clause already joined is not joined a second time.
                if (StringFunctions.InStr(-1, sFrom, "tdCustomers") < 1)
                    sFrom += " LEFT JOIN tdCustomers ON tdAddresses.AddressID=tdCustomers.AddressID ";
                if (StringFunctions.InStr(-1, sFrom, "tdCustomerGroups") < 1)
                    sFrom += " LEFT JOIN tdCustomerGroups ON tdCustomers.CustomerGroup=tdCustomerGroups.CustomerGroupName";
                sFrom += @" LEFT OUTER JOIN tdRepresentatives RC ON RC.RepresentativeID=tdCustomers.Representative ";

                // The customer columns are put in front of the optional fields, matching the
                // header, where customer columns come before the optional field columns. The RC
                // alias keeps the customer's representative apart from the address representative
                // R.
                sOptionalFields = @", tdCustomers.CustomerID AS EntityCustomers, tdCustomers.CustomerNumber, tdCustomerGroups.CustomerGroupDesc
                                ,RC.RepresentativeID as Entity_hiddenSecondRepresentativeEntity,  RC.RepresentativeNumber, 'Representatives' AS hiddenSecondRepresentativeEntity, 
                                (SELECT RCA.Matchcode from tdAddresses RCA where RCA.AddressID=RC.AddressID) " + sOptionalFields;
            }

            if (XmlFunctions.gsGetXMLText(sParams, "chkProspectData") == "-1")
            {
                if (StringFunctions.InStr(-1, sFrom, "tdProspects") < 1)
                    sFrom += " LEFT JOIN tdProspects ON tdAddresses.AddressID=tdProspects.AddressID ";
                if (StringFunctions.InStr(-1, sFrom, "tdProspectGroups") < 1)
                    sFrom += " LEFT JOIN tdProspectGroups ON tdProspects.ProspectGroup =tdProspectGroups.ProspectGroupName";

                // STUFF with FOR XML PATH joins the values of all of an address's prospects into
                // one comma-separated value and drops the leading comma. For example, prospects P1
                // and P2 give ",P1,P2" and then "P1,P2", so the row count stays one per address.
                sOptionalFields += @" ,STUFF((SELECT ',' + ProspectNumber FROM tdProspects WHERE tdProspects.AddressID = tdAddresses.AddressID FOR XML PATH('')),1,1,'') as ProspectNumber";
                sOptionalFields += @" ,STUFF((SELECT ',' + ProspectGroupDesc FROM tdProspects INNER JOIN tdProspectGroups ON tdProspects.ProspectGroup = tdProspectGroups.ProspectGroupName WHERE tdProspects.AddressID = tdAddresses.AddressID  FOR XML PATH('')),1,1,'') as ProspectGroup ";
            }

            //Repräsentanten
            sFrom += @" LEFT OUTER JOIN tdRepresentatives R ON R.RepresentativeID=tdAddresses.AddrRepresentativeID ";
            sFrom += @" LEFT OUTER JOIN tdContactTitles AS ct ON ct.ContactTitleName = tdAddresses.AddrContactTitle ";
           
            StringBuilder sbClause = new StringBuilder();
            // DISTINCT removes duplicate rows that the joins can produce. With customer data, an
            // address still gets one row per distinct customer.
            sbClause.Append(@"SELECT DISTINCT ");
            sbClause.Append(@"tdAddresses.AddressID AS EntityAddresses,");
            sbClause.Append("tdAddresses.AddressNumber,");
            sbClause.Append("tdAddresses.AddrTitle,");
            sbClause.Append("ct.ContactTitleDesc,");
            sbClause.Append("tdAddresses.Matchcode,");
            sbClause.Append("tdAddresses.Name1,");
            sbClause.Append("tdAddresses.Country,");
            sbClause.Append("tdAddresses.PostalCode,");
            sbClause.Append("tdAddresses.City,");
            sbClause.Append("tdAddresses.Street,");
            sbClause.Append("tdAddresses.PhoneNr,");
            sbClause.Append("tdAddresses.PhoneNr2,");
            //Repräsentanten
            sbClause.Append("tdAddresses.AddrRepresentativeID AS EntityRepresentatives, R.RepresentativeNumber , (SELECT RA.Matchcode FROM tdAddresses RA where RA.AddressID=R.AddressID) ");

            sbClause.Append(sOptionalFields);
            sbClause.Append(msAttributesFieldsPart);

            sbClause.Append(@", c.CountryDesc,c.CountryPostal ");
            sbClause.Append(@"FROM tdAddresses ");
            sbClause.Append(sFrom);
            sbClause.Append(" ");
            sbClause.Append(msAttributesTablePart);
            sbClause.Append(@" left join tdCountries c on c.CountryID=tdAddresses.Country ");

            // The target condition is bracketed and combined with the user filters before it is
            // placed after WHERE.
            sTargetClause = msGetClause(oClientInfo, sParams, sTargetClause);

            if (sTargetClause.bIsNotNullOrEmpty())
            {
                sbClause.Append(" WHERE ");
                sbClause.Append(sTargetClause);
            }

           
            string sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder");
            // The sort expression comes from the cboOrder parameter.
            sbClause.Append(" ORDER BY ");
            sbClause.Append(sOrder);

            // Uses the same reporting page size as glGetRptPageCount, so page numbers agree
            // between the two methods.
            int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            Recordset oRstDB = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sbClause.ToString());

            while (!oRstDB.EOF)
            {

                // Walks every row of the returned page and prefixes the postal code and both phone
                // numbers with the HTML non-breaking space entity.
                oRstDB["PostalCode"].Value = "&nbsp;" + oRstDB["PostalCode"].sValue;
                oRstDB["PhoneNr"].Value = "&nbsp;" + oRstDB["PhoneNr"].sValue;
                oRstDB["PhoneNr2"].Value = "&nbsp;" + oRstDB["PhoneNr2"].sValue;

                oRstDB.MoveNext();
            }

            return oRstDB;
        }

        clsRptFooter IRptInterface.goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        clsRptFooter IRptInterface.goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        { return null; }

        /// <summary>
        /// Counts pages for the same filters as the body. It returns 0 when there is no target
        /// group or no matching address.
        /// </summary>
        int IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            string sFrom = string.Empty;
            string sClause = string.Empty;
            string sMarketingTargetGroup = XmlFunctions.gsGetXMLText(sParams, "cboMarketingTargetGroup");
            if (sMarketingTargetGroup.bIsNullOrEmpty())
                return 0;

            TargetsAssignments.gGetTargetClause(oClientInfo, sMarketingTargetGroup, ref sClause, ref sFrom, false);
            string sPageCountField = "tdAddresses.AddressID";

            if (XmlFunctions.gsGetXMLText(sParams, "chkCustomerData") == "-1")
            {
                if (StringFunctions.InStr(-1, sFrom, "tdCustomers") < 1)
                    sFrom += " LEFT JOIN tdCustomers ON tdAddresses.AddressID=tdCustomers.AddressID ";
                if (StringFunctions.InStr(-1, sFrom, "tdCustomerGroups") < 1)
                    sFrom += " LEFT JOIN tdCustomerGroups ON tdCustomers.CustomerGroup=tdCustomerGroups.CustomerGroupName";

                // With customer data, the body can yield one row per address and customer, so the
                // count uses a combined key. Address 17 with customer 5 gives "17c5", and with no
                // customer it gives "17c0". Each pair is counted once.
                sPageCountField = " CONVERT(nvarchar(50),tdAddresses.AddressID) + 'c' + CONVERT(nvarchar(50),ISNULL(tdCustomers.CustomerID,0)) ";
            }

            // Prospect, representative, title, country and attribute joins are left out here. They
            // are LEFT JOINs, and the prospect columns are aggregated per address, so the number
            // of distinct keys does not depend on them.
            string sSQL = @"SELECT Count(DISTINCT " + sPageCountField + ") AS Anzahl FROM tdAddresses " + sFrom + " ";

            sClause = msGetClause(oClientInfo, sParams, sClause);
            if (sClause.bIsNotNullOrEmpty())
                sSQL = sSQL + " WHERE " + sClause;

            Recordset oRstDB = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

            int lCount = 0;
            if (!oRstDB.EOF)
                lCount = oRstDB["Anzahl"].lValue;

            if (lCount > 0)
            {
                int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Rounds up to whole pages. For example, 45 rows with page size 20 give 44 / 20 +
                // 1 = 3, and 40 rows give 39 / 20 + 1 = 2.
                return (lCount - 1) / lPageSize + 1;
            }

            return 0;
        }

        /// <summary>
        /// Combines the target clause with the free FilterClause parameter and with optional
        /// matchcode and address number ranges, all joined by AND.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams, string sClause)
        {
            if (sClause.bIsNotNullOrEmpty())
                sClause = @"(" + sClause + ")";

            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsGetXMLText(sParams, "FilterClause"));

            // Each entry names an XML parameter and the condition built from it; entries are
            // separated by semicolons.
            var sClausePattern = "txtMatchcodeFrom:tdAddresses.Matchcode>='$1';" +
                                 "txtMatchcodeTo:tdAddresses.Matchcode<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sClausePattern, sParams));

            sClausePattern = "txtAddressFromExt:tdAddresses.AddressNumber>='$1';" +
                             "txtAddressToExt:tdAddresses.AddressNumber<='$1'";

            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sClausePattern, sParams));

            return sClause;
        }

        /// <summary>
        /// These address fields are already fixed columns of the report, so they are excluded from
        /// the optional fields added in both the header and the body.
        /// </summary>
        private string msGetAddressesExcludeFields()
        {
            return "AddressNumber, Matchcode, Name1, Country, PostalCode, City, Street, PhoneNr, PhoneNr2";
        }

        /// <summary>
        /// Adds one header column per address attribute and appends the matching SQL expression to
        /// msAttributesFieldsPart, in the same order. Index 0 of a row is AttributeName and index 1
        /// is AttributeDesc, following the order of sTables.
        /// </summary>
        private void mGetAddressAttributeColumns(ref ClientInfo oClientInfo, ref clsRptHeader oHeader)
        {
            if (DataTypeFunctions.IsNull(oHeader)) return;
            string sTables = "tdAttributes.AttributeName, tdAttributes.AttributeDesc, tdAttributes.AttributeType, tdAttributes.FieldEntity, tdAttributes.FieldEntityDescType ";
            string sFrom = @"tdAttributes INNER JOIN tdAttributeTargets " +
                           @" ON tdAttributes.AttributeName = tdAttributeTargets.AttributeName ";
            string sClause = "(tdAttributeTargets.AttributeEntity = '1000')";

            // The permission clause for the Attributes entity is added only when it is not empty.
            // The result is read through the cached recordset call, sorted by description, which
            // also sets the column order.
            string sEntityClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Attributes", "");
            if (sEntityClause.bIsNotNullOrEmpty())
            {
                sClause = DataTools.gsClauseAnd(sClause, sEntityClause);
            }
            string sOrder = "tdAttributes.AttributeDesc";
            Recordset oRstAttributes = DataMethods.grsGetDBRecordsetCache(oClientInfo, sTables, sFrom, sClause, "", sOrder);

            while (!oRstAttributes.EOF)
            {
                if (oRstAttributes["AttributeType"].lValue == 7 || oRstAttributes["AttributeType"].lValue == 8)
                {
                    // Types 7 and 8 are converted to nvarchar(4000) so they fit the text-based
                    // DISTINCT query.
                    msAttributesFieldsPart += ", convert(nvarchar(4000), tdAttributeValues.Attr_" + oRstAttributes[0].sValue + ") ";
                }
                else if (oRstAttributes["AttributeType"].lValue == 4)
                {
                    // Type 4 shows the translated "Ja" when the stored value is '-1' and "Nein"
                    // otherwise, with both words embedded as SQL literals through gs2Sql.
                    msAttributesFieldsPart += ", CASE tdAttributeValues.Attr_" + oRstAttributes[0].sValue + " WHEN '-1' Then " + Dictionary.gsTranslate(oClientInfo, "Ja").gs2Sql() + " ELSE " + Dictionary.gsTranslate(oClientInfo, "Nein").gs2Sql() + " END ";
                }
                else if (oRstAttributes["AttributeType"].lValue == 9)
                {
                    // Type 9 refers to an entity described in tsEntities. If there is no
                    // tsEntities row, the raw attribute column is used as it is.
                    string sCaseCode = "tdAttributeValues.Attr_" + oRstAttributes[0].sValue;
                    Recordset oRstDetails = DataMethods.grsGetDBRecordset(oClientInfo, "DBIndexField,ExternalIndexField,DescriptionField,DBTableName,DBDefaultClause,DescriptionTable,DescriptionClause,DBIndexFieldType", "tsEntities", "EntityName=" + oRstAttributes["FieldEntity"].sValue.gs2Sql());
                    if (!oRstDetails.EOF)
                    {
                        sCaseCode = "(SELECT ";
                        // The desc type decides the output of the subquery: 0, 1 and 3 use the
                        // external index field, 2 and 3 use the description field, and 3 joins
                        // both with ", ".
                        switch (oRstAttributes["FieldEntityDescType"].lValue)
                        {
                            case 0:
                            case 1:
                            case 3:
                                // Indexfeld
                                sCaseCode += oRstDetails["ExternalIndexField"].sValue;
                                break;
                        }

                        if (oRstAttributes["FieldEntityDescType"].lValue == 3)
                        {
                            sCaseCode += " + ', ' + ";
                        }

                        if (oRstAttributes["FieldEntityDescType"].lValue == 2 ||
                           oRstAttributes["FieldEntityDescType"].lValue == 3)
                        {
                            // Descriptionfeld mit join?
                            if (oRstDetails["DescriptionTable"].sValue.bIsNullOrEmpty())
                            {
                                sCaseCode += oRstDetails["DescriptionField"].sValue;
                            }
                            else
                            {
                                // When a separate description table is set, the description comes
                                // from a nested subquery using that table's own clause.
                                sCaseCode += "(SELECT " + oRstDetails["DescriptionField"].sValue + " FROM " + oRstDetails["DescriptionTable"].sValue + " WHERE " + oRstDetails["DescriptionClause"].sValue + ")";
                            }
                        }

                        sCaseCode += " FROM " + oRstDetails["DBTableName"].sValue;

                        sCaseCode += " WHERE ";
                        if (oRstDetails["DBDefaultClause"].sValue.bIsNotNullOrEmpty())
                        {
                            sCaseCode += oRstDetails["DBDefaultClause"].sValue + " AND ";
                        }

                        // The stored attribute value is compared with the entity's index field. A
                        // non-zero DBIndexFieldType casts the index to nvarchar first. For
                        // example, desc type 3 gives "(SELECT Ext + ', ' + Desc FROM T WHERE …
                        // tdAttributeValues.Attr_X = T.Idx)".
                        string sLeftClause = oRstDetails["DBTableName"].sValue + "." + oRstDetails["DBIndexField"].sValue;
                        if (oRstDetails["DBIndexFieldType"].lValue != 0)
                        {
                            sLeftClause = "CAST(" + sLeftClause + " AS nvarchar)";
                        }
                        sCaseCode += "tdAttributeValues.Attr_" + oRstAttributes[0].sValue + " = " + sLeftClause;

                        sCaseCode += ")";
                    }

                    msAttributesFieldsPart += "," + sCaseCode;
                }
                else
                    msAttributesFieldsPart += ", tdAttributeValues.Attr_" + oRstAttributes[0].sValue;

                // Type 1 attributes are right-aligned and all others are left-aligned, all 100
                // wide.
                if (oRstAttributes["AttributeType"].lValue == 1)
                    oHeader.gAddItem("100", oRstAttributes[1].sValue, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);
                else
                    oHeader.gAddItem("100", oRstAttributes[1].sValue, PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);

                oRstAttributes.MoveNext();
            }

            // The join is set even when no attribute rows were found. Its alias-free table name is
            // the one that the field expressions above refer to.
            msAttributesTablePart = " LEFT JOIN tdAttributeValues ON tdAddresses.AddressID=tdAttributeValues.RecordID AND tdAttributeValues.EntityID ='1000' ";
            msAttributesFieldsPart += " ";

        }
    }
}
