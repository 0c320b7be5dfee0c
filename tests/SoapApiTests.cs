/*
 * Exercises the SOAP service end to end against the database named by DORRADOR_DB. The constructor
 * resets the API log, switches web-service access on, grants one method permission and seeds a
 * customer, two addresses and a sales order, then logs in. Each test either goes through Call,
 * which builds the service class the way a request would and invokes a web method by name, or
 * calls the data classes directly with the logged-in client. xUnit creates a new instance per
 * test, so every test starts from the same seeded rows and an empty log.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using dorrador.TalsaLor.Base.SoapAPI.Service;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>SOAP API (024): the .asmx class's path (session, right, data method, log) and data methods of products, orders, addresses.</summary>
    public sealed class SoapApiTests : IDisposable
    {
        /// <summary>
        /// Used both for the login and as the request's AppName, so the test session and the
        /// service name the same application.
        /// </summary>
        private const string msApp = "SoapApiTests";
        /// <summary>
        /// Session from the constructor's login; its sClientID is the session key handed to web
        /// methods, and the object itself goes to the data-class calls.
        /// </summary>
        private readonly ClientInfo moClientInfo;

        public SoapApiTests()
        {
            // Deletes come before inserts so reruns don't collide on the fixed IDs. The -1 values
            // switch web-service access on globally and for ADM. The single permission row lets
            // ADM call method 44 and no other, which the refusal test depends on. Order 9401 gets
            // one priced line and one text line with zero quantity and price.
            Exec(@"DELETE FROM tsSoapAPILog; DELETE FROM tsSecSoapAPIPermissionUsers WHERE UserName='ADM';
                DELETE FROM tdGeneralProperties WHERE PropertyName='WebServiceAccessAllowed'; DELETE FROM tsUserPreferences WHERE Preference='WebServiceAccessAllowed';
                INSERT INTO tdGeneralProperties (PropertyName, FiscalYear, DivisionNr, PropertyValue) VALUES ('WebServiceAccessAllowed', 0, 0, '-1');
                INSERT INTO tsUserPreferences (UserName, Preference, PrefValue, DivisionNr) VALUES ('ADM', 'WebServiceAccessAllowed', '-1', 0);
                INSERT INTO tsSecSoapAPIPermissionUsers (MethodID, UserName, UserType, UserRightCall) VALUES (44, 'ADM', 0, -1);
                DELETE FROM tdCustomers WHERE CustomerID=9401; DELETE FROM tdAddresses WHERE AddressID IN (9401,9402);
                INSERT INTO tdAddresses (AddressID, AddressNumber, Name1, Street, City) VALUES (9401, 'A9401', 'Soap GmbH', 'Weg 1', 'Köln'), (9402, 'A9402', 'Alt', 'Gasse 2', 'Bonn');
                INSERT INTO tdCustomers (CustomerID, CustomerNumber, AddressID, InActive) VALUES (9401, 'K9401', 9401, 0);
                DELETE FROM tdSalesOrderPos WHERE OrderID=9401; DELETE FROM tdSalesOrders WHERE OrderID=9401;
                INSERT INTO tdSalesOrders (OrderID, OrderNumber, OrderType, OrderDate, CustomerID, AddressID) VALUES (9401, 'AU-9401', 1, '2026-01-15', 9401, 9401);
                INSERT INTO tdSalesOrderPos (OrderPosID, OrderID, PosIndex, PosType, Name1, Quantity, Price) VALUES (94011, 9401, 1, 1, 'Schraube', 3, 2.5), (94012, 9401, 2, 4, 'Text', 0, 0);");
            moClientInfo = Sys.Main.Tools.goLoginUser("admin", "admin", "dorrador", msApp);
        }

        public void Dispose()
        {
            // Logs off only when the login produced a session object.
            if (moClientInfo != null) ClientLogin.gbLogoff(moClientInfo);
        }

        /// <summary>
        /// Runs a batch of statements on a fresh connection of its own, closed again at the end.
        /// </summary>
        private static void Exec(string sSql)
        {
            using (var oConn = new NpgsqlConnection(msConn))
            {
                oConn.Open();
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) oCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the first column of the first row; callers wrap it in Convert.ToInt64, which
        /// turns a null result into 0.
        /// </summary>
        private static object Scalar(string sSql)
        {
            using (var oConn = new NpgsqlConnection(msConn))
            {
                oConn.Open();
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) return oCmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Evaluated on each use, so setting DORRADOR_DB before the run redirects every helper;
        /// otherwise the local default applies.
        /// </summary>
        private static string msConn => Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador";

        /// <summary>What the web service handler does for a POST to SoapAPI.asmx: creates the class inside the request, calls the web method by name.</summary>
        private static T Call<T>(string sMethod, params object[] aArgs)
        {
            // A SimpleWorkerRequest on SoapAPI.asmx with an empty query gives the service
            // constructor a request context; any output goes to TextWriter.Null.
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("/", Path.GetTempPath(), "SoapAPI.asmx", "", TextWriter.Null));
            HttpContext.Current.Application["AppName"] = msApp;
            // Finds the service type by its full name in the assembly that holds SoapAPITools and
            // runs its parameterless constructor while the context is set.
            object oService = Activator.CreateInstance(typeof(SoapAPITools).Assembly.GetType("dorrador.TalsaLor.Base.SoapAPI.Service.SoapAPI"));
            // The context is cleared before the call, so the web method runs with
            // HttpContext.Current null, and anything taken from the request has to be taken in the
            // constructor.
            HttpContext.Current = null;
            // An exception thrown inside the method arrives wrapped in TargetInvocationException;
            // the result is cast to the type the test asks for.
            return (T)oService.GetType().GetMethod(sMethod).Invoke(oService, aArgs);
        }

        [Fact]
        public void WebMethodRestoresTheSessionChecksTheRightCallsTheDataMethodAndCompletesTheLog()
        {
            // Customer 9401 was seeded with address 9401, so its number comes from the customer
            // row and Name1 from the address row.
            var oRes = Call<ResponseCustomer>("GetCustomer", moClientInfo.sClientID, 9401);
            Assert.Equal("OK", oRes.ResponseCode);
            Assert.Equal("K9401", oRes.Customer.CustomerNumber);
            Assert.Equal("Soap GmbH", oRes.Customer.Name1);
            // Only a completed log row has CallEnd set; it must carry method 44, the one
            // permission seeded, and the local address of the request built in Call.
            Assert.Equal(44L, Convert.ToInt64(Scalar("SELECT MethodID FROM tsSoapAPILog WHERE CallEnd IS NOT NULL AND CallIP='127.0.0.1'")));
        }

        [Fact]
        public void CallsWithoutMethodRightOrSessionAreRefused()
        {
            // No permission row exists for DeleteSalesOrder, so the call is refused with 12002.
            var oRes = Call<ResponseDeleteSalesOrder>("DeleteSalesOrder", moClientInfo.sClientID, 1);
            Assert.Equal("12002", oRes.ErrCode);
            // A method without a right returns null here instead of a response object, hence
            // Call<object>.
            Assert.Null(Call<object>("GetCustomers", moClientInfo.sClientID));
            // Refused calls leave log rows only with MethodID 0; MAX picks the greatest error text
            // among them, which must begin with the permission message.
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM tsSoapAPILog WHERE MethodID<>0")));
            Assert.StartsWith("Permission required", (string)Scalar("SELECT MAX(ErrMsg) FROM tsSoapAPILog"));
            // An unknown session ID yields ResponseCode ERROR rather than an exception.
            Assert.Equal("ERROR", Call<ResponseCustomer>("GetCustomer", "no-such-session", 9401).ResponseCode);
        }

        [Fact]
        public void PutProductRefusesUnknownIDsAndMissingRequiredFields()
        {
            // ProductID 9499 has no row, so the update is refused with 204.
            Assert.Equal("204", ProductData.goPutProduct(moClientInfo, new Product { ProductID = 9499, ProductNumber = "SOAP-9" }).ErrCode);
            // Without a ProductID this is a new product; it lacks a required field and gets 221,
            // no ID is handed back and no row is written.
            ResponseProduct oRes = ProductData.goPutProduct(moClientInfo, new Product { ProductNumber = "SOAP-3", ProductType = 1, Name1 = "x" });
            Assert.Equal("221", oRes.ErrCode);
            Assert.Equal(0, oRes.Product?.ProductID ?? 0);
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM tdProducts WHERE ProductNumber='SOAP-3'")));
        }

        [Fact]
        public void GetSalesOrderReadsHeadAndPositionsAndRefusesUnknownOrders()
        {
            // An unknown order ID gives ErrCode 2; each call gets a fresh response object to fill.
            Assert.Equal("2", OrderData.goGetSalesOrder(moClientInfo, 9499, new ResponseSalesOrder()).ErrCode);
            Order oOrder = OrderData.goGetSalesOrder(moClientInfo, 9401, new ResponseSalesOrder()).Order;
            Assert.Equal("AU-9401", oOrder.OrderNumber);
            Assert.Equal("K9401", oOrder.Customer.CustomerNumber);
            // Both positions come back in their seeded order, the text position with zero quantity
            // included.
            Assert.Equal(new[] { "Schraube", "Text" }, oOrder.OrderPositions.ConvertAll(o => o.Name1));
            Assert.Equal(3m, oOrder.OrderPositions[0].Quantity);
        }

        [Fact]
        public void UpdateAddressWritesOnlyTheSpecifiedFields()
        {
            // Name1 is flagged as specified; Street is set to an empty string but left unflagged.
            var oAddress = new Address { AddressID = 9402, Name1 = "Neu", Name1Specified = true, Street = "" };
            ResponseAddress oRes = AddressSupplierCustomerData.goUpdateAddress(moClientInfo, oAddress, new ResponseAddress());
            Assert.Equal("OK", oRes.ResponseCode);
            Assert.Equal("Neu", Scalar("SELECT Name1 FROM tdAddresses WHERE AddressID=9402"));
            // The unflagged Street keeps its seeded value instead of being blanked.
            Assert.Equal("Gasse 2", Scalar("SELECT Street FROM tdAddresses WHERE AddressID=9402"));
        }
    }
}
