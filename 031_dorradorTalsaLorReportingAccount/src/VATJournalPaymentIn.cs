/*
 * Builds the payment-out counterpart of the incoming-payment journal: postings that carry an
 * open-item tax key and link to open items in tdOpenItemsCredMain, grouped by that key, with net,
 * tax and gross in the internal currency. Here DebitAmountInternal is the tax part, and the party
 * shown is the supplier reached through the open item. msGetClause is shared by the body, the page
 * count, the grand total and each group subtotal, so all four see one filter on period range,
 * journal position type, optional tax key and division. The body is sorted by tax key and repeated
 * posting details are blanked per page. The header and the footers both lay out ten cells.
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
    /// The class holds no state; each method works only from sParams and oClientInfo.
    /// </summary>
    public class VATJournalPaymentIn : IRptInterface
    {
        /// <summary>
        /// The caption joins three parts with &lt;BR&gt;: the translated title, the period range
        /// read from cboPeriodFrom and cboPeriodTo, and the division scope.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sCaption = Dictionary.gsTranslate(oClientInfo, "Vorsteuerjournal Zahlungsausgänge");
            sCaption += "<BR>";

            int lFrom = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom", ""));
            int lTo = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo", ""));
            sCaption += Period.gsGetPeriodsCaption(oClientInfo, lFrom, lTo);

            // An empty or missing chkAllDivisions selects the current division; msGetClause uses
            // the identical test, so the caption and the filter agree.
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
        /// A group header request returns the tax-key label; any other info kind returns the
        /// translated empty-result warning with its hint line.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            //Gruppeninfo
            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // RptGroupValue from sParams is converted to an integer, so group value 7 prints
                // the translated label, a space and 7.
                return Dictionary.gsTranslate(oClientInfo, "Steuerschlüssel") + " " +
                    DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")).ToString();
            }

            //Warnungen im Bericht
            else return Dictionary.gsTranslate(oClientInfo, "Es sind keine steuerpflichtigen Zahlungsausgänge für die "
                + "gewählten Einschränkungen vorhanden.") + "<br>"
                + Dictionary.gsTranslate(oClientInfo, "Hinweis: Es erscheinen hier nur Werte, wenn mit IST-Versteuerung gearbeitet wird");
        }

        /// <summary>
        /// The ten columns here are matched by the footers' six leading cells plus three amounts
        /// and a currency code.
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

            // Descriptions are translated once, after every column has been added.
            oHeader.gbTranslateDescriptions(oClientInfo);
            return oHeader;
        }

        /// <summary>
        /// Loads one page and rewrites it in place before returning it.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset rs;
            int lPageSize;
            string sSelect, sFrom, sClause, sOrderBy;
            int lLastJournalID = 0;
            // The sentinel pair 0 and -2 makes the first row show its details unless its
            // SessionPosID is 0 and its tax key is -2.
            int lLastJournalGroup = -2;
            string sInternalCurrency = Currencies.gsCurrUnitInternal(oClientInfo, -1);

            // Net is payment minus tax: OpenItemPayment 238.00 with DebitAmountInternal 38.00
            // gives Net 200.00 and Gross 238.00. The empty CurrUnit column is filled per row
            // below.
            sSelect = "j.OpenItemTaxKey as rptGroupValue, j.BookingDate, j.DocumentNumber, j.SessionPosID AS EntityBookingSessionPos,j.BookingText " +
                        ", s.SupplierID AS EntitySuppliers, s.SupplierNumber, a.Matchcode " +
                        ", oi.OpenItemID AS EntityOpenItemsCred, oi.OpenItemNr, " +
                        " j.OpenItemPayment-j.DebitAmountInternal AS Net, " +
                        " j.DebitAmountInternal, " +
                        " j.OpenItemPayment AS Gross,'' As CurrUnit ";
            // The LEFT JOINs keep journal rows without a matching open item, supplier or address;
            // those rows show null supplier and open-item columns.
            sFrom = "tdBookingJournalPos j LEFT JOIN tdOpenItemsCredMain oi ON j.OpenItemID = oi.OpenItemID " +
                                     " LEFT JOIN tdSuppliers s ON oi.SupplierID = s.SupplierID " +
                                     " LEFT JOIN tdAddresses a ON s.AddressID = a.AddressID ";
            // Tax key first keeps each group together, and date then PosID make adjacent repeats
            // of one posting sit next to each other for the loop below.
            sOrderBy = "j.OpenItemTaxKey, j.BookingDate, j.PosID";

            sClause = msGetClause(oClientInfo, sParams);

            lPageSize = Settings.glGetPageSize(oClientInfo);
            // Paging uses the same clause that glGetRptPageCount counts with.
            rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sSelect, sFrom, sClause, string.Empty, sOrderBy);

            //Datum/Belegnr/Buchungstext nur in der ersten Zeile anzeigen
            while (!rs.EOF)
            {
                // Details are blanked only when both the session position and the tax key equal
                // the tracked pair. E.g. rows with SessionPosID 812 under key 7, 7 and 19 show
                // details on the first and third rows. The trackers start fresh on each page.
                if ((lLastJournalID == rs["EntityBookingSessionPos"].lValue)
                    && (lLastJournalGroup == rs["rptGroupValue"].lValue))
                {
                    rs["BookingDate"].Value = "";
                    rs["DocumentNumber"].Value = "";
                    // The trackers are not moved in this branch, so a run of rows for the same
                    // posting stays blanked after its first row.
                    rs["EntityBookingSessionPos"].Value = 0;
                    rs["BookingText"].Value = "";
                }
                else
                {
                    lLastJournalID = rs["EntityBookingSessionPos"].lValue;
                    lLastJournalGroup = rs["rptGroupValue"].lValue;
                }

                // Every row gets the internal currency code.
                rs["CurrUnit"].Value = sInternalCurrency;
                rs.MoveNext();
            }
            // Without this rewind the caller would get the recordset positioned at EOF.
            rs.MoveFirst();

            return rs;
        }

        /// <summary>
        /// The grand total covers every row that matches msGetClause, across all pages.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            clsRptFooter oFooter = new clsRptFooter();

            Recordset rs;
            string sFrom, sClause, sSelect;
            string sInternalCurrency = Currencies.gsCurrUnitInternal(oClientInfo, -1);

            // Same net formula as the body, summed by the database.
            sSelect = " SUM(j.OpenItemPayment-j.DebitAmountInternal) AS NetAmount, "
                            + " SUM(j.DebitAmountInternal) AS TaxAmount , "
                            + " SUM(j.OpenItemPayment) AS GrossAmount ";
            // The sums and the filter use only journal columns, so no joins are needed.
            sFrom = "tdBookingJournalPos j";
            sClause = msGetClause(oClientInfo, sParams);

            // Four blanks, the label under Kurzbez. and one blank under OP-Nummer move the amounts
            // under Netto, Steuer and Brutto.
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            rs = DataMethods.grsGetDBRecordset(oClientInfo, sSelect, sFrom, sClause);
            // If no result row comes back, the footer ends after its six leading cells.
            if (!rs.EOF)
            {
                // rs[0], rs[1] and rs[2] are NetAmount, TaxAmount and GrossAmount in select order.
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
        /// Rounds up: 31 rows at 15 per page give (31-1)/15+1 = 3 pages; 0 rows give 0 pages.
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
        /// The shared filter is narrowed to the group's tax key, so vntGroupValue 7 adds
        /// j.OpenItemTaxKey=7.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            clsRptFooter oFooter = new clsRptFooter();

            Recordset rs;
            string sFrom, sClause, sSelect;
            string sInternalCurrency = Currencies.gsCurrUnitInternal(oClientInfo, -1);

            sSelect = " SUM(j.OpenItemPayment-j.DebitAmountInternal) AS NetAmount, "
                            + " SUM(j.DebitAmountInternal) AS TaxAmount , "
                            + " SUM(j.OpenItemPayment) AS GrossAmount ";
            sFrom = "tdBookingJournalPos j";
            sClause = msGetClause(oClientInfo, sParams);
            // The group value is converted with glCInt before it is written into the SQL text.
            sClause = sClause.gsClauseAnd("j.OpenItemTaxKey=" + DataTypeFunctions.glCInt(vntGroupValue).ToString());

            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            // The ten-cell layout matches the grand total, with the translated group-sum label.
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
        /// Builds the WHERE text used by all four queries, joining each part with gsClauseAnd.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = "";

            // Rows without an open-item tax key are left out, because grouping and subtotals
            // depend on that key.
            sClause = "j.OpenItemTaxKey IS NOT NULL";
            // Limits rows to a single journal position type, which differs from the
            // incoming-payment report's type.
            sClause = sClause.gsClauseAnd("j.JournalPosType=10");

            int lFrom = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom", ""));
            int lTo = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo", ""));

            // Both period bounds are inclusive: periods 1 to 12 keep BookingPeriod 1 through 12.
            sClause = sClause.gsClauseAnd("j.BookingPeriod>=" + lFrom.ToString());
            sClause = sClause.gsClauseAnd("j.BookingPeriod<=" + lTo.ToString());

            //Steuerschlüssel einschränken
            int lTaxKey = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtTaxKey", ""));
            // Gated on lTaxKey != 0, so a key of 0 adds no tax-key filter.
            sClause = sClause.gsClauseAnd("j.OpenItemTaxKey=" + lTaxKey.ToString(), lTaxKey != 0);

            // Same flag test as in the caption; when it is empty, only the client's current
            // division number is kept.
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
            {
                //Nur aktuelle Betriebsstätte (sonst alle)
                sClause = sClause.gsClauseAnd("j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
            }

            return sClause;
        }
    }
}
