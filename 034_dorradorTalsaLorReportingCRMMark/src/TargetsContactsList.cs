/*
 * Builds a contact list report for one marketing target group through the IRptInterface members: a
 * caption naming the group, a column header, a page count and one page of body rows. The header
 * and the body both branch on chkMoreData into a detailed or a short column layout. Both also add
 * one column per attribute when cboShowAttributes holds a nonzero entity, and both query
 * attributes in the same order so header and body columns line up. The page count and the body
 * share the target clause from TargetsAssignments.gGetTargetClause and the extra filters from
 * msGetClause. The body reads one page of address rows that carry empty placeholder columns, then
 * fills those in row by row from tdContacts and tdAttributeValues before returning the recordset.
 */
namespace dorrador.TalsaLor.Reporting.CRMMarketLists
{
    using dorrador.TalsaLor.CRM.Marketing;
    using dorrador.TalsaLor.Reporting.wfIRptInterface;
    using dorrador.Sys.Data;
    using dorrador.Sys.Main;
    using dorrador.Sys.Tools;
    using dorrador.Sys.Xml;
    using System.Text;
    using System.Text.RegularExpressions;
    using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
    using DataEnums = dorrador.Sys.Data.PublicEnums;
    using MainEnums = dorrador.Sys.Main.PublicEnums;

    /// <summary>
    /// Holds no state besides one constant, and every member reads its settings from the sParams
    /// XML, so the interface members can be called in any order.
    /// </summary>
    public class TargetsContactsList : IRptInterface
    {
        /// <summary>
        /// Flag value passed as the last argument of gAddItem for some header columns, while the
        /// other columns pass 0.
        /// </summary>
        private const int mlColSelected = 512;

        /// <summary>
        /// The caption is the translated list title followed by the group's TargetGroupDesc.
        /// </summary>
        string IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string caption;
            string targetGroupID = XmlFunctions.gsGetXMLText(sParams, "cboMarketingTargetGroup", "");
            // cboMarketingTargetGroup goes through glCInt before it is put into the lookup
            // condition, so the condition holds a converted number rather than the raw parameter
            // text.
            string groupDesc = DataMethods.gsGetDBValue(oClientInfo, "TargetGroupDesc", "tdMarketingTargetGroups", "TargetGroupID=" + DataTypeFunctions.glCInt(targetGroupID).ToString(), "", DataEnums.wfEnumDataSources.wfDataSourceClient);
            caption = Dictionary.gsTranslate(oClientInfo, "Ansprechpartnerliste nach Zielgruppe:") + " " + groupDesc;
            return caption;
        }

