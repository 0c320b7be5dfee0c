/*
 * Integration tests for sales documents that run against a live PostgreSQL database. The
 * constructor rebuilds a fixed set of rows before each test: order types 901 and 902, customer
 * 9001 with its price list, discount list and payment condition, two products with different tax
 * keys, a coupon and a user to log in with. Each test then builds an order through the shared
 * helper, or calls the coupon methods directly, and checks the priced, totalled and stored result.
 * Dispose logs the client off again.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Sales.Coupons;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.TalsaLor.Sales.Prices;
using Npgsql;
using Xunit;
using PT = dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes;

namespace dorrador.Tests
{
    /// <summary>Sales documents (071–073): create, price, total, save, follow up, delete; coupons.</summary>
    public sealed class SalesOrdersTests : IDisposable
    {
        /// <summary>
        /// Application name handed to goCreateClientInfo when the test client logs in.
        /// </summary>
        private const string msApp = "SalesOrdersTests";
        /// <summary>
        /// Logged-in client created in the constructor, used by every call, and released in
        /// Dispose.
        /// </summary>
        private readonly ClientInfo moClientInfo;

        /// <summary>
        /// xUnit creates a new instance for each test, so this setup runs again before every test
        /// and each test starts from the same rows.
        /// </summary>
        public SalesOrdersTests()
        {
            // Subquery selecting every order of the two test types, including orders left by
            // earlier runs.
            const string sOrders = "(SELECT OrderID FROM tdSalesOrders WHERE OrderType IN (901,902))";
            // Dependent rows are deleted before their parents: variants, positions, taxes and
            // payments, then the orders. Only then are the types, customer, products, lists, tax
            // keys and coupon replaced. Order type 901 starts at LastNumber 100, so its first
            // finalized order is expected to get number AU101. Type 902 starts at 0 and gives RE1.
            // The discount line gives 10 on product 9002 from 2 pieces, and product 9001 has a
            // list price of 1.50 from 0 pieces and 1.20 from 100.
            Exec(@"DELETE FROM tdSalesOrderPosVariants WHERE OrderPosID IN (SELECT OrderPosID FROM tdSalesOrderPos WHERE OrderID IN " + sOrders + @");
                DELETE FROM tdSalesOrderPos WHERE OrderID IN " + sOrders + "; DELETE FROM tdSalesOrderTaxes WHERE OrderID IN " + sOrders + @";
                DELETE FROM tdSalesOrderPayments WHERE OrderID IN " + sOrders + @"; DELETE FROM tdSalesOrders WHERE OrderType IN (901,902);
                DELETE FROM tdSalesOrderTypes WHERE OrderType IN (901,902); DELETE FROM tdCustomers WHERE CustomerID=9001; DELETE FROM tdAddresses WHERE AddressID=9001;
                DELETE FROM tdProducts WHERE ProductID IN (9001,9002); DELETE FROM tdPriceLists WHERE PriceListID=901; DELETE FROM tdDiscountListProducts WHERE DiscountListID=901; DELETE FROM tdPriceListProducts WHERE PriceListID=901;
                DELETE FROM tdTaxKeys WHERE TaxKey IN (91,92); DELETE FROM tdTaxMatrix WHERE TaxProduct IN (91,92); DELETE FROM tdPaymentConditions WHERE ConditionID=901; DELETE FROM tdCoupons WHERE CouponID=901; DELETE FROM tdCouponNumbers WHERE CouponID=901;
                INSERT INTO tdSalesOrderTypes (OrderType, OrderTypeDesc, OrderTypeInitials, HeaderText, LastNumber) VALUES (901,'Auftrag','AU','Auftrag für $Name1$',100),(902,'Rechnung','RE','',0);
                INSERT INTO tdAddresses (AddressID, Name1, Street, PostalCode, City, Country) VALUES (9001,'Muster GmbH','Hauptstr. 1','12345','Berlin',1);
                INSERT INTO tdCustomers (CustomerID, CustomerNumber, AddressID, PriceList, DiscountList, PaymentConditions) VALUES (9001,'K9001',9001,901,901,901);
                INSERT INTO tdDiscountListProducts (DiscountListID, ProductID, MinQuantity, Discount) VALUES (901,9002,2,10);
                INSERT INTO tdPaymentConditions (ConditionID, ConditionDesc, PaymentTarget) VALUES (901,'30 Tage',30);
                INSERT INTO tdTaxKeys (TaxKey, TaxRate, TaxGroup) VALUES (91,19,1),(92,7,2);
                INSERT INTO tdTaxMatrix (TaxProduct, TaxBusinessPartner, SalesTax, TaxGroup) VALUES (91,0,-1,1),(92,0,-1,2);
                INSERT INTO tdProducts (ProductID, ProductNumber, Matchcode, BaseUnit, SalesPrice, Taxation) VALUES (9001,'A1','Schraube','Stk',2.00,91),(9002,'A2','Buch','Stk',10.00,92);
                INSERT INTO tdPriceLists (PriceListID, PriceListDesc, CurrUnit) VALUES (901,'Kunden','EUR');
                INSERT INTO tdPriceListProducts (PriceListID, ProductID, MinQuantity, Price) VALUES (901,9001,0,1.50),(901,9001,100,1.20);
                INSERT INTO tdCoupons (CouponID, ProductID, MultiUse, CouponValue, MinPosSum, ValidTo) VALUES (901,9002,0,5,20,'2099-12-31');
                INSERT INTO tdCouponNumbers (NumberID, CouponID, CouponNumber) VALUES (90101,901,'SAVE5');
                DELETE FROM tsUsers WHERE UserInitials='SOT'; DELETE FROM tsDatabases WHERE DatabaseName='salestest';
                INSERT INTO tsDatabases (DatabaseName) VALUES ('salestest');");
            // The stored value is built with gsGetPWDHash from the same initials and password that
            // goCreateClientInfo uses two lines below, so the login there matches this row.
            Exec("INSERT INTO tsUsers (UserInitials, UserName, UserPwd, UserLanguage, InActive) VALUES ('SOT', 'salesorders', '"
                + UserPwd.gsGetPWDHash(null, "SOT", "secret") + "', 'D', 0)");
            moClientInfo = ClientInfoMethods.goCreateClientInfo("salesorders", StringFunctions.gsEncryptString("secret"), msApp);
        }

        /// <summary>
        /// Logs off the client created in the constructor once each test has finished.
        /// </summary>
        public void Dispose() => ClientLogin.gbLogoff(moClientInfo);

        /// <summary>
        /// Opens a separate connection for each call and runs the text as one command, which may
        /// hold several statements. The connection string comes from DORRADOR_DB, or a local
        /// default when that variable is unset.
        /// </summary>
        private static void Exec(string sSql)
        {
            using (var oConn = new NpgsqlConnection(Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador"))
            {
                oConn.Open();
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) oCmd.ExecuteNonQuery();
            }
        }

        /// <summary>The steps of 021 SalesOrders.glCreateSalesOrder: type, customer, payment, product lines, renumber, save.</summary>
        private SalesOrder moNewOrder(params (int lProductID, decimal cQuantity)[] aLines)
        {
            var oOrder = new SalesOrder();
            // The new order is set up in sequence: empty order, order type, then customer. The
            // customer step is what the first test relies on for the address name and the default
            // payment condition.
            oOrder.gbNew(moClientInfo);
            Assert.True(oOrder.gbInitOrderType(moClientInfo, 901));
            Assert.True(SalesOrderMethods.gbSetCustomer(moClientInfo, oOrder, 9001));
            foreach (var o in aLines)
            {
                var oPos = new SalesOrderPos();
                oPos.gbNew(moClientInfo, PT.wfSalesPosProduct);
                // Quantity is set before gbSetProduct because the price and discount depend on it.
                // In the first test, 100 pieces of product 9001 pick the 1.20 scale price instead
                // of 1.50.
                oPos.oMember.set_Prop("Quantity", o.cQuantity);
                Assert.True(SalesOrderPosMethods.gbSetProduct(moClientInfo, oOrder, oPos, o.lProductID, true));
                // A position is added only after its product has been set, so it already carries
                // price, tax key and discount.
                oOrder.Positions.bAdd(oPos);
            }
            // Renumbering runs once, after all positions are in place.
            SalesOrderMethods.gbRenumberPos(moClientInfo, oOrder);
            return oOrder;
        }

        [Fact]
        public void CartOrderIsPricedTotalledAndSavedFinal()
        {
            // For this order of 100 × 9001 and 3 × 9002, the test expects the 7 % tax of key 92 on
            // the discounted 27.00, which gives 1.89.
            var oOrder = moNewOrder((9001, 100), (9002, 3));
            Assert.Equal("Muster GmbH", oOrder.oMember.get_sProp("Name1"));
            Assert.Equal(901, oOrder.Payments.oDefaultPayment.oMember.get_lProp("PaymentCondition"));
            Assert.Equal(1.20m, oOrder.Positions.get_oItem(0).oMember.get_cProp("Price"));   // scale price from 100 pieces
            Assert.Equal(10.00m, oOrder.Positions.get_oItem(1).oMember.get_cProp("Price"));  // no list line: base price
            Assert.Equal(92, oOrder.Positions.get_oItem(1).oMember.get_lProp("TaxKey"));     // reduced rate of the product
            Assert.Equal(10m, oOrder.Positions.get_oItem(1).oMember.get_cProp("Discount"));  // customer's discount from 2 pieces

            // Saving with true is expected to finalize the order and give it the next number of
            // type 901. The returned ID is positive on success, and otherwise the error text is
            // shown.
            int lOrderID = SalesOrderMethodsT.glSaveSalesOrder(moClientInfo, oOrder, true);
            Assert.True(lOrderID > 0, moClientInfo.oErrors.sErrText());

            var oLoaded = new SalesOrder();
            Assert.True(oLoaded.gbLoad(moClientInfo, lOrderID));
            Assert.Equal("AU101", oLoaded.oMember.get_sProp("OrderNumber"));
            Assert.Equal((int)SalesOrderProperties.wfEnumSalesOrderState.Finalized, oLoaded.oMember.get_lProp("OrderState"));
            Assert.Equal(2, oLoaded.Positions.lCount());
            // The line discount is stored as a negative amount: 10 % of 3 × 10.00 gives -3.00.
            Assert.Equal(-3.00m, oLoaded.Positions.get_oItem(1).oMember.get_cProp("DiscountS"));
            Assert.Equal(147.00m, oLoaded.oMember.get_cProp("OrderSum"));                 // 120 + 30 − 3
            Assert.Equal(24.69m, oLoaded.oMember.get_cProp("TaxSum"));                    // 22.80 + 1.89
            Assert.Equal(171.69m, oLoaded.oMember.get_cProp("OrderSumGross"));
            Assert.Equal(2, oLoaded.Taxes.lCount());
            // Exactly one payment row is expected, the default one set from the customer's payment
            // condition.
            Assert.Equal(1, DataMethods.glGetDBCount(moClientInfo, "tdSalesOrderPayments", "OrderID=" + lOrderID));
            Assert.False(SalesOrderMethodsT.gbDeleteSalesOrder(moClientInfo, lOrderID));   // finalized documents stay
        }

        [Fact]
        public void GrossPricesCarryTheTaxInsideAndSubtotalsSkipAlternatives()
        {
            // Ten pieces at the list price of 1.50 give a net value of 15.00.
            var oOrder = moNewOrder((9001, 10));
            // Switching to gross prices with -1 converts the position price using the 19 % of tax
            // key 91: 1.50 × 1.19 = 1.785.
            Assert.True(SalesOrderMethods.gbChangePriceType(moClientInfo, oOrder, -1));
            Assert.Equal(1.785m, oOrder.Positions.get_oItem(0).oMember.get_cProp("Price"));  // 1.50 + 19 %
            var oAlternative = new SalesOrderPos();
            // A free position priced at 5 is expected to show its own turnover but to stay out of
            // both the sum position and the order totals.
            oAlternative.gbNew(moClientInfo, PT.wfFreePos);
            oAlternative.oMember.set_Prop("Price", 5m);
            oOrder.Positions.bAdd(oAlternative);
            var oSum = new SalesOrderPos();
            oSum.gbNew(moClientInfo, PT.cgSalesPosTypeSumPos);
            oOrder.Positions.bAdd(oSum);
            // Totals are calculated only when gbRecalcOrder runs, after all positions have been
            // added.
            SalesOrderMethods.gbRecalcOrder(moClientInfo, oOrder);
            Assert.Equal(5m, oAlternative.oMember.get_cProp("Turnover"));
            Assert.Equal(17.85m, oSum.oMember.get_cProp("Turnover"));                       // the alternative is not summed
            Assert.Equal(15.00m, oOrder.oMember.get_cProp("OrderSum"));
            // With gross prices the tax is taken out of the gross amount: 17.85 − 15.00 = 2.85.
            Assert.Equal(2.85m, oOrder.oMember.get_cProp("TaxSum"));
            Assert.Equal(17.85m, oOrder.oMember.get_cProp("OrderSumGross"));
        }

        [Fact]
        public void FollowUpOrderReferencesItsSourceAndClosesIt()
        {
            // The source order is saved without finalizing, so it is expected to count as open
            // under the clause from gsGetOpenOrdersClause.
            int lSource = SalesOrderMethodsT.glSaveSalesOrder(moClientInfo, moNewOrder((9001, 10)), false);
            Assert.True(lSource > 0, moClientInfo.oErrors.sErrText());
            string sOpen = SalesOrderTools.gsGetOpenOrdersClause(moClientInfo);
            Assert.True(DataMethods.gbDBExists(moClientInfo, "OrderID", "tdSalesOrders", "OrderID=" + lSource + " AND " + sOpen));

            // Builds an order of type 902 from the source ID given as text. The test expects it to
            // take over the customer and the net sum of 10 × 1.50.
            var oInvoice = SalesOrderMethods2.goCreateSalesOrder(moClientInfo, 902, lSource.ToString());
            Assert.NotNull(oInvoice);
            Assert.Equal(9001, oInvoice.oMember.get_lProp("CustomerID"));
            Assert.Equal(15.00m, oInvoice.oMember.get_cProp("OrderSum"));
            int lInvoice = SalesOrderMethodsT.glSaveSalesOrder(moClientInfo, oInvoice, true);
            Assert.True(lInvoice > 0, moClientInfo.oErrors.sErrText());
            // Type 902 starts at LastNumber 0, so its first finalized number is RE1.
            Assert.Equal("RE1", oInvoice.oMember.get_sProp("OrderNumber"));

            // The reference list is expected to start with the order asked for, followed by the
            // other order of the chain.
            Assert.Equal(lInvoice + "," + lSource, SalesOrderTools.gsGetAllReferenceOrders(moClientInfo, lInvoice));
            Assert.Equal(lSource + "," + lInvoice, SalesOrderTools.gsGetAllReferenceOrders(moClientInfo, lSource));
            // After the follow-up order has been saved, the source no longer matches the
            // open-orders clause.
            Assert.False(DataMethods.gbDBExists(moClientInfo, "OrderID", "tdSalesOrders", "OrderID=" + lSource + " AND " + sOpen));
        }

        [Fact]
        public void OrderWithoutCustomerIsRefusedAndDraftWithVariantsCanBeDeleted()
        {
            var oOrder = new SalesOrder();
            oOrder.gbNew(moClientInfo);
            oOrder.gbInitOrderType(moClientInfo, 901);
            // Without a customer, saving returns 0 and the following count confirms that nothing
            // of type 901 was stored.
            Assert.Equal(0, SalesOrderMethodsT.glSaveSalesOrder(moClientInfo, oOrder, true));
            Assert.Equal(0, DataMethods.glGetDBCount(moClientInfo, "tdSalesOrders", "OrderType=901"));

            var oDraft = moNewOrder((9001, 2));
            var oVariant = new SalesOrderPosVar();
            // A variant with quantity 2 and two serial numbers is attached to the only position,
            // to show that saving, loading and deleting carry variants along.
            oVariant.oMember.set_Prop("VariantID", 7);
            oVariant.oMember.set_Prop("Quantity", 2m);
            oVariant.SerialNumbers.Add("SN1");
            oVariant.SerialNumbers.Add("SN2");
            oDraft.Positions.get_oItem(0).Variants.Add(oVariant);
            int lDraft = SalesOrderMethodsT.glSaveSalesOrder(moClientInfo, oDraft, false);
            // A draft saved without finalizing keeps an empty order number.
            Assert.Equal("", DataMethods.gsGetDBValue(moClientInfo, "OrderNumber", "tdSalesOrders", "OrderID=" + lDraft, ""));
            var oLoaded = new SalesOrder();
            Assert.True(oLoaded.gbLoad(moClientInfo, lDraft));
            var oLoadedVariant = (SalesOrderPosVar)oLoaded.Positions.get_oItem(0).Variants[0];
            Assert.Equal(7, oLoadedVariant.oMember.get_lProp("VariantID"));
            Assert.Equal(new object[] { "SN1", "SN2" }, oLoadedVariant.SerialNumbers);
            // Deleting a non-finalized order succeeds, and the following counts show that its
            // positions and variant rows are removed as well.
            Assert.True(SalesOrderMethodsT.gbDeleteSalesOrder(moClientInfo, lDraft));
            Assert.Equal(0, DataMethods.glGetDBCount(moClientInfo, "tdSalesOrderPos", "OrderID=" + lDraft));
            Assert.Equal(0, DataMethods.glGetDBCount(moClientInfo, "tdSalesOrderPosVariants", "VariantID=7"));
        }

        [Fact]
        public void SingleUseCouponIsConsumedOnceAndNeedsTheMinimumSum()
        {
            // Coupon number SAVE5 belongs to coupon 901. That coupon is single use (MultiUse 0),
            // has a value of 5 and a minimum position sum of 20.
            int lNumberID = CouponMethods.glGetNumberID(moClientInfo, "SAVE5");
            Assert.Equal(CouponMethods.wfSalesCouponErrors.wfCouponOk, CouponMethods.glCheckCoupon(moClientInfo, "SAVE5", 9001));
            Assert.Equal(CouponMethods.wfSalesCouponErrors.wfCouponInvalid, CouponMethods.glCheckCoupon(moClientInfo, "NOPE", 9001));
            // The minimum sum is inclusive: 19.99 fails and exactly 20 passes.
            Assert.False(CouponMethods.gbCheckMinPosSum(moClientInfo, lNumberID, 19.99m, true, 91, "EUR"));
            Assert.True(CouponMethods.gbCheckMinPosSum(moClientInfo, lNumberID, 20m, true, 91, "EUR"));
            Assert.Equal(5m, CouponMethods.gcGetCouponPrice(moClientInfo, lNumberID, 50m, true, 91, "EUR"));
            // Asked for a gross price with tax key 91, the coupon value of 5 becomes 5 × 1.19 =
            // 5.95. The net request returns the plain 5.
            Assert.Equal(5.95m, CouponMethods.gcGetCouponPrice(moClientInfo, lNumberID, 50m, false, 91, "EUR"));
            // On success, marking the number as used returns the number ID.
            Assert.Equal(lNumberID, CouponMethods.glSetCouponUsed(moClientInfo, lNumberID, 9001));
            // Because the coupon is single use, the same number now checks as consumed.
            // gbResetCouponUsed then makes it usable again.
            Assert.Equal(CouponMethods.wfSalesCouponErrors.wfCouponConsumed, CouponMethods.glCheckCoupon(moClientInfo, "SAVE5", 9001));
            Assert.True(CouponMethods.gbResetCouponUsed(moClientInfo, lNumberID));
            // The expected text "100" equals the MinQuantity of the upper price-list line for
            // product 9001.
            Assert.Equal("100", SalesPrices.gsGetProductScaledPrice(moClientInfo, 9001, 9001, DateTime.Today, -1));
        }
    }
}
