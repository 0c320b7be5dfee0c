/*
 * xUnit tests for accounting server code: period closing, account balances, the VAT return, asset
 * deletion, camt.053 statement parsing, the transfer queue, SEPA mandate checks and direct-debit
 * output, and uploading ledger files to DatevOnlineServer. Each test seeds its own rows by raw
 * SQL, with ids around 99801 and periods in 2096 so they stay clear of other data, then calls one
 * function, event or server process as an admin login and reads back with DataMethods or SQL. The
 * two camt.053.001.08 tests share mReadCamt, which only writes one setting row before parsing the
 * embedded msCamt08 statement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Accounting.AccountingImport;
using dorrador.TalsaLor.Accounting.Main;
using dorrador.TalsaLor.OpenItems.TransferAccounting;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Accounting: period close, balances and VAT return, asset delete (event), camt.053 import records, transfer queue, SEPA direct debit (event) and mandate check (process), DATEV online upload (process, stand-in server).</summary>
    public sealed class AccountingTests : IDisposable
    {
        private const string msApp = "AccountingTests";
        /// <summary>
        /// Login session made in the constructor for each test and logged off in Dispose.
        /// </summary>
        private readonly ClientInfo moClientInfo;

        public AccountingTests()
        {
            moClientInfo = Sys.Main.Tools.goLoginUser("admin", "admin", "dorrador", msApp);
        }

        public void Dispose()
        {
            // Skips the logoff when login failed and left the field null.
            if (moClientInfo != null) ClientLogin.gbLogoff(moClientInfo);
        }

        private static void Exec(string sSql)
        {
            // Same connection rule as the data helpers: DORRADOR_DB if set, else the local
            // default; one connection per call.
            using (var oConn = new NpgsqlConnection(Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador"))
            {
                oConn.Open();
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) oCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Statement with opening balance 1000.00 and closing 1148.50, which matches 1000.00 +
        /// 250.00 − 101.50; the debit of 101.50 is an instructed 100.00 plus 1.50 charges, and the
        /// third entry is pending.
        /// </summary>
        private const string msCamt08 = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<Document xmlns=""urn:iso:std:iso:20022:tech:xsd:camt.053.001.08"">
 <BkToCstmrStmt>
  <GrpHdr><MsgId>M1</MsgId><CreDtTm>2026-03-02T08:00:00</CreDtTm></GrpHdr>
  <Stmt><Id>S1</Id><ElctrncSeqNb>7</ElctrncSeqNb><CreDtTm>2026-03-02T08:00:00</CreDtTm>
   <Acct><Id><IBAN>DE02120300000000202051</IBAN></Id></Acct>
   <Bal><Tp><CdOrPrtry><Cd>PRCD</Cd></CdOrPrtry></Tp><Amt Ccy=""EUR"">1000.00</Amt><CdtDbtInd>CRDT</CdtDbtInd></Bal>
   <Bal><Tp><CdOrPrtry><Cd>CLBD</Cd></CdOrPrtry></Tp><Amt Ccy=""EUR"">1148.50</Amt><CdtDbtInd>CRDT</CdtDbtInd></Bal>
   <Ntry><Amt Ccy=""EUR"">250.00</Amt><CdtDbtInd>CRDT</CdtDbtInd><Sts><Cd>BOOK</Cd></Sts>
    <BookgDt><Dt>2026-03-01</Dt></BookgDt><ValDt><Dt>2026-03-01</Dt></ValDt><AcctSvcrRef>R1</AcctSvcrRef>
    <NtryDtls><TxDtls><Refs><AcctSvcrRef>T1</AcctSvcrRef></Refs>
     <AmtDtls><TxAmt><Amt Ccy=""EUR"">250.00</Amt></TxAmt></AmtDtls>
     <RltdPties><Dbtr><Pty><Nm>Muster GmbH</Nm></Pty></Dbtr><DbtrAcct><Id><IBAN>DE89370400440532013000</IBAN></Id></DbtrAcct></RltdPties>
     <RmtInf><Ustrd>RE 4711</Ustrd></RmtInf></TxDtls></NtryDtls></Ntry>
   <Ntry><Amt Ccy=""EUR"">101.50</Amt><CdtDbtInd>DBIT</CdtDbtInd><Sts><Cd>BOOK</Cd></Sts>
    <BookgDt><Dt>2026-03-02</Dt></BookgDt><ValDt><Dt>2026-03-02</Dt></ValDt><AcctSvcrRef>R2</AcctSvcrRef>
    <NtryDtls><TxDtls><AmtDtls><InstdAmt><Amt Ccy=""EUR"">100.00</Amt></InstdAmt></AmtDtls>
     <Chrgs><TtlChrgsAndTaxAmt Ccy=""EUR"">1.50</TtlChrgsAndTaxAmt></Chrgs>
     <RltdPties><Cdtr><Pty><Nm>Lieferant AG</Nm></Pty></Cdtr><CdtrAcct><Id><Othr><Id>37040044/532013000</Id></Othr></Id></CdtrAcct></RltdPties>
     <RmtInf><Ustrd>Miete</Ustrd></RmtInf></TxDtls></NtryDtls></Ntry>
   <Ntry><Amt Ccy=""EUR"">9.99</Amt><CdtDbtInd>DBIT</CdtDbtInd><Sts><Cd>PDNG</Cd></Sts>
    <BookgDt><Dt>2026-03-02</Dt></BookgDt><ValDt><Dt>2026-03-02</Dt></ValDt></Ntry>
  </Stmt>
 </BkToCstmrStmt>
</Document>";

        private List<DynamicObject> mReadCamt(bool bChargesDiscrete)
        {
            // The setting is always deleted and only re-inserted with -1 for the user's division
            // when charges are not wanted as separate rows, so its presence folds the charges into
            // the payment.
            Exec("DELETE FROM tdTransferAccountingSettings WHERE Setting='NotShowChargesDiscrete';"
                + (bChargesDiscrete ? "" : "INSERT INTO tdTransferAccountingSettings (Setting, DivisionNr, SettingValue) VALUES ('NotShowChargesDiscrete', " + moClientInfo.oClientProperties.lDivisionNr + ", '-1');"));
            // The namespace is passed in explicitly here, where the 001.02 reader takes it from
            // the loaded document.
            var oCamt = new Camt053_001_08(new MemoryStream(Encoding.UTF8.GetBytes(msCamt08)), "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08");
            List<DynamicObject> aoRows = ((IDocument)oCamt).ParameterList(moClientInfo);
            // The closing balance comes from the CLBD balance; the ?? 0 turns a missing one into a
            // failing assert instead of an exception.
            Assert.Equal(1148.50m, oCamt.ClosingBooked ?? 0);
            return aoRows;
        }

        [Fact]
        public void DeletingAPoolAssetFreesItsMembers()
        {
            // Asset 99802 belongs to virtual pool 99801 and 99803 to pool 99809; the pool asset
            // 99801 itself needs no row for the event.
            Exec("DELETE FROM tdAssets WHERE AssetID BETWEEN 99801 AND 99803; INSERT INTO tdAssets (AssetID, AssetIDVirtualPool) VALUES (99802, 99801), (99803, 99809);");
            string sMsg = "";
            Assert.True(SysEvents.gbRaiseAfterEvent(moClientInfo, "EntityDelete", "Assets", "99801", ref sMsg), sMsg);
            // The member of the deleted pool is reset to 0 while the other pool's member keeps
            // 99809; -1 would show a missing row.
            Assert.Equal(0, DataMethods.glGetDBValue(moClientInfo, "AssetIDVirtualPool", "tdAssets", "AssetID=99802", -1));
            Assert.Equal(99809, DataMethods.glGetDBValue(moClientInfo, "AssetIDVirtualPool", "tdAssets", "AssetID=99803", -1));
        }

        /// <summary>
        /// Two open, unlocked periods, January and February 2096, with their log rows cleared so
        /// the count at the end only sees this test's entries.
        /// </summary>
        private static void mPeriods() => Exec(@"DELETE FROM tdPeriods WHERE Period IN (2096001, 2096002); DELETE FROM tdPeriodLog WHERE Period IN (2096001, 2096002);
            INSERT INTO tdPeriods (Period, FiscalYear, StartDate, YearEndPeriod, PeriodClosed, IsLocked) VALUES (2096001, 2096, '2096-01-01', 0, 0, 0), (2096002, 2096, '2096-02-01', 0, 0, 0);");

        [Fact]
        public void PeriodsCloseInOrderOnlyWithJournalisedSessionsAndReopenFromTheLast()
        {
            mPeriods();
            // Period 2096001 gets one unfixed session with one unbooked position (PosState 0).
            Exec(@"DELETE FROM tdBookingSessions WHERE SessionID=99801; DELETE FROM tdBookingSessionPos WHERE PosID=99801;
                INSERT INTO tdBookingSessions (SessionID, BookingPeriod, IsFixed) VALUES (99801, 2096001, 0);
                INSERT INTO tdBookingSessionPos (PosID, SessionID, PosState) VALUES (99801, 99801, 0);");
            // February cannot close while January is open, and January cannot close while its
            // session has an unbooked position.
            Assert.False(TalsaLor.Accounting.Main.BasicFunctions.gbClosePeriod(moClientInfo, 2096002));
            Assert.False(TalsaLor.Accounting.Main.BasicFunctions.gbClosePeriod(moClientInfo, 2096001));
            Exec("UPDATE tdBookingSessionPos SET PosState=1 WHERE PosID=99801");
            // Once the position is booked, closing January succeeds, fixes its sessions and locks
            // the period.
            Assert.True(TalsaLor.Accounting.Main.BasicFunctions.gbClosePeriod(moClientInfo, 2096001), moClientInfo.oErrors.sErrText());
            Assert.True(DataMethods.gbGetDBValue(moClientInfo, "IsFixed", "tdBookingSessions", "SessionID=99801", false));
            Assert.True(DataMethods.gbGetDBValue(moClientInfo, "IsLocked", "tdPeriods", "Period=2096001", false));
            Assert.True(TalsaLor.Accounting.Main.BasicFunctions.gbClosePeriod(moClientInfo, 2096002));
            // Reopening only works from the last closed period: January is refused while February
            // is still closed.
            Assert.False(TalsaLor.Accounting.Main.BasicFunctions.gbUnClosePeriod(moClientInfo, 2096001));
            Assert.True(TalsaLor.Accounting.Main.BasicFunctions.gbUnClosePeriod(moClientInfo, 2096002));
            Assert.False(DataMethods.gbGetDBValue(moClientInfo, "PeriodClosed", "tdPeriods", "Period=2096002", true));
            // Worked example: two successful closes and one successful reopen give three log rows;
            // the refused calls add none.
            Assert.Equal(3, DataMethods.glGetDBCount(moClientInfo, "tdPeriodLog", "Period IN (2096001, 2096002)", "*"));
        }

        [Fact]
        public void AccountBalanceSumsTheYearToTheKeyDateWithItsCarry()
        {
            mPeriods();
            // Worked example for key date 2096-02-15: carry 1000 + debit 500 − credit 200 = 1300;
            // the 77 of 2095, the 99 after the key date and the 55 booked with account type 2 are
            // all left out.
            Exec(@"DELETE FROM tdBookingJournalPos WHERE AccountID=99801;
                INSERT INTO tdBookingJournalPos (PosID, AccountID, AccountType, BookingDate, DebitAmountInternal, CreditAmountInternal, BalanceCarryInternal) VALUES
                 (99801, 99801, 1, '2096-01-10', 500, 0, 0), (99802, 99801, 1, '2096-02-01', 0, 200, 0), (99803, 99801, 1, '2096-01-01', 0, 0, 1000),
                 (99804, 99801, 1, '2095-12-31', 77, 0, 0), (99805, 99801, 1, '2096-02-20', 99, 0, 0), (99806, 99801, 2, '2096-01-10', 55, 0, 0);");
            Assert.Equal(1300m, Balance.gcGetAccountBalanceInternal(moClientInfo, 99801, wfEnumAccountTypes.wfEnumAccountTypeImpersonal, 0, new DateTime(2096, 2, 15)));
        }

        [Fact]
        public void VatReturnSumsTheMonthOfTheDeclarationAccountsRoundedAndMarksOpenPeriods()
        {
            mPeriods();
            // VAT declaration properties and the sales-taxation setting are removed so the return
            // runs with no configured properties; account 99881 reports into declaration position
            // 81.
            Exec(@"DELETE FROM tdVATDeclarationPos WHERE PosNr='81'; DELETE FROM tdImpersonalAccounts WHERE AccountID=99881; DELETE FROM tdBookingJournalPos WHERE AccountID=99881;
                DELETE FROM tdVATDeclarationList WHERE ListYear=2096; DELETE FROM tdGeneralProperties WHERE PropertyName LIKE 'VATDeclaration%' OR PropertyName='Accounting_TaxationSales';
                INSERT INTO tdVATDeclarationPos (PosNr) VALUES ('81');
                INSERT INTO tdImpersonalAccounts (AccountID, VATDeclarationPos) VALUES (99881, '81');
                INSERT INTO tdBookingJournalPos (PosID, AccountID, AccountType, BookingDate, DebitAmountInternal, CreditAmountInternal, DivisionNr) VALUES
                 (99881, 99881, 1, '2096-01-20', 0, 1000.40, 1), (99882, 99881, 1, '2096-01-25', 0.20, 0, 1), (99883, 99881, 1, '2096-02-02', 0, 50, 1);");
            // The same three arguments later find the return through gbExistsVATDeclaration.
            int lListID = VATDeclaration.glCreateVATDeclaration(moClientInfo, 2096, 0, 1);
            Assert.True(lListID > 0);
            // Worked example: January in division 1 gives credit 1000.40 minus debit 0.20 =
            // 1000.20, stored as the whole 1000; the February 50 would make it 1050.
            Assert.Equal(1000m, DataMethods.gcGetDBValue(moClientInfo, "Amount", "tdVATDeclarationListPos", "ListID=" + lListID + " AND VATPosNr='81'", 0m));
            // -1 marks that the covered period is not closed, as mPeriods left 2096001 open.
            Assert.Equal(-1, DataMethods.glGetDBValue(moClientInfo, "IsNotPeriodClosed", "tdVATDeclarationList", "ListID=" + lListID, 0));
            Assert.True(VATDeclaration.gbExistsVATDeclaration(moClientInfo, 2096, 0, 1));
        }

        [Fact]
        public void Camt053ReadsBookedEntriesWithSignCounterpartyAndText()
        {
            List<DynamicObject> aoRows = mReadCamt(false);
            // The pending 9.99 entry is skipped, leaving the credit and the debit.
            Assert.Equal(2, aoRows.Count);
            Assert.Equal(250.00m, aoRows[0].get_cProp("ValuePayed", 0));
            Assert.Equal(new DateTime(2026, 3, 1), aoRows[0].get_dtProp("BookingDate", DateTime.MinValue));
            Assert.Equal("DE89370400440532013000", aoRows[0].get_sProp("FromBankIBAN", ""));
            Assert.Equal("Muster GmbH", aoRows[0].get_sProp("FromName1", ""));
            // The transaction's own servicer reference T1 is taken, not the entry reference R1.
            Assert.Equal("T1", aoRows[0].get_sProp("PaymentRefInfo", ""));
            Assert.StartsWith("RE 4711", aoRows[0].get_sProp("RefText", ""));
            // charges folded into the debit: -(100.00 + 1.50); BIC/account id split
            Assert.Equal(-101.50m, aoRows[1].get_cProp("ValuePayed", 0));
            // The creditor's other-id 37040044/532013000 gives the part after the slash as the
            // account number.
            Assert.Equal("532013000", aoRows[1].get_sProp("FromBankAccountNumber", ""));
            Assert.Equal("Lieferant AG", aoRows[1].get_sProp("FromName1", ""));
        }

        [Fact]
        public void Camt053ShowsChargesAsOwnRecordBeforeTheirBooking()
        {
            List<DynamicObject> aoRows = mReadCamt(true);
            // With charges shown apart, a −1.50 charge row comes before the −100.00 instructed
            // amount instead of one −101.50 row.
            Assert.Equal(3, aoRows.Count);
            Assert.Equal(-1.50m, aoRows[1].get_cProp("ValuePayed", 0));
            Assert.Equal(-100.00m, aoRows[2].get_cProp("ValuePayed", 0));
        }

        [Fact]
        public void Camt053V02ReadsTheNamespaceFromTheDocumentAndSkipsPendingEntries()
        {
            var oXml = new Sys.Xml.XmlDocument();
            // The 001.02 layout gives the status as plain text in Sts instead of an Sts/Cd
            // element, and it has no IBAN or balances.
            Assert.True(oXml.loadXML(@"<Document xmlns=""urn:iso:std:iso:20022:tech:xsd:camt.053.001.02""><BkToCstmrStmt><GrpHdr><MsgId>M2</MsgId><CreDtTm>2026-03-02T08:00:00</CreDtTm></GrpHdr>
              <Stmt><Id>S2</Id><CreDtTm>2026-03-02T08:00:00</CreDtTm>
               <Ntry><Amt Ccy=""EUR"">80.00</Amt><CdtDbtInd>DBIT</CdtDbtInd><Sts>BOOK</Sts><BookgDt><Dt>2026-03-01</Dt></BookgDt><ValDt><Dt>2026-03-01</Dt></ValDt><AddtlNtryInf>Lastschrift</AddtlNtryInf></Ntry>
               <Ntry><Amt Ccy=""EUR"">5.00</Amt><CdtDbtInd>CRDT</CdtDbtInd><Sts>PDNG</Sts><BookgDt><Dt>2026-03-02</Dt></BookgDt><ValDt><Dt>2026-03-02</Dt></ValDt></Ntry>
              </Stmt></BkToCstmrStmt></Document>"));
            var oCamt = new Camt053_001_02(oXml);
            List<DynamicObject> aoRows = ((IDocument)oCamt).ParameterList(moClientInfo);
            Assert.Single(aoRows);
            Assert.Equal(-80.00m, aoRows[0].get_cProp("ValuePayed", 0));
            Assert.Equal("Lastschrift", aoRows[0].get_sProp("RefText", ""));
            // The statement date is the creation time of the Stmt element.
            Assert.Equal(new DateTime(2026, 3, 2, 8, 0, 0), oCamt.StatementDate);
        }

        [Fact]
        public void TransferQueueAddsOrResetsTheEntryButLeavesOneInProgress()
        {
            // Deleting the queue settings makes the queue work without configured application or
            // transfer types.
            Exec("DELETE FROM tdTransferAccounting WHERE ItemID=99801; DELETE FROM tdTransferAccountingSettings WHERE Setting IN ('Application','TransferType','TransferTypePurchase');");
            Assert.True(AccTransfer.gbAddTransferItem(moClientInfo, 2, 99801, new DateTime(2026, 3, 1)));
            // A newly added item gets status 0 and a positive transfer id.
            Assert.Equal(0, AccTransfer.glGetTransferStatus(moClientInfo, 2, 99801));
            int lTransferID = AccTransfer.glGetTransferID(moClientInfo, 2, 99801);
            Assert.True(lTransferID > 0);
            Exec("UPDATE tdTransferAccounting SET TransferStatus=2 WHERE ItemID=99801");
            // An item with status 2 is reset to 0 and keeps its transfer id rather than gaining a
            // second row.
            Assert.True(AccTransfer.gbAddTransferItem(moClientInfo, 2, 99801, new DateTime(2026, 3, 1)));
            Assert.Equal(0, AccTransfer.glGetTransferStatus(moClientInfo, 2, 99801));
            Assert.Equal(lTransferID, AccTransfer.glGetTransferID(moClientInfo, 2, 99801));
            Exec("UPDATE tdTransferAccounting SET TransferStatus=1 WHERE ItemID=99801");
            // Status 1 makes the add fail and leaves the entry as it is.
            Assert.False(AccTransfer.gbAddTransferItem(moClientInfo, 2, 99801, new DateTime(2026, 3, 1)));
            Assert.Equal(1, AccTransfer.glGetTransferStatus(moClientInfo, 2, 99801));
        }

        [Fact]
        public void BankDataCheckProcessStoresTheMandateCheckCode()
        {
            // dtOld lies 40 months back, beyond the 36-month limit the checks below rely on.
            DateTime dtYearAgo = DateTime.Today.AddYears(-1), dtOld = DateTime.Today.AddMonths(-40);
            Exec($@"DELETE FROM tdBankData WHERE BankDataID BETWEEN 99801 AND 99804; DELETE FROM tdCustomers WHERE CustomerID=99801;
                DELETE FROM tdDebitAdviceBatchPos WHERE PosID=99801; DELETE FROM tdDebitAdviceBatches WHERE BatchID=99801;
                INSERT INTO tdCustomers (CustomerID, CustomerNumber, Division, InActive) VALUES (99801, 'K99801', 0, 0);
                INSERT INTO tdBankData (BankDataID, CustomerID, BankIBAN, SEPAMandat, SEPADate, DefaultBank) VALUES
                 (99801, 99801, 'DE89370400440532013000', 'M-1', '{dtYearAgo:yyyy-MM-dd}', -1),
                 (99802, 99801, 'DE89370400440532013000', '', '{dtYearAgo:yyyy-MM-dd}', -1),
                 (99803, 99801, 'DE89370400440532013000', 'M-3', '{dtOld:yyyy-MM-dd}', -1),
                 (99804, 99801, 'DE89370400440532013000', 'M-4', '{dtOld:yyyy-MM-dd}', -1);
                INSERT INTO tdDebitAdviceBatches (BatchID, BookingDate, BatchState, OutputType) VALUES (99801, '{DateTime.Today.AddMonths(-2):yyyy-MM-dd}', -1, 2);
                INSERT INTO tdDebitAdviceBatchPos (PosID, BatchID, CustomerBankID) VALUES (99801, 99801, 99804);");
            string sMsg = "";
            Assert.True(ProcessFunctions.gbRunServerProcess(moClientInfo, "BankDataCheck", "99801;99801;;0;1;0;0", ref sMsg), sMsg);
            // -9 shows a missing bank data row, apart from every code the process writes.
            int mlCode(int lID) => DataMethods.glGetDBValue(moClientInfo, "ErrorCodeID", "tdBankData", "BankDataID=" + lID, -9);
            Assert.Equal(0, mlCode(99801));
            // The row with an empty mandate reference gets code 1.
            Assert.Equal(1, mlCode(99802));
            Assert.Equal(4, mlCode(99803)); // older than 36 months, never collected
            Assert.Equal(0, mlCode(99804)); // older, but collected within 36 months
        }

        [Fact]
        public void DirectDebitEventWritesOnePain008BlockPerSequenceTypeAndMarksFirstAsRecurring()
        {
            DateTime dtMandate = DateTime.Today.AddYears(-1), dtDue = DateTime.Today.AddDays(5);
            // Creditor account 99801 collects from customer 99802, who has two mandates: 99811
            // with sequence type 1 and 99812 with type 2, each with one batch position, 10.00 and
            // 25.50.
            Exec($@"DELETE FROM tdBankAccounts WHERE BankAccountID=99801; DELETE FROM tdAddresses WHERE AddressID IN (99801, 99802); DELETE FROM tdCustomers WHERE CustomerID=99802;
                DELETE FROM tdBankData WHERE BankDataID IN (99811, 99812); DELETE FROM tdOpenItemsDebtMain WHERE OpenItemID IN (99811, 99812);
                DELETE FROM tdDebitAdviceBatches WHERE BatchID=99802; DELETE FROM tdDebitAdviceBatchPos WHERE BatchID=99802;
                DELETE FROM tdGeneralProperties WHERE PropertyName IN ('SEPA.CI', 'SEPA.Version', 'SEPA.CheckBIC', 'SEPA.Convert');
                INSERT INTO tdGeneralProperties (PropertyName, FiscalYear, DivisionNr, PropertyValue) VALUES
                 ('SEPA.CI', 0, 1, 'DE98ZZZ09999999999'), ('SEPA.Version', 0, 1, '5'), ('SEPA.CheckBIC', 0, 1, '1'), ('SEPA.Convert', 0, 1, '-1');
                INSERT INTO tdAddresses (AddressID, Name1) VALUES (99801, 'Muster GmbH'), (99802, 'Kunde Eins');
                INSERT INTO tdBankAccounts (BankAccountID, IBAN, AddressID) VALUES (99801, 'DE02120300000000202051', 99801);
                INSERT INTO tdCustomers (CustomerID, CustomerNumber, AddressID) VALUES (99802, 'K99802', 99802);
                INSERT INTO tdBankData (BankDataID, CustomerID, BankIBAN, SEPAMandat, SEPADate, SEPASequenceType) VALUES
                 (99811, 99802, 'DE89370400440532013000', 'M-11', '{dtMandate:yyyy-MM-dd}', 1), (99812, 99802, 'DE89370400440532013000', 'M-12', '{dtMandate:yyyy-MM-dd}', 2);
                INSERT INTO tdOpenItemsDebtMain (OpenItemID, CustomerID, OpenItemNr) VALUES (99811, 99802, 'RE-11'), (99812, 99802, 'RE-12');
                INSERT INTO tdDebitAdviceBatches (BatchID, BatchNumber, DueDate) VALUES (99802, 'L 7', '{dtDue:yyyy-MM-dd}');
                INSERT INTO tdDebitAdviceBatchPos (PosID, BatchID, OpenItemID, CustomerBankID, CurrUnit, DebitAdviceAmount) VALUES
                 (99811, 99802, 99811, 99811, 'EUR', 10.00), (99812, 99802, 99812, 99812, 'EUR', 25.50);");
            var oDyn = new DynamicObject();
            oDyn.set_Prop("OutputType", 2);
            oDyn.set_Prop("BatchID", 99802);
            oDyn.set_Prop("BankAccountID", 99801);
            oDyn.set_Prop("BookingDate", DateTime.Today);
            // The output event does its work on oDyn's properties; its handler reports a problem
            // through the Error property, checked next.
            Assert.True(SysEvents.gbRaiseBeforeEventObject(moClientInfo, "DebitAdviceBatches", "Output", "", oDyn), moClientInfo.oErrors.sErrText());
            Assert.False(oDyn.get_bProp("Error", false), moClientInfo.oErrors.sErrText());
            // The file name is SEPA plus the batch number L 7 without its space, plus .xml.
            Assert.Equal("SEPAL7.xml", DataMethods.gsGetDBValue(moClientInfo, "OutputFileName", "tdDebitAdviceBatches", "BatchID=99802", ""));
            string sXml;
            using (var oConn = new NpgsqlConnection(Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador"))
            {
                oConn.Open();
                // OutputContent is read as bytes and decoded as UTF-8 before parsing.
                sXml = Encoding.UTF8.GetString((byte[])new NpgsqlCommand("SELECT OutputContent FROM tdDebitAdviceBatches WHERE BatchID=99802", oConn).ExecuteScalar());
            }
            var oDoc = new System.Xml.XmlDocument();
            oDoc.LoadXml(sXml);
            var oNs = new System.Xml.XmlNamespaceManager(oDoc.NameTable);
            oNs.AddNamespace("p", "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02");
            // Worked example: the group control sum is 10.00 + 25.50 = 35.50, and the FRST block
            // holds only the 10.00 of the mandate with sequence type 1.
            Assert.Equal("35.50", oDoc.SelectSingleNode("//p:GrpHdr/p:CtrlSum", oNs).InnerText);
            Assert.Equal("10.00", oDoc.SelectSingleNode("//p:PmtInf[p:PmtTpInf/p:SeqTp='FRST']/p:CtrlSum", oNs).InnerText);
            Assert.Equal("RE-12", oDoc.SelectSingleNode("//p:PmtInf[p:PmtTpInf/p:SeqTp='RCUR']//p:Ustrd", oNs).InnerText);
            // The creditor identifier from SEPA.CI appears under the creditor scheme id.
            Assert.Equal("DE98ZZZ09999999999", oDoc.SelectSingleNode("//p:CdtrSchmeId//p:Id/p:PrvtId/p:Othr/p:Id", oNs).InnerText);
            // After the output the first-collection mandate is switched to 2, so its next
            // collection is sent as recurring.
            Assert.Equal(2, DataMethods.glGetDBValue(moClientInfo, "SEPASequenceType", "tdBankData", "BankDataID=99811", 0));
        }

        [Fact]
        public void DatevLedgerTransferUploadsTheListedFilesIntoOneFinalizedJob()
        {
            // Two files with the same name, so the upload has to tell them apart; the test expects
            // the file id added to each name.
            Exec(@"DELETE FROM tdTransferAccountingFiles WHERE FileID IN (99801, 99802);
                INSERT INTO tdTransferAccountingFiles (FileID, FileName, FileContent) VALUES (99801, 'EXTF_Buchungsstapel.csv', 'EXTF;700'), (99802, 'EXTF_Buchungsstapel.csv', 'EXTF;700');");
            ClientValues.gbClearClientValueList(moClientInfo, "DATEVOnline_AccountingFileTransferList");
            // The process reads the file ids to send from this client value list, cleared first so
            // only these two are listed.
            ClientValues.gbSetClientValue(moClientInfo, "DATEVOnline_AccountingFileTransferList", "99801;99802");
            // The server listens locally on port 8093 and is disposed at the end of the block,
            // after its jobs have been checked.
            using (var oServer = new dorrador.Stubs.Datev.DatevOnlineServer("http://127.0.0.1:8093/datev/"))
            {
                string sMsg = "";
                Assert.True(ProcessFunctions.gbRunServerProcess(moClientInfo, "DATEVLedgerTransferProcess", "AccountingFileTransferList;;12345;;4711", ref sMsg), sMsg);
                // Both files end up in a single job that reached the ready state, in list order.
                Assert.Single(oServer.ReadyJobs);
                foreach (string sJob in oServer.ReadyJobs)
                    Assert.Equal(new[] { "EXTF_Buchungsstapel_99801.csv", "EXTF_Buchungsstapel_99802.csv" }, oServer.Jobs[sJob].ConvertAll(o => o.Key).ToArray());
            }
            // The process leaves a summary with the file count in a client value named after the
            // list.
            Assert.Equal("2 Dateien wurden an DATEV übergeben.", ClientValues.gsGetClientValue(moClientInfo, "DATEVOnline_Transfer_AccountingFileTransferListInfo"));
        }
    }
}
