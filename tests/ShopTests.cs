/*
 * Integration tests for the web shop, driven by a simulated HTTP request against a live PostgreSQL
 * database. Each test calls moVisit, which resets the shop rows, builds an HttpContext from the
 * fake worker request and takes the ClientInfo and PortalInfo from the portal's own setup calls.
 * The tests then add products, coupons or a delivery address through the shop functions, or raise
 * portal events through SysEvents. Results are checked through the loaded objects, portal
 * parameters or direct SQL reads with mvntDB.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Main;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Web shop (019/021) on the demo portal: the session comes from 013's chain, the cart and order code is 021's own.</summary>
    public sealed class ShopTests
    {
        /// <summary>
        /// Same connection source as the sales tests: DORRADOR_DB, or a local default when that
        /// variable is unset.
        /// </summary>
        private static string msDB => Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador";

        /// <summary>
        /// Runs the text on a new connection and returns the first column of the first row. The
        /// tests use it both for multi-statement setup scripts and for single-value queries.
        /// </summary>
        private static object mvntDB(string sSql)
        {
            using (var oConn = new NpgsqlConnection(msDB))
            {
                oConn.Open();
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) return oCmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Minimal ASP.NET worker request for a GET of /web.aspx with Key=demo/home.aspx from the
        /// loopback address. File paths map into the temp directory, and all response output is
        /// discarded.
        /// </summary>
        private sealed class Request : HttpWorkerRequest
        {
            public override string GetUriPath() => "/web.aspx";
            public override string GetFilePath() => "/web.aspx";
            public override string GetAppPath() => "/";
            public override string GetAppPathTranslated() => Path.GetTempPath();
            public override string GetFilePathTranslated() => Path.Combine(Path.GetTempPath(), "web.aspx");
            public override string MapPath(string sPath) => Path.Combine(Path.GetTempPath(), sPath.TrimStart('/'));
            public override string GetQueryString() => "Key=demo/home.aspx";
            public override string GetRawUrl() => "/web.aspx?Key=demo/home.aspx";
            public override string GetHttpVerbName() => "GET";
            public override string GetHttpVersion() => "HTTP/1.1";
            public override string GetRemoteAddress() => "127.0.0.1";
            public override int GetRemotePort() => 40000;
            public override string GetLocalAddress() => "127.0.0.1";
            public override int GetLocalPort() => 80;
            /// <summary>
            /// Only the User-Agent and Host headers have values. Every other known header returns
            /// null.
            /// </summary>
            public override string GetKnownRequestHeader(int i) => i == HeaderUserAgent ? "ShopTests" : i == HeaderHost ? "127.0.0.1" : null;
            public override void SendStatus(int lStatus, string s) { }
            public override void SendKnownResponseHeader(int i, string s) { }
            public override void SendUnknownResponseHeader(string sName, string s) { }
            public override void SendResponseFromMemory(byte[] ab, int l) { }
            public override void SendResponseFromFile(string s, long l1, long l2) { }
            public override void SendResponseFromFile(IntPtr p, long l1, long l2) { }
            public override void FlushResponse(bool b) { }
            public override void EndOfRequest() { }
        }

        /// <summary>A visitor's portal context as web.aspx builds it (013's chain), in shop 91 (template customer 9101, order type 911) with a product 9101 at 10.00 (19 % tax key 91).</summary>
        private static PortalInfo moVisit()
        {
            // Clears and reinserts the shop rows on every call, since this class has no
            // constructor setup. Shop 91 uses order type 911 and template customer 9101. Product
            // 9101 costs 10 and weighs 0.5 per piece.
            mvntDB("DELETE FROM tdProducts WHERE ProductID=9101; DELETE FROM tdWebShopProducts WHERE ProductID=9101; DELETE FROM tdTaxKeys WHERE TaxKey=91;"
                + "INSERT INTO tdProducts (ProductID, ProductNumber, Name1, BaseUnit, SalesPrice, InActive, ProductWeight) VALUES (9101, 'SHOP-1', 'Shop-Artikel', 'Stk', 10, 0, 0.5);"
                + "INSERT INTO tdWebShopProducts (ProductID, HideProduct) VALUES (9101, 0); INSERT INTO tdTaxKeys (TaxKey, TaxRate) VALUES (91, 19);"
                + "DELETE FROM tdWPShoppingCartPos WHERE ShoppingCartID IN (SELECT ShoppingCartID FROM tdWPShoppingCarts WHERE AddressID=9101); DELETE FROM tdWPShoppingCarts WHERE AddressID=9101;"
                + "DELETE FROM tdWPShops WHERE ShopID=91; DELETE FROM tdSalesOrderTypes WHERE OrderType=911; DELETE FROM tdCustomers WHERE CustomerID=9101; DELETE FROM tdAddresses WHERE AddressID=9101;"
                + "INSERT INTO tdWPShops (ShopID, ShopName, SalesOrderType, TemplateCustomer) VALUES (91, 'Demo-Shop', 911, 9101);"
                + "INSERT INTO tdSalesOrderTypes (OrderType, OrderTypeDesc, OrderTypeInitials, LastNumber) VALUES (911, 'Webshop-Auftrag', 'WS', 0);"
                + "INSERT INTO tdAddresses (AddressID, Name1, InActive) VALUES (9101, 'Webshop-Kunde', 0); INSERT INTO tdCustomers (CustomerID, CustomerNumber, AddressID, PriceType) VALUES (9101, 'K9101', 9101, 0)");
            // HttpApplicationState has no public constructor, so it is created through reflection
            // with nonPublic set to true.
            var oApplication = (HttpApplicationState)Activator.CreateInstance(typeof(HttpApplicationState), true);
            oApplication["AppName"] = "ShopTests";
            var oContext = new HttpContext(new Request());
            // Browser capabilities are set by hand, declaring cookie support and a test browser.
            oContext.Request.Browser = new HttpBrowserCapabilities { Capabilities = new Hashtable(StringComparer.OrdinalIgnoreCase) { ["cookies"] = "true", ["type"] = "Test", ["browser"] = "Test", ["version"] = "1.0", ["majorver"] = "1", ["minorver"] = "0" } };
            string sErrText = "";
            // ClientInfo comes from the fake request, application state and response. When it is
            // null, the assertion shows the returned error text.
            ClientInfo oClientInfo = MainFunctions.goGetClientInfo(oContext.Request, oApplication, oContext.Response, ref sErrText);
            Assert.True(oClientInfo != null, sErrText);
            PortalInfo oPortalInfo = MainFunctions.goGetPortalInfo(oClientInfo, oContext.Request, oContext.Response);
            // Every test works in shop 91.
            ShopFunctions.gbSetCurrentShopID(oPortalInfo, 91);
            return oPortalInfo;
        }

        /// <summary>J25: adding a product makes the visitor's cart and a priced position; adding it again raises the quantity of the same position
        /// and the cart totals follow the positions (net prices: gross = net + tax).</summary>
        [Fact]
        public void AddToCartPricesPositionAndTotals()
        {
            PortalInfo oPortalInfo = moVisit();
            // The first add creates both the cart and a position holding 2 pieces.
            int lPosID = ShopFunctions.glAddProduct(oPortalInfo, 9101, 0, 2m, 1);
            Assert.True(lPosID > 0, oPortalInfo.oClientInfo.oErrors.sErrText());
            // The tax key is written directly into the position row, so that the recalculation
            // below applies the 19 % of key 91.
            mvntDB("UPDATE tdWPShoppingCartPos SET TaxKey=91 WHERE PosID=" + lPosID);
            // Adding the same product again returns the same position ID instead of creating a
            // second position.
            Assert.Equal(lPosID, ShopFunctions.glAddProduct(oPortalInfo, 9101, 0, 1m, 1));
            int lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo, 1);
            var oPos = new ShoppingCartPos();
            Assert.True(oPos.bLoad(oPortalInfo, lPosID));
            Assert.Equal(lCartID, oPos.oMember.get_lProp("ShoppingCartID", 0));
            Assert.Equal(3m, oPos.oMember.get_cProp("Quantity", 0m));
            Assert.Equal(10m, oPos.oMember.get_cProp("Price", 0m));
            var oCart = new ShoppingCart();
            // The chain uses &&, so each step runs only if the one before it succeeded. Saving is
            // expected to return the cart's own ID.
            Assert.True(oCart.bLoad(oPortalInfo, lCartID) && oCart.bRefreshPrices(oPortalInfo) && oCart.bRecalc(oPortalInfo) && oCart.lSave(oPortalInfo) == lCartID);
            // 3 × 10 = 30 net; 30 × 1.19 = 35.7 gross; the weight is 3 × 0.5 = 1.5.
            Assert.Equal(30m, oCart.oMember.get_cProp("CartSumNet", 0m));
            Assert.Equal(35.7m, oCart.oMember.get_cProp("CartSumGross", 0m));
            Assert.Equal(1.5m, oCart.oMember.get_cProp("WeightS", 0m));
            // Reading the gross sum back from the table shows that lSave stored the recalculated
            // totals.
            Assert.Equal(35.7m, Convert.ToDecimal(mvntDB("SELECT CartSumGross FROM tdWPShoppingCarts WHERE ShoppingCartID=" + lCartID)));
        }

        /// <summary>J25: removing the last position empties the cart and its totals.</summary>
        [Fact]
        public void ClearCartRemovesPositionsAndTotals()
        {
            PortalInfo oPortalInfo = moVisit();
            Assert.True(ShopFunctions.glAddProduct(oPortalInfo, 9101, 0, 1m, 1) > 0);
            int lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo, 1);
            Assert.True(ShoppingCartFunctions.gbClearShoppingCart(oPortalInfo, lCartID));
            // After clearing, no position rows remain and the stored net sum is 0, while the cart
            // row itself is still there to read.
            Assert.Equal(0L, Convert.ToInt64(mvntDB("SELECT COUNT(*) FROM tdWPShoppingCartPos WHERE ShoppingCartID=" + lCartID)));
            Assert.Equal(0m, Convert.ToDecimal(mvntDB("SELECT CartSumNet FROM tdWPShoppingCarts WHERE ShoppingCartID=" + lCartID)));
        }

        /// <summary>J25: logging off (the event 001's gbLogout raises) lets go of the visitor's current carts.</summary>
        [Fact]
        public void LogoffEventReleasesCurrentCart()
        {
            PortalInfo oPortalInfo = moVisit();
            Assert.True(ShopFunctions.glAddProduct(oPortalInfo, 9101, 0, 1m, 1) > 0);
            // Adding a product sets a nonzero portal parameter for the current cart.
            Assert.NotEqual(0, Toolfunctions.glGetWebPortalParam(oPortalInfo, "Shop_CurrentShoppingCart_1"));
            var oParams = new DynamicObject();
            oParams.set_Prop("PortalInfo", oPortalInfo);
            // The logoff before-event is raised with PortalInfo in its parameters, and the handler
            // is expected to reset that cart parameter to 0.
            SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "Logoff", "", oParams);
            Assert.Equal(0, Toolfunctions.glGetWebPortalParam(oPortalInfo, "Shop_CurrentShoppingCart_1"));
        }

        /// <summary>J27: the logged-in customer's cart becomes a sales order with its product and quantity; the cart is marked ordered.</summary>
        [Fact]
        public void CreateSalesOrderFromCart()
        {
            PortalInfo oPortalInfo = moVisit();
            // The login state is set directly on LogInInfo, using customer and address 9101,
            // without going through a login.
            oPortalInfo.oLogInInfo.bLoggedIn = true;
            oPortalInfo.oLogInInfo.lCustomerID = 9101;
            oPortalInfo.oLogInInfo.lAddressID = 9101;
            Assert.True(ShopFunctions.glAddProduct(oPortalInfo, 9101, 0, 2m, 1) > 0);
            int lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo, 1);
            int lOrderID = SalesOrders.glCreateSalesOrder(oPortalInfo);
            Assert.True(lOrderID > 0, oPortalInfo.oClientInfo.oErrors.sErrText());
            // The quantity of 2 from the cart is expected to be summed over the new order's
            // position rows for product 9101.
            Assert.Equal(2m, Convert.ToDecimal(mvntDB("SELECT SUM(Quantity) FROM tdSalesOrderPos WHERE ProductID=9101 AND OrderID=" + lOrderID)));
            // The cart row stores the ID of the created order.
            Assert.Equal(lOrderID, Convert.ToInt32(mvntDB("SELECT OrderID FROM tdWPShoppingCarts WHERE ShoppingCartID=" + lCartID)));
        }

        /// <summary>J29: a redeemed coupon becomes a cart position priced at minus its value on the goods sum; the number is used up.</summary>
        [Fact]
        public void CouponReducesCartTotal()
        {
            PortalInfo oPortalInfo = moVisit();
            // Setting MaxCouponAmount to -1 on shop 91 comes before the coupon is added. Coupon
            // 9101 has a value of 5 and uses product 9102, whose price is 0, under number SHOP-5.
            mvntDB("DELETE FROM tdProducts WHERE ProductID=9102; DELETE FROM tdCoupons WHERE CouponID=9101; DELETE FROM tdCouponNumbers WHERE NumberID=9101; UPDATE tdWPShops SET MaxCouponAmount=-1 WHERE ShopID=91;"
                + "INSERT INTO tdProducts (ProductID, ProductNumber, Name1, BaseUnit, SalesPrice, InActive) VALUES (9102, 'GUTSCHEIN', 'Gutschein', 'Stk', 0, 0);"
                + "INSERT INTO tdCoupons (CouponID, CouponDesc, ProductID, CouponValue, PriceType) VALUES (9101, '5 Euro', 9102, 5, 0); INSERT INTO tdCouponNumbers (NumberID, CouponID, CouponNumber) VALUES (9101, 9101, 'SHOP-5')");
            Assert.True(ShopFunctions.glAddProduct(oPortalInfo, 9101, 0, 3m, 1) > 0);
            Assert.True(Coupons.gbAddCouponToCart(oPortalInfo, "SHOP-5"), oPortalInfo.oClientInfo.oErrors.sErrText());
            int lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo, 1);
            // The coupon position is found by its number ID and carries -5 as its price sum.
            Assert.Equal(-5m, Convert.ToDecimal(mvntDB("SELECT PriceS FROM tdWPShoppingCartPos WHERE CouponNumberID=9101 AND ShoppingCartID=" + lCartID)));
            // Three pieces at 10 give 30, and the coupon lowers that to 25 net.
            Assert.Equal(25m, Convert.ToDecimal(mvntDB("SELECT CartSumNet FROM tdWPShoppingCarts WHERE ShoppingCartID=" + lCartID)));
            Assert.NotEqual(0, Convert.ToInt32(mvntDB("SELECT CouponUsed FROM tdCouponNumbers WHERE NumberID=9101")));
        }

        /// <summary>J26 + J23: the delivery address chosen at checkout is kept on the cart, and the shop's data-source event filters
        /// the address list of the checkout page to it (login address when the cart has none).</summary>
        [Fact]
        public void DeliveryAddressFiltersCheckoutList()
        {
            PortalInfo oPortalInfo = moVisit();
            // Sets the login address that the clause falls back to while no cart address exists.
            oPortalInfo.oLogInInfo.lAddressID = 9101;
            var oArgs = new DynamicObject();
            oArgs.set_Prop("PortalInfo", oPortalInfo);
            // The first raise happens before any cart exists, so the clause uses the login address
            // 9101.
            SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "DataSourceClause", "CurrentDeliveryAddress", oArgs);
            Assert.Equal("tdAddresses.AddressID=9101", oArgs.get_sProp("ItemClause", ""));
            Assert.True(ShopFunctions.glAddProduct(oPortalInfo, 9101, 0, 1m, 1) > 0);
            // Once a product has created a cart, the delivery address is set on it and read back
            // as 9102.
            Assert.True(ShoppingCartFunctions.gbSetDeliveryAddressID(oPortalInfo, 9102));
            Assert.Equal(9102, ShoppingCartFunctions.glGetDeliveryAddressID(oPortalInfo));
            // The same argument object is reused, and the second raise overwrites ItemClause with
            // the cart's address.
            SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "DataSourceClause", "CurrentDeliveryAddress", oArgs);
            Assert.Equal("tdAddresses.AddressID=9102", oArgs.get_sProp("ItemClause", ""));
        }

        /// <summary>J22: the page action SetMainCatalog (raised by 013 from the page call) opens the shop's start catalog and ends a search marked for reset.</summary>
        [Fact]
        public void PageActionOpensStartCatalog()
        {
            PortalInfo oPortalInfo = moVisit();
            // The shop's start catalog is set to 917 before the page action runs.
            mvntDB("UPDATE tdWPShops SET StartCatalog=917 WHERE ShopID=91");
            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductSearchString", "Schraube");
            // A search string and a reset flag of -1 are stored as portal parameters. The action
            // is expected to clear the string.
            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductSearchCatalogReset", -1);
            var oArgs = new DynamicObject();
            oArgs.set_Prop("PortalInfo", oPortalInfo);
            SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "PageAction", "SetMainCatalog", oArgs);
            Assert.Equal(917, Toolfunctions.glGetWebPortalParam(oPortalInfo, "CurrentCatalogID"));
            Assert.Equal("", Toolfunctions.gsGetWebPortalParam(oPortalInfo, "CurrentProductSearchString"));
        }

        /// <summary>J24: a product-detail record of the WebshopProducts data source gets the shop price of the product shown (DataSourceRecord event).</summary>
        [Fact]
        public void ProductRecordGetsShopPrice()
        {
            PortalInfo oPortalInfo = moVisit();
            // The ProductID portal parameter is the product whose price the record event fills in.
            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "ProductID", 9101);
            // Both price columns are selected as empty varchar so the event handler can write the
            // shop price into them as text.
            Recordset rs = DataMethods.grsGetDBRecordsetDirect(oPortalInfo.oClientInfo, "SELECT ProductID, CAST('' AS varchar(50)) AS SysProductPrice, CAST('' AS varchar(50)) AS SysProductPrice2 FROM tdProducts WHERE ProductID=9101");
            var oArgs = new DynamicObject();
            oArgs.set_Prop("PortalInfo", oPortalInfo);
            oArgs.set_Prop("RecordSet", rs);
            SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "DataSourceRecord", "WebshopProducts", oArgs);
            // Both columns are read back as 10, the SalesPrice of product 9101 inserted by
            // moVisit.
            Assert.Equal(10m, DataTypeFunctions.gcCCur(rs["SysProductPrice"].sValue));
            Assert.Equal(10m, DataTypeFunctions.gcCCur(rs["SysProductPrice2"].sValue));
        }
    }
}
