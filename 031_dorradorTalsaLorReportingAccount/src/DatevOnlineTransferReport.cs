/*
 * Builds a paged protocol report of DATEV document transfers from tdDATEVOrderTransfer. Each row
 * is joined to a sales order, purchase order or booking position according to its OrderType. The
 * header defines nine visible columns, grsGetRptBody fetches one page sorted newest transfer
 * first, and glGetRptPageCount sizes the paging. Both read the same table list and filter from
 * msGetTables and msGetClause, so their row counts agree. Filters come from the XML in sParams:
 * transfer date range, user, order type and transfer status. After the query, a file larger than
 * 512000 bytes whose row has no status text gets a translated size warning in the returned
 * recordset.
 */
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Accounting
{
    public class DatevOnlineTransferReport : IRptInterface
    {
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sCaption = Dictionary.gsTranslate(oClientInfo, "DATEV-Belegübergabeprotokoll");
            return sCaption;
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
        {
            return string.Empty;
        }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            var oHeader = new clsRptHeader();

            oHeader.gAddItem("120", "Bearbeiter", wfEnumAligns.wfEnumAlignsLeft, "", wfEnumRptItemAttributes.Financial);
            oHeader.gAddItem("100", "Typ", wfEnumAligns.wfEnumAlignsLeft, "", wfEnumRptItemAttributes.Default);
            oHeader.gAddItem("80", "Belegnummer", wfEnumAligns.wfEnumAlignsLeft, "", wfEnumRptItemAttributes.Default);
            oHeader.gAddItem("120", "Belegart", wfEnumAligns.wfEnumAlignsLeft, "", wfEnumRptItemAttributes.Financial);
            oHeader.gAddItem("90", "Belegdatum", wfEnumAligns.wfEnumAlignsLeft, "", wfEnumRptItemAttributes.Default);
            oHeader.gAddItem("80", "Status", wfEnumAligns.wfEnumAlignsLeft, "", wfEnumRptItemAttributes.Default);
            oHeader.gAddItem("90", "Transfer", wfEnumAligns.wfEnumAlignsLeft, "", wfEnumRptItemAttributes.Default);
            oHeader.gAddItem("100", "Dateigröße", wfEnumAligns.wfEnumAlignsRight, "", wfEnumRptItemAttributes.Default);
            oHeader.gAddItem("*", "Meldung", wfEnumAligns.wfEnumAlignsLeft, "", wfEnumRptItemAttributes.Default);
            // Captions are added in German and translated in one pass after every item has been
            // added.
            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");

            return oHeader;
        }
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            var sbSelect = new System.Text.StringBuilder("u.UserName");
            sbSelect.Append(",CASE t.OrderType ");
            // Labels are translated and quoted with gs2Sql before being embedded as SQL literals;
            // type 0 is sales, 1 purchase, and any other value falls to booking documents.
            sbSelect.Append(" WHEN 0 THEN " + Dictionary.gsTranslate(oClientInfo, "Verkaufsbelege").gs2Sql());
            sbSelect.Append(" WHEN 1 THEN " + Dictionary.gsTranslate(oClientInfo, "Einkaufsbelege").gs2Sql());
            sbSelect.Append(" ELSE " + Dictionary.gsTranslate(oClientInfo, "Buchungsbelege").gs2Sql());
            sbSelect.Append(" END AS TypeDesc");

            // The raw OrderID goes out together with hiddenEntity, which names the source table
            // for the same OrderType, so each row carries both an ID and the entity it belongs to.
            sbSelect.Append(",t.OrderID AS Entity_hiddenEntity");
            // Each join is tied to its own OrderType, so at most one of so, po or sp matches and
            // COALESCE picks that source; PosID is converted to varchar so it can share a column
            // with the order numbers.
            sbSelect.Append(",COALESCE(so.OrderNumber, po.OrderNumber, CONVERT(varchar(8), sp.PosID)) AS OrderNumber");
            sbSelect.Append(",COALESCE(so.OrderTypeDesc, po.OrderTypeDesc, sp.BookingText) AS OrderTypeDesc");
            sbSelect.Append(",COALESCE(so.OrderDate, po.OrderDate, sp.DocumentDate) AS OrderDate");
            // Status 201 is shown as processed and every other value as faulty; msGetClause uses
            // the same 201 split for its status filter.
            sbSelect.Append(",CASE t.Status WHEN 201 THEN " + Dictionary.gsTranslate(oClientInfo,"Verarbeitet").gs2Sql());
            sbSelect.Append(" ELSE " + Dictionary.gsTranslate(oClientInfo, "Fehlerhaft").gs2Sql() + " END");
            sbSelect.Append(", t.TransferDate, t.FileSize, t.StatusDesc");
            sbSelect.Append(",CASE t.OrderType WHEN 0 THEN 'SalesOrders' WHEN 1 THEN 'PurchaseOrders' ELSE 'BookingSessionPos' ");
            sbSelect.Append("END AS hiddenEntity");

            int glPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            // The page size comes from the reporting setting that glGetRptPageCount also divides
            // by.
            var rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, glPageSize, sbSelect.ToString(), msGetTables(), msGetClause(sParams),
                null, "t.TransferDate DESC", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (!rs.EOF)
            {
                // 512000 bytes is 500 × 1024, matching the 500 kb named in the message.
                const int FILESIZELIMIT = 512000;
                string RPT_OVER500KB = Dictionary.gsTranslate(oClientInfo, "Die übertragene Datei überschreitet die empfohlene Größe von 500 kb");

                while (!rs.EOF)
                {
                    // The warning only fills an empty StatusDesc, so an existing error text is
                    // kept; e.g. FileSize 600000 with empty text gets the warning, while FileSize
                    // 400000 does not.
                    if (rs["FileSize"].cValue > FILESIZELIMIT && string.IsNullOrEmpty(rs["StatusDesc"].sValue))
                    {
                        rs["StatusDesc"].Value = RPT_OVER500KB;
                    }
                    rs.MoveNext();
                }
            }

            return rs;
        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lPageCount;
            // Counts with the same tables and clause as the body, so the page count matches the
            // rows grsGetRptBody pages through.
            int glTotalCount = DataMethods.glGetDBCount(oClientInfo, msGetTables(), msGetClause(sParams),
                                 "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (glTotalCount > 0)
            {
                int glPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Ceiling division: 101 rows at page size 50 give 100/50+1 = 3 pages, 100 rows
                // give 99/50+1 = 2; no rows give 0 pages.
                lPageCount = (glTotalCount - 1) / glPageSize + 1;
            }
            else
                lPageCount = 0;
            return lPageCount;
        }

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        private string msGetTables()
        {
            // Every order join carries its OrderType condition, so the sources never mix; the user
            // join matches t.UserID against UserInitials.
            return "tdDATEVOrderTransfer t LEFT JOIN tdSalesOrders so ON t.OrderType=0 AND t.OrderID=so.OrderID " +
            "LEFT JOIN tdPurchaseOrders po ON t.OrderType=1 AND t.OrderID=po.OrderID " +
            "LEFT JOIN tdBookingSessionPos sp ON t.OrderType=2 AND t.OrderID=sp.PosID " +
            "LEFT JOIN tsDatabaseUsers u ON t.UserID=u.UserInitials";
        }

        private string msGetClause(string sParams)
        {
            string clause = string.Empty;
            // The start date is inclusive and applied only when it parses as a date.
            var sVal = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");

            if (DataTypeFunctions.gbDate(sVal))
                clause = clause.gsClauseAnd("t.TransferDate>=" + DataTools.gsDate2Sql(sVal));

            // The end date becomes an exclusive bound one day later, so transfers at any time on
            // that day are included: an end day D yields t.TransferDate < D+1.
            sVal = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
            if (sVal.bIsNotNullOrEmpty())
            {
                var dtDate = DataTypeFunctions.gdtCDate(sVal);
                if (DataTypeFunctions.gbDate(dtDate))
                    clause = clause.gsClauseAnd("t.TransferDate<" + dtDate.AddDays(1).gs2Sql());
            }

            sVal = XmlFunctions.gsGetXMLText(sParams, "cboUserID", "");
            // The user ID is quoted with gs2Sql, and the non-empty test is passed as the condition
            // for adding this term.
            clause = clause.gsClauseAnd("t.UserID=" + sVal.gs2Sql(), sVal.bIsNotNullOrEmpty());
            var sTypeID = XmlFunctions.gsGetXMLText(sParams, "cboTypeID", "");
            // The type text is converted to an integer before it is placed into the SQL.
            clause = clause.gsClauseAnd("t.OrderType=" + DataTypeFunctions.glCInt(sTypeID).ToString(), !string.IsNullOrEmpty(sTypeID));

            // "1" keeps only status 201, "2" keeps every other status, and any other value adds no
            // condition.
            sVal = XmlFunctions.gsGetXMLText(sParams, "cboTransferStatus", "");
            if (sVal == "1")
            {
                clause = clause.gsClauseAnd("t.Status=201");
            }
            else if (sVal == "2")
            {
                clause = clause.gsClauseAnd("t.Status<>201");
            }
            return clause;
        }
    }
}
