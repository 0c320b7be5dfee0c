/*
 * Drives stock bookings, unit conversion, reservations and two stock reports for one product,
 * 9801, with units Kar (12) and Pal (480) over base unit Stk, and two warehouses that don't allow
 * negative stock. The constructor clears every row tied to these IDs, seeds them and creates a
 * client session; Dispose logs off and clears again. Bookings go through moBook, which opens one
 * stock session per test on first use and saves one position into it. The tests then read levels
 * and prices back through the stock APIs and tdProductStockInfo.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.TalsaLor.Reporting.StockInfo;
using dorrador.TalsaLor.Stock.StockMain;
using dorrador.TalsaLor.Stock.StockMovement.PublicEnums;
using dorrador.TalsaLor.Stock.StockReservation;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Stock (074–077, 091–097): bookings move lots and levels, units convert, valuation, reservations, 038's availability list.</summary>
    public sealed class StockTests : IDisposable
    {
        private const string msApp = "StockTests";
        /// <summary>
        /// Rows that reference others by ID go first: journal warehouse lines before journal heads,
        /// warehouse levels before stock heads, reservation stock assignments before assignments,
        /// positions and heads; product, units and warehouses come last.
        /// </summary>
        private const string msClean = @"DELETE FROM tdStockJournalWarehouse WHERE JournalMainID IN (SELECT JournalMainID FROM tdStockJournalMain WHERE ProductID=9801);
            DELETE FROM tdStockJournalMain WHERE ProductID=9801; DELETE FROM tdStockWarehouses WHERE StockMainID IN (SELECT StockMainID FROM tdStockMain WHERE ProductID=9801);
            DELETE FROM tdStockMain WHERE ProductID=9801; DELETE FROM tdStockSessionPos WHERE ProductID=9801; DELETE FROM tdStockSessions WHERE SessionDesc='StockTests';
            DELETE FROM tdProductStockInfo WHERE ProductID=9801; DELETE FROM tdProductPlanning WHERE ProductID=9801;
            DELETE FROM tdStockReservationAssignStocks WHERE ReservationPosAssignID IN (SELECT ReservationPosAssignID FROM tdStockReservationPosAssignments WHERE ReservationPosID IN (9801,9802));
            DELETE FROM tdStockReservationPosAssignments WHERE ReservationPosID IN (9801,9802); DELETE FROM tdStockReservationPositions WHERE ReservationID=9801;
            DELETE FROM tdStockReservations WHERE ReservationID=9801; DELETE FROM tdProductUnits WHERE ProductID=9801; DELETE FROM tdProducts WHERE ProductID=9801;
            DELETE FROM tdWarehouses WHERE WarehouseID IN (9801,9802);";
        private readonly ClientInfo moClientInfo;
        /// <summary>
        /// ID of the stock session moBook creates on first use; it stays 0 until then. The same
        /// session collects every later position of the test, which is what bRemoveSessionDirect
        /// removes in the first test.
        /// </summary>
        private int mlSessionID;

        public StockTests()
        {
            // Base unit Stk with 0 decimals; a Kar holds 12 Stk and a Pal 480 Stk, with 2 decimals
            // for Pal.
            Exec(msClean + @"INSERT INTO tdProducts (ProductID, ProductNumber, Matchcode, BaseUnit, BaseDecimals, RevenueBase, InActive) VALUES (9801, 'ST9801', 'Schraube', 'Stk', 0, 1, 0);
                INSERT INTO tdProductUnits (ProductID, Unit, UnitConversion, UnitDecimals) VALUES (9801, 'Kar', 12, 0), (9801, 'Pal', 480, 2);
                INSERT INTO tdWarehouses (WarehouseID, WarehouseDesc, AllowNegativeStock) VALUES (9801, 'Hauptlager', 0), (9802, 'Nebenlager', 0);");
            // The password goes through gsEncryptString before goCreateClientInfo.
            moClientInfo = ClientInfoMethods.goCreateClientInfo("admin", StringFunctions.gsEncryptString("admin"), msApp);
        }

        public void Dispose()
        {
            // Logs off first, then removes everything the test booked, so the next instance starts
            // from the seed alone.
            ClientLogin.gbLogoff(moClientInfo);
            Exec(msClean);
        }

        private static void Exec(string sSql)
        {
            // Fresh connection for each batch, from DORRADOR_DB or the local default.
            using (var oConn = new NpgsqlConnection(Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador"))
            {
                oConn.Open();
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) oCmd.ExecuteNonQuery();
            }
        }

        /// <summary>The session and position calls of 029's purchase posting (mbCreateStockSession, mbSavePositionStock).</summary>
        private (bool gbSaved, int lPosID) moBook(int lSource, int lTarget, decimal cQuantity, string sUnit, decimal cPrice, wfEnumStockProcessModes nMode = wfEnumStockProcessModes.wfProcessModeOrder, int lReservationPosID = 0)
        {
            // Creates the session only once per test instance: a positive-correction session in
            // order mode, whose new ID is read back from its properties.
            if (mlSessionID == 0)
            {
                var oSession = new StockSession();
                oSession.oProperties.set_Prop("SessionID", 0);
                oSession.oProperties.set_Prop("SessionDesc", "StockTests");
                oSession.oProperties.set_Prop("MovementType", wfEnumStockMovementTypes.wfMovementTypePositiveCorrection);
                oSession.oProperties.set_Prop("ProcessMode", wfEnumStockProcessModes.wfProcessModeOrder);
                // Fails the test at once if the session can't be created, since every position
                // needs its ID.
                Assert.True(oSession.bCreateSessionDirect(moClientInfo));
                mlSessionID = oSession.oProperties.get_lProp("SessionID", 0);
            }
            var oPos = new StockSessionPos();
            var p = oPos.oProperties;
            // PosID 0 asks for a new position; after the save the property holds the new ID, which
            // moBook returns.
            p.set_Prop("PosID", 0);
            p.set_Prop("ProductID", 9801);
            // As the tests book them, source 0 with a target is a receipt, a source with target 0
            // an issue, and both set a transfer.
            p.set_Prop("SourceWarehouseID", lSource);
            p.set_Prop("TargetWarehouseID", lTarget);
            // Quantity and price are in sUnit: 2 Kar at 24 is 24 Stk at 2.00 each.
            p.set_Prop("Quantity", cQuantity);
            p.set_Prop("Unit", sUnit);
            p.set_Prop("Price", cPrice);
            p.set_Prop("DivisionNr", 0);
            p.set_Prop("ReferenceInfo", 4711);
            p.set_Prop("ReferenceEntity", "PurchaseOrders");
            // A non-zero reservation position lets an issue consume that reservation, as in the
            // reservation test.
            p.set_Prop("ReservationPosID", lReservationPosID);
            p.set_Prop("PosState", (int)StockSessionPos.wfEnumPosStates.wfStatePosUnprocessed);
            // Saves straight into the session with the given mode. The default order mode refuses
            // an issue beyond stock, while StockWithCorrection books it.
            bool bOk = oPos.bSavePositionDirect(moClientInfo, mlSessionID, nMode);
            return (bOk, p.get_lProp("PosID", 0));
        }

        /// <summary>
        /// Reads one field of the product's stock summary row for variant 0 and division 0.
        /// </summary>
        private decimal mcStockInfo(string sField) => DataMethods.gcGetDBValue(moClientInfo, sField, "tdProductStockInfo", "ProductID=9801 AND VariantID=0 AND DivisionNr=0", -1);

        [Fact]
        public void ReceiptsAndAnIssueMoveTheLevelFifoValueTheIssueAndReverse()
        {
            Assert.True(moBook(0, 9801, 2, "Kar", 24).gbSaved);      // 24 Stk at 2.00
            Assert.True(moBook(0, 9801, 10, "Stk", 3).gbSaved);      // 10 Stk at 3.00
            // Issue of 30 out of the 34 Stk received.
            var oIssue = moBook(9801, 0, 30, "Stk", 0);
            Assert.True(oIssue.gbSaved);
            int lIssueID = oIssue.lPosID;
            // FIFO: 24 at 2 + 6 at 3 = 66 for 30 pieces
            Assert.Equal(2.2m, DataMethods.gcGetDBValue(moClientInfo, "Price", "tdStockSessionPos", "PosID=" + lIssueID));
            // 34 − 30 = 4 Stk left in warehouse 9801.
            Assert.Equal(4m, StockProductInfo.gcGetWarehouseStock(moClientInfo, 9801, 0, 9801));
            // The same 4 Stk expressed in Kar: 4 / 12.
            Assert.Equal(4m / 12m, StockProductInfo.gcGetProductStock(moClientInfo, 9801, 0, "Kar"));
            Assert.Equal(4m, mcStockInfo("Stock"));
            // 48 + 30 = 78 paid for 34 pieces received; the issue leaves this mean unchanged.
            Assert.Equal(Math.Round(78m / 34m, 4), Math.Round(mcStockInfo("MeanPurchasePrice"), 4));   // moving mean of the receipts
            Assert.Equal(3m, mcStockInfo("AverageStockPrice"));                                        // what is left: the 3.00 lot
            Assert.Equal(mcStockInfo("MeanPurchasePrice"), mcStockInfo("ValuationPrice"));             // RevenueBase 1 = MEK

            // Loading the issue by its ID and removing it puts the 30 pieces back, giving 34
            // again.
            var oUndo = new StockSessionPos();
            oUndo.oProperties.set_Prop("PosID", lIssueID);
            Assert.True(oUndo.bLoad(moClientInfo) && oUndo.bRemovePositionDirect(moClientInfo));
            Assert.Equal(34m, StockProductInfo.gcGetProductStock(moClientInfo, 9801, 0, ""));
            // Removing the whole session reverses both receipts too, leaving no stock and no
            // tdStockMain row for the product.
            Assert.True(new StockSession().bRemoveSessionDirect(moClientInfo, mlSessionID));
            Assert.Equal(0m, StockProductInfo.gcGetProductStock(moClientInfo, 9801, 0, ""));
            Assert.False(DataMethods.gbDBExists(moClientInfo, "StockMainID", "tdStockMain", "ProductID=9801"));
        }

        [Fact]
        public void AnIssueBeyondTheStockIsRolledBackUnlessBookedAsCorrection()
        {
            Assert.True(moBook(0, 9801, 5, "Stk", 1).gbSaved);
            // Clears earlier errors so the text checked below comes only from the refused issue.
            moClientInfo.oErrors.bClear();
            // Issuing 8 from 5 fails in the default mode; the error text must contain the
            // shortfall of 3.
            Assert.False(moBook(9801, 0, 8, "Stk", 0).gbSaved);
            Assert.Contains("3", moClientInfo.oErrors.sErrText());
            // The failed save leaves nothing behind: the level is still 5 and only the receipt's
            // position exists.
            Assert.Equal(5m, StockProductInfo.gcGetWarehouseStock(moClientInfo, 9801, 0, 9801));
            Assert.Equal(1, DataMethods.glGetDBCount(moClientInfo, "tdStockSessionPos", "ProductID=9801"));

            // The same issue in StockWithCorrection mode is booked although the warehouse forbids
            // negative stock, leaving 5 − 8 = −3.
            Assert.True(moBook(9801, 0, 8, "Stk", 0, wfEnumStockProcessModes.StockWithCorrection).gbSaved);
            Assert.Equal(-3m, StockProductInfo.gcGetWarehouseStock(moClientInfo, 9801, 0, 9801));
        }

        [Fact]
        public void ATransferMovesTheLotWithItsPrice()
        {
            Assert.True(moBook(0, 9801, 10, "Stk", 4).gbSaved);
            // Half a Kar is 6 Stk, moved from 9801 to 9802.
            Assert.True(moBook(9801, 9802, 0.5m, "Kar", 0).gbSaved);
            Assert.Equal(4m, StockProductInfo.gcGetWarehouseStock(moClientInfo, 9801, 0, 9801));
            Assert.Equal(6m, StockProductInfo.gcGetWarehouseStock(moClientInfo, 9801, 0, 9802));
            // The transfer changes neither the product's total nor its average price of 4.
            Assert.Equal(10m, mcStockInfo("Stock"));
            Assert.Equal(4m, mcStockInfo("AverageStockPrice"));
            // There is still one stock head for the product, not one per warehouse.
            Assert.Equal(1, DataMethods.glGetDBCount(moClientInfo, "tdStockMain", "ProductID=9801"));
        }

        [Fact]
        public void UnitsConvertThroughTheBaseUnit()
        {
            decimal c = 0, cFactor = 0;
            bool bMultiply = false;
            // 1 Pal = 480 Stk = 480 / 12 = 40 Kar, converted through the base unit.
            Assert.True(ProductUnit.gbConvertUnitToUnit(moClientInfo, 1, "Pal", 9801, ref c, "", "Kar"));
            Assert.Equal(40m, c);
            // 30 divided by Kar's factor 12 gives 2.5.
            Assert.True(ProductUnit.gbConvertToTargetUnit(moClientInfo, 30, "Kar", 9801, ref c));
            Assert.Equal(2.5m, c);
            Assert.True(ProductUnit.gbGetUnitConversion(moClientInfo, 9801, ref cFactor, ref bMultiply, "Stk", "Kar", "Stk"));
            Assert.Equal(12m, cFactor);
            Assert.False(bMultiply);                                     // pieces → boxes divides the quantity (a price is multiplied)
            // An unknown unit returns false and resets the factor from the previous 12 to 0.
            Assert.False(ProductUnit.gbGetUnitConversion(moClientInfo, 9801, ref cFactor, ref bMultiply, "Fass"));
            Assert.Equal(0m, cFactor);
            // Conversion to the base unit fails for it as well.
            Assert.False(ProductUnit.gbConvertToBaseUnit(moClientInfo, 1, "Fass", 9801, ref c));
            // Kar has 0 decimals, so 2.5 rounds up to 3 rather than to the even 2.
            Assert.Equal(3m, ProductUnit.gcRoundUnit(moClientInfo, 9801, "Kar", 2.5m));
            // 2500 g is 2.5 kg.
            Assert.Equal(2.5m, WeightUnits.gcConvertToKg(moClientInfo, 2500, "g"));
        }

        [Fact]
        public void ReservationsTakeOnlyFreeStockAndTheIssueConsumesThem()
        {
            // 10 Stk free before any reservation.
            Assert.True(moBook(0, 9801, 10, "Stk", 1).gbSaved);
            // Two reservation positions of 6 Stk each, with references 11100/1 and 11100/2.
            Exec(@"INSERT INTO tdStockReservations (ReservationID, DivisionNr) VALUES (9801, 0);
                INSERT INTO tdStockReservationPositions (ReservationPosID, ReservationID, ProductID, RelReferenceEntityID, RelReferenceID, BaseQuantity) VALUES
                  (9801, 9801, 9801, 11100, 1, 6), (9802, 9801, 9801, 11100, 2, 6);");
            Assert.True(ReservationFunctions.gbAssignReservation(moClientInfo, 9801, 9801, 0, ""));
            // The second assignment gets only the 4 Stk left after the first took 6, so the total
            // is 10, not 12.
            Assert.True(ReservationFunctions.gbAssignReservation(moClientInfo, 9802, 9801, 0, ""));
            Assert.Equal(10m, ReservationFunctions.gcAssignedQuantity(moClientInfo, 9801, 0, 0, 0, false, true));
            Assert.Equal(4m, DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLText(ReservationFunctions.gsXMLGetVariantInfo(moClientInfo, 9802), "QuantitySelected")));

            // Issuing 6 against reservation position 9801 consumes its assignment.
            Assert.True(moBook(9801, 0, 6, "Stk", 0, wfEnumStockProcessModes.ProcessIsIndependentMovement, 9801).gbSaved);
            // 4 Stk stay assigned, all of them to position 9802; reference 11100/1 has none left.
            Assert.Equal(4m, ReservationFunctions.gcAssignedQuantity(moClientInfo, 9801, 0, 0, 0, false, true));
            Assert.Equal(0m, ReservationFunctions.gcAssignedQuantity(moClientInfo, 9801, 0, 11100, 1, false, true));
            // Of the 12 reserved, 6 are still open after the issue.
            Assert.Equal(6m, ReservationFunctions.gcReservationQuantity(moClientInfo, 9801, 0, 0, 0, true));
        }

        [Fact]
        public void WarehouseValuationValuesTheStockAtTheMeanPurchasePrice()
        {
            // 5 at 2 and 5 at 4.
            Assert.True(moBook(0, 9801, 5, "Stk", 2).gbSaved);
            Assert.True(moBook(0, 9801, 5, "Stk", 4).gbSaved);
            string sParams = "<DlgParams><REPORT>WarehouseValuation</REPORT><chkAllDivisions>-1</chkAllDivisions><chkAllWarehouses>-1</chkAllWarehouses><cboValuationType>1</cboValuationType><cboOrder>p.ProductNumber</cboOrder></DlgParams>";
            var oReport = new WarehouseValuation();
            oReport.goGetRptHeader(moClientInfo, sParams);
            // Covers all divisions and warehouses with valuation type 1; rows of other products
            // may appear, so the loop below searches for 9801.
            Recordset rs = oReport.grsGetRptBody(moClientInfo, sParams, 1);
            rs.MoveFirst();
            while (!rs.EOF && rs["EntityProducts"].lValue != 9801) rs.MoveNext();
            Assert.False(rs.EOF);
            Assert.Equal(10m, rs["HIDDENWarehouseQuantity"].cValue);
            Assert.Equal(3m, rs["HIDDENSingleValue"].cValue);                // (5 × 2 + 5 × 4) / 10
            Assert.Equal(30m, rs["HIDDENSumValue"].cValue);
        }

        [Fact]
        public void AvailabilityListShowsStockDispositionAndReservations()
        {
            Assert.True(moBook(0, 9801, 20, "Stk", 1).gbSaved);
            // Planning rows of type 0 with 7 and type 1 with −5, plus one reservation position of
            // 4 Stk.
            Exec(@"INSERT INTO tdProductPlanning (PlanningID, PlanningType, DivisionNr, ProductID, VariantID, Quantity) VALUES (98011, 0, 0, 9801, 0, 7), (98012, 1, 0, 9801, 0, -5);
                INSERT INTO tdStockReservations (ReservationID, DivisionNr) VALUES (9801, 0);
                INSERT INTO tdStockReservationPositions (ReservationPosID, ReservationID, ProductID, BaseQuantity) VALUES (9801, 9801, 9801, 4);");
            Recordset rs = new ProductAvailList().grsGetRptBody(moClientInfo,
                "<DlgParams><REPORT>ProductAvailList</REPORT><txtProductFromExt>ST9801</txtProductFromExt><txtProductToExt>ST9801</txtProductToExt><chkAllDivisions>-1</chkAllDivisions></DlgParams>", 1);
            rs.MoveFirst();                                             // the report hands the recordset back at its end, as 011's runner expects
            Assert.False(rs.EOF);
            Assert.Equal(20m, rs["ProductStock"].cValue);
            // Disposals and additions come back as text, with the −5 shown without its sign.
            Assert.Equal("7", rs["Disposals"].sValue);
            Assert.Equal("5", rs["Additions"].sValue);
            Assert.Equal(18m, rs["ProductAvailableStock"].cValue);      // 20 - 7 + 5
            Assert.Equal(4m, rs["ProductStockReservations"].cValue);
        }
    }
}
