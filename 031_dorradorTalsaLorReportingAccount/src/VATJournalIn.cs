/*
 * Builds an input VAT journal report over a range of booking periods, grouped by tax key, through
 * the report interface that supplies the caption, column header, paged body rows, group footers,
 * grand footer and page count. All of these except the header read the same XML parameter string.
 * Every query that selects journal rows takes its WHERE clause from msGetClause, so the page
 * count, the listed rows and the sums cover the same positions. Body rows are fetched one page at
 * a time and rewritten in place before they are returned. Footers sum the signed amounts with a
 * separate aggregate query.
 */
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Accounting.Main;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using BasicFunctions = dorrador.TalsaLor.Accounting.Main.BasicFunctions;

namespace dorrador.TalsaLor.Reporting.Accounting
{
    public class VATJournalIn : IRptInterface
    {
        /// <summary>
        /// The caption starts with the translated title and gets a "not due" note when the taxation
        /// method check returns true. "&lt;BR&gt;" then separates the period caption and, after it,
        /// the division line, so the result is a small HTML fragment.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sRptCaption = Dictionary.gsTranslate(oClientInfo, "Vorsteuerjournal");

            if (BasicFunctions.gbGetTaxationMethodNotDue(oClientInfo, false))
                sRptCaption = sRptCaption + " (" + Dictionary.gsTranslate(oClientInfo, "nicht fällig") + ")";

            sRptCaption += "<BR>";
            int lPeriodFrom = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom", ""));
            int lPeriodTo = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo", ""));
            sRptCaption += Period.gsGetPeriodsCaption(oClientInfo, lPeriodFrom, lPeriodTo);

            // An empty chkAllDivisions names the client's current division. This is the same case
            // in which msGetClause filters by j.DivisionNr, so the caption and the data agree.
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
                sRptCaption = sRptCaption + "<BR>" + Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + " " + Entities.gsGetEntityDesc(oClientInfo, "Divisions", oClientInfo.oClientProperties.lDivisionNr, wfEnumEntityDescType.wfEntityDescTypeRecordDesc);
            else
                sRptCaption = sRptCaption + "<BR>" + Dictionary.gsTranslate(oClientInfo, "Alle Betriebsstätten");

            return sRptCaption;
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            // Only the group header gets text. It reads the tax key from RptGroupValue, so a group
            // with key 5 shows the translated word followed by "5". Every other info string is
            // empty.
            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
                return Dictionary.gsTranslate(oClientInfo, "Steuerschlüssel") + " " + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")).ToString();
            else
                return "";
        }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            // Defines nine columns in the same order as the visible body values: date, document,
            // text, account, contra account, net, tax, gross and currency unit. The three amount
            // columns and the currency column are right-aligned.
            clsRptHeader oRptHeader = new clsRptHeader();

