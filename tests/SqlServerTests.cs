/*
 * Checks that TSqlTranslator turns T-SQL into statements PostgreSQL runs with SQL Server's
 * results. SqlServerDb, shared by all tests of the class through IClassFixture, opens one
 * connection, loads functions.sql and creates temp tables holding a few addresses, customers,
 * prospects and tracking rows. Rows translates a query and returns its rows as arrays, while Exec
 * runs text as given, so tests translate data-changing statements themselves. Because the fixture
 * and its temp tables live across tests, a test that changes them leaves that state for the
 * others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dorrador.Stubs.SqlServer;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Session on the local PostgreSQL with functions.sql applied and a few part tables as temp tables.</summary>
    public sealed class SqlServerDb : IDisposable
    {
        /// <summary>
        /// One connection for the whole fixture: temp tables exist only in the session that created
        /// them, so every command has to use this connection.
        /// </summary>
        public readonly NpgsqlConnection oConn = new NpgsqlConnection(Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador");

        public SqlServerDb()
        {
            oConn.Open();
            string sDir = AppDomain.CurrentDomain.BaseDirectory, sFile;
            // Walks up from the output directory until functions.sql turns up directly or under
            // stubs/SqlServer; the short-circuit keeps sFile at the first path when that one
            // exists. If neither is ever found, GetDirectoryName reaches null at the root and
            // Path.Combine throws.
            while (!File.Exists(sFile = Path.Combine(sDir, "functions.sql")) && !File.Exists(sFile = Path.Combine(sDir, "stubs", "SqlServer", "functions.sql")))
                sDir = Path.GetDirectoryName(sDir.TrimEnd(Path.DirectorySeparatorChar));
            // Runs the whole script as one command before the tables are created.
            Exec(File.ReadAllText(sFile));
            // Temp tables take precedence over permanent tables of the same name in this session.
            // Address 1 has customers 10 and 11 and two prospects, address 2 the inactive customer
            // 20 (-1) and one prospect, and address 3 neither.
            Exec(@"CREATE TEMP TABLE tdAddresses (AddressID int, Name1 varchar(50), Name2 varchar(50), City varchar(50), Matchcode varchar(100), Language varchar(5), EUVATCheckDate timestamp);
                CREATE TEMP TABLE tdCustomers (CustomerID int, AddressID int, InActive int);
                CREATE TEMP TABLE tdProspects (AddressID int, ProspectNumber varchar(20));
                CREATE TEMP TABLE tdShipmentCarrierTracking (ShipmentCarrier varchar(20), TrackingNumber varchar(50), StatusInfo varchar(200), StatusDate timestamp);
                INSERT INTO tdAddresses VALUES (1, 'Müller', 'GmbH', 'Köln', NULL, 'DE', '2024-01-31'), (2, 'Meier', NULL, NULL, NULL, 'EN', NULL), (3, 'Schulz', NULL, 'Bonn', NULL, NULL, NULL);
                INSERT INTO tdCustomers VALUES (10, 1, 0), (11, 1, 0), (20, 2, -1);
                INSERT INTO tdProspects VALUES (1, 'P1'), (1, 'P2'), (2, 'P3');");
        }

        /// <summary>Runs the command text with the parameters given as name/value pairs.</summary>
        public int Exec(string sSql, params object[] vntParams)
        {
            using (var o = new NpgsqlCommand(sSql, oConn))
            {
                // Arguments come in pairs of name and value; with an odd count, reading the last
                // name's value throws IndexOutOfRangeException.
                for (int i = 0; i < vntParams.Length; i += 2) o.Parameters.AddWithValue((string)vntParams[i], vntParams[i + 1]);
                // Returns the affected row count, which the statement tests compare.
                return o.ExecuteNonQuery();
            }
        }

        /// <summary>Translates the T-SQL, runs it and returns the rows.</summary>
        public List<object[]> Rows(string sTSql)
        {
            var l = new List<object[]>();
            // Only here is the text translated; GetValues fills each array with the row's columns,
            // using DBNull.Value for NULLs.
            using (var o = new NpgsqlCommand(TSqlTranslator.gsTranslate(sTSql), oConn))
            using (var r = o.ExecuteReader())
                while (r.Read()) { var a = new object[r.FieldCount]; r.GetValues(a); l.Add(a); }
            return l;
        }

        public void Dispose() => oConn.Dispose();
    }

    public class SqlServerTests : IClassFixture<SqlServerDb>
    {
        /// <summary>
        /// Shared fixture, injected by xUnit into every test-class instance.
        /// </summary>
        readonly SqlServerDb mDb;
        public SqlServerTests(SqlServerDb oDb) { mDb = oDb; }

        [Fact]
        public void TopHintsAndNames_RunAtTheirLevel_LiteralsAndCommentsStayIntact()
        {
            // Outer TOP 2 and inner TOP 1 must each limit their own SELECT, and the NOLOCK hints,
            // brackets and dbo must not break the query. The literal and the trailing -- comment
            // contain the same constructs and must stay untouched. LIKE 's%' has to match a name
            // beginning with a capital S, as under SQL Server's usual case-insensitive collation.
            var l = mDb.Rows(@"SELECT TOP 2 a.AddressID, (SELECT TOP 1 CustomerID FROM tdCustomers c (NOLOCK) WHERE c.AddressID=a.AddressID ORDER BY CustomerID) AS CustomerID,
                a.[Language] AS [Language], '[x] WITH (NOLOCK) TOP 1 N''y''' AS Lit -- SELECT TOP 9 [z]
                FROM [dbo].[tdAddresses] a WITH (NOLOCK) WHERE a.Name1 LIKE 's%' OR a.Name1 LIKE 'M%' ORDER BY a.AddressID DESC");
            Assert.Equal(2, l.Count);
            // Descending order puts address 3 first, with no customer and no language; the doubled
            // quote inside the literal comes back as one.
            Assert.Equal(new object[] { 3, DBNull.Value, DBNull.Value, "[x] WITH (NOLOCK) TOP 1 N'y'" }, l[0]);
            // Address 2's only customer is 20; address 1 is cut off by TOP 2.
            Assert.Equal(new object[] { 2, 20, "EN" }, l[1].Take(3));
        }

        [Fact]
        public void StringForms_PlusIsNullConvertIif_BehaveAsInTSql()
        {
            // Goes through Exec, so it is translated here. ISNULL turns address 2's missing city
            // into '', giving a Matchcode ending in ', '. The change stays in the shared temp
            // table.
            mDb.Exec(TSqlTranslator.gsTranslate("UPDATE tdAddresses SET Matchcode=LEFT(ISNULL(Name1,'') + ', ' + ISNULL(City,''),100)"));
            // String + must yield NULL when either side is NULL, so coalesce falls back to Name1
            // for an address without Name2. The join condition skips customer 10, leaving 11 for
            // address 1.
            var l = mDb.Rows(@"SELECT Matchcode, coalesce(a.Name1 + ' ' + a.Name2,a.Name1,a.Name2),
                CONVERT(nvarchar(50),a.AddressID) + 'c' + CONVERT(nvarchar(50),ISNULL(c.CustomerID,0)),
                IIF(ISNULL(c.InActive,0)=-1,'x',''), LEN(N'ab  '), CAST(CAST(SUBSTRING('0042',1,4) AS INT)+1 AS VARCHAR)
                FROM tdAddresses a LEFT JOIN tdCustomers c ON c.AddressID=a.AddressID AND c.CustomerID<>10 ORDER BY a.AddressID");
            // LEN ignores trailing blanks, so 'ab  ' gives 2; '0042' cast to int plus 1 becomes
            // '43'.
            Assert.Equal(new object[] { "Müller, Köln", "Müller GmbH", "1c11", "", 2, "43" }, l[0]);
            // Customer 20 has InActive -1, so IIF yields 'x'.
            Assert.Equal(new object[] { "Meier, ", "Meier", "2c20", "x", 2, "43" }, l[1]);
        }

        [Fact]
        public void DateForms_DateAddDiffPartConvert_MatchTSql()
        {
            // DATEDIFF counts the boundaries crossed, so a month's last day to the next month's
            // first is 1 month. Adding a month to a 31st lands on the shorter month's last day.
            // GetDate()-12000 subtracts days.
            var l = mDb.Rows(@"SELECT datediff(day,EUVATCheckDate,'20250131'), DATEDIFF(month,'20240131','2024-02-01'), DATEADD(m,1,'20240131'),
                DATEADD(hour,-1,getdate()) < GETDATE(), CONVERT(nvarchar(10),EUVATCheckDate,112), CONVERT(nvarchar,EUVATCheckDate + 1.5,8),
                DATEPART(weekday,'20241215'), CONVERT(datetime, CONVERT(nvarchar(10),EUVATCheckDate,112) + ' ' + CONVERT(nvarchar(10),7) + ':00:00', 108)
                FROM tdAddresses WHERE AddressID=1 AND EUVATCheckDate > GetDate()-12000");
            // A day span across a leap year counts 366. Style 112 gives yyyymmdd and style 8
            // hh:mi:ss, so adding 1.5 days shows 12:00:00. DATEPART weekday gives 1 for a Sunday
            // under SQL Server's default first weekday.
            Assert.Equal(new object[] { 366, 1, new DateTime(2024, 2, 29), true, "20240131", "12:00:00", 1, new DateTime(2024, 1, 31, 7, 0, 0) }, l[0]);
        }

        [Fact]
        public void StatementForms_ForXmlPathIfNotExistsUpdateDeleteFrom_Work()
        {
            // FOR XML PATH('') concatenates a comma and a number for each prospect, and STUFF
            // strips the first comma. With no prospects the subquery is NULL, and so is STUFF's
            // result.
            var l = mDb.Rows(@"SELECT AddressID, STUFF((SELECT ',' + ProspectNumber FROM tdProspects WHERE tdProspects.AddressID = tdAddresses.AddressID ORDER BY ProspectNumber FOR XML PATH('')),1,1,'') as ProspectNumber
                FROM tdAddresses ORDER BY AddressID");
            Assert.Equal(new object[] { "P1,P2", "P3", DBNull.Value }, new[] { l[0][1], l[1][1], l[2][1] });
            // IF/ELSE with a SELECT in each branch must return the single row of the branch taken;
            // no address has ID -1, so the result is 0.
            Assert.Equal(0, mDb.Rows("IF EXISTS(SELECT AddressID FROM tdAddresses WHERE AddressID=-1) SELECT 1 ELSE SELECT 0")[0][0]);
            string sSql = @"IF NOT EXISTS (SELECT * from tdShipmentCarrierTracking where (ShipmentCarrier='DPD'  AND TrackingNumber='0815') and StatusInfo like 'Zugestellt' COLLATE Latin1_General_CS_AS)
                BEGIN
                Insert Into tdShipmentCarrierTracking (ShipmentCarrier,Trackingnumber,StatusInfo,StatusDate) VALUES ('DPD','0815','Zugestellt','20240131')
                END";
            // The first run inserts one row; the second finds it and inserts nothing, so the count
            // is 0.
            Assert.Equal(1, mDb.Exec(TSqlTranslator.gsTranslate(sSql)));
            Assert.Equal(0, mDb.Exec(TSqlTranslator.gsTranslate(sSql)));
            // UPDATE … FROM on the same table with named parameters. StatusDate+1 moves the row
            // one day on, to the date the DELETE below matches.
            Assert.Equal(1, mDb.Exec(TSqlTranslator.gsTranslate("UPDATE tdShipmentCarrierTracking SET StatusInfo=@Status,StatusDate=StatusDate+1 FROM tdShipmentCarrierTracking WHERE TrackingNumber=@Nr"), "Status", "Retour", "Nr", "0815"));
            // The OR lets address 1 join every tracking row, yet the single target row is deleted
            // once and the count is 1. The table is empty again afterwards.
            Assert.Equal(1, mDb.Exec(TSqlTranslator.gsTranslate("DELETE t FROM tdShipmentCarrierTracking t INNER JOIN tdAddresses a ON a.City=t.StatusInfo OR a.AddressID=1 WHERE t.StatusDate='20240201'")));
        }
    }
}
