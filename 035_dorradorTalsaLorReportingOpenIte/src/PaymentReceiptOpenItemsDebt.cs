/*
 * Builds a paged report of the payments received against one customer's open debit items, through
 * the methods of the reporting interface. glGetRptPageCount has to run first: it reads the
 * customer and the payment-date range from the XML parameters into fields and sets the page size,
 * and the body, footers and info strings rely on both. msGetTables and msGetClause give the count,
 * the body rows and the grand total the same join and filter, so all three cover the same rows.
 * Each row carries its booking position ID as the group value. The group footer looks up that
 * position's currency and stores it in a field, which the grand-total footer then reuses.
 */
using System;
using dorrador.Sys;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using wfEnumAligns = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns;
using wfEnumRptInfoStrings = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings;
using wfEnumDataSources = dorrador.Sys.Data.PublicEnums.wfEnumDataSources;
using wfEnumPageSize = dorrador.Sys.Main.PublicEnums.wfEnumPageSize;

namespace dorrador.TalsaLor.Reporting.OpenItems
{
    public class PaymentReceiptOpenItemsDebt : wfIRptInterface.IRptInterface
    {

        /// <summary>
        /// Payment-date bounds. Each is overwritten only when its parameter holds a valid date;
        /// otherwise it keeps its previous value, which starts as the DateTime default.
        /// </summary>
        private System.DateTime mdtPaymentDateFrom;
        private System.DateTime mdtPaymentDateTo;
        /// <summary>
        /// Customer ID taken as entered. It is empty when the parameter is missing, and
        /// gsGetRptInfoString uses that to choose its no-content message.
        /// </summary>
        private string msCustomerID;
        /// <summary>
        /// Currency written by goGetRptGroupFooter and read later by goGetRptFooter.
        /// </summary>
        private string msCurrUnitInternal;
        /// <summary>
        /// Set in glGetRptPageCount. It stays zero until that method runs, and grsGetRptBody pages
        /// with it.
        /// </summary>
        private int mlPageSize;

        /// <summary>
        /// Builds the caption from the customer's Matchcode, which is reached by joining the
        /// customer to its address row.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {

            string gsGetRptCaptionRet = default;

