/*
 * Tests the data layer against a live PostgreSQL database through a session for a throwaway user.
 * The constructor rebuilds the test table with five fixed rows and creates the user and a database
 * entry. Each of these steps uses its own short-lived Npgsql connection, so the fixtures are
 * committed before the session touches them. Dispose logs the session off and removes everything
 * again. Tests work through ClientInfo: its oDataConn carries transactions, and its ClientID lets
 * goGetClientInfo restore the same session state later.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Sys.Data on the database: sessions, transactions, record IDs, paging, parameters, client values.</summary>
    public sealed class SysDataTests : IDisposable
    {
        /// <summary>
        /// Application name passed both when creating the session and when restoring it by
        /// ClientID; every call here uses this same value.
        /// </summary>
        private const string msApp = "SysDataTests";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh session and fresh
        /// rows 1 to 5 named a to e.
        /// </summary>
        private readonly ClientInfo moClientInfo;

        public SysDataTests()
        {
            // Removing the table's tsRecordIDs row makes the next record ID follow the highest
            // ItemID, 5 here. IsActive holds -1 or 0, which the paging test reads back as true and
            // false.
            Exec(@"CREATE TABLE IF NOT EXISTS tdSysDataTestItems (ItemID int PRIMARY KEY, ItemName varchar(50), Amount numeric(19,4), IsActive int);
                DELETE FROM tdSysDataTestItems; DELETE FROM tsRecordIDs WHERE TableName='tdSysDataTestItems';
                INSERT INTO tdSysDataTestItems VALUES (1,'a',1.5,-1),(2,'b',2,0),(3,'c',3,-1),(4,'d',4,-1),(5,'e',5,0);
                DELETE FROM tsUsers WHERE UserInitials='SDT'; DELETE FROM tsDatabases WHERE DatabaseName='sysdatatest';
                INSERT INTO tsDatabases (DatabaseName) VALUES ('sysdatatest');");
            // The stored hash is built from the initials and the plain password. The login below
            // passes the encrypted password with the user name, not the initials.
            Exec("INSERT INTO tsUsers (UserInitials, UserName, UserPwd, UserLanguage, InActive) VALUES ('SDT', 'sysdata', '"
                + UserPwd.gsGetPWDHash(null, "SDT", "secret") + "', 'E', 0)");
            // A successful login here must yield the initials SDT as the current user, as the
            // session test checks.
            moClientInfo = ClientInfoMethods.goCreateClientInfo("sysdata", StringFunctions.gsEncryptString("secret"), msApp);
        }

        public void Dispose()
        {
            ClientLogin.gbLogoff(moClientInfo);
            Exec("DROP TABLE tdSysDataTestItems; DELETE FROM tsUsers WHERE UserInitials='SDT'; DELETE FROM tsDatabases WHERE DatabaseName='sysdatatest';");
        }

        /// <summary>
        /// Runs raw SQL outside the session's connection and transaction. DORRADOR_DB overrides the
        /// local default connection string.
        /// </summary>
        private static void Exec(string sSql)
        {
            using (var oConn = new NpgsqlConnection(Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador"))
            {
                oConn.Open();
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) oCmd.ExecuteNonQuery();
            }
        }

        /// <summary>The upsert of 047 GeneralProperties: exists → UPDATE = 1, else INSERT = 1.</summary>
        private bool mbSetName(int lID, string sName)
        {
            string sQuery = "ItemID=" + lID;
            // Existence decides between UPDATE and INSERT. Either path must report exactly one
            // affected row to return true, so a failing statement yields false.
            if (DataMethods.gbDBExists(moClientInfo, "ItemID", "tdSysDataTestItems", sQuery))
                return DataMethods2.glDBUpdate(moClientInfo, "tdSysDataTestItems", "ItemName=" + DataTools.gsStr2Sql(sName), sQuery) == 1;
            return DataMethods2.glDBExecute(moClientInfo, "INSERT INTO tdSysDataTestItems (ItemID, ItemName) VALUES (" + lID + "," + DataTools.gsStr2Sql(sName) + ")") == 1;
        }

        [Fact]
        public void SessionIsStoredAndRestoredFromItsClientID()
        {
            Assert.NotEqual("", moClientInfo.sClientID);
            Assert.Equal(0, moClientInfo.oErrors.lCount());
            Assert.True(ClientInfoMethods.gbSetClientInfoDatabase(moClientInfo, "sysdatatest", msApp));
            Assert.True(ClientInfoMethods.gbSetClientInfoSession(moClientInfo, 2, new DateTime(2024, 3, 15), 202403));

            // Restoring by ClientID must bring back the user, database, division 2, period 202403
            // and booking date set just above, so these are kept with the session and not only in
            // this object.
            ClientInfo o = ClientLogin.goGetClientInfo(moClientInfo.sClientID, msApp);
            Assert.Equal("SDT", o.oClientProperties.sCurrentUser);
            Assert.Equal("sysdatatest", o.oClientProperties.get_sCurrentDatabase(false));
            Assert.Equal(2, o.oClientProperties.lDivisionNr);
            Assert.Equal(202403, o.oClientProperties.lCurrentPeriod);
            Assert.Equal(new DateTime(2024, 3, 15), o.oClientProperties.dtBookingDate);

            // A wrong password leaves errors and an empty ClientID, and an unknown database name
            // is refused.
            ClientInfo oWrong = ClientInfoMethods.goCreateClientInfo("sysdata", StringFunctions.gsEncryptString("wrong"), msApp);
            Assert.True(oWrong.oErrors.lCount() > 0);
            Assert.Equal("", oWrong.sClientID);
            Assert.False(ClientInfoMethods.gbSetClientInfoDatabase(o, "nosuchdb", msApp));
        }

        [Fact]
        public void NestedTransactionCommitsAtTheOutermostAndRollbackUndoesAll()
        {
            var oConn = moClientInfo.oDataConn;
            // The two BeginTrans calls nest. The inner Commit does not commit, so both the rename
            // of row 1 to x and the new row 6 stay open.
            Assert.True(oConn.gbBeginTrans(moClientInfo));
            Assert.True(mbSetName(1, "x"));
            Assert.True(oConn.gbBeginTrans(moClientInfo));
            Assert.True(mbSetName(6, "f"));
            Assert.True(oConn.gbCommitTrans(moClientInfo));
            // A failing statement inside the transaction is undone alone, as on SQL Server.
            Assert.Equal(0, DataMethods2.glDBExecute(moClientInfo, "INSERT INTO tdSysDataTestItems (ItemID) VALUES (1)"));
            Assert.True(moClientInfo.oErrors.lCount() > 0);
            Assert.Equal("x", DataMethods.gsGetDBValue(moClientInfo, "ItemName", "tdSysDataTestItems", "ItemID=1"));
            // Rolling back the outer level restores a and removes row 6, undoing the work
            // committed at the inner level.
            Assert.True(oConn.gbRollbackTrans(moClientInfo));
            Assert.Equal("a", DataMethods.gsGetDBValue(moClientInfo, "ItemName", "tdSysDataTestItems", "ItemID=1"));
            Assert.False(DataMethods.gbDBExists(moClientInfo, "ItemID", "tdSysDataTestItems", "ItemID=6"));

            // A single-level transaction commits for real: five seeded rows plus row 6 give a
            // count of 6.
            Assert.True(oConn.gbBeginTrans(moClientInfo));
            Assert.True(mbSetName(6, "f"));
            Assert.True(oConn.gbCommitTrans(moClientInfo));
            Assert.Equal(6, DataMethods.glGetDBCount(moClientInfo, "tdSysDataTestItems"));
        }

        [Fact]
        public void RecordIDsFollowTheHighestKeyAndAreNotHandedOutTwice()
        {
            // Keys 1 to 5 make 6 the next ID. After the rollback the next call returns 7, so
            // advancing the counter is not undone with the transaction and 6 is not handed out
            // again.
            moClientInfo.oDataConn.gbBeginTrans(moClientInfo);
            Assert.Equal(6, RecordID.glGetNextRecordID(moClientInfo, "tdSysDataTestItems"));
            moClientInfo.oDataConn.gbRollbackTrans(moClientInfo);
            Assert.Equal(7, RecordID.glGetNextRecordID(moClientInfo, "tdSysDataTestItems"));
        }

        [Fact]
        public void PagesAreReadInOrderWithFieldsFoundInAnyCase()
        {
            // With ItemID DESC and two rows per page, page 1 holds 5 and 4 and page 2 holds 3 and
            // 2. The result is two rows starting at ItemID 3.
            Recordset rs = DataMethods.grsGetDBRecordsetPage(moClientInfo, 2, 2, "ItemID, ItemName, Amount, IsActive", "tdSysDataTestItems", "", "", "ItemID DESC");
            Assert.Equal(2, rs.RecordCount);
            // Index 1 is ItemName, the second entry of the select list. Name lookups below ignore
            // case.
            Assert.Equal("ItemName", rs[1].Name);
            Assert.Equal(3, rs["itemid"].lValue);
            Assert.Equal("c", rs["ITEMNAME"].sValue);
            Assert.Equal(3m, rs.get_Fields("Amount").cValue);
            // IsActive -1 reads as true and 0 as false.
            Assert.True(rs["IsActive"].bValue);
            rs.MoveNext();
            Assert.Equal(2, rs[0].lValue);
            Assert.False(rs["IsActive"].bValue);
            rs.MoveNext();
            Assert.True(rs.EOF);
            // The numeric column comes back as a decimal. With no row for ItemID 99, the supplied
            // default -7 is returned.
            Assert.Equal(1.5m, DataMethods.gcGetDBValue(moClientInfo, "Amount", "tdSysDataTestItems", "ItemID=1"));
            Assert.Equal(-7, DataMethods.glGetDBValue(moClientInfo, "ItemID", "tdSysDataTestItems", "ItemID=99", -7));
        }

        [Fact]
        public void QueryParamsAreCommandParameters()
        {
            // The name holds a quote, a semicolon and a comment marker. It can round-trip
            // unchanged only if it travels as a parameter value and not as SQL text.
            string sName = "O'Brien; DROP TABLE x --";
            var oParams = new QueryParams("ID", 2).AddParamString("Name", sName);
            // @ID and @Name are bound from QueryParams, and exactly one row, ItemID 2, is updated.
            Assert.Equal(1, DataMethods2.glDBUpdatePQ(moClientInfo, "tdSysDataTestItems", "ItemName=@Name", "ItemID=@ID", oParams));
            Assert.Equal(sName, DataMethods.gsGetDBValuePQ(moClientInfo, "ItemName", "tdSysDataTestItems", "ItemID=@ID", new QueryParams("ID", 2)));
            // Looking the row up by the stored name as a parameter finds ItemID 2 again.
            Assert.Equal(2, DataMethods.glGetDBValuePQ(moClientInfo, "ItemID", "tdSysDataTestItems", "ItemName=@Name", new QueryParams().AddParamString("Name", sName)));
        }

        [Fact]
        public void ClientValuesKeepAProcessStateUntilLogoff()
        {
            Assert.True(ClientValues.gbSetClientValue(moClientInfo, "SysDataTest_Batch", 17));
            // The second set overwrites the first, so 18 is read back.
            Assert.True(ClientValues.gbSetClientValue(moClientInfo, "SysDataTest_Batch", 18));
            // Values sharing a prefix and ending in _1 and _2 are read as one list, joined with
            // semicolons into 4;9.
            Assert.True(ClientValues.gbSetClientValue(moClientInfo, "SysDataTest_Items_1", "4"));
            Assert.True(ClientValues.gbSetClientValue(moClientInfo, "SysDataTest_Items_2", "9"));
            // Reading through a session restored by ClientID shows the values are kept with the
            // session and not in the object.
            ClientInfo o = ClientLogin.goGetClientInfo(moClientInfo.sClientID, msApp);
            Assert.Equal(18, ClientValues.glGetClientValue(o, "SysDataTest_Batch", 0));
            Assert.Equal("4;9", ClientValues.gsGetClientValueList(o, "SysDataTest_Items"));
            ClientValues.gbClearClientValueList(o, "SysDataTest_Items");
            Assert.Equal("", ClientValues.gsGetClientValueList(o, "SysDataTest_Items"));

            // After logoff the session cannot be restored, and the value falls back to the default
            // 0.
            Assert.True(ClientLogin.gbLogoff(o));
            Assert.Null(ClientLogin.goGetClientInfo(moClientInfo.sClientID, msApp));
            Assert.Equal(0, ClientValues.glGetClientValue(moClientInfo, "SysDataTest_Batch", 0));
        }
    }
}
