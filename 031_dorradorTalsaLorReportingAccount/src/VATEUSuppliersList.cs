/*
 * Builds a turnover list of EU supplier postings from booking journal tax lines, through the
 * report interface methods for caption, column header, paged body, page count and footer. The
 * supplier for each journal line is taken with COALESCE from up to three left-joined paths: the
 * supplier on the account, the supplier on the contra account, and the supplier of the linked
 * credit open item. msGetTables and msGetClause are shared by the body, the footer total and the
 * page count, so all three use the same joins and filters. The chkShowDetails flag is read
 * separately in header, body and footer, and each must agree because it adds two columns.
 */
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;

namespace dorrador.TalsaLor.Reporting.Accounting
{
    public class VATEUSuppliersList : IRptInterface
    {
        /// <summary>
        /// The ID, number and matchcode expressions list the joins in the same order c1, c2, c3, so
        /// when the account itself is a supplier its values come first, then the contra account's,
        /// then those reached through the open item.
        /// </summary>
        private const string msSupplierIDField = "COALESCE(c1.SupplierID, c2.SupplierID, c3.SupplierID)";
        private const string msSupplierNumberField = "COALESCE(c1.SupplierNumber, c2.SupplierNumber, c3.SupplierNumber)";
        private const string msMatchcodeField = "COALESCE(a1.Matchcode, a2.Matchcode, a3.Matchcode)";
        /// <summary>
        /// Country and VAT number prefer the values stored on the booking session position (sp) and
        /// fall back to supplier master data in the c1, c2, c3 order.
        /// </summary>
        private const string msTaxEUCountryField = "COALESCE(sp.TaxEUCountry,c1.TaxEUCountry, c2.TaxEUCountry, c3.TaxEUCountry)";
        private const string msEUVATNumberField = "COALESCE(sp.VATNumber,c1.EUVATNumber,c2.EUVATNumber,c3.EUVATNumber)";
        #region Interface RptInterface
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            // The caption is the translated title followed by whatever the period helper builds
            // for the chosen from/to periods.
            string sReturn = Dictionary.gsTranslate(oClientInfo, "EU-Umsatzliste Lieferanten");
            int lPeriodFrom = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom"));
            int lPeriodTo = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo"));
            sReturn += Period.gsGetPeriodsCaption(oClientInfo, lPeriodFrom, lPeriodTo);
            return sReturn;
        }

