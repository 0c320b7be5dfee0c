/*
 * Runs the portal timer against a live PostgreSQL database and checks two of its jobs: a planned
 * bulk import of product documents, and the anonymizing of old visitor IPs together with a sitemap
 * rebuild. Each test seeds rows with raw SQL through Exec, uses a login whose document path is a
 * fresh temp folder, raises the timer event once and then inspects tables and files. The
 * constructor and Dispose both run msCleanup, so leftovers of an aborted run are cleared before
 * seeding and the test's own rows after it; the IDs 99501 and 99502 and the description
 * WorkplaceTests mark the seeded rows.
 */
using System;
using System.IO;
using dorrador.FrontendApp.AspGeneral.FileImport;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Portal timer (015 TimerService, J20) with 007's planned bulk import of product documents.</summary>
    public sealed class WorkplaceTests : IDisposable
    {
        /// <summary>
        /// Import positions are deleted before their import headers, and documents before their
        /// references, because each subquery finds its rows through the table deleted next.
        /// </summary>
        private const string msCleanup = @"DELETE FROM tsUserPreferences WHERE UserName='*' AND Preference LIKE 'ProductDocumentImportPlan_%';
            DELETE FROM tdProductDocumentImportPlan; DELETE FROM tdProductDocumentImportPos WHERE ImportID IN (SELECT ImportID FROM tdProductDocumentImport WHERE ImportDesc='WorkplaceTests');
            DELETE FROM tdProductDocumentImport WHERE ImportDesc='WorkplaceTests';
            DELETE FROM tdDocuments WHERE DocumentID IN (SELECT DocumentID FROM tdDocumentReferences WHERE TypeID=2 AND ReferenceID BETWEEN 99501 AND 99502);
            DELETE FROM tdDocumentReferences WHERE TypeID=2 AND ReferenceID BETWEEN 99501 AND 99502; DELETE FROM tdProducts WHERE ProductID BETWEEN 99501 AND 99502;
            DELETE FROM tdGeneralProperties WHERE PropertyName IN ('ProductDocumentImportRunning','WebportalIPAnonymizationDelay','WebPortalIPAnonymizationtNext');
            DELETE FROM tdWPLog WHERE LogID BETWEEN 99501 AND 99502; DELETE FROM tdWPPortals WHERE PortalID=99501; DELETE FROM tdWPPages WHERE PortalID=99501;
            DELETE FROM tdWPPortalSiteMaps WHERE PortalID=99501;";
        private readonly ClientInfo moClientInfo;
        /// <summary>
        /// Unique per test instance; it becomes the login's sDocPath, so files the timer writes,
        /// such as sitemaps, land here.
        /// </summary>
        private readonly string msDir = Path.Combine(Path.GetTempPath(), "WorkplaceTests" + Guid.NewGuid().ToString("N"));

        public WorkplaceTests()
        {
            // Cleanup runs before login so rows left by an earlier aborted run cannot change the
            // counts checked later.
            Exec(msCleanup);
            moClientInfo = Tools.goLoginUser("admin", "admin", "dorrador", "WorkplaceTests");
            moClientInfo.sDocPath = msDir;
        }

        public void Dispose()
        {
            if (moClientInfo != null) ClientLogin.gbLogoff(moClientInfo);
            Exec(msCleanup);
            if (Directory.Exists(msDir)) Directory.Delete(msDir, true);
        }

        private static void Exec(string sSql)
        {
            // The connection comes from the DORRADOR_DB variable or a local default, and each call
            // opens and disposes its own connection, separate from the login session.
            using (var oConn = new NpgsqlConnection(Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador"))
            {
                oConn.Open();
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) oCmd.ExecuteNonQuery();
            }
        }

        private string File2Plan(int lEntryID, string sName)
        {
            // Each planned file contains its own name and is recorded in the plan table by its
            // full path.
            string sFile = Path.Combine(msDir, "In", sName);
            Directory.CreateDirectory(Path.GetDirectoryName(sFile));
            File.WriteAllText(sFile, sName);
            Exec("INSERT INTO tdProductDocumentImportPlan (EntryID, FileFullName) VALUES (" + lEntryID + ", '" + sFile + "')");
            return sFile;
        }

        [Fact]
        public void TimerImportsPlannedFilesToTheMatchingProductsAndEndsThePlan()
        {
            // Only WP-501 and WP-502 exist, so each of the three planned files tests one rule of
            // the import below.
            Exec("INSERT INTO tdProducts (ProductID, ProductNumber) VALUES (99501, 'WP-501'), (99502, 'WP-502')");
            // This name matches the template and the jpg/png filter; the .txt file matches the
            // template but not the filter, and XX-999 matches no product.
            File2Plan(1, "WP-501_front.jpg");
            File2Plan(2, "WP-501_back.txt");
            File2Plan(3, "XX-999_front.jpg");
            var oSettings = new FileImportSettings { MappingTemplate = "{ProductNumber}_*", ExtensionFilter = "jpg;png", ImportDescription = "WorkplaceTests",
                ActionType = ImportActionTypes.SkipExisting, CreateWebshopDocumentReference = true, SetMainPicture = SetMainPictureOptions.IfNoMainPicture };
            // The plan is stored as a preference for user '*' keyed by a tick count one minute in
            // the past, so it is already due when the timer runs; single quotes in the serialized
            // settings are doubled for the SQL literal.
            Exec("INSERT INTO tsUserPreferences (UserName, Preference, PrefValue) VALUES ('*', 'ProductDocumentImportPlan_" + DateTime.Now.AddMinutes(-1).Ticks + "', '" + oSettings.ToString().Replace("'", "''") + "')");

            // On failure the login's collected error text becomes the assertion message.
            Assert.True(SysEvents.gbRaiseTimerEvent(moClientInfo), moClientInfo.oErrors.sErrText());

            // Only the jpg for WP-501 gives a reference, marked as main picture because the
            // product had none, yet all three files get an import position; the plan rows and the
            // plan preference are gone afterwards.
            Assert.Equal(1, DataMethods.glGetDBCount(moClientInfo, "tdDocumentReferences", "TypeID=2 AND ReferenceID=99501 AND IsMainPicture=-1"));
            Assert.Equal(0, DataMethods.glGetDBCount(moClientInfo, "tdDocumentReferences", "TypeID=2 AND ReferenceID=99502"));
            Assert.Equal(3, DataMethods.glGetDBCount(moClientInfo, "tdProductDocumentImportPos", "ImportID IN (SELECT ImportID FROM tdProductDocumentImport WHERE ImportDesc='WorkplaceTests')"));
            Assert.Equal(0, DataMethods.glGetDBCount(moClientInfo, "tdProductDocumentImportPlan", ""));
            Assert.False(DataMethods.gbDBExists(moClientInfo, "1", "tsUserPreferences", "UserName='*' AND Preference LIKE 'ProductDocumentImportPlan_%'"));
        }
    
        [Fact]
        public void TimerAnonymizesOnlyOldVisitorIPsAndRebuildsTheDueSitemap()
        {
            // A 30-day delay: the 40-day-old log entry is past it, the 2-day-old one is not.
            Exec("INSERT INTO tdGeneralProperties (PropertyName, PropertyValue) VALUES ('WebportalIPAnonymizationDelay', '30')");
            Exec("INSERT INTO tdWPLog (LogID, PortalID, LogDate, RemoteIP) VALUES (99501, 99501, now() - interval '40 days', '192.168.17.77'), (99502, 99501, now() - interval '2 days', '2001:db8:85a3:8d3:1319:8a2e:370:7348')");
            Exec("INSERT INTO tdWPPortals (PortalID, LinkURL) VALUES (99501, 'https://shop.example.test/')");
            Exec("INSERT INTO tdWPPages (PageID, PortalID, PageIndex) VALUES (99501, 99501, 1)");
            // Last changed 8 days ago with weekly frequency and the timer flag set to -1, so this
            // sitemap is due.
            Exec("INSERT INTO tdWPPortalSiteMaps (MainID, PortalID, LastMod, ChangeFreq, UseTimerservice) VALUES (99501, 99501, now() - interval '8 days', 'weekly', -1)");

            Assert.True(SysEvents.gbRaiseTimerEvent(moClientInfo), moClientInfo.oErrors.sErrText());

            // The old IPv4 entry keeps its first three octets and gets 0 as the last; the recent
            // IPv6 entry stays as it was.
            Assert.Equal("192.168.17.0", DataMethods.gsGetDBValue(moClientInfo, "RemoteIP", "tdWPLog", "LogID=99501"));
            Assert.Equal("2001:db8:85a3:8d3:1319:8a2e:370:7348", DataMethods.gsGetDBValue(moClientInfo, "RemoteIP", "tdWPLog", "LogID=99502"));
            // The sitemap is written under Sitemaps and the portal ID in the document path, and
            // lists each page as the portal link plus default.aspx with its PageID.
            string sSitemap = File.ReadAllText(Path.Combine(msDir, "Sitemaps", "99501", "sitemap.xml"));
            Assert.Contains("<loc>https://shop.example.test/default.aspx?PageID=99501</loc>", sSitemap);
        }
    }
}