            string sCaption;
            string sTab1 = "Matchcode";
            string sTab2 = "tdAddresses INNER JOIN tdCustomers ON tdAddresses.AddressID=tdCustomers.AddressID";
            string sClause = "tdCustomers.CustomerID=" + DataTools.gsStr2Sql(msCustomerID);
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, sTab1, sTab2, sClause, "", "", wfEnumDataSources.wfDataSourceClient);
            sCaption = Dictionary.gsTranslate(oClientInfo, "Zahlungseingänge zu offenen Posten");
            // The customer suffix is added only when the lookup finds a row. Either way the
            // caption ends with a line break.
            if (!rs.EOF)
                sCaption += " für Kunde " + rs[0].sValue;
            sCaption += "<br>";
            gsGetRptCaptionRet = sCaption;
            return gsGetRptCaptionRet;

        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
        {

            string gsGetRptInfoStringRet = default;

            string sInfo = string.Empty;
            if (nInfoString == wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                string sInfo2;
                // RptGroupValue is the PosID from the body's RptGroupPosition column. It goes
                // through glCInt, so only an integer is placed into the SQL condition.
                string sRptGroupValue = XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", string.Empty);
                sInfo2 = Dictionary.gsTranslate(oClientInfo, "Zahlungseingang vom");
                sInfo2 = sInfo2 + " " + DataMethods.gsGetDBValue(oClientInfo, "BookingDate", "tdBookingSessionPos", "PosID=" + (DataTypeFunctions.glCInt(sRptGroupValue) + ""), "", wfEnumDataSources.wfDataSourceClient);
                sInfo = sInfo2;
            }
            if (nInfoString == wfEnumRptInfoStrings.wfRptInfoNoContent)
            {
                // Reads msCustomerID, which GetUserInput filled during the page count.
                if (msCustomerID == string.Empty)
                    sInfo = Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen Kunden an");
                else
                    sInfo = Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden");
            }
            gsGetRptInfoStringRet = sInfo;
            return gsGetRptInfoStringRet;

        }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {

            clsRptHeader goGetRptHeaderRet = default;


            // The six columns line up in order with the body fields that are not aliased as
            // RptGroupPosition or Entity*.
            clsRptHeader oHeader = new clsRptHeader();
            oHeader.gAddItem("100", "OP-Nr.", wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("100", "OP-Datum", wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("100", "Fälligkeit", wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("100", "Konto", wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oHeader.gAddItem("30", "Wkz.", wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("50", "Zahlung", wfEnumAligns.wfEnumAlignsRight, "");
            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");
            goGetRptHeaderRet = oHeader;
            return goGetRptHeaderRet;

        }

        /// <summary>
        /// Returns one page of rows, newest booking first, using the shared join and filter.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {

            Recordset grsGetRptBodyRet = default;


            Recordset oRst;
            string sFields;
            string sTables;
            string sClause;
            string sSort;
            string sPageSize = Convert.ToString(Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting));

            sFields = "tdBookingSessionPos.PosID AS RptGroupPosition, tdOpenItemsDebtMain.OpenItemID AS EntityOpenItemsDebt,  tdOpenItemsDebtMain.OpenItemNr, tdOpenItemsDebtMain.InitialDate, tdOpenItemsDebtMain.DueDate, tdImpersonalAccounts.AccountID as EntityImpersonalAccounts, tdImpersonalAccounts.AccountNumber, tdOpenItemsDebtMain.CurrUnit,  tdOpenItemsDebtSub.PayedInternal";

            sTables = msGetTables(oClientInfo, sParams);
            sClause = msGetClause(oClientInfo, sParams);
            sSort = "tdBookingSessionPos.BookingDate DESC";
            // The page size comes from mlPageSize, not from sPageSize, so glGetRptPageCount must
            // have run earlier.
            oRst = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, mlPageSize, sFields, sTables, sClause, "", sSort, wfEnumDataSources.wfDataSourceClient);

            grsGetRptBodyRet = oRst;
            return grsGetRptBodyRet;

        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {

            clsRptFooter goGetRptFooterRet = default;

            string sFields;
            string sTables;
            string sClause;
            Recordset oRst;

            clsRptFooter oFooter = new clsRptFooter();
            // The grand total sums PayedInternal over exactly the rows that the count and the body
            // select.
            sFields = "SUM( tdOpenItemsDebtSub.PayedInternal) ";
            sTables = msGetTables(oClientInfo, sParams);
            sClause = msGetClause(oClientInfo, sParams);
            oRst = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause, "", "", wfEnumDataSources.wfDataSourceClient);
            // Both branches below add two cells, so the footer always has six cells. Only the
            // label's place changes: fourth when the Konto column is shown, third when it is
            // hidden.
            oFooter.gAddItem(string.Empty, wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem(string.Empty, wfEnumAligns.wfEnumAlignsRight);
            if (ReportingTools.gbSettingShowCol(oClientInfo, "PaymentReceiptOpenItemsDebt", "Konto", true))
            {
                oFooter.gAddItem(string.Empty, wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), wfEnumAligns.wfEnumAlignsRight);
            }
            else
            {
                oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(string.Empty, wfEnumAligns.wfEnumAlignsRight);
            }
            // The currency is whatever the most recent group footer stored; it is empty if no
            // group footer has run.
            oFooter.gAddItem(msCurrUnitInternal, wfEnumAligns.wfEnumAlignsLeft);
            // The amount cell is added only if the query returned a row. Formatting 1234.5 with
            // this pattern gives 1,234.50.
            if (!oRst.EOF)
                oFooter.gAddItem(StringFunctions.Format(oRst[0].cValue, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight);
            goGetRptFooterRet = oFooter;
            return goGetRptFooterRet;
        }

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {

            clsRptFooter goGetRptGroupFooterRet = default;

            // Uses the same cell layout as the grand-total footer, with "Summe" as the label.
            clsRptFooter oFooter = new clsRptFooter();

            oFooter.gAddItem(string.Empty, wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem(string.Empty, wfEnumAligns.wfEnumAlignsRight);
            if (ReportingTools.gbSettingShowCol(oClientInfo, "PaymentReceiptOpenItemsDebt", "Konto", true))
            {
                oFooter.gAddItem(string.Empty, wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), wfEnumAligns.wfEnumAlignsRight);
            }
            else
            {
                oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem(string.Empty, wfEnumAligns.wfEnumAlignsRight);
            }
            // The group value is the booking position ID. Its currency is stored in the field for
            // the grand total as well as shown here.
            msCurrUnitInternal = DataMethods.gsGetDBValue(oClientInfo, "CurrUnit", "tdBookingSessionPos", "PosID=" + (DataTypeFunctions.glCInt(DataTypeFunctions.gsCStr(vntGroupValue)) + ""), "", wfEnumDataSources.wfDataSourceClient);
            oFooter.gAddItem(msCurrUnitInternal, wfEnumAligns.wfEnumAlignsLeft);
            string BookingAmountInternal;
            // Shows the booking position's own internal amount, not a sum of the payment rows
            // listed above it.
            BookingAmountInternal = DataMethods.gsGetDBValue(oClientInfo, "BookingAmountInternal", "tdBookingSessionPos", "PosID=" + (DataTypeFunctions.glCInt(DataTypeFunctions.gsCStr(vntGroupValue)) + ""), "", wfEnumDataSources.wfDataSourceClient);
            BookingAmountInternal = DataTypeFunctions.gsFormatNumber(BookingAmountInternal, 2);
            oFooter.gAddItem(BookingAmountInternal, wfEnumAligns.wfEnumAlignsRight);

            goGetRptGroupFooterRet = oFooter;
            return goGetRptGroupFooterRet;
        }

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {

            int glGetRptPageCountRet = default;


            int lResult;
            int lRecordCount;
            // This must run before msGetClause, because the clause is built from the fields it
            // fills.
            GetUserInput(oClientInfo, sParams);
            mlPageSize = Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting);
            lRecordCount = DataMethods.glGetDBCount(oClientInfo, msGetTables(oClientInfo, sParams), msGetClause(oClientInfo, sParams), "*", wfEnumDataSources.wfDataSourceClient);
            // Rounds up to whole pages. With 45 rows and a page size of 20, (44)/20+1 = 3; with 40
            // rows, 39/20+1 = 2; with no rows the result is 0.
            if (lRecordCount > 0)
                lResult = (lRecordCount - 1) / mlPageSize + 1;
            else
                lResult = 0;
            glGetRptPageCountRet = lResult;
            return glGetRptPageCountRet;
        }

        #region ' Helper functions

        /// <summary>
        /// Always returns true. A date field changes only when its text passes gbDate, while the
        /// customer ID is replaced on every call.
        /// </summary>
        private bool GetUserInput(ClientInfo oClientInfo, string sParams)
        {

            // get user input, here selection criteria
            string sValue = XmlFunctions.gsGetXMLText(sParams, "txtPaymentDateFrom", "");
            if (DataTypeFunctions.gbDate(sValue))
                mdtPaymentDateFrom = DataTypeFunctions.gdtCDate(sValue);
            sValue = XmlFunctions.gsGetXMLText(sParams, "txtPaymentDateTo", "");
            if (DataTypeFunctions.gbDate(sValue))
                mdtPaymentDateTo = DataTypeFunctions.gdtCDate(sValue);
            msCustomerID = XmlFunctions.gsGetXMLText(sParams, "txtCustomerID", "");
            return true;
        }

        private string msGetTables(ClientInfo oclientinfo, string sParams)
        {

            string msGetTablesRet = default;

            string msTables = string.Empty;
            // The left join keeps payments whose debit account has no matching account row; their
            // account columns come back empty.
            msTables = "tdOpenItemsDebtMain "
                + " INNER JOIN tdOpenItemsDebtSub ON tdOpenItemsDebtMain.OpenItemID=tdOpenItemsDebtSub.OpenItemID "
                + " INNER JOIN tdCustomers ON tdOpenItemsDebtMain.CustomerID = tdCustomers.CustomerID "
                + " INNER JOIN tdBookingSessionPos ON tdOpenItemsDebtSub.BookingID = tdBookingSessionPos.PosID "
                + " INNER JOIN tdBookingSessions ON tdBookingSessionPos.SessionID = tdBookingSessions.SessionID "
                + " left JOIN tdImpersonalAccounts ON tdBookingSessionPos.DebitAccount = tdImpersonalAccounts.AccountID ";
            msGetTablesRet = msTables;
            return msGetTablesRet;
        }

        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {

            string msGetClauseRet = default;

            string msClause = string.Empty;
            // The customer condition is always present, even when no ID was entered.
            msClause = "tdCustomers.CustomerID=" + DataTools.gsStr2Sql(msCustomerID);
            // Keeps only sub-items with BookingSource 1 and a positive Payed amount.
            msClause = DataTools.gsClauseAnd(msClause, "tdOpenItemsDebtSub.BookingSource=1");
            msClause = DataTools.gsClauseAnd(msClause, "tdOpenItemsDebtSub.Payed>0");
            // Each date bound is added only when gbDate accepts the stored value.
            if (DataTypeFunctions.gbDate(mdtPaymentDateFrom))
                msClause = DataTools.gsClauseAnd(msClause, "tdBookingSessionPos.BookingDate>=" + DataTools.gsDate2Sql(mdtPaymentDateFrom));
            if (DataTypeFunctions.gbDate(mdtPaymentDateTo))
                msClause = DataTools.gsClauseAnd(msClause, "tdBookingSessionPos.BookingDate<" + DataTools.gsDate2Sql(mdtPaymentDateTo.AddDays(1d)));
            msGetClauseRet = msClause;
            return msGetClauseRet;
        }
        #endregion
    }

}
