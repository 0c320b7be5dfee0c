/*
 * Exercises timer-driven jobs, the Exchange connector and CRM and appointment helpers against a
 * real database, logged in as a freshly seeded user BGT. The constructor clears BGT and every
 * Exchange table, stores the EWS URL as a general property and maps BGT to database bgtest, then
 * logs in. RaiseTimer fires the same Timer before-event for bgtest that drives the task sync and
 * the file mover. Most tests seed their own rows, act through the application API and then assert
 * through Value or the DataMethods count and value readers.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base.ExchangeConnector;
using Microsoft.Exchange.WebServices.Data;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Base.General (023), Exchange connector (022, against the local mailbox stand-in), CRM.Main (025).</summary>
    public sealed class BaseGeneralTests : IDisposable
    {
        private const string msApp = "BaseGeneralTests";
        /// <summary>
        /// The same URL is stored as ExchangeURL in the general properties and used by the tests'
        /// own EWS client, so the sync code and the assertions reach the same endpoint.
        /// </summary>
        private const string msURL = "https://127.0.0.1/EWS/Exchange.asmx";
        private readonly ClientInfo moClientInfo;

        public BaseGeneralTests()
        {
            // Whole Exchange tables are emptied, not just BGT's rows, so the connection with ID 1
            // that the sync test inserts is the only one present. Tasks 9000 to 9099 and BGT's
            // tasks are cleared so the sync finds no stale local tasks.
            Exec(@"DELETE FROM tsUsers WHERE UserInitials='BGT'; DELETE FROM tsUserDatabases WHERE UserID='BGT';
                DELETE FROM tdGeneralProperties WHERE PropertyName='ExchangeURL'; INSERT INTO tdGeneralProperties (PropertyName, PropertyValue) VALUES ('ExchangeURL', '" + msURL + @"');
                INSERT INTO tsUserDatabases (UserID, DatabaseName) VALUES ('BGT', 'bgtest');
                DELETE FROM tdExchangeConnections; DELETE FROM tdExchangeRecordItems; DELETE FROM tdExchangeFolders; DELETE FROM tdExchangePendingDeletes;
                DELETE FROM tsTasks WHERE TaskID BETWEEN 9000 AND 9099 OR UserName='BGT';");
            // The user row must exist before goCreateClientInfo logs in. The stored hash is built
            // from the initials and the plain password, while the login call receives that
            // password through gsEncryptString.
            Exec("INSERT INTO tsUsers (UserInitials, UserName, UserPwd, UserLanguage, InActive) VALUES ('BGT', 'basegeneral', '"
                + UserPwd.gsGetPWDHash(null, "BGT", "secret") + "', 'D', 0)");
            moClientInfo = ClientInfoMethods.goCreateClientInfo("basegeneral", StringFunctions.gsEncryptString("secret"), msApp);
        }

        public void Dispose()
        {
            // Logs off while the BGT user still exists, and only then removes the seeded rows.
            ClientLogin.gbLogoff(moClientInfo);
            Exec(@"DELETE FROM tsUsers WHERE UserInitials='BGT'; DELETE FROM tsUserDatabases WHERE UserID='BGT'; DELETE FROM tdGeneralProperties WHERE PropertyName='ExchangeURL';
                DELETE FROM tdExchangeConnections; DELETE FROM tdExchangeRecordItems; DELETE FROM tdExchangeFolders; DELETE FROM tsTasks WHERE UserName='BGT';");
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
        /// Reads one field through the application's data layer and passes an empty string as the
        /// last argument, so the tests treat an empty result as no row or no value.
        /// </summary>
        private string Value(string sField, string sTable, string sWhere) => DataMethods.gsGetDBValue(moClientInfo, sField, sTable, sWhere, "");

        /// <summary>
        /// Raises the Timer before-event with an XML parameter block naming bgtest, the database
        /// that the constructor maps to BGT. The returned flag and message are ignored, so a
        /// failing run shows up only in the asserts that follow.
        /// </summary>
        private void RaiseTimer()
        {
            var oParams = new DynamicObject();
            oParams.set_Prop("DBName", "bgtest");
            string sMsg = "";
            SysEvents.gbRaiseBeforeEvent(moClientInfo, "Timer", "TimerEvent", oParams.gsXml(), ref sMsg);
        }

        [Fact]
        public void TimerSyncsTasksBothWaysWithTheMailboxAndTracksChanges()
        {
            // Six hex characters from a new Guid give each run its own mail address, and so its
            // own mailbox, with nothing left over from earlier runs.
            string sMail = "bgt" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.test";
            Exec("INSERT INTO tdExchangeConnections (ExchangeConnectionID, ConnectionDesc, Mailaddress, Loginname, LoginPassword, OwnerUserInitial, SyncDataType, SyncDirection, TransferPreviousItems) " +
                 "VALUES (1, 'Aufgaben', '" + sMail + "', '" + sMail + "', '', 'BGT', 'Task', 3, -1)");
            // Local task 9001 is stored with Importance 2, and after the first sync the mailbox
            // copy is expected to carry Importance.High.
            Exec("INSERT INTO tsTasks (TaskID, UserName, CreatorName, TaskDesc, TaskText, TaskDate, TaskDueDate, CreationDate, ResourcePlanningID, TaskSeriesID, Importance) " +
                 "VALUES (9001, 'BGT', 'BGT', 'Angebot schreiben', 'bis Freitag', now(), now() + interval '1 day', now(), NULL, NULL, 2)");
            RaiseTimer();

            // After the first run, the link table must hold the Exchange item id for local task
            // 9001. That id is then used to look the item up directly in the mailbox.
            string sItemID = Value("ExchangeItemID", "tdExchangeRecordItems", "ExchangeConnectionID=1 AND EntityID=6600 AND RecordID=9001");
            Assert.NotEqual("", sItemID);
            // A separate EWS client with the same address and an empty password checks the mailbox
            // without going through the sync code.
            var oService = new ExchangeService(ExchangeVersion.Exchange2013) { Url = new Uri(msURL), Credentials = new System.Net.NetworkCredential(sMail, "") };
            var oFound = oService.FindItems(WellKnownFolderName.Tasks, new SearchFilter.IsEqualTo(ItemSchema.Id, sItemID), new ItemView(5));
            Assert.Equal(1, oFound.TotalCount);
            var oTask = (Microsoft.Exchange.WebServices.Data.Task)oFound.Items[0];
            Assert.Equal("Angebot schreiben", oTask.Subject);
            Assert.Equal(Importance.High, oTask.Importance);
            Assert.NotEqual("", Value("SyncState", "tdExchangeConnections", "ExchangeConnectionID=1"));

            // changed in the mail client: the next run brings the change back; a new server task becomes a local one
            oTask.Subject = "Angebot verschickt";
            // AlwaysOverwrite writes the new subject even if the server copy changed in between.
            oTask.Update(ConflictResolutionMode.AlwaysOverwrite);
            var oNew = new Microsoft.Exchange.WebServices.Data.Task(oService) { Subject = "Rückruf Kunde", StartDate = DateTime.Today, DueDate = DateTime.Today.AddDays(2) };
            oNew.Save(new FolderId(WellKnownFolderName.Tasks));
            RaiseTimer();
            Assert.Equal("Angebot verschickt", Value("TaskDesc", "tsTasks", "TaskID=9001"));
            // The task created in the mailbox is found by its subject and by the connection it
            // came in through. It must belong to BGT, the connection's OwnerUserInitial.
            Assert.Equal("BGT", Value("UserName", "tsTasks", "TaskDesc='Rückruf Kunde' AND ImportedFromExchangeConnectionID=1"));
            // ErrorCount stays at "0" only if neither timer run recorded a failure on the
            // connection.
            Assert.Equal("0", Value("ErrorCount", "tdExchangeConnections", "ExchangeConnectionID=1"));
        }

        [Fact]
        public void ConnectionTestReadsTheCalendarsAndFailsWithoutAMailDomain()
        {
            // The URL goes in by ref and must come back unchanged after a successful check.
            string sURL = msURL;
            Assert.True(ExchangeMethods.gbCheckExchangeConnection(moClientInfo, "test@example.test", "test", "pw", ref sURL));
            Assert.Equal(msURL, sURL);
            // The check writes a folder row for the address, with the calendar's name stored as
            // PublicFolderName and isPublic 0.
            Assert.Equal("Calendar", Value("PublicFolderName", "tdExchangeFolders", "Mailaddress='test@example.test' AND FolderType='Calendars' AND isPublic=0"));
            string sNoDomain = msURL;
            // An address with no domain part must make the check fail.
            Assert.False(ExchangeMethods.gbCheckExchangeConnection(moClientInfo, "test", "test", "pw", ref sNoDomain));
        }

        [Fact]
        public void IbanProcessFillsMissingIbansAndLogsEachBankAccount()
        {
            // The Country property is set to D, and two bank rows are created. Row 9101 has a bank
            // number written with spaces and a numeric account. Row 9102 has no bank number and a
            // non-numeric account.
            Exec(@"DELETE FROM tdBankData WHERE BankDataID IN (9101,9102); DELETE FROM tdCustomers WHERE CustomerID=9100; DELETE FROM tdIBANBatchPos WHERE BankDataID IN (9101,9102);
                DELETE FROM tdGeneralProperties WHERE PropertyName='Country'; INSERT INTO tdGeneralProperties (PropertyName, PropertyValue) VALUES ('Country', 'D');
                INSERT INTO tdCustomers (CustomerID, CustomerNumber) VALUES (9100, 'K9100');
                INSERT INTO tdBankData (BankDataID, CustomerID, BankNumber, BankAccountNumber) VALUES (9101, 9100, '370 400 44', '532013000'), (9102, 9100, '', 'abc');");
            string sMsg = "";
            // With chkUpdateData set, the computed IBAN is written into tdBankData, as the next
            // assert checks. The customer range K9100 to K9100 keeps the run to the fixture
            // customer.
            Assert.True(ProcessFunctions.gbRunServerProcess(moClientInfo, "IBANProcess", "<p><chkUpdateData>-1</chkUpdateData><cboCountry>DE</cboCountry><txtCustomerFromExt>K9100</txtCustomerFromExt><txtCustomerToExt>K9100</txtCustomerToExt></p>", ref sMsg), sMsg);
            // The expected value is DE and two check digits, followed by the bank number with its
            // spaces removed (37040044) and the account left-padded to ten digits (0532013000).
            Assert.Equal("DE89370400440532013000", Value("BankIBAN", "tdBankData", "BankDataID=9101"));
            // Each bank row gets its own batch log entry. The convertible row and the unusable row
            // end in different CheckState values.
            Assert.Equal("2", Value("CheckState", "tdIBANBatchPos", "BankDataID=9101"));
            Assert.Equal("3", Value("CheckState", "tdIBANBatchPos", "BankDataID=9102"));
            Exec("DELETE FROM tdBankData WHERE BankDataID IN (9101,9102); DELETE FROM tdCustomers WHERE CustomerID=9100; DELETE FROM tdGeneralProperties WHERE PropertyName='Country';");
        }

        [Fact]
        public void TimerMovesDueFilesAndSchedulesTheNextRun()
        {
            // A random suffix under the temp path keeps parallel or repeated runs from sharing
            // directories.
            string sDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bgtmove" + Guid.NewGuid().ToString("N").Substring(0, 6));
            // Both paths end with a directory separator because file names are appended to them by
            // plain concatenation, here and in the stored MoveSource and MoveTarget values.
            string sSource = System.IO.Path.Combine(sDir, "in") + System.IO.Path.DirectorySeparatorChar, sTarget = System.IO.Path.Combine(sDir, "out") + System.IO.Path.DirectorySeparatorChar;
            System.IO.Directory.CreateDirectory(sSource); System.IO.Directory.CreateDirectory(sTarget);
            System.IO.File.WriteAllText(sSource + "scan1.pdf", "x");
            Exec("DELETE FROM tdMoveFiles; INSERT INTO tdMoveFiles (MoveKey, MoveSource, MoveTarget, MoveInterval) VALUES ('scan', '" + sSource + "', '" + sTarget + "', 15)");
            RaiseTimer();
            Assert.True(System.IO.File.Exists(sTarget + "scan1.pdf"));
            Assert.False(System.IO.File.Exists(sSource + "scan1.pdf"));
            // With MoveInterval 15, the next run must be scheduled more than ten minutes ahead.
            // The looser bound leaves room for the time the run itself takes.
            Assert.True(DataMethods.gdtGetDBValue(moClientInfo, "MoveNextTime", "tdMoveFiles", "MoveKey='scan'", DateTime.MinValue) > DateTime.Now.AddMinutes(10));
            Exec("DELETE FROM tdMoveFiles");
            System.IO.Directory.Delete(sDir, true);
        }

        [Fact]
        public void ExpiringTimeBalanceIsToppedUpOncePerElapsedMonthAndOldHoursExpire()
        {
            // The balance type has Amount 10 and Expires set, and the balance starts two months
            // and five days back, so the refresh must cover several periods at once.
            Exec(@"DELETE FROM tdSupportTimeBalanceActivities WHERE BalanceID=9301; DELETE FROM tdSupportTimeBalances WHERE BalanceID=9301; DELETE FROM tdSupportTimeBalanceTypes WHERE TypeID=9301;
                INSERT INTO tdSupportTimeBalanceTypes (TypeID, Interval, Expires, Amount) VALUES (9301, 3, -1, 10);
                INSERT INTO tdSupportTimeBalances (BalanceID, CustomerID, TypeID, StartDate) VALUES (9301, 9300, 9301, current_date - interval '2 months 5 days');");
            Assert.True(dorrador.TalsaLor.CRM.Main.SupportTimeBalanceActivity.gbRefresh(moClientInfo, 9300));
            // Five rows in total, two of them expiries of -10. For the sum to be 10, the other
            // three rows must add up to 30, that is three top-ups of 10 against 20 expired hours.
            Assert.Equal(5, DataMethods.glGetDBCount(moClientInfo, "tdSupportTimeBalanceActivities", "BalanceID=9301"));
            Assert.Equal(2, DataMethods.glGetDBCount(moClientInfo, "tdSupportTimeBalanceActivities", "BalanceID=9301 AND Type=2 AND Amount=-10"));
            Assert.Equal(10m, DataMethods.gcGetDBValue(moClientInfo, "SUM(Amount)", "tdSupportTimeBalanceActivities", "BalanceID=9301"));
            // A second refresh with no time passed must add nothing, so the row count stays at
            // five.
            Assert.True(dorrador.TalsaLor.CRM.Main.SupportTimeBalanceActivity.gbRefresh(moClientInfo, 9300));
            Assert.Equal(5, DataMethods.glGetDBCount(moClientInfo, "tdSupportTimeBalanceActivities", "BalanceID=9301"));
            Exec("DELETE FROM tdSupportTimeBalanceActivities WHERE BalanceID=9301; DELETE FROM tdSupportTimeBalances WHERE BalanceID=9301; DELETE FROM tdSupportTimeBalanceTypes WHERE TypeID=9301;");
        }

        [Fact]
        public void DailyAppointmentSeriesWritesOneElementPerDayUpToItsEndDate()
        {
            var oApp = new dorrador.TalsaLor.Base.General.Appointment();
            Assert.True(oApp.gbNew(moClientInfo));
            // The series starts tomorrow at 09:00, so every element lies in the future.
            DateTime dtStart = DateTime.Today.AddDays(1).AddHours(9);
            oApp.oMember.set_Prop("TaskDesc", "Daily Standup BGT");
            oApp.oMember.set_Prop("TaskDate", dtStart);
            oApp.oMember.set_Prop("TaskDueDate", dtStart.AddMinutes(15));
            oApp.oMember.set_Prop("TaskCycle", 1);
            oApp.oMember.set_Prop("SeriesDayMode", 0);
            oApp.oMember.set_Prop("SeriesDayCount", 1);
            // With SeriesDayCount 1 and the end date three days after the start, elements fall on
            // the start day plus one, two and three.
            oApp.oMember.set_Prop("SeriesEndDate", dtStart.Date.AddDays(3));
            int lTaskID = oApp.glSave(moClientInfo);
            Assert.True(lTaskID > 0, moClientInfo.oErrors.sErrText());
            string sSeries = Value("TaskSeriesID", "tsTasks", "TaskID=" + lTaskID);
            // The saved appointment is the series head. The three other rows in the series are the
            // generated elements, marked TaskCycle 0.
            Assert.Equal(3, DataMethods.glGetDBCount(moClientInfo, "tsTasks", "TaskSeriesID=" + sSeries + " AND TaskID<>" + lTaskID + " AND TaskCycle=0"));
            // The latest TaskDate in the series equals the end date at 09:00, so the last day is
            // included.
            Assert.Equal(dtStart.AddDays(3), DataMethods.gdtGetDBValue(moClientInfo, "MAX(TaskDate)", "tsTasks", "TaskSeriesID=" + sSeries, DateTime.MinValue));
            // Deleting the serial elements leaves only the head in the series, which is why the
            // final cleanup also removes the tsTaskSeries row.
            Assert.True(dorrador.TalsaLor.Base.General.AppointmentTools.gbDeleteSerialElements(moClientInfo, lTaskID));
            Assert.Equal(1, DataMethods.glGetDBCount(moClientInfo, "tsTasks", "TaskSeriesID=" + sSeries));
            Exec("DELETE FROM tsTasks WHERE TaskSeriesID=" + sSeries + "; DELETE FROM tsTaskSeries WHERE TaskSeriesID=" + sSeries);
        }
    }
}
