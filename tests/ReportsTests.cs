/*
 * Runs whole reports through MainReporting the way the report page calls it, as HTML, CSV and PDF,
 * and checks the rendered text. The constructor seeds two transfer batches with four bookings and
 * sets RecordsPerPage to 4 for that report, so its output breaks across pages. The other tests
 * seed their own rows and remove them in a finally block. Every test runs under an admin session
 * opened in the constructor and closed in Dispose, which also deletes the batch rows. Expected
 * numbers and dates are built with the current culture's formats, so the assertions follow the
 * culture the tests run under.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using dorrador.FrontendSystem.AspReporting;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Reports run through 011's runner (MainReporting/MainExport) as the report page runs them: HTML, CSV, paging, groups.</summary>
    public sealed class ReportsTests : IDisposable
    {
        private const string msApp = "ReportsTests";
        /// <summary>
        /// Dialog parameters shared by the transfer-report tests: the report name and a user filter
        /// that selects the seeded batches of rptuser.
        /// </summary>
        private const string msDatev = "<DlgParams><REPORT>DatevTransferReport</REPORT><txtUserName>rptuser</txtUserName></DlgParams>";
        private readonly ClientInfo moClientInfo;

        public ReportsTests()
        {
            // two DATEV batches of rptuser: batch 9701 with 100, 200, 300, batch 9702 with 50
            Exec(@"DELETE FROM tdBookingSessionPos WHERE PosID BETWEEN 9701 AND 9799; DELETE FROM tdDatevTransferBatches WHERE BatchID IN (9701, 9702);
                DELETE FROM tdImpersonalAccounts WHERE AccountID=9701; DELETE FROM tdCustomers WHERE CustomerID=9701;
                INSERT INTO tdDatevTransferBatches (BatchID, CreationDate, UserName, DivisionNr) VALUES (9701, '2024-03-01', 'rptuser', 0), (9702, '2024-03-02', 'rptuser', 0);
                INSERT INTO tdImpersonalAccounts (AccountID, AccountNumber) VALUES (9701, '8400'); INSERT INTO tdCustomers (CustomerID, CustomerNumber) VALUES (9701, '10005');
                INSERT INTO tdBookingSessionPos (PosID, BookingDate, DocumentNumber, DocumentDate, BookingText, DebitAccount, DebitAccountType, CreditAccount,
                  CreditAccountType, CurrUnit, BookingAmount, BookingAmountInternal, DatevBatchID) VALUES
                  (9701, '2024-02-01', 'RE1', '2024-02-01', 'Rechnung 1', 9701, 2, 9701, 1, 'EUR', 100, 100, 9701),
                  (9702, '2024-02-02', 'RE2', '2024-02-02', 'Rechnung 2', 9701, 2, 9701, 1, 'EUR', 200, 200, 9701),
                  (9703, '2024-02-03', 'RE3', '2024-02-03', 'Rechnung 3', 9701, 2, 9701, 1, 'EUR', 300, 300, 9701),
                  (9704, '2024-02-04', 'RE4', '2024-02-04', 'Rechnung 4', 9701, 2, 9701, 1, 'EUR', 50, 50, 9702);
                UPDATE tsReportingPage SET RecordsPerPage=4 WHERE ReportingName='DatevTransferReport';");
            moClientInfo = ClientInfoMethods.goCreateClientInfo("admin", StringFunctions.gsEncryptString("admin"), msApp);
        }

        public void Dispose()
        {
            ClientLogin.gbLogoff(moClientInfo);
            // Only booking and batch rows are removed here; the account and customer rows are
            // deleted again by the next constructor run.
            Exec("DELETE FROM tdBookingSessionPos WHERE PosID BETWEEN 9701 AND 9799; DELETE FROM tdDatevTransferBatches WHERE BatchID IN (9701, 9702);");
        }

        private static void Exec(string sSql)
        {
            using (var oConn = new NpgsqlConnection(Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador"))
            {
                oConn.Open();
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) oCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Formats an amount with the current culture's group separator and two decimals, which is
        /// the form the expected report text is built in.
        /// </summary>
        private static string N2(decimal c) => c.ToString("N2");

        [Fact]
        public void DatevTransferReportRunsAsHtmlGroupedByBatchWithCarryOverAtPageBreaks()
        {
            string sHtml = MainReporting.gsGetReportHTML(moClientInfo, "DatevTransferReport", msDatev);

            Assert.Contains("<B>Datevübergabeprotokoll</B>", sHtml);
            // a group header per batch (the report's info string), rows by batch, accounts resolved by type
            Assert.Contains(new DateTime(2024, 3, 1).ToShortDateString() + " - rptuser", sHtml);
            Assert.Contains(new DateTime(2024, 3, 2).ToShortDateString() + " - rptuser", sHtml);
            // RE3, the last row of batch 9701, comes before RE4, the only row of batch 9702, so
            // rows follow their batch group.
            Assert.True(sHtml.IndexOf(">RE3<") < sHtml.IndexOf(">RE4<"));
            // The debit cell comes first and then the credit cell, each resolved through its
            // account type as seeded.
            Assert.Contains("<TD>10005</TD>\r\n<TD>8400</TD>", sHtml);
            // RecordsPerPage splits the report; the carried amounts (Betrag, Int. Betrag) are summed within the
            // batch up to the break ("Übertrag") and repeated on top of the next page ("Vortrag")
            Assert.Contains("page-break-after:always", sHtml);
            // A carry row has its label in the first cell, then six bold cells from document
            // number to currency, then the right-aligned eighth cell. That eighth cell is the
            // Betrag amount, which group 2 captures.
            var aCarry = Regex.Matches(sHtml, @"<TD><B>(Übertrag|Vortrag)</B></TD>(?:\s*<TD[^>]*><B>[^<]*</B></TD>){6}\s*<TD ALIGN=right ><B>([^<]*)</B></TD>")
                .Cast<Match>().Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToArray();
            // Batch 9701 breaks twice. After RE1 the carried amount is 100, and after RE2 it is
            // 100 + 200 = 300. Each amount appears as Übertrag at the bottom of a page and again
            // as Vortrag at the top of the next. No carry row is expected around the batch 9702
            // row.
            Assert.Equal(new[] { "Übertrag " + N2(100), "Vortrag " + N2(100), "Übertrag " + N2(300), "Vortrag " + N2(300) }, aCarry);
        }

        [Fact]
        public void CsvHasTheGroupColumnAndFormattedAmounts()
        {
            // Both line endings are accepted and empty lines are dropped before the lines are
            // counted.
            string[] aLines = MainReporting.gsGetReportCSV(moClientInfo, "DatevTransferReport", msDatev)
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            // The first line is the separator hint for spreadsheet programs. The header follows,
            // with the extra Gruppe column in front.
            Assert.Equal("sep=;", aLines[0]);
            Assert.Equal("Gruppe;Datum;Belegnr.;Belegdatum;Buchungstext;Soll;Haben;Wkz;Betrag;Int. Betrag", aLines[1]);
            // The count is the separator line, the header and one line per booking: 2 + 4 = 6.
            Assert.Equal(6, aLines.Length);
            string sBatch2 = "\"" + new DateTime(2024, 3, 2).ToShortDateString() + " - rptuser\";";
            // Index 5 is the last line, RE4 of the second batch. Its group text is quoted and
            // precedes the row's own fields.
            Assert.StartsWith(sBatch2, aLines[5]);
            Assert.EndsWith(";RE4;" + new DateTime(2024, 2, 4).ToShortDateString() + ";Rechnung 4;10005;8400;EUR;" + N2(50) + ";" + N2(50), aLines[5]);
        }

        [Fact]
        public void AssetBookingBatchesEndsEachBatchWithItsGroupFooterSum()
        {
            // Seeds one batch with bookings of 100 and 25.5, plus an error row for asset 9702.
            Exec(@"DELETE FROM tdAssetBookings WHERE AssetBookingID BETWEEN 9701 AND 9799; DELETE FROM tdAssetBookingBatchErrPos WHERE BatchID=9701;
                DELETE FROM tdAssetBookingBatches WHERE BatchID=9701; DELETE FROM tdAssets WHERE AssetID IN (9701, 9702);
                INSERT INTO tdAssetBookingBatches (BatchID, BatchDesc, DivisionNr) VALUES (9701, 'AfA März', 0);
                INSERT INTO tdAssets (AssetID, AssetNumber, CurrentValue) VALUES (9701, 'A-1', 900), (9702, 'A-2', 400);
                INSERT INTO tdAssetBookings (AssetBookingID, AssetID, BatchID, BookingDate, BookingText, BookingAmount, BookingPosID, BookingType) VALUES
                  (9701, 9701, 9701, '2024-03-31', 'AfA A-1', 100, 1, 9), (9702, 9702, 9701, '2024-03-31', 'AfA A-2', 25.5, 2, 9);
                INSERT INTO tdAssetBookingBatchErrPos (AssetID, BatchID, ErrorText) VALUES (9702, 9701, 'Anlage gesperrt');");
            // The cleanup in finally runs even when an assertion fails, which keeps the fixed IDs
            // free for the next run.
            try
            {
                string sHtml = MainReporting.gsGetReportHTML(moClientInfo, "AssetBookingBatches",
                    "<DlgParams><REPORT>AssetBookingBatches</REPORT><txtAssetBookingBatch>9701</txtAssetBookingBatch></DlgParams>");

                Assert.Contains("<B>AfA März</B>", sHtml);
                Assert.Contains("AfA A-1", sHtml);
                // the error position shows its text in place of the missing booking
                Assert.Contains("Anlage gesperrt", sHtml);
                // Summe is searched from the start of the page, so no earlier Summe may occur. The
                // footer must follow the last error text and hold 100 + 25.5 = 125.5.
                int lFooter = sHtml.IndexOf("Summe");
                Assert.True(lFooter > sHtml.LastIndexOf("Anlage gesperrt"));
                Assert.Contains(N2(125.5m), sHtml.Substring(lFooter));
            }
            finally
            {
                Exec("DELETE FROM tdAssetBookings WHERE AssetBookingID BETWEEN 9701 AND 9799; DELETE FROM tdAssetBookingBatchErrPos WHERE BatchID=9701; DELETE FROM tdAssetBookingBatches WHERE BatchID=9701; DELETE FROM tdAssets WHERE AssetID IN (9701, 9702);");
            }
        }

        [Fact]
        public void AnEmptySelectionGivesTheNoDataTextAndAnUnknownReportItsName()
        {
            // User nobody owns no batch, so the selection is empty and no data table is written.
            string sHtml = MainReporting.gsGetReportHTML(moClientInfo, "DatevTransferReport",
                "<DlgParams><REPORT>DatevTransferReport</REPORT><txtUserName>nobody</txtUserName></DlgParams>");
            Assert.Contains("Keine Daten für aktuelle Auswahl vorhanden.", sHtml);
            Assert.DoesNotContain("tblData", sHtml);

            sHtml = MainReporting.gsGetReportHTML(moClientInfo, "NoSuchReport", "<DlgParams><REPORT>NoSuchReport</REPORT></DlgParams>");
            // The optional space in the pattern accepts the message with or without a blank before
            // the report name.
            Assert.Matches("Reportquelle konnte nicht ermittelt werden: ?NoSuchReport</div>", sHtml);
        }
        [Fact]
        public void SepaCoverSheetShowsTheBatchFromItsStoredXml()
        {
            // The cover sheet is expected to read its values from the stored XML. SumEUR holds
            // cents, so 12345 must show as 123.45.
            Exec(@"DELETE FROM tdPaymentBatches WHERE BatchID=9701;
                INSERT INTO tdPaymentBatches (BatchID, OutputReportData) VALUES (9701, '<Batch><FileName>sepa9701.xml</FileName><MessageID>MSG-9701</MessageID>
                  <BookingDate>01.03.2024</BookingDate><Count>2</Count><SumEUR>12345</SumEUR><IBAN>DE02120300000000202051</IBAN></Batch>');");
            try
            {
                string sHtml = MainReporting.gsGetReportHTML(moClientInfo, "SEPAPaymentReport", "<DlgParams><REPORT>SEPAPaymentReport</REPORT><txtBatchID>9701</txtBatchID></DlgParams>");
                Assert.Contains("Sammelüberweisungsauftrag", sHtml);
                Assert.Contains("Name der XML-Datei: sepa9701.xml", sHtml);
                // no due date: the booking date is the execution date; the sum is kept in cent
                Assert.Contains("Ausführungsdatum: 01.03.2024", sHtml);
                Assert.Contains("(EUR): " + N2(123.45m), sHtml);
                Assert.Contains("IBAN des Absenders: DE02120300000000202051", sHtml);
            }
            finally { Exec("DELETE FROM tdPaymentBatches WHERE BatchID=9701;"); }
        }

        [Fact]
        public void AmazonUploadLogListsTheNewestUploadFirst()
        {
            // The second upload is one day later and failed. It must be listed first and show its
            // error message in a cell of its own.
            Exec(@"DELETE FROM tdAmazonOrdersUpload WHERE UserName='rptuser';
                INSERT INTO tdAmazonOrdersUpload (AmazonOrderID, Marketplace, OrderNumber, DocumentType, UploadDateTime, UploadStatus, ErrorMessage, UserName) VALUES
                  ('302-1', 'DE', 'A1', 'Invoice', '2024-03-01 10:00', 'Done', NULL, 'rptuser'), ('302-2', 'DE', 'A2', 'Invoice', '2024-03-02 10:00', 'Error', 'Rechnung fehlt', 'rptuser');");
            try
            {
                string sHtml = MainReporting.gsGetReportHTML(moClientInfo, "AmazonUploadOrdersLog", "<DlgParams><REPORT>AmazonUploadOrdersLog</REPORT></DlgParams>");
                Assert.Contains("<TD>Rechnung fehlt</TD>", sHtml);
                Assert.True(sHtml.IndexOf("<TD>302-2</TD>") < sHtml.IndexOf("<TD>302-1</TD>"));
            }
            finally { Exec("DELETE FROM tdAmazonOrdersUpload WHERE UserName='rptuser';"); }
        }

        [Fact]
        public void CentralTransactorsListGroupsCustomersAndHidesTheirEntityIDs()
        {
            // Seeds two customers of one central transactor. The from and to range both name that
            // transactor, and cboOrder sorts by customer number.
            Exec(@"DELETE FROM tdCustomers WHERE CustomerID IN (9702, 9703); DELETE FROM tdAddresses WHERE AddressID IN (9702, 9703); DELETE FROM tdCentralTransactors WHERE TransactorID=9701;
                INSERT INTO tdCentralTransactors (TransactorID, TransactorName, TransactorDesc) VALUES (9701, 'ZR9701', 'Einkaufsverband Süd');
                INSERT INTO tdAddresses (AddressID, Matchcode, Street, PostalCode, City, PhoneNr) VALUES (9702, 'Meier', 'Hauptstr. 1', '80331', 'München', '089-1'), (9703, 'Huber', 'Ring 2', '90402', 'Nürnberg', '0911-2');
                INSERT INTO tdCustomers (CustomerID, CustomerNumber, AddressID, CentralTransactor) VALUES (9702, 'K9702', 9702, 9701), (9703, 'K9703', 9703, 9701);");
            try
            {
                string sHtml = MainReporting.gsGetReportHTML(moClientInfo, "CentralTransactorsList",
                    "<DlgParams><REPORT>CentralTransactorsList</REPORT><txtCentralTransactorFromExt>ZR9701</txtCentralTransactorFromExt><txtCentralTransactorToExt>ZR9701</txtCentralTransactorToExt><cboOrder>c.CustomerNumber</cboOrder></DlgParams>");
                Assert.Contains("Zentralregulierer: ZR9701", sHtml);
                Assert.Contains("Einkaufsverband Süd", sHtml);
                Assert.True(sHtml.IndexOf("K9702") < sHtml.IndexOf("K9703"));
                Assert.Contains("<TD>München</TD>", sHtml);
                // EntityCustomers carries the ID for the link and is no column of its own
                Assert.DoesNotContain("<TD>9702</TD>", sHtml);
            }
            finally
            {
                Exec("DELETE FROM tdCustomers WHERE CustomerID IN (9702, 9703); DELETE FROM tdAddresses WHERE AddressID IN (9702, 9703); DELETE FROM tdCentralTransactors WHERE TransactorID=9701;");
            }
        }
        [Fact]
        public void ProspectsListShowsActiveProspectsWithoutTheOptionalColumns()
        {
            // Both prospects fall in the number range, but 9702 is inactive (-1) and must not
            // appear. 9701 has a MatchcodeAdd value that belongs to an optional column.
            Exec(@"DELETE FROM tdProspects WHERE ProspectID IN (9701, 9702); DELETE FROM tdAddresses WHERE AddressID IN (9711, 9712);
                INSERT INTO tdAddresses (AddressID, Matchcode, Name1, PostalCode, City) VALUES (9711, 'Berger', 'Berger GmbH', '10115', 'Berlin'), (9712, 'Alt', 'Alt KG', '20095', 'Hamburg');
                INSERT INTO tdProspects (ProspectID, ProspectNumber, AddressID, MatchcodeAdd, ProspectGroup, InActive) VALUES (9701, 'P9701', 9711, 'Zusatz9701', 'Messe', 0), (9702, 'P9702', 9712, '', 'Messe', -1);");
            try
            {
                string sHtml = MainReporting.gsGetReportHTML(moClientInfo, "ProspectsList",
                    "<DlgParams><REPORT>ProspectsList</REPORT><txtProspectNumberFromExt>P9701</txtProspectNumberFromExt><txtProspectNumberToExt>P9702</txtProspectNumberToExt><cboOrder>ProspectNumber</cboOrder></DlgParams>");
                Assert.Contains("<TD>Berger GmbH</TD>", sHtml);
                Assert.DoesNotContain("Alt KG", sHtml);
                // optional columns (Zusatz, Vertreter …) stay hidden until the user shows them
                Assert.DoesNotContain("Zusatz9701", sHtml);
                Assert.DoesNotContain("<B>Zusatz</B>", sHtml);
            }
            finally { Exec("DELETE FROM tdProspects WHERE ProspectID IN (9701, 9702); DELETE FROM tdAddresses WHERE AddressID IN (9711, 9712);"); }
        }

        [Fact]
        public void OpenItemMovementsListInvoiceAndPaymentsOfOneItem()
        {
            // The sub rows are inserted payment first, yet the report must list the invoice RE-1
            // before the payment ZA-2. The payment of 98 plus a discount of 2 settles the invoice
            // of 100.
            Exec(@"DELETE FROM tdOpenItemsDebtSub WHERE OpenItemID=9701; DELETE FROM tdOpenItemsDebtMain WHERE OpenItemID=9701;
                DELETE FROM tdCustomers WHERE CustomerID=9704; DELETE FROM tdAddresses WHERE AddressID=9704;
                INSERT INTO tdAddresses (AddressID, Matchcode) VALUES (9704, 'Schmidt'); INSERT INTO tdCustomers (CustomerID, CustomerNumber, AddressID) VALUES (9704, 'K9704', 9704);
                INSERT INTO tdOpenItemsDebtMain (OpenItemID, OpenItemNr, CustomerID, CurrUnit) VALUES (9701, 'OP9701', 9704, 'EUR');
                INSERT INTO tdOpenItemsDebtSub (OpenItemSubID, OpenItemID, BookingDate, DocumentDate, DocumentNr, Invoiced, Payed, CashDiscount) VALUES
                  (9702, 9701, '2024-03-10', '2024-03-10', 'ZA-2', 0, 98, 2), (9701, 9701, '2024-03-01', '2024-03-01', 'RE-1', 100, 0, 0);");
            try
            {
                string sHtml = MainReporting.gsGetReportHTML(moClientInfo, "OpenItemsDebtSub", "<DlgParams><REPORT>OpenItemsDebtSub</REPORT><txtOpenItemID>9701</txtOpenItemID></DlgParams>");
                // The title joins the open-item number with the customer's number and matchcode.
                Assert.Contains("Offene Posten-Bewegungen OP9701 - K9704, Schmidt", sHtml);
                Assert.True(sHtml.IndexOf("RE-1") < sHtml.IndexOf("ZA-2"));
                Assert.Contains(">" + N2(98) + "<", sHtml);
            }
            finally
            {
                Exec("DELETE FROM tdOpenItemsDebtSub WHERE OpenItemID=9701; DELETE FROM tdOpenItemsDebtMain WHERE OpenItemID=9701; DELETE FROM tdCustomers WHERE CustomerID=9704; DELETE FROM tdAddresses WHERE AddressID=9704;");
            }
        }
        [Fact]
        public void StockPurchaseListSumsReceiptsAndReturnsPerProductWithAReportFooter()
        {
            // Seeds three movement types on one product, all at price 2: ze adds 10, ee removes 4
            // and la removes 5.
            Exec(@"DELETE FROM tdStockJournalMain WHERE JournalMainID BETWEEN 9701 AND 9799; DELETE FROM tdStockSessionPos WHERE PosID BETWEEN 9701 AND 9799;
                DELETE FROM tdStockMovementTypes WHERE MovementID IN (9701, 9702, 9703); DELETE FROM tdProducts WHERE ProductID=9701;
                INSERT INTO tdProducts (ProductID, ProductNumber, Matchcode, BaseUnit) VALUES (9701, 'ART9701', 'Schraube', 'Stk');
                INSERT INTO tdStockMovementTypes (MovementID, MovementName) VALUES (9701, 'ze'), (9702, 'ee'), (9703, 'la');
                INSERT INTO tdStockSessionPos (PosID, MovementType) VALUES (9701, 9701), (9702, 9702), (9703, 9703);
                INSERT INTO tdStockJournalMain (JournalMainID, PosID, ProductID, MovementDate, QuantityAdded, QuantityRemoved, Price, DivisionNr) VALUES
                  (9701, 9701, 9701, '2024-03-01', 10, 0, 2, 0), (9702, 9702, 9701, '2024-03-02', 0, 4, 2, 0), (9703, 9703, 9701, '2024-03-03', 0, 5, 2, 0);");
            try
            {
                string sHtml = MainReporting.gsGetReportHTML(moClientInfo, "StockProductPurchaseInfo",
                    "<DlgParams><REPORT>StockProductPurchaseInfo</REPORT><txtProductFromExt>ART9701</txtProductFromExt><txtProductToExt>ART9701</txtProductToExt></DlgParams>");
                // receipts (ze) and returns (ee) only: 10 in, 4 back, value 20 - 8 = 12, mean price 12 / 6
                Assert.Contains("<TD>Schraube</TD>", sHtml);
                // Had the la movement counted, the quantity would be 10 - 4 - 5 = 1 instead of 6.
                Assert.Contains(">" + N2(6) + "<", sHtml);
                // The mean price is shown with four decimals.
                Assert.Contains(">" + 2m.ToString("N4") + "<", sHtml);
                // The footer sum of 12 must come after the product row.
                int lSum = sHtml.IndexOf("Summe");
                Assert.True(lSum > sHtml.IndexOf("<TD>Schraube</TD>"));
                Assert.Contains(N2(12), sHtml.Substring(lSum));
            }
            finally
            {
                Exec("DELETE FROM tdStockJournalMain WHERE JournalMainID BETWEEN 9701 AND 9799; DELETE FROM tdStockSessionPos WHERE PosID BETWEEN 9701 AND 9799; DELETE FROM tdStockMovementTypes WHERE MovementID IN (9701, 9702, 9703); DELETE FROM tdProducts WHERE ProductID=9701;");
            }
        }
        [Fact]
        public void PdfHoldsAllPagesOfTheReport()
        {
            byte[] aPdf = MainReporting.goGetReportPDF(moClientInfo, "DatevTransferReport", msDatev).oPDFStream();
            // Code page 28591 maps every byte to exactly one character, so the raw PDF bytes can
            // be searched as text.
            string sPdf = System.Text.Encoding.GetEncoding(28591).GetString(aPdf);

            Assert.StartsWith("%PDF-", sPdf);
            // Page text is expected as PDF literal strings in parentheses that can be read in the
            // raw bytes.
            Assert.Contains("(Rechnung 1)", sPdf);
            Assert.Contains("(Rechnung 4)", sPdf);
            // The last page's text states four pages in all, so the file must hold every page of
            // the report.
            Assert.Contains("(Seite 4 von 4)", sPdf);
        }
    }
}
