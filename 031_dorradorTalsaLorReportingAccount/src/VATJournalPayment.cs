/*
 * Builds a paged report of journal postings that carry an open-item tax key and link to open items
 * in tdOpenItemsDebtMain, grouped by that tax key, with net, tax and gross amounts in the internal
 * currency. msGetClause is shared by the body, the page count, the grand total and each group
 * subtotal, so all four see the same filter on period range, journal position type, optional tax
 * key and division. The body joins journal, open item, customer and address. It sorts by tax key
 * so each group's rows sit together, then blanks repeated posting details. The header defines ten
 * columns and both footers add ten cells when totals exist, so the cells line up.
 */
using System.Collections.Generic;

using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;

using dorrador.TalsaLor.Accounting;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;


namespace dorrador.TalsaLor.Reporting.Accounting
{
    /// <summary>
    /// The class has no fields, so every call rebuilds its result from sParams and oClientInfo
    /// alone.
    /// </summary>
    public class VATJournalPayment : IRptInterface
    {
        /// <summary>
        /// The caption has three parts joined with &lt;BR&gt;: the translated title, the period
        /// range from cboPeriodFrom and cboPeriodTo, and the division scope.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sCaption = Dictionary.gsTranslate(oClientInfo, "Umsatzsteuerjournal Zahlungseingänge");
            sCaption += "<BR>";

            int lFrom = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom", ""));
            int lTo = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo", ""));
            sCaption += Period.gsGetPeriodsCaption(oClientInfo, lFrom, lTo);

            // An empty or missing chkAllDivisions means the current division only; msGetClause
            // uses the same test, so the caption names the scope the rows really have.
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
            {
                sCaption = sCaption + "<BR>" + Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + " "
                    + Entities.gsGetEntityDesc(oClientInfo, "Divisions",
                        oClientInfo.oClientProperties.lDivisionNr, wfEnumEntityDescType.wfEntityDescTypeRecordDesc);
            }
            else
            {
                sCaption = sCaption + "<BR>" + Dictionary.gsTranslate(oClientInfo, "Alle Betriebsstätten");
            }
            return sCaption;
        }