            oRptHeader.gAddItem("70", "Datum");
            oRptHeader.gAddItem("60", "Belegnr.");
            oRptHeader.gAddItem("*", "Buchungstext");
            oRptHeader.gAddItem("80", "Konto");
            oRptHeader.gAddItem("80", "Gegenkonto");
            oRptHeader.gAddItem("60", "Netto", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oRptHeader.gAddItem("60", "Steuer", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oRptHeader.gAddItem("60", "Brutto", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oRptHeader.gAddItem("30", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            // Translation runs after every item has been added, so it covers all the German
            // descriptions above.
            oRptHeader.gbTranslateDescriptions(oClientInfo);

            return oRptHeader;
        }

        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset ors;
            int lPageSize;
            string sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo);
            string sFields, sTables, sOrderBy, sClause;
            // The tax key is selected as rptGroupValue, which drives the grouping, the group
            // header and the group footer. AccountType and ContraAccountType 1, 2 and 3 choose the
            // impersonal account, customer or supplier number and the entity name, and any other
            // value gives NULL. Each amount is multiplied by -1 when CreditAmount is NULL, so a
            // debit position with net 100 lists as -100 and a credit position as 100. CurrUnit is
            // an empty placeholder that the loop below fills in.
            sFields = "jt.TaxKey as rptGroupValue, j.BookingDate, j.DocumentNumber, j.SessionPosID AS EntityBookingSessionPos,"
                + "j.BookingText, j.AccountID AS Entity_HiddenAccEntity,"
                + "CASE j.AccountType "
                + " WHEN 1 THEN i1.AccountNumber "
                + " WHEN 2 THEN c1.CustomerNumber "
                + " WHEN 3 THEN s1.SupplierNumber "
                + "END AS AccNumber , "
                + "CASE j.AccountType "
                + " WHEN 1 THEN 'ImpersonalAccounts' "
                + " WHEN 2 THEN 'Customers' "
                + " WHEN 3 THEN 'Suppliers' "
                + "END AS HiddenAccEntity , "
                + "j.ContraAccountID AS Entity_HiddenContraEntity,"
                + "CASE j.ContraAccountType "
                + " WHEN 1 THEN i2.AccountNumber "
                + " WHEN 2 THEN c2.CustomerNumber "
                + " WHEN 3 THEN s2.SupplierNumber "
                + "END AS ContraNumber , "
                + "CASE j.ContraAccountType "
                + " WHEN 1 THEN 'ImpersonalAccounts' "
                + " WHEN 2 THEN 'Customers' "
                + " WHEN 3 THEN 'Suppliers' "
                + "END AS HiddenContraEntity , "
                + " jt.NetAmountInternal * " + " " +
                " CASE WHEN j.CreditAmount IS NULL THEN -1 ELSE 1 END, " +
                " jt.TaxAmountInternal * " + " " +
                " CASE WHEN j.CreditAmount IS NULL THEN -1 ELSE 1 END, " +
                " jt.GrossAmountInternal * " + " " +
                " CASE WHEN j.CreditAmount IS NULL THEN -1 ELSE 1 END, " +
                "'' As CurrUnit" +
                ",isp.AccountID AS SplitAccountID, isp.AccountNumber as SplitAccountNumber" +
                "";

            // The INNER JOIN keeps only positions that have tax rows and yields one row per tax
            // row, so a position with two tax rows appears twice. Each account LEFT JOIN also
            // matches on the type, so at most one of i/c/s contributes a number. tdTaxKeys is
            // joined because msGetClause filters on k.TaxRate.
            sTables = "tdBookingJournalPos j INNER JOIN tdBookingJournalPosTax jt ON j.PosID=jt.JournalPosID " +
                " LEFT JOIN tdImpersonalAccounts i1 on j.AccountType=1 AND j.AccountID=i1.AccountID" +
                " LEFT JOIN tdCustomers c1 on j.AccountType=2 AND j.AccountID=c1.CustomerID" +
                " LEFT JOIN tdSuppliers s1 on j.AccountType=3 AND j.AccountID=s1.SupplierID" +
                " LEFT JOIN tdImpersonalAccounts i2 on j.ContraAccountType=1 AND j.ContraAccountID=i2.AccountID" +
                " LEFT JOIN tdCustomers c2 on j.ContraAccountType=2 AND j.ContraAccountID=c2.CustomerID" +
                " LEFT JOIN tdSuppliers s2 on j.ContraAccountType=3 AND j.ContraAccountID=s2.SupplierID" +
                " LEFT JOIN tdBookingSessionPosSplit sp ON jt.SplitPosID = sp.SplitPosID" +
                " LEFT JOIN tdImpersonalAccounts isp ON sp.AccountID=isp.AccountID" +
                " LEFT JOIN tdTaxKeys k ON k.TaxKey=jt.TaxKey";

            // Sorting by tax key first keeps each group contiguous. The loop below compares each
            // row only with the row before it.
            sOrderBy = "jt.TaxKey, j.BookingDate, j.PosID";
            sClause = msGetClause(oClientInfo, sParams);
            lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            // Gets page lPage, with lPageSize rows, using the shared clause and this order.
            ors = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, string.Empty, sOrderBy);
            int lLastSessionId = 0;
            // Both trackers restart on every page, so the first row of a page always shows its
            // booking data. The start value -2 makes that first row count as new unless its tax
            // key is -2.
            int lLastGroupValue = -2;

            while (!ors.EOF)
            {
                // A row with the same session position and tax key as the previous row has its
                // date, document number, session position and text blanked. That data then prints
                // once per run. The trackers are not updated here, so with rows (key 5, pos 12),
                // (5, 12), (5, 13) the second row is blanked and the third is shown.
                if (lLastSessionId == ors["EntityBookingSessionPos"].lValue && lLastGroupValue == ors["rptGroupValue"].lValue)
                {
                    ors["BookingDate"].Value = "";
                    ors["DocumentNumber"].Value = "";
                    ors["EntityBookingSessionPos"].Value = 0;
                    ors["BookingText"].Value = "";
                }
                else
                {
                    lLastSessionId = ors["EntityBookingSessionPos"].lValue;
                    lLastGroupValue = ors["rptGroupValue"].lValue;
                }
                // Falls ein Split vorhanden ist, und das Gegenkonto auf einem Geldtransit verbucht wurde, 
                // dann zeigt der Bericht bzw. das Journal für die Steuer die Gegenkonten aus dem Split statt der Geldtransit- Gegenkonten an.
                if (ors["SplitAccountID"].lValue != 0)
                {
                    // The contra account is replaced only when its ID is 0.
                    if (ors["Entity_HiddenContraEntity"].lValue == 0)
                    {
                        ors["ContraNumber"].Value = ors["SplitAccountNumber"].sValue;
                        ors["Entity_HiddenContraEntity"].Value = ors["SplitAccountID"].lValue;
                    }
                    // The booking account is tested as an empty string rather than as 0 before the
                    // split account takes its place.
                    if (ors["Entity_HiddenAccEntity"].sValue.bIsNullOrEmpty())
                    {
                        ors["AccNumber"].Value = ors["SplitAccountNumber"].sValue;
                        ors["Entity_HiddenAccEntity"].Value = ors["SplitAccountID"].lValue;
                    }

                }
                // Every row gets the internal currency unit because the SELECT delivered only ''.
                ors["CurrUnit"].Value = sCurrUnitInternal;
                ors.MoveNext();
            }
            // Rewinds after the rewrite so the caller reads the page from its first row.
            ors.MoveFirst();
            return ors;
        }

