/*
 * Tests the main layer against the database with the admin login. The constructor registers a test
 * entity and a delete rule that deletes the row given as $1. It also seeds two items, the second
 * with a LinkCount of 1, and Dispose drops it all. Tests check that login compares the password
 * exactly and that gbDeleteEntity runs the registered rules, which a veto rule can stop. They also
 * check that gbRunServerProcess calls an IServerProcess's steps in a fixed order while the process
 * keeps a running total in a client value.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Sys.Main on the database: login, an event of 047 reaching its registered handler, its veto, the process runner.</summary>
    public sealed class SysMainTests : IDisposable
    {
        private const string msApp = "SysMainTests";
        private readonly ClientInfo moClientInfo;

        public SysMainTests()
        {
            // Entity and rule rows are cleared before insertion, so a run that did not reach
            // Dispose leaves nothing behind to collide with.
            Exec(@"CREATE TABLE IF NOT EXISTS tdSysMainTestItems (ItemID int, LinkCount int);
                DELETE FROM tdSysMainTestItems; DELETE FROM tsEntities WHERE EntityID=99901; DELETE FROM tsEntityDelete WHERE EntityName='SysMainTestItems';
                INSERT INTO tsEntities (EntityID, EntityName, DBTableName, DBIndexField) VALUES (99901, 'SysMainTestItems', 'tdSysMainTestItems', 'ItemID');
                INSERT INTO tsEntityDelete (EntityName, DeleteIndex, TrueAction, DataSource)
                  VALUES ('SysMainTestItems', 2, 'DELETE FROM tdSysMainTestItems WHERE ItemID=$1', 0);
                INSERT INTO tdSysMainTestItems VALUES (1, 0), (2, 1);");
            // Returns null on a failed login, as the login test shows, hence the null check in
            // Dispose.
            moClientInfo = Tools.goLoginUser("admin", "admin", "dorrador", msApp);
        }

        public void Dispose()
        {
            if (moClientInfo != null) ClientLogin.gbLogoff(moClientInfo);
            Exec("DROP TABLE tdSysMainTestItems; DELETE FROM tsEntities WHERE EntityID=99901; DELETE FROM tsEntityDelete WHERE EntityName='SysMainTestItems';");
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
        /// Counts every row of the test table.
        /// </summary>
        private int mlItems() => DataMethods.glGetDBCount(moClientInfo, "tdSysMainTestItems", "", "*");

        [Fact]
        public void LoginChecksThePasswordHashAndOpensARestorableSession()
        {
            // "Admin" differs from the stored password only in case and is refused.
            Assert.Null(Tools.goLoginUser("admin", "Admin", "dorrador", msApp));
            Assert.NotNull(moClientInfo);
            // The session user is the initials ADM, also after restoring the session by ClientID.
            Assert.Equal("ADM", moClientInfo.oClientProperties.sCurrentUser);
            Assert.Equal("ADM", ClientLogin.goGetClientInfo(moClientInfo.sClientID, msApp).oClientProperties.sCurrentUser);
        }

        [Fact]
        public void DeleteEntityReachesTheRegisteredEntityDeleteHandler()
        {
            string sMsg = "";
            // Only the rule at index 2 exists here; it deletes item 1 and leaves item 2.
            Assert.True(EntitiesT.gbDeleteEntity(moClientInfo, "SysMainTestItems", 1, ref sMsg), sMsg);
            Assert.Equal(1, mlItems());
        }

        [Fact]
        public void HandlerVetoStopsTheDeleteWithItsMessage()
        {
            // The rule at index 1 finds item 2 because its LinkCount is 1, and its EXIT action
            // stops the delete with the message. The count stays 2, so the delete at index 2 never
            // runs.
            Exec(@"INSERT INTO tsEntityDelete (EntityName, DeleteIndex, ExistsQuery, TrueAction, MessageText, DataSource)
                VALUES ('SysMainTestItems', 1, 'SELECT * FROM tdSysMainTestItems WHERE ItemID=$1 AND LinkCount>0', 'EXIT', 'Der Eintrag ist noch verknüpft.', 0)");
            string sMsg = "";
            Assert.False(EntitiesT.gbDeleteEntity(moClientInfo, "SysMainTestItems", 2, ref sMsg));
            Assert.Equal("Der Eintrag ist noch verknüpft.", sMsg);
            Assert.Equal(2, mlItems());
        }

        /// <summary>Records the steps; sums the items in a client value as the processes keep their state.</summary>
        private sealed class TestProcess : IServerProcess
        {
            /// <summary>
            /// Log of each call in order, compared whole by the tests.
            /// </summary>
            public string sSteps = "";
            /// <summary>
            /// Item ID for which bProcessItem returns false.
            /// </summary>
            public string sFailItem = "";

            public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
            {
                sSteps += "Open;";
                // Resets the running sum at the start of each run.
                return ClientValues.gbSetClientValue(oClientInfo, "SysMainTest_Sum", 0);
            }

            public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
            {
                sSteps += "List;";
                // The parameters come back unchanged as the item list, so the runner does the
                // splitting.
                sItemList = sParams;
                return true;
            }

            public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams) { sSteps += "Batch;"; return true; }

            public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
            {
                sSteps += sItemID + ";";
                // The sum is read and written through the session, so it persists from one call to
                // the next.
                ClientValues.gbSetClientValue(oClientInfo, "SysMainTest_Sum", ClientValues.glGetClientValue(oClientInfo, "SysMainTest_Sum", 0) + int.Parse(sItemID));
                return sItemID != sFailItem;
            }

            public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams) { sSteps += "EndBatch;"; return true; }

            public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel) { sSteps += "Close" + (bCancel ? "Cancel" : "") + ";"; return true; }
        }

        [Fact]
        public void RunnerDrivesTheStepsInOrderInOneSession()
        {
            var oProcess = new TestProcess();
            string sMsg = "";
            // "1;2;;4" yields items 1, 2 and 4, skipping the empty entry. The sum 1+2+4=7 is read
            // afterwards from the same session.
            Assert.True(ProcessFunctions.gbRunServerProcess(moClientInfo, oProcess, "Test", "1;2;;4", ref sMsg), sMsg);
            Assert.Equal("Open;List;Batch;1;2;4;EndBatch;Close;", oProcess.sSteps);
            Assert.Equal(7, ClientValues.glGetClientValue(moClientInfo, "SysMainTest_Sum", 0));
        }

        [Fact]
        public void FailingItemEndsTheRunAndClosesWithCancel()
        {
            var oProcess = new TestProcess { sFailItem = "2" };
            string sMsg = "";
            // Item 2 fails, so 4 is never processed and EndBatch is skipped. Close gets bCancel
            // true, and the message names the failing step.
            Assert.False(ProcessFunctions.gbRunServerProcess(moClientInfo, oProcess, "Test", "1;2;4", ref sMsg));
            Assert.Equal("Open;List;Batch;1;2;CloseCancel;", oProcess.sSteps);
            Assert.Contains("bProcessItem", sMsg);
        }
    }
}
