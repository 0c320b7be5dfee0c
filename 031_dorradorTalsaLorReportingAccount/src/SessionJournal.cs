/*
 * Builds the journal report of one booking session: each position is listed with its debit and
 * credit accounts, tax type and key, amounts, state and any attribute columns. goGetRptHeader adds
 * the attribute columns and stores the extra field list, join text and column count in instance
 * fields. grsGetRptBody and goGetRptFooter then read those fields, so the header must be built
 * first on the same instance. The body joins split lines, so a position with splits yields one row
 * per split. A loop then blanks repeated position data and moves split amounts and accounts into
 * the visible columns. msGetClause limits every query to the session from txtSessionID and returns
 * an always-false condition when none is given.
 */
using System.Linq;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using static dorrador.Sys.Main.PublicEnums;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Reporting.Accounting
{
    public class SessionJournal : IRptInterface
    {
        /// <summary>
        /// Extra select fields and join text for attribute columns, filled by
        /// ReportingTools.gAddAttributeColumns in goGetRptHeader and appended in grsGetRptBody;
        /// they stay empty until the header has run.
        /// </summary>
        private string sAttrFields = string.Empty;
        private string sAttrTable = string.Empty;
        /// <summary>
        /// Number of attribute columns the header added, so the footer can add one blank item for
        /// each.
        /// </summary>
        private int mlAttributeColumns = 0;

        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sCaption;

            int lSessionID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtSessionID", ""));

            // The translated title is followed by the entity description of the session whose ID
            // comes from txtSessionID.
            sCaption = Dictionary.gsTranslate(oClientInfo, "Sitzungsprotokoll") + " " + Entities.gsGetEntityDesc(oClientInfo, "BookingSessions", lSessionID, wfEnumEntityDescType.wfEntityDescTypeRecordIndexDesc);

            return sCaption;
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
        {
            int lSessionID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtSessionID", ""));

            // A missing txtSessionID, or one that converts to 0, yields a prompt; msGetClause
            // returns 1=2 in that case, so the report has no rows.
            if (lSessionID == 0)
                return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine Buchungssitzung an.");
            else
                return "";
        }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oHeader = new clsRptHeader();

            // Generelle Spalten
            oHeader.gAddItem("70", "Datum", wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("60", "Belegnr.", wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("70", "Belegdatum", wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("*", "Buchungstext", wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("60", "Soll", wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("60", "Haben", wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("60", "Steuer", wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("60", "Schlüssel", wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("30", "Wkz", wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("60", "Betrag", wfEnumAligns.wfEnumAlignsRight,"",4);
            oHeader.gAddItem("60", "Steuer", wfEnumAligns.wfEnumAlignsRight, "", 4);
            oHeader.gAddItem("60", "Status", wfEnumAligns.wfEnumAlignsLeft);

            // Attributspalten
            mlAttributeColumns = oHeader.gcolGetItems().Count();
            ReportingTools.gAddAttributeColumns(oClientInfo, 8500, oHeader, true,
                "p.PosID", ref sAttrFields, ref sAttrTable);
            mlAttributeColumns = oHeader.gcolGetItems().Count() - mlAttributeColumns;

            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");

            return oHeader;
        }

        public Sys.Data.Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Sys.Data.Recordset cRecordset = null;
            int nPageSize = 0;
            string sFields, sTables, sOrder;

            // Each account side yields its account ID, a number chosen by account type (1
            // impersonal, 2 customer, 3 supplier) and the entity name for that type. The show*
            // columns start empty and are filled in the loop from their hidden counterparts, and
            // the ps and i3 fields carry the split data.
            sFields = "p.BookingDate, p.DocumentNumber, p.DocumentDate, p.PosID AS EntityBookingSessionPos," +
                "p.BookingText, p.DebitAccount AS Entity_HiddenAccEntity," +
                "CASE p.DebitAccountType " +
                " WHEN 1 THEN i1.AccountNumber " +
                " WHEN 2 THEN c1.CustomerNumber " +
                " WHEN 3 THEN s1.SupplierNumber END AS AccNumber , " +
                "CASE p.DebitAccountType " +
                " WHEN 1 THEN 'ImpersonalAccounts' " +
                " WHEN 2 THEN 'Customers' " +
                " WHEN 3 THEN 'Suppliers' END AS HiddenAccEntity , " +
                "p.CreditAccount AS Entity_HiddenContraEntity," +
                "CASE p.CreditAccountType " +
                " WHEN 1 THEN i2.AccountNumber " +
                " WHEN 2 THEN c2.CustomerNumber " +
                " WHEN 3 THEN s2.SupplierNumber END AS ContraNumber , " +
                "CASE p.CreditAccountType " +
                " WHEN 1 THEN 'ImpersonalAccounts' " +
                " WHEN 2 THEN 'Customers' " +
                " WHEN 3 THEN 'Suppliers' END AS HiddenContraEntity , " +
                "'' as showTaxType, p.TaxType as hiddenTaxType, " +
                "'' as showTaxKey, p.TaxKey as hiddenTaxKey," +
                "p.CurrUnit, p.BookingAmount, p.TaxAmount, " +
                "'' as showPosState, p.PosState AS HiddenPosState, " +
                " ps.AccountID AS HiddenSplitAccount, ps.BookingAmount AS HiddenSplitBookingAmount, " +
                " ps.TaxAmount AS HiddenSplitTaxAmount, ps.TaxKey AS HiddenSplitTaxKey, " +
                " i3.AccountNumber AS HiddenSplitAccountNumber, " +
                " p.BookingSplitNet AS HiddenBookingSplitNet ";
            // Each typed join also tests the account type, so at most one of the three matches per
            // side; the split join can return several rows per position.
            sTables = "tdBookingSessionPos p " +
                "LEFT JOIN tdImpersonalAccounts i1 on p.DebitAccountType=1 AND p.DebitAccount=i1.AccountID " +
                "LEFT JOIN tdCustomers c1 on p.DebitAccountType=2 AND p.DebitAccount=c1.CustomerID " +
                "LEFT JOIN tdSuppliers s1 on p.DebitAccountType=3 AND p.DebitAccount=s1.SupplierID " +
                "LEFT JOIN tdImpersonalAccounts i2 on p.CreditAccountType=1 AND p.CreditAccount=i2.AccountID " +
                "LEFT JOIN tdCustomers c2 on p.CreditAccountType=2 AND p.CreditAccount=c2.CustomerID " +
                "LEFT JOIN tdSuppliers s2 on p.CreditAccountType=3 AND p.CreditAccount=s2.SupplierID " +
                "LEFT JOIN tdBookingSessionPosSplit ps ON p.PosID=ps.SessionPosID " +
                "LEFT JOIN tdImpersonalAccounts i3 ON ps.AccountID=i3.AccountID";
            sFields += sAttrFields;
            sTables += sAttrTable;
            // Ordering by position ID within a date keeps all rows of one position adjacent, which
            // the blanking in the loop depends on.
            sOrder = "p.BookingDate, p.PosID";

            nPageSize = Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting);
            cRecordset = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, nPageSize, sFields, sTables, msGetClause(oClientInfo, sParams), string.Empty, sOrder);

           //Texte übersetzen + Hiddenwerte verwenden
           int lRecordState = 0;
           // Index 0 is empty, and indices 1 and 2 are selected by the tax type and position state
           // values below; both arrays are translated once before the loop.
           string[] saTaxTypes = new string[] { "", "USt.", "VSt." };
           string[] saPosStates = new string[] { "", "OK", "!" };
           Dictionary.gbTranslateArray(oClientInfo, ref saTaxTypes);
           Dictionary.gbTranslateArray(oClientInfo, ref saPosStates);

            while (!cRecordset.EOF)
            {
                //Wenn Id der BookingSessionPos wie vorher, dann Buchungsdatum, Belegnr, Belegdatum und Buchungstext unterdrücken im Report
                if (lRecordState == cRecordset["EntityBookingSessionPos"].lValue)
                {
                    cRecordset["BookingDate"].Value = "";
                    cRecordset["DocumentNumber"].Value = "";
                    cRecordset["DocumentDate"].Value = "";
                    cRecordset["EntityBookingSessionPos"].Value = 0;
                    cRecordset["BookingText"].Value = "";
                }
                else
                    lRecordState = cRecordset["EntityBookingSessionPos"].lValue;

                //Split auf Netto-, Brutto- und SteuerBetrag
                if (cRecordset["HiddenSplitAccount"].lValue != 0)
                {
                    // With the flag set, the shown amount is the split amount plus split tax, e.g.
                    // 100 + 19 = 119; otherwise only 100.
                    if (cRecordset["HiddenBookingSplitNet"].bValue) //Wenn Brutto
                        cRecordset["BookingAmount"].Value = cRecordset["HiddenSplitBookingAmount"].cValue + cRecordset["HiddenSplitTaxAmount"].cValue;
                    else
                        cRecordset["BookingAmount"].Value = cRecordset["HiddenSplitBookingAmount"].cValue;
                    cRecordset["TaxAmount"].Value = cRecordset["HiddenSplitTaxAmount"].cValue;
                    cRecordset["hiddenTaxKey"].Value = cRecordset["HiddenSplitTaxKey"].cValue;

                    // The split account fills whichever side has no account: the debit side when
                    // the debit account is 0, otherwise the credit side, with its impersonal
                    // account number from i3.
                    if (cRecordset["Entity_HiddenAccEntity"].lValue == 0)
                    {
                        cRecordset["Entity_HiddenAccEntity"].Value = cRecordset["HiddenSplitAccount"].lValue;
                        cRecordset["AccNumber"].Value = cRecordset["HiddenSplitAccountNumber"].sValue;
                    }
                    else
                    {
                        cRecordset["Entity_HiddenContraEntity"].Value = cRecordset["HiddenSplitAccount"].lValue;
                        cRecordset["ContraNumber"].Value = cRecordset["HiddenSplitAccountNumber"].sValue;
                    }
                }

                // Tax types 1 and 2 show a translated label, other non-zero values show the raw
                // number, and 0 leaves the column empty.
                if (cRecordset["hiddenTaxType"].lValue > 0 && cRecordset["hiddenTaxType"].lValue < 3)// wenn 1 oder 2
                    cRecordset["showTaxType"].Value = saTaxTypes[cRecordset["hiddenTaxType"].lValue];
                else if (cRecordset["hiddenTaxType"].lValue != 0)
                    cRecordset["showTaxType"].Value = cRecordset["hiddenTaxType"].lValue;
                // The tax key is shown only when it is positive.
                if (cRecordset["hiddenTaxKey"].lValue > 0)
                    cRecordset["showTaxKey"].Value = cRecordset["hiddenTaxKey"].lValue;

                // State 0 shows the empty entry, 1 shows the OK label, and every other value shows
                // the warning label.
                switch (cRecordset["HiddenPosState"].lValue)
                {
                    case 0:
                        cRecordset["showPosState"].Value = saPosStates[0];
                        break;
                    case 1:
                        cRecordset["showPosState"].Value = saPosStates[1];
                        break;
                    default:
                        cRecordset["showPosState"].Value = saPosStates[2];
                        break;
                }

                cRecordset.MoveNext();
            }
            // The loop leaves the cursor past the last row, so it is rewound before the recordset
            // is returned.
            cRecordset.MoveFirst();
            return cRecordset;
        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            Sys.Data.FastRecordset oFastRs;
            clsRptFooter oFooter;

            // Only the position table is read, without the split join, so each position counts
            // once in the per-currency sums.
            oFastRs = DataMethods.gfrsGetFastRecordset(oClientInfo, "CurrUnit, SUM(BookingAmount), SUM(TaxAmount)",
                "tdBookingSessionPos p", msGetClause(oClientInfo, sParams), "CurrUnit");

            // A footer is returned only when the session's positions use exactly one currency;
            // with several currencies or no positions there is none.
            if (oFastRs.RecordCount == 1)
            {
                oFooter = new clsRptFooter();
                // Eight items fill Datum through Schlüssel, with the label placed under
                // Buchungstext; the currency then sits under Wkz and the two sums under Betrag and
                // Steuer.
                oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summen"), wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight);

                string sCurr = oFastRs[0].sValue;
                oFooter.gAddItem(sCurr, wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, oFastRs[1].cValue, sCurr), wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, oFastRs[2].cValue, sCurr), wfEnumAligns.wfEnumAlignsRight);
                // A blank under Status completes the twelve general columns; the loop after it
                // adds one blank per attribute column, so the footer is as wide as the header.
                oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight);

                //Attributspalten formatieren
                for (int n = 1; n <= mlAttributeColumns; n++)
                    oFooter.gAddItem(string.Empty, wfEnumAligns.wfEnumAlignsRight);

                return oFooter;
            }
            else
                return null;
        }

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lPageSize;
            int lCounter;

            lPageSize = Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting);
            // Uses the same split join as the body, so the count matches the number of body rows.
            string sTables = "tdBookingSessionPos p LEFT JOIN tdBookingSessionPosSplit ps ON p.PosID=ps.SessionPosID";

            lCounter = DataMethods.glGetDBCount(oClientInfo, sTables, msGetClause(oClientInfo, sParams), "*");
            // Ceiling division, e.g. 61 rows with page size 30 give 60/30 + 1 = 3 pages.
            if (lCounter > 0)
                return (lCounter - 1) / lPageSize + 1;
            else
                return 0;
        }

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = "";

            int lSessionID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtSessionID", ""));
            // The condition 1=2 matches no row, so body, footer and page count are all empty
            // without a session.
            if (lSessionID == 0) 
                return "1=2";
            else
            {
                sClause = DataTools.gsClauseAnd(sClause, "p.SessionID=" + lSessionID.ToString());
                string sAttributeClause = XmlFunctions.gsGetXMLText(sParams, "AttributeClause", "");
                if (!string.IsNullOrEmpty(sAttributeClause))
                {
                    // The attribute clause names the table directly, so it is rewritten to the
                    // alias p used by every query here.
                    sAttributeClause = sAttributeClause.Replace("tdBookingSessionPos.PosID", "p.PosID");
                    sClause = DataTools.gsClauseAnd(sClause, sAttributeClause);
                }
                return sClause;
            }
        }
    }
}