        /// <summary>
        /// Only a group header request gets the tax-key label; every other info kind falls through
        /// to the translated no-data warning and its hint line.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            //Gruppeninfo
            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // The group value comes in as RptGroupValue in sParams and is converted to an
                // integer, e.g. a group value of 19 prints the translated label, a space and 19.
                return Dictionary.gsTranslate(oClientInfo, "Steuerschlüssel") + " " +
                    DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")).ToString();
            }

            //Warnungen im Bericht
            else return Dictionary.gsTranslate(oClientInfo, "Es sind keine steuerpflichtigen Zahlungseingänge für die "
                + "gewählten Einschränkungen vorhanden.") + "<br>"
                + Dictionary.gsTranslate(oClientInfo, "Hinweis: Es erscheinen hier nur Werte, wenn mit IST-Versteuerung gearbeitet wird");
        }

        /// <summary>
        /// The header has ten columns; the footers start with six cells so that their amounts fall
        /// under Netto, Steuer and Brutto and the currency code under Wkz.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oHeader = new clsRptHeader();
            oHeader.gAddItem("70", "Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("60", "Belegnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("*", "Buchungstext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("80", "Kundennr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("200", "Kurzbez.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("80", "OP-Nummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("60", "Netto", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oHeader.gAddItem("60", "Steuer", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oHeader.gAddItem("60", "Brutto", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            oHeader.gAddItem("30", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            // Translation runs once after all columns are added, so the descriptions above are
            // passed in the source language.
            oHeader.gbTranslateDescriptions(oClientInfo);
            return oHeader;
        }

        /// <summary>
        /// Loads one page of rows and rewrites it in place before handing it back.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset rs;
            int lPageSize;
            string sSelect, sFrom, sClause, sOrderBy;
            int lLastJournalID = 0;
            // The start values 0 and -2 act as a sentinel pair: the first row shows its details
            // unless its SessionPosID is 0 and its tax key is -2.
            int lLastJournalGroup = -2;
            string sInternalCurrency = Currencies.gsCurrUnitInternal(oClientInfo, -1);

            // Net is payment minus tax: an OpenItemPayment of 119.00 with CreditAmountInternal
            // 19.00 gives Net 100.00 and Gross 119.00. CurrUnit is selected as an empty
            // placeholder so the loop below has a column to fill.
            sSelect = "j.OpenItemTaxKey as rptGroupValue, j.BookingDate, j.DocumentNumber, j.SessionPosID AS EntityBookingSessionPos,j.BookingText " +
                        ", c.CustomerID AS EntityCustomers, c.CustomerNumber, a.Matchcode " +
                        ", oi.OpenItemID AS EntityOpenItemsDebt, oi.OpenItemNr, " +
                        " j.OpenItemPayment-j.CreditAmountInternal AS Net, " +
                        " j.CreditAmountInternal, " +
                        " j.OpenItemPayment AS Gross,'' As CurrUnit ";
            // The LEFT JOINs keep journal rows whose open item, customer or address has no match;
            // those rows come back with null customer and open-item columns.
            sFrom = "tdBookingJournalPos j LEFT JOIN tdOpenItemsDebtMain oi ON j.OpenItemID = oi.OpenItemID " +
                                     " LEFT JOIN tdCustomers c ON oi.CustomerID = c.CustomerID " +
                                     " LEFT JOIN tdAddresses a ON c.AddressID = a.AddressID ";
            // Sorting by tax key first keeps each group contiguous, and date then PosID fix the
            // order inside it; the blanking loop only compares adjacent rows, so it relies on this
            // order.
            sOrderBy = "j.OpenItemTaxKey, j.BookingDate, j.PosID";

            sClause = msGetClause(oClientInfo, sParams);

            lPageSize = Settings.glGetPageSize(oClientInfo);
            // The page is cut with the same msGetClause filter that glGetRptPageCount counts with,
            // so the page numbers match the rows returned.
            rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sSelect, sFrom, sClause, string.Empty, sOrderBy);

            //Datum/Belegnr/Buchungstext nur in der ersten Zeile anzeigen
            while (!rs.EOF)
            {
                // A row counts as a repeat when both its session position and its tax key equal
                // the tracked ones. E.g. three rows with SessionPosID 500 under key 19 show date,
                // document number and text only on the first, while a row with 500 under key 7
                // shows them again. The trackers are local, so the first row of each page always
                // shows its details.
                if ((lLastJournalID == rs["EntityBookingSessionPos"].lValue)
                    && (lLastJournalGroup == rs["rptGroupValue"].lValue))
                {
                    rs["BookingDate"].Value = "";
                    rs["DocumentNumber"].Value = "";
                    // Zeroing the entity id drops the posting link from the blanked row. The
                    // trackers are not updated in this branch, so further rows of the same posting
                    // keep matching.
                    rs["EntityBookingSessionPos"].Value = 0;
                    rs["BookingText"].Value = "";
                }
                else
                {
                    lLastJournalID = rs["EntityBookingSessionPos"].lValue;
                    lLastJournalGroup = rs["rptGroupValue"].lValue;
                }

                // Every row, blanked or not, gets the internal currency code.
                rs["CurrUnit"].Value = sInternalCurrency;
                rs.MoveNext();
            }
            // Rewinds so the caller reads the page from the first row; otherwise the recordset
            // would be handed back positioned at EOF.
            rs.MoveFirst();

            return rs;
        }

        /// <summary>
        /// The grand total covers all rows that match msGetClause, not only the current page.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            clsRptFooter oFooter = new clsRptFooter();

            Recordset rs;
            string sFrom, sClause, sSelect;
            string sInternalCurrency = Currencies.gsCurrUnitInternal(oClientInfo, -1);

            // Uses the same net formula as the body, summed in the database.
            sSelect = " SUM(j.OpenItemPayment-j.CreditAmountInternal) AS NetAmount, "
                            + " SUM(j.CreditAmountInternal) AS TaxAmount , "
                            + " SUM(j.OpenItemPayment) AS GrossAmount ";
            // Only the journal table is queried, because the sums and the filter use journal
            // columns alone.
            sFrom = "tdBookingJournalPos j";
            sClause = msGetClause(oClientInfo, sParams);

            // Four blank cells, the label in the fifth column (Kurzbez.) and one blank under
            // OP-Nummer push the amounts into the three amount columns.
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            rs = DataMethods.grsGetDBRecordset(oClientInfo, sSelect, sFrom, sClause);
            // With no result row only the six leading cells are added, and the amount columns stay
            // empty.
            if (!rs.EOF)
            {
                // rs[0] to rs[2] follow the select order NetAmount, TaxAmount, GrossAmount, and
                // each is formatted in the internal currency.
                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rs[0].cValue, sInternalCurrency,
                        -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);

                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rs[1].cValue, sInternalCurrency,
                        -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);

                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rs[2].cValue, sInternalCurrency,
                        -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);

                oFooter.gAddItem(sInternalCurrency, PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }

            return oFooter;
        }

        /// <summary>
        /// Ceiling division of the row count by the page size: 25 rows at 10 per page give
        /// (25-1)/10+1 = 3 and 20 rows give 2; no rows give 0 pages.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lPageSize = Settings.glGetPageSize(oClientInfo);
            int lCount;
            string sFrom, sClause;

            sFrom = "tdBookingJournalPos j";
            sClause = msGetClause(oClientInfo, sParams);

            lCount = DataMethods.glGetDBCount(oClientInfo, sFrom, sClause);
            if (lCount > 0) return (lCount - 1) / lPageSize + 1;
            else return 0;
        }

        /// <summary>
        /// Subtotal for one group: the shared filter plus a condition on the tax key passed in as
        /// vntGroupValue, so a value of 19 adds j.OpenItemTaxKey=19.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            clsRptFooter oFooter = new clsRptFooter();

            Recordset rs;
            string sFrom, sClause, sSelect;
            string sInternalCurrency = Currencies.gsCurrUnitInternal(oClientInfo, -1);

            sSelect = " SUM(j.OpenItemPayment-j.CreditAmountInternal) AS NetAmount, "
                            + " SUM(j.CreditAmountInternal) AS TaxAmount , "
                            + " SUM(j.OpenItemPayment) AS GrossAmount ";
            sFrom = "tdBookingJournalPos j";
            sClause = msGetClause(oClientInfo, sParams);
            // glCInt turns the object group value into an integer before it goes into the SQL
            // text.
            sClause = sClause.gsClauseAnd("j.OpenItemTaxKey=" + DataTypeFunctions.glCInt(vntGroupValue).ToString());

            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            // Same ten-cell layout as the grand total, labelled with the translated group-sum
            // text.
            oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            rs = DataMethods.grsGetDBRecordset(oClientInfo, sSelect, sFrom, sClause);
            if (!rs.EOF)
            {
                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rs[0].cValue, sInternalCurrency,
                        -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);

                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rs[1].cValue, sInternalCurrency,
                        -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);

                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rs[2].cValue, sInternalCurrency,
                        -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);

                oFooter.gAddItem(sInternalCurrency, PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }

            return oFooter;
        }
        /// <summary>
        /// Builds the WHERE text shared by all four queries, joining each condition with
        /// gsClauseAnd.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = "";

            // Rows without an open-item tax key are excluded, because grouping, subtotals and the
            // body sort all run on that key.
            sClause = "j.OpenItemTaxKey IS NOT NULL";
            // Restricts the report to one journal position type; the payment-out report filters on
            // a different type number.
            sClause = sClause.gsClauseAnd("j.JournalPosType=8");

            int lFrom = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom", ""));
            int lTo = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo", ""));

            // Both bounds are inclusive, so periods 3 to 5 keep BookingPeriod 3, 4 and 5.
            sClause = sClause.gsClauseAnd("j.BookingPeriod>=" + lFrom.ToString());
            sClause = sClause.gsClauseAnd("j.BookingPeriod<=" + lTo.ToString());

            //Steuerschlüssel einschränken
            int lTaxKey = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtTaxKey", ""));
            // The condition is gated on lTaxKey != 0, so a key of 0 keeps all tax keys in the
            // report.
            sClause = sClause.gsClauseAnd("j.OpenItemTaxKey=" + lTaxKey.ToString(), lTaxKey != 0);

            // Same test as in the caption: an empty flag limits the rows to the client's current
            // division number.
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
            {
                //Nur aktuelle Betriebsstätte (sonst alle)
                sClause = sClause.gsClauseAnd("j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
            }

            return sClause;
        }
    }
}