        public clsRptFooter goGetRptFooter(Sys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // Produces the grand total over every row the clause selects, not just the current
            // page. It uses the same sign rule, and it omits the split join because the sums do
            // not use the split columns.
            clsRptFooter oRptFooter = new clsRptFooter();

            Recordset ors;
            string sFields, sTables, sClause;
            string sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo);
            // The signed amounts are summed, so a debit net of 100 and a credit net of 40 total
            // -60.
            sFields = " SUM(jt.NetAmountInternal * " + " " +
                "CASE WHEN j.CreditAmount IS NULL THEN -1 ELSE 1 END) AS NetAmount, " +
                " SUM(jt.TaxAmountInternal *  " + " " +
                "CASE WHEN j.CreditAmount IS NULL THEN -1 ELSE 1 END) AS TaxAmount , " +
                " SUM(jt.GrossAmountInternal *  " + " " +
                "CASE WHEN j.CreditAmount IS NULL THEN -1 ELSE 1 END) AS GrossAmount ";

            sTables = "tdBookingJournalPos j INNER JOIN tdBookingJournalPosTax jt ON j.PosID=jt.JournalPosID " +
                " LEFT JOIN tdImpersonalAccounts i1 on j.AccountType=1 AND j.AccountID=i1.AccountID" +
                " LEFT JOIN tdCustomers c1 on j.AccountType=2 AND j.AccountID=c1.CustomerID" +
                " LEFT JOIN tdSuppliers s1 on j.AccountType=3 AND j.AccountID=s1.SupplierID" +
                " LEFT JOIN tdImpersonalAccounts i2 on j.ContraAccountType=1 AND j.ContraAccountID=i2.AccountID" +
                " LEFT JOIN tdCustomers c2 on j.ContraAccountType=2 AND j.ContraAccountID=c2.CustomerID" +
                " LEFT JOIN tdSuppliers s2 on j.ContraAccountType=3 AND j.ContraAccountID=s2.SupplierID" +
                " LEFT JOIN tdTaxKeys k ON k.TaxKey=jt.TaxKey";
            sClause = msGetClause(oClientInfo, sParams);
            // Five label cells line up with the first five header columns, with the label under
            // the text column. The three sums and the currency unit follow in the amount columns.
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            // The sums are read by position, so ors[0] to ors[2] follow the field order of
            // NetAmount, TaxAmount and GrossAmount. When EOF holds, only the five label cells are
            // added.
            ors = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause);
            if (!ors.EOF)
            {
                oRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, ors[0].cValue, sCurrUnitInternal), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, ors[1].cValue, sCurrUnitInternal), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, ors[2].cValue, sCurrUnitInternal), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(sCurrUnitInternal, PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }
            return oRptFooter;
        }

        /// <summary>
        /// Counts the rows with only the tables the clause references (j, jt and k). The account
        /// joins never remove rows, so this count matches the body. For example, 101 rows with a
        /// page size of 50 give (101 - 1) / 50 + 1 = 3 pages, and 0 rows give 0. sInfoText is left
        /// unchanged.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            int lCount;
            string sTables = "tdBookingJournalPos j INNER JOIN tdBookingJournalPosTax jt ON j.PosID=jt.JournalPosID LEFT JOIN tdTaxKeys k ON k.TaxKey=jt.TaxKey";
            string sClause = msGetClause(oClientInfo, sParams);
            lCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause);
            if (lCount > 0)
                return (lCount - 1) / lPageSize + 1;
            else
                return 0;
        }
        /// <summary>
        /// Works like the grand footer but restricts the sums to one tax key and labels them with
        /// the translated "Summe".
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            clsRptFooter oRptFooter = new clsRptFooter();

            Recordset ors;
            string sFields, sTables, sClause;
            string sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo);
            sFields = " SUM(jt.NetAmountInternal * " +
                " CASE WHEN j.CreditAmount IS NULL THEN -1 ELSE 1 END) AS NetAmount, " +
                " SUM(jt.TaxAmountInternal *  " +
                " CASE WHEN j.CreditAmount IS NULL THEN -1 ELSE 1 END) AS TaxAmount , " +
                " SUM(jt.GrossAmountInternal *  " +
                " CASE WHEN j.CreditAmount IS NULL THEN -1 ELSE 1 END) AS GrossAmount ";
            sTables = "tdBookingJournalPos j " +
                "INNER JOIN tdBookingJournalPosTax jt ON j.PosID=jt.JournalPosID " +
                " LEFT JOIN tdImpersonalAccounts i1 on j.AccountType=1 AND j.AccountID=i1.AccountID" +
                " LEFT JOIN tdCustomers c1 on j.AccountType=2 AND j.AccountID=c1.CustomerID" +
                " LEFT JOIN tdSuppliers s1 on j.AccountType=3 AND j.AccountID=s1.SupplierID" +
                " LEFT JOIN tdImpersonalAccounts i2 on j.ContraAccountType=1 AND j.ContraAccountID=i2.AccountID" +
                " LEFT JOIN tdCustomers c2 on j.ContraAccountType=2 AND j.ContraAccountID=c2.CustomerID" +
                " LEFT JOIN tdSuppliers s2 on j.ContraAccountType=3 AND j.ContraAccountID=s2.SupplierID" +
                " LEFT JOIN tdTaxKeys k ON k.TaxKey=jt.TaxKey";
            sClause = msGetClause(oClientInfo, sParams);
            // The group value goes through glCInt before it enters the SQL text, so only an
            // integer is added to the clause.
            sClause = sClause.gsClauseAnd("jt.TaxKey=" + DataTypeFunctions.glCInt(vntGroupValue).ToString());
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            ors = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause);
            if (!ors.EOF)
            {
                oRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, ors[0].cValue, sCurrUnitInternal), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, ors[1].cValue, sCurrUnitInternal), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, ors[2].cValue, sCurrUnitInternal), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(sCurrUnitInternal, PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }
            return oRptFooter;
        }

        #region Diverse Funktionen
        /// <summary>
        /// Builds the WHERE clause shared by the count, body and footers, starting from tax type 2
        /// rows. Conditions are appended with gsClauseAnd.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = "jt.TaxType=2";

            // Unless chkTaxFree is set, tax keys with a zero rate are excluded. This condition is
            // why every query joins tdTaxKeys.
            if (XmlFunctions.gsGetXMLText(sParams, "chkTaxFree", "").bIsNullOrEmpty())
            {
                sClause += " AND k.TaxRate<>0";
            }
            int lPeriodFrom = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom", ""));
            int lPeriodTo = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo", ""));
            // Both period bounds are inclusive, so periods 1 to 3 select periods 1, 2 and 3.
            sClause = sClause.gsClauseAnd("j.BookingPeriod>=" + lPeriodFrom.ToString());
            sClause = sClause.gsClauseAnd("j.BookingPeriod<=" + lPeriodTo.ToString());
            string sTaxKey = XmlFunctions.gsGetXMLText(sParams, "txtTaxKey", "");
            // The tax key condition is tied to txtTaxKey being non-empty. The text is converted
            // with glCInt before it is placed in the SQL.
            sClause = sClause.gsClauseAnd("jt.TaxKey=" + DataTypeFunctions.glCInt(sTaxKey).ToString(), !string.IsNullOrEmpty(sTaxKey));

            // Applies the same division rule as the caption. An unchecked box limits the rows to
            // the client's current division.
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
                sClause = sClause.gsClauseAnd("j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
            return sClause;
        }
        #endregion
    }
}
