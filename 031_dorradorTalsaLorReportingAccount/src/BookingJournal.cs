/*
 * Builds a paged booking journal report from the XML parameter string: a caption, a column header,
 * body rows and a page count. goGetRptHeader fills the shared sAttrFields and sAttrTable fields
 * with attribute columns, and grsGetRptBody appends them to its query. If the header has not been
 * built on the same instance first, the body has no attribute columns. msGetClause and msTables
 * give the same filter and joins to both the body query and the page count. A pass over the
 * fetched page blanks repeated columns for consecutive rows of one session position and turns tax
 * codes into display text.
 */
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Accounting
{
    public class BookingJournal : IRptInterface
    {
        /// <summary>
        /// Extra SELECT fields for attribute columns, filled through the ref argument in
        /// goGetRptHeader and appended to the body fields; empty until the header has been built.
        /// </summary>
        private string sAttrFields = string.Empty;
        /// <summary>
        /// Join text that goes with sAttrFields, filled and used the same way.
        /// </summary>
        private string sAttrTable = string.Empty;
        /// <summary>
        /// Holds the number of columns that the attribute step added, found as the header count
        /// after it minus the count before it.
        /// </summary>
        private int mlAttributeColumns = 0;

        /// <summary>
        /// Builds the caption as HTML lines joined by &lt;BR&gt;: the journal, an optional session,
        /// the date range and the division scope.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sRC;
            int vntJournalID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtJournalID", ""));
            string sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
            string sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
            // A journal ID of 0 selects the caption for all journals, matching msGetClause, which
            // then adds no JournalID filter.
            if (vntJournalID == 0)
                sRC = (Dictionary.gsTranslate(oClientInfo, "Buchungsjournal übergreifend über alle Journale"));
            else
                sRC = (Dictionary.gsTranslate(oClientInfo, "Buchungsjournal") + (" " + Entities.gsGetEntityDesc(oClientInfo, "BookingJournals", vntJournalID, wfEnumEntityDescType.wfEntityDescTypeAuto)));
            // The session line is added only for a nonzero session ID, the same condition under
            // which msGetClause filters on sp.SessionID.
            int vntBookingSession = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtBookingSession", ""));
            if (vntBookingSession != 0)
            {
                sRC += "<BR>";
                sRC += (Dictionary.gsTranslate(oClientInfo, "Buchungssitzung") + (" " + Entities.gsGetEntityDesc(oClientInfo, "BookingSessions", vntBookingSession, wfEnumEntityDescType.wfEntityDescTypeRecordIndexDesc)));
            }
            // Each date bound is added only when it parses as a date, so with only an end date the
            // line reads as a leading space, "bis" and the date.
            sRC += "<BR>";
            if (DataTypeFunctions.gbDate(sDateFrom))
                sRC += Dictionary.gsTranslate(oClientInfo, "von") + (" " + sDateFrom);
            if (DataTypeFunctions.gbDate(sDateTo))
                sRC += (" " + Dictionary.gsTranslate(oClientInfo, "bis") + (" " + sDateTo));
            // An empty chkAllDivisions value limits the report to the client's current division,
            // matching the j.DivisionNr filter in msGetClause.
            if (Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "")))
                sRC = (sRC + "<BR>" + Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + (" " + Entities.gsGetEntityDesc(oClientInfo, "Divisions", oClientInfo.oClientProperties.lDivisionNr, wfEnumEntityDescType.wfEntityDescTypeRecordIndexDesc)));
            else
                sRC += "<BR>" + Dictionary.gsTranslate(oClientInfo, "Alle Betriebsstätten");
            return sRC;
        }

        /// <summary>
        /// Returns an empty string for every info string kind.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString) { return ""; }

        /// <summary>
        /// Defines 17 fixed columns, then appends the attribute columns and translates the
        /// descriptions.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oRptHeader = new clsRptHeader();
            oRptHeader.gAddItem("50", "Buch.Nr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumHeaderOptions.wfHeaderIsEntityID);
            oRptHeader.gAddItem("70", "Buch.Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("60", "Belegnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("70", "Belegdatum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("*", "Buchungstext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("80", "Konto", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("150", "Konto Bezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumHeaderOptions.wfHeaderIsEntityID);
            oRptHeader.gAddItem("80", "Gegenkonto", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("150", "Gegenkonto Bezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumHeaderOptions.wfHeaderIsEntityID);
            oRptHeader.gAddItem("60", "Steuer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("60", "Schlüssel", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("30", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "", 0);
            oRptHeader.gAddItem("60", "Soll", PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "", (int)PublicEnums.wfEnumHeaderOptions.wfHeaderRightAlignContent);
            oRptHeader.gAddItem("60", "Haben", PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "", (int)PublicEnums.wfEnumHeaderOptions.wfHeaderRightAlignContent);
            oRptHeader.gAddItem("60", "Vortrag", PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "", (int)PublicEnums.wfEnumHeaderOptions.wfHeaderRightAlignContent);
            oRptHeader.gAddItem("120", "Gebucht von", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumHeaderOptions.wfHeaderIsEntityID);
            oRptHeader.gAddItem("120", "Verarbeitungsdatum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512 + (int)PublicEnums.wfEnumHeaderOptions.wfHeaderSortByContext);

            // Counts the columns before and after the attribute step so the difference is the
            // number added; for example, 17 before and 20 after gives 3.
            mlAttributeColumns = oRptHeader.gcolGetItems().Count();
            // Also writes sAttrFields and sAttrTable, keyed on j.SessionPosID, which grsGetRptBody
            // reads later.
            ReportingTools.gAddAttributeColumns(oClientInfo, 8500, oRptHeader, true, "j.SessionPosID", ref sAttrFields, ref sAttrTable);
            mlAttributeColumns = oRptHeader.gcolGetItems().Count() - mlAttributeColumns;

            // Runs after the attribute step so that the appended columns are translated as well.
            oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");

            return oRptHeader;
        }

        /// <summary>
        /// Fetches one page of journal rows and rewrites display columns in place before returning
        /// the recordset, rewound to its first row.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset rsBody;
            int lPageSize;
            string sClause, sOrderClause, sTables, sFields;
            // Each CASE picks the number or description by account type: 1 is an impersonal
            // account, 2 a customer and 3 a supplier; any other type yields NULL. The showTaxType
            // and showTaxKey columns start as empty strings and are filled in the loop below.
            sFields = "j.SessionPosID, j.BookingDate, j.DocumentNumber, j.DocumentDate, j.SessionPosID AS EntityBookingSessionPos," +
        "j.BookingText, j.AccountID AS Entity_HiddenAccEntity," +
        "CASE j.AccountType " +
        " WHEN 1 THEN i1.AccountNumber " +
        " WHEN 2 THEN c1.CustomerNumber" +
        " WHEN 3 THEN s1.SupplierNumber END AS AccNumber,"+
        "CASE j.AccountType "+
        " WHEN 1 THEN 'ImpersonalAccounts' "+
        " WHEN 2 THEN 'Customers' "+
        " WHEN 3 THEN 'Suppliers' END AS HiddenAccEntity,"+

        "CASE j.AccountType " +
        " WHEN 1 THEN i1.AccountDesc " +
        " WHEN 2 THEN ac1.Matchcode" +
        " WHEN 3 THEN as1.Matchcode END AS AccDesc," +

        "j.ContraAccountID AS Entity_HiddenContraEntity," +
        "CASE j.ContraAccountType " +
        " WHEN 1 THEN i2.AccountNumber " +
        " WHEN 2 THEN c2.CustomerNumber" +
        " WHEN 3 THEN s2.SupplierNumber END AS ContraNumber," +
        "CASE j.ContraAccountType " +
        " WHEN 1 THEN 'ImpersonalAccounts' " +
        " WHEN 2 THEN 'Customers' " +
        " WHEN 3 THEN 'Suppliers' END AS HiddenContraEntity," +

        "CASE j.ContraAccountType " +
        " WHEN 1 THEN i2.AccountDesc " +
        " WHEN 2 THEN ac2.Matchcode" +
        " WHEN 3 THEN as2.Matchcode END AS ContraAccDesc," +

        "'' as showTaxType, j.TaxType as hiddenTaxType,'' as showTaxKey, j.TaxKey as hiddenTaxKey," +
        "j.CurrUnit, j.DebitAmount, j.CreditAmount, j.BalanceCarry";
            // User name and processing timestamp come from LEFT JOINs in msTables, so they are
            // NULL when no session position or user matches.
            sFields += " ,du.UserName, sp.ProcessTimestamp";

            sTables = msTables(oClientInfo, sParams);
            // Attribute fields and joins set by goGetRptHeader; these are empty if the header was
            // not built first.
            sFields += sAttrFields;
            sTables += sAttrTable;
            // Rows are sorted by booking date and then position ID; the loop below compares each
            // row only with the row before it.
            sOrderClause = "j.BookingDate, j.PosID";

            sClause = msGetClause(oClientInfo, sParams);

            lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            rsBody = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, string.Empty, sOrderClause);

            // nActPosition holds the session position ID of the last row that started a run, and
            // oldBookingText holds the last booking text kept visible.
            int nActPosition = 0;
            string s = Dictionary.gsTranslate(oClientInfo, "Split");
            string[] asTaxID = new[] { "", "USt.", "VSt." };
            string oldBookingText = "";

            while (!rsBody.EOF)
            {
                // A row with the same session position as the current run has its identifying
                // columns, user and timestamp blanked, so only the first row of the run shows
                // them. nActPosition is not reset here, so a third matching row is blanked too.
                if (nActPosition == rsBody["EntityBookingSessionPos"].lValue)
                {
                    rsBody["SessionPosID"].Value = null;
                    rsBody["BookingDate"].Value = "";
                    rsBody["DocumentNumber"].Value = "";
                    rsBody["DocumentDate"].Value = "";
                    rsBody["EntityBookingSessionPos"].Value = 0;
                    // Within a run, the booking text is blanked only when it repeats; a different
                    // text stays visible and becomes the new comparison value.
                    if (oldBookingText == rsBody["BookingText"].sValue)
                    {
                        rsBody["BookingText"].Value = "";
                    }
                    else { oldBookingText = rsBody["BookingText"].sValue; }
                    rsBody["ProcessTimestamp"].Value = "";
                    rsBody["UserName"].Value = "";
                }
                else
                {
                    // A new position starts a run: its ID and text become the comparison values
                    // for the following rows.
                    nActPosition = rsBody["EntityBookingSessionPos"].lValue;
                    oldBookingText = rsBody["BookingText"].sValue;
                }

                // Tax type 1 shows "USt." and 2 shows "VSt."; any other nonzero type shows its
                // number, and 0 leaves the cell empty.
                if (rsBody["hiddenTaxType"].lValue > 0 && rsBody["hiddenTaxType"].lValue < 3)
                    rsBody["showTaxType"].Value = asTaxID[rsBody["hiddenTaxType"].lValue];
                else if (rsBody["hiddenTaxType"].lValue != 0)
                    rsBody["showTaxType"].Value = rsBody["hiddenTaxType"].lValue;

                // A tax key of -1 shows the translated "Split", other nonzero keys show the
                // number, and 0 leaves the cell empty.
                if (rsBody["hiddenTaxKey"].lValue == -1)
                    rsBody["showTaxKey"].Value = s;
                else if (rsBody["hiddenTaxKey"].lValue != 0)
                    rsBody["showTaxKey"].Value = rsBody["hiddenTaxKey"].lValue;

                rsBody.MoveNext();
            }
            // Rewinds after the in-place pass so the caller reads from the first row.
            rsBody.MoveFirst();

            return rsBody;
        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // no footer
            return null;
        }

        /// <summary>
        /// Counts matching rows with the same tables and clause as the body and rounds up to whole
        /// pages. For example, 101 rows with a page size of 50 gives 100 / 50 + 1 = 3, and 0 rows
        /// gives 0 pages. The attribute join is not part of this count.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            string sTables = msTables(oClientInfo, sParams);
            string sClause = msGetClause(oClientInfo, sParams);
            int lCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause);

            if (lCount > 0) return (lCount - 1) / lPageSize + 1;
            else return 0;
        }

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            // no group footer
            return null;
        }

        /// <summary>
        /// Starts by keeping rows where at least one of the two account IDs is not -1, then ANDs in
        /// optional filters; both date bounds are inclusive on BookingDate.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sRC;
            string sDateFrom, sDateTo;
            sRC = "(j.AccountID<>-1 OR j.ContraAccountID<>-1)";
            int vntJournalID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtJournalID", ""));
            sRC = DataTools.gsClauseAnd(sRC, "j.JournalID=" + vntJournalID, vntJournalID != 0);
            sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
            sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
            if (DataTypeFunctions.IsDate(sDateFrom))
                sRC = DataTools.gsClauseAnd(sRC, "j.BookingDate>=" + DataTools.gsDate2Sql(sDateFrom));
            if (DataTypeFunctions.IsDate(sDateTo))
                sRC = DataTools.gsClauseAnd(sRC, "j.BookingDate<=" + DataTools.gsDate2Sql(sDateTo));
            if (Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "")))
                sRC = DataTools.gsClauseAnd(sRC, "j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);

            // The session filter refers to alias sp, so this clause works only with the join list
            // from msTables.
            int vntBookingSession = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtBookingSession", ""));
            if (vntBookingSession != 0)
            {
                sRC = DataTools.gsClauseAnd(sRC, "sp.SessionID=" + vntBookingSession);
            }

            // Zuordnungsbedingung von außen übernehmen
            string sAttrClause = XmlFunctions.gsGetXMLText(sParams, "AttributeClause", "");
            // An outside attribute condition written against tdBookingSessionPos.PosID is
            // rewritten to j.SessionPosID so that it applies to the journal alias.
            if (!string.IsNullOrEmpty(sAttrClause))
            {
                sAttrClause = sAttrClause.Replace("tdBookingSessionPos.PosID", "j.SessionPosID");

                sRC = DataTools.gsClauseAnd(sRC, sAttrClause);
            }

            return sRC;
        }

        /// <summary>
        /// Each account side is joined three times, and the type test in each ON clause means only
        /// the table for that type can match. Customers and suppliers are inner-joined to their
        /// addresses inside the LEFT JOIN, so Matchcode supplies their description.
        /// </summary>
        private string msTables(ClientInfo oClientInfo, string sParams)
        {
            // Zusatzinformationen aus Kreditoren/Debitoren/Adressen
            return "tdBookingJournalPos j" +
                    @" LEFT JOIN tdImpersonalAccounts i1 on j.AccountType=1 AND j.AccountID=i1.AccountID
                       LEFT JOIN tdCustomers c1 INNER JOIN tdAddresses ac1 ON c1.AddressID=ac1.AddressID on j.AccountType=2 AND j.AccountID=c1.CustomerID
                       LEFT JOIN tdSuppliers s1 INNER JOIN tdAddresses as1 ON s1.AddressID=as1.AddressID on j.AccountType=3 AND j.AccountID=s1.SupplierID
                       LEFT JOIN tdImpersonalAccounts i2 on j.ContraAccountType=1 AND j.ContraAccountID=i2.AccountID
                       LEFT JOIN tdCustomers c2 INNER JOIN tdAddresses ac2 ON c2.AddressID=ac2.AddressID on j.ContraAccountType=2 AND j.ContraAccountID=c2.CustomerID
                       LEFT JOIN tdSuppliers s2 INNER JOIN tdAddresses as2 ON s2.AddressID=as2.AddressID on j.ContraAccountType=3 AND j.ContraAccountID=s2.SupplierID
                       LEFT JOIN tdBookingSessionPos sp ON j.SessionPosID=sp.PosID
                       LEFT JOIN tsDatabaseUsers du ON sp.ProcessUser=du.UserInitials";
        }

    }
}
