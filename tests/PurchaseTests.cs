/*
 * Seeds a fixed set of purchase rows into the PostgreSQL database and then drives purchase-side
 * library calls against them: document numbering, approval routing, supplier statistics feeding an
 * ABC ranking, delivery-date confirmation and the price-request server process. xUnit builds a new
 * instance for every test, so the constructor's delete-then-insert script resets the fixed IDs
 * before each test and every test starts from the same rows. The constructor also creates a login
 * user and opens a session whose ClientInfo every library call receives, and Dispose logs that
 * session off. Seeded rows stay in place afterwards until the next constructor run deletes them.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Purchase.Orders;
using dorrador.TalsaLor.Purchase.OrderTools;
using dorrador.TalsaLor.Sales.OrderTools;
using PurchaseOrder = dorrador.TalsaLor.Purchase.Orders.PurchaseOrder;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Purchase documents (029), purchase tools (030), sales-order tools (041).</summary>
    public sealed class PurchaseTests : IDisposable
    {
        private const string msApp = "PurchaseTests";
        /// <summary>
        /// Session of the seeded user, created in the constructor and logged off in Dispose.
        /// </summary>
        private readonly ClientInfo moClientInfo;

        public PurchaseTests()
        {
            // Deletes come first so that rows left by an earlier run under the same fixed IDs
            // cannot clash with the inserts. The whole statistics table tdStatPurchaseSuppliers is
            // emptied, not just this fixture's rows, so the ABC test sees only the turnover
            // written here. The positions cover the statistics cases: 95111 is a live type-1 line,
            // 95112 a type-4 line, 95113 a deleted type-2 line, and orders 95102 and 95103 have
            // one live line each.
            Exec(@"DELETE FROM tdPurchaseOrderTypes WHERE OrderType=951; DELETE FROM tdOrderNumberRanges WHERE NumberRange='PT951'; DELETE FROM tdOrderNumberRangeNumbers WHERE NumberRange='PT951';
                DELETE FROM tdOrderApprovalLevels WHERE ApprovalID=951; DELETE FROM tdOrderApprovalLevelUsers WHERE LevelID IN (9511,9512); DELETE FROM tdOrderApprovalLevelUserGroups WHERE LevelID IN (9511,9512);
                DELETE FROM tsUserGroupMembers WHERE UserGroup IN ('PTG1','PTG2');
                DELETE FROM tdPurchaseOrders WHERE OrderID BETWEEN 95101 AND 95109; DELETE FROM tdPurchaseOrderPos WHERE OrderID BETWEEN 95101 AND 95109;
                DELETE FROM tdStatPurchaseSuppliers; DELETE FROM tdSuppliers WHERE SupplierID IN (9501,9502); DELETE FROM tdProductPlanning WHERE MainPosID=95111;
                INSERT INTO tdOrderNumberRanges (NumberRange, NumberInitials, DelimiterChar, StartNumber, DigitsYear, DigitsNumber) VALUES ('PT951','BE','-',1,2,5);
                INSERT INTO tdPurchaseOrderTypes (OrderType, TypeInitials, TypeDesc, NumberRange, StateOutput, RevenueStat) VALUES (951,'BE','Bestellung','PT951',1,1);
                INSERT INTO tdOrderApprovalLevels (LevelID, ApprovalID, OrderValue, UserName, InActive) VALUES (9511,951,0,'PTA',0),(9512,951,1000,'PTB',0);
                INSERT INTO tdOrderApprovalLevelUsers (LevelID, UserName) VALUES (9512,'PTC');
                INSERT INTO tdOrderApprovalLevelUserGroups (LevelID, UserGroup) VALUES (9512,'PTG1');
                INSERT INTO tsUserGroupMembers (UserGroup, MemberName, MemberType) VALUES ('PTG1','PTG2',-1),('PTG2','PTD',0);
                INSERT INTO tdSuppliers (SupplierID) VALUES (9501),(9502);
                INSERT INTO tdPurchaseOrders (OrderID, OrderType, SupplierID, BookingPeriod) VALUES (95101,951,9501,2026001),(95102,951,9502,2026002),(95103,951,9501,2026002);
                INSERT INTO tdPurchaseOrderPos (OrderPosID, OrderID, PosType, PosDeleted, BaseQuantity, InternalTurnover, MainPosID, DeliveryDate) VALUES
                  (95111,95101,1,0,10,500,95111,'2026-03-01'),(95112,95101,4,0,0,999,0,NULL),(95113,95101,2,-1,1,999,0,NULL),(95121,95102,1,0,5,100,0,NULL),(95131,95103,2,0,1,400,0,NULL);
                INSERT INTO tdProductPlanning (PlanningID, PlanningType, MainPosID, DeliveryDate) VALUES (95111,1,95111,'2026-03-01');
                DELETE FROM tsUsers WHERE UserInitials='PUT'; DELETE FROM tsDatabases WHERE DatabaseName='purchasetest';
                INSERT INTO tsDatabases (DatabaseName) VALUES ('purchasetest');");
            // The user row is stored with the library's own password hash so that the login below
            // can verify it. The previous script deletes any user with these initials first, so
            // the insert cannot hit a duplicate.
            Exec("INSERT INTO tsUsers (UserInitials, UserName, UserPwd, UserLanguage, InActive) VALUES ('PUT', 'purchase', '"
                + UserPwd.gsGetPWDHash(null, "PUT", "secret") + "', 'D', 0)");
            // Logs the seeded user in, passing the password through gsEncryptString as
            // goCreateClientInfo expects here.
            moClientInfo = ClientInfoMethods.goCreateClientInfo("purchase", StringFunctions.gsEncryptString("secret"), msApp);
        }

        public void Dispose() => ClientLogin.gbLogoff(moClientInfo);

        /// <summary>
        /// Runs a whole script as one command on a fresh connection, since Npgsql accepts several
        /// semicolon-separated statements in one command text. The connection string comes from
        /// DORRADOR_DB, with a fixed local fallback when the variable is unset. Any SQL error
        /// surfaces as an exception and fails the test.
        /// </summary>
        private static void Exec(string sSql)
        {
            using (var oConn = new NpgsqlConnection(Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador"))
            {
                oConn.Open();
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) oCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds an unsaved PurchaseOrder and sets each name/value pair in the given order through
        /// the generic property setter, so a test only has to state the properties the call under
        /// test reads.
        /// </summary>
        private static PurchaseOrder moOrder(params (string sName, object vnt)[] aProps)
        {
            var oOrder = new PurchaseOrder();
            foreach (var o in aProps) oOrder.oMember.set_Prop(o.sName, o.vnt);
            return oOrder;
        }

        /// <summary>J61: the number of a new purchase document comes from its type's number range, counted per fiscal year.</summary>
        [Fact]
        public void OrderNumberCountsUpInItsRange()
        {
            // Type 951 points at number range PT951, which has initials BE, delimiter '-', two
            // year digits and five number digits starting at 1. The first number for a period of
            // the year 2026 is therefore BE, 26 and 00001 joined by the delimiter.
            var oOrder = moOrder(("OrderType", 951), ("BookingPeriod", 2026003));
            Assert.Equal("BE-26-00001", PurchaseOrderMethods2.gsGetOrderNumber(moClientInfo, oOrder));
            // Asking again with the same unsaved order yields the next counter value, so each call
            // takes up a number even though nothing is saved.
            Assert.Equal("BE-26-00002", PurchaseOrderMethods2.gsGetOrderNumber(moClientInfo, oOrder));
            // A period of the following year restarts the counter at 1, because the counters are
            // kept per year of the range.
            Assert.Equal("BE-27-00001", PurchaseOrderMethods2.gsGetOrderNumber(moClientInfo, moOrder(("OrderType", 951), ("BookingPeriod", 2027001))));
        }

        /// <summary>J61 approvals: the next level is the next threshold the net sum reaches; its approvers include nested group members.</summary>
        [Fact]
        public void ApprovalGoesToTheNextLevelReached()
        {
            // The current level is 9511, with threshold 0 and approver PTA. A gross of 1500 minus
            // tax of 300 gives a net of 1200, which reaches the 1000 threshold of level 9512.
            var oOrder = moOrder(("ApprovalID", 951), ("ApprovalLevelID", 9511), ("OrderSumGross", 1500m), ("TaxSum", 300m), ("BookingDate", new DateTime(2026, 1, 10)));
            oOrder.oMember.set_Prop("CurrUnit", Currencies.gsCurrUnitInternal(moClientInfo));
            Assert.Equal(9512, PurchaseOrderApprovals.glGetNextLevelID(moClientInfo, oOrder));
            // Approvers of level 9512 come from three places: the level's own UserName (PTB),
            // tdOrderApprovalLevelUsers (PTC), and group PTG1. PTG1 holds group PTG2 (MemberType
            // -1), which in turn holds user PTD (MemberType 0). The semicolon list is split with
            // empty entries dropped, so a trailing separator does not affect the comparison.
            Assert.Equal(new[] { "PTB", "PTC", "PTD" }, PurchaseOrderApprovals.gsGetApprovalUsers(moClientInfo, oOrder).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            oOrder.oMember.set_Prop("TaxSum", 600m);
            // With tax of 600 the net falls to 900, which is below 1000, so no higher level is
            // reached and the call returns 0.
            Assert.Equal(0, PurchaseOrderApprovals.glGetNextLevelID(moClientInfo, oOrder));
        }

        /// <summary>J61 statistics → J63 ABC analysis: only live product/manual lines count; suppliers are ranked by turnover.</summary>
        [Fact]
        public void PurchaseStatisticsFeedTheSupplierAbcAnalysis()
        {
            // Order 95101 also carries 999 on a type-4 line and 999 on a deleted line, yet the
            // statistics row is expected to hold only the 500 of the live type-1 line.
            Assert.True(TalsaLor.Purchase.Orders.Stat.PurchaseStat.gbAddPurchaseStat(moClientInfo, 95101, false, 1));
            TalsaLor.Purchase.Orders.Stat.PurchaseStat.gbAddPurchaseStat(moClientInfo, 95102, false, 1);
            // Order 95103 is passed first with true and then with false. Afterwards supplier 9501
            // is expected to hold exactly two statistics rows, one for order 95101 and one for
            // order 95103.
            TalsaLor.Purchase.Orders.Stat.PurchaseStat.gbAddPurchaseStat(moClientInfo, 95103, true, 0);
            TalsaLor.Purchase.Orders.Stat.PurchaseStat.gbAddPurchaseStat(moClientInfo, 95103, false, 0);
            Assert.Equal(500m, DataMethods.gcGetDBValue(moClientInfo, "Turnover", "tdStatPurchaseSuppliers", "OrderID=95101", 0m));
            Assert.Equal(2, DataMethods.glGetDBCount(moClientInfo, "tdStatPurchaseSuppliers", "SupplierID=9501"));

            ABCAnalysisResult oResult = null;
            // Periods 2026001 to 2026012 cover all three seeded orders. Supplier 9501 totals 500 +
            // 400 = 900 and supplier 9502 totals 100, out of 1000 overall. With limits 80 and 95
            // the test expects 9501 in class A, 9502 in class B, and an A-class sum of 900. The
            // result object comes back through the ref parameter.
            Assert.True(ABCAnalysis.gbABCAnalysis(moClientInfo, wfEnumABCTargets.wfEnumABCTargetSuppliers, wfEnumABCTypes.wfEnumABCTypeRevenue, 2026001, 2026012, 80, 95, true, ref oResult));
            Assert.Equal("A", DataMethods.gsGetDBValue(moClientInfo, "ABCCategory", "tdSuppliers", "SupplierID=9501", ""));
            Assert.Equal("B", DataMethods.gsGetDBValue(moClientInfo, "ABCCategory", "tdSuppliers", "SupplierID=9502", ""));
            Assert.Equal(900m, oResult.oResultA.cSumTurnover);
        }

        /// <summary>J62: confirming a delivery date keeps the requested date, counts the change and dates the header; an empty date undoes it.</summary>
        [Fact]
        public void DeliveryDateConfirmationCanBeUndone()
        {
            // Before the call the position's requested date equals its DeliveryDate, and planning
            // row 95111 is linked to it through MainPosID 95111. One call therefore touches the
            // position, the planning row and the order header. The date is passed as an ISO
            // string, and the result is expected to be OK followed by a separator.
            Assert.Equal("OK;", DeliveryDateConfirmTools.gsSetConfirmDate(moClientInfo, 95111, "2026-03-15"));
            Assert.Equal(new DateTime(2026, 3, 15), DataMethods.gdtGetDBValue(moClientInfo, "DeliveryDate", "tdPurchaseOrderPos", "OrderPosID=95111"));
            Assert.Equal(new DateTime(2026, 3, 1), DataMethods.gdtGetDBValue(moClientInfo, "DeliveryRequestDate", "tdPurchaseOrderPos", "OrderPosID=95111"));
            Assert.Equal(1, DataMethods.glGetDBValue(moClientInfo, "CountDeliveryDateChange", "tdPurchaseOrderPos", "OrderPosID=95111"));
            Assert.Equal(-1, DataMethods.glGetDBValue(moClientInfo, "IsConfirmed", "tdProductPlanning", "PlanningID=95111"));
            // The header date is compared with DateTime.Today, so the check depends on the clock
            // of the machine running the test.
            Assert.Equal(DateTime.Today, DataMethods.gdtGetDBValue(moClientInfo, "DeliveryDateConfirmation", "tdPurchaseOrders", "OrderID=95101"));

            // An empty string undoes the confirmation: DeliveryDate returns to the kept request
            // date and the header's confirmation date goes back to NULL.
            Assert.Equal("OK;", DeliveryDateConfirmTools.gsSetConfirmDate(moClientInfo, 95111, ""));
            Assert.Equal(new DateTime(2026, 3, 1), DataMethods.gdtGetDBValue(moClientInfo, "DeliveryDate", "tdPurchaseOrderPos", "OrderPosID=95111"));
            Assert.False(DataMethods.gbDBExists(moClientInfo, "OrderID", "tdPurchaseOrders", "OrderID=95101 AND DeliveryDateConfirmation IS NOT NULL"));
        }
        /// <summary>J62 price requests (and the J61 save behind them): the registered process writes one saved price request per supplier of the request, with its product lines, and journals it.</summary>
        [Fact]
        public void PriceRequestProcessCreatesARequestPerSupplier()
        {
            // Type-1 orders of supplier 9502 are what the process is expected to write, so those
            // orders and their positions are deleted first, which keeps the journal lookup
            // unambiguous. The supplier gets an address, a number, a currency and payment terms.
            // The request gets one product line of 25 and one supplier.
            Exec(@"DELETE FROM tdPriceRequestProducts WHERE RequestID=951; DELETE FROM tdPriceRequestSuppliers WHERE RequestID=951; DELETE FROM tdPriceRequestJournal WHERE RequestID=951;
                DELETE FROM tdPurchaseOrderPos WHERE OrderID IN (SELECT OrderID FROM tdPurchaseOrders WHERE SupplierID=9502 AND OrderType=1); DELETE FROM tdPurchaseOrders WHERE SupplierID=9502 AND OrderType=1;
                DELETE FROM tdProducts WHERE ProductID=9551; DELETE FROM tdAddresses WHERE AddressID=9502;
                INSERT INTO tdAddresses (AddressID, Name1, City) VALUES (9502, 'Lieferant GmbH', 'Berlin'); UPDATE tdSuppliers SET SupplierNumber='L9502', AddressID=9502, CurrencyUnit='EUR', PaymentConditions=951 WHERE SupplierID=9502;
                DELETE FROM tdPaymentConditions WHERE ConditionID=951; INSERT INTO tdPaymentConditions (ConditionID, ConditionDesc, PaymentTarget) VALUES (951,'30 Tage',30);
                INSERT INTO tdProducts (ProductID, ProductNumber, Matchcode, BaseUnit) VALUES (9551, 'P9551', 'Schraube', 'Stk');
                INSERT INTO tdPriceRequestProducts (RequestID, ProductID, BaseQuantity, BaseUnit) VALUES (951, 9551, 25, 'Stk');
                INSERT INTO tdPriceRequestSuppliers (RequestID, SupplierID) VALUES (951, 9502);");
            string sMsg = "";
            // The parameter string is semicolon-separated and starts with 951, the seeded request
            // ID. If the assertion fails, its message joins the process message with the session's
            // error text.
            Assert.True(ProcessFunctions.gbRunServerProcess(moClientInfo, "PriceRequestProcess", "951;1;0", ref sMsg), sMsg + moClientInfo.oErrors.sErrText());
            // The journal row links the request to the order the process wrote. The lookup returns
            // 0 when no row exists, and the following lookups then find nothing.
            int lOrderID = DataMethods.glGetDBValue(moClientInfo, "OrderID", "tdPriceRequestJournal", "RequestID=951", 0);
            Assert.Equal(9502, DataMethods.glGetDBValue(moClientInfo, "SupplierID", "tdPurchaseOrders", "OrderType=1 AND OrderID=" + lOrderID, 0));
            // SUM also covers the product being spread over several positions. The expected 25 is
            // the request's base quantity.
            Assert.Equal(25m, DataMethods.gcGetDBValue(moClientInfo, "SUM(Quantity)", "tdPurchaseOrderPos", "ProductID=9551 AND OrderID=" + lOrderID, 0m));
            // Only the prefix is asserted, because the counter part depends on how many documents
            // earlier runs saved in that number range.
            Assert.StartsWith("AN-", DataMethods.gsGetDBValue(moClientInfo, "OrderNumber", "tdPurchaseOrders", "OrderID=" + lOrderID, ""));
        }
    }
}
