/*
 * Produces a paged report of accounting transfer items grouped by transfer batch, listing each
 * transferred sales order, purchase order or open item with its status, amounts and error message.
 * The reporting host calls the IRptInterface members: the header defines sixteen columns, the body
 * query returns those columns in the same order with hidden link columns between them, and each
 * group footer totals one batch in the internal currency. Body, page count and group footer all
 * build their SQL from the shared msGetTables join and msGetClause filter, so page counts and
 * footer totals cover the same rows as the body. Rows are sorted by batch and batch item, and
 * abi.BatchID is returned as the group value, which the group header and footer turn back into a
 * batch ID.
 */
using System;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Xml;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.OpenItems.TransferAccounting
{
    public class BatchReport : IRptInterface
    {
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            return Dictionary.gsTranslate(oClientInfo, "Übergabeprotokoll");
        }

        /// <summary>
        /// Only the group header string is produced; every other info string is empty. The group
        /// value is the batch ID from the body's rptGroupValue column. ID 0 yields the translated
        /// direct-transfer label. Otherwise the batch description is read and prefixed with the
        /// translated batch label, e.g. batch 12 described "Lauf A" gives "Übergabestapel Lauf A".
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
        {
            if (nInfoString == wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                int lBatchID = (int)DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", ""));
                if (lBatchID == 0) return Dictionary.gsTranslate(oClientInfo, "Direktübergabe");
                string sRet = DataMethods.gsGetDBValue(oClientInfo, "BatchDesc", "tdTransferAccountingBatches", "BatchID=" + lBatchID.ToString());
                // A missing or empty description skips the label and the division, so the header
                // comes back empty.
                if (sRet.bIsNotNullOrEmpty())
                {
                    int lDivisionNr = DataMethods.glGetDBValue(oClientInfo, "DivisionNr", "tdTransferAccountingBatches", "BatchID=" + lBatchID.ToString());
                    sRet = Dictionary.gsTranslate(oClientInfo, "Übergabestapel") + ' ' + sRet;
                    // The division is appended only when chkAllDivisions is set; without it and
                    // without a batch ID, msGetClause already limits rows to the client's own
                    // division.
                    if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNotNullOrEmpty())
                        sRet += " - " + Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + ' ' + Entities.gsGetEntityDesc(oClientInfo, "Divisions", lDivisionNr);
                }
                return sRet;
            }
            return "";
        }

        /// <summary>
        /// Sixteen columns given as width, caption, alignment and flags. Their order must match the
        /// non-hidden body columns and the sixteen cells of goGetRptGroupFooter. Captions are
        /// German keys that gbTranslateDescriptions translates at the end.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {

            clsRptHeader oHeader = new clsRptHeader();
            oHeader.gAddItem("100", "Typ", wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("80", "Belegnummer", wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("120", "Belegart", wfEnumAligns.wfEnumAlignsLeft, "", pclsRptHeader.PrintUpper);
            oHeader.gAddItem("80", "Belegdatum", wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("80", "Status", wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("80", "Datum", wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("*", "Meldung", wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("70", "Externe ID", wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("120", "Belegbetrag Netto", wfEnumAligns.wfEnumAlignsRight, "", pclsRptHeader.NoWrap + pclsRptHeader.PrintUpper);
            oHeader.gAddItem("120", "Belegbetrag Steuer", wfEnumAligns.wfEnumAlignsRight, "", pclsRptHeader.NoWrap + pclsRptHeader.PrintUpper);
            oHeader.gAddItem("120", "Belegbetrag Brutto", wfEnumAligns.wfEnumAlignsRight, "", pclsRptHeader.NoWrap + pclsRptHeader.PrintUpper);
            oHeader.gAddItem("50", "Wkz", wfEnumAligns.wfEnumAlignsLeft, "", pclsRptHeader.PrintUpper);
            oHeader.gAddItem("120", "Beleg Kurzbez", wfEnumAligns.wfEnumAlignsLeft, "", pclsRptHeader.PrintUpper);
            oHeader.gAddItem("120", "Beleg Betreff", wfEnumAligns.wfEnumAlignsLeft, "", pclsRptHeader.PrintUpper);
            oHeader.gAddItem("120", "Ihr Beleg", wfEnumAligns.wfEnumAlignsLeft, "", pclsRptHeader.PrintUpper);
            oHeader.gAddItem("120", "Kunde/Lieferant", wfEnumAligns.wfEnumAlignsLeft, "", pclsRptHeader.PrintUpper);

            oHeader.gbTranslateDescriptions(oClientInfo);
            return oHeader;
        }

        /// <summary>
        /// Builds one page of rows from the select list below, the tables from msGetTables and the
        /// filter from msGetClause, sorted by BatchID then BatchItemID so all items of a batch
        /// arrive together for grouping. The page size comes from the same reporting setting that
        /// glGetRptPageCount uses, so both agree on page boundaries.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            int lPageSize;
            StringBuilder oSbFields = new StringBuilder();
            string sTables;

            lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            // rptGroupValue carries the batch ID that the group header and goGetRptGroupFooter
            // receive. Entity_hiddenEntity holds the item ID, paired with the entity name in
            // hiddenEntity.
            oSbFields.Append("abi.BatchID AS rptGroupValue, t.TypeDesc, a.ItemID AS Entity_hiddenEntity,");
            // Document number by item type: 1 and 2 take the joined sales or purchase order
            // number, and 8 and 9 look up the open item number through the debtor or creditor
            // sub-item whose OpenItemSubID equals the item ID. Any other type gives NULL.
            oSbFields.Append("CASE a.ItemType " +
                             " WHEN 1 THEN so.OrderNumber" +
                             " WHEN 2 THEN po.OrderNumber" +
                             " WHEN 8 THEN (SELECT m.OpenItemNr" +
                             "              FROM tdOpenItemsDebtMain m INNER JOIN tdOpenItemsDebtSub s ON m.OpenItemID=s.OpenItemID" +
                             "              WHERE a.ItemID=s.OpenItemSubID) " +
                             " WHEN 9 THEN (SELECT m.OpenItemNr" +
                             "              FROM tdOpenItemsCredMain m INNER JOIN tdOpenItemsCredSub s ON m.OpenItemID=s.OpenItemID" +
                                            " WHERE a.ItemID=s.OpenItemSubID) " +
                             " END AS OrderNumber");
            // At most one of so and po is joined per row, chosen by item type, so ISNULL picks
            // whichever exists. For types 8 and 9 both are NULL and these columns stay empty.
            oSbFields.Append(",ISNULL(so.OrderTypeDesc, po.OrderTypeDesc)");
            oSbFields.Append(",ISNULL(so.OrderDate, po.OrderDate) AS OrderDate,");
            // Status texts are translated before the query runs and embedded as quoted SQL
            // literals through gsStr2Sql. A status other than 1, 2 or 3 shows NULL.
            oSbFields.Append("CASE abi.TransferStatus" +
                             " WHEN 1 THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Verarbeitet")) +
                             " WHEN 2 THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Fehlerhaft")) +
                             " WHEN 3 THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Zurückgesetzt")) +
                             " END, abi.TransferDate,");
            // Entity_hiddenBookingSessions and hiddenBookingSessions start as empty placeholders
            // that the loop below fills per row. hiddenEntity names the entity matching the item
            // type, or is empty for other types.
            oSbFields.Append("abi.ErrorMessage, '' AS Entity_hiddenBookingSessions, abi.ExternalID," +
                             "a.ItemType as hiddenItemType, " +
                             "CASE a.ItemType" +
                             " WHEN 1 THEN 'SalesOrders'" +
                             " WHEN 2 THEN 'PurchaseOrders'" +
                             " WHEN 8 THEN 'OpenItemsDebtSub'" +
                             " WHEN 9 THEN 'OpenItemsCredSub'" +
                             " ELSE ''" +
                             " END AS hiddenEntity ");
            // hiddenTargetApp and hiddenTransferStatus let the loop below read target app and
            // status by name.
            oSbFields.Append(",'' AS hiddenBookingSessions, " +
                             "abi.TargetApp AS hiddenTargetApp, " +
                             "abi.TransferStatus AS hiddenTransferStatus");

            // Net is derived as gross minus tax; the next two fields give tax and gross in the
            // same order as the header.
            oSbFields.Append(",ISNULL(so.OrderSumGross-so.TaxSum, po.OrderSumGross-po.TaxSum)");
            oSbFields.Append(",ISNULL(so.TaxSum, po.TaxSum)");
            oSbFields.Append(",ISNULL(so.OrderSumGross, po.OrderSumGross)");
            oSbFields.Append(",ISNULL(so.CurrUnit, po.CurrUnit)");
            oSbFields.Append(",ISNULL(so.Matchcode, po.Matchcode)");
            oSbFields.Append(",ISNULL(so.ReferenceText, po.ReferenceText)");
            oSbFields.Append(",ISNULL(so.ReferenceOrderNumber, po.ReferenceOrderNumber)");

            // The customer/supplier column is queried only when the report setting shows it.
            // Otherwise a NULL placeholder keeps the column count and positions unchanged.
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report");
            if (ReportingTools.gbSettingShowCol(oClientInfo, sReport, "Kunde/Lieferant"))
            {
                // For types 8 and 9 the number comes from the open item's main record joined to
                // tdCustomers or tdSuppliers.
                oSbFields.Append(",CASE a.ItemType" +
                                 " WHEN 1 THEN so.CustomerNumber" +
                                 " WHEN 2 THEN po.SupplierNumber" +
                                 " WHEN 8 THEN (SELECT c.CustomerNumber" +
                                 "              FROM tdOpenItemsDebtMain m INNER JOIN tdCustomers c ON c.CustomerID=m.CustomerID INNER JOIN tdOpenItemsDebtSub s ON m.OpenItemID=s.OpenItemID" +
                                 "              WHERE a.ItemID=s.OpenItemSubID) " +
                                 " WHEN 9 THEN (SELECT c.SupplierNumber" +
                                 "              FROM tdOpenItemsCredMain m INNER JOIN tdSuppliers c ON c.SupplierID=m.SupplierID INNER JOIN tdOpenItemsCredSub s ON m.OpenItemID=s.OpenItemID" +
                                 "              WHERE a.ItemID=s.OpenItemSubID) " +
                                 " END AS Number");
            } else {
                oSbFields.Append(",NULL AS Number");
            }

            sTables = msGetTables();
            Recordset rsBody = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, oSbFields.ToString(), sTables, msGetClause(oClientInfo, sParams), "", "abi.BatchID,abi.BatchItemID");
            // The link pass runs only when lPage is greater than zero. It walks every row of the
            // page and writes booking session links into the placeholder columns.
            if (lPage > 0)
            {
                while (!rsBody.EOF)
                {
                    // Only rows with target app 7 and status 1 get a link; all other rows keep the
                    // empty placeholders.
                    if (rsBody.get_Fields("hiddenTargetApp").lValue == 7 && rsBody.get_Fields("hiddenTransferStatus").lValue == 1)
                    {          // BookingSessionPos
                        string sExternalID = rsBody.get_Item("ExternalID").sValue;
                        // ExternalID is split on ";" and its first part read as a position ID; a
                        // value not above zero leaves the row unlinked.
                        string[] arrIDs = StringFunctions.Split(sExternalID, ";");
                        if (arrIDs.Length > 0)
                        {
                            int lBookingSessionPosID = DataTypeFunctions.glCInt(arrIDs[0]);
                            if (lBookingSessionPosID > 0)
                            {
                                // Example: "123" has one part, so the row links to
                                // BookingSessionPos 123. "123;456" has two parts, so the session
                                // owning position 123 is looked up and the row links to
                                // BookingSessions with that ID, unless no session is found.
                                if (arrIDs.Length == 1)
                                {
                                    rsBody.get_Item("hiddenBookingSessions").Value = "BookingSessionPos";
                                    rsBody.get_Item("Entity_hiddenBookingSessions").Value = lBookingSessionPosID;
                                } else {
                                    int lBookingSessionID = DataMethods.glGetDBValuePQ(oClientInfo, "SessionID", "tdBookingSessionPos", "PosID=@PosID",
                                                                                     new QueryParams("PosID", lBookingSessionPosID));
                                    if (lBookingSessionID > 0)
                                    {
                                        rsBody.get_Item("hiddenBookingSessions").Value = "BookingSessions";
                                        rsBody.get_Item("Entity_hiddenBookingSessions").Value = lBookingSessionID;
                                    }
                                }
                            }
                        }
                    }
                    rsBody.MoveNext();
                }
            }
            return rsBody;
        }

        /// <summary>
        /// No report footer is produced.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        /// <summary>
        /// Page count is the row count divided by page size, rounded up, over the same tables and
        /// filter as the body. For example 45 rows at page size 20 give (45 - 1) / 20 + 1 = 3, 40
        /// rows give 2, and 0 rows give 0.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            int lCount = DataMethods.glGetDBCount(oClientInfo, msGetTables(), msGetClause(oClientInfo, sParams), "*");
            if (lCount > 0) return (lCount - 1) / lPageSize + 1;
            return 0;
        }

        /// <summary>
        /// Totals for one batch: re-reads its rows, converts each tax and gross amount into the
        /// internal currency, and fills sixteen cells aligned with the header columns.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            int lBatchID = (int)DataTypeFunctions.glCInt(vntGroupValue);
            var oFooter = new clsRptFooter();

            /* rsRecords */
            var sFields = "abi.TransferStatus,ISNULL(so.TaxSum,po.TaxSum) AS TaxSum,ISNULL(so.OrderSumGross,po.OrderSumGross) AS OrderSum";
            sFields += ",ISNULL(so.CurrUnit,po.CurrUnit) AS CurrUnit,ISNULL(so.BookingDate,po.BookingDate) AS BookingDate,ISNULL(so.CurrRate,po.CurrRate) AS CurrRate";
            var sTables = msGetTables();
            var sClause = msGetClause(oClientInfo, sParams);
            // The body's filter plus the batch condition keeps the totals consistent with the rows
            // shown under this group header.
            sClause = sClause.gsClauseAnd("abi.BatchID=" + lBatchID.ToString());
            decimal cSumTaxProc, cSumGrossProc;
            cSumTaxProc = cSumGrossProc = 0;

            int lProcessed = 0;
            decimal cProcessedNet, cProcessedGross;
            cProcessedNet = cProcessedGross = 0;

            decimal cSumTax, cSumGross;
            // All sums are kept in this internal currency code, which is also printed in the Wkz
            // cell and after the processed summary.
            string sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo, -1);
            var rsRecords = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause);

            while (!rsRecords.EOF) {
                // Conversion uses each row's booking date, the period derived from it, and the
                // row's own currency and rate, so rows in different currencies can be summed.
                DateTime dtBookingDate = (DateTime)rsRecords.get_Item("BookingDate").dtValue;
                int lPeriod = Period.glDate2Period(oClientInfo, dtBookingDate);
                string sUnitValue = rsRecords.get_Item("CurrUnit").sValue;
                double dRateValue = rsRecords.get_Item("CurrRate").dValue;
                cSumTax = Currencies.gcCurrConvert(oClientInfo, rsRecords.get_Item("TaxSum").cValue, lPeriod, dtBookingDate, sUnitValue, dRateValue, sCurrUnitInternal, 0, true);
                cSumGross = Currencies.gcCurrConvert(oClientInfo, rsRecords.get_Item("OrderSum").cValue, lPeriod, dtBookingDate, sUnitValue, dRateValue, sCurrUnitInternal, 0, true);
                // Column totals include every row of the batch, whatever its status.
                cSumGrossProc += cSumGross;
                cSumTaxProc += cSumTax;

                // Only status 1 rows count toward the processed summary. cProcessedNet accumulates
                // the converted tax, so the summary's first figure, gross minus that, is the net
                // amount.
                if (rsRecords.get_Item("TransferStatus").lValue == 1)
                {
                    lProcessed++;
                    cProcessedNet += cSumTax;
                    cProcessedGross += cSumGross;
                }
                rsRecords.MoveNext();
            }

            oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");          // 100 Typ
            oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");          // 80 Belegnummer
            oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");          // 120 Belegart
            oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");          // 80 Belegdatum
            oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");          // 80 Status
            oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");          // 80 Datum

            string sDesc = Dictionary.gsTranslate(oClientInfo, "Verarbeitet") + ": ";
            // Singular wording for exactly one document, plural otherwise, including zero.
            if (lProcessed == 1) {
                sDesc += "1 " + Dictionary.gsTranslate(oClientInfo, "Beleg mit der Gesamtsumme");
            } else {
                sDesc += lProcessed.ToString() + " " + Dictionary.gsTranslate(oClientInfo, "Belege mit der Gesamtsumme");
            }

            // Example: two processed documents with gross 119 and tax 19 in total give the count
            // 2, then net 100 and gross 119, each with two decimals, followed by the internal
            // currency code.
            sDesc += " " + DataTypeFunctions.gsFormatNumber(cProcessedGross - cProcessedNet, 2) +
                     " / " + DataTypeFunctions.gsFormatNumber(cProcessedGross, 2) + " " + sCurrUnitInternal;
            oFooter.gAddItem(sDesc, wfEnumAligns.wfEnumAlignsLeft, "");        // * Meldung
            oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");          // 70 Externe ID

            // Net total over all rows, again gross minus tax.
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cSumGrossProc - cSumTaxProc, 2), wfEnumAligns.wfEnumAlignsRight, "");  //Netto
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cSumTaxProc, 2), wfEnumAligns.wfEnumAlignsRight, "");       //Steuer
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cSumGrossProc, 2), wfEnumAligns.wfEnumAlignsRight, "");     //Brutto
            oFooter.gAddItem(sCurrUnitInternal, wfEnumAligns.wfEnumAlignsLeft, "");   //Waehrung
            oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");          // 120 Beleg Kurzbez
            oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");          // 120 Beleg Betreff
            oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");          // 120 Ihr Beleg
            oFooter.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");          // 120 Kunde/Lieferant

            return oFooter;
        }

        /// <summary>
        /// The FROM clause shared by body, page count and footer. Batch items join their batch with
        /// LEFT JOIN, but their transfer record and type with INNER JOIN, so items lacking either
        /// drop out. Sales and purchase orders are joined only for item type 1 or 2 and only when
        /// their order type row exists, via an INNER JOIN nested inside each LEFT JOIN.
        /// </summary>
        private string msGetTables()
        {
            string sSql;
            sSql = "tdTransferAccountingBatchItems abi" +
                     " LEFT JOIN tdTransferAccountingBatches ab ON abi.BatchID=ab.BatchID" +
                     " INNER JOIN tdTransferAccounting a ON abi.TransferID=a.TransferID" +
                     " INNER JOIN tdTransferAccountingTypes t ON a.ItemType=t.TypeID" +
                     " LEFT JOIN tdSalesOrders so INNER JOIN tdSalesOrderTypes sot ON so.OrderType=sot.OrderType" +
                                                " ON a.ItemType=1 AND a.ItemID=so.OrderID" +
                     " LEFT JOIN tdPurchaseOrders po INNER JOIN tdPurchaseOrderTypes pot ON po.OrderType=pot.OrderType " +
                                                   " ON a.ItemType=2 AND a.ItemID=po.OrderID";
            return sSql;
        }

        /// <summary>
        /// A nonzero txtBatchID restricts rows to that batch alone and ignores date, division and
        /// user; otherwise those three filters apply. Type and status filters apply in both cases.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = "";
            int lBatchID = (int)DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtBatchID"));
            // ab.BatchID must match as well, so an item whose batch row is missing from the LEFT
            // JOIN is excluded.
            if (lBatchID != 0) sClause = "ab.BatchID=" + lBatchID.ToString() + " AND abi.BatchID=" + lBatchID.ToString();
            else
            {
                var dtDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom");
                var dtDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo");
                // Both bounds are inclusive and each is added only if its text is a valid date, so
                // a missing bound leaves that side open.
                if (DataTypeFunctions.gbDate(dtDateFrom)) sClause = DataTools.gsClauseAnd(sClause, "abi.TransferDate>=" + DataTools.gsDate2Sql(dtDateFrom));
                if (DataTypeFunctions.gbDate(dtDateTo)) sClause = DataTools.gsClauseAnd(sClause, "abi.TransferDate<=" + DataTools.gsDate2Sql(dtDateTo));
                // Without chkAllDivisions only transfers of the client's current division are
                // listed.
                if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions").bIsNullOrEmpty())
                    sClause = DataTools.gsClauseAnd(sClause, "a.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
                string sUserID = XmlFunctions.gsGetXMLText(sParams, "cboUserID");
                // The last argument adds the user condition only when a user ID was chosen; the ID
                // is quoted through gsStr2Sql.
                sClause = DataTools.gsClauseAnd(sClause, "ab.UserID=" + DataTools.gsStr2Sql(sUserID), sUserID.bIsNotNullOrEmpty());

            }
            // Type 0 adds no condition, so all transfer types are listed.
            int lTypeID = (int)DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboTypeID"));
            if (lTypeID != 0)
            {
                sClause = sClause.gsClauseAnd("t.TypeID=" + lTypeID.ToString());
            }
            var sTransferStatus = XmlFunctions.gsGetXMLText(sParams, "cboTransferStatus");
            // Status choice 1 or 2 limits rows to processed or faulty items. Any other value adds
            // no status condition, so status 3 items appear only then.
            sClause = DataTools.gsClauseAnd(sClause, "abi.TransferStatus=1", DataTypeFunctions.Val(sTransferStatus) == 1);
            sClause = DataTools.gsClauseAnd(sClause, "abi.TransferStatus=2", DataTypeFunctions.Val(sTransferStatus) == 2);
            return sClause;
        }
    }
}
