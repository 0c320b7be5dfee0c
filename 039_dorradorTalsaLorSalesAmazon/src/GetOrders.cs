/*
 * Imports Amazon MWS orders for one marketplace and turns each one into a sales order in the
 * system. gbInit must run first: it stores the marketplace ID and manual flag, reads seller ID and
 * token, and picks a mock, token-based or key-based service client; every later call reads these
 * fields. gbImportAmazonOrders fetches the orders for a semicolon-separated ID list (or, in test
 * mode, reads them from XML files), then calls mImportAmazonOrder per order. That method loads the
 * items (following NextToken pages and sleeping when the quota is used up), writes tdAmazonOrders
 * and tdAmazonOrderPos tracking rows, finds the customer, and builds either a merchant-fulfilled
 * or an FBA sales order. Web service calls are recorded in tdAmazonMWSProtocol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MarketplaceWebServiceOrders;
using MarketplaceWebServiceOrders.Model;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Sales.Amazon;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Sales.Amazon
{
    /// <summary>
    /// Klasse zur Abwicklung von Amazondatenimporte
    /// </summary>
    public class GetOrders
    {
        #region Member

        // Webservicetyp, die miz abgesicherten Anfragen belegt werden
        private const string WEBSERVICE_GETORDER = "GETORDER";
        // Webservicetyp, die miz abgesicherten Anfragen belegt werden
        private const string WEBSERVICE_LISTORDERITEMS = "ListOrderItems";
        // Webservicetyp, die miz abgesicherten Anfragen belegt werden
        private const string WEBSERVICE_LISTORDERITEMSBYNEXTTOKEN = "ListOrderItemsByNextToken";

        // Verwendeter Marketplace
        private int mlMarketplaceID;
        // Flag zeigt an, ob erzwungenes Abholen erfolgt
        private bool mbIsManually;

        // Webserviceobjekt
        private MarketplaceWebServiceOrders.MarketplaceWebServiceOrders moService;
        // Configurationsobjekt für Webservices
        private MarketplaceWebServiceOrdersConfig moConfig;
        // Marketplace-ID
        private MarketplaceIdList moMarketplaceIDList;
        // SellerID
        private string msMerchantID;
        // MWSToken
        private string msAuthToken;
        // Maximale Anzahl der in einer Datei verfügbaren Datensätze
        private int mlMaxRecordCount;

        #endregion
        #region Methods

        /// <summary>
        /// Initialisierung des Objekts
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lMarketplaceID"></param>
        /// <param name="bIsManually"></param>
        /// <returns></returns>
        public bool gbInit( ClientInfo oClientInfo, int lMarketplaceID, bool bIsManually )
        {
            // Stored before any check: quota checks, protocol rows and marketplace lookups all
            // read these two fields later, so gbInit has to run before any other public method of
            // the instance.
            mlMarketplaceID = lMarketplaceID;
            mbIsManually = bIsManually;

            // Any nonzero MockSession property turns on test mode, which selects the mock client
            // below and makes the order and item readers load XML files instead of calling the
            // service. Test mode is only ever switched on here, never off, so it stays on for the
            // lifetime of the instance.
            if ( Tools.glGetAmazonProperty(oClientInfo, "MockSession") != 0 )
                mbIsTestMode = true;

            // If the marketplace does not validate, nothing is built and the method returns false
            // before the config, client or seller data exist.
            if ( !Tools.gbValidateMarketplace( oClientInfo, lMarketplaceID ) )
                return false;

            // Marktplätze aus Marketplacetabelle holen
            Recordset rsMarketplace = DataMethods.grsGetDBRecordset(
                                                            oClientInfo,
                                                            "*",
                                                            "tdAmazonMarketplaces",
                                                            "MarketplaceID=" + lMarketplaceID.ToString(),
                                                            "", "",
                                                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );

            // A fresh config is created on each gbInit call and shared by the client built below.
            moConfig = new MarketplaceWebServiceOrdersConfig();
            // The service address is a constant in the code and includes the Orders API version in
            // its path; the marketplace row is not consulted for it.
            moConfig.WithServiceURL( "https://mws-eu.amazonservices.com/Orders/2013-09-01" ); // Marketplacespezifische Serviceadresse
            // Because the URL was set on the line before, this branch is reached only if the
            // config still reports no URL; it then records a translated error and fails the
            // initialisation.
            if ( !moConfig.IsSetServiceURL() )
            {
                oClientInfo.oErrors.bAdd( Sys.Main.Dictionary.gsTranslate( oClientInfo, "Amazon MWS Url am Marktplatz nicht hinterlegt" ) );
                return false;
            }
            // Reads the MaxGetOrderRecordsPerFeed property into mlMaxRecordCount.
            mlMaxRecordCount = Tools.glGetAmazonProperty( oClientInfo, "MaxGetOrderRecordsPerFeed" );

            // Seller ID and MWS token are read per marketplace; the token is attached to a request
            // only when gbUseMWSToken reports that tokens are in use.
            msMerchantID = Tools.gsGetSellerID( oClientInfo, lMarketplaceID );
            msAuthToken = Tools.gsGetMWSToken( oClientInfo, lMarketplaceID );

            // The marketplace list holds exactly one entry, the AmazonMarketplaceID column of the
            // tdAmazonMarketplaces row for lMarketplaceID.
            moMarketplaceIDList = new MarketplaceIdList();
            moMarketplaceIDList.Id.Add( rsMarketplace["AmazonMarketplaceID"].sValue );

            // UserAgent setzen
            try
            {
                // Application name and version come from the Amazon properties; any exception
                // while setting the user agent is added to the client's error list with its
                // message, and initialisation fails.
                moConfig.SetUserAgent( Tools.gsGetAmazonProperty( oClientInfo, "ApplicationName" ), Tools.gsGetAmazonProperty( oClientInfo, "ApplicationVersion" ) );
            }
            catch ( Exception e )
            {
                // The translated message and the exception text are joined with ": ", so the error
                // list shows both.
                oClientInfo.oErrors.bAdd( Sys.Main.Dictionary.gsTranslate( oClientInfo, "Amazon MWS UserAgentHeader konnte nicht erzeugt werden" ) + ": " + e.Message );
                return false;
            }

            // Three ways to build the client: the SDK mock in test mode, the factory in Service
            // when MWS tokens are used, or a client built from the marketplace's access key and
            // secret key otherwise.
            try
            {
                if ( mbIsTestMode )
                    moService = new MarketplaceWebServiceOrders.Mock.MarketplaceWebServiceOrdersMock();
                else
                {
                    // Only the token path goes through Service.goCreateAmazonWebServiceOrders; the
                    // key path below builds the SDK client directly.
                    if ( Tools.gbUseMWSToken( oClientInfo ) )
                    {
                        moService = Service.goCreateAmazonWebServiceOrders( oClientInfo,
                                                                            Tools.gsGetAmazonProperty( oClientInfo, "ApplicationName" ),
                                                                            Tools.gsGetAmazonProperty( oClientInfo, "ApplicationVersion" ),
                                                                            moConfig );
                    }
                    else
                    {
                        // Access and secret key are read per marketplace, so different
                        // marketplaces can use different credentials.
                        moService = new MarketplaceWebServiceOrdersClient( Tools.gsGetAccessKey( oClientInfo, lMarketplaceID ),
                                                                       Tools.gsGetSecretKey( oClientInfo, lMarketplaceID ),
                                                                       Tools.gsGetAmazonProperty( oClientInfo, "ApplicationName" ),
                                                                       Tools.gsGetAmazonProperty( oClientInfo, "ApplicationVersion" ),
                                                                       moConfig );
                    }
                }
            }
            catch ( Exception e )
            {
                // A failure while creating the client is recorded like the user agent failure;
                // moService stays unset and the method returns false.
                oClientInfo.oErrors.bAdd( Sys.Main.Dictionary.gsTranslate( oClientInfo, "Amazon MWS WebServiceOrderClient konnte nicht erzeugt werden" ) + ": " + e.Message );
                return false;
            }

            // true means moService, moConfig, the seller ID and the token fields are ready for the
            // import calls.
            return true;
        }

        /// <summary>
        /// Ermittelt, ob ein neuer Aufruf getätigt werden kann
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <returns></returns>
        public bool gbIsNextImportPossible( ClientInfo oClientInfo )
        {
            // A manual run ignores the quota entirely and always reports that another import may
            // start.
            if ( mbIsManually )
                return true;

            // Otherwise Tools decides whether another GETORDER call is allowed for this
            // marketplace now; this method only reads that answer and does not wait.
            if ( !Tools.gbNextCallPossible( oClientInfo, WEBSERVICE_GETORDER, "", mlMarketplaceID ) )
                return false;
            return true;
        }

        /// <summary>
        /// Importiert die Amazonbestellungen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sAmazonOrderIDs"></param>
        public bool gbImportAmazonOrders( ClientInfo oClientInfo, string sAmazonOrderIDs )
        {
            // Filled by mlsGetOrderList, which always returns a list object, so the null check
            // below does not trigger for results from that method.
            OrderList lsOrderList;

            // Antworteinträge laden
            try
            {
                // Any exception from the service call or from parsing the test file is caught
                // here, logged together with the ID string, and turns into false; no order of the
                // batch is imported then.
                lsOrderList = mlsGetOrderList( oClientInfo, sAmazonOrderIDs );
            }
            catch ( Exception e )
            {
                // The log entry is tagged with "ImportAmazonOrders" and the raw
                // semicolon-separated ID string, so a failed batch can be traced back to its IDs.
                Tools.gWriteLog( oClientInfo, Sys.Main.Dictionary.gsTranslate( oClientInfo, "Beim Ausführen von GetOrderList() ist ein Fehler aufgetreten: " + e.Message ), "ImportAmazonOrders", sAmazonOrderIDs );
                return false;
            }

            // Keine Änderungen gefunden
            if ( lsOrderList == null )
                return true;

            // Alle Amazon-Bestellungen durchgehen
            foreach ( Order oAmazonOrder in lsOrderList.Order )
            {
                // Fehlermeldung zurücksetzen
                DataMethods2.glDBUpdate( oClientInfo, "tdAmazonOrders", "ErrMsg=NULL", "AmazonOrderID=" + DataTools.gsStr2Sql(oAmazonOrder.AmazonOrderId) );

                // Bestellung im System anlegen
                mImportAmazonOrder( oClientInfo, oAmazonOrder );
            }

            // true only says the order list could be fetched; per-order failures inside
            // mImportAmazonOrder are reported through the log and the ErrMsg column, not through
            // this return value.
            return true;

        }

        /// <summary>
        /// GetOrders-Serviceaufruf
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sAmazonOrderIDs"></param>
        /// <returns></returns>
        private OrderList mlsGetOrderList( ClientInfo oClientInfo, string sAmazonOrderIDs )
        {
            // Request, response and result objects are only used on the live path; the test path
            // returns before any of them is filled.
            GetOrderRequest oRequest;
            GetOrderResponse oResponse;
            GetOrderResult oOrderResult;
            // lsAmazonOrderIDs receives the split IDs below.
            OrderIdList lsAmazonOrderIDs = new OrderIdList();
            List<string> lsIDs = new List<string>();
            // Starts empty: if the service returns no orders, or the test file cannot be loaded,
            // the caller gets this empty list and the import loop does nothing.
            OrderList lsOrderList = new OrderList();
            // Logging is decided once per call from the Logging property; any nonzero value turns
            // it on.
            bool bIsLogging;
            XmlDocument xmlResponse;
            // Stays empty when logging is off, and that empty path is what the protocol row then
            // stores.
            string sLogRespFile = "";
            DateTime tStart, tEnd;

            // Read before the test branch but only used on the live path.
            bIsLogging = Tools.glGetAmazonProperty( oClientInfo, "Logging") != 0;

            // Order-Test-Dateien laden
            if ( mbIsTestMode )
            {
                // In test mode without a TestModeFilePathOrders property, the code falls through
                // to the live path below, which then calls the mock client built in gbInit.
                string sTestModeFilePath = Tools.gsGetAmazonProperty( oClientInfo, "TestModeFilePathOrders");
                if ( !string.IsNullOrEmpty( sTestModeFilePath ) )
                {
                    // The XML classes come from the system's own Xml namespace, hence the
                    // lower-case load, selectSingleNode and text members.
                    xmlResponse = new XmlDocument();
                    // The file name ListOrders.xml is appended with a backslash to the configured
                    // folder; if loading fails, the empty list is returned without an error.
                    if ( !xmlResponse.load( sTestModeFilePath + @"\ListOrders.xml" ) )
                        return lsOrderList;

                    // A new list replaces the empty one, so only orders read from the file are
                    // returned.
                    lsOrderList = new OrderList();
                    // Each child of the first Orders element becomes one Order. Mandatory elements
                    // are read without a null check, so a missing one makes selectSingleNode
                    // return null and throws, which gbImportAmazonOrders catches and logs.
                    foreach ( XmlNode oNode in xmlResponse.selectSingleNode( "//*/Orders" ).childNodes() )
                    {
                        Order oOrder = new Order();
                        // The Amazon order ID is the key used later for tdAmazonOrders, ErrMsg
                        // updates and the sales order reference.
                        oOrder.AmazonOrderId = oNode.selectSingleNode( "AmazonOrderId" ).text;
                        oOrder.BuyerEmail = oNode.selectSingleNode( "BuyerEmail" ).text;
                        oOrder.BuyerName = oNode.selectSingleNode( "BuyerName" ).text;
                        // The channel is matched case-insensitively: "afn" becomes AFN and any
                        // other text becomes MFN. These two values decide later whether the FBA or
                        // the normal sales order builder runs.
                        if ( oNode.selectSingleNode( "FulfillmentChannel" ).text.ToLower() == "afn" )
                            oOrder.FulfillmentChannel = "AFN";
                        else
                            oOrder.FulfillmentChannel = "MFN";
                        // Convert.ToDateTime parses with the current culture, so the file's date
                        // format must be readable in it.
                        oOrder.LastUpdateDate = Convert.ToDateTime( oNode.selectSingleNode( "LastUpdateDate" ).text );
                        oOrder.ShipmentServiceLevelCategory = oNode.selectSingleNode( "ShipmentServiceLevelCategory" ).text;
                        oOrder.ShipServiceLevel = oNode.selectSingleNode( "ShipServiceLevel" ).text;
                        // The item counts are parsed with Convert.ToDecimal, again using the
                        // current culture.
                        oOrder.NumberOfItemsShipped = Convert.ToDecimal( oNode.selectSingleNode( "NumberOfItemsShipped" ).text );
                        oOrder.NumberOfItemsUnshipped = Convert.ToDecimal( oNode.selectSingleNode( "NumberOfItemsUnshipped" ).text );
                        // Stored as read; mImportAmazonOrder uses the marketplace ID held in the
                        // instance, and this value only appears in one log text.
                        oOrder.MarketplaceId = oNode.selectSingleNode( "MarketplaceId" ).text;
                        // Payment method is normalised the same way: "cod" gives COD, "cvs" gives
                        // CVS, anything else gives Other.
                        switch ( oNode.selectSingleNode( "PaymentMethod" ).text.ToLower() )
                        {
                            case "cod":
                                oOrder.PaymentMethod = "COD";
                                break;
                            case "cvs":
                                oOrder.PaymentMethod = "CVS";
                                break;
                            default:
                                oOrder.PaymentMethod = "Other";
                                break;
                        }
                        // PurchaseDate later sets OrderDate on the sales order, so it is required
                        // in the test file.
                        oOrder.PurchaseDate = Convert.ToDateTime( oNode.selectSingleNode( "PurchaseDate" ).text );

                        // The order total keeps its amount as text; only its currency code is used
                        // later, to set CurrUnit when that unit exists in tdCurrencies.
                        oOrder.OrderTotal = new Money();
                        oOrder.OrderTotal.Amount = oNode.selectSingleNode( "OrderTotal/Amount" ).text;
                        oOrder.OrderTotal.CurrencyCode = oNode.selectSingleNode( "OrderTotal/CurrencyCode" ).text;

                        // An empty Address is always created, so the memo-text code in the
                        // builders can read its fields without a null check.
                        oOrder.ShippingAddress = new Address();
                        // Name and the three address lines are optional in the file and stay unset
                        // when missing.
                        if ( oNode.selectSingleNode( "ShippingAddress/Name" ) != null )
                            oOrder.ShippingAddress.Name = oNode.selectSingleNode( "ShippingAddress/Name" ).text;
                        if ( oNode.selectSingleNode( "ShippingAddress/AddressLine1" ) != null )
                            oOrder.ShippingAddress.AddressLine1 = oNode.selectSingleNode( "ShippingAddress/AddressLine1" ).text;
                        if ( oNode.selectSingleNode( "ShippingAddress/AddressLine2" ) != null )
                            oOrder.ShippingAddress.AddressLine2 = oNode.selectSingleNode( "ShippingAddress/AddressLine2" ).text;
                        if ( oNode.selectSingleNode( "ShippingAddress/AddressLine3" ) != null )
                            oOrder.ShippingAddress.AddressLine3 = oNode.selectSingleNode( "ShippingAddress/AddressLine3" ).text;
                        // City, CountryCode and PostalCode are mandatory here and throw when
                        // absent.
                        oOrder.ShippingAddress.City = oNode.selectSingleNode( "ShippingAddress/City" ).text;
                        oOrder.ShippingAddress.CountryCode = oNode.selectSingleNode( "ShippingAddress/CountryCode" ).text;
                        oOrder.ShippingAddress.PostalCode = oNode.selectSingleNode( "ShippingAddress/PostalCode" ).text;


                        // Orders are appended in the order of the file's child nodes, which is
                        // also the order in which they are imported.
                        lsOrderList.Order.Add( oOrder );

                    }
                    // The test path returns here, so no GetOrder call, log file or protocol row is
                    // produced for test data.
                    return lsOrderList;
                }
            }

            // SDK-Object zusammenbauen
            foreach ( string sID in StringFunctions.Split( sAmazonOrderIDs, ";" ) )
                lsIDs.Add( sID );
            // The same ID list is also assigned to the request below.
            lsAmazonOrderIDs.Id = lsIDs;

            // Antwort-Objekt zusammenbauen
            oRequest = new GetOrderRequest();
            // The seller ID from gbInit identifies the account for the call.
            oRequest.WithSellerId( msMerchantID );
            // The token is sent only when token mode is on; otherwise the key-based client signs
            // the request.
            if ( Tools.gbUseMWSToken( oClientInfo ) )
            {
                // msAuthToken was read in gbInit for the same marketplace.
                oRequest.WithMWSAuthToken( msAuthToken );
            }

            // Splits the input string a second time; the request itself is built from lsIDs.
            string[] sAmazonOrders = StringFunctions.Split( sAmazonOrderIDs, ";" );

            // All IDs go into one GetOrder request, e.g. "111-1;222-2" gives a request for the two
            // orders 111-1 and 222-2.
            oRequest.AmazonOrderId = lsIDs;

            // Webserviceaufruf tätigen
            tStart = DateTime.Now;
            // Exceptions from the service call are not caught here; they reach
            // gbImportAmazonOrders, which logs them and returns false.
            oResponse = moService.GetOrder( oRequest );
            // tStart and tEnd bracket only the service call; both go into the protocol row as call
            // time and success time.
            tEnd = DateTime.Now;

            // SDK-Object auflösen und bestehende Daten an Object anhängen
            if ( oResponse.IsSetGetOrderResult() )
            {
                // Without a result, lsOrderList stays empty, but the log file and protocol row
                // below are still written.
                oOrderResult = oResponse.GetOrderResult;

                // The SDK list object itself becomes the returned order list, replacing the empty
                // one.
                if ( oOrderResult.IsSetOrders() )
                    lsOrderList.Order = oOrderResult.Orders;
            }

            // Logging-Datei generieren
            if ( bIsLogging )
            {
                // Each logged response gets a new file path from Tools for GETORDER and this
                // marketplace; the path is then stored in the protocol row.
                xmlResponse = new XmlDocument();
                sLogRespFile = Tools.gsGetNewResponseFilePath( oClientInfo, WEBSERVICE_GETORDER, "", mlMarketplaceID );
                // The whole response, not just the orders, is serialised with ToXML and written to
                // the file.
                xmlResponse.loadXML( oResponse.ToXML() );
                xmlResponse.save( sLogRespFile, true );
            }

            // Antwort auswerten und Protokollieren
            mbCreateMWSProtocol( oClientInfo, oResponse.ResponseMetadata.RequestId, tStart, tEnd, WEBSERVICE_GETORDER, sLogRespFile, mlMarketplaceID );

            // Never null on this path: either the initial empty list or the one holding the
            // service's orders.
            return lsOrderList;

        }

        /// <summary>
        /// Importiert FBA oder Merchant Bestellung einzeln
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oAmazonOrder"></param>
        private void mImportAmazonOrder( ClientInfo oClientInfo, Order oAmazonOrder )
        {
            // Read again for each order rather than reusing the row read in gbInit.
            Recordset rsMarketplace;
            SalesOrder oSalesOrder = new SalesOrder();
            DynamicObject oEvent = new DynamicObject();

            // Marktplätze aus Marketplacetabelle holen
            rsMarketplace = DataMethods.grsGetDBRecordset(
                                                    oClientInfo,
                                                    "*",
                                                    "tdAmazonMarketplaces",
                                                    "MarketplaceID=" + mlMarketplaceID.ToString(),
                                                    "", "",
                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );

            // Einstellungen konnten nicht gelesen werden
            if ( rsMarketplace.EOF )
            {
                // If the marketplace row is missing, this order is skipped with a log entry; note
                // the entry shows the Amazon order's MarketplaceId text, not mlMarketplaceID.
                Tools.gWriteLog( oClientInfo, "Einstellungen für Amazonmarktplatz konnten nicht geladen werden. MarktplatzID: " + oAmazonOrder.MarketplaceId, "", "" );
                return;
            }

            // Bestellitems holen
            List<OrderItem> lsItemList = mlsGetOrderItemList( oClientInfo, oAmazonOrder );

            // Amazon_Eintrag anlegen
            if ( !mbCreateAmazonImportOrder( oClientInfo, oAmazonOrder, rsMarketplace["MarketplaceID"].lValue ) )
                return;

            // Amazon-Positionen anlegen
            if ( !mbCreateAmazonOrderPosition( oClientInfo, oAmazonOrder.AmazonOrderId, lsItemList ) )
                return;

            // Kundensuche
            Int32 lCustomerID = Tools.glGetCustomerID( oClientInfo, oAmazonOrder, mlMarketplaceID );

            // 0 means no customer could be found or created; the tracking rows written above
            // remain in place.
            if ( lCustomerID == 0 )
            {
                Tools.gWriteLog( oClientInfo, "Kunde konnte nicht angelegt werden", "", "" );
                return;
            }

            // Beleg anlegen
            Int32 lOrderID;
            // MFN orders go to the normal builder with OrderTypeID; an order whose channel is
            // neither MFN nor AFN gets tracking rows but no sales order.
            if ( oAmazonOrder.FulfillmentChannel == "MFN" )
            {
                // A negative ID means the builder already logged why it stopped; 0 means no
                // positions were created and is not treated as an error here.
                lOrderID = mlCreateAmazonOrder( oClientInfo, rsMarketplace, lCustomerID, lsItemList, oAmazonOrder  );
                if ( lOrderID < 0 )
                    return;
            }

            // FBA Beleg anlegen
            if ( oAmazonOrder.FulfillmentChannel == "AFN" )
            {
                // AFN orders go to the FBA builder, which uses the FBA order type, payment and
                // shipment settings and can resolve serial numbers or charges.
                lOrderID = mlCreateAmazonFBAOrder( oClientInfo, rsMarketplace, lCustomerID, lsItemList, oAmazonOrder );
                if ( lOrderID < 0 )
                    return;
            }


        }

        /// <summary>
        /// Die Artikeldaten aus Amazon holen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oAmazonOrder"></param>
        /// <returns></returns>
        private List<OrderItem> mlsGetOrderItemList( ClientInfo oClientInfo, Order oAmazonOrder )
        {
            // The returned list holds every item of the order, across all NextToken pages.
            List<OrderItem> lsItemList = new List<OrderItem>();
            ListOrderItemsRequest oRequest = new ListOrderItemsRequest();
            ListOrderItemsResponse oResponse = new ListOrderItemsResponse();
            ListOrderItemsResult oOrderItemsResult;
            // Logging is read after the quota wait, just before the live call.
            bool bIsLogging;
            XmlDocument xmlResponse;
            // As in mlsGetOrderList, an empty path is stored in the protocol row when logging is
            // off.
            string sLogRespFile = "";
            DateTime tStart, tEnd;

            // In test mode every order gets the items of the same ListOrderItems.xml file,
            // regardless of which order is passed in.
            if ( mbIsTestMode )
            {
                string sTestModeFilePath = Tools.gsGetAmazonProperty( oClientInfo, "TestModeFilePathOrders");
                if ( !string.IsNullOrEmpty( sTestModeFilePath ) )
                {
                    xmlResponse = new XmlDocument();
                    // The file is read from the same folder as ListOrders.xml.
                    xmlResponse.load( sTestModeFilePath + @"\ListOrderItems.xml" );
                    // Each child of the first OrderItems element becomes one OrderItem; ASIN,
                    // OrderItemId, quantities, SellerSKU, Title, ItemPrice and ItemTax must exist
                    // or the read throws.
                    foreach ( XmlNode oNode in xmlResponse.selectSingleNode( "//*/OrderItems" ).childNodes() )
                    {
                        OrderItem oOrderItem = new OrderItem();
                        oOrderItem.ASIN = oNode.selectSingleNode( "ASIN" ).text;
                        if ( oNode.selectSingleNode( "GiftMessageText" ) != null )
                            oOrderItem.GiftMessageText = oNode.selectSingleNode( "GiftMessageText" ).text;
                        if ( oNode.selectSingleNode( "GiftWrapLevel" ) != null )
                            oOrderItem.GiftWrapLevel = oNode.selectSingleNode( "GiftWrapLevel" ).text;
                        oOrderItem.OrderItemId = oNode.selectSingleNode( "OrderItemId" ).text;
                        // Quantities use Convert.ToDecimal with the current culture;
                        // QuantityOrdered later divides the item price and sets the position
                        // quantity.
                        oOrderItem.QuantityOrdered = Convert.ToDecimal( oNode.selectSingleNode( "QuantityOrdered" ).text );
                        oOrderItem.QuantityShipped = Convert.ToDecimal( oNode.selectSingleNode( "QuantityShipped" ).text );
                        oOrderItem.SellerSKU = oNode.selectSingleNode( "SellerSKU" ).text;
                        oOrderItem.Title = oNode.selectSingleNode( "Title" ).text;
                        // ItemPrice is always set on test items, so the builders take the price
                        // from the file instead of refreshing it from the product.
                        oOrderItem.ItemPrice = new Money();
                        oOrderItem.ItemPrice.Amount = oNode.selectSingleNode( "ItemPrice/Amount" ).text;
                        oOrderItem.ItemPrice.CurrencyCode = oNode.selectSingleNode( "ItemPrice/CurrencyCode" ).text;
                        oOrderItem.ItemTax = new Money();
                        oOrderItem.ItemTax.Amount = oNode.selectSingleNode( "ItemTax/Amount" ).text;
                        oOrderItem.ItemTax.CurrencyCode = oNode.selectSingleNode( "ItemTax/CurrencyCode" ).text;
                        // The optional money fields stay null when absent; each present one gets a
                        // new Money with amount text and currency code.
                        if ( oNode.selectSingleNode( "PromotionDiscount" ) != null )
                        {
                            oOrderItem.PromotionDiscount = new Money();
                            oOrderItem.PromotionDiscount.Amount = oNode.selectSingleNode( "PromotionDiscount/Amount" ).text;
                            oOrderItem.PromotionDiscount.CurrencyCode = oNode.selectSingleNode( "PromotionDiscount/CurrencyCode" ).text;
                        }
                        // Unlike the other optional amounts, ShippingDiscount is detected by its
                        // Amount child, not by the element itself.
                        if ( oNode.selectSingleNode( "ShippingDiscount/Amount" ) != null )
                        {
                            oOrderItem.ShippingDiscount = new Money();
                            oOrderItem.ShippingDiscount.Amount = oNode.selectSingleNode( "ShippingDiscount/Amount" ).text;
                            oOrderItem.ShippingDiscount.CurrencyCode = oNode.selectSingleNode( "ShippingDiscount/CurrencyCode" ).text;
                        }
                        // ShippingPrice, ShippingDiscount and PromotionDiscount are what the
                        // builders later sum into shipping and discount lines.
                        if ( oNode.selectSingleNode( "ShippingPrice" ) != null )
                        {
                            oOrderItem.ShippingPrice = new Money();
                            oOrderItem.ShippingPrice.Amount = oNode.selectSingleNode( "ShippingPrice/Amount" ).text;
                            oOrderItem.ShippingPrice.CurrencyCode = oNode.selectSingleNode( "ShippingPrice/CurrencyCode" ).text;
                        }
                        if ( oNode.selectSingleNode( "ShippingTax" ) != null )
                        {
                            oOrderItem.ShippingTax = new Money();
                            oOrderItem.ShippingTax.Amount = oNode.selectSingleNode( "ShippingTax/Amount" ).text;
                            oOrderItem.ShippingTax.CurrencyCode = oNode.selectSingleNode( "ShippingTax/CurrencyCode" ).text;
                        }
                        if ( oNode.selectSingleNode( "CODFee" ) != null )
                        {
                            oOrderItem.CODFee = new Money();
                            oOrderItem.CODFee.Amount = oNode.selectSingleNode( "CODFee/Amount" ).text;
                            oOrderItem.CODFee.CurrencyCode = oNode.selectSingleNode( "CODFee/CurrencyCode" ).text;
                        }
                        if ( oNode.selectSingleNode( "CODFeeDiscount" ) != null )
                        {
                            oOrderItem.CODFeeDiscount = new Money();
                            oOrderItem.CODFeeDiscount.Amount = oNode.selectSingleNode( "CODFeeDiscount/Amount" ).text;
                            oOrderItem.CODFeeDiscount.CurrencyCode = oNode.selectSingleNode( "CODFeeDiscount/CurrencyCode" ).text;
                        }
                        if ( oNode.selectSingleNode( "GiftWrapPrice" ) != null )
                        {
                            oOrderItem.GiftWrapPrice = new Money();
                            oOrderItem.GiftWrapPrice.Amount = oNode.selectSingleNode( "GiftWrapPrice/Amount" ).text;
                            oOrderItem.GiftWrapPrice.CurrencyCode = oNode.selectSingleNode( "GiftWrapPrice/CurrencyCode" ).text;
                        }
                        if ( oNode.selectSingleNode( "GiftWrapTax" ) != null )
                        {
                            oOrderItem.GiftWrapTax = new Money();
                            oOrderItem.GiftWrapTax.Amount = oNode.selectSingleNode( "GiftWrapTax/Amount" ).text;
                            oOrderItem.GiftWrapTax.CurrencyCode = oNode.selectSingleNode( "GiftWrapTax/CurrencyCode" ).text;
                        }
                        // Items keep the file order, which becomes the order of the sales order
                        // positions.
                        lsItemList.Add( oOrderItem );
                    }
                    // Test data skips the quota wait, the log file and the protocol row.
                    return lsItemList;
                }

            }

            // Wenn keine GetOrderItem-Anfrage mehr möglich ist, erfolgt die Verzögerung
            if ( !mbIsNextPosCallPossible( oClientInfo ) )
            {
                // Ausführungsintervall in Millisekunden ermitteln (Quotasperiode =60sec)
                decimal cExecutionRestoreRate = Tools.gcGetAmazonProperty( oClientInfo, "RESTORERATE_LISTORDERITEMS" );
                // Delay in milliseconds is 60000 divided by the restore rate per minute, e.g. a
                // rate of 30 gives 2000 ms; a rate of 0 throws DivideByZeroException on the
                // decimal division.
                int lMiliSecDelay = DataTypeFunctions.glCInt( 60000 / cExecutionRestoreRate );

                // Pausieren bis die Quote wieder zur Verfügung steht
                System.Threading.Thread.Sleep( lMiliSecDelay );
            }

            // Any nonzero Logging property turns on writing the response file.
            bIsLogging = Tools.glGetAmazonProperty( oClientInfo, "Logging") != 0;

            // Anfrageobjekt zusammenbauen
            oRequest.WithSellerId( msMerchantID );
            // Token is added only in token mode, as in the GetOrder request.
            if ( Tools.gbUseMWSToken( oClientInfo ) )
            {
                oRequest.WithMWSAuthToken( msAuthToken );
            }
            // One request per Amazon order; items of different orders are never fetched together.
            oRequest.WithAmazonOrderId( oAmazonOrder.AmazonOrderId );

            // Webserviceaufruf tätigen
            tStart = DateTime.Now;
            // Exceptions are not caught here; they pass through mImportAmazonOrder and
            // gbImportAmazonOrders uncaught.
            oResponse = moService.ListOrderItems( oRequest );

            // SDK-Object auflösen und bestehende Daten an Object anhängen
            if ( oResponse.IsSetListOrderItemsResult() )
            {
                // tEnd is taken only when a result is present, so a response without a result
                // creates neither a log file nor a protocol row.
                tEnd = DateTime.Now;
                // Items and an optional NextToken come from this result.
                oOrderItemsResult = oResponse.ListOrderItemsResult;

                // Logging-Datei generieren
                if ( bIsLogging )
                {
                    // Same logging pattern as GetOrder, but with the ListOrderItems type for the
                    // file path.
                    xmlResponse = new XmlDocument();
                    sLogRespFile = Tools.gsGetNewResponseFilePath( oClientInfo, WEBSERVICE_LISTORDERITEMS, "", mlMarketplaceID );
                    xmlResponse.loadXML( oResponse.ToXML() );
                    xmlResponse.save( sLogRespFile, true );
                }

                // Only the first page is recorded; the NextToken calls below write no protocol
                // row.
                mbCreateMWSProtocol( oClientInfo, oResponse.ResponseMetadata.RequestId, tStart, tEnd, WEBSERVICE_LISTORDERITEMS, sLogRespFile, mlMarketplaceID );

                // First-page items go into the list before any follow-up page is requested.
                foreach ( OrderItem oOrderItem in oOrderItemsResult.OrderItems )
                    lsItemList.Add( oOrderItem );

                // A non-empty NextToken starts the page chain; the list is passed by ref so every
                // page appends to the same list.
                if ( !string.IsNullOrEmpty( oOrderItemsResult.NextToken ) )
                    mGetNextOrderItems( oClientInfo, oOrderItemsResult.NextToken, ref lsItemList );
            }

            // Returns an empty list when the response had no result; mImportAmazonOrder then
            // continues with no items.
            return lsItemList;

        }

        /// <summary>
        /// Mögliche nachfolgenden Artikelbestelldaten holen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sNextToken"></param>
        /// <param name="lsItemList"></param>
        private void mGetNextOrderItems( ClientInfo oClientInfo, string sNextToken, ref List<OrderItem> lsItemList )
        {
            // These objects are replaced by the request builder and the response; the empty result
            // is kept when no result is set.
            ListOrderItemsByNextTokenRequest oRequest = new ListOrderItemsByNextTokenRequest();
            ListOrderItemsByNextTokenResponse oResponse = new ListOrderItemsByNextTokenResponse();
            ListOrderItemsByNextTokenResult oOrderItemsResult = new ListOrderItemsByNextTokenResult();

            // Wenn keine GetOrderItem-NextToken-Anfrage mehr möglich ist, erfolgt die Verzögerung
            if ( !mbIsNextPosCallPossible( oClientInfo ) )
            {
                // Ausführungsintervall in Millisekunden ermitteln (Quotasperiode =60sec)
                decimal cIntervall = Tools.gcGetAmazonProperty( oClientInfo, "RESTORERATE_LISTORDERITEMSBYNEXTTOKEN" );
                // Same delay formula as for the first page, but with
                // RESTORERATE_LISTORDERITEMSBYNEXTTOKEN; e.g. 60 per minute gives 1000 ms.
                int lMilliSecDelay = DataTypeFunctions.glCInt( 60000 / cIntervall );

                // Pausieren bis Tokenquote wieder zur Verfügung steht
                System.Threading.Thread.Sleep( lMilliSecDelay );
            }

            // Anfrageobjekt zusammenbauen
            oRequest.WithSellerId( msMerchantID );
            // Token handling matches the other requests.
            if ( Tools.gbUseMWSToken( oClientInfo ) )
            {
                oRequest.WithMWSAuthToken( msAuthToken );
            }
            // Only the token identifies the follow-up page; no order ID is sent again.
            oRequest.WithNextToken( sNextToken );

            // Webserviceaufruf tätigen
            oResponse = moService.ListOrderItemsByNextToken( oRequest );

            // SDK-Object auflösen und bestehende Daten an Object anhängen
            if ( oResponse.IsSetListOrderItemsByNextTokenResult() )
            {
                // Without a result, the chain stops silently and the items collected so far are
                // kept.
                oOrderItemsResult = oResponse.ListOrderItemsByNextTokenResult;

                // Appended after earlier pages, so item order follows page order.
                foreach ( OrderItem oOrderItem in oOrderItemsResult.OrderItems )
                    lsItemList.Add( oOrderItem );

                // Each further page recurses once, so recursion depth grows with the number of
                // pages; no log file or protocol row is written on this path.
                if ( !string.IsNullOrEmpty( oOrderItemsResult.NextToken ) )
                    mGetNextOrderItems( oClientInfo, oOrderItemsResult.NextToken, ref lsItemList );
            }
        }


        /// <summary>
        /// Quote für nachfolgende Artikelpositionen prüfen
        /// </summary>
        /// <param name="oClientInfo"></param>
        private bool mbIsNextPosCallPossible( ClientInfo oClientInfo )
        {
            // Both quotas must allow a call: a refusal from either one makes the callers sleep
            // once. They do not re-check the quota after sleeping.
            if ( !Tools.gbNextCallPossible( oClientInfo, WEBSERVICE_LISTORDERITEMS, "", mlMarketplaceID ) )
                return false;
            // The NextToken quota is checked even before the first page, and the ListOrderItems
            // quota even before follow-up pages.
            if ( !Tools.gbNextCallPossible( oClientInfo, WEBSERVICE_LISTORDERITEMSBYNEXTTOKEN, "", mlMarketplaceID ) )
                return false;
            // Reached only when Tools allows both call types for this marketplace.
            return true;
        }


        /// <summary>
        /// Webserviceaufruf protokollieren
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sRequestID"></param>
        /// <param name="dtCallTime"></param>
        /// <param name="dtSuccessTime"></param>
        /// <param name="sWebServiceType"></param>
        /// <param name="sLogReceiveFile"></param>
        private bool mbCreateMWSProtocol( ClientInfo oClientInfo, string sRequestID, DateTime dtCallTime, DateTime dtSuccessTime, string sWebServiceType, string sLogReceiveFile, int lMarketplaceID  )
        {
            // INSERT-Statement
            string sSql = "INSERT INTO tdAmazonMWSProtocol(CallID,AmazonRequestID,CallTime,SuccessTime,WebServiceType,IsManuallyCalled,LogReceiveFile,MarketplaceID)" +
                          "VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$)";

            // Werte ersetzen
            sSql = StringFunctions.Replace( sSql, "$1$", RecordID.glGetNextRecordID( oClientInfo, "tdAmazonMWSProtocol" ), true );
            // Each placeholder is replaced once; strings go through gsStr2Sql and dates through
            // gsDateTime2Sql, so the finished statement is plain SQL text.
            sSql = StringFunctions.Replace( sSql, "$2$", DataTools.gsStr2Sql( sRequestID ), true );
            // dtCallTime is the moment just before the service call.
            sSql = StringFunctions.Replace( sSql, "$3$", DataTools.gsDateTime2Sql( dtCallTime ), true );
            // dtSuccessTime is taken after the response arrived, so the difference is the call's
            // duration.
            sSql = StringFunctions.Replace( sSql, "$4$", DataTools.gsDateTime2Sql( dtSuccessTime ), true );
            // The web service type is one of this class's constants, e.g. GETORDER or
            // ListOrderItems.
            sSql = StringFunctions.Replace( sSql, "$5$", DataTools.gsStr2Sql( sWebServiceType ), true );
            // The manual flag comes from the instance, not a parameter, so every row written by
            // this object shares it.
            sSql = StringFunctions.Replace( sSql, "$6$", DataTypeFunctions.glCInt( mbIsManually ), true );
            // Empty when logging was off.
            sSql = StringFunctions.Replace( sSql, "$7$", DataTools.gsStr2Sql( sLogReceiveFile ), true );
            // The marketplace ID is inserted as a plain number without quoting.
            sSql = StringFunctions.Replace( sSql, "$8$", lMarketplaceID, true );

            // Ausführen
            try
            {
                // Any execution error is swallowed and yields false; the callers in this class
                // ignore the result, so a failed protocol row never stops an import.
                DataMethods2.glDBExecute( oClientInfo, sSql );
                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Ermittelt den Vornamen, indem der Nachname aus sName entfernt wird
        /// </summary>
        /// <param name="sName"></param>
        /// <returns></returns>
        private string msGetFirstName( ClientInfo oClientInfo, string sName )
        {
            // Depends on msGetLastName, so first and last name always come from the same split.
            string sNachname = msGetLastName(oClientInfo, sName);

            // The first name is sName with the last word replaced by nothing, e.g. "first middle
            // last" gives "first middle " with the trailing space kept; a name without spaces
            // yields an empty first name.
            return StringFunctions.Replace( sName, sNachname, "" );
        }

        /// <summary>
        /// Ermittelt den Nachnamen als letztes durch Leerzeichen getrenntes Wort von sName
        /// </summary>
        /// <param name="sName"></param>
        /// <returns></returns>
        private string msGetLastName( ClientInfo oClientInfo, string sName )
        {
            // Prüfe Nachname nach Leerzeichen
            string[] sFieldAmazon = StringFunctions.Split( sName, " " );

            // The last space-separated part counts as the last name, e.g. "first middle last"
            // gives "last"; with no space the whole string is returned.
            string sLastName = sFieldAmazon[sFieldAmazon.Length - 1];

            return sLastName;
        }

        /// <summary>
        /// Erstellen des Normalen Orders
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="rsMarketplace"></param>
        /// <param name="lCustomerID"></param>
        /// <param name="lsItems"></param>
        /// <param name="oAmazonOrder"></param>
        /// <returns></returns>
        private int mlCreateAmazonOrder( ClientInfo oClientInfo, Recordset rsMarketplace, Int32 lCustomerID, List<OrderItem> lsItems, Order oAmazonOrder )
        {
            // The empty order goes into the CreateSalesOrder before-event together with the Amazon
            // order and items, so handlers see the objects before gbNew initialises the order.
            SalesOrder oSalesOrder = new SalesOrder();
            DynamicObject oEvt = new DynamicObject();
            oEvt.set_Prop( "AmazonOrderID", oAmazonOrder.AmazonOrderId );
            oEvt.set_Prop( "SalesOrder", oSalesOrder );
            oEvt.set_Prop( "AmazonOrder", oAmazonOrder );
            oEvt.set_Prop( "AmazonOrderItems", lsItems );
            // Raised before gbNew, so gbNew runs after any handler changes to the order.
            SysEvents.gbRaiseBeforeEventObject( oClientInfo, "SalesAmazon", "CreateSalesOrder", "", oEvt );
            // Every failure from here on returns -1, which mImportAmazonOrder takes as the signal
            // to stop this order.
            if ( !oSalesOrder.gbNew( oClientInfo ) )
            {
                Tools.gWriteLog( oClientInfo, "Neues Belegobjekt konnte nicht erzeugt werden", "", "" );
                return -1;
            }

            // The normal order type comes from OrderTypeID of the marketplace row; the FBA builder
            // uses FBAOrderTypeID instead.
            if ( !oSalesOrder.gbInitOrderType( oClientInfo, rsMarketplace["OrderTypeID"].lValue, true ) )
            {
                Tools.gWriteLog( oClientInfo, "Belegtyp konnte nicht initialisiert werden", "", "" );
                return -1;
            }

            // Kunden dem Beleg zuweisen
            if ( !SalesOrderMethods.gbSetCustomer( oClientInfo, oSalesOrder, lCustomerID ) )
            {
                // The customer ID is written to the log entry so the failing customer can be
                // found.
                Tools.gWriteLog( oClientInfo, "Kunde konnte dem Beleg nicht zugeordnet werden", "Customers", lCustomerID.ToString() );
                return -1;
            }

            // Lieferadresse
            DynamicObject oDynAddress = new DynamicObject();
            // Address handling is wrapped so that a failure only drops the delivery address and
            // order state; the order is still built and saved.
            try
            {
                // Tools turns the Amazon shipping address into a dynamic object with Name1, Name2,
                // Street, Street2, City, PostalCode and Country.
                oDynAddress = Tools.goGetDynamicAddressObject(oClientInfo, oAmazonOrder);
                // The delivery fields are filled only when name, street or city differ from the
                // order's own address as it stands after the customer was assigned; an identical
                // address leaves the SA fields empty.
                if ( oSalesOrder.oMember.get_sProp( "Name1", "") != oDynAddress.get_sProp("Name1", "") ||
                     oSalesOrder.oMember.get_sProp( "Street", "") != oDynAddress.get_sProp("Street", "") ||
                     oSalesOrder.oMember.get_sProp( "City", "") != oDynAddress.get_sProp("City", "") )
                {
                    // All seven delivery fields are copied together, including empty ones, so no
                    // value from an earlier step remains.
                    oSalesOrder.oMember.set_Prop( "SAName1", oDynAddress.get_sProp("Name1", "") );
                    oSalesOrder.oMember.set_Prop( "SAName2", oDynAddress.get_sProp("Name2", "") );
                    oSalesOrder.oMember.set_Prop( "SAStreet", oDynAddress.get_sProp("Street", "") );
                    oSalesOrder.oMember.set_Prop( "SAStreet2", oDynAddress.get_sProp("Street2", "") );
                    oSalesOrder.oMember.set_Prop( "SACity", oDynAddress.get_sProp("City", "") );
                    oSalesOrder.oMember.set_Prop( "SAPostalCode", oDynAddress.get_sProp("PostalCode", "") );
                    oSalesOrder.oMember.set_Prop( "SACountry", oDynAddress.get_sProp("Country", "") );
                }

                // Belegstatus
                oSalesOrder.oMember.set_Prop( "ManualOrderState", rsMarketplace["OrderStateGen"].lValue );
                // An order with neither Street nor Street2 gets the marketplace's OrderStateID
                // instead of the OrderStateGen set on the line before.
                if ( string.IsNullOrEmpty( oDynAddress.get_sProp( "Street", "") ) && string.IsNullOrEmpty( oDynAddress.get_sProp( "Street2", "") ))
                {
                    // Overrides the state just set, so address-less orders can be told apart by
                    // their state.
                    oSalesOrder.oMember.set_Prop( "ManualOrderState", rsMarketplace["OrderStateID"].lValue );
                }
            }
            catch ( Exception e)
            {
                // Only added to the error list; processing continues with the remaining header
                // fields.
                oClientInfo.oErrors.bAdd( Sys.Main.Dictionary.gsTranslate( oClientInfo, "Eine abweichende Lieferanschrift konnte dem Beleg nicht hinterlegt werden" ) + ": " + e.Message );
            }

            // Rest von Beleg setzen
            oSalesOrder.oMember.set_Prop( "DivisionNr", rsMarketplace["DivisionNr"].lValue );

            // Währung setzen wenn Währung vorhanden
            if ( DataMethods.gbDBExists( oClientInfo, "CurrUnit", "tdCurrencies", "CurrUnit=" + oAmazonOrder.OrderTotal.CurrencyCode.gs2Sql(), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient ) )
            oSalesOrder.oMember.set_Prop( "CurrUnit", oAmazonOrder.OrderTotal.CurrencyCode );

            // The Prime order source is used only when the column is filled and the order is
            // Prime; otherwise the normal OrderSource is used, even if that is empty.
            if (  rsMarketplace["OrderSourcePrime"].sValue.bIsNotNullOrEmpty() && oAmazonOrder.IsPrime )
            {
                oSalesOrder.oMember.set_Prop( "OrderSource", rsMarketplace["OrderSourcePrime"].sValue );
            }
            else
            {
                // Taken from the marketplace row unchanged.
                oSalesOrder.oMember.set_Prop( "OrderSource", rsMarketplace["OrderSource"].sValue );
            }

            // Setzt Zahlungsbedingung
            if ( rsMarketplace["PaymentCondition"].lValue > 0 ) SalesOrderMethods.gbSetPayment( oClientInfo, oSalesOrder, rsMarketplace["PaymentCondition"].lValue );

            // Versandbedingung setzen entweder vom Marktplatz, ansonsten vom Kunden
            if ( !string.IsNullOrEmpty( rsMarketplace["ShipmentCondName"].sValue ) )
                oSalesOrder.oMember.set_Prop( "ShipmentCondition", rsMarketplace["ShipmentCondName"].sValue );
            else
            {
                // When the marketplace has no shipment condition name, the customer's own
                // ShipmentCondition from tdCustomers is used, but only for a positive customer ID.
                if ( lCustomerID > 0 )
                {
                    // Reads a single value from tdCustomers for this customer.
                    oSalesOrder.oMember.set_Prop( "ShipmentCondition", DataMethods.gsGetDBValue( oClientInfo, "ShipmentCondition", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient ) );
                }
            }

            // Amazonordernumber zu beleg hinzufügen
            if ( Tools.glGetAmazonProperty( oClientInfo, "AmazonOrderIDToReferenceOrderNumber" ) != 0 )
                oSalesOrder.oMember.set_Prop( "ReferenceOrderNumber", oAmazonOrder.AmazonOrderId );

            // The Amazon order ID can be copied to both ReferenceOrderNumber and PaymentRefInfo;
            // each copy is switched on by its own property.
            if ( Tools.glGetAmazonProperty( oClientInfo, "AmazonOrderIDToPaymentRefInfo" ) != 0 )
                oSalesOrder.oMember.set_Prop( "PaymentRefInfo", oAmazonOrder.AmazonOrderId );

            // Without a purchase date both OrderDate and BookingDate keep whatever gbNew and the
            // order type put there.
            if ( oAmazonOrder.IsSetPurchaseDate() )
            {
                // Only the date part of the purchase timestamp is kept.
                oSalesOrder.oMember.set_Prop("OrderDate", oAmazonOrder.PurchaseDate.Date );
                // The booking date is the day of import, not the purchase day.
                oSalesOrder.oMember.set_Prop( "BookingDate", DateTime.Today);
            }

            // Preistyp setzen
            oSalesOrder.oMember.set_Prop( "PriceType", "-1" );

            // Memotext mit Volladresse
            bool bHasFullAdressMemoText = rsMarketplace["FullAdressMemoText"].bValue;
            // The memo gets the raw Amazon shipping address only when the marketplace row enables
            // FullAdressMemoText.
            if ( bHasFullAdressMemoText )
            {
                // The heading is followed by an empty line, then one labelled line per field.
                string sText = "Amazon Full Adress" + System.Environment.NewLine;
                sText += System.Environment.NewLine;
                sText += "Name:" + oAmazonOrder.ShippingAddress.Name + System.Environment.NewLine;
                sText += "Adressline1: " + oAmazonOrder.ShippingAddress.AddressLine1 + System.Environment.NewLine;
                sText += "Adressline2: " + oAmazonOrder.ShippingAddress.AddressLine2 + System.Environment.NewLine;
                sText += "Adressline3: " + oAmazonOrder.ShippingAddress.AddressLine3 + System.Environment.NewLine;
                sText += "PostalCode: " + oAmazonOrder.ShippingAddress.PostalCode + System.Environment.NewLine;
                sText += "City: " + oAmazonOrder.ShippingAddress.City + System.Environment.NewLine;
                sText += "CountryCode: " + oAmazonOrder.ShippingAddress.CountryCode + System.Environment.NewLine;
                // The last line has no line break; unset fields appear as empty text after their
                // labels.
                sText += "AddressType: " + oAmazonOrder.ShippingAddress.AddressType;
                // Replaces any memo text already on the order.
                oSalesOrder.oMember.set_Prop( "MemoText", sText );
            }

            // Positionsvariablen
            int lProductID = 0;
            // lProductID and lVariantID are declared outside the loop and not reset per item; when
            // no tdAmazonOrderPos row is found, the previous item's values stay in effect.
            int lVariantID = 0;
            bool bIsFBAProduct = false;
            decimal cShipping = 0;
            decimal cShippingDiscount = 0;
            // These three sums collect the amounts of all items and become at most one shipping
            // line, one shipping discount and one promotion discount after the loop.
            decimal cPromotionDiscount = 0;

            // Artikel-Positionen durchgehen
            foreach ( OrderItem oItem in lsItems )
            {
                // Only the FBA flag is reset for each item.
                bIsFBAProduct = false;

                // Amazon-PositionsID entsprechenden Datensatz in der Datenbank finden
                Recordset rsAmazonPos = DataMethods.grsGetDBRecordset(
                                                    oClientInfo,
                                                    "*",
                                                    "tdAmazonOrderPos",
                                                    "AmazonOrderItemCode=" + DataTools.gsStr2Sql(oItem.OrderItemId),
                                                    "", "",
                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
                // The row written by mbCreateAmazonOrderPosition may hold a stored product
                // assignment; a ProductID of 0 there starts the search below.
                if ( !rsAmazonPos.EOF )
                {
                    lProductID = rsAmazonPos["ProductID"].lValue;
                    lVariantID = rsAmazonPos["VariantID"].lValue;
                    bIsFBAProduct = rsAmazonPos["IsFBAProduct"].bValue;
                }


                // Wenn keine ProduktID gefunden wurde
                if ( lProductID == 0 )
                {
                    // The search result is a semicolon string "product;variant;fba", e.g.
                    // "1234;0;0" means product 1234, no variant, not FBA.
                    string sProduct = Tools.gsFindProduct( oClientInfo, oItem.SellerSKU, oItem.ASIN);
                    DynamicObject oEvent2 = new DynamicObject();
                    oEvent2.set_Prop("AmazonOrderID", oAmazonOrder.AmazonOrderId);
                    oEvent2.set_Prop("AmazonOrder", oAmazonOrder);
                    oEvent2.set_Prop("AmazonOrderItem", oItem);
                    oEvent2.set_Prop("sProduct", sProduct);
                    // GetProductID handlers receive the Amazon order, item and current result, and
                    // can replace sProduct before it is parsed.
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesAmazon", "GetProductID", "", oEvent2);
                    // Whatever the handlers left in sProduct is what gets parsed.
                    sProduct = oEvent2.get_sProp("sProduct", "");
                    try
                    {
                        // A result with fewer than three parts, e.g. "" or "1234;5", throws on the
                        // missing index; the catch then logs, writes ErrMsg on the Amazon order
                        // and aborts the whole order.
                        lProductID = DataTypeFunctions.glCInt(StringFunctions.Split(sProduct, ";")[0]);
                        lVariantID = DataTypeFunctions.glCInt(StringFunctions.Split(sProduct, ";")[1]);
                        bIsFBAProduct = DataTypeFunctions.gbCBool(StringFunctions.Split(sProduct, ";")[2]);
                    }
                    catch
                    {
                        Tools.gWriteLog( oClientInfo, "Artikelzuordnung konnte nicht hergestellt werden", "", "" );
                        // ErrMsg is the column gbImportAmazonOrders clears before each import, so
                        // the message stays until the next attempt.
                        DataMethods2.glDBUpdate( oClientInfo, "tdAmazonOrders", "ErrMsg="+DataTools.gsStr2Sql(Sys.Main.Dictionary.gsTranslate( oClientInfo, "Artikel konnte nicht zugeordnet werden" ) ), "AmazonOrderID="+DataTools.gsStr2Sql( oAmazonOrder.AmazonOrderId ) );
                        return -1;
                    }
                }

                // A second try with the SKU alone, empty ASIN, reached when the first result
                // parsed but gave product 0.
                if ( lProductID == 0 )
                {
                    // Artikelzuordnung trotzdem versuchen
                    string sProduct = Tools.gsFindProduct( oClientInfo, oItem.SellerSKU, "" );
                    // Same event and parsing as the first attempt, so handlers can tell the two
                    // apart only by the empty-ASIN search result.
                    DynamicObject oEvent3 = new DynamicObject();
                    oEvent3.set_Prop( "AmazonOrderID", oAmazonOrder.AmazonOrderId );
                    oEvent3.set_Prop( "AmazonOrder", oAmazonOrder );
                    oEvent3.set_Prop( "AmazonOrderItem", oItem );
                    oEvent3.set_Prop( "sProduct", sProduct );
                    // Handlers may again replace the result here.
                    SysEvents.gbRaiseBeforeEventObject( oClientInfo, "SalesAmazon", "GetProductID", "", oEvent3 );
                    sProduct = oEvent3.get_sProp( "sProduct", "" );
                    try
                    {
                        // Same three-part rule: missing parts abort the order with ErrMsg.
                        lProductID = DataTypeFunctions.glCInt( StringFunctions.Split( sProduct, ";" )[0] );
                        lVariantID = DataTypeFunctions.glCInt( StringFunctions.Split( sProduct, ";" )[1] );
                        bIsFBAProduct = DataTypeFunctions.gbCBool( StringFunctions.Split( sProduct, ";" )[2] );
                    }
                    catch
                    {
                        Tools.gWriteLog( oClientInfo, "Artikelzuordnung konnte nicht hergestellt werden", "", "" );
                        DataMethods2.glDBUpdate( oClientInfo, "tdAmazonOrders", "ErrMsg=" + DataTools.gsStr2Sql( Sys.Main.Dictionary.gsTranslate( oClientInfo, "Artikel konnte nicht zugeordnet werden" ) ), "AmazonOrderID=" + DataTools.gsStr2Sql( oAmazonOrder.AmazonOrderId ) );
                        return -1;
                    }
                }
                // Still no product: the SKU is logged and the order aborted, here without writing
                // ErrMsg.
                if ( lProductID == 0 )
                {
                    Tools.gWriteLog( oClientInfo, "Artikel konnte nicht zugeordnet werden: " + oItem.SellerSKU, "", "" );
                    return -1;
                }

                // Belegposition anlegen
                SalesOrderPos oPos = new SalesOrderPos();
                // Positions are always of the product type.
                if ( !oPos.gbNew( oClientInfo, TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct ) )
                {
                    Tools.gWriteLog( oClientInfo, "Belegposition konnte nicht erzeugt werden", "", "" );
                    return -1;
                }

                // Artikel dem Beleg zuweisen
                if ( !SalesOrderPosMethods.gbSetProduct( oClientInfo, oSalesOrder, oPos, lProductID, true ) )
                {
                    // The SKU in the log shows which item's product could not be loaded.
                    Tools.gWriteLog( oClientInfo, "Artikel konnte nicht geladen werden: " + oItem.SellerSKU, "", "" );
                    return -1;
                }

                // Preis setzen
                if ( oItem.IsSetItemPrice() )
                {
                    // Default 0 so the fallback conversion below can overwrite it.
                    decimal cDirectValue = 0;

                    // Amazon gibt den Preis an als Komma getrennten zahlenstring im englischen Format z.B. 121.33
                    // wenn in system.decimal nicht geparsed werden kann wird fail-safe gearbeitet

                    if ( !decimal.TryParse( oItem.ItemPrice.Amount, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.GetCultureInfo( "en-us" ), out cDirectValue ) )
                        cDirectValue = DataTypeFunctions.gcCCur( StringFunctions.Replace( oItem.ItemPrice.Amount, ".", ",", true ) );

                    // ItemPrice is treated as the total for the line and divided by the quantity,
                    // e.g. "121.33" for 2 units gives 60.665 per unit; with quantity 0 the total
                    // is used as the unit price. Parsing allows only a decimal point, so
                    // "1,121.33" fails and goes through the comma-replacing fallback.
                    if ( oItem.QuantityOrdered > 0 )
                        oPos.oMember.set_Prop( "Price", cDirectValue / oItem.QuantityOrdered );
                    else
                        oPos.oMember.set_Prop( "Price", cDirectValue );
                }
                else
                    SalesOrderPosMethods.gbRefreshProductPrice( oClientInfo, oSalesOrder, oPos );

                // Menge setzen
                oPos.oMember.set_Prop( "Quantity", oItem.QuantityOrdered );

                // Amazon Position ID setzen
                oPos.oMember.set_Prop( "AmazonPosID", oItem.OrderItemId );

                // Mögliche Variante ans Beleg anfügen
                if ( lVariantID > 0 )
                {
                    // A stored or found variant gets the full ordered quantity, and the position
                    // weight is refreshed from its variants.
                    SalesOrderPosVar oVar = new SalesOrderPosVar();
                    oVar.oMember.set_Prop( "VariantID", lVariantID );
                    oVar.oMember.set_Prop( "Quantity", oItem.QuantityOrdered );
                    oPos.Variants.Add( oVar );
                    // Called after adding the variant so the weight reflects it.
                    SalesOrderPosMethods.gbRefreshPosVariantsWeight( oClientInfo, oPos );
                }

                // Positionskosten ermitteln
                try
                {
                    // An exception from any of the three helpers is swallowed, and the sums after
                    // it are skipped for this item, e.g. a failing shipment price also loses that
                    // item's discounts.
                    cShipping += Tools.mcGetShipmentPrice( oItem );
                    cShippingDiscount += Tools.mcGetShipmentDiscount( oItem );
                    cPromotionDiscount += Tools.mcGetPromotionDiscount(oItem);
                }
                catch
                { }

                // Belegposition hinzufügen
                oSalesOrder.Positions.bAdd( oPos );
            }

            // Keine Positionen übermittelt
            if ( oSalesOrder.Positions.lCount() == 0 )
                return 0;

            // Versandkosten hinzufügen
            if ( cShipping > 0 )
                Tools.gbAddShipmentCosts( oClientInfo, oSalesOrder, cShipping );

            // Versandrabatt hinzufügen
            if ( cShippingDiscount > 0 )
                Tools.gbAddShipmentDiscount( oClientInfo, oSalesOrder, cShippingDiscount, mlMarketplaceID );

            // Promotion-Rabatt hinzufügen
            if ( cPromotionDiscount > 0 )
                Tools.gbAddPromotionDiscount( oClientInfo, oSalesOrder, cPromotionDiscount, mlMarketplaceID );

            // Positionen nummerieren
            SalesOrderMethods.gbRenumberPos( oClientInfo, oSalesOrder );

            // Variablen vorbereiten
            Int32 lSalesOrderID = 0;
            // An empty item list returns 0 before this point; shipping costs and both discounts
            // were added as separate lines only when their sums were positive, and all positions
            // renumbered, before the save.
            bool bErrMsg = false;
            // A new event object for SaveSalesOrder; handlers may swap the order object, which is
            // read back on the next line.
            oEvt = new DynamicObject();
            oEvt.set_Prop( "AmazonOrderID", oAmazonOrder.AmazonOrderId );
            oEvt.set_Prop( "SalesOrder", oSalesOrder );
            oEvt.set_Prop( "AmazonOrder", oAmazonOrder );
            oEvt.set_Prop( "AmazonOrderItems", lsItems );
            SysEvents.gbRaiseBeforeEventObject( oClientInfo, "SalesAmazon", "SaveSalesOrder", "", oEvt );
            // The order saved below is whatever the handlers left in the SalesOrder property.
            oSalesOrder = (SalesOrder)oEvt.get_oProp( "SalesOrder", null );

            // Mit Stockvariants speichern
            try
            {
                // First save is with stock variants; an exception is swallowed and treated like a
                // returned 0.
                lSalesOrderID = SalesOrderMethodsT.glSaveSalesOrder( oClientInfo, oSalesOrder, true );
            }
            catch
            { }

            // Wenn ein Fehler auftritt
            if ( lSalesOrderID == 0 )
            {
                // Speichevorgang ohne StockVariants versuchen
                lSalesOrderID = SalesOrderMethodsT.glSaveSalesOrder( oClientInfo, oSalesOrder, false );
                // Marks a save that only succeeded without stock variants; it triggers the user
                // task below and is passed to the after-event.
                bErrMsg = true;
            }

            // Wenn auch hier ein Fehler auftritt
            if ( lSalesOrderID == 0 )
            {
                // Both saves failed, so -1 is returned and the tracking rows keep no SalesOrderID.
                Tools.gWriteLog( oClientInfo, "Belege konnte nicht erzeugt werden", "AmazonOrders", oAmazonOrder.AmazonOrderId );
                return -1;
            }

            // The SaveSalesOrder event object is reused, with the same four properties set again,
            // for the CreateSalesOrder after-event.
            oEvt.set_Prop( "AmazonOrderID", oAmazonOrder.AmazonOrderId );
            oEvt.set_Prop( "SalesOrder", oSalesOrder );
            oEvt.set_Prop( "AmazonOrder", oAmazonOrder );
            oEvt.set_Prop( "AmazonOrderItems", lsItems );
            // bErrMsg goes to the handlers as text, so they can react to the fallback save.
            SysEvents.gbRaiseAfterEventObject( oClientInfo, "SalesAmazon", "CreateSalesOrder", DataTypeFunctions.gsCStr( bErrMsg ), oEvt );

            // Entsprechende Task an User übergeben wenn Belegobjekt nicht störungsfrei gespeichert werden konnte
            if ( bErrMsg )
            {
                // The marketplace's NotificationUser takes precedence; the global property is used
                // only when that column is empty.
                string sNotifyUser = DataMethods.gsGetDBValue( oClientInfo, "NotificationUser", "tdAmazonMarketPlaces",
                                                               "MarketplaceID=" + mlMarketplaceID.ToString(),
                                                               "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
                // Wenn es am Marketplace keinen Notification-User gibt wird globale Einstellung geholt
                if ( string.IsNullOrEmpty ( sNotifyUser ) )
                    sNotifyUser = Tools.gsGetAmazonProperty( oClientInfo, "NotificationUser", "" );

                // Nutzerproperty des Datenimports
                if ( !string.IsNullOrEmpty( sNotifyUser ) )
                {
                    // Aufgabe an User übergeben
                    string sUserLang = DataMethods.gsGetDBValue(    oClientInfo,
                                                                    "UserLanguage",
                                                                    "tsUsers",
                                                                    "UserInitials=" + DataTools.gsStr2Sql( oClientInfo.oClientProperties.sCurrentUser ),
                                                                    "D",
                                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem );
                    // The task text is translated into the language of the current user from
                    // tsUsers, not that of the notified user, and the task is linked to the new
                    // sales order.
                    Tasks.glCreateEntityTask( oClientInfo,
                                              Sys.Main.Dictionary.gsTranslate( oClientInfo, "Amazonbestellung konnte nicht verarbeitet werden", sUserLang ),
                                              sNotifyUser,
                                              "SalesOrders",
                                              lSalesOrderID,
                                              "" );
                }
            }

            // Protokolleinträge
            try
            {
                // Links the tracking rows to the saved order. Positions are matched through their
                // AmazonPosID, and only positions that have a positive OrderPosID are updated. Any
                // failure is swallowed, so the saved sales order stands even if linking fails.
                DataMethods2.glDBUpdate( oClientInfo, "tdAmazonOrders", "SalesOrderID=" + lSalesOrderID.ToString(), "AmazonOrderID=" + DataTools.gsStr2Sql( oAmazonOrder.AmazonOrderId ) );
                foreach ( SalesOrderPos oMyPos in oSalesOrder.Positions )
                {
                    // Shipping and discount lines have no AmazonPosID, so their updates match no
                    // tracking row.
                    if ( oMyPos.oMember.get_lProp( "OrderPosID" ) > 0 )
                        DataMethods2.glDBUpdate( oClientInfo, "tdAmazonOrderPos", "SalesOrderPosID=" + oMyPos.oMember.get_lProp( "OrderPosID" ).ToString() +
                                                                                 ",SalesMainPosID=" + oMyPos.oMember.get_lProp( "MainPosID" ).ToString(),
                                                 "AmazonOrderItemCode=" + DataTools.gsStr2Sql( oMyPos.oMember.get_sProp( "AmazonPosID", "" ) ) );
                }
            }
            catch
            { }

            // The positive ID of the saved sales order; mImportAmazonOrder only checks it for
            // being negative.
            return lSalesOrderID;
        }

        /// <summary>
        /// Erstellt ein FBA-Beleg
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="rsMarketplace"></param>
        /// <param name="lCustomerID"></param>
        /// <param name="lsItems"></param>
        /// <param name="oAmazonOrder"></param>
        private int mlCreateAmazonFBAOrder( ClientInfo oClientInfo, Recordset rsMarketplace, Int32 lCustomerID, List<OrderItem> lsItems, Order oAmazonOrder )
        {
            // Like the normal builder, but with the FBA order type, payment and shipment settings,
            // an optional consignment warehouse, and optional serial or charge resolution.
            SalesOrder oSalesOrder = new SalesOrder();
            // Any nonzero ResolveChargeAndSerialForFBA property lets FBA positions take serial
            // numbers or charges from stock instead of a single variant.
            Boolean bResolveChargeAndSerialForFBA = Tools.glGetAmazonProperty( oClientInfo, "ResolveChargeAndSerialForFBA" ) != 0;


            // Handlers get the same CreateSalesOrder before-event as for normal orders and can
            // tell FBA orders apart only through the Amazon order.
            DynamicObject oEvt = new DynamicObject();
            oEvt.set_Prop( "AmazonOrderID", oAmazonOrder.AmazonOrderId );
            oEvt.set_Prop( "SalesOrder", oSalesOrder );
            oEvt.set_Prop( "AmazonOrder", oAmazonOrder );
            oEvt.set_Prop( "AmazonOrderItems", lsItems );
            // Raised before gbNew, exactly as in the normal builder.
            SysEvents.gbRaiseBeforeEventObject( oClientInfo, "SalesAmazon", "CreateSalesOrder", "", oEvt );
            if ( !oSalesOrder.gbNew( oClientInfo ) )
            {
                // Every failure returns -1 to stop this order.
                Tools.gWriteLog( oClientInfo, "Neues Belegobjekt konnte nicht erzeugt werden", "", "" );
                return -1;
            }

            // FBAOrderTypeID selects the order type for FBA orders.
            if ( !oSalesOrder.gbInitOrderType( oClientInfo, rsMarketplace["FBAOrderTypeID"].lValue, true ) )
            {
                Tools.gWriteLog( oClientInfo, "Belegtyp konnte nicht initialisiert werden", "", "" );
                return -1;
            }

            // Kunden dem Beleg zuweisen
            if ( !SalesOrderMethods.gbSetCustomer( oClientInfo, oSalesOrder, lCustomerID ) )
            {
                // The customer ID is logged with the failure.
                Tools.gWriteLog( oClientInfo, "Kunde konnte dem Beleg nicht zugeordnet werden", "Customers", lCustomerID.ToString() );
                return -1;
            }

            // Lieferadresse
            DynamicObject oDynAddress = new DynamicObject();
            // Address handling matches mlCreateAmazonOrder: a failure drops the delivery address
            // and state but not the order.
            try
            {
                // Same conversion of the Amazon address as in the normal builder.
                oDynAddress = Tools.goGetDynamicAddressObject(oClientInfo, oAmazonOrder);
                // SA fields are filled only when name, street or city differ from the order's
                // address after customer assignment.
                if ( oSalesOrder.oMember.get_sProp( "Name1", "") != oDynAddress.get_sProp("Name1", "") ||
                     oSalesOrder.oMember.get_sProp( "Street", "") != oDynAddress.get_sProp("Street", "") ||
                     oSalesOrder.oMember.get_sProp( "City", "") != oDynAddress.get_sProp("City", "") )
                {
                    // All seven delivery fields are written together.
                    oSalesOrder.oMember.set_Prop( "SAName1", oDynAddress.get_sProp("Name1", "") );
                    oSalesOrder.oMember.set_Prop( "SAName2", oDynAddress.get_sProp("Name2", "") );
                    oSalesOrder.oMember.set_Prop( "SAStreet", oDynAddress.get_sProp("Street", "") );
                    oSalesOrder.oMember.set_Prop( "SAStreet2", oDynAddress.get_sProp("Street2", "") );
                    oSalesOrder.oMember.set_Prop( "SACity", oDynAddress.get_sProp("City", "") );
                    oSalesOrder.oMember.set_Prop( "SAPostalCode", oDynAddress.get_sProp("PostalCode", "") );
                    oSalesOrder.oMember.set_Prop( "SACountry", oDynAddress.get_sProp("Country", "") );
                }

                // Belegstatus
                oSalesOrder.oMember.set_Prop( "ManualOrderState", rsMarketplace["OrderStateGen"].lValue );
                // Without any street line the marketplace's OrderStateID replaces OrderStateGen.
                if ( string.IsNullOrEmpty( oDynAddress.get_sProp( "Street", "") ) && string.IsNullOrEmpty( oDynAddress.get_sProp( "Street2", "") ))
                {
                    // Overrides the state set just before.
                    oSalesOrder.oMember.set_Prop( "ManualOrderState", rsMarketplace["OrderStateID"].lValue );
                }
            }
            catch ( Exception e)
            {
                // Only recorded in the error list; building continues.
                oClientInfo.oErrors.bAdd( Sys.Main.Dictionary.gsTranslate( oClientInfo, "Eine abweichende Lieferanschrift konnte dem Beleg nicht hinterlegt werden" ) + ": " + e.Message );
            }

            // Rest von Beleg setzen
            oSalesOrder.oMember.set_Prop( "DivisionNr", rsMarketplace["DivisionNr"].lValue );

            // Währung setzen wenn Währung vorhanden
            if ( DataMethods.gbDBExists( oClientInfo, "CurrUnit", "tdCurrencies", "CurrUnit=" + oAmazonOrder.OrderTotal.CurrencyCode.gs2Sql(), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient ) )
                oSalesOrder.oMember.set_Prop( "CurrUnit", oAmazonOrder.OrderTotal.CurrencyCode );

            // Warehouse setzen
            if ( rsMarketplace["WarehouseID"].lValue != 0 )
                oSalesOrder.oMember.set_Prop( "ConsignmentWarehouse", rsMarketplace["WarehouseID"].lValue );

            // Bestellquelle
            if ( rsMarketplace["OrderSourcePrime"].sValue.bIsNotNullOrEmpty() && oAmazonOrder.IsPrime )
            {
                // Prime source only when configured and the order is Prime.
                oSalesOrder.oMember.set_Prop( "OrderSource", rsMarketplace["OrderSourcePrime"].sValue );
            }
            else
            {
                // Unlike the normal builder, a missing FBAShipmentCondName leaves the shipment
                // condition unset; there is no fallback to the customer's value.
                oSalesOrder.oMember.set_Prop( "OrderSource", rsMarketplace["OrderSource"].sValue );
            }

            // Setzt Zahlungsbedingung setzen
            if ( rsMarketplace["FBAPaymentCondition"].lValue > 0 )
                SalesOrderMethods.gbSetPayment( oClientInfo, oSalesOrder, rsMarketplace["FBAPaymentCondition"].lValue );

            // Versandbedingung vom Marktplatz setzen
            if ( rsMarketplace["FBAShipmentCondName"].sValue.bIsNotNullOrEmpty() )
                oSalesOrder.oMember.set_Prop( "ShipmentCondition", rsMarketplace["FBAShipmentCondName"].sValue );

            // Amazonordernumber zu beleg hinzufügen
            if ( Tools.glGetAmazonProperty( oClientInfo, "AmazonOrderIDToReferenceOrderNumber" ) != 0 )
                oSalesOrder.oMember.set_Prop( "ReferenceOrderNumber", oAmazonOrder.AmazonOrderId );

            // Reference and payment info copies use the same properties as for normal orders.
            if ( Tools.glGetAmazonProperty( oClientInfo, "AmazonOrderIDToPaymentRefInfo" ) != 0 )
                oSalesOrder.oMember.set_Prop( "PaymentRefInfo", oAmazonOrder.AmazonOrderId );

            // Dates are set only when the purchase date exists, with the booking date as today.
            if ( oAmazonOrder.IsSetPurchaseDate() )
            {
                // Date part only.
                oSalesOrder.oMember.set_Prop( "OrderDate", oAmazonOrder.PurchaseDate.Date );
                // Booking date is the import day.
                oSalesOrder.oMember.set_Prop( "BookingDate", DateTime.Today);
            }

            // Preistyp setzen
            oSalesOrder.oMember.set_Prop( "PriceType", "-1" );

            // Memotext mit Volladresse
            bool bHasFullAdressMemoText = rsMarketplace["FullAdressMemoText"].bValue;
            // Same memo text as the normal builder, controlled by the same column.
            if ( bHasFullAdressMemoText )
            {
                // Heading and empty line first, then the labelled fields.
                string sText = "Amazon Full Adress" + System.Environment.NewLine;
                sText += System.Environment.NewLine;
                sText += "Name:" + oAmazonOrder.ShippingAddress.Name + System.Environment.NewLine;
                sText += "Adressline1: " + oAmazonOrder.ShippingAddress.AddressLine1 + System.Environment.NewLine;
                sText += "Adressline2: " + oAmazonOrder.ShippingAddress.AddressLine2 + System.Environment.NewLine;
                sText += "Adressline3: " + oAmazonOrder.ShippingAddress.AddressLine3 + System.Environment.NewLine;
                sText += "PostalCode: " + oAmazonOrder.ShippingAddress.PostalCode + System.Environment.NewLine;
                sText += "City: " + oAmazonOrder.ShippingAddress.City + System.Environment.NewLine;
                sText += "CountryCode: " + oAmazonOrder.ShippingAddress.CountryCode + System.Environment.NewLine;
                // No trailing line break after the address type.
                sText += "AddressType: " + oAmazonOrder.ShippingAddress.AddressType;
                // Replaces any memo text already present.
                oSalesOrder.oMember.set_Prop( "MemoText", sText );
            }

            // Positionsvariablen
            int lProductID = 0;
            // As in the normal builder, product and variant carry over to the next item when no
            // tracking row is found.
            int lVariantID = 0;
            bool bIsFBAProduct = false;
            decimal cShipping = 0;
            decimal cShippingDiscount = 0;
            // Summed across all items and added as single lines after the loop.
            decimal cPromotionDiscount = 0;

            // Artikel-Positionen durchgehen
            foreach ( OrderItem oItem in lsItems )
            {
                // Reset for each item; the product and variant IDs are not.
                bIsFBAProduct = false;

                // Amazon-PositionsID entsprechenden Datensatz in der Datenbank finden
                Recordset rsAmazonPos = DataMethods.grsGetDBRecordset(
                                                    oClientInfo,
                                                    "*",
                                                    "tdAmazonOrderPos",
                                                    "AmazonOrderItemCode=" + DataTools.gsStr2Sql(oItem.OrderItemId),
                                                    "", "",
                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
                // A stored assignment from tdAmazonOrderPos is used first.
                if ( !rsAmazonPos.EOF )
                {
                    lProductID = rsAmazonPos["ProductID"].lValue;
                    lVariantID = rsAmazonPos["VariantID"].lValue;
                    bIsFBAProduct = rsAmazonPos["IsFBAProduct"].bValue;
                }


                // Wenn keine ProduktID gefunden wurde
                if ( lProductID == 0 )
                {
                    // First search with SKU and ASIN, the result shaped like "1234;0;0".
                    string sProduct = Tools.gsFindProduct( oClientInfo, oItem.SellerSKU, oItem.ASIN);
                    DynamicObject oEvent2 = new DynamicObject();
                    oEvent2.set_Prop("AmazonOrderID", oAmazonOrder.AmazonOrderId);
                    oEvent2.set_Prop("AmazonOrder", oAmazonOrder);
                    oEvent2.set_Prop("AmazonOrderItem", oItem);
                    oEvent2.set_Prop("sProduct", sProduct);
                    // Handlers can change the search result before parsing.
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesAmazon", "GetProductID", "", oEvent2);
                    // The handlers' value is what is parsed.
                    sProduct = oEvent2.get_sProp("sProduct", "");
                    try
                    {
                        // Fewer than three parts throws; the catch writes ErrMsg and aborts the
                        // order.
                        lProductID = DataTypeFunctions.glCInt(StringFunctions.Split(sProduct, ";")[0]);
                        lVariantID = DataTypeFunctions.glCInt(StringFunctions.Split(sProduct, ";")[1]);
                        bIsFBAProduct = DataTypeFunctions.gbCBool(StringFunctions.Split(sProduct, ";")[2]);
                    }
                    catch
                    {
                        Tools.gWriteLog( oClientInfo, "Artikelzuordnung konnte nicht hergestellt werden", "", "" );
                        // Same ErrMsg text as in the normal builder.
                        DataMethods2.glDBUpdate( oClientInfo, "tdAmazonOrders", "ErrMsg="+DataTools.gsStr2Sql(Sys.Main.Dictionary.gsTranslate( oClientInfo, "Artikel konnte nicht zugeordnet werden" ) ), "AmazonOrderID="+DataTools.gsStr2Sql( oAmazonOrder.AmazonOrderId ) );
                        return -1;
                    }
                }

                // Second try with the SKU alone.
                if ( lProductID == 0 )
                {
                    // Artikelzuordnung trotzdem versuchen
                    string sProduct = Tools.gsFindProduct( oClientInfo, oItem.SellerSKU, "" );
                    // Same event as the first attempt.
                    DynamicObject oEvent3 = new DynamicObject();
                    oEvent3.set_Prop( "AmazonOrderID", oAmazonOrder.AmazonOrderId );
                    oEvent3.set_Prop( "AmazonOrder", oAmazonOrder );
                    oEvent3.set_Prop( "AmazonOrderItem", oItem );
                    oEvent3.set_Prop( "sProduct", sProduct );
                    // Handlers may replace the SKU-only result.
                    SysEvents.gbRaiseBeforeEventObject( oClientInfo, "SalesAmazon", "GetProductID", "", oEvent3 );
                    sProduct = oEvent3.get_sProp( "sProduct", "" );
                    try
                    {
                        // Same three-part parsing rule.
                        lProductID = DataTypeFunctions.glCInt( StringFunctions.Split( sProduct, ";" )[0] );
                        lVariantID = DataTypeFunctions.glCInt( StringFunctions.Split( sProduct, ";" )[1] );
                        bIsFBAProduct = DataTypeFunctions.gbCBool( StringFunctions.Split( sProduct, ";" )[2] );
                    }
                    catch
                    {
                        Tools.gWriteLog( oClientInfo, "Artikelzuordnung konnte nicht hergestellt werden", "", "" );
                        DataMethods2.glDBUpdate( oClientInfo, "tdAmazonOrders", "ErrMsg=" + DataTools.gsStr2Sql( Sys.Main.Dictionary.gsTranslate( oClientInfo, "Artikel konnte nicht zugeordnet werden" ) ), "AmazonOrderID=" + DataTools.gsStr2Sql( oAmazonOrder.AmazonOrderId ) );
                        return -1;
                    }
                }
                // Still no product: logged with the SKU, order aborted.
                if ( lProductID == 0 )
                {
                    Tools.gWriteLog( oClientInfo, "Artikel konnte nicht zugeordnet werden: " + oItem.SellerSKU, "", "" );
                    return -1;
                }

                // Belegposition anlegen
                SalesOrderPos oPos = new SalesOrderPos();
                // Product position as in the normal builder.
                if ( !oPos.gbNew( oClientInfo, TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct ) )
                {
                    Tools.gWriteLog( oClientInfo, "Belegposition konnte nicht erzeugt werden", "", "" );
                    return -1;
                }

                // Artikel dem Beleg zuweisen
                if ( !SalesOrderPosMethods.gbSetProduct( oClientInfo, oSalesOrder, oPos, lProductID, true ) )
                {
                    // The SKU identifies the failing item.
                    Tools.gWriteLog( oClientInfo, "Artikel konnte nicht geladen werden: " + oItem.SellerSKU, "", "" );
                    return -1;
                }

                // Preis setzen
                if ( oItem.IsSetItemPrice() )
                {
                    // Parsed like the normal builder: decimal point only, comma-replacing
                    // fallback.
                    decimal cDirectValue = 0;

                    // Amazon gibt den Preis an als Komma getrennten zahlenstring im englischen Format z.B. 121.33
                    // wenn in system.decimal nicht geparsed werden kann wird fail-safe gearbeitet

                    if ( !decimal.TryParse( oItem.ItemPrice.Amount, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.GetCultureInfo( "en-us" ), out cDirectValue ) )
                        cDirectValue = DataTypeFunctions.gcCCur( StringFunctions.Replace( oItem.ItemPrice.Amount, ".", ",", true ) );

                    // ItemPrice is divided by the quantity; quantity 0 keeps the total as unit
                    // price.
                    if ( oItem.QuantityOrdered > 0 )
                        oPos.oMember.set_Prop( "Price", cDirectValue / oItem.QuantityOrdered );
                    else
                        oPos.oMember.set_Prop( "Price", cDirectValue );
                }
                else
                    SalesOrderPosMethods.gbRefreshProductPrice( oClientInfo, oSalesOrder, oPos );

                // Menge setzen
                oPos.oMember.set_Prop( "Quantity", oItem.QuantityOrdered );

                // Amazon Position ID setzen
                oPos.oMember.set_Prop( "AmazonPosID", oItem.OrderItemId  );

                // Variante zuweisen, je nachdem, ob Chargen oder Seriennummern aufgelöst werden
                Boolean bHasChargeDim = DataMethods.gbDBExists( oClientInfo, "d.DimensionID", "tdProductDimensions pd " +
                                                                                          "INNER JOIN tdDimensions d ON pd.DimensionID=d.DimensionID " +
                                                                                          "INNER JOIN tdDimensionTypes dt ON d.DimensionType=dt.DimensionTypeID",
                                                                                          "pd.ProductID=" + lProductID.ToString() + " AND dt.IsCharge<>0", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
                // Both checks join the product's dimensions with their dimension types; when a
                // product has both, the serial branch below wins because it is tested first.
                Boolean bHasSerialdim = DataMethods.gbDBExists( oClientInfo, "d.DimensionID", "tdProductDimensions pd " +
                                                                                          "INNER JOIN tdDimensions d ON pd.DimensionID=d.DimensionID " +
                                                                                          "INNER JOIN tdDimensionTypes dt ON d.DimensionType=dt.DimensionTypeID",
                                                                                          "pd.ProductID=" + lProductID.ToString() + " AND dt.IsSerialNumber<>0", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );

                // Serial resolution runs only when the property is on and the product has a
                // serial-number dimension.
                if ( bResolveChargeAndSerialForFBA && bHasSerialdim )
                {
                    // Aufzulösende Menge ermitteln
                    Recordset rsStockSerNo;
                    // -1 marks that no row has been read yet, since real variant IDs are compared
                    // against it.
                    int lLastVariantID = -1;
                    // Holds the variant currently collecting serial numbers; null between groups.
                    SalesOrderPosVar oPosVar = null;

                    // Filters by product and main variant; ISNULL maps stock without a product
                    // variant to 0, which matches lVariantID 0.
                    string sWhere = "";
                    // lVariantID is the stored or found variant, so serials of its sub-variants
                    // are eligible.
                    sWhere = "sm.ProductID=" + lProductID.ToString() + " AND ISNULL(pv.MainVariantID,0)=" + lVariantID.ToString();
                    // With a WarehouseID on the marketplace, only serials in that warehouse are
                    // considered.
                    if ( rsMarketplace["WarehouseID"].lValue != 0 )
                        sWhere = DataTools.gsClauseAnd( sWhere, "sw.WarehouseID=" + rsMarketplace["WarehouseID"].lValue.ToString() );

                    // Page 1 with page size equal to the position quantity returns at most that
                    // many serial rows, sorted by variant then IdentGroup; e.g. quantity 3 gives
                    // the first three. With fewer in stock, fewer are assigned and the position
                    // quantity is unchanged.
                    rsStockSerNo = DataMethods.grsGetDBRecordsetPage(
                                                        oClientInfo,
                                                        1, (Int32)oPos.oMember.get_lProp( "Quantity" ),
                                                        "sw.VariantID,ssn.IdentGroup",
                                                        "tdStockMain sm INNER JOIN tdStockWarehouses sw ON sm.StockMainID=sw.StockMainID" +
                                                        " INNER JOIN tdStockSerialNumbers ssn ON ssn.StockWarehouseID=sw.StockWarehouseID" +
                                                        " LEFT JOIN tdProductVariants pv ON sm.ProductID=pv.ProductID AND sw.VariantID=pv.VariantID",
                                                        sWhere,
                                                        "" /* Order*/, "sw.VariantID ASC,ssn.IdentGroup ASC",
                                                        dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
                    // Rows are sorted by variant, so each variant forms one consecutive group and
                    // one SalesOrderPosVar.
                    while ( !rsStockSerNo.EOF )
                    {
                        // The first row only records its variant; the group object is created
                        // further down.
                        if ( lLastVariantID == -1 )
                            lLastVariantID = rsStockSerNo["VariantID"].lValue;
                        else if ( lLastVariantID != rsStockSerNo["VariantID"].lValue )
                        {
                            // Variante zuweisen
                            oPos.Variants.Add( oPosVar );
                            // A new variant closes the previous group, which is added to the
                            // position before the new one starts.
                            lLastVariantID = rsStockSerNo["VariantID"].lValue;
                            // Reset so the next block creates a fresh group for the new variant.
                            oPosVar = null;
                        }

                        if ( oPosVar == null )
                        {
                            // The group carries the variant of the row that opened it.
                            oPosVar = new SalesOrderPosVar();
                            // VariantID is set once per group.
                            oPosVar.oMember.set_Prop( "VariantID", rsStockSerNo["VariantID"].lValue );
                        }

                        // Each row adds one serial number and one unit, e.g. rows
                        // (7,s1),(7,s2),(9,s3) give variant 7 with quantity 2 and variant 9 with
                        // quantity 1.
                        oPosVar.SerialNumbers.Add( rsStockSerNo["IdentGroup"].lValue );
                        // Quantity is rebuilt from zero by counting the rows of the group.
                        oPosVar.oMember.set_Prop( "Quantity", oPosVar.oMember.get_lProp( "Quantity" ) + 1 );

                        // Advances to the next serial row.
                        rsStockSerNo.MoveNext();
                    }

                    // The last group is never closed inside the loop, so it is added here; with no
                    // rows nothing is added.
                    if ( oPosVar != null )
                    {
                        // Variante zuweisen
                        oPos.Variants.Add( oPosVar );
                        // Clears the reference after the final add.
                        oPosVar = null;
                    }
                }
                else if ( bResolveChargeAndSerialForFBA && bHasChargeDim )
                {
                    // Aufzulösende Menge ermitteln
                    Recordset rsStock;
                    // Quantity still to be taken from charges, starting with the full position
                    // quantity.
                    decimal cQuantity = oPos.oMember.get_cProp( "Quantity" );
                    // Each stock row produces its own variant object.
                    SalesOrderPosVar oPosVar = null;

                    string sWhere = "";
                    // Same product and main-variant filter as the serial branch.
                    sWhere = "sm.ProductID=" + lProductID.ToString() + " AND ISNULL(pv.MainVariantID,0)=" + lVariantID.ToString();
                    // Warehouse restriction again comes from the marketplace row.
                    if ( rsMarketplace["WarehouseID"].lValue != 0 )
                        sWhere = DataTools.gsClauseAnd( sWhere, "sw.WarehouseID=" + rsMarketplace["WarehouseID"].lValue.ToString() );

                    // Stock rows are sorted by charge expiration date, then creation date, then
                    // charge ID, so the earliest-expiring stock is used first.
                    rsStock = DataMethods.grsGetDBRecordset(
                                                        oClientInfo,
                                                        "sw.VariantID,sw.WarehouseQuantity",
                                                        "tdStockMain sm INNER JOIN tdStockWarehouses sw ON sm.StockMainID=sw.StockMainID" +
                                                        " LEFT JOIN tdProductVariants pv ON sm.ProductID=pv.ProductID AND sw.VariantID=pv.VariantID" +
                                                        " LEFT JOIN tdDimensionCombinations dc ON sw.VariantID=dc.VariantID" +
                                                        " LEFT JOIN tdCharges c ON c.ProductID=sm.ProductID AND dc.DimensionValueID=c.ChargeID",
                                                        sWhere,
                                                        "" /* Order*/, "c.ExpirationDate ASC, c.CreationDate ASC, c.ChargeID ASC",
                                                        dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
                    // Stops when the quantity is fully assigned or stock rows run out; any
                    // remainder stays unassigned.
                    while ( !rsStock.EOF && cQuantity != 0 )
                    {
                        // The amount taken from the current row.
                        decimal cAssign;

                        // Takes the smaller of what is still needed and the row's stock, e.g. need
                        // 5 with rows of 3 and 4 gives 3 then 2.
                        if ( cQuantity <= rsStock["WarehouseQuantity"].cValue )
                            cAssign = cQuantity;
                        else
                            cAssign = rsStock["WarehouseQuantity"].cValue;

                        // Variante zuweisen
                        oPosVar = new SalesOrderPosVar();
                        // One variant entry per stock row used.
                        oPosVar.oMember.set_Prop( "VariantID", rsStock["VariantID"].lValue );
                        // Quantity of this variant entry is the assigned amount.
                        oPosVar.oMember.set_Prop( "Quantity", cAssign );
                        // Added immediately; the weight is not refreshed in this branch.
                        oPos.Variants.Add( oPosVar );

                        // Remaining need decreases until it reaches 0.
                        cQuantity -= cAssign;

                        // Next stock row in expiration order.
                        rsStock.MoveNext();
                    }
                }
                else if ( lVariantID > 0 )
                {
                    // Variante zuweisen
                    SalesOrderPosVar oPosVar = new SalesOrderPosVar();
                    // Without resolution, the stored or found variant gets the full ordered
                    // quantity.
                    oPosVar.oMember.set_Prop( "VariantID", lVariantID );
                    oPosVar.oMember.set_Prop( "Quantity", oItem.QuantityOrdered );
                    oPos.Variants.Add( oPosVar );
                    // Only this plain branch refreshes the position weight from its variants.
                    SalesOrderPosMethods.gbRefreshPosVariantsWeight( oClientInfo, oPos );
                }

                // Positionskosten ermitteln
                try
                {
                    // An exception from any helper skips the rest of the sums for this item.
                    cShipping += Tools.mcGetShipmentPrice( oItem );
                    cShippingDiscount += Tools.mcGetShipmentDiscount( oItem );
                    cPromotionDiscount += Tools.mcGetPromotionDiscount(oItem);
                }
                catch
                { }

                // Belegposition hinzufügen
                oSalesOrder.Positions.bAdd( oPos );
            }

            // Keine Positionen übermittelt
            if ( oSalesOrder.Positions.lCount() == 0 )
                return 0;

            // Versandkosten hinzufügen
            if ( cShipping > 0 )
                Tools.gbAddShipmentCosts( oClientInfo, oSalesOrder, cShipping );

            // Versandrabatt hinzufügen
            if ( cShippingDiscount > 0 )
                Tools.gbAddShipmentDiscount( oClientInfo, oSalesOrder, cShippingDiscount, mlMarketplaceID );

            // Promotion-Rabatt hinzufügen
            if ( cPromotionDiscount > 0 )
                Tools.gbAddPromotionDiscount( oClientInfo, oSalesOrder, cPromotionDiscount, mlMarketplaceID );

            // Positionen nummerieren
            SalesOrderMethods.gbRenumberPos( oClientInfo, oSalesOrder );

            // Variablen vorbereiten
            Int32 lSalesOrderID = 0;
            // Same save sequence as the normal builder.
            bool bErrMsg = false;
            // Handlers of SaveSalesOrder can replace the order object.
            oEvt = new DynamicObject();
            oEvt.set_Prop( "AmazonOrderID", oAmazonOrder.AmazonOrderId );
            oEvt.set_Prop( "SalesOrder", oSalesOrder );
            oEvt.set_Prop( "AmazonOrder", oAmazonOrder );
            oEvt.set_Prop( "AmazonOrderItems", lsItems );
            SysEvents.gbRaiseBeforeEventObject( oClientInfo, "SalesAmazon", "SaveSalesOrder", "", oEvt );
            // The possibly replaced order is the one that gets saved.
            oSalesOrder = (SalesOrder)oEvt.get_oProp( "SalesOrder", null );

            // Mit Stockvariants speichern
            try
            {
                // First try saves with stock variants; exceptions are swallowed.
                lSalesOrderID = SalesOrderMethodsT.glSaveSalesOrder( oClientInfo, oSalesOrder, true );
            }
            catch
            { }

            // Wenn ein Fehler auftritt
            if ( lSalesOrderID == 0 )
            {
                // Speichevorgang ohne StockVariants versuchen
                lSalesOrderID = SalesOrderMethodsT.glSaveSalesOrder( oClientInfo, oSalesOrder, false );
                // Marks the fallback save without stock variants.
                bErrMsg = true;
            }

            // Wenn auch hier ein Fehler auftritt
            if ( lSalesOrderID == 0 )
            {
                // Both saves failed; -1 stops this order.
                Tools.gWriteLog( oClientInfo, "Beleg konnte nicht erzeugt werden", "AmazonOrders", oAmazonOrder.AmazonOrderId );
                return -1;
            }

            // Evtl. Custom BO
            oEvt.set_Prop( "AmazonOrderID", oAmazonOrder.AmazonOrderId );
            // The after-event reuses the SaveSalesOrder object with the four properties set again.
            oEvt.set_Prop( "SalesOrder", oSalesOrder );
            oEvt.set_Prop( "AmazonOrder", oAmazonOrder );
            oEvt.set_Prop( "AmazonOrderItems", lsItems );
            // bErrMsg is passed as text to the after-event.
            SysEvents.gbRaiseAfterEventObject( oClientInfo, "SalesAmazon", "CreateSalesOrder", DataTypeFunctions.gsCStr( bErrMsg ), oEvt );

            // Entsprechende Task an User übergeben wenn Belegobjekt nicht störungsfrei gespeichert werden konnte
            if ( bErrMsg )
            {
                // Marketplace notification user first, global property as fallback.
                string sNotifyUser = DataMethods.gsGetDBValue( oClientInfo, "NotificationUser", "tdAmazonMarketPlaces",
                                                               "MarketplaceID=" + mlMarketplaceID.ToString(),
                                                               "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
                // Wenn es am Marketplace keinen Notification-User gibt wird globale Einstellung geholt
                if ( string.IsNullOrEmpty ( sNotifyUser ) )
                    sNotifyUser = Tools.gsGetAmazonProperty( oClientInfo, "NotificationUser", "" );

                // Nutzerproperty des Datenimports
                if ( !string.IsNullOrEmpty( sNotifyUser ) )
                {
                    // Aufgabe an User übergeben
                    string sUserLang = DataMethods.gsGetDBValue(    oClientInfo,
                                                                    "UserLanguage",
                                                                    "tsUsers",
                                                                    "UserInitials=" + DataTools.gsStr2Sql( oClientInfo.oClientProperties.sCurrentUser ),
                                                                    "D",
                                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem );
                    // Task text in the current user's language, linked to the new sales order.
                    Tasks.glCreateEntityTask( oClientInfo,
                                              Sys.Main.Dictionary.gsTranslate( oClientInfo, "Amazonbestellung konnte nicht verarbeitet werden", sUserLang ),
                                              sNotifyUser,
                                              "SalesOrders",
                                              lSalesOrderID,
                                              "" );
                }
            }

            // Protokolleinträge
            try
            {
                // Besides the sales order ID, IsFBAOrder is set to -1 so FBA orders can be
                // recognised in the tracking table; errors here are swallowed.
                DataMethods2.glDBUpdate( oClientInfo, "tdAmazonOrders", "IsFBAOrder=-1,SalesOrderID=" + lSalesOrderID.ToString(), "AmazonOrderID=" + DataTools.gsStr2Sql( oAmazonOrder.AmazonOrderId ) );
                foreach ( SalesOrderPos oMyPos in oSalesOrder.Positions )
                {
                    // Only positions with a positive OrderPosID are linked through their
                    // AmazonPosID.
                    if ( oMyPos.oMember.get_lProp( "OrderPosID" ) > 0 )
                        DataMethods2.glDBUpdate( oClientInfo, "tdAmazonOrderPos", "SalesOrderPosID=" + oMyPos.oMember.get_lProp( "OrderPosID" ).ToString() +
                                                                                 ",SalesMainPosID=" + oMyPos.oMember.get_lProp( "MainPosID" ).ToString(),
                                                 "AmazonOrderItemCode=" + DataTools.gsStr2Sql( oMyPos.oMember.get_sProp( "AmazonPosID", "" ) ) );
                }
            }
            catch
            { }

            // Positive sales order ID on success.
            return lSalesOrderID;
        }

        /// <summary>
        /// Erstellt "Amazon Beleg" Eintrag in Datenbank
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oAmazonOrder"></param>
        /// <param name="lMarketplaceID"></param>
        /// <returns>false bei fehler</returns>
        private bool mbCreateAmazonImportOrder( ClientInfo oClientInfo, Order oAmazonOrder, int lMarketplaceID )
        {
            // Beleg in Tabelle anlegen wenn nicht existent
            if ( DataMethods.gbDBExists( oClientInfo,
                                            "*",
                                            "tdAmazonOrders",
                                            "AmazonOrderID=" + DataTools.gsStr2Sql( oAmazonOrder.AmazonOrderId ), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient ) )
                return true;

            // The tracking row starts unsuccessful (IsSuccessfull 0) with the Amazon status and
            // the import time; it is written only when no row exists for the order ID, otherwise
            // the method returns true at once.
            DynamicObject oDynAmazonOrder = new DynamicObject();
            // The Amazon order ID is the key used by all later updates.
            oDynAmazonOrder.set_Prop( "AmazonOrderID",oAmazonOrder.AmazonOrderId );
            oDynAmazonOrder.set_Prop( "MarketplaceID", lMarketplaceID );
            // OrderStatus is taken from the SDK order; test orders do not set it.
            oDynAmazonOrder.set_Prop( "OrderState", oAmazonOrder.OrderStatus);
            oDynAmazonOrder.set_Prop( "IsSuccessfull", 0 );
            // Creation time is the moment of import.
            oDynAmazonOrder.set_Prop( "CreationDate", DateTime.Now );

            //eintrag in Datenbank anlegen
            string sInsertCols = "";
            // Both strings are filled by reference by the insert builder.
            string sInsertVals = "";
            // "1=2" matches no row, so the recordset only provides the table's columns for
            // gbBuildInsertExpression.
            Recordset rsAmazonOrders = DataMethods.grsGetDBRecordset(
                                                                oClientInfo,
                                                                "*",
                                                                "tdAmazonOrders",
                                                                "1=2",
                                                                "", "",
                                                                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );

            // Building Insert
            DynamicObjectTools.gbBuildInsertExpression( oClientInfo,
                                                        oDynAmazonOrder,
                                                        rsAmazonOrders,
                                                        "",
                                                        ref sInsertCols,
                                                        ref sInsertVals );

            // Execute
            if ( string.IsNullOrEmpty( sInsertCols ) || string.IsNullOrEmpty( sInsertVals ) )
            {
                // An empty column or value list means nothing could be mapped; logged and false,
                // which stops the order in mImportAmazonOrder.
                Tools.gWriteLog( oClientInfo, "Amazon-Beleg-Eintrag konnte nicht ermittelt werden", "", "" );
                // No row is written in this case.
                return false;
            }
            // Insert errors are swallowed without a log entry.
            try
            {
                // Columns and values come straight from the builder.
                DataMethods2.glDBExecute( oClientInfo, "INSERT INTO tdAmazonOrders(" + sInsertCols + ")VALUES(" + sInsertVals + ")" );
                // true lets mImportAmazonOrder go on to the position rows.
                return true;
            }
            catch
            {
                // A failed insert stops this order silently.
                return false;
            }
        }

        /// <summary>
        /// Erstellt neuen "Positions"-Eintrag für einen "Amazon Beleg" in der Datenbank wenn bereits ein Eintag vorhanden ist kommt diese Methode erst gar nicht zum tragen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sAmazonOrderID"></param>
        /// <param name="lsItems"></param>
        /// <returns>false im Fehlerfall</returns>
        private bool mbCreateAmazonOrderPosition( ClientInfo oClientInfo, String sAmazonOrderID, List<OrderItem> lsItems )
        {
            // Recordset holen
            Recordset rsAmazonOrderPos = DataMethods.grsGetDBRecordset( oClientInfo,
                                                            "*",
                                                            "tdAmazonOrderPos",
                                                            "1=2",
                                                            "", "",
                                                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );

            // Ablauf in einer Transaction
            bool bResult = true;
            // All new item rows of the order are inserted inside one transaction; items already
            // present in tdAmazonOrderPos are skipped, so a repeated import inserts only new
            // items.
            try
            {
                // Started before the loop, so rollback covers every insert of this order.
                oClientInfo.oDataConn.gbBeginTrans( oClientInfo );

                // Artikelitems
                foreach ( OrderItem oAmazonOrderItem in lsItems )
                {
                    // Prüfen ob Null-Wert und ob Existent
                    if ( DataMethods.gbDBExists( oClientInfo, "*", "tdAmazonOrderPos", "AmazonOrderItemCode=" + DataTools.gsStr2Sql( oAmazonOrderItem.OrderItemId ), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient ) )
                        continue;

                    // Insert Werte setzen
                    DynamicObject oDynAmazonOrderPos = new DynamicObject();
                    // The item code is the key later used to find the product assignment and to
                    // link sales order positions.
                    oDynAmazonOrderPos.set_Prop( "AmazonOrderItemCode", oAmazonOrderItem.OrderItemId );
                    // Ties the item row to its Amazon order.
                    oDynAmazonOrderPos.set_Prop( "AmazonOrderID", sAmazonOrderID );
                    oDynAmazonOrderPos.set_Prop( "AmazonStandardItemNumber", oAmazonOrderItem.ASIN );
                    oDynAmazonOrderPos.set_Prop( "SKU", oAmazonOrderItem.SellerSKU );
                    // Title is cut to its first 250 characters before the insert.
                    oDynAmazonOrderPos.set_Prop( "Title", StringFunctions.Left( oAmazonOrderItem.Title, 250 ) );

                    // Build Values
                    string sInsertCols = "";
                    // Built again for each item against the schema of the empty recordset.
                    string sInsertVals = "";
                    // Columns without a matching property are not part of the insert.
                    DynamicObjectTools.gbBuildInsertExpression( oClientInfo,
                                                                oDynAmazonOrderPos,
                                                                rsAmazonOrderPos,
                                                                "",
                                                                ref sInsertCols,
                                                                ref sInsertVals );

                    // Execute
                    if ( !string.IsNullOrEmpty( sInsertCols ) && !string.IsNullOrEmpty( sInsertVals ) )
                        DataMethods2.glDBExecute( oClientInfo, "INSERT INTO tdAmazonOrderPos(" + sInsertCols + ")" +
                                                                                    "VALUES(" + sInsertVals + ")" );
                    else
                        bResult = false;

                }

                // Bei Erfolg Commiten
                if ( bResult )
                    oClientInfo.oDataConn.gbCommitTrans( oClientInfo );
                else
                {
                    // A single item whose insert could not be built rolls back all items of the
                    // order, even though the loop kept going.
                    oClientInfo.oDataConn.gbRollbackTrans( oClientInfo );
                    // Logged against the Amazon order ID.
                    Tools.gWriteLog( oClientInfo, "Amazon Beleg konnte nicht vollständig importiert werden.", "AmazonOrders", sAmazonOrderID );
                }
            }
            catch ( Exception e )
            {
                // Any exception also rolls back every insert of this order.
                oClientInfo.oDataConn.gbRollbackTrans( oClientInfo );
                // Makes the caller stop this order.
                bResult = false;
                // The exception text is part of the log entry.
                Tools.gWriteLog( oClientInfo, "Beim Importieren von Amazon Beleg ist ein Fehler aufgetreten: " + e.Message, "AmazonOrders", sAmazonOrderID );
            }

            // false stops mImportAmazonOrder before customer lookup and order creation.
            return bResult;
        }
        #endregion

        /// <summary>
        /// Default false; only gbInit sets it to true, when the MockSession property is nonzero.
        /// </summary>
        private Boolean mbIsTestMode = false;
    }
}
