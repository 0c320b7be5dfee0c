/*
 * Previews the EU revenue list directly from the booking journal for a year plus month or quarter
 * taken from the XML parameters, without a saved list. msGetTables joins journal positions to
 * their tax rows, tax keys and groups, customers reached three ways, and the booking session
 * position. msGetClause limits these rows to customer-related bookings in the chosen periods and
 * division with EU tax types. The body groups the rows by EU country and VAT number, sums the
 * revenue and fills a type text from hidden columns, and the page count uses the same tables and
 * clause. Two general properties switch where country and VAT number come from and which tax rows
 * count.
 */
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
namespace dorrador.TalsaLor.Reporting.Accounting
{
    public class VATEURevenueListPreview : IRptInterface
    {
        #region Properties
        #endregion

        #region Method Communication

        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            var sCaption = Dictionary.gsTranslate(oClientInfo, "Vorschau Zusammenfassende Meldung");

            var lYear = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboListYear", ""));
            var lQuarter = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboListQuarter", ""));
            var lMonth = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboListMonth", ""));

            // A month other than 0 wins over the quarter and is shown as month / year; with both
            // at 0 no period line is added.
            if (lMonth != 0)
                sCaption = sCaption + "<br>" + lMonth + " / " + lYear;
            else if (lQuarter != 0)
                sCaption = sCaption + "<br>" + lQuarter + ". " + Dictionary.gsTranslate(oClientInfo, "Quartal") + " " +
                           lYear;

            // The same property also decides in msGetClause whether journal rows are filtered to
            // the client's own division, so caption and data agree.
            var bAllDivisions = GeneralProperties.gbGetGeneralProperty(oClientInfo,
                "VATDeclaration_AllDivisions", false);

            if (bAllDivisions)
                sCaption = sCaption + "<br>" + Dictionary.gsTranslate(oClientInfo, "Alle Betriebsstätten");
            else
                sCaption = sCaption + "<br>" + Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + " " +
                           oClientInfo.oClientProperties.lDivisionNr;

            return sCaption;
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings
            nInfoString)
        {
            return "";
        }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            var oHeader = new clsRptHeader();

