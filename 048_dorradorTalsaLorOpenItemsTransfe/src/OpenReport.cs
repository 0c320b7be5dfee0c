/*
 * Supplies a paged report of tdTransferAccounting records with status 0 or 2. Each report method
 * rebuilds the same query from the private helpers. msGetTables joins each record to its type and
 * division. msGetFields resolves number, date, matchcode, amount, currency and customer or
 * supplier number per item type through CASE subqueries. msGetClause filters on those aliases, and
 * msSafeOrder checks the requested sort. grsGetRptBody returns one page, and glGetRptPageCount
 * runs the query unpaged to count pages. bShowDivision decides in both header and field list
 * whether a division column appears.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using static dorrador.Sys.Data.DataMethods2;
using static dorrador.Sys.Data.DataTools;
using static dorrador.Sys.Data.Extensions;
using static dorrador.Sys.Main.PublicEnums;
using static dorrador.Sys.Main.Settings;
using static dorrador.Sys.Main.SysEvents;
using static dorrador.Sys.Permissions.Editions;
using static dorrador.Sys.Permissions.EntityPermissions;
using EnumRPT = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
namespace dorrador.TalsaLor.OpenItems.TransferAccounting
{
    /// <summary>
    /// Provides caption, header, body and page count; the info string is always empty and both
    /// footers are always null.
    /// </summary>
    public class OpenReport : IRptInterface
    {
        public string gsGetRptCaption( ClientInfo oClientInfo, string sParams)
        {
            string functionReturnValue = Dictionary.gsTranslate(oClientInfo, "Nicht verbuchte Belege");
            return functionReturnValue;
        }

        public string gsGetRptInfoString( ClientInfo oClientInfo, string sParams, EnumRPT.wfEnumRptInfoStrings nInfoString)
        {
            return "";
        }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oHeader = new clsRptHeader();

            // Widths are passed as strings, and the division column uses "*". The German captions
            // are translated afterwards by gbTranslateDescriptions.
            oHeader.gAddItem("120", "Typ");
            oHeader.gAddItem("120", "Belegnummer");
            oHeader.gAddItem("120", "Datum");

            // Uses the same bShowDivision check as msGetFields, so the Betriebsstätte column and
            // the DivisionDesc field are added or omitted together.
            if (bShowDivision( oClientInfo))
                oHeader.gAddItem("*", "Betriebsstätte");

            oHeader.gAddItem("120", "Bezeichnung", EnumRPT.wfEnumAligns.wfEnumAlignsLeft, "", EnumRPT.wfEnumOptions.WordBreak);
            oHeader.gAddItem("80", "Betrag", EnumRPT.wfEnumAligns.wfEnumAlignsRight, "", EnumRPT.wfEnumOptions.WordBreak);
            oHeader.gAddItem("40", "Wkz", EnumRPT.wfEnumAligns.wfEnumAlignsLeft, "", EnumRPT.wfEnumOptions.WordBreak);
            oHeader.gAddItem("120", "Kunden-/Lieferantennr.", EnumRPT.wfEnumAligns.wfEnumAlignsLeft, "", EnumRPT.wfEnumOptions.WordBreak);

            oHeader.gbTranslateDescriptions(oClientInfo);

            return oHeader;
        }
        
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            // --- Felder der Tabelle bzw. für Bericht zusammenstellen ---
            string sFields = msGetFields(oClientInfo);

            // --- benötigte Tabellen zusammenstellen ---
            string sTables = msGetTables(oClientInfo);

            // cboOrder is concatenated straight into ORDER BY, so it goes through msSafeOrder
            // first.
            string sOrder = msSafeOrder(XmlFunctions.gsGetXMLText(sParams, "cboOrder"));

            // The inner SELECT is wrapped as t1 because the WHERE filters on aliases such as
            // OPDate and hiddenTransferStatus. SQL does not allow those in the WHERE of the SELECT
            // that defines them. hiddenTransferID is the last sort key, so rows with equal sort
            // values keep a fixed order from page to page.
            string sSQL = "SELECT * FROM" +
                            " (SELECT " + sFields + " FROM " + sTables +
                            ") as t1" +
                            " WHERE " + msGetClause(oClientInfo, sParams) +
                            " ORDER BY " + sOrder + ",hiddenTransferID";

            // Recordset zurückgeben
            int lResCount = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            // lPage and the reporting page size select the slice of rows. The same page size
            // divides the row count in glGetRptPageCount.
            var rs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lResCount, sSQL);
            return rs;
        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        public int glGetRptPageCount( ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            // Rekordsatz
            // -------------------------------------------------------------------------------------------
            // --- Felder der Tabelle bzw. für Bericht zusammenstellen ---
            string sFields = msGetFields(oClientInfo);

            // --- benötigte Tabellen zusammenstellen ---
            string sTables = msGetTables(oClientInfo);

            string sOrder = msSafeOrder(XmlFunctions.gsGetXMLText(sParams, "cboOrder"));

            // Must stay identical to the query in grsGetRptBody, or the page count stops matching
            // the pages the body returns.
            string sSQL = "SELECT * FROM" +
                            " (SELECT " + sFields + " FROM " + sTables +
                            ") as t1" +
                            " WHERE " + msGetClause(oClientInfo, sParams) +
                            " ORDER BY " + sOrder + ",hiddenTransferID";

            var rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

            int lResCount = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            int lRecCount = rs.RecordCount;

            // Rounds up: 45 rows at a page size of 20 give (45 - 1) / 20 + 1 = 3 pages. 40 rows
            // give 39 / 20 + 1 = 2, and no rows give 0.
            if (lRecCount > 0)
                return (lRecCount - 1) / lResCount + 1;
            else
                return 0;
        }

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        /// <summary>
        /// Stellt die benötigten Tabellen für die Abfrage zusammen
        /// </summary>
        private string msGetTables(ClientInfo oClientInfo)
        {
            //Main Table
            string sTables = "tdTransferAccounting a INNER JOIN tdTransferAccountingTypes t ON a.ItemType=t.TypeID ";

            //Here you can add further joins
            sTables += "INNER JOIN tdDivisions ON DivisionNr=DivisionID ";

            // The inner join on tdDivisions supplies DivisionDesc and drops any record whose
            // DivisionNr has no matching DivisionID.
            return sTables;
        }

        /// <summary>
        /// Stellt die benötigten Felder für die Abfrage zusammen
        /// </summary>
        /// <returns>Feldliste mit Alias</returns>
        private string msGetFields(ClientInfo oClientInfo)
        {
            // Each visible column is a CASE on a.ItemType with one correlated subquery per type,
            // matched on a.ItemID. Type 1 reads tdSalesOrders, 2 tdPurchaseOrders, and 8 and 9 the
            // debtor and creditor open items via their sub rows. There is no ELSE branch, so any
            // other ItemType yields NULL in those columns. DivisionDesc sits after OPDate only
            // when bShowDivision is true, the same place the Betriebsstätte column takes in
            // goGetRptHeader.
            string sFields;

            //Here you can add more or alias your own fields
            sFields = " t.TypeDesc," + // Batchbeschreibung

                      " a.ItemID AS Entity_hiddenEntity," + // Primary Key 
            
                      // 1 als OrderNumber Datensatznummer von beliegn
                      " CASE a.ItemType " +
	                      " WHEN 1 THEN (SELECT so.OrderNumber FROM tdSalesOrders so WHERE a.ItemID=so.OrderID) " +
	                      " WHEN 2 THEN (SELECT po.OrderNumber FROM tdPurchaseOrders po WHERE a.ItemID=po.OrderID) " +
	                      " WHEN 8 THEN (SELECT m.OpenItemNr FROM tdOpenItemsDebtMain m INNER JOIN tdOpenItemsDebtSub s " +
	                      " ON m.OpenItemID=s.OpenItemID WHERE a.ItemID=s.OpenItemSubID) " +
	                      " WHEN 9 THEN (SELECT m.OpenItemNr FROM tdOpenItemsCredMain m INNER JOIN tdOpenItemsCredSub s " +
	                      " ON m.OpenItemID=s.OpenItemID WHERE a.ItemID=s.OpenItemSubID) " +
                      " END AS OrderNumber," +

                      // 2 als OPDate Datum des Datensatzes
                      " CASE a.ItemType " +
                        " WHEN 1 THEN (SELECT so.BookingDate FROM tdSalesOrders so WHERE a.ItemID=so.OrderID) " +
                        " WHEN 2 THEN (SELECT po.BookingDate FROM tdPurchaseOrders po WHERE a.ItemID=po.OrderID) " +
                        " WHEN 8 THEN (SELECT m.InitialDate FROM tdOpenItemsDebtMain m INNER JOIN tdOpenItemsDebtSub s " +
                        " ON m.OpenItemID=s.OpenItemID WHERE a.ItemID=s.OpenItemSubID) " +
                        " WHEN 9 THEN (SELECT m.InitialDate FROM tdOpenItemsCredMain m INNER JOIN tdOpenItemsCredSub s " +
                        " ON m.OpenItemID=s.OpenItemID WHERE a.ItemID=s.OpenItemSubID) " +
                      " END AS OPDate," +

                      (bShowDivision(oClientInfo) ? " DivisionDesc," : "");

                      // 3 als Matchcode
            sFields += " CASE a.ItemType " +
                        " WHEN 1 THEN (SELECT so.Matchcode FROM tdSalesOrders so WHERE a.ItemID=so.OrderID) " +
                        " WHEN 2 THEN (SELECT po.Matchcode FROM tdPurchaseOrders po WHERE a.ItemID=po.OrderID) " +
                        " WHEN 8 THEN (SELECT ad.Matchcode FROM tdAddresses ad " +
                           " INNER JOIN tdOpenItemsDebtMain m ON ad.AddressID=m.AddressID " +
                           " INNER JOIN tdOpenItemsDebtSub s ON m.OpenItemID=s.OpenItemID " +
                        " WHERE a.ItemID=s.OpenItemSubID) " +
                        " WHEN 9 THEN (SELECT ad.Matchcode FROM tdAddresses ad " +
                           " INNER JOIN tdOpenItemsCredMain m ON ad.AddressID=m.AddressID " +
                           " INNER JOIN tdOpenItemsCredSub s ON m.OpenItemID=s.OpenItemID " +
                        " WHERE a.ItemID=s.OpenItemSubID) " +
                      " END AS Matchcode," +

                      // 4 als Amount ( Betraggesamt)
                      " CASE a.ItemType " +
	                      " WHEN 1 THEN (SELECT so.OrderSumGross FROM tdSalesOrders so WHERE a.ItemID=so.OrderID) " +
	                      " WHEN 2 THEN (SELECT po.OrderSumGross FROM tdPurchaseOrders po WHERE a.ItemID=po.OrderID) " +
	                      " WHEN 8 THEN (SELECT s.PayedExternal-s.InvoicedExternal FROM tdOpenItemsDebtSub s WHERE a.ItemID=s.OpenItemSubID) " +
	                      " WHEN 9 THEN (SELECT s.PayedExternal-s.InvoicedExternal FROM tdOpenItemsCredSub s WHERE a.ItemID=s.OpenItemSubID) " +
                      " END AS Amount," +

                      // 5 als CurrUnit (Wkz)
                       " CASE a.ItemType " +
                                  " WHEN 1 THEN (SELECT so.CurrUnit FROM tdSalesOrders so WHERE a.ItemID=so.OrderID) " +
                                  " WHEN 2 THEN (SELECT po.CurrUnit FROM tdPurchaseOrders po WHERE a.ItemID=po.OrderID) " +
                                  " WHEN 8 THEN (SELECT s.CurrUnitExternal FROM tdOpenItemsDebtSub s WHERE a.ItemID=s.OpenItemSubID) " +
                                  " WHEN 9 THEN (SELECT s.CurrUnitExternal FROM tdOpenItemsCredSub s WHERE a.ItemID=s.OpenItemSubID) " +
                                  " END AS CurrUnit," +
                      // 6 als ClientNumber
                      " CASE a.ItemType " +
                        " WHEN 1 THEN (SELECT so.CustomerNumber FROM tdSalesOrders so WHERE a.ItemID=so.OrderID) " +
                        " WHEN 2 THEN (SELECT po.SupplierNumber FROM tdPurchaseOrders po WHERE a.ItemID=po.OrderID) " +
                        " WHEN 8 THEN (SELECT c.CustomerNumber FROM tdOpenItemsDebtMain m INNER JOIN tdOpenItemsDebtSub s " +
                            " ON m.OpenItemID=s.OpenItemID INNER JOIN tdCustomers c ON c.CustomerID=m.CustomerID WHERE a.ItemID=s.OpenItemSubID) " +
                        " WHEN 9 THEN (SELECT c.SupplierNumber FROM tdOpenItemsCredMain m INNER JOIN tdOpenItemsCredSub s " + 
                            " ON m.OpenItemID=s.OpenItemID INNER JOIN tdSuppliers c ON c.SupplierID=m.SupplierID WHERE a.ItemID=s.OpenItemSubID) " +
                      " END AS ClientNumber, ";
           
                      // --- Pseudofelder ---
            sFields +=  "a.ItemType as hiddenItemType," +
                        "DivisionNr as hiddenDivisionNr," +
                        "TransferStatus as hiddenTransferStatus, " +
                        "TransferID as hiddenTransferID, " +

                        " CASE a.ItemType" +
                        "   WHEN 1 THEN 'SalesOrders'" +
                        "   WHEN 2 THEN 'PurchaseOrders'" +
                        "   WHEN 8 THEN 'OpenItemsDebtSub'" +
                        "   WHEN 9 THEN 'OpenItemsCredSub'" +
                        "   ELSE ''" +
                        " END AS hiddenEntity ";

            // For types 8 and 9, Amount is PayedExternal minus InvoicedExternal of the sub row: 30
            // paid against 100 invoiced gives -70. The hidden-prefixed fields expose type,
            // division, status and TransferID under fixed names, which msGetClause filters on and
            // the ORDER BY uses as a tie-breaker. hiddenEntity is '' for types outside 1, 2, 8 and
            // 9.
            return sFields;
        }

        /// <summary>
        /// Stellt die Clause der Abfrage zusammen
        /// </summary>
        /// <param name="sParams">XML Definition</param>
        /// <returns>Welchere SQL Clause</returns>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            // Only status 0 and 2 are listed, so status 1, which BatchTransferProcess also
            // excludes, never appears.
            string sClause;

            string sDateFrom;
            string sDateTo;
            string sBranch;

            // Statusfilter
            sClause = "(hiddenTransferStatus=0 OR hiddenTransferStatus=2)";

            // von Datum
            sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom");

            // bis Datum
            sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo");

            // Betriebsstätte
            sBranch = XmlFunctions.gsGetXMLText(sParams, "cboDivisionID");

            // Zeitraumfilter
            // -------------------
            if (DataTypeFunctions.gbDate(sDateFrom))
                sClause = gsClauseAnd(sClause, "OPDate>=" + gsDate2Sql(sDateFrom));

            // Both bounds compare against OPDate, the document date resolved in msGetFields, not
            // the LogDate that BatchTransferProcess filters on. A value that gbDate rejects leaves
            // that bound open.
            if (DataTypeFunctions.gbDate(sDateTo))
                sClause = gsClauseAnd(sClause, "OPDate<=" + gsDate2Sql(sDateTo));

            // Only values 1 and 2 add a type filter; any other value, including 8 or 9, leaves the
            // report unfiltered by type.
            string sItemType = XmlFunctions.gsGetXMLText(sParams, "cboItemType");
            sClause = gsClauseAnd(sClause, "hiddenItemType=1", DataTypeFunctions.glCInt(sItemType) == 1);
            sClause = gsClauseAnd(sClause, "hiddenItemType=2", DataTypeFunctions.glCInt(sItemType) == 2);

            // Betriebssstätte
            if (sBranch.bIsNotNullOrEmpty())
                sClause = gsClauseAnd(sClause, "hiddenDivisionNr=" + DataTypeFunctions.glCInt(sBranch));

            // A non-empty Divisions permission clause further limits rows to the divisions it
            // allows, on top of any division chosen in cboDivisionID.
            string sDivisionsPermClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Divisions");
            if (sDivisionsPermClause.bIsNotNullOrEmpty())
                sClause = gsClauseAnd(sClause, $"hiddenDivisionNr IN (SELECT DivisionID FROM tdDivisions WHERE {sDivisionsPermClause})");

            return sClause;
        }

        private static string msSafeOrder(string sOrder)
        {
            // Accepts only a comma-separated list of names made of word characters, dots and
            // square brackets, each optionally followed by ASC or DESC. "OPDate DESC, Matchcode"
            // passes. A null or empty value, or one containing quotes, parentheses or semicolons,
            // falls back to OPDate.
            if (Regex.IsMatch(sOrder ?? "", @"^\s*[\w\.\[\]]+(\s+(ASC|DESC))?(\s*,\s*[\w\.\[\]]+(\s+(ASC|DESC))?)*\s*$", RegexOptions.IgnoreCase))
                return sOrder;
            return "OPDate";
        }

        private static bool bShowDivision(ClientInfo oClientInfo)
        {
            // The edition check for "WWS" decides whether the division column appears in both
            // header and fields.
            return Editions.gbCheckDBEditions(oClientInfo, "WWS");
        }
    }
}
