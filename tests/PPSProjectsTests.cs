/*
 * Integration tests against a PostgreSQL database: each seeds rows with fixed IDs through raw SQL,
 * calls the production routines for PPS properties, PPS orders and positions, hiring-time prices
 * and dimension value order, and asserts the values they return or write. Every test runs on a
 * fresh class instance. The constructor clears the fixed test rows and logs an admin client in,
 * and Dispose logs it off and clears again, so seeded rows do not carry over into the next test.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.PPS.PPSEnums;
using dorrador.TalsaLor.PPS.PPSOrders;
using dorrador.TalsaLor.Projects;
using dorrador.TalsaLor.Stock.StockVariants;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>PPS orders (027): properties per configuration, order structure; projects (028): pricing a time; variants (045): value order.</summary>
    public sealed class PPSProjectsTests : IDisposable
    {
        private const string msApp = "PPSProjectsTests";
        /// <summary>
        /// Removes every row the tests seed, keyed on the fixed IDs 9271–9281 and 9451 or on the
        /// 'Test27' property prefix; position and state rows are deleted before their order row.
        /// </summary>
        private const string msClean = @"DELETE FROM tdPPSOrderPosStates WHERE PPSOrderPosID BETWEEN 9271 AND 9279; DELETE FROM tdPPSOrderPositions WHERE PPSOrderID=9271;
            DELETE FROM tdPPSOrderStates WHERE PPSOrderID=9271; DELETE FROM tdPPSOrders WHERE PPSOrderID=9271;
            DELETE FROM tdPPSGeneralProperties WHERE PropertyName LIKE 'Test27%'; DELETE FROM tdPPSOrderConfigTemplateValues WHERE PPSOrderConfigID=9271;
            DELETE FROM tdHiringTimeTypes WHERE TimeTypeID=9281; DELETE FROM tdPriceListProducts WHERE PriceListID=9281; DELETE FROM tdPriceLists WHERE PriceListID=9281;
            DELETE FROM tdCustomers WHERE CustomerID=9281; DELETE FROM tdProducts WHERE ProductID=9281; DELETE FROM tdDimensionValues WHERE DimensionID=9451;";
        /// <summary>
        /// Session of the admin login, created per test instance and passed to every production
        /// call; Dispose logs it off.
        /// </summary>
        private readonly ClientInfo moClientInfo;

        public PPSProjectsTests()
        {
            // Clearing before the login also lets a test start clean when an earlier run stopped
            // before Dispose.
            Exec(msClean);
            // The password is passed encrypted by gsEncryptString, and msApp is given as the
            // application name of the session.
            moClientInfo = ClientInfoMethods.goCreateClientInfo("admin", StringFunctions.gsEncryptString("admin"), msApp);
        }

        public void Dispose()
        {
            ClientLogin.gbLogoff(moClientInfo);
            // Runs again after the logoff so the rows a test inserted are gone before the next
            // constructor.
            Exec(msClean);
        }

        private static void Exec(string sSql)
        {
            // Each call opens its own connection, using DORRADOR_DB if it is set and a local
            // default otherwise; the semicolon-separated statements in sSql go as one batch.
            using (var oConn = new NpgsqlConnection(Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador"))
            {
                oConn.Open();
                // ExecuteNonQuery discards any result; the tests read values back through
                // production code instead.
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) oCmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public void PPSPropertyTakesSessionValueThenConfigurationThenGeneralThenDefault()
        {
            // Test27Keep gets general value 1 and template value -1 for configuration 9271;
            // Test27Auto has only the general value 0.
            Exec(@"INSERT INTO tdPPSGeneralProperties (PropertyName, PropertyValue) VALUES ('Test27Keep', '1'), ('Test27Auto', '0');
                INSERT INTO tdPPSOrderConfigTemplateValues (PPSOrderConfigID, PropertyName, PropertyValue) VALUES (9271, 'Test27Keep', '-1');");

            // Configuration 9271 has its own value, so -1 wins over the general 1.
            Assert.Equal(-1, PPSOrderFunctions.glGetPPSProperty(moClientInfo, "Test27Keep", 0, 9271));
            // No template value exists for "9272", so this overload falls back to the general 1.
            Assert.Equal(1, PPSOrderFunctions.glGetPPSProperty(moClientInfo, "Test27Keep", "9272"));
            // Test27Missing is in neither table, so the passed default 5 comes back.
            Assert.Equal(5, PPSOrderFunctions.glGetPPSProperty(moClientInfo, "Test27Missing", 5, 9271));
            // EventPPSOrderSales' mode -2 switches AutoScheduling on for the state change that follows
            PPSOrderFunctions.gbSetPPSProperty(moClientInfo, "Test27Auto", "-1");
            // The write went to the general properties, and 9271 has no template row for
            // Test27Auto, so the new -1 replaces the former 0.
            Assert.Equal(-1, PPSOrderFunctions.glGetPPSProperty(moClientInfo, "Test27Auto", 0, 9271));
        }

        [Fact]
        public void OrderLoadsItsPositionTreeNumbersItAndRecalculatesQuantitiesFromTheOrder()
        {
            // Order 9271 has base quantity 10. Positions 9271 (PosIndex 5) and 9274 (PosIndex 9)
            // are top-level with ParentPosID 0, while 9272 and 9273 are children of 9271 and only
            // 9273 has IsQuantityFixed set.
            Exec(@"INSERT INTO tdPPSOrders (PPSOrderID, PPSOrderNumber, BaseQuantity) VALUES (9271, 'PA9271', 10);
                INSERT INTO tdPPSOrderStates (PPSOrderID, State1, State3, State4) VALUES (9271, 10, 6, -1);
                INSERT INTO tdPPSOrderPositions (PPSOrderPosID, PPSOrderID, ParentPosID, PosIndex, ComponentPosTypeID, BaseComponentQuantity, IsQuantityFixed) VALUES
                  (9271, 9271, 0, 5, 1, 1, 0), (9272, 9271, 9271, 1, 2, 2, 0), (9273, 9271, 9271, 2, 2, 3, -1), (9274, 9271, 0, 9, 3, 1, 0);
                INSERT INTO tdPPSOrderPosStates (PPSOrderPosID, State4) VALUES (9272, 4);");

            // Renumbering runs before loading, so the PosNumber values asserted below come from it
            // and not from the inserted rows.
            Assert.True(PPSOrderFunctions.gbReNumberPositions(moClientInfo, 9271));
            var oOrder = new PPSOrder();
            Assert.True(oOrder.bLoad(moClientInfo, 9271));

            // Only the two top-level rows count here; the children hang under the assembly's own
            // oPositions.
            Assert.Equal(2, oOrder.oPositions.lCount());
            PPSOrderPos oAssembly = oOrder.oPositions[0];
            Assert.Equal(wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent, oAssembly.lComponentPosTypeID);
            // Top-level numbers follow PosIndex, and 5 comes before 9, so 9271 gets "1" and 9274
            // gets "2"; child 9273 with PosIndex 2 becomes "1.2".
            Assert.Equal("1", oAssembly.oMember.get_sProp("PosNumber"));
            Assert.Equal("2", oOrder.oPositions[1].oMember.get_sProp("PosNumber"));
            Assert.Equal("1.2", oAssembly.oPositions[1].oMember.get_sProp("PosNumber"));
            // The first child, 9272, carries State4 4 from its tdPPSOrderPosStates row.
            Assert.Equal(4m, oAssembly.oPositions[0].oStates.get_cProp("State4"));
            // the order's State4 is a flag: the withdrawn quantity is the released State3
            Assert.Equal(6m, oOrder.cState4(moClientInfo));

            // after a quantity change positions follow the order: factor × order quantity, a fixed quantity stays
            foreach (PPSOrderPos oPos in oAssembly.oPositions) Assert.True(oPos.bSave(moClientInfo, true));
            // Loading position 9271 by itself brings its children, read back after the saves
            // above.
            var oReloaded = new PPSOrderPos();
            Assert.True(oReloaded.bLoad(moClientInfo, 9271));
            // Factor 2 of position 9272 times order quantity 10 gives 20.
            Assert.Equal(20m, oReloaded.oPositions[0].oMember.get_cProp("BaseQuantity"));
            // Position 9273 is fixed, so its 3 is kept instead of becoming 3 × 10.
            Assert.Equal(3m, oReloaded.oPositions[1].oMember.get_cProp("PosQuantity"));
        }

        [Fact]
        public void TimeIsPricedByTheCustomersPriceListTierOfItsProduct()
        {
            // Product 9281 has sales price 100. Price list 9281 has tiers of 90 from quantity 0
            // and 80 from quantity 10, customer 9281 uses that list, and time type 9281 points at
            // the product.
            Exec(@"INSERT INTO tdProducts (ProductID, ProductNumber, Matchcode, BaseUnit, SalesPrice) VALUES (9281, 'SV9281', 'Service', 'h', 100);
                INSERT INTO tdPriceLists (PriceListID, PriceListDesc, CurrUnit) VALUES (9281, 'Service', 'EUR');
                INSERT INTO tdPriceListProducts (PriceListID, ProductID, MinQuantity, Price) VALUES (9281, 9281, 0, 90), (9281, 9281, 10, 80);
                INSERT INTO tdCustomers (CustomerID, CustomerNumber, PriceList) VALUES (9281, '92810', 9281);
                INSERT INTO tdHiringTimeTypes (TimeTypeID, TimeTypeDesc, ProductID, CalcUnit) VALUES (9281, 'Beratung', 9281, 'h');");

            // entity 1100 = customer: 12 h reach the tier from 10 h
            Assert.Equal(80m, CustomerOrders.gcGetHiringTimePrice(moClientInfo, 1100, 9281, 9281, 12));
            // 2 h stay below 10 h, so the tier from 0 applies: 90, not the product's 100.
            Assert.Equal(90m, CustomerOrders.gcGetHiringTimePrice(moClientInfo, 1100, 9281, 9281, 2));
            // A quantity of zero is expected to price at 0 rather than at the tier's 90.
            Assert.Equal(0m, CustomerOrders.gcGetHiringTimePrice(moClientInfo, 1100, 9281, 9281, 0));
        }

        [Fact]
        public void NewDimensionValuesAreAppendedInAlphabeticalOrderBehindTheOrderedOnes()
        {
            // 'Rot' already has OrderIndex 1, while 'Blau' and 'Gelb' both have 0.
            Exec(@"INSERT INTO tdDimensionValues (ValueID, DimensionID, ValueDesc, OrderIndex) VALUES
                (94511, 9451, 'Rot', 1), (94512, 9451, 'Blau', 0), (94513, 9451, 'Gelb', 0);");

            Assert.True(DimensionTools.gbInitDimensionValuesOrder(moClientInfo, 9451));

            // Read back sorted by OrderIndex to see the indexes the init wrote.
            var rs = DataMethods.grsGetDBRecordset(moClientInfo, "ValueDesc", "tdDimensionValues", "DimensionID=9451", "", "OrderIndex");
            string s = "";
            for (; !rs.EOF; rs.MoveNext()) s += rs[0].sValue + ";";
            // 'Rot' keeps first place, and the two zero-index values follow alphabetically, Blau
            // before Gelb.
            Assert.Equal("Rot;Blau;Gelb;", s);
        }
    }
}
