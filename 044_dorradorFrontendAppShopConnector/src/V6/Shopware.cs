/*
 * Connects the ERP to a Shopware 6 shop over REST, implementing IShopConnector for connection
 * checks, order retrieval and import, sales order creation, order status updates, catalog and
 * product export, and stock updates. Every operation loads the shop's ShopConnectorConfig by shop
 * ID, builds a fresh RestService from it, and passes the work to an adapter or resource
 * (OrderAdapter, ProductAdapter, CategoryResource, ProductResource). The class keeps no fields, so
 * calls share no state beyond the database and the shop. The order flow runs in three steps:
 * gbGetOrderList returns shop order IDs, gbImportOrder stores one as a connector order, and
 * gbCreateSalesOrder turns that connector order into a sales order, choosing addresses from the
 * shop or from the stored customer. Catalog export creates or updates a shop category and records
 * the link in ShopConnectorCatalog. Most failures are written to the connector log and reported as
 * false, 0 or an error string instead of being rethrown.
 */
using dorrador.TalsaLor.Sales.Orders;
using dorrador.FrontendApp.ShopConnector;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Adapter;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Category;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Order;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Product;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Resource;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6
{
    /// <summary>
    /// Stateless: each public method takes the ClientInfo and reads its shop ID from its arguments,
    /// so one instance can serve several shops.
    /// </summary>
    public class Shopware : IShopConnector
    {
        #region Interfaceschnittstelle

        /// <summary>
        /// Returns true without doing anything. No connection is held between calls, because each
        /// method builds its own RestService.
        /// </summary>
        public bool gbDisconnect(ClientInfo oClientInfo)
        {
            return true;
        }

        /// <summary>
        /// Builds a new RestService from the configuration stored for this shop. Every public
        /// method calls this per operation, so configuration changes take effect on the next call.
        /// </summary>
        protected RestService GetRestService(ClientInfo oClientInfo, int lShopID)
        {
            ShopConnectorConfig shopConnectorConfig = new ShopConnectorConfig();
            shopConnectorConfig.bLoad(oClientInfo, lShopID);

            RestService service = new RestService(shopConnectorConfig);

            return service;
        }

        /// <summary>
        /// Returns the literal "OK" on success; any other return value is an error text. Success
        /// means a one-item product request to the shop API was answered successfully. The outcome
        /// is logged in both cases.
        /// </summary>
        public string gsCheckConnection(ClientInfo oClientInfo, int lShopID)
        {
            // The translated default message is what callers receive on failure, unless the
            // response carries its own error message.
            string errorMessage = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbindungsaufbau. ");

            try
            {
                RestService service = GetRestService(oClientInfo, lShopID);
                // limit=1 keeps the probe response small; only the success flag is read.
                IRestResponse response = service.Request(oClientInfo, lShopID, Method.GET, "v3/product/?limit=1");

                if (response.IsSuccessful)
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Verbindung hergestellt", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                    return "OK";
                }

                // If the response has no error message of its own (for example a plain HTTP error
                // status), the translated default is kept, and the status code is appended only in
                // the log entry.
                if (response.ErrorMessage != null)
                {
                    errorMessage = response.ErrorMessage;
                }
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, errorMessage + " - Status: " + response.StatusCode.ToString(), null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            catch (Exception ex)
            {
                // Exception text goes only into the log; the caller still gets the translated
                // default message.
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, errorMessage + ex.Message, null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            return errorMessage;
        }

        /// <summary>
        /// Connecting is the same as checking the connection; no session is opened.
        /// </summary>
        public string gsConnect(ClientInfo oClientInfo, int lShopID)
        {
            return gsCheckConnection(oClientInfo, lShopID);
        }

        #endregion 
        #region Auftrag

        #region Bestellimport- und abholung
        /// <summary>
        /// sParams is "shopID;updatedAtStart". It must contain a semicolon, because index [1] is
        /// read before the try block, so a malformed string throws to the caller. Returns false
        /// only when an exception is caught. An empty result is logged as information and still
        /// returns true.
        /// </summary>
        public bool gbGetOrderList(ClientInfo oClientInfo, string sParams, ref string sOrderList)
        {
            DateTime? dtUpdatedAtStart = null;
            DateTime? dtImportStartDate = null;
            int lShopID = DataTypeFunctions.glCInt(sParams.Split(';')[0]);
            string sUpdatedAtStart = sParams.Split(';')[1];

            try
            {
                ShopConnectorConfig config = new ShopConnectorConfig();
                config.bLoad(oClientInfo, lShopID);
                // ImportOrderStateIDs is passed unchanged to OrderAdapter.GetList to filter orders
                // by state.
                string sOrderStates = config.oMember.get_sProp("ImportOrderStateIDs");
                if (!String.IsNullOrEmpty(config.oMember.get_sProp("OrderImportFromDate")))
                {
                    // The configured earliest import date is parsed with DateTime.Parse under the
                    // current culture; an unparsable value throws and is caught below.
                    dtImportStartDate = DateTime.Parse(config.oMember.get_sProp("OrderImportFromDate"));
                }
                if (!String.IsNullOrEmpty(sUpdatedAtStart))
                {                   
                    // An empty second parameter leaves dtUpdatedAtStart null.
                    dtUpdatedAtStart = DateTime.Parse(sUpdatedAtStart);
                }
                // Lifted comparison on nullable dates: if either side is null the result is false.
                // Example: config date 2023-05-01 and passed date 2023-04-01 gives 2023-05-01.
                // With an empty passed date the config date is not applied, and the start stays
                // null.
                if (dtImportStartDate > dtUpdatedAtStart)
                {
                    dtUpdatedAtStart = dtImportStartDate;
                }

                // The adapter receives its own RestService; GetList returns the order list as a
                // string, and empty means nothing was found.
                OrderAdapter orderAdapter = new OrderAdapter(oClientInfo, lShopID, GetRestService(oClientInfo, lShopID));
                sOrderList = orderAdapter.GetList(oClientInfo, lShopID, sOrderStates, dtUpdatedAtStart);

                if (!String.IsNullOrEmpty(sOrderList))
                {
                    return true;
                }
                else
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Es wurden keine Bestellungen gefunden.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                }
            }
            catch (Exception ex)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Bestellungen konnten nicht abgeholt werden. Ein Fehler ist aufgetreten.", ex, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }

            // Reached only after the "no orders" branch, so finding no orders still counts as
            // success.
            return true;
        }
        #endregion

        #region Bestellimport-SalesOrder
        /// <summary>
        /// Creates an ERP sales order from an already imported connector order. Returns true both
        /// when the order is created and when it is deliberately skipped (cancelled or later state,
        /// or a sales order already referencing this connector order). Returns false when loading,
        /// fetching or saving fails.
        /// </summary>
        public bool gbCreateSalesOrder(ClientInfo oClientInfo, int lConnectorOrderID)
        {
            //Bestellung aus dem ConnectorOrder laden
            ShopConnectorOrder connectorOrder = new ShopConnectorOrder();
            if (!connectorOrder.bLoad(oClientInfo, lConnectorOrderID))
            {
                // Adds the error to the client error list rather than the shop log, because the
                // shop ID is not yet known here.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Bestelldaten konnten nicht geladen werden."));
                return false;
            }

            int lShopID = connectorOrder.oMember.get_lProp("ShopID");
            string sShopOrderID = connectorOrder.oMember.get_sProp("ShopOrderID");

            //Inaktive Bestellstati nicht anlegen.
            if (connectorOrder.oMember.get_lProp("OrderState") >= (int)wfEnumOrderState.wfOrderStateCanceled)
            {
                // Skipping counts as success, so the caller does not retry cancelled orders.
                return true;
            }

            // Vorhandenen ConnectorOrderIDs aus tdSalesOrders berücksichtigen.
            // Wenn vorhanden, dann kommt der Fehler „Eindeutiger Index 'tdSalesOrders_IDX03_0' für Tabelle 'tdSalesOrders'“
            // Der Clearing Process wird abgebrochen. Der Fehler muss im Log sein.
            if (DataMethods.gbDBExists(oClientInfo, "ReferenceConnectorOrderID", "tdSalesOrders", $"ReferenceConnectorOrderID={lConnectorOrderID.ToString()}"))
            {
                // Returning true here prevents a second sales order for the same connector order.
                return true;
            }

            ShopConnectorConfig noID = new ShopConnectorConfig();
            noID.bLoad(oClientInfo, lShopID);

            // GuestCustomerUsage value 1, together with a guest order, selects the shop addresses
            // further down.
            int guestCustomerUsage = noID.oMember.get_lProp("GuestCustomerUsage");
            int guestCustomerID = noID.oMember.get_lProp("GuestCustomerID");
            bool isMatchCustomerConfig = noID.oMember.get_sProp("SalesOrderImportCustomerConfig") == "0"; // 0 ist der "Debitor-Anschriftentausch", 1 ist "keinen Anschriftentausch"
            var isB2B = false;
            // 1 means a billing address with a company name counts as B2B, 2 means a VAT ID counts
            // as B2B; any other value leaves isB2B false.
            int b2cb2bDifferentiationConfig = noID.oMember.get_lProp("B2CB2BDifferentiationConfig");


            // The sales order is initialised from the connector order before the shop is queried;
            // a null result is checked only after the shop order has been fetched.
            SalesOrder oSalesOrder = ShopConnectorSalesOrder.binitSalesOrder(oClientInfo, connectorOrder);
            OrderAdapter adapter = new OrderAdapter(oClientInfo, lShopID, GetRestService(oClientInfo, lShopID));
            try
            {
                string errorMessage = null;
                List<Parameter> orderParameters = new List<Parameter>();
                // These association parameters ask the API to embed the customer, address
                // countries, shipping method, payment method and line item products in one order
                // response, so the address and delivery lookups below need no further requests.
                orderParameters.Add(new Parameter("associations[orderCustomer][associations][customer][]", null, ParameterType.GetOrPost));
                orderParameters.Add(new Parameter("associations[addresses][associations][country][]", null, ParameterType.GetOrPost));
                orderParameters.Add(new Parameter("associations[deliveries][associations][shippingMethod][]", null, ParameterType.GetOrPost));
                orderParameters.Add(new Parameter("associations[transactions][associations][paymentMethod][]", null, ParameterType.GetOrPost));
                orderParameters.Add(new Parameter("associations[lineItems][associations][product][]", null, ParameterType.GetOrPost));
                // Get reports problems through errorMessage. A null or ID-less order returns false
                // without a log entry from this method.
                OrderEntity oShopOrder = adapter.OrderResource.Get(oClientInfo, lShopID, sShopOrderID, ref errorMessage, orderParameters);

                if (oShopOrder == null || String.IsNullOrEmpty(oShopOrder.Id))
                {
                    return false;
                }

                // Find returns null if no address matches BillingAddressId. The company and vatId
                // reads below would then throw, which the catch logs as a failure.
                Address oBillingAddress = oShopOrder.Addresses.Find(a => a.id == oShopOrder.BillingAddressId);
                // First() throws on an order without deliveries; the ?. only guards a null first
                // element. The exception ends in the catch and returns false.
                Address oShippingAddress = oShopOrder.Addresses.Find(a => a.id == oShopOrder.Deliveries.First()?.shippingOrderAddressId);

                switch (b2cb2bDifferentiationConfig)
                {
                    case 1: //Firmenname muss vorhanden sein
                        // Company name present, so the order is B2B under setting 1.
                        if (!String.IsNullOrEmpty(oBillingAddress.company))
                        {
                            isB2B = true;
                        }
                        break;
                    case 2: //USt-ID muss vorhanden sein
                        // VAT ID present, so the order is B2B under setting 2.
                        if (!String.IsNullOrEmpty(oBillingAddress.vatId))
                        {
                            isB2B = true;
                        }
                        break;
                }

                if (oSalesOrder == null)
                {
                    return false;
                }

                // Both addresses are mapped with the order email and the B2B flag. Shipping and
                // billing differ only in the address type passed in.
                DynamicObject oShippingAddressMapped = adapter.moMapAddress(oClientInfo, lShopID, oShippingAddress, oShopOrder.OrderCustomer.email, isB2B, Entities.Customer.Address.AddressType.Shipping);
                DynamicObject oPaymentAddressMapped = adapter.moMapAddress(oClientInfo, lShopID, oBillingAddress, oShopOrder.OrderCustomer.email, isB2B, Entities.Customer.Address.AddressType.Billing);

                //Leerzeichen und Ähnliches aus den Felder entfernen, um sicher zugehen, dass keine Leerfelder da sind.
                oShippingAddressMapped = ShopConnectorTools.goFormatAddress(oClientInfo, lShopID, oShippingAddressMapped, isB2B);                
                // Formatting runs on both mapped addresses before any of their fields are read
                // below.
                oPaymentAddressMapped = ShopConnectorTools.goFormatAddress(oClientInfo, lShopID, oPaymentAddressMapped, isB2B);

                // A missing OrderCustomer counts as a guest.
                bool isGuestOrder = oShopOrder.OrderCustomer?.customer.guest ?? true;

                // Shop addresses are copied when the order is a guest order and GuestCustomerUsage
                // is 1, or whenever the setting is not "0". Example: a registered customer with
                // setting "0" takes the else branch; a guest with GuestCustomerUsage 0 and setting
                // "0" also takes the else branch.
                if ((isGuestOrder && guestCustomerUsage == 1) || !isMatchCustomerConfig)
                {
                    // Anschriften aus der Shopbestellung übernehmen
                    oSalesOrder.oMember.set_Prop("VATNumber", oBillingAddress.vatId);

                    // Only Name1, Name2, Street, PostalCode, City and Country are copied; the
                    // fourth address argument is passed as null.
                    SalesOrderMethods.gbSetDeliveryAddress(oClientInfo, ref oSalesOrder,
                        oShippingAddressMapped.get_sProp("Name1", ""),
                        oShippingAddressMapped.get_sProp("Name2", ""),
                        oShippingAddressMapped.get_sProp("Street", ""),
                        null,
                        oShippingAddressMapped.get_sProp("PostalCode", ""),
                        oShippingAddressMapped.get_sProp("City", ""),
                        oShippingAddressMapped.get_sProp("Country", ""));

                    SalesOrderMethods.gbSetPaymentAddress(oClientInfo, ref oSalesOrder,
                        oPaymentAddressMapped.get_sProp("Name1", ""),
                        oPaymentAddressMapped.get_sProp("Name2", ""),
                        oPaymentAddressMapped.get_sProp("Street", ""),
                        null,
                        oPaymentAddressMapped.get_sProp("PostalCode", ""),
                        oPaymentAddressMapped.get_sProp("City", ""),
                        oPaymentAddressMapped.get_sProp("Country", ""));
                }
                else
                {
                    // Customer-based path: the shipping address comes from the stored connector
                    // order and not from the shop order.
                    ShopConnectorSalesOrder.gbSetSalesOrderShippingAddress(oClientInfo, ref oSalesOrder, lConnectorOrderID);

                    // RechnungsAnschrift
                    // prüfen, ob Rechnungsanschrift 100% stimmt, wenn nicht, dann ersetzen
                    int lCustomerAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + connectorOrder.oMember.get_lProp("CustomerID").ToString());
                    // The customer's stored address is compared with the mapped shop billing
                    // address; only a mismatch replaces the payment address on the order.
                    var pamenAddressMatch = mbMatchAddressPayment(oClientInfo, lCustomerAddressID, lShopID, oPaymentAddressMapped);
                    if (!pamenAddressMatch)
                    {
                        SalesOrderMethods.gbSetPaymentAddress(oClientInfo, ref oSalesOrder,
                             oPaymentAddressMapped.get_sProp("Name1", ""),
                             oPaymentAddressMapped.get_sProp("Name2", ""),
                             oPaymentAddressMapped.get_sProp("Street", ""),
                             null,
                             oPaymentAddressMapped.get_sProp("PostalCode", ""),
                             oPaymentAddressMapped.get_sProp("City", ""),
                             oPaymentAddressMapped.get_sProp("Country", ""));
                    }
                }

                // Reached only after the address steps finish without an exception. The method
                // then returns true at the end.
                SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, false);
            }
            catch (Exception ex)
            {
                // Any exception from the shop call, the address handling or the save is logged
                // with the connector order ID and returns false.
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Abfragen des Anlegen des Belegs. (ShopConnectorOrderID:'" + lConnectorOrderID.ToString() + "'", ex, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }
            return true;
        }

        /// <summary>
        /// sParams is "shopID;shopOrderID" and is split before the try block. On success
        /// lConnectorOrderID receives the new connector order ID, and the return value is true only
        /// when that ID is greater than 0.
        /// </summary>
        public bool gbImportOrder(ClientInfo oClientInfo, string sParams, ref int lConnectorOrderID)
        {
            int lShopID = DataTypeFunctions.glCInt(sParams.Split(';')[0]);
            string sShopOrderID = sParams.Split(';')[1];

            ShopConnectorConfig oConfig = new ShopConnectorConfig();
            oConfig.bLoad(oClientInfo, lShopID);

            // Explicit defaults of 0 and "" apply when a setting is missing, unlike
            // gbCreateSalesOrder, which reads the same keys without defaults.
            int guestCustomerUsage = oConfig.oMember.get_lProp("GuestCustomerUsage", 0);
            int guestCustomerID = oConfig.oMember.get_lProp("GuestCustomerID", 0);
            int b2cb2bDifferentiationConfig = oConfig.oMember.get_lProp("B2CB2BDifferentiationConfig", 0);
            bool isMatchCustomerConfig = oConfig.oMember.get_sProp("SalesOrderImportCustomerConfig", "") == "0"; // 0 ist der "Debitor-Anschriftentausch", 1 ist "keinen Anschriftentausch"
            // The product assignment field and attribute are passed to the adapter to match shop
            // line items to ERP products.
            string productAssignmentField = oConfig.oMember.get_sProp("ProductAssignmentField", "");
            string productAssignmentAttribute = oConfig.oMember.get_sProp("ProductAssignmentAttribute", "");

            bool bImportOrder = false;

            try
            {
                OrderAdapter orderAdapter = new OrderAdapter(oClientInfo, lShopID, GetRestService(oClientInfo, lShopID));
                // Import does the whole transfer; all configuration read above is passed as
                // arguments, so the adapter does not reload it.
                lConnectorOrderID = orderAdapter.Import(oClientInfo, lShopID, sShopOrderID, b2cb2bDifferentiationConfig, guestCustomerUsage, isMatchCustomerConfig, guestCustomerID, productAssignmentField, productAssignmentAttribute);

                if (lConnectorOrderID > 0)
                {
                    bImportOrder = true;
                }
            }
            catch (Exception ex)
            {
                // If Import threw, lConnectorOrderID still holds the value the caller passed in,
                // and that value is what appears in the log.
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport -  (ConnectorOrderID: " + lConnectorOrderID.ToString() + ")", ex, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            return bImportOrder;
        }

        #endregion

        #region Auftrag bearbeiten
        /// <summary>
        /// Returns true without contacting the shop.
        /// </summary>
        public bool gbInvoiceOrder(ClientInfo oClientInfo, DynamicObject oParams)
        {
            return true;
        }

        /// <summary>
        /// Returns true without contacting the shop.
        /// </summary>
        public bool gbShipOrder(ClientInfo oClientInfo, DynamicObject oParams)
        {
            return true;
        }

        /// <summary>
        /// Expects ShopID, ShopOrderID and OrderStateID in oParams. The new state is sent to the
        /// shop first, and only then stored on the local connector order.
        /// </summary>
        public bool gbSetOrderStateOrder(ClientInfo oClientInfo, DynamicObject oParams)
        {
            int lShopID = oParams.get_lProp("ShopID");
            string sShopOrderID = oParams.get_sProp("ShopOrderID");
            int lOrderStateID = oParams.get_lProp("OrderStateID");

            ShopConnectorConfig config = new ShopConnectorConfig();
            config.bLoad(oClientInfo, lShopID);

            ShopConnectorConfigProperties shopProperties = new ShopConnectorConfigProperties();
            shopProperties.bLoad(oClientInfo, lShopID);

            // The connector order ID and shop order number are looked up by shop order ID and shop
            // ID; gs2Sql formats the shop order ID for the SQL clause.
            int lConnectorOrderID = DataMethods.glGetDBValue(oClientInfo, "ConnectorOrderID", "tdSCOrders",
                $"ShopOrderID = {sShopOrderID.gs2Sql()} AND ShopID = {lShopID}");

            string sShopOrderNumber = DataMethods.gsGetDBValue(oClientInfo, "ShopOrderNumber", "tdSCOrders",
                $"ShopOrderID = {sShopOrderID.gs2Sql()} AND ShopID = {lShopID}");

            try
            {
                OrderAdapter adapter = new OrderAdapter(oClientInfo, lShopID, GetRestService(oClientInfo, lShopID));

                //Ergebnisparameter für Schnittstelle aufbauen
                DynamicObject oResult = new DynamicObject();
                oResult.set_Prop("ShopID", lShopID.ToString());
                oResult.set_Prop("ShopOrderID", sShopOrderID);

                // The whole oParams object goes to the adapter. If the shop update fails, the
                // local record is not touched and false is returned.
                if (!adapter.SetOrderState(oClientInfo, oParams))
                {
                    return false;
                }

                //Order aus der Datenbank laden und Stati setzen
                ShopConnectorOrder connectorOrder = new ShopConnectorOrder();
                // When this load or the save below fails, the shop already carries the new state
                // while the local order keeps the old one.
                if (!connectorOrder.bLoad(oClientInfo, lConnectorOrderID))
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Setzen des Bestellstatus ({sShopOrderNumber}). Connector-Order konnte nicht aus der Datenbank geladen werden.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    return false;
                }

                //Shopstatus setzen
                connectorOrder.oMember.set_Prop("OrderState", lOrderStateID);

                //Bestellung speichern 
                if (!connectorOrder.bSave(oClientInfo))
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Speichern des Bestellstatus ({sShopOrderNumber}) in die Datenbank.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    return false;
                }
            }

            catch (Exception ex)
            {
                // Any exception, including one from the adapter, is logged with the shop order
                // number and returns false.
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Setzen des Auftragsstatus der Rechnung im Shopsystem ({sShopOrderNumber}). ", ex, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when a row exists in tdAddresses for lAddressID and its Name1, Name2,
        /// Street, PostalCode and City each equal the mapped payment address exactly. String.Equals
        /// here is ordinal and case-sensitive, so "Hauptstr. 1" and "Hauptstrasse 1" differ.
        /// Country is not compared. A missing row returns false.
        /// </summary>
        public bool mbMatchAddressPayment(ClientInfo oClientInfo, int lAddressID, int lShopID, DynamicObject oPaymentAddress)
        {
            Recordset oCustomer = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", $"AddressID={lAddressID}");

            if (!oCustomer.EOF)
            {
                if (!oCustomer.get_Item("Name1").sValue.Equals(oPaymentAddress.get_sProp("Name1")))
                    return false;
                if (!oCustomer.get_Item("Name2").sValue.Equals(oPaymentAddress.get_sProp("Name2")))
                    return false;
                if (!oCustomer.get_Item("Street").sValue.Equals(oPaymentAddress.get_sProp("Street")))
                    return false;
                if (!oCustomer.get_Item("PostalCode").sValue.Equals(oPaymentAddress.get_sProp("PostalCode")))
                    return false;
                if (!oCustomer.get_Item("City").sValue.Equals(oPaymentAddress.get_sProp("City")))
                    return false;
            }
            else
            {
                return false;
            }
            return true;
        }
        #endregion

        #endregion

        #region Katalog

        /// <summary>
        /// Deletes only the shop category named by ShopCatalogID and logs a failure. There is no
        /// try block, so exceptions from the service reach the caller.
        /// </summary>
        public bool gbDeleteCatalog(ClientInfo oClientInfo, DynamicObject oParams)
        {
            int lShopID = oParams.get_lProp("ShopID");
            string sShopCatalogID = oParams.get_sProp("ShopCatalogID");

            RestService service = GetRestService(oClientInfo, lShopID);
            CategoryResource categoryResource = new CategoryResource(service);
            if (!categoryResource.Delete(oClientInfo, lShopID, sShopCatalogID))
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Löschen des Katalogs ({sShopCatalogID})", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Schreibt einen Katalog im Shop und im ShopConnector
        /// </summary>
        public int glExportCatalog(ClientInfo oClientInfo, DynamicObject oParams)
        {
            // Returns 1 when the catalog was created or updated in the shop and recorded in the
            // connector. Returns 0 on any caught failure, and also when no parent category can be
            // determined; that case writes no log entry.
            Recordset rsCatalog;
            string sCatalogName = string.Empty;
            string sCatalogDesc = string.Empty;
            string sCatalogTree;

            int lShopID = oParams.get_lProp("ShopID");
            int lCatalogID = oParams.get_lProp("CatalogID");
            string sRootCatalogID = oParams.get_sProp("RootCatalogID");
            string sShopCatalogID = string.Empty;
            string sNewCatalogParentID = string.Empty;

            // This local is always true, so an existing connector catalog is always updated in the
            // shop.
            bool bUpdateProductAssignmentOnMatch = true;

            try
            {
                ShopConnectorConfig shopConfig = new ShopConnectorConfig();
                if (!shopConfig.bLoad(oClientInfo, lShopID))
                {
                    throw new Exception(" Fehler beim Laden der ShopConfiguration");
                }

                // A missing catalog row throws into the catch, which logs and returns 0.
                rsCatalog = DataMethods.grsGetDBRecordset(oClientInfo, "CatalogName, CatalogDesc, CatalogTree", "tdProductCatalogs", $"CatalogID={lCatalogID}");
                if (rsCatalog.EOF)
                    throw new Exception($"Fehler beim Lesen der Katalogdaten aus der Datenbank.");

                sCatalogTree = rsCatalog.get_Item("CatalogTree").sValue;
                sCatalogName = rsCatalog.get_Item("CatalogName").sValue;
                sCatalogDesc = rsCatalog.get_Item("CatalogDesc").sValue;

                    // An explicit RootCatalogID overrides the parent derived from the catalog
                    // tree.
                    if (!String.IsNullOrEmpty(sRootCatalogID))
                        sNewCatalogParentID = sRootCatalogID;
                    else
                        sNewCatalogParentID = ShopConnectorCatalogFunctions.gsGetShopCatalogParentID(oClientInfo, lShopID, sCatalogTree, lCatalogID);     
                

                // Without a parent ID the catalog cannot be placed in the shop, so the method
                // returns 0 silently.
                if (String.IsNullOrEmpty(sNewCatalogParentID))
                    return 0;

                // The position within the parent's level comes from the catalog tree string and is
                // stored on the connector catalog.
                int lShopLevelCatalogPosition = ShopConnectorCatalogFunctions.glGetCatalogLevelPosition(sCatalogTree); 

                //Connector-Katalog Objekt zuweisen
                ShopConnectorCatalog oCatalog = new ShopConnectorCatalog();

                // Connector-Katalog laden
                if (!oCatalog.bLoad(oClientInfo, lShopID, lCatalogID.ToString()))
                {
                    // Wenn Attributmatching auf dem Katalog
                    // Prüfen ob es dazu einen Shop-Katalog gibt - sShopCatalogID eruieren
                    string sCatalogAssignmentField = shopConfig.oMember.get_sProp("CatalogAssignmentField");
                    // Matching by attribute: the shop category ID may already be stored in a
                    // catalog attribute, which lets an existing shop category be reused instead of
                    // creating a duplicate.
                    if (sCatalogAssignmentField.Equals("Attribute"))
                    {
                        string sCatalogAssignmentAttribute = shopConfig.oMember.get_sProp("CatalogAssignmentAttribute");
                        // A missing attribute name is only logged; the flow continues, and
                        // sShopCatalogID stays empty, so a new category is created below.
                        if (String.IsNullOrEmpty(sCatalogAssignmentAttribute))
                        {
                            // Abbrechen und Logeintrag anlegen
                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim der Katalogübertragung. Kennzeichen für das Matching nicht gefüllt.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                        }
                        else
                        {
                            // Reads column ATTR_<attribute name> from tdAttributeValues for this
                            // catalog's record; the EntityID condition limits the row to that
                            // entity.
                            sShopCatalogID = DataMethods.gsGetDBValue(oClientInfo, $"ATTR_{sCatalogAssignmentAttribute}", "tdAttributeValues", $"RecordID={ lCatalogID }" + " AND EntityID=2100");

                            if (!String.IsNullOrEmpty(sShopCatalogID))
                            {
                                RestService oService = GetRestService(oClientInfo, lShopID);
                                CategoryResource oCategoryResource = new CategoryResource(GetRestService(oClientInfo, lShopID));
                                // Checks that the category exists in the shop. If it does, its ID
                                // is used and its parent replaces the computed parent. If it does
                                // not, the attribute value is kept as the shop ID, so no new
                                // category is created.
                                CategoryEntity oCategoryEntity = oCategoryResource.Get(oClientInfo, lShopID, sShopCatalogID);

                                if (oCategoryEntity != null)
                                {
                                    sShopCatalogID = oCategoryEntity.Id;
                                    sNewCatalogParentID = oCategoryEntity.ParentId;
                                }
                            }
                        }
                    }
                    // Wenn kein Shopkatalog gefunden, dann ein neuen Shop-Katalog anlegen, ansonsten bestehenden sCatalogID verwenden
                    if (sShopCatalogID.bIsNullOrEmpty())
                    {
                        // Reached when no connector catalog exists and no ID came from an
                        // attribute; returns null if the shop configuration cannot be loaded.
                        sShopCatalogID = msCreateCatalogEntry(oClientInfo, lShopID, lCatalogID, sCatalogName, sCatalogDesc, sNewCatalogParentID);
                    }

                    // A null or empty ID after creation aborts into the catch, before any
                    // connector record is written.
                    if (sShopCatalogID.bIsNullOrEmpty())
                        throw new Exception($"Fehler beim Anlegen des Katalogs im Shop.");

                    // Katalog im Connector anlegen
                    oCatalog.oMember.set_Prop("CatalogID", lCatalogID);
                    // The connector record links the ERP CatalogID to the shop category and stores
                    // the parent and position, so later exports take the update branch.
                    oCatalog.oMember.set_Prop("ShopID", lShopID);
                    oCatalog.oMember.set_Prop("ShopCatalogID", sShopCatalogID);
                    oCatalog.oMember.set_Prop("ShopLevelParentID", sNewCatalogParentID);
                    oCatalog.oMember.set_Prop("ShopLevelParentPosition", lShopLevelCatalogPosition);
                    oCatalog.oMember.set_Prop("SyncDate", DateTime.Now);
                    if (!oCatalog.bInsert(oClientInfo))
                        throw new Exception($"Fehler beim Anlegen des Katalogs in der Datenbank.");
                }
                else
                {
                    // Update branch: the stored ShopCatalogID is sent with the current name,
                    // description and parent. An empty ID in the response counts as a failure.
                    if (bUpdateProductAssignmentOnMatch)
                    {
                        if (String.IsNullOrEmpty(msUpdateCatalogEntry(oClientInfo, lShopID, sCatalogName, sCatalogDesc, lCatalogID, oCatalog.oMember.get_sProp("ShopCatalogID"), sNewCatalogParentID)))
                            throw new Exception($"Fehler bei der Aktualisierung der Katalogdaten im Shop.");

                        // The parent and position are refreshed locally only after the shop update
                        // succeeded.
                        oCatalog.oMember.set_Prop("ShopLevelParentID", sNewCatalogParentID);
                        oCatalog.oMember.set_Prop("ShopLevelParentPosition", lShopLevelCatalogPosition);
                        oCatalog.oMember.set_Prop("SyncDate", DateTime.Now);
                        if (!oCatalog.bSave(oClientInfo))
                            throw new Exception($"Fehler bei der Aktualisierung der Katalogdaten in der Datenbank.");
                    }

                    sShopCatalogID = oCatalog.oMember.get_sProp("ShopCatalogID");
                }
            }
            catch (Exception ex)
            {
                // Every failure in this method ends here with the catalog name and ID in the log,
                // and the caller receives 0.
                string errorMessage = $"Fehler beim Export des Katalogs. Katalogname={sCatalogName} CatalogID={lCatalogID}";
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, errorMessage, ex, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return 0;
            }

            return 1;
        }

        #endregion

        #region Kataloghilfsfunktionen

        /// <summary>
        /// Erzeugt einen neuen Katalog im Shopbackend
        /// </summary>
        protected string msCreateCatalogEntry(ClientInfo oClientInfo, int lShopID, int lCatalogID, string sCatalogName, string sCatalogDesc, string sShopCatalogParentID)
        {
            // Configuration is loaded only to confirm it exists. Returning null makes
            // glExportCatalog throw its "create failed" error.
            ShopConnectorConfig oShopConfig = new ShopConnectorConfig();
            if (!oShopConfig.bLoad(oClientInfo, lShopID))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden der ShopConfiguration"));
                return null;
            }

            // Übersetzungen holen
            Dictionary<string, TranslationEntity> oTranslations = moGetCatalogTranslations(oClientInfo, lCatalogID, lShopID, sCatalogName);

            // The shop's default language is the tdSCShopLanguages row flagged with
            // ShopDefaultLanguage = -1; its ShopValue matches the translation dictionary keys.
            string sDefaultLanguageID = DataMethods.gsGetDBValue(oClientInfo, "ShopValue", "tdSCShopLanguages", $"ShopID={lShopID} AND ShopDefaultLanguage = -1");
            // Prefers the default-language translation over the passed name when that translation
            // has a non-empty Name. Example: passed "Shoes", default translation Name "Schuhe"
            // gives "Schuhe"; an empty translation Name keeps "Shoes". Description follows the
            // same rule.
            sCatalogName = (oTranslations.ContainsKey(sDefaultLanguageID) && !String.IsNullOrEmpty(oTranslations[sDefaultLanguageID].Name) ? oTranslations[sDefaultLanguageID].Name : sCatalogName);
            sCatalogDesc = (oTranslations.ContainsKey(sDefaultLanguageID) && !String.IsNullOrEmpty(oTranslations[sDefaultLanguageID].Description) ? oTranslations[sDefaultLanguageID].Description : sCatalogDesc);

            CategoryEntity category = new CategoryEntity
            {
                Id = Guid.NewGuid().ToString("N"),
                ParentId = sShopCatalogParentID,
                Name = sCatalogName,
                Active = true,
                Description = sCatalogDesc,
            };

            // All shop-language translations are sent along with the default-language values.
            category.Translations = oTranslations;

            CategoryResource cr = new CategoryResource(GetRestService(oClientInfo, lShopID));
            category = cr.Create(oClientInfo, lShopID, category);

            // The ID is read from the object returned by Create; if Create returns null, this line
            // throws, and glExportCatalog catches it.
            return category.Id;
        }

        /// <summary>
        /// Same name and description resolution as msCreateCatalogEntry, but it sends the existing
        /// shop category ID through Update and returns the ID from the response.
        /// </summary>
        private string msUpdateCatalogEntry(ClientInfo oClientInfo, int lShopID, string sCatalogName, string sCatalogDesc, int lCatalogID, string sShopCatalogID, string sShopCatalogParentID)
        {
            Dictionary<string, TranslationEntity> oTranslations = moGetCatalogTranslations(oClientInfo, lCatalogID, lShopID, sCatalogName);

            string sDefaultLanguageID = DataMethods.gsGetDBValue(oClientInfo, "ShopValue", "tdSCShopLanguages", $"ShopID={lShopID} AND ShopDefaultLanguage = -1");
            sCatalogName = (oTranslations.ContainsKey(sDefaultLanguageID) && !String.IsNullOrEmpty(oTranslations[sDefaultLanguageID].Name) ? oTranslations[sDefaultLanguageID].Name : sCatalogName);
            sCatalogDesc = (oTranslations.ContainsKey(sDefaultLanguageID) && !String.IsNullOrEmpty(oTranslations[sDefaultLanguageID].Description) ? oTranslations[sDefaultLanguageID].Description : sCatalogDesc);

            CategoryEntity category = new CategoryEntity
            {
                Id = sShopCatalogID,
                ParentId = sShopCatalogParentID,
                Name = sCatalogName,
                Active = true,
                Description = sCatalogDesc,
            };

            // Translations are built a second time with the already resolved name, so rows with
            // Language "D" carry that resolved name as their Name.
            category.Translations = moGetCatalogTranslations(oClientInfo, lCatalogID, lShopID, sCatalogName);

            CategoryResource cr = new CategoryResource(GetRestService(oClientInfo, lShopID));
            category = cr.Update(oClientInfo, lShopID, category);

            return category.Id;
        }

        /// <summary>
        /// Builds one TranslationEntity per joined translation row, keyed by the shop language's
        /// ShopValue; if two rows share a ShopValue, the later row wins. Rows with Language "D"
        /// take their Name from sDefaultLangDesc instead of CatalogDesc. No rows gives an empty
        /// dictionary.
        /// </summary>
        protected Dictionary<string, TranslationEntity> moGetCatalogTranslations(ClientInfo oClientInfo, int lCatalogID, int lShopID, string sDefaultLangDesc)
        {
            Recordset rsCatalogTranslations = mrsGetCatalogTranslations(oClientInfo, lCatalogID, lShopID);
            Dictionary<string, TranslationEntity> translations = new Dictionary<string, TranslationEntity>();

            while (!rsCatalogTranslations.EOF)
            {
                TranslationEntity te = new TranslationEntity
                {
                    MetaDescription = rsCatalogTranslations.get_Item("MetaDescription").sValue,
                    Name = rsCatalogTranslations.get_Item("Language").sValue.Equals("D") ? sDefaultLangDesc : rsCatalogTranslations.get_Item("CatalogDesc").sValue,
                    Keywords = rsCatalogTranslations.get_Item("MetaKeywords").sValue,
                    MetaTitle = rsCatalogTranslations.get_Item("CatalogTitle").sValue,
                    Description = rsCatalogTranslations.get_Item("DescriptionTextLong").sValue,
                };
                // The key must match the shop's language identifiers, because the dictionary is
                // sent as the category's translations.
                translations[rsCatalogTranslations.get_Item("ShopValue").sValue] = te;

                rsCatalogTranslations.MoveNext();
            }
            // The recordset is closed after the last row has been read.
            rsCatalogTranslations.Close();

            return translations;
        }

        /// <summary>
        /// The lProductID argument is used as the CatalogID filter. Only languages set up for this
        /// shop are returned, because of the inner join on LanguageID = Language.
        /// </summary>
        protected Recordset mrsGetCatalogTranslations(ClientInfo oClientInfo, int lProductID, int lShopID)
        {
            string sTable = " [tdSCShopLanguages] scsl inner join tdProductCatalogDesc pcd on scsl.LanguageID = pcd.Language ";
            string sFields = $" LanguageID, ShopValue, CatalogDesc, DescriptionText, DescriptionTextLong, MetaDescription, MetaKeywords, CatalogTitle, Language";
            string sWhere = DataTools.gsClauseAnd("", $"pcd.CatalogID={lProductID} and ShopID={lShopID}");

            Recordset rsResult = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTable, sWhere);

            return rsResult;
        }
        #endregion

        #region Artikelexport
        /// <summary>
        /// Deletes the shop product named by ShopProductID and logs a failure. Like gbDeleteCatalog
        /// it has no try block, and no local record is changed here.
        /// </summary>
        public bool gbDeleteProduct(ClientInfo oClientInfo, DynamicObject oParams)
        {
            int lShopID = oParams.get_lProp("ShopID");
            string sShopProductID = oParams.get_sProp("ShopProductID");

            RestService service = GetRestService(oClientInfo, lShopID);
            ProductResource productResource = new ProductResource(service);
            if (!productResource.Delete(oClientInfo, lShopID, sShopProductID))
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Löschen des Produkts ({sShopProductID})", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Artikelverbindungen im eCommerce-System erstellen
        /// </summary>
        public bool gbExportProductLinks(ClientInfo oClientInfo, string sParams)
        {
            // sParams is XML holding txtProductProfileID, txtFilterProductCatalogID and
            // chkExportSubCatalogProducts. A missing node throws before the try block, so that
            // exception reaches the caller.
            XmlDocument oExportParams = new XmlDocument();
            oExportParams.loadXML(sParams);
            int lShopProductProfileID = DataTypeFunctions.glCInt(oExportParams.selectSingleNode("//*/txtProductProfileID").text);
            // The shop is not passed in; it is resolved from the product profile.
            int lShopID = DataMethods.glGetDBValue(oClientInfo, "ShopID", "tdSCProductProfiles", "ProductProfileID=" + lShopProductProfileID);
            int lCatalogID = DataTypeFunctions.glCInt(oExportParams.selectSingleNode("//*/txtFilterProductCatalogID").text);
            string lCatalogTree = DataMethods.gsGetDBValue(oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lCatalogID);
            bool bExportSubCatalogProducts = DataTypeFunctions.gbCBool(oExportParams.selectSingleNode("//*/chkExportSubCatalogProducts").text);

            try {
                // The adapter decides which products of the catalog, and of its sub-catalogs if
                // requested, get links; its result is returned as is.
                bool exportProductLinks = new ProductAdapter(GetRestService(oClientInfo, lShopID)).ExportProductLinks(oClientInfo, lShopID, lShopProductProfileID, lCatalogID, bExportSubCatalogProducts);
                return exportProductLinks;
            }
            catch (Exception ex)
            {
                // Logged as a warning, not an error, and the method returns false.
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Artikelverbindung konnte nicht übermittelt werden: " + ex.Message, ex, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning);
            }

            return false;
        }

        /// <summary>
        /// Artikel im der Schnittstelle exportieren.
        /// </summary>
        public int glExportProduct(ClientInfo oClientInfo, string sParams, int lProductID)
        {
            // The shop is resolved from the profile in the XML parameters, as in
            // gbExportProductLinks; parsing happens outside the try block.
            XmlDocument oExportParams = new XmlDocument();
            oExportParams.loadXML(sParams);
            int lProductProfileID = DataTypeFunctions.glCInt(oExportParams.selectSingleNode("//*/txtProductProfileID").text);
            int lShopID = DataMethods.glGetDBValue(oClientInfo, "ShopID", "tdSCProductProfiles", "ProductProfileID=" + lProductProfileID);
            string shopProductId = null;

            // The product number is read only for the log text.
            string sProductNumber = DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + lProductID);
            try
            {
                ProductEntity oProduct = null;
                RestService service = GetRestService(oClientInfo, lShopID);
                ProductAdapter ea = new ProductAdapter(service);

                // Export receives a null product, and the adapter builds the entity itself. A null
                // result throws on the next line and is logged.
                oProduct = ea.Export(oClientInfo, oProduct, lProductProfileID, lProductID);
                shopProductId = oProduct.Id;
            }
            catch (Exception ex)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Artikelexport (" + sProductNumber + ") - ", ex, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return 0;
            }

            // Returns 1 after a successful export and 0 after any caught exception.
            return 1;
        }
        #endregion
        
        #region Warenbestand
         
        /// <summary>
        /// Sends one product or variant stock value to the shop. The negative-stock and zero-stock
        /// settings come from oParams; only the backorder override comes from the shop properties.
        /// </summary>
        public bool mbUpdateStock(ClientInfo oClientInfo, DynamicObject oParams)
        {
            int lShopID = oParams.get_lProp("ShopID");
            int lVariantID = oParams.get_lProp("VariantID");
            int lProductID = oParams.get_lProp("ProductID");
            string sWarehouseID = oParams.get_sProp("ProductStockWarehouseID");
            int lProductStockCalc = oParams.get_lProp("ProductStockCalc");

            ShopConnectorConfigProperties shopProperties = new ShopConnectorConfigProperties();
            // A failed properties load is reported and logged, but processing continues, and the
            // override flag is then read from the unloaded properties.
            if (!shopProperties.bLoad(oClientInfo, lShopID))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "UpdateStock - Fehler beim Laden der shopspezifischen Configuration"));
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Laden der shopspezifischen Configuration", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            bool overrideStockBackorderOnLowStock = shopProperties.oMember.get_bProp("OverrideStockBackorderOnLowStock");

            try
            {
                // Success is decided only by the absence of an exception: the method returns true
                // once UpdateStock returns.
                bool result = new ProductAdapter(GetRestService(oClientInfo, lShopID)).UpdateStock(oClientInfo, lProductID, lVariantID, lShopID, sWarehouseID, lProductStockCalc, oParams.get_lProp("NegativeProductStockConfig"), oParams.get_sProp("NegativeProductStockAttribute"), oParams.get_lProp("NullProductStockConfig"), oParams.get_sProp("NullProductStockAttribute"), overrideStockBackorderOnLowStock);
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are logged with their message, and the method returns false.
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Artikel-Lagerbestand konnte nicht übermittelt werden: {ex.Message}", ex,lShopID,wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }            

            return false;
        }
        #endregion
    

        /// <summary>
        /// Shared handler for operations this connector does not offer. It writes a log entry with
        /// the function name and the shop ID from oParams (0 if absent) and returns false.
        /// </summary>
        private static bool mbNotSupported(ClientInfo oClientInfo, DynamicObject oParams, string sFunction)
        {
            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Shopware 6: " + sFunction + " wird nicht unterstützt.", null, oParams.get_lProp("ShopID", 0));
            return false;
        }

        /// <summary>
        /// Not offered by this connector; only logs and returns false.
        /// </summary>
        public bool gbGetCatalogProductList(ClientInfo oClientInfo, DynamicObject oParams) => mbNotSupported(oClientInfo, oParams, "gbGetCatalogProductList");

        /// <summary>
        /// Not offered by this connector; only logs and returns false.
        /// </summary>
        public bool gbImportCatalog(ClientInfo oClientInfo, DynamicObject oParams) => mbNotSupported(oClientInfo, oParams, "gbImportCatalog");

        /// <summary>
        /// Logs the unsupported call and returns an empty string, because the interface expects a
        /// string here.
        /// </summary>
        public string gsExecuteRequest(ClientInfo oClientInfo, DynamicObject oParams)
        {
            mbNotSupported(oClientInfo, oParams, "gsExecuteRequest");
            return "";
        }
    }
}