        /// <summary>
        /// This report supplies no info strings, so every nInfoString request gets an empty string.
        /// </summary>
        string IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            return "";
        }

        /// <summary>
        /// Column order in each branch follows the select list of the matching branch in
        /// grsGetRptBody, from AddressNumber onward. Both layouts then end with the two country
        /// columns and any attribute columns, so a column added or moved here needs the same change
        /// in the body query.
        /// </summary>
        clsRptHeader IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader header = new clsRptHeader();
            // The detailed layout is chosen whenever chkMoreData holds any non-empty text, not
            // only a true value, which is the same test grsGetRptBody uses.
            if (Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkMoreData", "")))
            {
                // Only the detailed layout writes this name under Reporting/Settings/Name in the
                // session cache; the short layout leaves the cached value as it is.
                oClientInfo.oSessionCache.gbSetValue("Reporting", "Settings", "Name", "TargetsContactsListMoreData");
                header.gAddItem("80", "Adresse", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("40", "Anrede", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
                header.gAddItem("40", "Titel", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
                header.gAddItem("80", "Name", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Name(Zusatz)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Straße", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Straße(Zusatz)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
                header.gAddItem("40", "Land", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("40", "PLZ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Ort", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Tel", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Fax", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "EMail", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Homepage", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("40", "Sprache", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
                header.gAddItem("80", "Anspr. Nr", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("40", "Anspr. Anrede", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("40", "Anspr. Titel", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. Vorname", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. Nachname", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("140", "Anspr. Briefanrede", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. Tel", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. Fax", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. Mobil", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. EMail", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. Gruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. Position", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. Positionstext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. Abteilung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("140", "Anspr. z.Händen", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. Straße", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("40", "Anspr. Land", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("40", "Anspr. PLZ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. Ort", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. Priv. Straße", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("40", "Anspr. Priv. Land", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("40", "Anspr. Priv. PLZ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. Priv. Ort", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. Sprache", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Anspr. Sprache lang", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                // These last three columns take raNumber, ra2Matchcode and ContactsMainContact,
                // which the body fills with the representative's number, the representative's
                // address matchcode and an x for a main contact.
                header.gAddItem("80", "Vertriebsbetr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Vertriebsbetr.Bez.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("20", "HAP", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            }
            else
            {
                header.gAddItem("80", "Adresse", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("40", "Anrede", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
                header.gAddItem("40", "Titel", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
                header.gAddItem("140", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("140", "Name", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Name (Zusatz)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
                header.gAddItem("40", "PLZ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("80", "Ort", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("120", "Straße", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("120", "Straße(Zusatz)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
                header.gAddItem("100", "Tel Firma", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("40", "Sprache", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
                // Width "*" here, while every other column gives a fixed number; in the body this
                // column holds ContactsMatchcode.
                header.gAddItem("*", "Ansprechpartner", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("90", "Anspr. Anrede", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
                header.gAddItem("110", "Anspr. Vorname", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
                header.gAddItem("110", "Anspr. Nachname", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
                header.gAddItem("100", "Anspr. Tel", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                header.gAddItem("120", "Anspr. Mobil", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
                header.gAddItem("120", "Anspr. E-Mail", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
                header.gAddItem("80", "Anspr. Sprache", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
                header.gAddItem("80", "Anspr. Sprache lang", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
            }
            // Both layouts get these two columns, which line up with c.CountryDesc and
            // c.CountryPostal, the last fixed items of both body select lists.
            header.gAddItem("150", "Landbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
            header.gAddItem("150", "Landpostbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", mlColSelected);
            // A value of zero, or text that glCInt turns into zero, means no attribute columns are
            // added at all.
            int attributeEntity = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboShowAttributes", ""));
            if (attributeEntity != 0)
            {
                bool showGroups = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowAttributeGroups", ""));
                // This ordering must stay the same as the attribute query in grsGetRptBody,
                // because one header column is added per attribute row here and the body adds its
                // Attr_ columns in the order of its own query.
                string orderByClause = "a.AttributeDesc";
                if (showGroups)
                {
                    orderByClause = "ag.AttributeGroupTree, ag.AttributeGroupDesc, a.SortKey, a.AttributeDesc";
                }
                Recordset rsAttributes = DataMethods.grsGetDBRecordset(oClientInfo, "a.AttributeDesc,ag.AttributeGroupDesc", "tdAttributes a INNER JOIN tdAttributeTargets at ON a.AttributeName=at.AttributeName AND at.AttributeEntity=" + attributeEntity.ToString() + " LEFT JOIN tdAttributeGroups ag ON a.AttributeGroup=ag.AttributeGroupName", "", "", orderByClause, DataEnums.wfEnumDataSources.wfDataSourceClient);
                while (!rsAttributes.EOF)
                {
                    if (showGroups)
                    {
                        // With groups on, each caption gets the translated group description and
                        // an HTML line break before the attribute description. An empty group
                        // description adds nothing, so an attribute without a group shows its
                        // description alone. For example, group Sales and attribute Region give
                        // the caption Sales<br>Region.
                        string groupDesc = Dictionary.gsTranslateUserLanguage(oClientInfo, rsAttributes["AttributeGroupDesc"].sValue);
                        if (Extensions.bIsNotNullOrEmpty(groupDesc))
                        {
                            groupDesc = groupDesc + "<br>";
                        }
                        header.gAddItem("80", groupDesc + rsAttributes[0].sValue, PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                    }
                    else
                    {
                        header.gAddItem("80", rsAttributes[0].sValue, PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
                    }
                    rsAttributes.MoveNext();
                }
            }
            // Translation runs once, after all columns are added, so the fixed captions and the
            // attribute captions go through the same call.
            header.gbTranslateDescriptions(oClientInfo, "", "*");
            return header;
        }

        /// <summary>
        /// Returns page lPage of the list, or null when no target group is chosen. It builds one
        /// SELECT with empty placeholder columns and fetches only that page. It then walks the rows
        /// and writes contact details and attribute values into the placeholders before handing the
        /// recordset back.
        /// </summary>
        Recordset IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            // Remembers the last AddressID seen in the short layout. Because it starts at 0, the
            // first row counts as a new address unless its own ID is 0.
            int lastAddressID = 0;
            string targetGroup = XmlFunctions.gsGetXMLText(sParams, "cboMarketingTargetGroup", "");
            // Without a target group there is no base condition to select from, so the body is
            // null; glGetRptPageCount returns 0 pages for the same case.
            if (Extensions.bIsNullOrEmpty(targetGroup))
            {
                return null;
            }
            string selectListAttributes = string.Empty;
            int attributeEntity = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboShowAttributes", ""));
            if (attributeEntity != 0)
            {
                bool showGroups = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowAttributeGroups", ""));
                string orderByClause = "a.AttributeDesc";
                if (showGroups)
                {
                    orderByClause = "ag.AttributeGroupTree, ag.AttributeGroupDesc, a.SortKey, a.AttributeDesc";
                }
                Recordset rsAttributes = DataMethods.grsGetDBRecordset(oClientInfo, "a.AttributeName", "tdAttributes a INNER JOIN tdAttributeTargets at ON a.AttributeName=at.AttributeName AND at.AttributeEntity=" + attributeEntity.ToString() + " LEFT JOIN tdAttributeGroups ag ON a.AttributeGroup=ag.AttributeGroupName", "", "", orderByClause, DataEnums.wfEnumDataSources.wfDataSourceClient);
                while (!rsAttributes.EOF)
                {
                    // Each attribute becomes an empty column named Attr_ plus its AttributeName,
                    // followed by a comma so the next select item can follow. For example, names
                    // Color and Size give " '' AS Attr_Color,  '' AS Attr_Size, ".
                    selectListAttributes = selectListAttributes + " '' AS Attr_" + rsAttributes[0].sValue + ", ";
                    rsAttributes.MoveNext();
                }
            }
            string selectClause = string.Empty;
            string clause = string.Empty;
            string includesClause = string.Empty;
            // Fills clause with the target group's condition, includesClause with the join text
            // placed after FROM tdAddresses, and selectClause with extra select items; all three
            // are spliced into the query below.
            TargetsAssignments.gGetTargetClause(oClientInfo, targetGroup, ref clause, ref includesClause, false, false, ref selectClause);
            // This is the same non-empty-text test used in the header, so the header and the body
            // pick the same layout.
            bool moreData = Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkMoreData", ""));
            StringBuilder builder = new StringBuilder();
            if (moreData)
            {
                // DISTINCT applies to the whole row, including the attribute placeholders and the
                // selectClause items.
                builder.Append("SELECT DISTINCT ");
                builder.Append("tdAddresses.AddressID AS EntityAddresses,");
                builder.Append("tdAddresses.AddressNumber,");
                builder.Append("tdAddresses.AddrTitle,");
                builder.Append("ct.ContactTitleDesc,");
                builder.Append("tdAddresses.Name1,");
                builder.Append("tdAddresses.Name2,");
                builder.Append("tdAddresses.Street,");
                builder.Append("tdAddresses.Street2,");
                builder.Append("tdAddresses.Country,");
                builder.Append("tdAddresses.PostalCode,");
                builder.Append("tdAddresses.City,");
                builder.Append("tdAddresses.PhoneNr,");
                builder.Append("tdAddresses.FaxNr,");
                builder.Append("tdAddresses.EMail,");
                builder.Append("tdAddresses.Homepage,");
                builder.Append("tdUserLanguages.LanguageDesc,");
                // The Contacts columns are empty strings in SQL, so each row has a field that the
                // loop below can overwrite with data read from tdContacts.
                builder.Append("'' AS ContactsNumber,");
                builder.Append("'' AS ContactsAddrTitle,");
                builder.Append("'' AS ContactsContactTitle,");
                builder.Append("'' AS ContactsFirstName,");
                builder.Append("'' AS ContactsLastName,");
                builder.Append("'' AS ContactsFormOfAddress,");
                builder.Append("'' AS ContactsPhoneNr,");
                builder.Append("'' AS ContactsFaxNr,");
                builder.Append("'' AS ContactsMobilePhone,");
                builder.Append("'' AS ContactsEMail,");
                builder.Append("'' AS ContactsGroup,");
                builder.Append("'' AS ContactsPosition,");
                builder.Append("'' AS ContactsPositionText,");
                builder.Append("'' AS ContactsDepartment,");
                builder.Append("'' AS ContactsName,");
                builder.Append("'' AS ContactsStreet,");
                builder.Append("'' AS ContactsCountry,");
                builder.Append("'' AS ContactsPostalCode,");
                builder.Append("'' AS ContactsCity,");
                builder.Append("'' AS ContactsPrivStreet,");
                builder.Append("'' AS ContactsPrivCountry,");
                builder.Append("'' AS ContactsPrivPostalCode,");
                builder.Append("'' AS ContactsPrivCity,");
                builder.Append("'' AS ContactsLanguage,");
                builder.Append("'' AS ContactsLanguageDesc,");
                // The representative is joined through AddrRepresentativeID, and the
                // representative's own address row, under alias ra2a, supplies the matchcode.
                builder.Append("ra2.RepresentativeNumber AS raNumber,");
                builder.Append("ra2a.Matchcode AS ra2Matchcode,");
                builder.Append("'' AS ContactsMainContact,");
                builder.Append("c.CountryDesc,c.CountryPostal,");
                // The attribute placeholders and then selectClause come last before FROM, after
                // the comma that ends c.CountryPostal.
                builder.Append(selectListAttributes);
                builder.Append(selectClause);
                builder.Append("FROM tdAddresses ");
                builder.Append(includesClause);
                builder.Append(" LEFT JOIN tdRepresentatives ra2 ON tdAddresses.AddrRepresentativeID=ra2.RepresentativeID ");
                builder.Append(" LEFT JOIN tdAddresses ra2a ON ra2.AddressID=ra2a.AddressID");
            }
            else
            {
                builder.Append("SELECT DISTINCT ");
                builder.Append("tdAddresses.AddressID AS EntityAddresses,");
                builder.Append("tdAddresses.AddressNumber,");
                builder.Append("tdAddresses.AddrTitle,");
                builder.Append("ct.ContactTitleDesc,");
                builder.Append("tdAddresses.Matchcode,");
                builder.Append("tdAddresses.Name1,");
                builder.Append("tdAddresses.Name2,");
                builder.Append("tdAddresses.PostalCode,");
                builder.Append("tdAddresses.City,");
                builder.Append("tdAddresses.Street,");
                builder.Append("tdAddresses.Street2,");
                builder.Append("tdAddresses.PhoneNr,");
                builder.Append("tdUserLanguages.LanguageDesc,");
                // The short layout has its own smaller set of placeholders, named to match the
                // fields that its per-row contact lookup fills.
                builder.Append("'' AS ContactsMatchcode,");
                builder.Append("'' AS ContactsAddrTitle,");
                builder.Append("'' AS ContactsFirstName,");
                builder.Append("'' AS ContactsLastName,");
                builder.Append("'' AS ContactsPhoneNr,");
                builder.Append("'' AS ContactsMobilePhone,");
                builder.Append("'' AS ContactsEMail,");
                builder.Append("'' AS ContactsLanguage,");
                builder.Append("'' AS ContactsLanguageDesc,");
                builder.Append("c.CountryDesc,c.CountryPostal,");
                builder.Append(selectListAttributes);
                builder.Append(selectClause);
                builder.Append("FROM tdAddresses ");
                builder.Append(includesClause);
            }
            // These joins are added for both layouts. Aliases ct and c and the table
            // tdUserLanguages are already named in both select lists, so these joins must follow
            // includesClause and the joins of the branch.
            builder.Append(" LEFT JOIN tdUserLanguages ON tdAddresses.Language = tdUserLanguages.LanguageID");
            builder.Append(" LEFT JOIN tdCountries c ON c.CountryID=tdAddresses.Country");
            builder.Append(" LEFT JOIN tdContactTitles AS ct ON ct.ContactTitleName = tdAddresses.AddrContactTitle");
            // The target condition is combined with the user's filters; when the result is empty,
            // the WHERE keyword is left out entirely.
            clause = this.msGetClause(oClientInfo, sParams, clause);
            if (Extensions.bIsNotNullOrEmpty(clause))
            {
                builder.Append(" WHERE ");
                builder.Append(clause);
            }
            string orderBy = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            // cboOrder is used as given only if it consists of word characters, dots, commas,
            // whitespace and square brackets. Anything else is replaced by ordering on
            // AddressNumber. For example, "tdAddresses.City, tdAddresses.Name1" passes, while
            // "Name1)" fails on the parenthesis.
            if (orderBy != null && !Regex.IsMatch(orderBy, @"^[\w\.,\s\[\]]*$"))
            {
                orderBy = "tdAddresses.AddressNumber";
            }
            builder.Append(" ORDER BY ");
            builder.Append(orderBy);
            int pageSize = Settings.glGetPageSize(oClientInfo, MainEnums.wfEnumPageSize.wfPageSizeReporting);
            // Only the rows of page lPage are fetched, at most pageSize of them, so the per-row
            // lookups below run for that page alone.
            Recordset rsBody = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, pageSize, builder.ToString());
            builder = new StringBuilder();
            // The column list and joins for the detailed contact lookup are built once here and
            // reused for every row; the short layout uses its own inline query instead.
            builder.Append("c.AddrTitle,ct.ContactTitleDesc,c.FirstName,c.LastName");
            builder.Append(",c.FormOfAddress,c.PhoneNr,c.FaxNr,c.MobilePhone,c.EMail");
            builder.Append(",cg.ContactGroupDesc,cp.ContactPositionDesc,c.PositionText,cd.ContactDepartmentDesc,c.ContactName");
            builder.Append(",c.Street,c.Country,c.PostalCode,c.City,c.Language,ul.LanguageDesc");
            builder.Append(",c.CompanyStreet,c.CompanyCountry,c.CompanyPostalCode,c.CompanyCity,c.ContactNumber,c.MainContact");
            string tableColumnList = builder.ToString();
            builder = new StringBuilder();
            builder.Append("tdContacts c ");
            builder.Append("LEFT OUTER JOIN tdContactTitles ct ON c.ContactTitle = ct.ContactTitleName ");
            builder.Append("LEFT OUTER JOIN tdContactGroups cg ON c.ContactGroup = cg.ContactGroupName ");
            builder.Append("LEFT OUTER JOIN tdContactPositions cp ON c.Position = cp.ContactPositionName ");
            builder.Append("LEFT OUTER JOIN tdContactDepartments cd ON c.Department = cd.ContactDepartmentName ");
            builder.Append("LEFT JOIN tdUserLanguages ul ON c.Language = ul.LanguageID ");
            string joinSection = builder.ToString();
            while (!rsBody.EOF)
            {
                string noText;
                string fieldName;
                if (moreData)
                {
                    // PostalCode, PhoneNr and FaxNr get a leading &nbsp; entity; an empty value
                    // becomes just the entity.
                    rsBody["PostalCode"].Value = "&nbsp;" + rsBody["PostalCode"].sValue;
                    rsBody["PhoneNr"].Value = "&nbsp;" + rsBody["PhoneNr"].sValue;
                    rsBody["FaxNr"].Value = "&nbsp;" + rsBody["FaxNr"].sValue;
                    // ContactID is in neither fixed select list, so it has to arrive through
                    // selectClause. A row with 0 there keeps its contact columns empty.
                    if (rsBody["ContactID"].lValue != 0)
                    {
                        Recordset rsContact = DataMethods.grsGetDBRecordset(oClientInfo, tableColumnList, joinSection, "c.ContactID=" + rsBody["ContactID"].lValue.ToString(), "", "", DataEnums.wfEnumDataSources.wfDataSourceClient);
                        // When no contact row is found, every contact placeholder stays empty.
                        if (!rsContact.EOF)
                        {
                            rsBody["ContactsNumber"].Value = rsContact["ContactNumber"].sValue;
                            rsBody["ContactsAddrTitle"].Value = rsContact["AddrTitle"].sValue;
                            rsBody["ContactsContactTitle"].Value = rsContact["ContactTitleDesc"].sValue;
                            rsBody["ContactsFirstName"].Value = rsContact["FirstName"].sValue;
                            rsBody["ContactsLastName"].Value = rsContact["LastName"].sValue;
                            rsBody["ContactsPhoneNr"].Value = "&nbsp;" + rsContact["PhoneNr"].sValue;
                            rsBody["ContactsFaxNr"].Value = "&nbsp;" + rsContact["FaxNr"].sValue;
                            rsBody["ContactsMobilePhone"].Value = "&nbsp;" + rsContact["MobilePhone"].sValue;
                            rsBody["ContactsEMail"].Value = rsContact["EMail"].sValue;
                            rsBody["ContactsGroup"].Value = rsContact["ContactGroupDesc"].sValue;
                            rsBody["ContactsPosition"].Value = rsContact["ContactPositionDesc"].sValue;
                            rsBody["ContactsPositionText"].Value = rsContact["PositionText"].sValue;
                            rsBody["ContactsDepartment"].Value = rsContact["ContactDepartmentDesc"].sValue;
                            rsBody["ContactsFormOfAddress"].Value = rsContact["FormOfAddress"].sValue;
                            rsBody["ContactsName"].Value = rsContact["ContactName"].sValue;
                            // The contact's own Street, Country, PostalCode and City go to the
                            // Priv columns, while its Company fields go to the plain contact
                            // address columns.
                            rsBody["ContactsPrivStreet"].Value = rsContact["Street"].sValue;
                            rsBody["ContactsPrivCountry"].Value = rsContact["Country"].sValue;
                            rsBody["ContactsPrivPostalCode"].Value = rsContact["PostalCode"].sValue;
                            rsBody["ContactsPrivCity"].Value = rsContact["City"].sValue;
                            rsBody["ContactsLanguage"].Value = rsContact["Language"].sValue;
                            rsBody["ContactsLanguageDesc"].Value = rsContact["LanguageDesc"].sValue;
                            rsBody["ContactsStreet"].Value = rsContact["CompanyStreet"].sValue;
                            rsBody["ContactsCountry"].Value = rsContact["CompanyCountry"].sValue;
                            rsBody["ContactsPostalCode"].Value = rsContact["CompanyPostalCode"].sValue;
                            rsBody["ContactsCity"].Value = rsContact["CompanyCity"].sValue;
                            // ContactsMainContact stays empty unless MainContact is true, in which
                            // case it holds x.
                            if (rsContact["MainContact"].bValue)
                            {
                                rsBody["ContactsMainContact"].Value = "x";
                            }
                        }
                    }
                }
                else
                {
                    rsBody["PostalCode"].Value = "&nbsp;" + rsBody["PostalCode"].sValue;
                    rsBody["PhoneNr"].Value = "&nbsp;" + rsBody["PhoneNr"].sValue;
                    // When a row has the same address as the row before it, the address fields are
                    // blanked, so an address with several contacts shows its data on its first row
                    // only. Street2, PhoneNr and the title fields are not blanked. The test only
                    // compares neighbouring rows: IDs 5, 5, 7 show address data on rows 1 and 3,
                    // but 5, 7, 5 show it on all three rows.
                    if (rsBody.get_Fields("EntityAddresses").lValue == lastAddressID)
                    {
                        rsBody.get_Fields("Matchcode").Value = "";
                        rsBody.get_Fields("Name1").Value = "";
                        rsBody.get_Fields("Name2").Value = "";
                        rsBody.get_Fields("PostalCode").Value = "";
                        rsBody.get_Fields("City").Value = "";
                        rsBody.get_Fields("Street").Value = "";
                    }
                    else
                    {
                        lastAddressID = rsBody.get_Fields("EntityAddresses").lValue;
                    }
                    if (rsBody["ContactID"].lValue != 0)
                    {
                        // This lookup reads only the fields that the short layout has placeholders
                        // for.
                        Recordset rsContact = DataMethods.grsGetDBRecordset(oClientInfo, "c.Matchcode, c.PhoneNr, c.MobilePhone, c.EMail, c.Language, ul.LanguageDesc, c.FirstName, c.LastName, c.AddrTitle ", "tdContacts c LEFT JOIN tdUserLanguages ul ON c.Language = ul.LanguageID", "c.ContactID=" + rsBody["ContactID"].lValue.ToString(), "", "", DataEnums.wfEnumDataSources.wfDataSourceClient);
                        if (!rsContact.EOF)
                        {
                            rsBody["ContactsMatchcode"].Value = rsContact["Matchcode"].sValue;
                            rsBody["ContactsAddrTitle"].Value = rsContact["AddrTitle"].sValue;
                            rsBody["ContactsFirstName"].Value = rsContact["FirstName"].sValue;
                            rsBody["ContactsLastName"].Value = rsContact["LastName"].sValue;
                            rsBody["ContactsPhoneNr"].Value = "&nbsp;" + rsContact["PhoneNr"].sValue;
                            rsBody["ContactsMobilePhone"].Value = "&nbsp;" + rsContact["MobilePhone"].sValue;
                            rsBody["ContactsEMail"].Value = rsContact["EMail"].sValue;
                            rsBody["ContactsLanguage"].Value = rsContact["Language"].sValue;
                            rsBody["ContactsLanguageDesc"].Value = rsContact["LanguageDesc"].sValue;
                        }
                    }
                }
                // Attribute values are fetched per row. Entity 1000 loads values keyed by the
                // address ID, and entity 1050 loads them keyed by ContactID, which is skipped when
                // ContactID is 0. Any other entity leaves attributeValuesRec null, so its Attr_
                // columns keep their placeholder value.
                if (attributeEntity != 0)
                {
                    string yesText = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Ja");
                    noText = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Nein");
                    Recordset attributeValuesRec = null;
                    switch (attributeEntity)
                    {
                        case 1000:
                            attributeValuesRec = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues", "RecordID=" + rsBody["EntityAddresses"].lValue.ToString() + " AND EntityID=1000", "", "", DataEnums.wfEnumDataSources.wfDataSourceClient);
                            break;

                        case 1050:
                            if (rsBody["ContactID"].lValue != 0)
                            {
                                attributeValuesRec = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues", "RecordID=" + rsBody["ContactID"].lValue.ToString() + " AND EntityID=1050", "", "", DataEnums.wfEnumDataSources.wfDataSourceClient);
                            }
                            break;
                    }
                    // This query has no ordering because each attribute is matched to its column
                    // by the Attr_ name, not by position.
                    Recordset rsAttributeTypes = DataMethods.grsGetDBRecordset(oClientInfo, "a.AttributeName, a.AttributeType", "tdAttributes a INNER JOIN tdAttributeTargets at ON a.AttributeName=at.AttributeName AND at.AttributeEntity=" + attributeEntity.ToString(), "", "", "", DataEnums.wfEnumDataSources.wfDataSourceClient);
                    while (!rsAttributeTypes.EOF)
                    {
                        fieldName = "Attr_" + rsAttributeTypes[0].sValue;
                        // An exception on one attribute, such as a field name the recordset does
                        // not have, is dropped here. The loop then goes on to the next attribute
                        // and leaves that column as it was.
                        try
                        {
                            if ((attributeValuesRec != null) && !attributeValuesRec.EOF)
                            {
                                // The value is read from tdAttributeValues under the same Attr_
                                // name, and only the first value row is used.
                                rsBody.get_Fields(fieldName).Value = attributeValuesRec[fieldName].Value;
                            }
                            // Type 4 values are shown as the translated Ja or Nein. Exactly "-1"
                            // gives Ja, and anything else gives Nein. Because an empty placeholder
                            // also gives Nein, a type 4 column still reads Nein when no value row
                            // was found.
                            if (rsAttributeTypes["AttributeType"].lValue == 4)
                            {
                                if (rsBody.get_Fields(fieldName).sValue == "-1")
                                {
                                    rsBody.get_Fields(fieldName).Value = yesText;
                                }
                                else
                                {
                                    rsBody.get_Fields(fieldName).Value = noText;
                                }
                            }
                        }
                        catch
                        {
                        }
                        rsAttributeTypes.MoveNext();
                    }
                }
                rsBody.MoveNext();
            }
            return rsBody;
        }

        /// <summary>
        /// This report has no footer, and sRepeatParam is left unchanged.
        /// </summary>
        clsRptFooter IRptInterface.goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        /// <summary>
        /// No group footer is produced for any group value.
        /// </summary>
        clsRptFooter IRptInterface.goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        /// <summary>
        /// Counts pages from the number of distinct rows of AddressID plus the selectClause items,
        /// using the same target and filter conditions as the body. That number is divided by the
        /// reporting page size and rounded up.
        /// </summary>
        int IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            string sql = "";
            string clause = "";
            string includesClause = "";
            string selectClause = "";
            string targetGroup = XmlFunctions.gsGetXMLText(sParams, "cboMarketingTargetGroup", "");
            if (Extensions.bIsNullOrEmpty(targetGroup))
            {
                return 0;
            }
            TargetsAssignments.gGetTargetClause(oClientInfo, targetGroup, ref clause, ref includesClause, false, false, ref selectClause);
            // InStr returns 0 when " tdContacts ", spaces included, does not appear in
            // includesClause. Only then is tdContacts joined on AddressID, so join text that
            // already names the table does not get it joined a second time.
            if (StringFunctions.InStr(-1, includesClause, " tdContacts ", false) == 0)
            {
                includesClause = includesClause + " LEFT OUTER JOIN tdContacts on tdAddresses.AddressID = tdContacts.AddressID";
            }
            sql = (sql + "SELECT DISTINCT tdAddresses.AddressID, " + selectClause + "FROM tdAddresses " + includesClause) + " ";
            clause = this.msGetClause(oClientInfo, sParams, clause);
            if (Extensions.bIsNotNullOrEmpty(clause))
            {
                sql = sql + " WHERE " + clause;
            }
            // The whole result is fetched just to read RecordCount; a count of 0 or less returns 0
            // pages.
            int recordsetCount = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sql).RecordCount;
            if (recordsetCount <= 0)
            {
                return 0;
            }
            int pageSize = Settings.glGetPageSize(oClientInfo, MainEnums.wfEnumPageSize.wfPageSizeReporting);
            // Ceiling division: 250 rows at page size 100 give (249/100)+1 = 3 pages, and exactly
            // 100 rows give (99/100)+1 = 1 page.
            return ((((recordsetCount - 1) / pageSize) + 1));
        }

        /// <summary>
        /// Combines the target condition with the report's free FilterClause and with the matchcode
        /// and address-number ranges, joining each through gsClauseAnd. The result may be empty.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams, string sClause)
        {
            if (Extensions.bIsNotNullOrEmpty(sClause))
            {
                // The parentheses keep an OR inside the target condition from binding with the
                // conditions added after it: "a OR b" becomes "(a OR b)" before anything is joined
                // to it.
                sClause = "(" + sClause + ")";
            }
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsGetXMLText(sParams, "FilterClause", ""));
            // Each entry pairs a parameter name with a condition in which $1 takes that
            // parameter's value; txtMatchcodeFrom and txtMatchcodeTo give the lower and upper
            // Matchcode bounds.
            string sFields = "txtMatchcodeFrom:tdAddresses.Matchcode>='$1';txtMatchcodeTo:tdAddresses.Matchcode<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sFields, sParams));
            // The same pattern sets the lower and upper AddressNumber bounds, compared as quoted
            // values.
            sFields = "txtAddressFromExt:tdAddresses.AddressNumber>='$1';txtAddressToExt:tdAddresses.AddressNumber<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sFields, sParams));
            return sClause;
        }
    }
}
