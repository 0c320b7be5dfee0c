/*
 * Pulls the orders of one marketplace from the Amazon MWS Orders API and turns each one into a
 * sales order of the host system. gbInit must run first, because it fills the shared fields that
 * every later call reads: marketplace, seller ID, auth token, marketplace list and the service
 * client or mock. gbImportAndUpdateSalesOrders then fetches one page of orders per run, carrying a
 * stored next token from one run to the next, and hands each order not yet linked to a sales order
 * to mImportAmazonOrder. That method records the order and its items in staging tables, resolves
 * the customer and builds either a merchant-fulfilled sales order or an FBA sales order. Web
 * service calls are checked against throttle limits, and most of them are written to a protocol
 * table and followed by a two-second pause.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using MarketplaceWebServiceOrders;
using MarketplaceWebServiceOrders.Mock;
using MarketplaceWebServiceOrders.Model;

using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Sales.Orders;

namespace dorrador.TalsaLor.Sales.Amazon {

    /// <summary>
    /// An instance serves exactly one marketplace. mlMarketplaceID, the seller ID, the token and
    /// the service client are set once in gbInit and then read by every fetch and import method, so
    /// importing a second marketplace needs another instance or another gbInit call.
    /// </summary>
    public class SalesOrderImport {
        /// <summary>
        /// Web service type names passed to Tools.gbNextCallPossible, Tools.gdtGetLastCallTime, the
        /// log file path helpers and the protocol table, so throttling and call history are tracked
        /// separately for each call type and marketplace.
        /// </summary>
        private const string WEBSERVICE_LISTORDERS = "ListOrders";
        private const string WEBSERVICE_LISTORDERSBYNEXTTOKEN = "ListOrdersByNextToken";
        private const string WEBSERVICE_LISTORDERITEMS = "ListOrderItems";
        private const string WEBSERVICE_LISTORDERITEMSBYNEXTTOKEN = "ListOrderItemsByNextToken";

        /// <summary>
        /// Prefixes of Amazon property keys that hold a pending next token; the marketplace ID is
        /// appended after "MPID_". For example, marketplace 3 keeps its order-list token under
        /// Temp_ListOrdersNextTokenMPID_3. In this class only the ListOrders key is read and
        /// written.
        /// </summary>
        private const string LISTORDERS_NEXTTOKEN = "Temp_ListOrdersNextToken";
        private const string LISTORDERITEMS_NEXTTOKEN = "Temp_ListOrderItemsNextToken";


        /// <summary>
        /// Key used in throttle checks, protocol rows, token property names and every lookup in
        /// tdAmazonMarketplaces made after gbInit.
        /// </summary>
        private int mlMarketplaceID;
        /// <summary>
        /// True for a run started by a user. It lets gbIsNextImportPossible pass without a throttle
        /// check and is written as IsManuallyCalled into each protocol row.
        /// </summary>
        private bool mbIsManually;

        /// <summary>
        /// Holds either the mock client or a real Orders client, chosen in gbInit. Every fetch
        /// method calls through this reference, so it must be set before any import.
        /// </summary>
        private MarketplaceWebServiceOrders.MarketplaceWebServiceOrders moService;
        private MarketplaceWebServiceOrders.MarketplaceWebServiceOrdersConfig moConfig;
        /// <summary>
        /// List with one entry, the marketplace row's AmazonMarketplaceID column. It is sent as the
        /// MarketplaceId filter of ListOrders.
        /// </summary>
        private List<string> moMarketplaceIDList;

        /// <summary>
        /// Sent as seller ID with every request. The token below is attached only when
        /// Tools.gbUseMWSToken returns true.
        /// </summary>
        private string msMerchantID;
        private string msAuthToken;

        private int mlMaxRecordCount;

        /// <summary>
        /// Set by a nonzero MockSession property. In test mode the mock client is used, and when
        /// TestModeFilePathOrders is set, orders and items come from XML files instead of the
        /// service.
        /// </summary>
        private bool mbIsTestMode = false;
        /// <summary>
        /// Prepares the instance and returns false when any step fails. The URL, user-agent and
        /// client steps add a translated message to oClientInfo.oErrors; a failed marketplace
        /// validation only returns false. Callers should not start an import after a false result,
        /// since the fields read by the fetch methods may then be unset.
        /// </summary>
        public bool gbInit(ClientInfo oClientInfo, int lMarketplaceID, bool bIsManually) {
            mlMarketplaceID = lMarketplaceID;
            mbIsManually = bIsManually;

            // MockSession is read before validation, so mbIsTestMode is already set even when
            // gbInit returns false later.
            if (Tools.glGetAmazonProperty(oClientInfo, "MockSession") != 0)
                mbIsTestMode = true;

            if (!Tools.gbValidateMarketplace(oClientInfo, lMarketplaceID))
                return false;

            // Reads the marketplace row once. Its AmazonMarketplaceID column becomes the only
            // entry of moMarketplaceIDList below.
            dorrador.Sys.Data.Recordset rsMarketplace = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonMarketplaces", "MarketplaceID=" + lMarketplaceID.ToString());

            // The endpoint is a fixed value in code and is not taken from the marketplace row. The
            // same config object is later handed to the real client, so the endpoint and the user
            // agent set below apply to it.
            moConfig = new MarketplaceWebServiceOrders.MarketplaceWebServiceOrdersConfig();
            moConfig.WithServiceURL("https://mws-eu.amazonservices.com/Orders/2013-09-01");
            if (!moConfig.IsSetServiceURL()){ 
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Amazon MWS Url am Marktplatz nicht hinterlegt"));
                return false;
            }

            mlMaxRecordCount = Tools.glGetAmazonProperty(oClientInfo, "MaxProductRecordsPerFeed");

            // Seller ID and token are stored per marketplace and reused unchanged by every request
            // built in this class.
            msMerchantID = Tools.gsGetSellerID(oClientInfo, lMarketplaceID); 
            msAuthToken = Tools.gsGetMWSToken(oClientInfo,lMarketplaceID);
            moMarketplaceIDList = new List<string>();
            moMarketplaceIDList.Add(rsMarketplace["AmazonMarketplaceID"].sValue);

            try {
                // The application name and version properties form the user agent. Any exception
                // while building it stops initialisation and adds the message together with the
                // exception text to oErrors.
                moConfig.SetUserAgent(Tools.gsGetAmazonProperty(oClientInfo, "ApplicationName"),
                            Tools.gsGetAmazonProperty(oClientInfo, "ApplicationVersion"));
            } catch(Exception ex) {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Amazon MWS UserAgentHeader konnte nicht erzeugt werden") + ": " + ex.Message);
                return false;
            }

            try {
                // Picks the client in this order: the mock in test mode; else a token-based client
                // from Service.goCreateAmazonWebServiceOrders when MWS tokens are enabled; else a
                // client signed with the marketplace's access key and secret key. An exception
                // from either real constructor is turned into an oErrors entry and a false result.
                if (mbIsTestMode)
                    moService = new MarketplaceWebServiceOrdersMock();
                else {
                    if (Tools.gbUseMWSToken(oClientInfo)) {
                        moService = Service.goCreateAmazonWebServiceOrders(oClientInfo,
                            Tools.gsGetAmazonProperty(oClientInfo, "ApplicationName"),
                            Tools.gsGetAmazonProperty(oClientInfo, "ApplicationVersion"), moConfig);
                    } else {
                        moService = new MarketplaceWebServiceOrdersClient(
                            Tools.gsGetAccessKey(oClientInfo, lMarketplaceID),
                            Tools.gsGetSecretKey(oClientInfo, lMarketplaceID),
                            Tools.gsGetAmazonProperty(oClientInfo, "ApplicationName"),
                            Tools.gsGetAmazonProperty(oClientInfo, "ApplicationVersion"),
                            moConfig
                        );
                    }
                }
            } catch(Exception ex) {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Amazon MWS WebServiceOrderClient konnte nicht erzeugt werden") + ": " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reports whether the throttle allows another order-list fetch. Manual runs pass at once.
        /// Otherwise both ListOrders and ListOrdersByNextToken must be free, because
        /// mlsGetOrderList only decides which of the two to call after reading the stored token,
        /// which happens after this check.
        /// </summary>
        public bool gbIsNextImportPossible(ClientInfo oClientInfo) {
            if (mbIsManually)
                return true;

            if (!Tools.gbNextCallPossible(oClientInfo, WEBSERVICE_LISTORDERS, "", mlMarketplaceID))
                return false;
            if (!Tools.gbNextCallPossible(oClientInfo, WEBSERVICE_LISTORDERSBYNEXTTOKEN, "", mlMarketplaceID))
                return false;

            return true;
        }

        /// <summary>
        /// Runs one import cycle: throttle check, one page of orders, then an import attempt and a
        /// timestamp for each order. It returns false only when the throttle blocks the run.
        /// Failures of single orders inside mImportAmazonOrder do not change the result, while
        /// exceptions from the service calls in mlsGetOrderList leave this method.
        /// </summary>
        public bool gbImportAndUpdateSalesOrders(ClientInfo oClientInfo) { 

            bool bValidTimer = gbIsNextImportPossible(oClientInfo);

            if (!bValidTimer) {
                Tools.gWriteLog(oClientInfo, "Belegabruf bei Amazon kann noch nicht gestartet werden. Kontingent noch nicht frei.", "", "");
                return false; }

            // Gets at most one page: either a fresh ListOrders window or the page named by the
            // token the previous run saved. Further pages are left for later runs.
            OrderList oOrders = mlsGetOrderList(oClientInfo);


            if (oOrders != null) {
                foreach (Order oOrder in oOrders.Order) {
                    // Orders whose staging row already carries a nonzero SalesOrderID are skipped.
                    // An order that failed before, or that produced no sales order, is therefore
                    // tried again each time it shows up in a later page.
                    if (!DataMethods.gbDBExists(oClientInfo, "*", "tdAmazonOrders", "AmazonOrderID=" + DataTools.gsStr2Sql(oOrder.AmazonOrderId)  + " AND ISNULL(SalesOrderID,0)<>0"))
                        mImportAmazonOrder(oClientInfo, oOrder);

                    // Stamps LastAmazonChange on every listed order, whether it was imported or
                    // not. When no tdAmazonOrders row exists yet, for example for an FBA order
                    // that is still unshipped, the update matches no row.
                    dorrador.Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrders", "LastAmazonChange=" + dorrador.Sys.Data.DataTools.gsDateTime2Sql(System.DateTime.Now), "AmazonOrderID=" + dorrador.Sys.Data.DataTools.gsStr2Sql(oOrder.AmazonOrderId));
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the orders of one page and stores the next token under the marketplace-specific
        /// property key, so paging spans several import runs. An empty token starts a new time
        /// window with ListOrders; a stored token continues with ListOrdersByNextToken, which sends
        /// no time or status filter. In test mode with a file path, the XML file is returned
        /// instead, and the token is neither used nor changed.
        /// </summary>
        private OrderList mlsGetOrderList(ClientInfo oClientInfo) {
            string sNextToken;
            ListOrdersRequest request;
            ListOrdersByNextTokenRequest nextTokenRequest;
            ListOrdersResponse response;
            ListOrdersByNextTokenResponse nextTokenResponse;
            ListOrdersResult oResult;
            ListOrdersByNextTokenResult oNextTokenResult;
            OrderList oOrders = null;

            bool bLogging;
            DateTime dtCallStart = new DateTime();
            DateTime dtCallEnd = new DateTime();
            string sLogFileName = "";


            // An empty default means no page is pending, which selects the ListOrders branch
            // below.
            sNextToken = Tools.gsGetAmazonProperty(oClientInfo, LISTORDERS_NEXTTOKEN + "MPID_" + mlMarketplaceID.ToString(), "");
            // When the Logging property is nonzero, each request and response is saved as an XML
            // file, and the last file path is written into the protocol row.
            bLogging = Tools.glGetAmazonProperty(oClientInfo, "Logging", 0) != 0;

            // Created before any branch so that callers get an empty list rather than null when
            // the test file cannot be loaded.
            oOrders = new OrderList();


            // Prüfen ob Testmode eingeschalten ist, wenn ja Datei lesen
            // ListOrders.xml
            if (mbIsTestMode) {
                // Without TestModeFilePathOrders, test mode falls through to the normal request
                // code, which then calls the mock client.
                string testModeFilePathOrders = Tools.gsGetAmazonProperty(oClientInfo, "TestModeFilePathOrders");
                if (!string.IsNullOrEmpty(testModeFilePathOrders)) {
                    dorrador.Sys.Xml.XmlDocument oXmlDoc = new dorrador.Sys.Xml.XmlDocument();
                    // A file that fails to load yields an empty order list for this run.
                    if (!oXmlDoc.load(testModeFilePathOrders + "\\ListOrders.xml"))
                        return oOrders;
                            
                    // Each child of the first Orders element becomes one Order. Elements such as
                    // AmazonOrderId, FulfillmentChannel, PurchaseDate, OrderTotal and City are
                    // read without a null check and must exist in the file; only ShippingAddress
                    // Name and AddressLine1 to AddressLine3 are optional.
                    foreach (XmlNode oXmlNode in oXmlDoc.documentElement.selectSingleNode("//*/Orders").childNodes()) { 
                        Order oOrder = new Order();
                        oOrder.AmazonOrderId = oXmlNode.selectSingleNode("AmazonOrderId").text;
                        oOrder.BuyerEmail = oXmlNode.selectSingleNode("BuyerEmail").text;
                        oOrder.BuyerName = oXmlNode.selectSingleNode("BuyerName").text;

                        // Any channel other than afn, in any letter case, is mapped to MFN. The
                        // reader sets no OrderStatus, so AFN orders from the file stop at the
                        // shipped check in mImportAmazonOrder.
                        if (oXmlNode.selectSingleNode("FulfillmentChannel").text.ToLower() == "afn")
                            oOrder.FulfillmentChannel = "AFN";
                        else
                            oOrder.FulfillmentChannel = "MFN";

                        oClientInfo.LogSysEvent("Order " + oOrder.AmazonOrderId + " Channel "+ oOrder.FulfillmentChannel.ToString() + " "+ oXmlNode.selectSingleNode("FulfillmentChannel").text);
                        
                        // Convert.ToDateTime and Convert.ToDecimal use the current culture, so the
                        // dates and counts in the file must be written in the machine's format.
                        oOrder.LastUpdateDate = Convert.ToDateTime(oXmlNode.selectSingleNode("LastUpdateDate").text);
                        oOrder.ShipmentServiceLevelCategory = oXmlNode.selectSingleNode("ShipmentServiceLevelCategory").text;
                        oOrder.ShipServiceLevel = oXmlNode.selectSingleNode("ShipServiceLevel").text;
                        oOrder.NumberOfItemsShipped = Convert.ToDecimal(oXmlNode.selectSingleNode("NumberOfItemsShipped").text);
                        oOrder.NumberOfItemsUnshipped = Convert.ToDecimal(oXmlNode.selectSingleNode("NumberOfItemsUnshipped").text);
                        oOrder.MarketplaceId = oXmlNode.selectSingleNode("MarketplaceId").text;
                        // cod and cvs become upper-case codes; any other text, including an empty
                        // element, becomes Other.
                        switch (oXmlNode.selectSingleNode("PaymentMethod").text.ToLower()) {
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
                        oOrder.PurchaseDate = Convert.ToDateTime(oXmlNode.selectSingleNode("PurchaseDate").text);

                        oOrder.OrderTotal = new Money();
                        // The amount stays text, as in the real API; it is parsed only when a
                        // sales order position price is set.
                        oOrder.OrderTotal.Amount = oXmlNode.selectSingleNode("OrderTotal/Amount").text;
                        oOrder.OrderTotal.CurrencyCode = oXmlNode.selectSingleNode("OrderTotal/CurrencyCode").text;

                        oOrder.ShippingAddress = new Address();
                        if (oXmlNode.selectSingleNode("ShippingAddress/Name") != null)
                            oOrder.ShippingAddress.Name = oXmlNode.selectSingleNode("ShippingAddress/Name").text;
                        if (oXmlNode.selectSingleNode("ShippingAddress/AddressLine1")!= null)
                            oOrder.ShippingAddress.AddressLine1 = oXmlNode.selectSingleNode("ShippingAddress/AddressLine1").text;
                        if (oXmlNode.selectSingleNode("ShippingAddress/AddressLine2")!= null)
                            oOrder.ShippingAddress.AddressLine2 = oXmlNode.selectSingleNode("ShippingAddress/AddressLine2").text;
                        if (oXmlNode.selectSingleNode("ShippingAddress/AddressLine3")!= null)
                            oOrder.ShippingAddress.AddressLine3 = oXmlNode.selectSingleNode("ShippingAddress/AddressLine3").text;
                        oOrder.ShippingAddress.City = oXmlNode.selectSingleNode("ShippingAddress/City").text;
                        oOrder.ShippingAddress.CountryCode = oXmlNode.selectSingleNode("ShippingAddress/CountryCode").text;
                        oOrder.ShippingAddress.PostalCode = oXmlNode.selectSingleNode("ShippingAddress/PostalCode").text;

                        oOrders.Order.Add(oOrder);
                    }
                    return oOrders;
                }
            }
            // Ende Testmode



            if (string.IsNullOrEmpty(sNextToken)) { //ListOrders
                // The time Tools reports for the last ListOrders call of this marketplace sets the
                // start of the next window.
                dtCallEnd = Tools.gdtGetLastCallTime(oClientInfo, WEBSERVICE_LISTORDERS, "", mlMarketplaceID);

                request = new ListOrdersRequest();
                // Only the one marketplace read in gbInit is queried.
                request.MarketplaceId = moMarketplaceIDList;
                request.WithSellerId(msMerchantID);
                if (Tools.gbUseMWSToken(oClientInfo)) {
                    request.WithMWSAuthToken(msAuthToken);
                }

                // Example: a last call at 10:00 local time gives LastUpdatedAfter 09:50, converted
                // to UTC. This overlaps the previous window by ten minutes. With no recorded call
                // the window starts ten days back.
                if (dtCallEnd != DataTypeFunctions.dtNull)
                    request.WithLastUpdatedAfter(dtCallEnd.AddMinutes(-10).ToUniversalTime()); //time safety minus 10min => UTC
                else
                    request.WithLastUpdatedAfter(DateTime.Now.AddDays(-10).ToUniversalTime()); //last 10 days => UTC

                // The upper bound lies three minutes before now. Together with the overlap,
                // consecutive runs can list the same order twice; the SalesOrderID check in
                // gbImportAndUpdateSalesOrders keeps a second sales order from being made.
                request.WithLastUpdatedBefore(DateTime.Now.AddMinutes(-3).ToUniversalTime()); //time safety minus 3min => no current time

                // Only these four statuses are requested; orders in any other state never reach
                // the import.
                string[] OrderStatus = { "Unshipped", "PartiallyShipped", "Pending", "Shipped" };
                // The list is emptied before the status array is added through WithOrderStatus.
                request.OrderStatus = new System.Collections.Generic.List<string>();
                request.WithOrderStatus(OrderStatus);
                // The start time is taken after the request is built, so the protocol measures
                // only logging and the call itself.
                dtCallStart = DateTime.Now;
                if (bLogging) {
                    dorrador.Sys.Xml.XmlDocument oLogDoc = new dorrador.Sys.Xml.XmlDocument();
                    sLogFileName = Tools.gsGetNewRequestFilePath(oClientInfo, WEBSERVICE_LISTORDERS, "Request", mlMarketplaceID);
                    oLogDoc.loadXML(request.ToXML());
                    oLogDoc.save(sLogFileName, true);
                }
                // An exception from the service leaves this method before the token is stored, so
                // the stored value stays as it was.
                response = moService.ListOrders(request);

                // When no result is set, the token is cleared and the next run starts a new time
                // window instead of paging.
                if (response.IsSetListOrdersResult()) {
                    oResult = response.ListOrdersResult;
                    oOrders.Order = oResult.Orders;
                    if (oResult.IsSetNextToken())
                         sNextToken = oResult.NextToken;
                    else 
                         sNextToken = "";
                }
                else 
                     sNextToken = "";
                
                // The end time is taken before response logging, so file writing is not counted in
                // the call duration.
                dtCallEnd = DateTime.Now;
                if (bLogging) {
                    dorrador.Sys.Xml.XmlDocument oLogDoc = new dorrador.Sys.Xml.XmlDocument();
                    sLogFileName = Tools.gsGetNewResponseFilePath(oClientInfo, WEBSERVICE_LISTORDERS, "Response", mlMarketplaceID);
                    oLogDoc.loadXML(response.ToXML());
                    oLogDoc.save(sLogFileName, true);
                }

                // The protocol row uses Amazon's RequestId. sLogFileName holds the response file
                // path when logging is on and stays empty otherwise.
                mbCreateMWSProtocol(oClientInfo, response.ResponseMetadata.RequestId, dtCallStart, dtCallEnd, WEBSERVICE_LISTORDERS, sLogFileName, mlMarketplaceID);
                // A fixed two-second pause follows each order-list call.
                System.Threading.Thread.Sleep(2000);
            } else { //ListOrdersByNextToken
                // The continuation request carries only the seller ID, the optional token and the
                // next token; the window and status filters come from the token itself.
                nextTokenRequest = new ListOrdersByNextTokenRequest();
                nextTokenRequest.WithSellerId(msMerchantID);
                if (Tools.gbUseMWSToken(oClientInfo)) {
                    nextTokenRequest.WithMWSAuthToken(msAuthToken);
                }

                nextTokenRequest.WithNextToken(sNextToken);
                dtCallStart = DateTime.Now;

                if (bLogging) {
                    dorrador.Sys.Xml.XmlDocument oLogDoc = new dorrador.Sys.Xml.XmlDocument();
                    sLogFileName = Tools.gsGetNewRequestFilePath(oClientInfo, WEBSERVICE_LISTORDERSBYNEXTTOKEN, "Request_NextToken", mlMarketplaceID);
                    oLogDoc.loadXML(nextTokenRequest.ToXML());
                    oLogDoc.save(sLogFileName, true);
                }

                // Same result handling as ListOrders: the page's orders replace the empty list,
                // and the token is taken over or cleared.
                nextTokenResponse = moService.ListOrdersByNextToken(nextTokenRequest);
                if (nextTokenResponse.IsSetListOrdersByNextTokenResult()) {
                    oNextTokenResult = nextTokenResponse.ListOrdersByNextTokenResult;
                    oOrders.Order = oNextTokenResult.Orders;
                    if (oNextTokenResult.IsSetNextToken())
                         sNextToken = oNextTokenResult.NextToken;
                    else
                         sNextToken = "";
                }
                else 
                    sNextToken = "";

                dtCallEnd = DateTime.Now;

                if (bLogging) {
                    dorrador.Sys.Xml.XmlDocument oLogDoc = new dorrador.Sys.Xml.XmlDocument();
                    sLogFileName = Tools.gsGetNewResponseFilePath(oClientInfo, WEBSERVICE_LISTORDERSBYNEXTTOKEN, "Response_NextToken", mlMarketplaceID);
                    oLogDoc.loadXML(nextTokenResponse.ToXML());
                    oLogDoc.save(sLogFileName, true);
                }

                mbCreateMWSProtocol(oClientInfo, nextTokenResponse.ResponseMetadata.RequestId, dtCallStart, dtCallEnd, WEBSERVICE_LISTORDERSBYNEXTTOKEN, sLogFileName, mlMarketplaceID);
                System.Threading.Thread.Sleep(2000);
            }

            // If storing the token fails, this is only logged, and the property keeps its previous
            // value.
            if (!Tools.gbSetAmazonProperty(oClientInfo, LISTORDERS_NEXTTOKEN + "MPID_" + mlMarketplaceID.ToString(), sNextToken))
                Tools.gWriteLog(oClientInfo, "Amazon " + LISTORDERS_NEXTTOKEN + "MPID_" + mlMarketplaceID.ToString() + " Eigenschaft konnte nicht gesetzt werden", "", "");


            return oOrders;

        }


        /// <summary>
        /// True only when both item calls are free. The caller checks this once and sleeps if
        /// needed; it does not check again after waking.
        /// </summary>
        private bool mbIsNextPosCallPossible(ClientInfo oClientInfo) {
            if (!Tools.gbNextCallPossible(oClientInfo, WEBSERVICE_LISTORDERITEMS, "", mlMarketplaceID))
                return false;

            if (!Tools.gbNextCallPossible(oClientInfo, WEBSERVICE_LISTORDERITEMSBYNEXTTOKEN, "", mlMarketplaceID))
                return false;

            return true;

        }

        /// <summary>
        /// Collects all items of one order. The first page comes from ListOrderItems; later pages
        /// are appended to the same list by mGetNextOrderItems. When the result is missing the list
        /// stays empty, and mlCreateAmazonOrder then returns 0 without saving anything.
        /// </summary>
        private List<OrderItem> mlsGetOrderItemList(ClientInfo oClientInfo, Order oAmazonOrder) {
            List<OrderItem> oItemList = new List<OrderItem>();
            ListOrderItemsRequest request = new ListOrderItemsRequest();
            ListOrderItemsResponse response = new ListOrderItemsResponse();
            ListOrderItemsResult oResult;
            bool bLogging;
            dorrador.Sys.Xml.XmlDocument oLogDoc;
            string sLogFileName = "";
            DateTime dtCallStart;
            DateTime dtCallEnd;

            // Prüfen ob Testmode eingeschalten ist, wenn ja Datei lesen
            // ListOrderItems.xml
            if (mbIsTestMode) {
                // Test mode reads ListOrderItems.xml from the same folder as the orders file. The
                // file is not filtered by AmazonOrderId, so every order receives the same items.
                string testModeFilePathOrders = Tools.gsGetAmazonProperty(oClientInfo, "TestModeFilePathOrders");
                if (!string.IsNullOrEmpty(testModeFilePathOrders)) {
                    oLogDoc = new dorrador.Sys.Xml.XmlDocument();
                    oLogDoc.load(testModeFilePathOrders + "\\ListOrderItems.xml");
                            
                    // Each child of OrderItems becomes one OrderItem. ASIN, OrderItemId, both
                    // quantities, SellerSKU, Title, ItemPrice and ItemTax must be present; the
                    // gift fields are optional.
                    foreach (XmlNode oXmlNode in oLogDoc.selectSingleNode("//*/OrderItems").childNodes()) { 
                        OrderItem oItem = new OrderItem();
                        oItem.ASIN = oXmlNode.selectSingleNode("ASIN").text;
                        if (oXmlNode.selectSingleNode("GiftMessageText") != null)
                            oItem.GiftMessageText = oXmlNode.selectSingleNode("GiftMessageText").text;
                        if (oXmlNode.selectSingleNode("GiftWrapLevel") != null)
                            oItem.GiftWrapLevel = oXmlNode.selectSingleNode("GiftWrapLevel").text;
                        oItem.OrderItemId = oXmlNode.selectSingleNode("OrderItemId").text;
                        oItem.QuantityOrdered = Convert.ToDecimal(oXmlNode.selectSingleNode("QuantityOrdered").text);
                        oItem.QuantityShipped = Convert.ToDecimal(oXmlNode.selectSingleNode("QuantityShipped").text);
                        oItem.SellerSKU = oXmlNode.selectSingleNode("SellerSKU").text;
                        oItem.Title = oXmlNode.selectSingleNode("Title").text;
                        oItem.ItemPrice = new Money();
                        oItem.ItemPrice.Amount = oXmlNode.selectSingleNode("ItemPrice/Amount").text;
                        oItem.ItemPrice.CurrencyCode = oXmlNode.selectSingleNode("ItemPrice/CurrencyCode").text;
                        oItem.ItemTax = new Money();
                        oItem.ItemTax.Amount = oXmlNode.selectSingleNode("ItemTax/Amount").text;
                        oItem.ItemTax.CurrencyCode = oXmlNode.selectSingleNode("ItemTax/CurrencyCode").text;

                        // Each optional money element, when present, must contain both Amount and
                        // CurrencyCode; when absent, the property is left unset.
                        if (oXmlNode.selectSingleNode("PromotionDiscount") != null) {
                            oItem.PromotionDiscount = new Money();
                            oItem.PromotionDiscount.Amount = oXmlNode.selectSingleNode("PromotionDiscount/Amount").text;
                            oItem.PromotionDiscount.CurrencyCode = oXmlNode.selectSingleNode("PromotionDiscount/CurrencyCode").text;
                        }

                        if (oXmlNode.selectSingleNode("ShippingDiscount") != null) {
                            oItem.ShippingDiscount = new Money();
                            oItem.ShippingDiscount.Amount = oXmlNode.selectSingleNode("ShippingDiscount/Amount").text;
                            oItem.ShippingDiscount.CurrencyCode = oXmlNode.selectSingleNode("ShippingDiscount/CurrencyCode").text;
                        }

                        if (oXmlNode.selectSingleNode("ShippingPrice") != null) {
                            oItem.ShippingPrice = new Money();
                            oItem.ShippingPrice.Amount = oXmlNode.selectSingleNode("ShippingPrice/Amount").text;
                            oItem.ShippingPrice.CurrencyCode = oXmlNode.selectSingleNode("ShippingPrice/CurrencyCode").text;
                        }

                        if (oXmlNode.selectSingleNode("ShippingTax") != null) {
                            oItem.ShippingTax = new Money();
                            oItem.ShippingTax.Amount = oXmlNode.selectSingleNode("ShippingTax/Amount").text;
                            oItem.ShippingTax.CurrencyCode = oXmlNode.selectSingleNode("ShippingTax/CurrencyCode").text;
                        }

                        if (oXmlNode.selectSingleNode("CODFee") != null) {
                            oItem.CODFee = new Money();
                            oItem.CODFee.Amount = oXmlNode.selectSingleNode("CODFee/Amount").text;
                            oItem.CODFee.CurrencyCode = oXmlNode.selectSingleNode("CODFee/CurrencyCode").text;
                        }

                        if (oXmlNode.selectSingleNode("CODFeeDiscount") != null) {
                            oItem.CODFeeDiscount = new Money();
                            oItem.CODFeeDiscount.Amount = oXmlNode.selectSingleNode("CODFeeDiscount/Amount").text;
                            oItem.CODFeeDiscount.CurrencyCode = oXmlNode.selectSingleNode("CODFeeDiscount/CurrencyCode").text;
                        }


                        if (oXmlNode.selectSingleNode("GiftWrapPrice") != null) {
                            oItem.GiftWrapPrice = new Money();
                            oItem.GiftWrapPrice.Amount = oXmlNode.selectSingleNode("GiftWrapPrice/Amount").text;
                            oItem.GiftWrapPrice.CurrencyCode = oXmlNode.selectSingleNode("GiftWrapPrice/CurrencyCode").text;
                        }

                        if (oXmlNode.selectSingleNode("GiftWrapTax") != null) {
                            oItem.GiftWrapTax = new Money();
                            oItem.GiftWrapTax.Amount = oXmlNode.selectSingleNode("GiftWrapTax/Amount").text;
                            oItem.GiftWrapTax.CurrencyCode = oXmlNode.selectSingleNode("GiftWrapTax/CurrencyCode").text;
                        }


                        oItemList.Add(oItem);
                    }
                    return oItemList;

                }
            }
            // Ende Testmode



            if(!mbIsNextPosCallPossible(oClientInfo)) {
                // When the item throttle is busy, the method sleeps once for 60000 divided by the
                // restore rate, in milliseconds. Example: a rate of 30 gives 2000 ms. The rate
                // property is read only in this case.
                decimal cRestoreRate = Tools.gcGetAmazonProperty(oClientInfo, "RESTORERATE_LISTORDERITEMS");
                int lTime = DataTypeFunctions.glCInt(60000 / cRestoreRate);
                //Warten, bis der Aufruf möglich ist
                System.Threading.Thread.Sleep(lTime);
            }

            // Logging is read here and not in the test branch, because the test path writes no
            // files.
            bLogging = Tools.glGetAmazonProperty(oClientInfo, "Logging", 0) != 0;

            request.WithSellerId(msMerchantID);
            if (Tools.gbUseMWSToken(oClientInfo)) {
                request.WithMWSAuthToken(msAuthToken);
            }
            // Items are requested for exactly one order.
            request.WithAmazonOrderId(oAmazonOrder.AmazonOrderId);
            dtCallStart = DateTime.Now;
            if (bLogging) {
                oLogDoc = new dorrador.Sys.Xml.XmlDocument();
                sLogFileName = Tools.gsGetNewRequestFilePath(oClientInfo, WEBSERVICE_LISTORDERITEMS, "Request", mlMarketplaceID);
                oLogDoc.loadXML(request.ToXML());
                oLogDoc.save(sLogFileName, true);
            }

            response = moService.ListOrderItems(request);
            if (response.IsSetListOrderItemsResult()) {
                // The end time, file logging, protocol row and pause all happen only when a result
                // is present. A missing result produces no protocol entry for this call.
                dtCallEnd = DateTime.Now;
                oResult = response.ListOrderItemsResult;
                if (bLogging) {
                    oLogDoc = new dorrador.Sys.Xml.XmlDocument();
                    sLogFileName = Tools.gsGetNewResponseFilePath(oClientInfo, WEBSERVICE_LISTORDERITEMS, "Response", mlMarketplaceID);
                    oLogDoc.loadXML(response.ToXML());
                    oLogDoc.save(sLogFileName, true);
                }

                mbCreateMWSProtocol(oClientInfo, response.ResponseMetadata.RequestId, dtCallStart, dtCallEnd, WEBSERVICE_LISTORDERITEMS, sLogFileName, mlMarketplaceID);
                System.Threading.Thread.Sleep(2000);

                foreach (OrderItem oItem in oResult.OrderItems)
                    oItemList.Add(oItem);

                // Further pages are fetched by recursion, and each one is appended to oItemList.
                if (!string.IsNullOrEmpty(oResult.NextToken))
                    mGetNextOrderItems(oClientInfo, oResult.NextToken, ref oItemList);
            }

            return oItemList;
        }

        /// <summary>
        /// Appends one more item page per call and calls itself again while Amazon returns a next
        /// token, so the recursion depth equals the number of extra pages. These pages are not
        /// saved to log files, not written to the protocol and not followed by the two-second
        /// pause.
        /// </summary>
        private void mGetNextOrderItems(ClientInfo oClientInfo, string sNextToken, ref List<OrderItem> lsItemList) {
            ListOrderItemsByNextTokenRequest request = new ListOrderItemsByNextTokenRequest();
            ListOrderItemsByNextTokenResponse response = new ListOrderItemsByNextTokenResponse();
            ListOrderItemsByNextTokenResult oResult = new ListOrderItemsByNextTokenResult();

            // Uses its own restore-rate property, in the same way as the wait in
            // mlsGetOrderItemList.
            if (!mbIsNextPosCallPossible(oClientInfo)) {
                decimal cRestoreRate = Tools.gcGetAmazonProperty(oClientInfo, "RESTORERATE_LISTORDERITEMSBYNEXTTOKEN");
                int lTime = DataTypeFunctions.glCInt(60000 / cRestoreRate);
                //Warten, bis der Aufruf möglich ist
                System.Threading.Thread.Sleep(lTime);
            }

            if (Tools.gbUseMWSToken(oClientInfo)) {
                request.WithMWSAuthToken(msAuthToken);
            }
            request.WithSellerId(msMerchantID);
            request.WithNextToken(sNextToken);

            response = moService.ListOrderItemsByNextToken(request);
            // A missing result ends paging quietly, and the items gathered so far are kept.
            if (response.IsSetListOrderItemsByNextTokenResult()) {
                oResult = response.ListOrderItemsByNextTokenResult;
                foreach (OrderItem oItem in oResult.OrderItems)
                    lsItemList.Add(oItem);

                if (!string.IsNullOrEmpty(oResult.NextToken))
                    mGetNextOrderItems(oClientInfo, oResult.NextToken, ref lsItemList);
            }

        }

        /// <summary>
        /// Takes one listed order through the whole import: filters, staging rows, items, customer
        /// and sales order. Problems found here end the method with a return and a log entry.
        /// SalesOrderID then stays unset, so the order is tried again the next time it is listed.
        /// The staging rows must exist before the sales order is saved, because the sales order ID
        /// and the position IDs are written back into them.
        /// </summary>
        private void mImportAmazonOrder(ClientInfo oClientInfo, Order oAmazonOrder) {
            //-FBA-Belege erst nach Versand importieren
            if (oAmazonOrder.FulfillmentChannel == "AFN" && oAmazonOrder.OrderStatus != "Shipped")
                return;

            // The EOF log line shows the Amazon marketplace ID of the order, not mlMarketplaceID.
            Recordset rsMarketplace = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonMarketplaces", "MarketplaceID=" + mlMarketplaceID.ToString());
            if (rsMarketplace.EOF) {
                Tools.gWriteLog(oClientInfo, "Einstellungen für Amazonmarktplatz konnten nicht geladen werden. MarktplatzID: " + oAmazonOrder.MarketplaceId , "", "");
                return;
            }

            // The cutoff is OrderCreatedAfterDate, or the marketplace's CreationDate when that is
            // null. Orders bought before it are skipped. With no value at all the default
            // DateTime(0) applies, and no order is skipped.
            DateTime dtCreateAfter = DataMethods.gdtGetDBValue(oClientInfo, "ISNULL(OrderCreatedAfterDate,CreationDate)", "tdAmazonMarketplaces", "MarketplaceID=" + mlMarketplaceID.ToString(), new DateTime(0)); 
            //-Abbruch da Belegdatum in der Vergangenheit
            if (oAmazonOrder.PurchaseDate < dtCreateAfter)                
                return;

            //-Belegstatus = Standard
            DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrders", "ErrMsg=NULL", "AmazonOrderID=" + DataTools.gsStr2Sql(oAmazonOrder.AmazonOrderId));

            // ErrMsg was cleared just before this, so an item-mapping error set later in this run
            // is the only message on the row. On a first import there is no row yet and the clear
            // matches nothing. Items are fetched before the staging rows exist, so a failing item
            // call leaves no staging rows behind.
            List<OrderItem> oAmazonOrderItems = mlsGetOrderItemList(oClientInfo, oAmazonOrder);

            //-Amazon-Beleg anlegen
            if (!mbCreateAmazonImportOrder(oClientInfo, oAmazonOrder, rsMarketplace["MarketplaceID"].lValue))
                return;

            //-Amazon-Belegpositionen anlegen
            if (!mbCreateAmazonOrderPosition(oClientInfo, oAmazonOrder.AmazonOrderId, oAmazonOrderItems))
                return;

            //-Customer Import
            int lCustomerID = Tools.glGetCustomerID(oClientInfo, oAmazonOrder, mlMarketplaceID);
            // A customer ID of 0 stops the import after the staging rows were written; they
            // remain, without a SalesOrderID.
            if (lCustomerID == 0) {
                Tools.gWriteLog(oClientInfo, "Kunde konnte nicht angelegt werden", "", "");
                return;
            }

            int lSalesOrderID;
            //-normal bestellt
            if (oAmazonOrder.FulfillmentChannel == "MFN") {
                // Both builders return -1 on failure, 0 when nothing was saved, and the ID
                // otherwise. This method ignores the value, and an order with any other channel
                // value gets no sales order at all.
                lSalesOrderID = mlCreateAmazonOrder(oClientInfo, rsMarketplace, lCustomerID, oAmazonOrderItems, oAmazonOrder);
                if (lSalesOrderID < 0)
                    return; //Error, raus
            }

            //-FBA bestellt
            if (oAmazonOrder.FulfillmentChannel == "AFN") {
                lSalesOrderID = mlCreateAmazonFBAOrder(oClientInfo, rsMarketplace, lCustomerID, oAmazonOrderItems, oAmazonOrder);
                if (lSalesOrderID < 0)

                    return; //Error, raus
            }

        }

        /// <summary>
        /// Writes one protocol row per logged call. Each $n$ placeholder in the statement is
        /// replaced in order: CallID from the next record ID, quoted request ID and file path, SQL
        /// date-time values, glCInt(mbIsManually) and the marketplace ID. Any exception during
        /// execution returns false; the callers in this class ignore the result.
        /// </summary>
        private bool mbCreateMWSProtocol(ClientInfo oClientInfo, string sRequestID, DateTime dtCallTime, DateTime dtSuccessTime, string sWebServiceType, string sLogReceiveFile, int lMarketplaceID) {
            //Protokolldetails zum Webservice

            string sSQL = "INSERT INTO tdAmazonMWSProtocol(CallID,AmazonRequestID,CallTime,SuccessTime,WebServiceType,IsManuallyCalled,LogReceiveFile,MarketplaceID)" +
                          "VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$)";
            sSQL = StringFunctions.Replace(sSQL, "$1$", RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSProtocol"), true);
            sSQL = StringFunctions.Replace(sSQL, "$2$", DataTools.gsStr2Sql(sRequestID), true);
            sSQL = StringFunctions.Replace(sSQL, "$3$", DataTools.gsDateTime2Sql(dtCallTime), true);
            sSQL = StringFunctions.Replace(sSQL, "$4$", DataTools.gsDateTime2Sql(dtSuccessTime), true);
            sSQL = StringFunctions.Replace(sSQL, "$5$", DataTools.gsStr2Sql(sWebServiceType), true);
            sSQL = StringFunctions.Replace(sSQL, "$6$", DataTypeFunctions.glCInt(mbIsManually), true);
            sSQL = StringFunctions.Replace(sSQL, "$7$", DataTools.gsStr2Sql(sLogReceiveFile), true);
            sSQL = StringFunctions.Replace(sSQL, "$8$", lMarketplaceID, true);

            try {
                DataMethods2.glDBExecute(oClientInfo, sSQL);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Creates the tdAmazonOrders header row for the order. It returns true at once when a row
        /// with this AmazonOrderID exists, so retries reuse the existing row and keep its
        /// IsSuccessfull, OrderState and CreationDate values.
        /// </summary>
        private bool mbCreateAmazonImportOrder(ClientInfo oClientInfo, Order oAmazonOrder, int lMarketplaceID) {
            if (DataMethods.gbDBExists(oClientInfo, "*", "tdAmazonOrders", "AmazonOrderID=" + DataTools.gsStr2Sql(oAmazonOrder.AmazonOrderId)))
                return true;

            //-Amazon Belegdaten initialisieren
            DynamicObject oAmazonOrderValues = new DynamicObject();
            // The values become columns named like the properties. gbBuildInsertExpression matches
            // them against the columns of the empty recordset built below.
            oAmazonOrderValues.set_Prop("AmazonOrderID", oAmazonOrder.AmazonOrderId);
            oAmazonOrderValues.set_Prop("MarketplaceID", lMarketplaceID);
            oAmazonOrderValues.set_Prop("OrderState", oAmazonOrder.OrderStatus);
            oAmazonOrderValues.set_Prop("IsSuccessfull", 0);
            oAmazonOrderValues.set_Prop("CreationDate", DateTime.Now);
            string sNames;
            string sValues;
            sNames = "";
            sValues = "";

            //-Amazon Belegdatensatz anlegen
            Recordset rsData = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonOrders", "1=2");
            // The filter 1=2 is never true, so the recordset has no rows and only supplies the
            // table's columns. Empty names or values mean the statement could not be built, and
            // the method returns false.
            DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oAmazonOrderValues, rsData, "", ref sNames, ref sValues);
            if (string.IsNullOrEmpty(sNames) || string.IsNullOrEmpty(sValues)) {
                Tools.gWriteLog(oClientInfo, "Amazon-Beleg-Eintrag konnte nicht ermittelt werden", "", "");
                return false;
            }

            try {
                // A failing insert returns false, which stops mImportAmazonOrder before any
                // customer or sales order work.
                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdAmazonOrders(" + sNames + ")VALUES(" + sValues + ")");
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Inserts the staging rows for an order's items inside one transaction. Items whose
        /// AmazonOrderItemCode already exists are skipped, so retries add only new items. If any
        /// statement cannot be built, everything is rolled back and false is returned. An empty
        /// item list commits nothing and returns true.
        /// </summary>
        private bool mbCreateAmazonOrderPosition(ClientInfo oClientInfo, string sAmazonOrderID, List<OrderItem> lsItems) {
            DynamicObject oAmazonOrderValues;
            Recordset rsData = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonOrderPos", "1=2");
            string sNames;
            string sValues;
            bool bIsSuccessful = true;

            try {
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                //-Positionsdatensätze anlegen
                foreach (OrderItem oItem in lsItems) {
                    // The item code is unique across orders here, because the check does not
                    // filter by AmazonOrderID.
                    if (!DataMethods.gbDBExists(oClientInfo, "*", "tdAmazonOrderPos", "AmazonOrderItemCode=" + DataTools.gsStr2Sql(oItem.OrderItemId))) {
                        oAmazonOrderValues = new DynamicObject();
                        oAmazonOrderValues.set_Prop("AmazonOrderItemCode", oItem.OrderItemId);
                        oAmazonOrderValues.set_Prop("AmazonOrderID", sAmazonOrderID);
                        oAmazonOrderValues.set_Prop("AmazonStandardItemNumber", oItem.ASIN);
                        oAmazonOrderValues.set_Prop("SKU", oItem.SellerSKU);
                        // Titles are cut to 250 characters before the insert.
                        oAmazonOrderValues.set_Prop("Title", StringFunctions.Left(oItem.Title, 250));
                        sNames = "";
                        sValues = "";
                        DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oAmazonOrderValues, rsData, "", ref sNames, ref sValues);
                        if (!string.IsNullOrEmpty(sNames) && !string.IsNullOrEmpty(sValues))
                            DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdAmazonOrderPos(" + sNames + ")VALUES(" + sValues + ")");
                        else
                            bIsSuccessful = false;
                    }
                }
                // Commit and rollback depend on bIsSuccessful, which only the build check sets to
                // false; an exception takes the catch path and rolls back instead.
                if (bIsSuccessful)
                    oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                else {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    Tools.gWriteLog(oClientInfo, "Amazon Beleg konnte nicht vollständig importiert werden.", "AmazonOrders", sAmazonOrderID);
                }
            } catch (Exception ex) {
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                bIsSuccessful = false;
                Tools.gWriteLog(oClientInfo, "Beim Importieren von Amazon Beleg ist ein Fehler aufgetreten: " + ex.Message, "AmazonOrders", sAmazonOrderID);
            }

            return bIsSuccessful;
        }

        /// <summary>
        /// Returns sName with the text found by msGetLastName replaced by an empty string through
        /// StringFunctions.Replace.
        /// </summary>
        private string msGetFirstName(ClientInfo oClientInfo, string sName) {
            string sLastName = msGetLastName(oClientInfo, sName);
            return StringFunctions.Replace(sName, sLastName, "", false);
        }

        /// <summary>
        /// Splits on single spaces and returns the last piece. Example: "first middle last" gives
        /// "last".
        /// </summary>
        private string msGetLastName(ClientInfo oClientInfo, string sName) {
            string[] sNameExtract = StringFunctions.Split(sName, " ");

            return sNameExtract[sNameExtract.Length-1];
        }

        /// <summary>
        /// Builds and saves a merchant-fulfilled sales order from an Amazon order and its items. It
        /// returns the new ID, -1 on a failure, and 0 only when lsItems is empty, because each item
        /// either adds a position or ends the method with -1. Hooks for extensions: the
        /// before-events CreateSalesOrder, GetProductID for each item and SaveSalesOrder, and the
        /// after-event CreateSalesOrder.
        /// </summary>
        private int mlCreateAmazonOrder(ClientInfo oClientInfo, Recordset rsMarketplace, int lCustomerID, List<OrderItem> lsItems, Order oAmazonOrder) {
            SalesOrder oSalesOrder = new SalesOrder();

            //-Event beim Speichern von Amazon-Belegen
            DynamicObject oValues = new DynamicObject();
            // Handlers of the first CreateSalesOrder event receive the SalesOrder object before
            // gbNew has run on it, together with the Amazon order and its items.
            oValues.set_Prop("AmazonOrderID", oAmazonOrder.AmazonOrderId);
            oValues.set_Prop("SalesOrder", oSalesOrder);
            oValues.set_Prop("AmazonOrder", oAmazonOrder);
            oValues.set_Prop("AmazonOrderItems", lsItems);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesAmazon", "CreateSalesOrder", "", oValues);

            //-SalesOrder anlegen
            if (!oSalesOrder.gbNew(oClientInfo)) {
                // gbNew must succeed before the order type, customer and fields can be set.
                Tools.gWriteLog(oClientInfo, "Neues Belegobjekt konnte nicht erzeugt werden", "", "");
                return -1;
            }

            //-Vorgaben
            //Belegtyp setzen
            if (!oSalesOrder.gbInitOrderType(oClientInfo, rsMarketplace["OrderTypeID"].lValue, true)) {
                // The order type comes from the marketplace's OrderTypeID; FBA orders use
                // FBAOrderTypeID instead.
                Tools.gWriteLog(oClientInfo, "Belegtyp konnte nicht initialisiert werden", "", "");
                return -1;
            }

            // Setting the customer fills the order's own address fields, which the
            // delivery-address check below compares with the Amazon shipping address.
            if (!SalesOrderMethods.gbSetCustomer(oClientInfo, oSalesOrder, lCustomerID)) {
                Tools.gWriteLog(oClientInfo, "Kunde konnte dem Beleg nicht zugeordnet werden", "Customers", lCustomerID.ToString());
                return -1;
            }

            try {
                // The Amazon shipping address is turned into a property object with Name1, Street,
                // City and related fields.
                DynamicObject oDelAddress = Tools.goGetDynamicAddressObject(oClientInfo, oAmazonOrder);

                // The SA delivery fields are filled only when name, street or city differ from the
                // order's own address. The string comparison is exact, so a difference in letter
                // case alone counts as a different address.
                if (oSalesOrder.oMember.get_sProp("Name1") != oDelAddress.get_sProp("Name1") ||
                        oSalesOrder.oMember.get_sProp("Street") != oDelAddress.get_sProp("Street") ||
                        oSalesOrder.oMember.get_sProp("City") != oDelAddress.get_sProp("City")) {
                    oSalesOrder.oMember.set_Prop("SAName1", oDelAddress.get_sProp("Name1"));
                    oSalesOrder.oMember.set_Prop("SAName2", oDelAddress.get_sProp("Name2"));
                    oSalesOrder.oMember.set_Prop("SAStreet", oDelAddress.get_sProp("Street"));
                    oSalesOrder.oMember.set_Prop("SAStreet2", oDelAddress.get_sProp("Street2"));
                    oSalesOrder.oMember.set_Prop("SACity", oDelAddress.get_sProp("City"));
                    oSalesOrder.oMember.set_Prop("SAPostalCode", oDelAddress.get_sProp("PostalCode"));
                    oSalesOrder.oMember.set_Prop("SACountry", oDelAddress.get_sProp("Country"));
                }

                // Every order starts in the marketplace's OrderStateGen state; the next check can
                // override it.
                oSalesOrder.oMember.set_Prop("ManualOrderState", rsMarketplace["OrderStateGen"].lValue);

                // When both street lines are empty, the order gets the marketplace's OrderStateID
                // instead.
                if (string.IsNullOrEmpty(oDelAddress.get_sProp("Street")) && string.IsNullOrEmpty(oDelAddress.get_sProp("Street2"))) {
                    //Display on OrderState 'Failed' if address data invalid
                    oSalesOrder.oMember.set_Prop("ManualOrderState", rsMarketplace["OrderStateID"].lValue);
                }
            } catch (Exception ex) {
                // Exceptions from the address step are only added to oErrors, and the order is
                // still built and saved.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Eine abweichende Lieferanschrift konnte dem Beleg nicht hinterlegt werden") + ": " + ex.Message);
            }

            oSalesOrder.oMember.set_Prop("DivisionNr", rsMarketplace["DivisionNr"].lValue);

            // The Amazon currency is taken over only when tdCurrencies knows it; otherwise the
            // order keeps the currency it already has.
            if (DataMethods.gbDBExists(oClientInfo, "CurrUnit", "tdCurrencies", "CurrUnit=" + oAmazonOrder.OrderTotal.CurrencyCode.gs2Sql()))
                oSalesOrder.oMember.set_Prop("CurrUnit", oAmazonOrder.OrderTotal.CurrencyCode);

            //Input order date for import.
            if (oAmazonOrder.IsSetPurchaseDate()) {
                // OrderDate takes only the date part of PurchaseDate, while BookingDate is the day
                // of the import.
                oSalesOrder.oMember.set_Prop("OrderDate", oAmazonOrder.PurchaseDate.Date);
                oSalesOrder.oMember.set_Prop("BookingDate", DateTime.Today);
            }

            // OrderSourcePrime applies only to Prime orders when it is set; all others use
            // OrderSource.
            if (rsMarketplace["OrderSourcePrime"].sValue.bIsNotNullOrEmpty() && oAmazonOrder.IsPrime) {
                oSalesOrder.oMember.set_Prop("OrderSource", rsMarketplace["OrderSourcePrime"].sValue);
            } else {
                oSalesOrder.oMember.set_Prop("OrderSource", rsMarketplace["OrderSource"].sValue);
            }

            // A payment condition is applied only for values above zero. The shipment condition
            // that follows prefers the marketplace's ShipmentCondName and otherwise falls back to
            // the customer's ShipmentCondition from tdCustomers.
            if (rsMarketplace["PaymentCondition"].lValue > 0)
                SalesOrderMethods.gbSetPayment(oClientInfo, oSalesOrder, rsMarketplace["PaymentCondition"].lValue);

            //Wird vom Kunden usw nicht übernommen, deshalb hier setzen
            if (rsMarketplace["ShipmentCondName"].sValue.bIsNotNullOrEmpty())
                oSalesOrder.oMember.set_Prop("ShipmentCondition", rsMarketplace["ShipmentCondName"].sValue);
            else if (lCustomerID > 0)
                oSalesOrder.oMember.set_Prop("ShipmentCondition", DataMethods.gsGetDBValue(oClientInfo, "ShipmentCondition", "tdCustomers", "CustomerID=" + lCustomerID.ToString()));

            // These two properties copy the Amazon order ID into the reference number or the
            // payment reference; both default to off.
            if (Tools.glGetAmazonProperty(oClientInfo, "AmazonOrderIDToReferenceOrderNumber", 0) != 0)
                oSalesOrder.oMember.set_Prop("ReferenceOrderNumber", oAmazonOrder.AmazonOrderId);
            if (Tools.glGetAmazonProperty(oClientInfo, "AmazonOrderIDToPaymentRefInfo", 0) != 0)
                oSalesOrder.oMember.set_Prop("PaymentRefInfo", oAmazonOrder.AmazonOrderId);

            oSalesOrder.oMember.set_Prop("PriceType", "-1");

            //-Full Delivery Adress 
            bool bFullAdressMemoText = rsMarketplace["FullAdressMemoText"].bValue;
            // Replaces MemoText with the raw Amazon shipping address, one labelled line per field.
            // Missing fields appear as empty values after their labels.
            if (bFullAdressMemoText) {
                string sAmazonFullAdress = "Amazon Full Adress" + Environment.NewLine;
                sAmazonFullAdress += Environment.NewLine;
                sAmazonFullAdress += "Name:" + oAmazonOrder.ShippingAddress.Name + Environment.NewLine;
                sAmazonFullAdress += "Adressline1: " + oAmazonOrder.ShippingAddress.AddressLine1 + Environment.NewLine;
                sAmazonFullAdress += "Adressline2: " + oAmazonOrder.ShippingAddress.AddressLine2 + Environment.NewLine;
                sAmazonFullAdress += "Adressline3: " + oAmazonOrder.ShippingAddress.AddressLine3 + Environment.NewLine;
                sAmazonFullAdress += "PostalCode: " + oAmazonOrder.ShippingAddress.PostalCode + Environment.NewLine;
                sAmazonFullAdress += "City: " + oAmazonOrder.ShippingAddress.City + Environment.NewLine;
                sAmazonFullAdress += "CountryCode: " + oAmazonOrder.ShippingAddress.CountryCode + Environment.NewLine;
                sAmazonFullAdress += "AddressType: " + oAmazonOrder.ShippingAddress.AddressType;
                oSalesOrder.oMember.set_Prop("MemoText", sAmazonFullAdress);
            }


            //-Positionen übernehmen
            string sProduct;
            SalesOrderPos oSalesPos;
            // Shipping price, shipping discount and promotion discount are summed over all items
            // and added as extra lines after the loop.
            decimal cShipmentPrice = 0;
            decimal cShipmentDiscount = 0;
            decimal cPromotionDiscount = 0;
            foreach (OrderItem oItem in lsItems) {
                // gsFindProduct returns a string of the form ProductID;VariantID. GetProductID
                // handlers may replace it through the sProduct property, which is read back right
                // after the event.
                sProduct = Tools.gsFindProduct(oClientInfo, oItem.SellerSKU, oItem.ASIN);
                DynamicObject oValSet = new DynamicObject();
                oValSet.set_Prop("AmazonOrderID", oAmazonOrder.AmazonOrderId);
                oValSet.set_Prop("AmazonOrder", oAmazonOrder);
                oValSet.set_Prop("AmazonOrderItem", oItem);
                oValSet.set_Prop("sProduct", sProduct);
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesAmazon", "GetProductID", "", oValSet);
                sProduct = oValSet.get_sProp("sProduct");
                // One item without a product stops the whole order with -1 and writes a translated
                // message into ErrMsg of the staging row.
                if (string.IsNullOrEmpty(sProduct)) {
                    Tools.gWriteLog(oClientInfo, "Artikel konnte nicht zugeordnet werden: " + oItem.SellerSKU, "", "");
                    DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrders", "ErrMsg=" + (DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Artikel konnte nicht zugeordnet werden"))), "AmazonOrderID=" + DataTools.gsStr2Sql(oAmazonOrder.AmazonOrderId));
                    return -1;
                }

                int lProductID;
                int lVariantID;
                try {
                    // Example: "1520;0" gives product 1520 and no variant. A string without a
                    // semicolon throws on index 1 and returns -1.
                    lProductID = DataTypeFunctions.glCInt(StringFunctions.Split(sProduct, ";")[0]);
                    lVariantID = DataTypeFunctions.glCInt(StringFunctions.Split(sProduct, ";")[1]);
                } catch {
                    Tools.gWriteLog(oClientInfo, "Artikelzuordnung konnte nicht hergestellt werden", "", "");
                    return -1;
                }
                oSalesPos = new SalesOrderPos();

                // Each position is created as a product position before gbSetProduct loads the
                // product into it.
                if (!oSalesPos.gbNew(oClientInfo, dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct)) {
                    Tools.gWriteLog(oClientInfo, "Belegposition konnte nicht erzeugt werden", "", "");
                    return -1;
                }

                if (!SalesOrderPosMethods.gbSetProduct(oClientInfo, oSalesOrder, oSalesPos, lProductID)) {
                    Tools.gWriteLog(oClientInfo, "Artikel konnte nicht geladen werden: " + oItem.SellerSKU, "", "");
                    return -1;
                }

                //-Einzelpreis Bestimmen //Menge != 1 => ItemPrice ist ItemPrice*Qty
                if (oItem.IsSetItemPrice()) {

                    decimal cItemPrice = 0;
                    // ItemPrice is the line total. Example: 25.98 for quantity 2 gives a unit
                    // price of 12.99, and quantity 0 keeps the total. The en-US parse allows only
                    // a dot as decimal point; when it fails, the dots are turned into commas and
                    // the text is passed to gcCCur.
                    if (!decimal.TryParse(oItem.ItemPrice.Amount, NumberStyles.AllowDecimalPoint, CultureInfo.GetCultureInfo("en-us"), out cItemPrice))
                        //sonst dezimalkomma wird überlesen und komma string zu komma decimal convert
                        cItemPrice = DataTypeFunctions.gcCCur(StringFunctions.Replace(oItem.ItemPrice.Amount, ".", ",", true));
                    if (oItem.QuantityOrdered > 0)
                        oSalesPos.oMember.set_Prop("Price", cItemPrice / oItem.QuantityOrdered);
                    else
                        oSalesPos.oMember.set_Prop("Price", cItemPrice);
                } else
                    SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, oSalesOrder, oSalesPos);

                // AmazonPosID later links the saved position back to its tdAmazonOrderPos row.
                oSalesPos.oMember.set_Prop("Quantity", oItem.QuantityOrdered);
                oSalesPos.oMember.set_Prop("AmazonPosID", oItem.OrderItemId);

                //-Variantenzuordnung
                if (lVariantID > 0) {
                    // A variant from the mapping gets the whole ordered quantity, and the position
                    // weight is recalculated from its variants.
                    SalesOrderPosVar oSVar = new SalesOrderPosVar();
                    oSVar.oMember.set_Prop("VariantID", lVariantID);
                    oSVar.oMember.set_Prop("Quantity", oItem.QuantityOrdered);
                    oSalesPos.Variants.Add(oSVar);
                    SalesOrderPosMethods.gbRefreshPosVariantsWeight(oClientInfo, oSalesPos);
                }

                // Exceptions from the amount helpers are ignored. If one is thrown partway, the
                // amounts already added for that item stay in the sums.
                try {
                    cShipmentPrice += Tools.mcGetShipmentPrice(oItem);
                    cShipmentDiscount += Tools.mcGetShipmentDiscount(oItem);
                    cPromotionDiscount += Tools.mcGetPromotionDiscount(oItem);
                } catch {
                }

                oSalesOrder.Positions.bAdd(oSalesPos);
            }

            // Returns 0 only for an empty item list, before any cost line is added or anything is
            // saved.
            if (oSalesOrder.Positions.lCount() == 0)
                return 0; //Amazonbestellung mit Rabatt ohne echten Artikel

            // Cost and discount lines are added only for sums above zero.
            if (cShipmentPrice > 0)
                Tools.gbAddShipmentCosts(oClientInfo, oSalesOrder, cShipmentPrice);

            if (cShipmentDiscount > 0)
                Tools.gbAddShipmentDiscount(oClientInfo, oSalesOrder, cShipmentDiscount, mlMarketplaceID);

            if ( cPromotionDiscount > 0 )
                Tools.gbAddPromotionDiscount(oClientInfo, oSalesOrder, cPromotionDiscount, mlMarketplaceID);


            int lNewID = 0;
            bool bFallbackShippingCosts = false;
            // Positions are renumbered after all lines, including cost lines, have been added and
            // before the save event.
            SalesOrderMethods.gbRenumberPos(oClientInfo, oSalesOrder);
            oValues = new DynamicObject();
            oValues.set_Prop("AmazonOrderID", oAmazonOrder.AmazonOrderId);
            oValues.set_Prop("SalesOrder", oSalesOrder);
            oValues.set_Prop("AmazonOrder", oAmazonOrder);
            oValues.set_Prop("AmazonOrderItems", lsItems);
            // SaveSalesOrder handlers may replace the SalesOrder object; the one they leave in
            // oValues is the one saved.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesAmazon", "SaveSalesOrder", "", oValues);
            oSalesOrder = (SalesOrder) oValues.get_oProp("SalesOrder");
            //Tax Class and product differences => try to save normal
            try{ 
                // The first save passes true. An exception or a result of 0 triggers a second save
                // with false, after the current error text is written to the system log, and sets
                // bFallbackShippingCosts. If the second save also returns 0, the order is given up
                // with -1.
                lNewID = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, true); } catch { }
                
            if(lNewID == 0) {
                oClientInfo.LogSysEvent("Message Amazon Save: " +  oClientInfo.oErrors.sErrText());
                lNewID = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, false);
                bFallbackShippingCosts = true;
            }

            if (lNewID == 0) {
                Tools.gWriteLog(oClientInfo, "Belege konnte nicht erzeugt werden", "AmazonOrders", oAmazonOrder.AmazonOrderId);
                return -1;
            }

            oValues.set_Prop("AmazonOrderID", oAmazonOrder.AmazonOrderId);
            oValues.set_Prop("SalesOrder", oSalesOrder);
            oValues.set_Prop("AmazonOrder", oAmazonOrder);
            oValues.set_Prop("AmazonOrderItems", lsItems);
            // The after-event receives the fallback flag as a string parameter, so handlers can
            // tell which save succeeded.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "SalesAmazon", "CreateSalesOrder", DataTypeFunctions.gsCStr(bFallbackShippingCosts), oValues);

            if (bFallbackShippingCosts) {
                // After a fallback save, a task for the new sales order goes to the marketplace's
                // NotificationUser or, failing that, the global NotificationUser property; with
                // neither set, no task is created.
                string sUser = DataMethods.gsGetDBValue(oClientInfo, "NotificationUser", "tdAmazonMarketPlaces", "MarketplaceID=" + mlMarketplaceID.ToString());
                if (string.IsNullOrEmpty(sUser))
                    sUser = Tools.gsGetAmazonProperty(oClientInfo, "NotificationUser");
                if (!string.IsNullOrEmpty(sUser)) {
                    // The task text is translated into the current user's UserLanguage, with D as
                    // the default.
                    string sLanguage = DataMethods.gsGetDBValue(oClientInfo, "UserLanguage", "tsUsers", "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), "D");
                    Tasks.glCreateEntityTask(oClientInfo, Dictionary.gsTranslate(oClientInfo, "Amazonbestellung konnte nicht verarbeitet werden", sLanguage), sUser, "SalesOrders", lNewID);
                }
            }

            try {
                // Writes the sales order ID into the staging header and links each saved position
                // to its tdAmazonOrderPos row through AmazonPosID. Exceptions are ignored; the
                // sales order stays saved either way.
                DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrders", "SalesOrderID=" + lNewID, "AmazonOrderID=" + DataTools.gsStr2Sql(oAmazonOrder.AmazonOrderId));
                foreach (SalesOrderPos oSalesOrderPos in oSalesOrder.Positions) {
                    // Only positions with an OrderPosID above zero, meaning saved ones, are
                    // written back.
                    if(oSalesOrderPos.oMember.get_lProp("OrderPosID") > 0)
                        DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrderPos", "SalesOrderPosID=" + oSalesOrderPos.oMember.get_lProp("OrderPosID") + ",SalesMainPosID=" + oSalesOrderPos.oMember.get_lProp("MainPosID"), "AmazonOrderItemCode=" + DataTools.gsStr2Sql(oSalesOrderPos.oMember.get_sProp("AmazonPosID")));
                }
            } catch {
            }

            // A two-second pause follows each saved merchant order.
            System.Threading.Thread.Sleep(2000);

            return lNewID;
        }

        /// <summary>
        /// Follows the same steps as mlCreateAmazonOrder with these differences: the FBA order
        /// type, FBA payment and shipment settings with no fallback to the customer, the
        /// consignment warehouse, optional serial or charge allocation from stock, and
        /// IsFBAOrder=-1 on the staging row. It returns 0 for unshipped orders or an empty item
        /// list, -1 on failure, and the new ID otherwise.
        /// </summary>
        private int mlCreateAmazonFBAOrder(ClientInfo oClientInfo, Recordset rsMarketplace, int lCustomerID, List<OrderItem> lsItems, Order oAmazonOrder) {
            //-SalesOrder anlegen
            SalesOrder oSalesOrder = new SalesOrder();

            // Unshipped orders return 0 before any event fires or any object is set up.
            if (oAmazonOrder.OrderStatus != "Shipped") {
                return 0; //AFN-Beleg Status not shipped yet => Abbruch
            }

            // This flag, read from ResolveChargeAndSerialForFBA, turns on the serial and charge
            // allocation in the item loop.
            bool bLogging = Tools.glGetAmazonProperty(oClientInfo, "ResolveChargeAndSerialForFBA", 0) != 0;

            //-Event beim Speichern von Amazon-Belegen
            DynamicObject oValues = new DynamicObject();
            oValues.set_Prop("AmazonOrderID", oAmazonOrder.AmazonOrderId);
            oValues.set_Prop("SalesOrder", oSalesOrder);
            oValues.set_Prop("AmazonOrder", oAmazonOrder);
            oValues.set_Prop("AmazonOrderItems", lsItems);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesAmazon", "CreateSalesOrder", "", oValues);

            // After gbNew, the order type is initialised from FBAOrderTypeID rather than
            // OrderTypeID.
            if (!oSalesOrder.gbNew(oClientInfo)) {
                Tools.gWriteLog(oClientInfo, "Neues Belegobjekt konnte nicht erzeugt werden", "", "");
                return -1;
            }

            //-Vorgaben
            //Belegtyp setzen
            if (!oSalesOrder.gbInitOrderType(oClientInfo, rsMarketplace["FBAOrderTypeID"].lValue, true)) {
                Tools.gWriteLog(oClientInfo, "Belegtyp konnte nicht initialisiert werden", "", "");
                return -1;
            }

            if (!SalesOrderMethods.gbSetCustomer(oClientInfo, oSalesOrder, lCustomerID)) {
                Tools.gWriteLog(oClientInfo, "Kunde konnte dem Beleg nicht zugeordnet werden", "Customers", lCustomerID.ToString());
                return -1;
            }

            try {
                DynamicObject oDelAddress = Tools.goGetDynamicAddressObject(oClientInfo, oAmazonOrder);

                if (oSalesOrder.oMember.get_sProp("Name1") != oDelAddress.get_sProp("Name1") ||
                        oSalesOrder.oMember.get_sProp("Street") != oDelAddress.get_sProp("Street") ||
                        oSalesOrder.oMember.get_sProp("City") != oDelAddress.get_sProp("City")) {
                    oSalesOrder.oMember.set_Prop("SAName1", oDelAddress.get_sProp("Name1"));
                    oSalesOrder.oMember.set_Prop("SAName2", oDelAddress.get_sProp("Name2"));
                    oSalesOrder.oMember.set_Prop("SAStreet", oDelAddress.get_sProp("Street"));
                    oSalesOrder.oMember.set_Prop("SAStreet2", oDelAddress.get_sProp("Street2"));
                    oSalesOrder.oMember.set_Prop("SACity", oDelAddress.get_sProp("City"));
                    oSalesOrder.oMember.set_Prop("SAPostalCode", oDelAddress.get_sProp("PostalCode"));
                    oSalesOrder.oMember.set_Prop("SACountry", oDelAddress.get_sProp("Country"));
                }

                oSalesOrder.oMember.set_Prop("ManualOrderState", rsMarketplace["OrderStateGen"].lValue);

                if (string.IsNullOrEmpty(oDelAddress.get_sProp("Street")) && string.IsNullOrEmpty(oDelAddress.get_sProp("Street2"))) {
                    //Display on OrderState 'Failed' if address data invalid
                    oSalesOrder.oMember.set_Prop("ManualOrderState", rsMarketplace["OrderStateID"].lValue);
                }
            } catch (Exception ex) {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Eine abweichende Lieferanschrift konnte dem Beleg nicht hinterlegt werden") + ": " + ex.Message);
            }

            oSalesOrder.oMember.set_Prop("DivisionNr", rsMarketplace["DivisionNr"].lValue);

            if (DataMethods.gbDBExists(oClientInfo, "CurrUnit", "tdCurrencies", "CurrUnit=" + oAmazonOrder.OrderTotal.CurrencyCode.gs2Sql()))
                oSalesOrder.oMember.set_Prop("CurrUnit", oAmazonOrder.OrderTotal.CurrencyCode);

            //Konsignationslager hinterlegen
            if (rsMarketplace["WarehouseID"].lValue != 0)
                oSalesOrder.oMember.set_Prop("ConsignmentWarehouse", rsMarketplace["WarehouseID"].lValue);

            if (rsMarketplace["OrderSourcePrime"].sValue.bIsNotNullOrEmpty() && oAmazonOrder.IsPrime) {
                oSalesOrder.oMember.set_Prop("OrderSource", rsMarketplace["OrderSourcePrime"].sValue);
            } else {
                oSalesOrder.oMember.set_Prop("OrderSource", rsMarketplace["OrderSource"].sValue);
            }

            // FBA settings come from FBA-prefixed marketplace columns. Unlike the merchant path,
            // the shipment condition is set only from FBAShipmentCondName, with no customer
            // fallback. A nonzero WarehouseID has already been set as the ConsignmentWarehouse
            // just above.
            if (rsMarketplace["FBAPaymentCondition"].lValue > 0)
                SalesOrderMethods.gbSetPayment(oClientInfo, oSalesOrder, rsMarketplace["FBAPaymentCondition"].lValue);

            //Wird vom Kunden usw nicht übernommen, deshalb hier setzen
            if (rsMarketplace["FBAShipmentCondName"].sValue.bIsNotNullOrEmpty())
                oSalesOrder.oMember.set_Prop("ShipmentCondition", rsMarketplace["FBAShipmentCondName"].sValue);

            if (Tools.glGetAmazonProperty(oClientInfo, "AmazonOrderIDToReferenceOrderNumber", 0) != 0)
                oSalesOrder.oMember.set_Prop("ReferenceOrderNumber", oAmazonOrder.AmazonOrderId);
            if (Tools.glGetAmazonProperty(oClientInfo, "AmazonOrderIDToPaymentRefInfo", 0) != 0)
                oSalesOrder.oMember.set_Prop("PaymentRefInfo", oAmazonOrder.AmazonOrderId);

            //Auftragsdatum
            if (oAmazonOrder.IsSetPurchaseDate()) {
                // As in the merchant path, OrderDate is the purchase date without its time and
                // BookingDate is the day of the import.
                oSalesOrder.oMember.set_Prop("OrderDate", oAmazonOrder.PurchaseDate.Date);
                oSalesOrder.oMember.set_Prop("BookingDate", DateTime.Today);
            }

            oSalesOrder.oMember.set_Prop("PriceType", "-1");

            //-Full Delivery Adress 
            bool bFullAdressMemoText = rsMarketplace["FullAdressMemoText"].bValue;
            if (bFullAdressMemoText) {
                string sAmazonFullAdress = "Amazon Full Adress" + Environment.NewLine;
                sAmazonFullAdress += Environment.NewLine;
                sAmazonFullAdress += "Name:" + oAmazonOrder.ShippingAddress.Name + Environment.NewLine;
                sAmazonFullAdress += "Adressline1: " + oAmazonOrder.ShippingAddress.AddressLine1 + Environment.NewLine;
                sAmazonFullAdress += "Adressline2: " + oAmazonOrder.ShippingAddress.AddressLine2 + Environment.NewLine;
                sAmazonFullAdress += "Adressline3: " + oAmazonOrder.ShippingAddress.AddressLine3 + Environment.NewLine;
                sAmazonFullAdress += "PostalCode: " + oAmazonOrder.ShippingAddress.PostalCode + Environment.NewLine;
                sAmazonFullAdress += "City: " + oAmazonOrder.ShippingAddress.City + Environment.NewLine;
                sAmazonFullAdress += "CountryCode: " + oAmazonOrder.ShippingAddress.CountryCode + Environment.NewLine;
                sAmazonFullAdress += "AddressType: " + oAmazonOrder.ShippingAddress.AddressType;
                oSalesOrder.oMember.set_Prop("MemoText", sAmazonFullAdress);
            }


            //-Positionen übernehmen
            string sProduct;
            SalesOrderPos oSalesPos;
            decimal cShipmentPrice = 0;
            decimal cShipmentDiscount = 0;
            decimal cPromotionDiscount = 0;
            // The product lookup, price handling and abort rules in this loop match
            // mlCreateAmazonOrder; only the variant allocation differs.
            foreach (OrderItem oItem in lsItems) {
                sProduct = Tools.gsFindProduct(oClientInfo, oItem.SellerSKU, oItem.ASIN);
                DynamicObject oValSet = new DynamicObject();
                oValSet.set_Prop("AmazonOrderID", oAmazonOrder.AmazonOrderId);
                oValSet.set_Prop("AmazonOrder", oAmazonOrder);
                oValSet.set_Prop("AmazonOrderItem", oItem);
                oValSet.set_Prop("sProduct", sProduct);
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesAmazon", "GetProductID", "", oValSet);
                sProduct = oValSet.get_sProp("sProduct");
                if (string.IsNullOrEmpty(sProduct)) {
                    Tools.gWriteLog(oClientInfo, "Artikel konnte nicht zugeordnet werden: " + oItem.SellerSKU, "", "");
                    DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrders", "ErrMsg=" + (DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Artikel konnte nicht zugeordnet werden"))), "AmazonOrderID=" + DataTools.gsStr2Sql(oAmazonOrder.AmazonOrderId));
                    return -1;
                }
                int lProductID;
                int lVariantID;
                try {
                    lProductID = DataTypeFunctions.glCInt(StringFunctions.Split(sProduct, ";")[0]);
                    lVariantID = DataTypeFunctions.glCInt(StringFunctions.Split(sProduct, ";")[1]);
                } catch {
                    Tools.gWriteLog(oClientInfo, "Artikelzuordnung konnte nicht hergestellt werden", "", "");
                    return -1;
                }
                oSalesPos = new SalesOrderPos();

                if (!oSalesPos.gbNew(oClientInfo, dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct)) {
                    Tools.gWriteLog(oClientInfo, "Belegposition konnte nicht erzeugt werden", "", "");
                    return -1;
                }

                if (!SalesOrderPosMethods.gbSetProduct(oClientInfo, oSalesOrder, oSalesPos, lProductID)) {
                    Tools.gWriteLog(oClientInfo, "Artikel konnte nicht geladen werden: " + oItem.SellerSKU, "", "");
                    return -1;
                }

                //-Einzelpreis Bestimmen //Menge != 1 => ItemPrice ist ItemPrice*Qty
                if (oItem.IsSetItemPrice()) {

                    decimal cItemPrice = 0;
                    if (!decimal.TryParse(oItem.ItemPrice.Amount, NumberStyles.AllowDecimalPoint, CultureInfo.GetCultureInfo("en-us"), out cItemPrice))
                        //sonst dezimalkomma wird überlesen und komma string zu komma decimal convert
                        cItemPrice = DataTypeFunctions.gcCCur(StringFunctions.Replace(oItem.ItemPrice.Amount, ".", ",", true));
                    if (oItem.QuantityOrdered > 0)
                        oSalesPos.oMember.set_Prop("Price", cItemPrice / oItem.QuantityOrdered);
                    else
                        oSalesPos.oMember.set_Prop("Price", cItemPrice);
                } else
                    SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, oSalesOrder, oSalesPos);

                oSalesPos.oMember.set_Prop("Quantity", oItem.QuantityOrdered);
                oSalesPos.oMember.set_Prop("AmazonPosID", oItem.OrderItemId);

                // A product counts as serial-tracked or charge-tracked when one of its dimensions
                // has a type flagged IsSerialNumber or IsCharge. When both apply and allocation is
                // on, the serial branch wins.
                bool bHasCharge = false;
                bool bHasSerial = false;
                bHasCharge = DataMethods.gbDBExists(oClientInfo, "d.DimensionID", "tdProductDimensions pd INNER JOIN tdDimensions d ON pd.DimensionID=d.DimensionID INNER JOIN tdDimensionTypes dt ON d.DimensionType=dt.DimensionTypeID",
                                                    "pd.ProductID=" + lProductID.ToString() + " AND dt.IsCharge<>0");
                bHasSerial = DataMethods.gbDBExists(oClientInfo, "d.DimensionID", "tdProductDimensions pd INNER JOIN tdDimensions d ON pd.DimensionID=d.DimensionID INNER JOIN tdDimensionTypes dt ON d.DimensionType=dt.DimensionTypeID",
                                                    "pd.ProductID=" + lProductID.ToString() + " AND dt.IsSerialNumber<>0");

                //-Variantenzuordnung Schritt 1
                if (bLogging) {
                    // Serial allocation: reads up to Quantity serial-number rows of this product
                    // and main variant, optionally limited to the marketplace warehouse, and
                    // groups them by stock variant.
                    if (bHasSerial) {
                        Recordset rsSerials;
                        int lSVariantID = -1;
                        SalesOrderPosVar oSVar = null;
                        string sSSql = "";
                        // ISNULL maps stock rows without a product variant to main variant 0, so a
                        // mapping without a variant matches them.
                        sSSql = "sm.ProductID=" + lProductID.ToString() + " AND ISNULL(pv.MainVariantID,0)=" + lVariantID.ToString();
                        if (rsMarketplace["WarehouseID"].lValue != 0)
                            sSSql = DataTools.gsClauseAnd(sSSql, "sw.WarehouseID=" + rsMarketplace["WarehouseID"].lValue.ToString());
                        // Page 1 with a page size equal to the position quantity caps the number
                        // of serials. Sorting by VariantID keeps each variant's rows together for
                        // the grouping below.
                        rsSerials = DataMethods.grsGetDBRecordsetPage(oClientInfo, 1, oSalesPos.oMember.get_lProp("Quantity"),
                                                                      "sw.VariantID,ssn.IdentGroup",
                                                                      "tdStockMain sm INNER JOIN tdStockWarehouses sw ON sm.StockMainID=sw.StockMainID " +
                                                                      "INNER JOIN tdStockSerialNumbers ssn ON ssn.StockWarehouseID=sw.StockWarehouseID " +
                                                                      "LEFT JOIN tdProductVariants pv ON sm.ProductID=pv.ProductID AND sw.VariantID=pv.VariantID",
                                                                      sSSql, "", "sw.VariantID ASC,ssn.IdentGroup ASC");
                        // Consecutive rows with the same VariantID share one SalesOrderPosVar.
                        // Example: rows (V7, a), (V7, b), (V9, c) give V7 with serials a and b and
                        // quantity 2, then V9 with serial c and quantity 1.
                        while (!rsSerials.EOF) {
                            if (lSVariantID == -1)
                                lSVariantID = rsSerials["VariantID"].lValue;
                            else if (lSVariantID != rsSerials["VariantID"].lValue) {
                                // A new VariantID closes the current group, which is added to the
                                // position before a fresh one is started.
                                oSalesPos.Variants.Add(oSVar);
                                lSVariantID = rsSerials["VariantID"].lValue;
                                oSVar = null;
                            }
                            if (oSVar == null) {
                                oSVar = new SalesOrderPosVar();
                                oSVar.oMember.set_Prop("VariantID", rsSerials["VariantID"].lValue);
                            }

                            oSVar.SerialNumbers.Add(rsSerials["IdentGroup"].lValue);
                            // Each serial raises the group quantity by one.
                            oSVar.oMember.set_Prop("Quantity", oSVar.oMember.get_lProp("Quantity") + 1);
                            rsSerials.MoveNext();
                        }
                        // The last group is added after the loop, because the loop only adds a
                        // group when the VariantID changes.
                        if (oSVar != null) {
                            oSalesPos.Variants.Add(oSVar);
                            oSVar = null;
                        }
                    } else if (bHasCharge) {
                        Recordset rsCharges;
                        // Charge allocation: spreads the position quantity over stock rows in
                        // order of expiration date, creation date and charge ID, so charges that
                        // expire first are used first.
                        decimal cSWQuantity = oSalesPos.oMember.get_cProp("Quantity");
                        SalesOrderPosVar oSVar = null;
                        string sSSql = "";
                        sSSql = "sm.ProductID=" + lProductID.ToString() + " AND ISNULL(pv.MainVariantID,0)=" + lVariantID.ToString();
                        if (rsMarketplace["WarehouseID"].lValue != 0)
                            sSSql = DataTools.gsClauseAnd(sSSql, "sw.WarehouseID=" + rsMarketplace["WarehouseID"].lValue.ToString());
                        // Unlike the serial query, this one has no row limit; the loop stops once
                        // the quantity is covered.
                        rsCharges = DataMethods.grsGetDBRecordset(oClientInfo, "sw.VariantID,sw.WarehouseQuantity", "tdStockMain sm INNER JOIN tdStockWarehouses sw ON sm.StockMainID=sw.StockMainID " +
                                                                                "LEFT JOIN tdProductVariants pv ON sm.ProductID=pv.ProductID AND sw.VariantID=pv.VariantID " +
                                                                                "LEFT JOIN tdDimensionCombinations dc ON sw.VariantID=dc.VariantID " +
                                                                                "LEFT JOIN tdCharges c ON c.ProductID=sm.ProductID AND dc.DimensionValueID=c.ChargeID",
                                                                                sSSql, "", "c.ExpirationDate ASC, c.CreationDate ASC, c.ChargeID ASC");
                        // Example: quantity 5 with rows holding 3 and 4 gives variants with 3 and
                        // 2. If the rows run out first, the variants add up to less than the
                        // position quantity.
                        while (!rsCharges.EOF && cSWQuantity != 0) {
                            decimal cChargeQuantity;
                            // Each row takes the smaller of the remaining quantity and the row's
                            // WarehouseQuantity.
                            if (cSWQuantity <= rsCharges["WarehouseQuantity"].cValue) cChargeQuantity = cSWQuantity;
                            else cChargeQuantity = rsCharges["WarehouseQuantity"].cValue;
                            oSVar = new SalesOrderPosVar();
                            oSVar.oMember.set_Prop("VariantID", rsCharges["VariantID"].lValue);
                            oSVar.oMember.set_Prop("Quantity", cChargeQuantity);
                            oSalesPos.Variants.Add(oSVar);
                            cSWQuantity -= cChargeQuantity;
                            rsCharges.MoveNext();
                        }
                    }
                    else if(lVariantID > 0) {
                        // A product without serials or charges gets its mapped variant with the
                        // full quantity, as in the merchant path.
                        SalesOrderPosVar oSVar = new SalesOrderPosVar();
                        oSVar.oMember.set_Prop("VariantID", lVariantID);
                        oSVar.oMember.set_Prop("Quantity", oItem.QuantityOrdered);
                        oSalesPos.Variants.Add(oSVar);
                        SalesOrderPosMethods.gbRefreshPosVariantsWeight(oClientInfo, oSalesPos);
                    }
                } else {
                    //-Variantenzuordnung
                    if (lVariantID > 0) {
                        // With allocation off, only the mapped variant is used, regardless of
                        // serials or charges.
                        SalesOrderPosVar oSVar = new SalesOrderPosVar();
                        oSVar.oMember.set_Prop("VariantID", lVariantID);
                        oSVar.oMember.set_Prop("Quantity", oItem.QuantityOrdered);
                        oSalesPos.Variants.Add(oSVar);
                        SalesOrderPosMethods.gbRefreshPosVariantsWeight(oClientInfo, oSalesPos);
                    }
                }

                // Same summing as in the merchant path; an exception leaves the sums as far as
                // they got.
                try {
                    cShipmentPrice += Tools.mcGetShipmentPrice(oItem);
                    cShipmentDiscount += Tools.mcGetShipmentDiscount(oItem);
                    cPromotionDiscount += Tools.mcGetPromotionDiscount(oItem);
                } catch {
                }

                oSalesOrder.Positions.bAdd(oSalesPos);
            }

            // Returns 0 only for an empty item list, before any cost line is added or anything is
            // saved.
            if (oSalesOrder.Positions.lCount() == 0)
                return 0; //Amazonbestellung mit Rabatt ohne echten Artikel

            if (cShipmentPrice > 0)
                Tools.gbAddShipmentCosts(oClientInfo, oSalesOrder, cShipmentPrice);

            if (cShipmentDiscount > 0)
                Tools.gbAddShipmentDiscount(oClientInfo, oSalesOrder, cShipmentDiscount, mlMarketplaceID);

            if ( cPromotionDiscount > 0 )
                Tools.gbAddPromotionDiscount(oClientInfo, oSalesOrder, cPromotionDiscount, mlMarketplaceID);


            int lNewID = 0;
            bool bFallbackShippingCosts = false;
            SalesOrderMethods.gbRenumberPos(oClientInfo, oSalesOrder);
            oValues = new DynamicObject();
            oValues.set_Prop("AmazonOrderID", oAmazonOrder.AmazonOrderId);
            oValues.set_Prop("SalesOrder", oSalesOrder);
            oValues.set_Prop("AmazonOrder", oAmazonOrder);
            oValues.set_Prop("AmazonOrderItems", lsItems);
            // SaveSalesOrder handlers may replace the order, as in the merchant path.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesAmazon", "SaveSalesOrder", "", oValues);
            oSalesOrder = (SalesOrder) oValues.get_oProp("SalesOrder");
            //Tax Class and product differences => try to save normal
            try{ 
                // Same two-step save as mlCreateAmazonOrder: true first, then false after an
                // exception or a 0 result, with bFallbackShippingCosts marking the second attempt.
                lNewID = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, true); 
            } catch { }
            if(lNewID == 0) {
                oClientInfo.LogSysEvent("Message Amazon Save: " +  oClientInfo.oErrors.sErrText());
                lNewID = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, false);
                bFallbackShippingCosts = true;
            }


            // Both saves returning 0 gives -1 and leaves the staging row without a SalesOrderID,
            // so the order is tried again later.
            if (lNewID == 0) {
                Tools.gWriteLog(oClientInfo, "Belege konnte nicht erzeugt werden", "AmazonOrders", oAmazonOrder.AmazonOrderId);
                return -1;
            }

            oValues.set_Prop("AmazonOrderID", oAmazonOrder.AmazonOrderId);
            oValues.set_Prop("SalesOrder", oSalesOrder);
            oValues.set_Prop("AmazonOrder", oAmazonOrder);
            oValues.set_Prop("AmazonOrderItems", lsItems);
            // The after-event receives the fallback flag as a string parameter, as in the merchant
            // path.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "SalesAmazon", "CreateSalesOrder", DataTypeFunctions.gsCStr(bFallbackShippingCosts), oValues);

            // Same notification task for fallback saves: marketplace NotificationUser first, then
            // the global property.
            if (bFallbackShippingCosts) {
                string sUser = DataMethods.gsGetDBValue(oClientInfo, "NotificationUser", "tdAmazonMarketPlaces", "MarketplaceID=" + mlMarketplaceID.ToString());
                if (string.IsNullOrEmpty(sUser))
                    sUser = Tools.gsGetAmazonProperty(oClientInfo, "NotificationUser");
                if (!string.IsNullOrEmpty(sUser)) {
                    string sLanguage = DataMethods.gsGetDBValue(oClientInfo, "UserLanguage", "tsUsers", "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), "D");
                    Tasks.glCreateEntityTask(oClientInfo, Dictionary.gsTranslate(oClientInfo, "Amazonbestellung konnte nicht verarbeitet werden", sLanguage), sUser, "SalesOrders", lNewID);
                }
            }

            try {
                // Besides the sales order ID, the staging header is marked with IsFBAOrder=-1.
                // Exceptions from these updates are ignored.
                DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrders", "SalesOrderID=" + lNewID + ",IsFBAOrder=-1", "AmazonOrderID=" + DataTools.gsStr2Sql(oAmazonOrder.AmazonOrderId));
                foreach (SalesOrderPos oSalesOrderPos in oSalesOrder.Positions) {
                    if(oSalesOrderPos.oMember.get_lProp("OrderPosID") > 0)
                        DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrderPos", "SalesOrderPosID=" + oSalesOrderPos.oMember.get_lProp("OrderPosID") + ",SalesMainPosID=" + oSalesOrderPos.oMember.get_lProp("MainPosID"), "AmazonOrderItemCode=" + DataTools.gsStr2Sql(oSalesOrderPos.oMember.get_sProp("AmazonPosID")));

                }
            } catch {
            }

            // Unlike mlCreateAmazonOrder, no pause follows before returning.
            return lNewID;
        }

    }
}
