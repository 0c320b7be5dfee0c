/*
 * Builds a paged protocol of booking positions that were handed over in DATEV transfer batches,
 * grouped by batch. grsGetRptBody returns the positions joined to their batch and resolves debit
 * and credit accounts to impersonal account, customer or supplier numbers. Rows are ordered by
 * batch, and gsGetRptInfoString supplies each group header from the batch's creation date and
 * user. glGetRptPageCount counts with the same filter from msGetClause. That filter reads user,
 * date range, batch ID and division from the XML in sParams and references only batch columns.
 */
using System;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Accounting
{
    public class DatevTransferReport : IRptInterface
    {
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sCaption, sUserID;
            sUserID = XmlFunctions.gsGetXMLText(sParams, "txtUserName", "");
            sCaption = Dictionary.gsTranslate(oClientInfo, "Datevübergabeprotokoll");
            if (sUserID.bIsNotNullOrEmpty()) sUserID = sUserID + " " + User.gsGetUserDesc(oClientInfo, sUserID);
            return sCaption;
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
        {
            int BatchID;
            string sInfo = "";
            // Only the group header gets text; every other info string is returned empty.
            if (nInfoString == wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // The body emits dt.BatchID as rptGroupValue, so the group value read here is
                // parsed back as that batch ID.
                BatchID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", ""));
                var rsBatch = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDatevTransferBatches", "BatchID=" + BatchID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // A batch ID with no matching row yields an empty header instead of reading fields
                // from an empty recordset.
                if (rsBatch.EOF) return "";
                // The header text is the creation date in short date format, a dash, then the user
                // description for the batch's UserName.
                sInfo = rsBatch["CreationDate"].dtValue.ToShortDateString() + " - " + User.gsGetUsersDesc(oClientInfo, rsBatch["UserName"].sValue);
            }
            return sInfo;
        }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            var oHeader = new clsRptHeader();

            oHeader.gAddItem("70", "Datum", wfEnumAligns.wfEnumAlignsLeft, "", wfEnumRptItemAttributes.Default);
            oHeader.gAddItem("60", "Belegnr.", wfEnumAligns.wfEnumAlignsLeft, "", wfEnumRptItemAttributes.Default);
            oHeader.gAddItem("70", "Belegdatum", wfEnumAligns.wfEnumAlignsLeft, "", wfEnumRptItemAttributes.Default);
            oHeader.gAddItem("*", "Buchungstext", wfEnumAligns.wfEnumAlignsLeft, "", wfEnumRptItemAttributes.Default);
            oHeader.gAddItem("60", "Soll", wfEnumAligns.wfEnumAlignsLeft, "", wfEnumRptItemAttributes.Default);
            oHeader.gAddItem("60", "Haben", wfEnumAligns.wfEnumAlignsLeft, "", wfEnumRptItemAttributes.Default);
            oHeader.gAddItem("30", "Wkz", wfEnumAligns.wfEnumAlignsRight, "", wfEnumRptItemAttributes.Default);
            oHeader.gAddItem("60", "Betrag", wfEnumAligns.wfEnumAlignsRight, "", wfEnumRptItemAttributes.AllPages);
            oHeader.gAddItem("80", "Int. Betrag", wfEnumAligns.wfEnumAlignsRight, "", wfEnumRptItemAttributes.AllPages + wfEnumRptItemAttributes.Financial);
            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");

            return oHeader;
        }
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset rs;
            int glPageSize;
            string sTABs, sWhere, sOrdrBy;

            // Each side of the booking has an account ID and a type: 1 impersonal account, 2
            // customer, 3 supplier. The first CASE picks the number from the join for that type,
            // and the second names the matching entity table beside the raw ID. A type outside 1
            // to 3 gives NULL in both.
            string sFields = "dt.BatchID AS rptGroupValue, p.BookingDate, p.DocumentNumber, p.DocumentDate, p.PosID AS EntityBookingSessionPos,p.BookingText, p.DebitAccount AS Entity_HiddenAccEntity,CASE p.DebitAccountType " +
                " WHEN 1 THEN i1.AccountNumber " +
                " WHEN 2 THEN c1.CustomerNumber " +
                " WHEN 3 THEN s1.SupplierNumber END AS AccNumber " +
                ", CASE p.DebitAccountType " +
                " WHEN 1 THEN 'ImpersonalAccounts' " +
                " WHEN 2 THEN 'Customers' " +
                " WHEN 3 THEN 'Suppliers' END AS HiddenAccEntity " +
                ", p.CreditAccount AS Entity_HiddenContraEntity,CASE p.CreditAccountType " +
                " WHEN 1 THEN i2.AccountNumber " +
                " WHEN 2 THEN c2.CustomerNumber " +
                " WHEN 3 THEN s2.SupplierNumber END AS ContraNumber " +
                ", CASE p.CreditAccountType " +
                " WHEN 1 THEN 'ImpersonalAccounts' " +
                " WHEN 2 THEN 'Customers' " +
                " WHEN 3 THEN 'Suppliers' END AS HiddenContraEntity " +
                ", p.CurrUnit, p.BookingAmount, p.BookingAmountInternal ";

            // The INNER JOIN keeps only positions assigned to a batch; each LEFT JOIN is tied to
            // one account type, so at most one of i1/c1/s1 and one of i2/c2/s2 can match a row.
            sTABs = "tdBookingSessionPos p INNER JOIN tdDatevTransferBatches dt ON dt.BatchID=p.DatevBatchID " +
                " LEFT JOIN tdImpersonalAccounts i1 on p.DebitAccountType=1 AND p.DebitAccount=i1.AccountID " +
                " LEFT JOIN tdCustomers c1 on p.DebitAccountType=2 AND p.DebitAccount=c1.CustomerID " +
                " LEFT JOIN tdSuppliers s1 on p.DebitAccountType=3 AND p.DebitAccount=s1.SupplierID " +
                " LEFT JOIN tdImpersonalAccounts i2 on p.CreditAccountType=1 AND p.CreditAccount=i2.AccountID " +
                " LEFT JOIN tdCustomers c2 on p.CreditAccountType=2 AND p.CreditAccount=c2.CustomerID " +
                " LEFT JOIN tdSuppliers s2 on p.CreditAccountType=3 AND p.CreditAccount=s2.SupplierID";
            // Ordering by BatchID first keeps each batch's rows together for grouping; booking
            // date and then PosID order the rows inside a batch.
            sOrdrBy = "dt.BatchID, p.BookingDate, p.PosID";

            sWhere = msGetClause(oClientInfo, sParams);
            // The page size is the reporting setting that glGetRptPageCount also divides by.
            glPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, glPageSize, sFields, sTABs, sWhere, string.Empty, sOrdrBy, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            return rs;
        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lPageCount;
            int glPageSize, glTotalCount;
            string sTABs, sWhere;

            glPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            // The count uses only the batch join, which is enough for the filter because
            // msGetClause references only dt columns.
            sTABs = "tdBookingSessionPos p INNER JOIN tdDatevTransferBatches dt ON dt.BatchID=p.DatevBatchID ";
            sWhere = msGetClause(oClientInfo, sParams);
            glTotalCount = DataMethods.glGetDBCount(oClientInfo, sTABs, sWhere, "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Ceiling division: 45 rows at page size 20 give 44/20+1 = 3 pages, and no rows give
            // 0.
            if (glTotalCount > 0)
                lPageCount = (glTotalCount - 1) / glPageSize + 1;
            else
                lPageCount = 0;

            return lPageCount;
        }
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sFromDate, sToDate, sUserID;
            DateTime dtBatchDate;
            int lBatchID, lDivisionNr;

            string sClause = "";

            sUserID = XmlFunctions.gsGetXMLText(sParams, "txtUserName", "");
            // The user name is quoted with gsStr2Sql and compared with the batch's UserName.
            if (sUserID.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "dt.UserName=" + DataTools.gsStr2Sql(sUserID));

            sFromDate = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
            sToDate = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");

            // Dates filter on the batch creation date, not the booking date; the from date is
            // inclusive and applied only if it parses.
            if (DataTypeFunctions.IsDate(sFromDate)) sClause = DataTools.gsClauseAnd(sClause, "dt.CreationDate>=" + DataTools.gsDate2Sql(sFromDate));
            if (DataTypeFunctions.IsDate(sToDate)) {
                // The to date is moved one day forward and used as an exclusive bound, so batches
                // created at any time on that day are included.
                dtBatchDate = (System.DateTime)DataTypeFunctions.gdtCDate(sToDate);
                dtBatchDate = dtBatchDate.AddDays(1);
                sClause = DataTools.gsClauseAnd(sClause, "dt.CreationDate<" + DataTools.gsDate2Sql(dtBatchDate));
            }

            // Batch ID and division are converted to integers, and a value of 0 adds no condition,
            // so neither filter can select ID or division 0.
            lBatchID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtBatchID", ""));
            if (lBatchID != 0) sClause = DataTools.gsClauseAnd(sClause, "dt.BatchID=" + lBatchID);

            lDivisionNr = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboDivisionNr", ""));
            if (lDivisionNr != 0) sClause = DataTools.gsClauseAnd(sClause, "dt.DivisionNr=" + lDivisionNr);

            return sClause;
        }
    }
}