            oHeader.gAddItem("60", "EU Land");
            oHeader.gAddItem("*", "EU USt.ID");
            oHeader.gAddItem("80", "Umsatz", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            // The five visible columns match TaxEUCountry, EUVATNumber, Revenue, the currency unit
            // and TaxTypeText; the two hidden fields that follow have no header.
            oHeader.gAddItem("40", "Wkz");
            oHeader.gAddItem("100", "Art");


            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");
            return oHeader;
        }

        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset rs;
            var lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            // The internal currency unit is selected as a constant value on every row for the Wkz
            // column.
            var sCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo);


            var sTaxEUCountryField = "";
            var sEUVATNumberField = "";
            var sEUTriangularTrade = "";
            // With EURevenueListSourceCustomers set, country, VAT number and triangular flag come
            // only from the customers found as account (c1), contra account (c2) or through the
            // open item (c3), and the first non-null value wins. Otherwise the booking session
            // position is tried before those customers.
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "EURevenueListSourceCustomers", false))
            {
                sTaxEUCountryField = "COALESCE(c1.TaxEUCountry, c2.TaxEUCountry, c3.TaxEUCountry)";
                sEUVATNumberField = "COALESCE(c1.EUVATNumber,c2.EUVATNumber,c3.EUVATNumber)";
                sEUTriangularTrade = "ABS(COALESCE(c1.EUTriangularTrade, c2.EUTriangularTrade, c3.EUTriangularTrade))";
            }
            else
            {
                sTaxEUCountryField = "COALESCE(sp.TaxEUCountry,c1.TaxEUCountry, c2.TaxEUCountry, c3.TaxEUCountry)";
                sEUVATNumberField = "COALESCE(sp.VATNumber,c1.EUVATNumber,c2.EUVATNumber,c3.EUVATNumber)";
                sEUTriangularTrade = "ABS(COALESCE(sp.EUTriangularTrade,c1.EUTriangularTrade, c2.EUTriangularTrade, c3.EUTriangularTrade))";
            }

            string sFields;
            // Revenue adds the net tax amounts, negating those whose journal row has no
            // DebitAmount, rounds that sum down with FLOOR, then adds the summed OpenItemPayment.
            // For example, 100.6 with a debit and 40.2 without give FLOOR(60.4) = 60, plus any
            // open item payments.
            sFields = sTaxEUCountryField + "  AS TaxEUCountry, " + sEUVATNumberField +
                      " AS EUVATNumber, FLOOR(ISNULL(SUM(ISNULL(jt.NetAmountInternal,0) * CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END),0)) + SUM(ISNULL(j.OpenItemPayment,0)) AS Revenue, " +
                      sCurrUnit.gs2Sql() + ",'' AS TaxTypeText,COALESCE(tg.EUTaxType,tg2.EUTaxType) AS hiddenTaxType, " +
                      sEUTriangularTrade + " AS hiddenTriangular";
            var sTables = msGetTables(oClientInfo);
            string sGroup;
            // Grouping uses the same COALESCE expressions as the selected columns, so the switch
            // above changes both together.
            sGroup = sTaxEUCountryField + ", " + sEUVATNumberField;
            var sClause = msGetClause(oClientInfo, sParams);

            string sSortId;
            // The sort starts with the customer ID from the three customer joins, then the grouped
            // expressions, the triangular flag and the tax type.
            sSortId =
                "COALESCE(c1.CustomerID,c2.CustomerID,c3.CustomerID), " + sTaxEUCountryField + ", " +
                sEUVATNumberField + " , " + sEUTriangularTrade + " , COALESCE(tg.EUTaxType,tg2.EUTaxType)";


            rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, sSortId,
                sGroup, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Each row of the page gets its type text. EU tax type 3 or 4 gives '1 - Leistung' and
            // takes precedence; otherwise a set triangular flag gives '2 - Dreieck', and any other
            // row keeps an empty text.
            while (!rs.EOF)
            {
                if (rs["hiddenTaxType"].lValue == 3 || rs["hiddenTaxType"].lValue == 4)
                    rs["TaxTypeText"].Value = "1 - " + Dictionary.gsTranslate(oClientInfo, "Leistung");
                else if (rs["hiddenTriangular"].bValue)
                    rs["TaxTypeText"].Value = "2 - " + Dictionary.gsTranslate(oClientInfo, "Dreieck");
                rs.MoveNext();
            }
            return rs;
        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            var lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            int lCount;


            var sTables = msGetTables(oClientInfo);
            var sClause = msGetClause(oClientInfo, sParams);

            // Pages are counted from the number of distinct customer VAT numbers found through c1,
            // c2 and c3, then rounded up, with 0 rows giving 0 pages.
            lCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause,
                "DISTINCT COALESCE(c1.EUVATNumber,c2.EUVATNumber,c3.EUVATNumber)",
                Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (lCount > 0)
                return ((lCount - 1)/lPageSize) + 1;
            else
                return 0;
        }

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        #endregion

        #region Methods

        #region Tables and Clause

        private string msGetTables(ClientInfo oClientInfo)
        {
            // Every join is a LEFT JOIN, so journal rows are kept even without tax, customer or
            // session data. The tk2/tg2 tax key is joined only for journal position type 25,
            // through its OpenItemTaxKey.
            var sTables =
                "tdBookingJournalPos j LEFT JOIN tdBookingJournalPosTax jt ON j.PosID=jt.JournalPosID LEFT JOIN tdTaxKeys tk ON jt.TaxKey=tk.TaxKey " +
                " LEFT JOIN tdTaxGroups tg ON tk.TaxGroup=tg.TaxGroup " +
                " LEFT JOIN tdTaxKeys tk2 ON j.JournalPosType=25 AND j.OpenItemTaxKey=tk2.TaxKey " +
                " LEFT JOIN tdTaxGroups tg2 ON tk2.TaxGroup=tg2.TaxGroup " +
                " LEFT JOIN tdCustomers c1 on j.AccountType=2 AND j.AccountID=c1.CustomerID" +
                " LEFT JOIN tdCustomers c2 on j.ContraAccountType=2 AND j.ContraAccountID=c2.CustomerID" +
                " LEFT JOIN tdOpenItemsDebtMain op on j.OpenItemID = op.OpenItemID" +
                " LEFT JOIN tdCustomers c3 on op.CustomerID = c3.CustomerID" +
                " LEFT JOIN tdBookingSessionPos sp ON j.SessionPosID = sp.PosID ";
            return sTables;
        }

        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause;
            var lDateFrom = 0;
            var lDateTo = 0;

            // Only rows that touch a customer account (type 2) as account or contra account, or
            // are of journal position type 25, are considered.
            sClause = "(j.AccountType=2 OR j.ContraAccountType=2 OR j.JournalPosType=25)";

            var bAllDivisions = GeneralProperties.gbGetGeneralProperty(oClientInfo,
                "VATDeclaration_AllDivisions", false);
            if (!bAllDivisions)
                sClause = DataTools.gsClauseAnd(sClause, "j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);

            var lYear = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboListYear", ""));
            var lQuarter = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboListQuarter", ""));
            var lMonth = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboListMonth", ""));

            // A month gives a single booking period. A quarter starts at its first month, so
            // quarter 3 gives month (3-1)*3+1 = 7, and spans that period number and the next two.
            // With neither set, '1=2' makes the query return nothing, while the 0 to 0 period
            // bounds are still appended.
            if (lMonth != 0)
            {
                lDateFrom = Period.glDate2Period(oClientInfo, DataTypeFunctions.DateSerial(lYear, lMonth, 1));
                lDateTo = lDateFrom;
            }
            else if (lQuarter != 0)
            {
                lDateFrom = Period.glDate2Period(oClientInfo,
                    DataTypeFunctions.DateSerial(lYear, (lQuarter - 1)*3 + 1, 1));
                lDateTo = lDateFrom + 2;
            }
            else
                sClause = DataTools.gsClauseAnd(sClause, "1=2");


            sClause = DataTools.gsClauseAnd(sClause, "j.BookingPeriod>=" + lDateFrom);
            sClause = DataTools.gsClauseAnd(sClause, "j.BookingPeriod<=" + lDateTo);

            // In prepayment mode, rows reached through the open-item tax group tg2 also qualify
            // with EU tax type 1 or 3. Normal mode needs the journal tax row's group with
            // PrePayment 0 and excludes PosFlags 4.
            var bPrePaymentMode = GeneralProperties.gbGetGeneralProperty(oClientInfo,
                "EURevenueListPrePaymentMode", false);
            if (bPrePaymentMode)
            {
                //in prepaymentmode ebenso alle normalen Zahlungen (also mit Zahlungsschlüssel/Steuertyp Dienstleistung)
                sClause = DataTools.gsClauseAnd(sClause,
                    "((tg.EUTaxType IN (1,3) AND jt.PrePayment=0) OR (tg2.EUTaxType IN (1,3)) )");
            }
            else
            {
                //sonst nur die normalen ausweisen
                sClause = DataTools.gsClauseAnd(sClause,
                    "(tg.EUTaxType IN (1,3) AND jt.PrePayment=0 AND jt.PosFlags<>4)");
            }

            // These two conditions require a customer country and VAT number from c1, c2 or c3,
            // even when the body prefers values from the session position.
            sClause = DataTools.gsClauseAnd(sClause, "(c1.TaxEUCountry IS NOT NULL OR c2.TaxEUCountry IS NOT NULL OR c3.TaxEUCountry IS NOT NULL)");
            sClause = DataTools.gsClauseAnd(sClause, "(c1.EUVATNumber IS NOT NULL OR c2.EUVATNumber IS NOT NULL OR c3.EUVATNumber IS NOT NULL)");


            return sClause;
        }

        #endregion
        #endregion
    }
}
