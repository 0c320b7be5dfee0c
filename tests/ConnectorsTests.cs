/*
 * Integration tests drive the shop connector and the Amazon feed-status code against a PostgreSQL
 * database and an in-process ShopwareServer that listens on a free loopback port. xUnit creates a
 * new instance for each test. The constructor purges the fixed test ID ranges, starts the server
 * and logs in, and Dispose logs off, stops the server and purges again. Each test seeds rows
 * through Exec and Shop and fills the server's Orders or Products dictionaries. It then triggers
 * the code under test (the timer event, a server process or GetFeedSubmissions) and reads the
 * outcome back through Value or the server's recorded Requests.
 */
using System;
using System.Linq;
using dorrador.FrontendApp.ShopConnector;
using MarketplaceWebService.Model;
using dorrador.Stubs.Shopware;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Shop connector (043/044, J74) against the local Shopware 6 stand-in: order import and stock export by the timer,
    /// product export as server process, the purge of the shop log. Amazon (039, J72) against the MWS stand-in: feed status.</summary>
    public sealed class ConnectorsTests : IDisposable
    {
        private const string msApp = "ConnectorsTests";
        /// <summary>
        /// Base URL of the ShopwareServer, set once in the constructor; Shop writes it into APIURL
        /// so the connector's HTTP calls reach that server.
        /// </summary>
        private readonly string msApi;
        private readonly ClientInfo moClientInfo;
        private readonly ShopwareServer moShop;

        /// <summary>
        /// Covers every row the tests can create: shops 901–909 with their currencies, orders,
        /// positions, products, stocks and log, profile 903 with fields 99301/99302, products
        /// 99200–99399, stock 99200–99299, marketplace 905 and the two Amazon properties. New test
        /// rows must stay inside these ranges or they will outlive the test.
        /// </summary>
        private const string msCleanup = @"DELETE FROM tdSCShops WHERE ShopID BETWEEN 901 AND 909; DELETE FROM tdSCShopCurrencies WHERE ShopID BETWEEN 901 AND 909;
            DELETE FROM tdSCOrderPos WHERE ShopID BETWEEN 901 AND 909; DELETE FROM tdSCOrders WHERE ShopID BETWEEN 901 AND 909; DELETE FROM tdSCProducts WHERE ShopID BETWEEN 901 AND 909;
            DELETE FROM tdSCStocks WHERE ShopID BETWEEN 901 AND 909; DELETE FROM tdSCLog WHERE ShopID BETWEEN 901 AND 909; DELETE FROM tdSCProductProfiles WHERE ProductProfileID=903;
            DELETE FROM tdSCProductProfileFieldAssignments WHERE ProductProfileID=903; DELETE FROM tdSCProductFields WHERE FieldID IN (99301,99302);
            DELETE FROM tdProducts WHERE ProductID BETWEEN 99200 AND 99399; DELETE FROM tdStockWarehouses WHERE StockMainID BETWEEN 99200 AND 99299; DELETE FROM tdStockMain WHERE StockMainID BETWEEN 99200 AND 99299;
            DELETE FROM tdAmazonMarketplaces WHERE MarketplaceID=905; DELETE FROM tdAmazonMWSProtocol WHERE MarketplaceID=905; DELETE FROM tdAmazonMarketplaceProducts WHERE MarketplaceID=905;
            DELETE FROM tdAmazonProperties WHERE PropertyName IN ('MockSession','AuthEncryption');";

        public ConnectorsTests()
        {
            // Purging before the test as well as in Dispose keeps rows left by a run that ended
            // early out of this test.
            Exec(msCleanup);
            // Binding to port 0 lets the operating system pick a free port; the listener is
            // stopped right after reading it so ShopwareServer can bind the same port.
            var oPort = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            oPort.Start();
            msApi = "http://127.0.0.1:" + ((System.Net.IPEndPoint)oPort.LocalEndpoint).Port + "/api/";
            oPort.Stop();
            moShop = new ShopwareServer(msApi);
            // The returned session is needed by every DataMethods, SysEvents and process call
            // below, so login happens once the server is already running.
            moClientInfo = Tools.goLoginUser("admin", "admin", "dorrador", msApp);
        }

        public void Dispose()
        {
            // Logs off only when a session exists, then stops the server, then removes the test
            // rows.
            if (moClientInfo != null) ClientLogin.gbLogoff(moClientInfo);
            moShop.Dispose();
            Exec(msCleanup);
        }

        /// <summary>
        /// Runs one or more semicolon-separated statements on its own connection, outside the
        /// logged-in session. The connection string comes from DORRADOR_DB, with a local default.
        /// Nothing is returned, and an SQL error throws and fails the test.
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
        /// Inserts a shop with ShopTypeVersionID 3, this test's API URL and a fixed API user and
        /// password. sColumns and sValues each start with a comma and must match one to one;
        /// Shop(904, "", "") writes only the five base columns.
        /// </summary>
        private void Shop(int lShopID, string sColumns, string sValues) =>
            Exec("INSERT INTO tdSCShops (ShopID, ShopTypeVersionID, APIURL, APIUserName, APIPassword" + sColumns + ") VALUES (" + lShopID + ", 3, '" + msApi + "', 'id', 'secret'" + sValues + ")");

        /// <summary>
        /// Passes an empty string as the default to gsGetDBValue; the tests compare against that
        /// empty string to assert that a row or value is missing.
        /// </summary>
        private string Value(string sField, string sTable, string sWhere) => DataMethods.gsGetDBValue(moClientInfo, sField, sTable, sWhere, "");

        [Fact]
        public void TimerImportsNewShopOrdersWithTheirPositions()
        {
            // Enables automatic order import for shop 901 and sets the import config and the
            // guest-customer columns, with 4711 as the guest customer, so the timer picks up a
            // guest order.
            Shop(901, ", AutomaticOrderImportActive, SalesOrderImportConfig, GuestCustomerUsage, GuestCustomerID", ", -1, 1, 1, 4711");
            // The order's currencyId refers to this shop value, and the test expects CurrCode EUR
            // to be taken from it.
            Exec("INSERT INTO tdSCShopCurrencies (ShopID, ShopValue, CurrUnit) VALUES (901, 'cur-eur', 'EUR')");
            // Order o901 as the server returns it: a guest customer, one address used for billing
            // and shipping, payment method Vorkasse and a single line item for product p1 with
            // quantity 2.
            moShop.Orders["o901"] = @"{""id"":""o901"",""orderNumber"":""10001"",""billingAddressId"":""a1"",""currencyId"":""cur-eur"",""orderDateTime"":""2026-12-13T10:00:00"",
                ""amountTotal"":59.5,""stateId"":""open"",""orderCustomer"":{""id"":""oc1"",""email"":""kunde@example.test"",""customer"":{""guest"":true}},
                ""addresses"":[{""id"":""a1"",""firstName"":""Eva"",""lastName"":""Muster"",""street"":""Weg 1"",""zipcode"":""10115"",""city"":""Berlin""}],
                ""deliveries"":[{""id"":""d1"",""shippingOrderAddressId"":""a1"",""shippingMethod"":{""name"":""DHL""}}],
                ""transactions"":[{""id"":""t1"",""paymentMethod"":{""name"":""Vorkasse""}}],
                ""lineItems"":[{""id"":""li1"",""productId"":""p1"",""quantity"":2,""position"":1,""label"":""Tasse"",""unitPrice"":25,""type"":""product"",""price"":{""unitPrice"":25},""product"":{""id"":""p1"",""productNumber"":""T-100""}}]}";

            // The session's error text becomes the assert message if the timer event reports
            // failure.
            Assert.True(SysEvents.gbRaiseTimerEvent(moClientInfo), moClientInfo.oErrors.sErrText());

            string sWhere = "ShopID=901 AND ShopOrderID='o901'";
            // The header must carry the shop order number, the currency mapped through
            // tdSCShopCurrencies and the transaction's payment method name.
            Assert.Equal("10001", Value("ShopOrderNumber", "tdSCOrders", sWhere));
            Assert.Equal("EUR", Value("CurrCode", "tdSCOrders", sWhere));
            Assert.Equal("Vorkasse", Value("ShopPaymentMethod", "tdSCOrders", sWhere));
            // ConnectorOrderID links positions to their header; the line item's quantity 2 must
            // arrive as decimal 2 on position p1.
            string sOrderID = Value("ConnectorOrderID", "tdSCOrders", sWhere);
            Assert.Equal(2m, DataMethods.gcGetDBValue(moClientInfo, "PositionQuantity", "tdSCOrderPos", "ConnectorOrderID=" + sOrderID + " AND ShopProductID='p1'"));
            // A filled TimerOrderImportLastExec shows that the timer recorded this import run for
            // the shop.
            Assert.NotEqual("", Value("TimerOrderImportLastExec", "tdSCShops", "ShopID=901"));
        }

        [Fact]
        public void TimerSendsTheStockOfTheShopWarehousesButNoNegativeStock()
        {
            // Shop 902 exports stock, with ProductStockWarehouseID '1' and the calc and
            // negative-stock columns set to 1. The asserts below expect only warehouse 1 to count
            // and negative stock not to be sent.
            Shop(902, ", ExportProductStocks, ProductStockCalc, ProductStockWarehouseID, NegativeProductStockConfig", ", -1, 1, '1', 1");
            // Product 99201 has 7.5 in warehouse 1 and 100 in warehouse 2, and product 99202 has
            // -3 in warehouse 1. Both are linked to shop products pst1/pst2 and queued in
            // tdSCStocks.
            Exec(@"INSERT INTO tdProducts (ProductID, ProductNumber, BaseUnit) VALUES (99201, 'ST-1', 'Stk'), (99202, 'ST-2', 'Stk');
                INSERT INTO tdStockMain (StockMainID, ProductID, Quantity) VALUES (99201, 99201, 0), (99202, 99202, 0);
                INSERT INTO tdStockWarehouses (StockWarehouseID, StockMainID, WarehouseID, VariantID, WarehouseQuantity) VALUES
                  (99201, 99201, 1, 0, 7.5), (99202, 99201, 2, 0, 100), (99203, 99202, 1, 0, -3);
                INSERT INTO tdSCProducts (ShopID, ProductID, VariantID, ShopProductID) VALUES (902, 99201, 0, 'pst1'), (902, 99202, 0, 'pst2');
                INSERT INTO tdSCStocks (ShopID, ProductID, VariantID) VALUES (902, 99201, 0), (902, 99202, 0);");
            moShop.Products["pst1"] = "{\"id\":\"pst1\",\"productNumber\":\"ST-1\"}";
            moShop.Products["pst2"] = "{\"id\":\"pst2\",\"productNumber\":\"ST-2\"}";

            // The return value is not checked; the outcome is judged only by the requests the
            // server recorded.
            SysEvents.gbRaiseTimerEvent(moClientInfo);

            // Only warehouse 1 counts, so pst1 gets 7.5 rather than 107.5, and it is sent as the
            // whole number 7.
            Assert.Contains("PATCH product/pst1 {\"stock\":7}", moShop.Requests);
            // pst2 has a stock of -3, so no PATCH may be sent for it.
            Assert.DoesNotContain(moShop.Requests, s => s.StartsWith("PATCH product/pst2"));
            // Both queue entries, including the one whose stock was not sent, must be gone from
            // tdSCStocks after the run.
            Assert.Equal("", Value("ProductID", "tdSCStocks", "ShopID=902"));
        }

        [Fact]
        public void ProductExportProcessCreatesTheMappedProductInTheShop()
        {
            // Shop 903 needs no extra columns because the export is started directly as a server
            // process, not by the timer.
            Shop(903, "", "");
            // Profile 903 maps tdProducts.ProductNumber to the shop field ProductNumber and Name1
            // to Name; the JSON checks below expect them as productNumber and name.
            Exec(@"INSERT INTO tdProducts (ProductID, ProductNumber, Name1, BaseUnit) VALUES (99301, 'EX-1', 'Becher', 'Stk');
                INSERT INTO tdSCProductProfiles (ProductProfileID, ShopID) VALUES (903, 903);
                INSERT INTO tdSCProductFields (FieldID, FieldName, TableName) VALUES (99301, 'ProductNumber', 'tdProducts'), (99302, 'Name1', 'tdProducts');
                INSERT INTO tdSCProductProfileFieldAssignments (ProductProfileID, FieldID, ShopFieldName) VALUES (903, 99301, 'ProductNumber'), (903, 99302, 'Name');");
            string sMsg = "";
            // The dialog parameters select profile 903 and restrict the export to product 99301;
            // sMsg becomes the failure message.
            Assert.True(ProcessFunctions.gbRunServerProcess(moClientInfo, "ShopConnectorProductExport",
                "<DlgParams><txtProductProfileID>903</txtProductProfileID><txtFilterProductID>99301</txtFilterProductID></DlgParams>", ref sMsg), sMsg);

            // The shop product ID stored for 99301 must be a key in the server's product
            // dictionary; on failure, all recorded requests joined by | are shown.
            string sShopProductID = Value("ShopProductID", "tdSCProducts", "ShopID=903 AND ProductID=99301");
            Assert.True(moShop.Products.TryGetValue(sShopProductID, out string sJson), string.Join("|", moShop.Requests));
            Assert.Contains("\"productNumber\":\"EX-1\"", sJson);
            Assert.Contains("\"name\":\"Becher\"", sJson);
            // LastEndTime on the profile shows that the export run was recorded as finished.
            Assert.NotEqual("", Value("LastEndTime", "tdSCProductProfiles", "ProductProfileID=903"));
        }

        [Fact]
        public void PurgeKeepsNinetyDaysOfTheShopLog()
        {
            Shop(904, "", "");
            // The two log rows, 91 and 89 days old, sit on either side of the 90-day limit, so
            // only the older one may be purged.
            Exec("INSERT INTO tdSCLog (ShopID, LogType, Message, InsertDate) VALUES (904, 1, 'alt', now() - interval '91 days'), (904, 1, 'neu', now() - interval '89 days')");
            SysEvents.gbRaiseTimerEvent(moClientInfo);
            Assert.Equal("neu", Value("Message", "tdSCLog", "ShopID=904"));
            // A filled TimerPurgeLastExec shows that the purge job ran for shop 904.
            Assert.NotEqual("", Value("TimerPurgeLastExec", "tdSCShops", "ShopID=904"));
        }

        [Fact]
        public void FeedStatusMarksDoneSubmissionsAndReleasesTheirProducts()
        {
            // Seeds the two Amazon properties, marketplace 905 and marketplace product 99501,
            // whose ActiveCallID points at protocol row 99501 inserted below.
            Exec(@"INSERT INTO tdAmazonProperties (PropertyName, PropertyValue) VALUES ('MockSession', '1'), ('AuthEncryption', '0');
                INSERT INTO tdAmazonMarketplaces (MarketplaceID, AmazonMarketplaceID, AmazonMerchantID, AmazonMWSToken, PriceListID, OrderTypeID) VALUES (905, 'A1PA6795UKMFR9', 'M905', 'amzn.mws.905', 1, 1);
                INSERT INTO tdAmazonMarketplaceProducts (MarketplaceProductID, MarketplaceID, ProductID, ActiveCallID) VALUES (99501, 905, 99501, 99501);");
            // The feed goes through MarketplaceWebServiceMock to get a real FeedSubmissionId that
            // the status query can later look up.
            var oFeed = new SubmitFeedRequest().WithMerchant("M905").WithFeedType("_POST_INVENTORY_AVAILABILITY_DATA_")
                .WithFeedContent(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes("<AmazonEnvelope><Message/></AmazonEnvelope>")));
            string sID = new MarketplaceWebService.Mock.MarketplaceWebServiceMock().SubmitFeed(oFeed).SubmitFeedResult.FeedSubmissionInfo.FeedSubmissionId;
            // Protocol row 99501 records that submission as _SUBMITTED_ for marketplace 905, the
            // state the status update is expected to move on from.
            Exec("INSERT INTO tdAmazonMWSProtocol (CallID, FeedSubmissionID, CallTime, WebServiceType, FeedType, ProcessingStatus, MarketplaceID) VALUES (99501, '" + sID
                + "', now(), 'SubmitFeed', '_POST_INVENTORY_AVAILABILITY_DATA_', '_SUBMITTED_', 905)");

            var oStatus = new dorrador.TalsaLor.Sales.Amazon.GetFeedSubmissions();
            // The object is initialised for marketplace 905 before gbUpdateSubmissionStates
            // queries and stores the submission states.
            Assert.True(oStatus.gbInit(moClientInfo, 905), moClientInfo.oErrors.sErrText());
            Assert.True(oStatus.gbUpdateSubmissionStates(moClientInfo));

            // A finished submission gets _DONE_ and a SuccessTime, and the product's ActiveCallID
            // is cleared, which releases it for later feeds.
            Assert.Equal("_DONE_", Value("ProcessingStatus", "tdAmazonMWSProtocol", "CallID=99501"));
            Assert.NotEqual("", Value("SuccessTime", "tdAmazonMWSProtocol", "CallID=99501"));
            Assert.Equal("", Value("ActiveCallID", "tdAmazonMarketplaceProducts", "MarketplaceProductID=99501"));
        }
    }
}
