/*
 * Seeds one straight-line asset with its purchase booking, fiscal periods, booking types and
 * general properties, then runs the depreciation server process for one period and checks the
 * booking it writes and the asset's lowered current value. xUnit builds a new instance for each
 * fact, so the constructor's login and seeding run before every test and Dispose logs off
 * afterwards. Each seed row is deleted before it is inserted, so rows left by an earlier run
 * cannot cause key clashes. The Exec helper talks to PostgreSQL directly, both to seed data and to
 * read results back.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Assets (002): the depreciation run AssetBookingAccrual through ProcessFunctions.</summary>
    public sealed class AssetsTests : IDisposable
    {
        private readonly ClientInfo moClientInfo;

        public AssetsTests()
        {
            // The login has to come first, because the asset insert below takes its DivisionNr
            // from this client's properties, so the asset carries the same division number as the
            // session.
            moClientInfo = Sys.Main.Tools.goLoginUser("admin", "admin", "dorrador", "AssetsTests");
            Exec("DELETE FROM tdPeriods WHERE Period IN (2026001, 2026003); INSERT INTO tdPeriods (Period, FiscalYear, StartDate, EndDate) VALUES (2026001, 2026, '2026-01-01', '2026-01-31'), (2026003, 2026, '2026-03-01', '2026-03-31');"
                + "DELETE FROM tdGeneralProperties WHERE PropertyName IN ('AssetBookingJournalID','FinancialYearEndPeriod','AccrualDocumentNumberPrefix','TransferRetirementDocumentNumberPrefix','TransferAdditionDocumentNumberPrefix');"
                + "INSERT INTO tdGeneralProperties (PropertyName, PropertyValue) VALUES ('AssetBookingJournalID','1'), ('FinancialYearEndPeriod','12'), ('AccrualDocumentNumberPrefix','AfA'), ('TransferRetirementDocumentNumberPrefix','TA'), ('TransferAdditionDocumentNumberPrefix','TZ');"
                + "DELETE FROM tdImpersonalAccounts WHERE AccountID IN (98450, 98451); INSERT INTO tdImpersonalAccounts (AccountID) VALUES (98450), (98451);"
                + "DELETE FROM tdAssetBookingTypes WHERE TypeID IN (1, 9); INSERT INTO tdAssetBookingTypes (TypeID, TypeDesc, IsCalcPurchase, BookingDirection) VALUES (1, 'Zugang', -1, 1), (9, 'AfA', 0, -1);"
                + "DELETE FROM tdAssetAccrualVariants WHERE AssetAccrualVariantName='LinMon'; INSERT INTO tdAssetAccrualVariants (AssetAccrualVariantName, AccrualType, BookingInterval) VALUES ('LinMon', 0, 1);"
                + "DELETE FROM tdAssetBookings WHERE AssetID=99811; DELETE FROM tdAssets WHERE AssetID=99811;"
                + "INSERT INTO tdAssets (AssetID, AssetNumber, AssetAccrualVariantName, Lifetime, PurchaseDate, PurchasePrice, CurrentValue, AssetAccountID, AccrualAccountID, DivisionNr) VALUES (99811, 'A-99811', 'LinMon', 5, '2026-01-01', 6000, 6000, 98450, 98451, " + moClientInfo.oClientProperties.lDivisionNr + ");"
                + "INSERT INTO tdAssetBookings (AssetBookingID, AssetID, BookingType, BookingDate, BookingPeriod, BookingAmount, BookingAmountInternal) VALUES (99811, 99811, 1, '2026-01-01', 2026001, 6000, 6000);");
        }

        public void Dispose()
        {
            if (moClientInfo != null) ClientLogin.gbLogoff(moClientInfo);
        }

        private static object Exec(string sSql)
        {
            // Each call opens a fresh connection, using the DORRADOR_DB environment variable when
            // it is set and the local default otherwise. It returns the first column of the first
            // row, and the multi-statement seeding script ignores that value.
            using (var oConn = new NpgsqlConnection(Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador"))
            {
                oConn.Open();
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) return oCmd.ExecuteScalar();
            }
        }

        [Fact]
        public void TheDepreciationRunBooksOneLinearMonthAndLowersTheCarryingAmount()
        {
            string sMsg = "";
            Assert.True(ProcessFunctions.gbRunServerProcess(moClientInfo, "AssetBookingAccrual", "2026003;0", ref sMsg), sMsg + moClientInfo.oErrors.sErrText());
            // straight-line: 6000 over 5 years = 100 a month, booked once as type 9 (direction -1 from its type)
            Assert.Equal(100m, Convert.ToDecimal(Exec("SELECT BookingAmountInternal FROM tdAssetBookings WHERE AssetID=99811 AND BookingType=9 AND BookingPeriod=2026003")));
            // The 6000 purchase value less one 100 month gives 5900.
            Assert.Equal(5900m, Convert.ToDecimal(Exec("SELECT CurrentValue FROM tdAssets WHERE AssetID=99811")));
            // a second run of the same period finds the asset already depreciated
            Assert.True(ProcessFunctions.gbRunServerProcess(moClientInfo, "AssetBookingAccrual", "2026003;0", ref sMsg), sMsg);
            // The count covers all periods, not just 2026003, so any extra type 9 booking made by
            // the repeat run would show up here.
            Assert.Equal(1L, Convert.ToInt64(Exec("SELECT COUNT(*) FROM tdAssetBookings WHERE AssetID=99811 AND BookingType=9")));
        }
    }
}
