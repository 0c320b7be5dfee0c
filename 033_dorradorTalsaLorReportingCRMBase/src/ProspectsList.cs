/*
 * Supplies a paged prospect list report through IRptInterface: a translated caption, a fixed
 * header, one page of rows per call and the total page count. The body and the count queries both
 * take their WHERE text from msGetClause, so a page and the page count see the same prospects.
 * msGetClause builds that filter from the XML parameter string, adds the permission clause for
 * "Prospects", then raises a "ReportClause" event whose handlers may replace the clause. Page size
 * comes from the reporting page-size setting in both places, so the row pages and the page count
 * line up. Footers and info strings are not supplied.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Permissions;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;


namespace dorrador.TalsaLor.Reporting.CRMBaseLists
{
    /// <summary>
    /// Report plugin for prospects; it keeps no fields, so each interface call works only from the
    /// ClientInfo and XML parameters it is given.
    /// </summary>
    public class ProspectsList : IRptInterface
    {

        #region INTERFACE-FUNKTIONEN

        string IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sRptCaption;

            // The German caption text is the key passed to the dictionary lookup; the translated
            // result is returned unchanged.
            sRptCaption = Dictionary.gsTranslate(oClientInfo, "Interessentenliste");

            return sRptCaption;
        }

        string IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            // Every info-string kind gets an empty string.
            return "";
        }

        clsRptHeader IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            // Header items are added in the same order as the 15 selected columns that follow the
            // two ID columns aliased EntityProspects and EntityAddresses, so adding or moving a
            // column here needs the same change in the SELECT of grsGetRptBody.
            clsRptHeader oHeader = new clsRptHeader();

            oHeader.gAddItem("60", "Nummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("120", "Adr.Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("120", "Zusatz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderStyles.enStyleOptional);
            oHeader.gAddItem("*", "Name", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("40", "PLZ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("100", "Ort", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("100", "Straße", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("60", "Gruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("60", "Herkunft", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("70", "Telefon", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("70", "Fax", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("60", "Vertreternr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("120", "Vertreter", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderStyles.enStyleOptional);
            oHeader.gAddItem("60", "Vertriebsbetreuernr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderStyles.enStyleOptional);
            oHeader.gAddItem("120", "Vertriebsbetreuer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderStyles.enStyleOptional);
            
            // Header descriptions are translated after all items exist, so descriptions added
            // later in this method would stay untranslated.
            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");

            return oHeader;
        }

        Recordset IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset rs;
            string sSQL;
            string sPageSize;
            string sOrderBy = "";

            // Read from the same setting that glGetRptPageCount divides by, so page numbers match
            // the page count.
            sPageSize = Convert.ToString(Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting));
            // LEFT JOINs keep prospects that have no customer, no representative or no second
            // representative. The representative comes from tdProspects.Representative and its
            // name from address alias ar. r2 and ar2 reach a second representative through the
            // address's AddrRepresentativeID. tdCustomers is joined only so that the customer
            // number range in msGetClause can filter; none of its columns are selected.
            sSQL = "SELECT " +
                "tdProspects.ProspectID" + " AS EntityProspects" +
                ", tdProspects.ProspectNumber" +
                ", tdProspects.AddressID" + " AS EntityAddresses" +
                ", tdAddresses.Matchcode" +
                ", tdProspects.MatchcodeAdd" +
                ", tdAddresses.Name1" +
                ", tdAddresses.PostalCode" +
                ", tdAddresses.City" +
                ", tdAddresses.Street" +
                ", tdProspects.ProspectGroup" +
                ", tdProspects.ProspectSource" +
                ", tdAddresses.PhoneNr" +
                ", tdAddresses.FaxNr " +
                "" +
                " ,tdRepresentatives.RepresentativeNumber " +
                " ,ar.Matchcode " +
                " ,r2.RepresentativeNumber " +
                " ,ar2.Matchcode " +
                "" +
                "FROM tdProspects " +
                " INNER JOIN tdAddresses ON tdProspects.AddressID = tdAddresses.AddressID" +
                " LEFT JOIN tdCustomers " +
                " ON tdAddresses.AddressID = tdCustomers.AddressID " +
                " LEFT JOIN tdRepresentatives" +
                " ON tdProspects.Representative = tdRepresentatives.RepresentativeID " +
                " LEFT JOIN tdAddresses ar" +
                " ON ar.AddressID = tdRepresentatives.AddressID " +
                " LEFT JOIN tdRepresentatives r2" +
                " ON tdAddresses.AddrRepresentativeID = r2.RepresentativeID " +
                " LEFT JOIN tdAddresses ar2" +
                " ON ar2.AddressID = r2.AddressID ";
                

            // cboOrder picks the sort column; each known value maps to one qualified column.
            string sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder");
            switch (sOrder)
            {
                case "AdrMatchcode":
                    sOrderBy = "tdAddresses.Matchcode";
                    break;
                case "ProspectNumber":
                    sOrderBy = "tdProspects.ProspectNumber";
                    break;
                case "Name1":
                    sOrderBy = "tdAddresses.Name1";
                    break;
                case "PostalCode":
                    sOrderBy = "tdAddresses.PostalCode";
                    break;
                case "City":
                    sOrderBy = "tdAddresses.City";
                    break;
                case "ProspectGroup":
                    sOrderBy = "tdProspects.ProspectGroup";
                    break;
                case "Representatives":
                    sOrderBy = "tdRepresentatives.RepresentativeNumber";
                    break;
            }

            // The WHERE keyword is added only when the built clause has text, so an empty filter
            // yields no WHERE.
            string sClause = msGetClause(oClientInfo, sParams);

            if (sClause.bIsNotNullOrEmpty())
                sSQL = sSQL + " WHERE " + msGetClause(oClientInfo, sParams);

            sSQL = sSQL + " ORDER BY " + sOrderBy;
            

            // Only the requested page of rows is fetched, sized by the reporting page size.
            rs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, Convert.ToInt32(sPageSize), sSQL);

            return rs;
        }

        clsRptFooter IRptInterface.goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // No report footer is supplied.
            return null;
        }

        clsRptFooter IRptInterface.goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            // No group footers are supplied, whatever the group value.
            return null;
        }

        int IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lCount;
            int lPageSize;
            string sSQL = "";

            // The count joins tdCustomers and tdRepresentatives because the clause from
            // msGetClause can filter on their columns. The ar, r2 and ar2 joins are left out, as
            // only the body selects from them.
            sSQL = sSQL
                    + "SELECT Count(tdProspects.AddressID) AS Anzahl" +
                    " FROM (tdProspects INNER JOIN (tdAddresses LEFT JOIN tdCustomers" +
                    " ON tdAddresses.AddressID = tdCustomers.AddressID) ON tdProspects.AddressID = tdAddresses.AddressID)" +
                    " LEFT JOIN tdRepresentatives ON tdProspects.Representative = tdRepresentatives.RepresentativeID ";
                    

            string sClause = msGetClause(oClientInfo, sParams);
            
            if (sClause.bIsNotNullOrEmpty())
                sSQL = sSQL + " WHERE " + msGetClause(oClientInfo, sParams);

            Recordset rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

            // The count is read from the Anzahl alias of the query above.
            lCount = rs.get_Fields("Anzahl").lValue;

            if (lCount > 0)
            {
                lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Integer ceiling division. For example, 101 rows with a page size of 50 gives 100
                // / 50 + 1 = 3 pages, 100 rows gives 99 / 50 + 1 = 2, and 1 row gives 0 / 50 + 1 =
                // 1.
                return (lCount - 1) / lPageSize + 1;
            }
            else
                return 0;
        }

        #endregion INTERFACE-FUNKTIONEN

        #region PRIVATE FUNKTIONEN

        /// <summary>
        /// Builds the shared WHERE text, without the keyword, by ANDing conditions onto sClause in
        /// a fixed order. Each qualifier string pairs a parameter name with a condition template
        /// holding $1, separated by semicolons. From and To parameters give the lower and upper
        /// bounds of a range.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = "";
            string sQualifiers;

            //Matchcode
            sQualifiers = "txtMatchcodeFrom:tdAddresses.Matchcode>='$1';txtMatchcodeTo:tdAddresses.Matchcode<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sQualifiers, sParams));

            //NumberExternal
            sQualifiers = "txtAddressFromExt:tdAddresses.AddressNumber>='$1';txtAddressToExt:tdAddresses.AddressNumber<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sQualifiers, sParams));

            //CustomerNumber
            sQualifiers = "txtCustomerFromExt:tdCustomers.CustomerNumber>='$1';txtCustomerToExt:tdCustomers.CustomerNumber<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sQualifiers, sParams));

            //ProspectNumber
            sQualifiers = "txtProspectNumberFromExt:tdProspects.ProspectNumber>='$1';txtProspectNumberToExt:tdProspects.ProspectNumber<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sQualifiers, sParams));

            //PostalCode
            sQualifiers = "txtPostalCodeFrom:tdAddresses.PostalCode>='$1';txtPostalCodeTo:tdAddresses.PostalCode<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sQualifiers, sParams));

            //City
            sQualifiers = "txtCityFrom:City>='$1';txtCityTo:City<='$1'";
            // City, Country and ProspectSource are written without a table prefix, unlike the
            // other conditions.
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sQualifiers, sParams));

            //Country
            sQualifiers = "cboCountry:Country='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sQualifiers, sParams));

            //Prospect Source
            sQualifiers = "cboProspectSource:ProspectSource='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sQualifiers, sParams));

            //RepresentativeNumber
            sQualifiers = "txtRepresentativeFromExt:tdRepresentatives.RepresentativeNumber>='$1';txtRepresentativeToExt:tdRepresentatives.RepresentativeNumber<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sQualifiers, sParams));

            //ProspectGroup
            string sProspectGroup = XmlFunctions.gsGetXMLText(sParams, "cboProspectGroup");
            // The group value is passed through gs2Sql before it is joined onto the condition,
            // instead of going through a qualifier template.
            if (sProspectGroup.bIsNotNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, "tdProspects.ProspectGroup = " + sProspectGroup.gs2Sql());

            //InActive
            int lShowInActive = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboShowInActive"));
            // cboShowInActive of 0 keeps only prospects with InActive=0, and 1 keeps only those
            // with InActive=-1. Any other parsed value adds no condition, so active and inactive
            // prospects are both listed.
            if (lShowInActive == 0)
                sClause = sClause.gsClauseAnd("tdProspects.InActive=0");
            else if (lShowInActive == 1)
                sClause = sClause.gsClauseAnd("tdProspects.InActive=-1");

            //Selection of Reporting
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsGetXMLText(sParams, "FilterClause"));

            //Selection of Atributes
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsGetXMLText(sParams, "AttributeClause"));

            //Additional filter from Authorization-System
            string sAttachedClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Prospects");

            // The permission clause is added only when the permission system returns text for
            // "Prospects".
            if (sAttachedClause.bIsNotNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, sAttachedClause);

            //Ereignis
            DynamicObject oEvObj = new DynamicObject();
            // The parameters and the clause as built so far go into a DynamicObject passed to the
            // event. This lets handlers inspect the request and change the filter.
            oEvObj.set_Prop("Params", sParams);
            oEvObj.set_Prop("Clause", sClause);

            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report");
            // Raised for the report named in the parameters; the clause is read back from the
            // object afterwards, so whatever a handler leaves in "Clause" becomes the filter for
            // both the body and the count.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReport, "", oEvObj);
            sClause = oEvObj.get_sProp("Clause", "");

            return sClause;
        }

        #endregion PRIVATE FUNKTIONEN

    }
}