        /// <summary>
        /// No info strings are provided; every kind returns an empty string.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            return "";
        }


        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oReturn = new clsRptHeader();

            // The order of these columns follows the body's select list and the footer's items, so
            // adding or moving a column means changing all three places.
            oReturn.gAddItem("70", "Lieferantennr.");
            oReturn.gAddItem("*", "Matchcode");
            oReturn.gAddItem("60", "EU Land");
            oReturn.gAddItem("90", "EU USt.ID");
            oReturn.gAddItem("80", "Umsatz", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oReturn.gAddItem("40", "Wkz");
            oReturn.gAddItem("120", "Typ");
            // In detail mode the body also returns session position and document number, so two
            // matching header columns are added here.
            bool bShowDetails = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowDetails"));
            if (bShowDetails)
            {
                oReturn.gAddItem("90", "Buchungsnr.");
                oReturn.gAddItem("100", "Belegnr.");
            }
            oReturn.gbTranslateDescriptions(oClientInfo, "", "*");
            return oReturn;
        }
        
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            // The internal currency unit is selected as a constant column and labels every
            // turnover value.
            string sCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo);
            bool bShowDetails = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowDetails"));

            // Each tax line's internal net amount is negated when the journal line has no debit
            // amount, e.g. 100 with DebitAmount NULL adds -100 to the supplier's sum. TaxTypeText
            // starts empty and is filled in after the query from hiddenTaxType.
            string sSql = msSupplierIDField + " AS EntitySuppliers,"
                        + msSupplierNumberField + ","
                        + msMatchcodeField + ","
                        + msTaxEUCountryField + ","
                        + msEUVATNumberField + ","
                        + "SUM(jt.NetAmountInternal * (CASE "
                        + "WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END))," 
                        + sCurrUnit.gs2Sql() +",'' AS TaxTypeText,"
                        + "tg.EUTaxType AS hiddenTaxType";


            string sTables = msGetTables(oClientInfo, bShowDetails);
            string sOrderBy = msSupplierNumberField;
            string sClause = msGetClause(oClientInfo, sParams);
            // Grouping by supplier and EU tax type gives one row per supplier per tax type, so a
            // supplier with both type 1 and type 3 postings shows two rows.
            string sGroupBy = msSupplierIDField + ","
                              + msSupplierNumberField + ","
                              + msMatchcodeField + ","
                              + msTaxEUCountryField + ","
                              + msEUVATNumberField + ","
                              + "tg.EUTaxType";

            if (bShowDetails)
            {
                // Adding SessionPosID and DocumentNumber to both select and group by splits each
                // supplier row further into one row per booking position.
                sSql += ",j.SessionPosID as EntityBookingSessionPos,j.SessionPosID,j.DocumentNumber";
                sGroupBy += ",j.SessionPosID,j.DocumentNumber";
            }

            
            int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            // Only the requested page is fetched, using the reporting page size that
            // glGetRptPageCount also uses.
            Recordset orsReturn = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sSql, sTables, sClause, sGroupBy, sOrderBy, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // übersetzen
            while (!orsReturn.EOF)
            {
                // msGetClause always limits tg.EUTaxType to 1–4, so every returned row gets one of
                // these four texts.
                switch (orsReturn["hiddenTaxType"].lValue)
                {
                    case 1:
                        orsReturn["TaxTypeText"].Value = Dictionary.gsTranslate(oClientInfo, "Lieferung mit USt.ID");
                        break;
                    case 2:
                        orsReturn["TaxTypeText"].Value = Dictionary.gsTranslate(oClientInfo, "ohne USt.ID");
                        break;
                    case 3:
                        orsReturn["TaxTypeText"].Value = Dictionary.gsTranslate(oClientInfo, "Leistung mit USt.ID");
                        break;
                    case 4:
                        orsReturn["TaxTypeText"].Value = Dictionary.gsTranslate(oClientInfo, "Leistung ohne USt.ID");
                        break;
                }

                orsReturn.MoveNext();
            }

            return orsReturn;
        }

        /// <summary>
        /// The footer items line up with the header columns: three blanks around "Summe" under
        /// number, matchcode, country and VAT ID, then the total, the currency and a blank under
        /// type.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            clsRptFooter oReturn = new clsRptFooter();

            string sCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo);
            bool bShowDetails = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowDetails"));

            oReturn.gAddItem("");
            oReturn.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"));
            oReturn.gAddItem("");
            oReturn.gAddItem("");

            // summe der Umsätze
            string sSql = "SUM(jt.NetAmountInternal * (CASE "
                        + "WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END))";
            string sTables = msGetTables(oClientInfo, bShowDetails);
            string sClause = msGetClause(oClientInfo, sParams);
            // Same tables and filter as the body but with no group by, so this is one grand total
            // over all pages, not just the current one.
            Recordset ors = DataMethods.grsGetDBRecordset(oClientInfo, sSql, sTables, sClause, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // With no result row the total cell is left empty instead of showing a formatted zero.
            if (ors.EOF)
                oReturn.gAddItem("");
            else
                oReturn.gAddItem(Currencies.gsCurrFormat(oClientInfo, ors[0].cValue, sCurrUnit));
            oReturn.gAddItem(sCurrUnit, dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oReturn.gAddItem("");

            // Blank cells for the two detail columns keep the footer as wide as the header in
            // detail mode.
            if (bShowDetails)
            {
                oReturn.gAddItem("");
                oReturn.gAddItem("");
            }

            return oReturn;
        }


        
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            bool bShowDetails = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowDetails"));
            int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            string sTables = msGetTables(oClientInfo, bShowDetails);
            string sClause = msGetClause(oClientInfo, sParams);
            // Rows are counted as distinct session positions in detail mode, otherwise as distinct
            // journal accounts.
            string sSelect = bShowDetails ? "DISTINCT j.SessionPosID" : "DISTINCT j.AccountID";

            // Page count rounds up: 45 records with page size 20 give (44 / 20) + 1 = 3; no
            // records give 0 pages.
            int lNumRecords = DataMethods.glGetDBCount(oClientInfo, sTables, sClause, sSelect, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // calculate the page count
            if (lNumRecords > 0)
                return ((lNumRecords - 1) / lPageSize) + 1;

            return 0;
        }

        /// <summary>
        /// The report has no group footers.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }
        #endregion
        
        /// <summary>
        /// Journal lines are inner-joined through tax key and tax group to reach EUTaxType; the
        /// supplier joins are all LEFT JOINs so a line stays in the result even when only one path,
        /// or none, finds a supplier.
        /// </summary>
        private string msGetTables(ClientInfo oClientInfo, bool bShowDetails)
        {
            StringBuilder osSQL = new StringBuilder("tdBookingJournalPos j");
            osSQL.Append(" INNER JOIN tdBookingJournalPosTax jt ON j.PosID=jt.JournalPosID");
            osSQL.Append(" INNER JOIN tdTaxKeys tk ON jt.TaxKey=tk.TaxKey");
            osSQL.Append(" INNER JOIN tdTaxGroups tg ON tk.TaxGroup=tg.TaxGroup");

            // Lieferant auf dem Konto
            osSQL.Append(" LEFT JOIN tdSuppliers c1 on j.AccountType=3 AND j.AccountID=c1.SupplierID");
            osSQL.Append(" LEFT JOIN tdAddresses a1 ON c1.AddressID=a1.AddressID");

            // Lieferant auf dem Gegenkonto
            osSQL.Append(" LEFT JOIN tdSuppliers c2 on j.ContraAccountType=3 AND j.ContraAccountID=c2.SupplierID");
            osSQL.Append(" LEFT JOIN tdAddresses a2 ON c2.AddressID=a2.AddressID");

            // Offener Posten
            osSQL.Append(" LEFT JOIN tdOpenItemsCredMain op on j.OpenItemID=op.OpenItemID");
            // The third supplier path goes through the credit open item on the journal line.
            osSQL.Append(" LEFT JOIN tdSuppliers c3 on op.SupplierID=c3.SupplierID");
            osSQL.Append(" LEFT JOIN tdAddresses a3 ON c3.AddressID=a3.AddressID");
            // The session position supplies country and VAT number values that override the
            // supplier master data.
            osSQL.Append(" LEFT JOIN tdBookingSessionPos sp ON j.SessionPosID = sp.PosID");

            return osSQL.ToString();
        }

        /// <summary>
        /// Every filter is joined with AND, starting from postings where account or contra account
        /// has type 3 and the tax line has tax type 2.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            // Lieferantenbuchungen mit EU-Steuer
            string sClause = "(j.AccountType=3 OR j.ContraAccountType=3) AND jt.TaxType=2";

            // nur der aktuelle Mandant
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions").bIsNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, "j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());

            // von bis Lieferant
            string sExp = "txtSupplierFromExt:COALESCE(c1.SupplierNumber, c2.SupplierNumber, c3.SupplierNumber)>='$1';" +
                        "txtSupplierToExt:COALESCE(c1.SupplierNumber, c2.SupplierNumber, c3.SupplierNumber)<='$1'";
            // Supplier number range filters on the same COALESCE as the displayed number; each
            // entry pairs a parameter name with a condition template for that value.
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sExp, sParams));
            
            // Lieferantengruppen
            string sSupplierGroupClause = "";
            // The group filter is added only when a group is chosen; without chkSubGroups only
            // that exact group matches.
            string sSupplierGroup = XmlFunctions.gsGetXMLText(sParams, "cboSupplierGroup");
            if (sSupplierGroup.bIsNotNullOrEmpty())
            {
                if (XmlFunctions.gsGetXMLText(sParams, "chkSubGroups").bIsNullOrEmpty())
                    sSupplierGroupClause = "COALESCE(c1.SupplierGroup,c2.SupplierGroup,c3.SupplierGroup)=" + DataTools.gsStr2Sql(sSupplierGroup); 
                else
                {
                    // With sub-groups, the chosen group's tree string is looked up and every group
                    // whose tree starts with it matches; if no tree is found it falls back to the
                    // exact group match.
                    string sTree = DataMethods.gsGetDBValue(oClientInfo, "SupplierGroupTree", "tdSupplierGroups", "SupplierGroupName=" + DataTools.gsStr2Sql(sSupplierGroup), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (sTree.bIsNotNullOrEmpty())
                        sSupplierGroupClause = "COALESCE(c1.SupplierGroup,c2.SupplierGroup,c3.SupplierGroup) IN (SELECT SupplierGroupName FROM tdSupplierGroups WHERE SupplierGroupTree LIKE " + (sTree + "%").gs2Sql() + ")";
                    else
                        sSupplierGroupClause = "COALESCE(c1.SupplierGroup,c2.SupplierGroup,c3.SupplierGroup)=" + DataTools.gsStr2Sql(sSupplierGroup);
                }
            }
            if (sSupplierGroupClause.bIsNotNullOrEmpty())
            {
                sClause = DataTools.gsClauseAnd(sClause, sSupplierGroupClause);
            }

            // Zeitraum
            int lPeriodFrom = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom"));
            int lPeriodTo = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo"));
            // Both period bounds are inclusive and are always applied.
            sClause = DataTools.gsClauseAnd(sClause, "j.BookingPeriod>=" + lPeriodFrom.ToString());
            sClause = DataTools.gsClauseAnd(sClause, "j.BookingPeriod<=" + lPeriodTo.ToString());

            // EU Land
            string sEUCountryFillter = XmlFunctions.gsGetXMLText(sParams, "cboTaxEUCountry");
            // The country filter uses the same session-position-first COALESCE as the displayed
            // country column.
            if (sEUCountryFillter.bIsNotNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, "COALESCE(sp.TaxEUCountry,c1.TaxEUCountry, c2.TaxEUCountry, c3.TaxEUCountry)=" + DataTools.gsStr2Sql(sEUCountryFillter));

            // Umsatztyp
            int lShowType = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboShowType"));
            // Show type 1 keeps tax types 1 and 3, type 2 keeps 2 and 4; any other value keeps all
            // four, so tax groups with other EUTaxType values never appear.
            switch (lShowType)
            {
                case 1: // mit USt.ID
                    sClause = DataTools.gsClauseAnd(sClause, "tg.EUTaxType IN (1,3)");
                    break;
                case 2: // ohne USt.ID
                    sClause = DataTools.gsClauseAnd(sClause, "tg.EUTaxType IN (2,4)");
                    break;
                default:
                    sClause = DataTools.gsClauseAnd(sClause, "tg.EUTaxType IN (1,2,3,4)");
                    break;
            }

            // User Permission...
            string sEntityClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Suppliers");
            // A non-empty permission clause for suppliers is applied as a subquery on tdSuppliers
            // against the resolved supplier ID.
            if (sEntityClause.bIsNotNullOrEmpty())
            {
                sEntityClause = "COALESCE(c1.SupplierID, c2.SupplierID, c3.SupplierID) IN (SELECT SupplierID FROM tdSuppliers WHERE " + sEntityClause + ")";
                sClause = DataTools.gsClauseAnd(sClause, sEntityClause);
            }

            return sClause;
        }
    }

}
