/*
 * Lists booking session positions by processing time as a paged report, filtered by user,
 * processing date range and division. Splits are LEFT JOINed, so a position with several splits
 * yields one row per split; a pass over the page blanks repeated position columns and moves each
 * split's account and amount into the visible columns. txtUserName controls both the header and
 * the field list: with a user given, the user column is left out of both. The page count uses a
 * reduced join with the same clause.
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
    public class BookingLog : IRptInterface
    {

        /// <summary>
        /// Appends the user's description to the translated title only when txtUserName is not
        /// empty.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sRC;
            string sUserName = XmlFunctions.gsGetXMLText(sParams, "txtUserName", "");

            sRC = Dictionary.gsTranslate(oClientInfo, "Verarbeitungsprotokoll");
            if (sUserName.bIsNotNullOrEmpty())
                sRC += " " + User.gsGetUserDesc(oClientInfo, sUserName);

            return sRC;
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString) { return ""; }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oRptHeader;
            string sUserName = XmlFunctions.gsGetXMLText(sParams, "txtUserName", "");

            oRptHeader = new clsRptHeader();
            oRptHeader.gAddItem("130", "Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumHeaderOptions.wfHeaderSortByContext);
            // The editor column exists only without a user filter, in step with the du.UserName
            // field added in grsGetRptBody, so the header and fields stay aligned.
            if (sUserName.bIsNullOrEmpty())
                oRptHeader.gAddItem("130", "Bearbeiter", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("210", "Sitzung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("60", "Belegnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("*", "Buchungstext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("60", "Soll", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("60", "Haben", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oRptHeader.gAddItem("30", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "", 0);
            oRptHeader.gAddItem("60", "Betrag", PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "", (int)PublicEnums.wfEnumHeaderOptions.wfHeaderRightAlignContent);
            oRptHeader.gAddItem("60", "Steuer", PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "", (int)PublicEnums.wfEnumHeaderOptions.wfHeaderRightAlignContent);
            oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");
            return oRptHeader;
        }

        /// <summary>
        /// Fetches one page of positions with their splits and rewrites display columns in place,
        /// then rewinds.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset rsBody;
            int lPageSize;
            string sClause, sOrderClause, sTables, sFields;
            string sUserName;
            sUserName = XmlFunctions.gsGetXMLText(sParams, "txtUserName", "");

            sFields = "p.ProcessTimestamp, ";
            // Same condition as the header, so the user name column is selected only when the
            // header has a column for it.
            if (sUserName.bIsNullOrEmpty()) sFields += "du.UserName, ";
            // The Hidden-prefixed split columns feed the split handling in the loop below.
            sFields +=
                    " bs.SessionDesc, p.DocumentNumber, p.PosID AS EntityBookingSessionPos," +
                    "p.BookingText, p.DebitAccount AS Entity_HiddenAccEntity," +
                    "CASE p.DebitAccountType " +
                    " WHEN 1 THEN i1.AccountNumber " +
                    " WHEN 2 THEN c1.CustomerNumber" +
                    " WHEN 3 THEN s1.SupplierNumber END AS AccNumber " +
                    ", CASE p.DebitAccountType " +
                    " WHEN 1 THEN 'ImpersonalAccounts' " +
                    " WHEN 2 THEN 'Customers' " +
                    " WHEN 3 THEN 'Suppliers' END AS HiddenAccEntity " +

                    ", p.CreditAccount AS Entity_HiddenContraEntity," +
                    "CASE p.CreditAccountType " +
                    " WHEN 1 THEN i2.AccountNumber " +
                    " WHEN 2 THEN c2.CustomerNumber" +
                    " WHEN 3 THEN s2.SupplierNumber END AS ContraNumber " +
                    ", CASE p.CreditAccountType " +
                    " WHEN 1 THEN 'ImpersonalAccounts' " +
                    " WHEN 2 THEN 'Customers' " +
                    " WHEN 3 THEN 'Suppliers' END AS HiddenContraEntity " +

                    ", p.CurrUnit, p.BookingAmount, p.TaxAmount, " +
// Werte von Splits
" ps.AccountID AS HiddenSplitAccount, ps.BookingAmount AS HiddenSplitBookingAmount, " +
" ps.TaxAmount AS HiddenSplitTaxAmount, ps.TaxKey AS HiddenSplitTaxKey, " +
" i3.AccountNumber AS HiddenSplitAccountNumber, " +
" p.BookingSplitNet AS HiddenBookingSplitNet ";

            // i3 looks up the split account's number; the split join repeats a position once for
            // each of its splits.
            sTables =    "tdBookingSessionPos p" +
                         " LEFT JOIN tdBookingSessions bs on p.SessionID=bs.SessionID" +
                         " LEFT JOIN tsDatabaseUsers du on p.ProcessUser=du.UserInitials" +
                         " LEFT JOIN tdImpersonalAccounts i1 on p.DebitAccountType=1 AND p.DebitAccount=i1.AccountID" +
                         " LEFT JOIN tdCustomers c1 on p.DebitAccountType=2 AND p.DebitAccount=c1.CustomerID" +
                         " LEFT JOIN tdSuppliers s1 on p.DebitAccountType=3 AND p.DebitAccount=s1.SupplierID" +
                         " LEFT JOIN tdImpersonalAccounts i2 on p.CreditAccountType=1 AND p.CreditAccount=i2.AccountID" +
                         " LEFT JOIN tdCustomers c2 on p.CreditAccountType=2 AND p.CreditAccount=c2.CustomerID" +
                         " LEFT JOIN tdSuppliers s2 on p.CreditAccountType=3 AND p.CreditAccount=s2.SupplierID" +
// Werte von Splits
" LEFT JOIN tdBookingSessionPosSplit ps ON p.PosID=ps.SessionPosID " +
" LEFT JOIN tdImpersonalAccounts i3 ON ps.AccountID=i3.AccountID ";

            // Rows are ordered by processing time; repeats are detected only against the row
            // before.
            sOrderClause = "p.ProcessTimeStamp";

            sClause = msGetClause(oClientInfo, sParams);

            lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            rsBody = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, string.Empty, sOrderClause);

            int nActPosition = 0;
            string[] asTaxID = new[] { "", "USt.", "VSt." };
            string[] asBookingType = new[] { "", "OK", "!" };
            Dictionary.gbTranslateArray(oClientInfo, ref asTaxID);
            Dictionary.gbTranslateArray(oClientInfo, ref asBookingType);

            while (!rsBody.EOF)
            {
                // A row repeating the previous position ID has its timestamp, document, session,
                // ID and text blanked, so only the first row of that position shows them.
                if (nActPosition == rsBody["EntityBookingSessionPos"].lValue)
                {
                    rsBody["ProcessTimestamp"].Value = "";
                    rsBody["DocumentNumber"].Value = "";
                    rsBody["SessionDesc"].Value = "";
                    rsBody["EntityBookingSessionPos"].Value = 0;
                    rsBody["BookingText"].Value = "";
                }
                else
                    nActPosition = rsBody["EntityBookingSessionPos"].lValue;

// Split-Informationen einarbeiten
                if (rsBody["HiddenSplitAccount"].lValue != 0)
                {
                    // For a split, the shown amount is the split amount plus the split tax when
                    // the position is marked BookingSplitNet, otherwise the split amount alone;
                    // for example, 100 and 19 give 119 or 100.
                    if (rsBody["HiddenBookingSplitNet"].bValue)
                        rsBody["BookingAmount"].Value = (rsBody["HiddenSplitBookingAmount"].cValue + rsBody["HiddenSplitTaxAmount"].cValue);
                    else
                        rsBody["BookingAmount"].Value = rsBody["HiddenSplitBookingAmount"].cValue; 
                    // If the debit account is 0, the split account fills the debit side; in every
                    // other case it replaces the credit side.
                    if (rsBody["Entity_HiddenAccEntity"].lValue == 0)
                    {
                        rsBody["Entity_HiddenAccEntity"].Value = rsBody["HiddenSplitAccount"].lValue;
                        rsBody["AccNumber"].Value = rsBody["HiddenSplitAccountNumber"].sValue;
                    }
                    else
                    {
                        rsBody["Entity_HiddenContraEntity"].Value = rsBody["HiddenSplitAccount"].lValue;
                        rsBody["ContraNumber"].Value = rsBody["HiddenSplitAccountNumber"].sValue;
                    }
                }

                rsBody.MoveNext();
            }
            rsBody.MoveFirst();

            return rsBody;
        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // no footer
            return null;
        }

        /// <summary>
        /// Counts positions joined only to their splits, since the clause refers only to p columns;
        /// keeping the split join makes the count follow the one-row-per-split shape of the body.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            string sTables = "tdBookingSessionPos p " +
                               " LEFT JOIN tdBookingSessionPosSplit ps ON p.PosID=ps.SessionPosID";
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
        /// Starts empty and ANDs in each filter, so with no user, no dates and all divisions
        /// selected it returns an empty clause.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sRC;
            string sDateFrom, sDateTo;
            string sUserName;
            sUserName = XmlFunctions.gsGetXMLText(sParams, "txtUserName", "");
            sRC = "";
            if (sUserName.bIsNotNullOrEmpty())
                sRC = DataTools.gsClauseAnd(sRC, "p.ProcessUser=" + DataTools.gsStr2Sql(sUserName));
            sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
            sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
            if (DataTypeFunctions.IsDate(sDateFrom))
                sRC = DataTools.gsClauseAnd(sRC, "p.ProcessTimestamp>=" + DataTools.gsDate2Sql(sDateFrom));
            if (DataTypeFunctions.IsDate(sDateTo))
            {
                // Adds one day and compares with a strict < so timestamps on the end day are
                // included; for example, an end date of 31 March becomes < 1 April 00:00.
                DateTime sDate = DataTypeFunctions.gdtCDate(sDateTo).AddDays(1.0);
                sRC = DataTools.gsClauseAnd(sRC, "p.ProcessTimestamp<" + DataTools.gsDate2Sql(sDate));
            }
            // An empty chkAllDivisions value limits the rows to the client's current division.
            if (Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "")))
                sRC = DataTools.gsClauseAnd(sRC, "p.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);

            return sRC;
        }

    }
}
