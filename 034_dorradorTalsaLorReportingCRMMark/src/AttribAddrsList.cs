/*
 * Produces the report listing addresses grouped by marketing attribute through the IRptInterface
 * members. grsGetRptBody and glGetRptPageCount share the same join of marketing attributes,
 * addresses and customers and the same WHERE text from msGetClause, so the page count follows the
 * same filter as the paged body. msGetClause turns the XML parameters into conditions for address
 * role, free filter, matchcode, address and customer number ranges, attribute, entity permissions
 * and inactive state. The group header text comes from looking up the attribute description for
 * the current group value.
 */
using Sys = dorrador.Sys;
using System;
using System.Text;
using System.Text.RegularExpressions;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Permissions;

using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;


namespace dorrador.TalsaLor.Reporting.CRMMarketLists
{
	/// <summary>
	/// Liste der Adressen jedes Marketing Kennzeichens
	/// </summary>
    public class AttribAddrsList
        : IRptInterface
    {


        string IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            return Dictionary.gsTranslate(oClientInfo, "Adressenliste nach Marketingkennzeichen");
        }

        string IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams
            , PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // RptGroupValue is compared as SQL text against AttributeName, the value the body
                // returns under the RptGroupMarketingAttribute alias; the description found is
                // appended after the $EntityMarketingAttributes$ prefix.
                string sAttribDesc = DataMethods.gsGetDBValue(oClientInfo, "AttributeDesc", "tdMarketingAttributes",
                                                          "AttributeName="
                                                          +
                                                          XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "").
                                                              gs2Sql());
                return "$EntityMarketingAttributes$" + sAttribDesc;
            }
            else
                return string.Empty;
        }


        clsRptHeader IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oReportHeader = new clsRptHeader();
            // The eight header columns follow the order of the data columns selected after the
            // RptGroup and Entity aliases; Name2 and Street2 are also bound by field name with the
            // wfShowOncePerPage option.
            oReportHeader.gAddItem("140", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oReportHeader.gAddItem("180", "Name", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "",
                                    0);
            oReportHeader.gAddItem("180", "Name Zusatz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "Name2",
                                    (int)PublicEnums.wfEnumHeaderOptions.wfShowOncePerPage);
            oReportHeader.gAddItem("40", "Land", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oReportHeader.gAddItem("70", "PLZ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oReportHeader.gAddItem("140", "Ort", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oReportHeader.gAddItem("*", "Straße", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oReportHeader.gAddItem("280", "Straße Zusatz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "Street2",
                                    (int)PublicEnums.wfEnumHeaderOptions.wfShowOncePerPage);

            oReportHeader.gbTranslateDescriptions(oClientInfo, "", "*");

            return oReportHeader;
        }

        Recordset IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            StringBuilder sSql = new StringBuilder();

            sSql.Append("SELECT tdAddresses.MarketingAttribute AS RptGroupMarketingAttribute,");

            sSql.Append("tdAddresses.AddressID AS EntityAddresses,tdAddresses.Matchcode,tdAddresses.Name1,tdAddresses.Name2,");
            sSql.Append("tdAddresses.Country,tdAddresses.PostalCode,tdAddresses.City,tdAddresses.Street,tdAddresses.Street2");

            // The inner join keeps only addresses whose MarketingAttribute names an existing
            // attribute; tdCustomers is left-joined because msGetClause may filter on
            // tdCustomers.CustomerNumber.
            sSql.Append(" FROM (tdMarketingAttributes INNER JOIN tdAddresses");
            sSql.Append(" ON tdMarketingAttributes.AttributeName = tdAddresses.MarketingAttribute)");
            sSql.Append(" LEFT JOIN tdCustomers ON tdAddresses.AddressID = tdCustomers.AddressID");

            string sClause = msGetClause(oClientInfo, sParams);
            if (sClause.bIsNotNullOrEmpty())
            {
                sSql.Append(" WHERE ");
                sSql.Append(sClause);
            }

            string sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            // cboOrder is used as raw column text; a missing value, or one with any character
            // outside letters, digits, underscore, dot, comma and whitespace, falls back to
            // Matchcode.
            if (sOrder == null || !Regex.IsMatch(sOrder, @"^[A-Za-z0-9_.,\s]+$"))
                sOrder = "tdAddresses.Matchcode";

            // Grouping by every selected column collapses duplicate rows, such as those the
            // customer left join yields when one address has several customer rows.
            sSql.Append(" GROUP BY tdAddresses.MarketingAttribute,tdAddresses.AddressID,tdAddresses.Matchcode,");
            sSql.Append("tdAddresses.Name1,tdAddresses.Country,tdAddresses.PostalCode,tdAddresses.City,tdAddresses.Street");
            sSql.Append(",tdAddresses.Name2,tdAddresses.Street2");
            // MarketingAttribute is sorted first so each attribute's addresses stay together under
            // its group header; cboOrder only orders rows within an attribute.
            sSql.Append(" ORDER BY tdAddresses.MarketingAttribute,");
            sSql.Append(sOrder);

            int iPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            return DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, iPageSize, sSql.ToString());


        }

        clsRptFooter IRptInterface.goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        clsRptFooter IRptInterface.goGetRptGroupFooter(ClientInfo oClientInfo, string sParams,
                                                        object vntGroupValue)
        {
            return null;
        }

        int IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lCount, lPageSize;
            Recordset rs;
            // The count repeats the body's joins and WHERE text so the page total follows the same
            // filter.
            string sSql = "SELECT Count(tdMarketingAttributes.AttributeName) AS Anzahl FROM (tdMarketingAttributes"
                            + " INNER JOIN tdAddresses"
                            + " ON tdMarketingAttributes.AttributeName = tdAddresses.MarketingAttribute)"
                            + " LEFT JOIN tdCustomers ON tdAddresses.AddressID = tdCustomers.AddressID ";
            string sClause = msGetClause(oClientInfo, sParams);
            if (sClause.bIsNotNullOrEmpty())
                sSql = sSql + " WHERE " + sClause;
            rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
            lCount = rs["Anzahl"].lValue;
            if (lCount > 0)
            {
                lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Ceiling division: 1 row at page size 50 gives (0 / 50) + 1 = 1 page, and 101
                // rows give (100 / 50) + 1 = 3.
                return ((lCount - 1) / lPageSize) + 1;
            }
            else
                return 0;
        }

        #region private Functions

        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = "";

            // cboUse must hold a number, since Convert.ToInt16 throws on empty or non-numeric
            // text; 1 and unlisted values add no role filter, while 2 to 5 limit addresses to
            // those present in tdCustomers, tdSuppliers, tdProspects or tdRepresentatives.
            short nUse = Convert.ToInt16(XmlFunctions.gsGetXMLText(sParams, "cboUse", ""));

            switch (nUse)
            {
                case 1:
                    //Alle Adressen
                    break;
                // sClause is still empty here, so plain concatenation yields just the subquery
                // condition.
                case 2:
                    //Nur Debitoren
                    sClause = sClause +
                              "tdAddresses.AddressID IN (SELECT AddressID FROM tdCustomers)";
                    break;
                case 3:
                    //Nur Kreditoren 
                    sClause = sClause +
                              "tdAddresses.AddressID IN (SELECT AddressID FROM tdSuppliers)";
                    break;
                case 4:
                    //Nur Aktivadressen 
                    sClause = sClause +
                              "tdAddresses.AddressID IN (SELECT AddressID FROM tdProspects)";
                    break;
                case 5:
                    //Nur Vertreter 
                    sClause = sClause +
                              "tdAddresses.AddressID IN (SELECT AddressID FROM tdRepresentatives)";
                    break;
            }

            // FilterClause is joined as given; the three range templates that follow each pair a
            // from and a to parameter with a condition in which $1 stands for the value.
            sClause = sClause.gsClauseAnd(XmlFunctions.gsGetXMLText(sParams, "FilterClause", ""));

            // Matchcode 
            string sTmpClause = "txtMatchcodeFrom:tdAddresses.Matchcode>='$1';txtMatchcodeTo:tdAddresses.Matchcode<='$1'";
            sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sTmpClause, sParams));
            // Adressnummern
            sTmpClause = "txtAddressFromExt:tdAddresses.AddressNumber>='$1';txtAddressToExt:tdAddresses.AddressNumber<='$1'";
            sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sTmpClause, sParams));
            // Kundennummern
            sTmpClause = "txtCustomerFromExt:tdCustomers.CustomerNumber>='$1';txtCustomerToExt:tdCustomers.CustomerNumber<='$1'";
            sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sTmpClause, sParams));


            //Pflichtangaben            
            // Marketing Attribut
            string sMarketingAttrib = XmlFunctions.gsGetXMLText(sParams, "cboMarketingAttribute", "");
            // Without a chosen attribute, any address that has a marketing attribute qualifies;
            // otherwise the attribute must match exactly.
            if (sMarketingAttrib.bIsNullOrEmpty())
                sClause = sClause.gsClauseAnd("tdAddresses.MarketingAttribute IS NOT NULL");
            else
                sClause = sClause.gsClauseAnd("tdAddresses.MarketingAttribute=" + sMarketingAttrib.gs2Sql());

            // Rechte via EntityPermissions
            string sPermissionClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Addresses");
            // The entity permission clause for Addresses is always ANDed in.
            sClause = sClause.gsClauseAnd(sPermissionClause);

            // Inaktive Adressen
            int nShowInactive = XmlFunctions.glGetXMLTextValue(sParams, "cboShowInactiveAdress", 0);
            // With 0 as the fallback passed in: 0 keeps active addresses (InActive=0), 1 keeps
            // only inactive ones (InActive=-1), and 2 or any other value adds no condition.
            switch (nShowInactive)
            {
                case 0:
                    sClause = sClause.gsClauseAnd("tdAddresses.InActive=0");
                    break;
                case 1:
                    sClause = sClause.gsClauseAnd("tdAddresses.InActive=-1");
                    break;
                case 2:
                    break;
            }

            return sClause;
        }
        #endregion

    }
}
