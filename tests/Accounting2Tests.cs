/*
 * xUnit tests for booking session positions, the BookingSession import process, the open-item
 * clearing process and reading an SNC file into a session position, all against a live PostgreSQL
 * database. Each test logs in as admin, builds or imports data through the accounting classes, and
 * then checks the rows those classes wrote with plain SQL through Exec. xUnit creates a fresh
 * instance for every test, so the constructor's delete-then-insert script resets the shared
 * fixture rows (period 2026003, accounts 98400 and 98140, journal and session 981, customer 98001,
 * collective account DebGrpAcc) before each one. Dispose logs the session off again.
 */
using System;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Accounting.AccountingImport;
using dorrador.TalsaLor.Accounting.Main;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Accounting 2: booking session positions into the journal (004), SNC import (003), asset depreciation (002), open-item clearing (049).</summary>
    public sealed class Accounting2Tests : IDisposable
    {
        /// <summary>
        /// Login session passed to every accounting call; its oErrors text is the failure message
        /// of most asserts.
        /// </summary>
        private readonly ClientInfo moClientInfo;

        public Accounting2Tests()
        {
            moClientInfo = Sys.Main.Tools.goLoginUser("admin", "admin", "dorrador", "Accounting2Tests");
            // Every insert is preceded by a delete of the same key so a rerun starts from
            // identical rows; open-item sub rows go first because they are found through their
            // main rows. Period 2026003 spans March 2026 and session 981 books into it on
            // 2026-03-10, so every position built by mNewPos lands in that period.
            Exec("DELETE FROM tdPeriods WHERE Period=2026003; INSERT INTO tdPeriods (Period, FiscalYear, StartDate, EndDate) VALUES (2026003, 2026, '2026-03-01', '2026-03-31');"
                + "DELETE FROM tdImpersonalAccounts WHERE AccountID IN (98400, 98140); INSERT INTO tdImpersonalAccounts (AccountID) VALUES (98400), (98140);"
                + "DELETE FROM tdBookingJournals WHERE JournalID=981; INSERT INTO tdBookingJournals (JournalID) VALUES (981);"
                + "DELETE FROM tdBookingSessions WHERE SessionID=981; INSERT INTO tdBookingSessions (SessionID, BookingPeriod, BookingJournalID, BookingDate) VALUES (981, 2026003, 981, '2026-03-10');"
                + "DELETE FROM tdCustomers WHERE CustomerID=98001; INSERT INTO tdCustomers (CustomerID) VALUES (98001);"
                + "DELETE FROM tdOpenItemsDebtSub WHERE OpenItemID IN (SELECT OpenItemID FROM tdOpenItemsDebtMain WHERE CustomerID=98001); DELETE FROM tdOpenItemsDebtMain WHERE CustomerID=98001;"
                + "DELETE FROM tdBookingAccounts WHERE AccountName='DebGrpAcc'; INSERT INTO tdBookingAccounts (AccountName, DivisionNr, ImpersonalAccountID) VALUES ('DebGrpAcc', 0, 98140);"
                + "DELETE FROM tdBookingJournalPos WHERE JournalID=981;");
        }

        public void Dispose()
        {
            // The constructor can throw before the field is set, so a null session is not logged
            // off.
            if (moClientInfo != null) ClientLogin.gbLogoff(moClientInfo);
        }

        private static object Exec(string sSql)
        {
            // The DORRADOR_DB environment variable overrides the local default connection; a new
            // connection is opened for every statement.
            using (var oConn = new NpgsqlConnection(Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador"))
            {
                oConn.Open();
                // Returns the first column of the first row, or null when the query yields no
                // rows; Convert.ToString turns that null into an empty string in the asserts.
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) return oCmd.ExecuteScalar();
            }
        }

        /// <summary>A new position of session 981: an invoice of cAmount to customer 98001 (debit) on revenue account 98400 (credit), with its open item.</summary>
        private SessionPos mNewPos(decimal cAmount)
        {
            // The session defaults are loaded before the fields below are set, so these values are
            // the ones that get saved.
            var oPos = new SessionPos();
            Assert.True(oPos.bInitSessionValues(moClientInfo, 981));
            // Type 2 marks the customer side and type 1 the impersonal account; the
            // $DocumentNumber$ placeholder in the text is filled in on booking, giving Beleg B-1
            // in the journal.
            foreach (var a in new (string, object)[] { ("DebitAccount", 98001), ("DebitAccountType", 2), ("CreditAccount", 98400), ("CreditAccountType", 1), ("OpenItemType", 1), ("BookingAmount", cAmount), ("DocumentNumber", "B-1"), ("BookingText", "Beleg $DocumentNumber$") })
                oPos.oMember.set_Prop(a.Item1, a.Item2);
            // Called after amount, accounts and document number are set; the booking test then
            // finds its open item as OpenItemNr B-1 with SumInvoiced 119.
            Assert.True(oPos.bInitDefaultPaymentOpenItems(moClientInfo));
            return oPos;
        }

        [Fact]
        public void BookingASessionPositionWritesBalancedJournalLinesOnce()
        {
            var oPos = mNewPos(119m);
            // The message argument makes a failed save report the collected error text.
            Assert.True(oPos.bSave(moClientInfo), moClientInfo.oErrors.sErrText());
            int lPosID = oPos.oMember.get_lProp("PosID");
            // On failure the stored PosStateText is appended to the message, since booking writes
            // its reason there.
            Assert.True(BookingMain.gbBookSessionPos(moClientInfo, lPosID), moClientInfo.oErrors.sErrText() + Exec("SELECT PosStateText FROM tdBookingSessionPos WHERE PosID=" + lPosID));
            // customer debit, revenue credit, and the customer's collective account (DebGrpAcc) debit
            Assert.Equal("98001:119.0000:0.0000|98400:0.0000:119.0000|98140:119.0000:0.0000", Convert.ToString(Exec("SELECT string_agg(AccountID || ':' || DebitAmount || ':' || CreditAmount, '|' ORDER BY JournalPosType) FROM tdBookingJournalPos WHERE SessionPosID=" + lPosID)));
            // The open item is linked to the position through BookingID, which holds the session
            // position's PosID.
            Assert.Equal("B-1:119.0000", Convert.ToString(Exec("SELECT OpenItemNr || ':' || SumInvoiced FROM tdOpenItemsDebtMain WHERE CustomerID=98001 AND BookingID=" + lPosID)));
            Assert.Equal("Beleg B-1", Convert.ToString(Exec("SELECT MIN(BookingText) FROM tdBookingJournalPos WHERE SessionPosID=" + lPosID)));
            // PosState 1 marks a booked position; the other tests show 0 after undo and 2 after a
            // failed validation.
            Assert.Equal(1, Convert.ToInt32(Exec("SELECT PosState FROM tdBookingSessionPos WHERE PosID=" + lPosID)));
            // booked once: a second run is refused and leaves state and journal as they are
            Assert.False(BookingMain.gbBookSessionPos(moClientInfo, lPosID));
            // The count stays at the three lines of the first run, so the refused second run added
            // no journal lines.
            Assert.Equal(3L, Convert.ToInt64(Exec("SELECT COUNT(*) FROM tdBookingJournalPos WHERE SessionPosID=" + lPosID)));
            Assert.Equal(1, Convert.ToInt32(Exec("SELECT PosState FROM tdBookingSessionPos WHERE PosID=" + lPosID)));
        }

        [Fact]
        public void APositionThatFailsValidationIsMarkedAndWritesNoJournal()
        {
            var oPos = mNewPos(100m);
            // With no credit account the amount has to come from the split, but the only split
            // carries 60 of the 100, so booking must reject the position.
            oPos.oMember.set_Prop("CreditAccount", 0);
            var oSplit = new SessionPosSplit();
            oSplit.bInitCreation(moClientInfo, oPos);
            oSplit.oMember.set_Prop("AccountID", 98400);
            oSplit.oMember.set_Prop("BookingAmount", 60m);
            oPos.oSplits.bAdd(oSplit);
            // Saving with these flags succeeds despite the inconsistent split; the check under
            // test happens only when booking.
            Assert.True(oPos.bSave(moClientInfo, false, true), moClientInfo.oErrors.sErrText());
            int lPosID = oPos.oMember.get_lProp("PosID");
            Assert.False(BookingMain.gbBookSessionPos(moClientInfo, lPosID));
            // The failed position is marked with state 2 and a reason text that names the split.
            Assert.Equal(2, Convert.ToInt32(Exec("SELECT PosState FROM tdBookingSessionPos WHERE PosID=" + lPosID)));
            Assert.Contains("Aufteilung", Convert.ToString(Exec("SELECT PosStateText FROM tdBookingSessionPos WHERE PosID=" + lPosID)));
            Assert.Equal(0L, Convert.ToInt64(Exec("SELECT COUNT(*) FROM tdBookingJournalPos WHERE SessionPosID=" + lPosID)));
        }

        [Fact]
        public void UndoRemovesTheJournalUnlessTheSessionIsFixed()
        {
            var oPos = mNewPos(50m);
            Assert.True(oPos.bSave(moClientInfo), moClientInfo.oErrors.sErrText());
            int lPosID = oPos.oMember.get_lProp("PosID");
            Assert.True(BookingMain.gbBookSessionPos(moClientInfo, lPosID), moClientInfo.oErrors.sErrText());
            var oLoaded = new SessionPos();
            Assert.True(oLoaded.bLoad(moClientInfo, lPosID));
            // A fixed session blocks undo; after resetting IsFixed to 0 the same loaded position
            // can be undone.
            Exec("UPDATE tdBookingSessions SET IsFixed=-1 WHERE SessionID=981");
            Assert.False(oLoaded.bUndoProcess(moClientInfo, 0));
            Exec("UPDATE tdBookingSessions SET IsFixed=0 WHERE SessionID=981");
            Assert.True(oLoaded.bUndoProcess(moClientInfo, 0), moClientInfo.oErrors.sErrText());
            // Undo deletes all journal lines of the position and returns it to the unbooked state
            // 0.
            Assert.Equal(0L, Convert.ToInt64(Exec("SELECT COUNT(*) FROM tdBookingJournalPos WHERE SessionPosID=" + lPosID)));
            Assert.Equal(0, Convert.ToInt32(Exec("SELECT PosState FROM tdBookingSessionPos WHERE PosID=" + lPosID)));
        }

        [Fact]
        public void TheBookingSessionProcessBooksPreparedImportRowsIntoAPeriodSession()
        {
            // Clears the import table and any session left from an earlier run, since the process
            // names its session SNC (2026003), the description followed by the period. Tax key 981
            // is created with a 19 percent rate for the import row.
            Exec("DELETE FROM tsTempImportBookingSession; DELETE FROM tdBookingSessions WHERE SessionDesc='SNC (2026003)';"
                + "DELETE FROM tdTaxKeys WHERE TaxKey=981; INSERT INTO tdTaxKeys (TaxKey, TaxRate) VALUES (981, 19);"
                + "INSERT INTO tsTempImportBookingSession (ImportPosID, ImportUserInitials, BookingDate, DocumentNumber, DebitAccountID, DebitAccountType, CreditAccountID, CreditAccountType, BookingAmount, TaxKey, CurrUnit, CurrRate) VALUES "
                + "(1, 'ADM', '2026-03-12', 'R-77', 98001, 2, 98400, 1, 119, '981', 'EUR', 1)");
            string sMsg = "";
            // The process takes its parameters as XML; booking date 2026-03-12 falls in period
            // 2026003, which decides the session's BookingPeriod and name.
            Assert.True(ProcessFunctions.gbRunServerProcess(moClientInfo, "BookingSession", "<r><txtSessionDesc>SNC</txtSessionDesc><txtBookingDate>2026-03-12</txtBookingDate><txtUserName/><txtBookingJournalID>981</txtBookingJournalID></r>", ref sMsg), sMsg + moClientInfo.oErrors.sErrText());
            object vntSession = Exec("SELECT SessionID FROM tdBookingSessions WHERE SessionDesc='SNC (2026003)' AND BookingJournalID=981 AND BookingPeriod=2026003");
            Assert.NotNull(vntSession);
            // the invoice row: sales tax out of the gross amount, and the customer's open item over the gross amount
            Assert.Equal("R-77:119.0000:19.0000:1", Convert.ToString(Exec("SELECT DocumentNumber || ':' || BookingAmount || ':' || TaxAmount || ':' || TaxType FROM tdBookingSessionPos WHERE SessionID=" + vntSession)));
            // The open item is written for the full gross amount of 119, not for the net 100.
            Assert.Equal("R-77:119.0000", Convert.ToString(Exec("SELECT o.OpenItemNumber || ':' || o.InvoicedAmount FROM tdBookingSessionPosOpenItems o JOIN tdBookingSessionPos p ON p.PosID=o.SessionPosID WHERE p.SessionID=" + vntSession)));
        }

        [Fact]
        public void TheClearingRunPaysTheSelectedOpenItemOnceItsPositionIsBooked()
        {
            var oInvoice = mNewPos(119m);
            // The && skips booking when the save fails, so a failed save fails this assert before
            // any booking runs.
            Assert.True(oInvoice.bSave(moClientInfo) && BookingMain.gbBookSessionPos(moClientInfo, oInvoice.oMember.get_lProp("PosID")), moClientInfo.oErrors.sErrText());
            object vntItem = Exec("SELECT OpenItemID FROM tdOpenItemsDebtMain WHERE CustomerID=98001 AND OpenItemNr='B-1'");
            // Batch 981 is tied to session 981, so the clearing process writes its payment
            // position there; old batch positions are removed first.
            Exec("DELETE FROM tdOpenItemClearingBatches WHERE BatchID=981; INSERT INTO tdOpenItemClearingBatches (BatchID, SessionID) VALUES (981, 981); DELETE FROM tdOpenItemClearingBatchPos WHERE BatchID=981");
            // The open item to clear is handed to the process through the client value
            // OpenItemClearingDebt1.
            ClientValues.gbSetClientValue(moClientInfo, "OpenItemClearingDebt1", vntItem);
            string sMsg = "";
            Assert.True(ProcessFunctions.gbRunServerProcess(moClientInfo, "OpenItemClearingProcess", "<r><Type>Debt</Type><BatchID>981</BatchID><AccountID>98140</AccountID><BookingDate>2026-03-20</BookingDate></r>", ref sMsg), sMsg);
            // The batch position records the session position the process created for the payment.
            int lPosID = Convert.ToInt32(Exec("SELECT SessionPosID FROM tdOpenItemClearingBatchPos WHERE BatchID=981"));
            // bank account debit, customer credit over the open amount: a payment of the item
            Assert.Equal("98140:98001:119.0000:2", Convert.ToString(Exec("SELECT DebitAccount || ':' || CreditAccount || ':' || BookingAmount || ':' || OpenItemType FROM tdBookingSessionPos WHERE PosID=" + lPosID)));
            // The process leaves its position unbooked; only booking it applies the payment to the
            // open item.
            Assert.True(BookingMain.gbBookSessionPos(moClientInfo, lPosID), moClientInfo.oErrors.sErrText() + Exec("SELECT PosStateText FROM tdBookingSessionPos WHERE PosID=" + lPosID));
            // Worked example: the sub rows hold 119 invoiced and 119 paid with no cash discount,
            // so 119 − 119 − 0 leaves 0.0000 open.
            Assert.Equal("0.0000", Convert.ToString(Exec("SELECT SUM(Invoiced - Payed - CashDiscount) FROM tdOpenItemsDebtSub WHERE OpenItemID=" + vntItem)));
        }

        [Fact]
        public void AnSncFileLineBecomesASessionPositionOnItsAccountsAtItsDocumentDate()
        {
            // SNC division code BK01 maps to division 1, and the accounts get numbers 4400 and
            // 1200 so the file's zero-padded 0000004400 and 0000001200 resolve to 98400 and 98140.
            Exec("DELETE FROM tdSNCDivisions; INSERT INTO tdSNCDivisions (Code, DivisionID) VALUES ('BK01', 1); DELETE FROM tdSNCRevenueExpenditureCodes;"
                + "UPDATE tdImpersonalAccounts SET AccountNumber=CASE AccountID WHEN 98400 THEN '4400' ELSE '1200' END, DivisionNr=0 WHERE AccountID IN (98400, 98140);"
                + "DELETE FROM tdBookingSessions WHERE SessionDesc='SNC (2026003)'");
            // One data line of quoted, semicolon-separated fields: debit and credit account
            // numbers, document B-SH1, date 15.03.26, division code BK01 and amount 119.00.
            string sLine = string.Join(";", new[] { "SH40", "0000004400", "0000001200", "B-SH1", "15.03.26", "Miete", "", "BK01", "EUR", "1", "2", "", "", "1", "119.00", "0.00", "119.00", "0.00" }.Select(x => "\"" + x + "\""));
            // The file is stored as a private document whose first line is the SNC header,
            // followed by the data line.
            int lDocID = Sys.Document.DocumentTools.glBin2PrivateDocument(moClientInfo, "buchungen.snc", System.Text.Encoding.Default.GetBytes("\"SNC\"\r\n" + sLine + "\r\n"), "SNC", "text/plain", 0, 0, true);
            var aoItems = Import.gbReadFile(moClientInfo, lDocID);
            Assert.Single(aoItems);
            int lSessionID = 0;
            // lSessionID starts at 0 and receives the session the import creates; the booking date
            // comes from the line's document date, not from the 2026-03-01 passed in.
            int lPosID = aoItems[0].glCreateSessionPos(moClientInfo, "SNC", 981, ref lSessionID, false, 4, 0, (int)wfEnumKBestImportBookingDateType.wfekitOrderDate, new DateTime(2026, 3, 1));
            Assert.True(lPosID > 0, moClientInfo.oErrors.sErrText());
            // Worked example: BK01 gives division 1, 4400 gives debit 98400 and 1200 gives credit
            // 98140, both type 1, and 15.03.26 becomes 2026-03-15 in period 2026003.
            Assert.Equal("1:2026003:98400:1:98140:1:119.0000:B-SH1:2026-03-15", Convert.ToString(Exec("SELECT DivisionNr || ':' || BookingPeriod || ':' || DebitAccount || ':' || DebitAccountType || ':' || CreditAccount || ':' || CreditAccountType || ':' || BookingAmount || ':' || DocumentNumber || ':' || to_char(BookingDate, 'YYYY-MM-DD') FROM tdBookingSessionPos WHERE PosID=" + lPosID)));
            Assert.Equal("SNC (2026003)", Convert.ToString(Exec("SELECT SessionDesc FROM tdBookingSessions WHERE SessionID=" + lSessionID)));
        }
    }
}
