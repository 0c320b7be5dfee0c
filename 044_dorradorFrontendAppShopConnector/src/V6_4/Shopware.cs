/*
 * Connects the ERP side to a Shopware 6 shop over its REST API, behind the IShopConnector
 * interface. Every public method takes a shop ID, either directly or from its parameters, loads
 * that shop's connector configuration, and builds a fresh RestService. It then hands the work to
 * an adapter or resource class: OrderAdapter, ProductAdapter, CategoryResource or ProductResource.
 * Orders go through three steps: gbGetOrderList fetches a list, gbImportOrder stores one order as
 * a connector order, and gbCreateSalesOrder turns that stored order into a sales order. Catalogs
 * and products go the other way, from database tables to shop categories and products, with link
 * rows kept so later runs update instead of create. Failures are mostly logged with CreateLogEntry
 * and reported as false or 0 rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.FrontendApp.ShopConnector;
using dorrador.FrontendApp.ShopConnectorShopware.V6_4.Adapter;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Category;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Order;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Product;
using dorrador.FrontendApp.ShopConnectorShopware.V6_4.Resource;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using RestSharp;
using TranslationEntity = dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.TranslationEntity;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6_4
{
    /// <summary>
    /// Stateless connector with no fields. Each call rebuilds its configuration and REST client
    /// from the shop ID, so one instance can serve several shops, and calls need no order between
    /// them beyond the order-import sequence.
    /// </summary>
    public class Shopware : IShopConnector
    {
        /// <summary>
		/// Schließt Verbindung zum Shop
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <returns></returns>
		public bool gbDisconnect(ClientInfo oClientInfo)
        {
            // Holds no open connection, since each request builds its own RestService, so there is
            // nothing to close and the result is always true.
            return true;
        }

        /// <summary>
        /// Reads the shop's configuration from the database on every call and wraps it in a new
        /// RestService. Nothing is cached, so a configuration change takes effect on the next call.
        /// Methods that call this more than once also reload the configuration more than once.
        /// </summary>
        protected RestService GetRestService(ClientInfo oClientInfo, int lShopID)
        {
            // bLoad's result is not checked here, so a failed load still yields a RestService
            // built from whatever the config object holds.
            ShopConnectorConfig oShopConfiguration = new ShopConnectorConfig();
            oShopConfiguration.bLoad(oClientInfo, lShopID);

            return new RestService(oShopConfiguration);
        }

        /// <summary>
        /// Verbindungsaufbau zum Shop
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <returns></returns>
        public string gsCheckConnection(ClientInfo oClientInfo, int lShopID)
        {
            // Starts out as the translated generic failure text. It is returned unless the probe
            // succeeds, and is replaced only by a non-null ErrorMessage from the response.
            string oResult = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbindungsaufbau. ");
            try
            {
                RestService serv = GetRestService(oClientInfo, lShopID);
                // Probes the connection with a cheap product listing capped at one item. Any
                // successful HTTP status counts as connected, whatever the body holds.
                IRestResponse response = serv.Request(oClientInfo, lShopID, Method.GET, "product/?limit=1", null, null);
                if (response.IsSuccessful)
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Verbindung hergestellt", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                    // Callers tell success from failure by this exact string. Every other path
                    // returns an error text instead.
                    return "OK";
                }
                else
                {
                    // A failed HTTP status with no transport error leaves ErrorMessage null. The
                    // generic text is then logged together with the status code.
                    if (response.ErrorMessage != null)
                    {
                        oResult = response.ErrorMessage;
                    }
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, oResult + " - "+"Status: "+response.StatusCode.ToString(), null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including a configuration load that throws, are logged with the
                // generic prefix, and the method falls through to return that same prefix text.
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, oResult + ex.Message, null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return oResult;
        }

        public string gsConnect(ClientInfo oClientInfo, int lShopID)
        {
            // Connecting and checking are the same operation here: a successful probe is treated
            // as an established connection.
            return gsCheckConnection(oClientInfo, lShopID);
        }


        /// <summary>
        /// sParams is "shopID;fromDate", split on ';'. The date part may be empty, but the string
        /// must contain at least one ';', otherwise indexing [1] throws before the try block. On
        /// success the order list text from OrderAdapter.GetList is returned through sOrderList.
        /// </summary>
        public bool gbGetOrderList(ClientInfo oClientInfo, string sParams, ref string sOrderList)
        {
            DateTime? dtFrom = null;
            DateTime? dtImportLimitDate = null;
            // glCInt converts the first segment to the shop ID used for configuration, the REST
            // client and logging.
            int iShopID = DataTypeFunctions.glCInt(sParams.Split(new char[] { (';')})[0]);
            string sImportOrderDate = sParams.Split(new char[] { (';') })[1];
            try
            {
                ShopConnectorConfig oShopConfiguration = new ShopConnectorConfig();
                oShopConfiguration.bLoad(oClientInfo, iShopID);

                // Order states to import come from configuration as a single string and are passed
                // unchanged to GetList.
                string sImportOrderStateIDs = oShopConfiguration.oMember.get_sProp("ImportOrderStateIDs", "");

                if (!string.IsNullOrEmpty(oShopConfiguration.oMember.get_sProp("OrderImportFromDate", "")))
                {
                    // OrderImportFromDate acts as a lower bound on the import date. DateTime.Parse
                    // uses the current culture, and an unparsable value throws into the catch
                    // below.
                    dtImportLimitDate = DateTime.Parse(oShopConfiguration.oMember.get_sProp("OrderImportFromDate", ""));
                }

                if (!string.IsNullOrEmpty(sImportOrderDate))
                    dtFrom = DateTime.Parse(sImportOrderDate);

                // Nullable comparison is false when either side is null. The configured bound
                // therefore only replaces a requested date that exists and is earlier. With an
                // empty requested date, dtFrom stays null and GetList gets no date filter.
                if (dtImportLimitDate > dtFrom)
                {
                    dtFrom = dtImportLimitDate;
                }

                OrderAdapter oOrderAdapter = new OrderAdapter(GetRestService(oClientInfo, iShopID));
                sOrderList = oOrderAdapter.GetList(oClientInfo, iShopID, sImportOrderStateIDs, dtFrom);
                // An empty list is logged as information, not as an error, and the method still
                // returns true at the end. Only an exception produces false.
                if (!string.IsNullOrEmpty(sOrderList))
                    return true;
                else
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Es wurden keine Bestellungen gefunden.", null, iShopID,
                        wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
            }
            catch (Exception ex)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Bestellungen konnten nicht abgeholt werden. Ein Fehler ist aufgetreten.", ex, iShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }
            return true;
        }

        /// <summary>
        /// sParams is "shopID;orderPayload" split on ';'. The payload segment goes to
        /// OrderAdapter.Import, which returns the new connector order ID through the ref parameter.
        /// Success means that ID is positive.
        /// </summary>
        public bool gbImportOrder(ClientInfo oClientInfo, string sParams, ref int lConnectorOrderID)
        {
            int iShopID = DataTypeFunctions.glCInt(sParams.Split(new char[] { (';') })[0]);
            string sOrderList = sParams.Split(new char[] { (';') })[1];

            ShopConnectorConfig oShopConfiguration = new ShopConnectorConfig();
            oShopConfiguration.bLoad(oClientInfo, iShopID);

            int iGuestCustomerUsage = oShopConfiguration.oMember.get_lProp("GuestCustomerUsage", 0);
            int iGuestCustomerID = oShopConfiguration.oMember.get_lProp("GuestCustomerID", 0);
            int iB2BDifferentiationConfig = oShopConfiguration.oMember.get_lProp("B2CB2BDifferentiationConfig", (int)wfEnumB2CB2BDifferentiation.None);
            // The setting is stored as a string, and only the exact value "0" turns on assignment
            // to an existing customer. Any other value, including empty, leaves it off.
            bool bImportAssignToCustomerWhenExistsInDorrador = oShopConfiguration.oMember.get_sProp("SalesOrderImportCustomerConfig", "") == "0";
            string sProductAssignmentField = oShopConfiguration.oMember.get_sProp("ProductAssignmentField", "");
            string sProductAssignmentAttribute = oShopConfiguration.oMember.get_sProp("ProductAssignmentAttribute", "");

            bool bSuccess = false;
            try
            {
                // Configuration values are read outside the try, so a failure there propagates to
                // the caller instead of being logged here.
                lConnectorOrderID = new OrderAdapter(GetRestService(oClientInfo, iShopID)).Import(oClientInfo, iShopID, sOrderList,
                    iB2BDifferentiationConfig, iGuestCustomerUsage, bImportAssignToCustomerWhenExistsInDorrador,
                    iGuestCustomerID, sProductAssignmentField, sProductAssignmentAttribute);

                // Import returning 0 or a negative ID counts as failure without a log entry. Only
                // exceptions are logged.
                if (lConnectorOrderID > 0)
                    bSuccess = true;
            }
            catch (Exception e)
            {
                // If Import threw, lConnectorOrderID still holds the value the caller passed in,
                // so the logged ID may not belong to this import.
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport -  (ConnectorOrderID: " + lConnectorOrderID.ToString() + ")", e, iShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return bSuccess;
        }

        #region Auftrag
        /// <summary>
        /// Anlegen des jeweiligen swSalesOrdersergebnis als Auftrag im wF
        /// </summary>
        /// <param name="lConnectorOrderID"></param>
        /// <returns></returns>
        public bool gbCreateSalesOrder(ClientInfo oClientInfo, int lConnectorOrderID)
        {
            // The connector order row, written earlier by gbImportOrder, is the source for the
            // shop order ID, shop ID and customer ID used below.
            ShopConnectorOrder oShopConnectorOrder = new ShopConnectorOrder();
            int iSalesOrderID = 0;
            if (!oShopConnectorOrder.bLoad(oClientInfo, lConnectorOrderID))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Bestelldaten konnten nicht geladen werden."));
                return false;
            }

            int iShopID = oShopConnectorOrder.oMember.get_lProp("ShopID", 0);
            string sShopOrderID = oShopConnectorOrder.oMember.get_sProp("ShopOrderID", "");

            // Already at or beyond the imported state means a sales order was created before.
            // Returning true keeps repeated runs from creating duplicates.
            if (oShopConnectorOrder.oMember.get_lProp("OrderState", 0) >= (int)wfEnumOrderState.wfOrderStateImported) return true;

            // A second duplicate guard: if any tdSalesOrders row already references this connector
            // order, the job counts as done and succeeds without changes.
            if (DataMethods.gbDBExists(oClientInfo, 
                "ReferenceConnectorOrderID", 
                "tdSalesOrders", 
                "ReferenceConnectorOrderID=" + lConnectorOrderID, 
                wfEnumDataSources.wfDataSourceClient)
                )
            return true;
            
            ShopConnectorConfig oShopConfiguration = new ShopConnectorConfig();
            oShopConfiguration.bLoad(oClientInfo, iShopID);
            
            int iGuestCustomerUsage = oShopConfiguration.oMember.get_lProp("GuestCustomerUsage", 0);
            int iGuestCustomerID = oShopConfiguration.oMember.get_lProp("GuestCustomerID", 0);
            // Same string rule as in gbImportOrder: only "0" enables assignment to an existing
            // customer.
            bool bImportAssignToCustomerWhenExistsInDorrador = oShopConfiguration.oMember.get_sProp("SalesOrderImportCustomerConfig", "") == "0";
            // Both flags stay false unless the B2B switch below finds company data. They decide
            // whether each address is mapped and formatted as a company address.
            bool bAssignShippingToCompany = false;
            bool bAssignPaymentToCompany = false;
            int iB2BDifferentiationConfig = oShopConfiguration.oMember.get_lProp("B2CB2BDifferentiationConfig", (int)wfEnumB2CB2BDifferentiation.None);

            // The sales order is initialised from the stored connector order before the shop is
            // queried. Its null check comes later, after the shop order has been fetched.
            SalesOrder oSO = ShopConnectorSalesOrder.binitSalesOrder(oClientInfo, oShopConnectorOrder);

            OrderAdapter oOrderAdap = new OrderAdapter(GetRestService(oClientInfo, iShopID));
            
            try
            {
                string sMessage = null;
                List<Parameter> lstParams = new List<Parameter>();
                // These association query parameters make the single GET return the customer,
                // address countries, shipping method, payment method and line-item products
                // inline. The address and customer code below relies on them.
                lstParams.Add(new Parameter("associations[orderCustomer][associations][customer][]", null, ParameterType.QueryString));
                lstParams.Add(new Parameter("associations[addresses][associations][country][]", null, ParameterType.QueryString));
                lstParams.Add(new Parameter("associations[deliveries][associations][shippingMethod][]", null, ParameterType.QueryString));
                lstParams.Add(new Parameter("associations[transactions][associations][paymentMethod][]", null, ParameterType.QueryString));
                lstParams.Add(new Parameter("associations[lineItems][associations][product][]", null, ParameterType.QueryString));
                OrderEntity oShopOrder = oOrderAdap.OrderResource.Get(oClientInfo, iShopID, sShopOrderID, ref sMessage, lstParams);
                // A missing order or an order without ID ends with false and no log entry.
                if (oShopOrder == null || string.IsNullOrEmpty(oShopOrder.Id))
                    return false;

                // The billing address is picked from the order's address list by BillingAddressId.
                // The shipping address is picked through the first delivery's
                // shippingOrderAddressId.
                Address oBillingAddr = oShopOrder.Addresses.Find(a => a.id == (oShopOrder.BillingAddressId));
                
                Address oShipmentAddr = oShopOrder.Addresses.Find(a => a.id == (oShopOrder.Deliveries.First()?.shippingOrderAddressId));

                // With ReferenceID, a non-empty company field marks an address as business. With
                // VATID, a non-empty vatId does. Any other setting, such as None, leaves both
                // addresses as private. For example, under VATID a billing address with a VAT ID
                // and a shipping address without one gives bAssignPaymentToCompany = true and
                // bAssignShippingToCompany = false.
                switch (iB2BDifferentiationConfig)
                {
                    case (int)wfEnumB2CB2BDifferentiation.ReferenceID:
                        if (!string.IsNullOrEmpty(oBillingAddr.company))
                            bAssignPaymentToCompany = true;
                        if (!string.IsNullOrEmpty(oShipmentAddr.company))
                            bAssignShippingToCompany = true;
                        break;
                    case (int)wfEnumB2CB2BDifferentiation.VATID:
                        if (!string.IsNullOrEmpty(oBillingAddr.vatId))
                            bAssignPaymentToCompany = true;
                        if (!string.IsNullOrEmpty(oShipmentAddr.vatId))
                            bAssignShippingToCompany = true;
                        break;
                }

                if (oSO == null)
                {
                    return false;
                }

                // Each shop address becomes a DynamicObject with fields such as Name1, Street and
                // PostalCode. The same field names are read when comparing addresses and when
                // writing them into the sales order. The order customer's email is passed along
                // for the mapping.
                DynamicObject oShopShipmentAddress = oOrderAdap.moMapAddress(oClientInfo, iShopID, oShipmentAddr, oShopOrder.OrderCustomer.email, bAssignShippingToCompany, dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Customer.Address.AddressType.Shipping);
                DynamicObject oShopPaymentAddress = oOrderAdap.moMapAddress(oClientInfo, iShopID, oBillingAddr, oShopOrder.OrderCustomer.email, bAssignPaymentToCompany, dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Customer.Address.AddressType.Billing);

                // goFormatAddress runs after the mapping, so the comparisons below use the
                // formatted values.
                oShopShipmentAddress = ShopConnectorTools.goFormatAddress(oClientInfo, iShopID, oShopShipmentAddress, bAssignShippingToCompany);
                oShopPaymentAddress = ShopConnectorTools.goFormatAddress(oClientInfo, iShopID, oShopPaymentAddress, bAssignPaymentToCompany);

                if (oShopOrder.Transactions?[0].id != "")
                {
                    // The first payment transaction's ID is stored as the payment reference on the
                    // sales order.
                    oSO.oMember.set_Prop("PaymentRefInfo", oShopOrder.Transactions?[0].id);
                }

                // Addresses from the shop are used when assignment to an existing customer is off,
                // or when the order is a guest order and GuestCustomerUsage is 1. A missing guest
                // flag counts as a guest, through GetValueOrDefault(true). Otherwise the else
                // branch takes the address stored with the connector order.
                if (!bImportAssignToCustomerWhenExistsInDorrador || ((oShopOrder.OrderCustomer == null || oShopOrder.OrderCustomer.customer.guest.GetValueOrDefault(true)) && iGuestCustomerUsage == 1))
                {
                    oSO.oMember.set_Prop("VATNumber", oBillingAddr.vatId);
                    // The stored customer's main address ID is looked up so the billing address
                    // can be compared against it. If no customer is found, the default 0 is used.
                    int iAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + oShopConnectorOrder.oMember.get_lProp("CustomerID", 0).ToString(), 0, wfEnumDataSources.wfDataSourceClient);
                    

                    // customer address is different from the delivery address
                    if (bDifferentShippingAddress(oClientInfo, oShopShipmentAddress, oShopPaymentAddress))
                    {
                        // A separate delivery address is written only when shipping and billing
                        // differ in Name1, Name2, Street, PostalCode or City. Street2 and Country
                        // are written here but do not take part in that comparison.
                        SalesOrderMethods.gbSetDeliveryAddress(oClientInfo, ref oSO,
                                                oShopShipmentAddress.get_sProp("Name1", ""),
                                                oShopShipmentAddress.get_sProp("Name2", ""),
                                                oShopShipmentAddress.get_sProp("Street", ""),
                                                oShopShipmentAddress.get_sProp("Street2", ""),
                                                oShopShipmentAddress.get_sProp("PostalCode", ""),
                                                oShopShipmentAddress.get_sProp("City", ""),
                                                oShopShipmentAddress.get_sProp("Country", ""));
                    }

                    // customer address=payment address
                    if (!mbMatchAddress(oClientInfo, iAddressID, iShopID, oShopPaymentAddress))
                    {
                        // The order header is overwritten with the billing address only when it
                        // differs from the customer's stored address. A matching address keeps the
                        // header values set by binitSalesOrder.
                        oSO.oMember.set_Prop("Name1", oShopPaymentAddress.get_sProp("Name1", ""));
                        oSO.oMember.set_Prop("Name2", oShopPaymentAddress.get_sProp("Name2", ""));
                        oSO.oMember.set_Prop("Street", oShopPaymentAddress.get_sProp("Street", ""));
                        oSO.oMember.set_Prop("Street2", oShopPaymentAddress.get_sProp("Street2", ""));
                        oSO.oMember.set_Prop("PostalCode", oShopPaymentAddress.get_sProp("PostalCode", ""));
                        oSO.oMember.set_Prop("City", oShopPaymentAddress.get_sProp("City", ""));
                        oSO.oMember.set_Prop("Country", oShopPaymentAddress.get_sProp("Country", ""));

                    }
                }
                else
                {// use only shipping address
                    // This path does not use the shop addresses fetched above. The shipping
                    // address comes from the stored connector order.
                    ShopConnectorSalesOrder.gbSetSalesOrderShippingAddress(oClientInfo, ref oSO, lConnectorOrderID);
                }

                if (oSO.oMember.get_lProp("OrderState", 0) == (int)wfEnumOrderState.wfOrderStateImported)
                {
                    // For orders in the imported state, saving is tried with true first. If that
                    // returns ID 0, it is repeated with false. Other states are saved with false
                    // directly.
                    iSalesOrderID = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSO, true);

                    if (iSalesOrderID == 0)
                    {
                        SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSO, false);
                    }
                }
                else
                {
                    SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSO, false);
                }
            }
            catch (Exception e)
            {
                // Any exception from the fetch, the mapping or the save is logged with the
                // connector order ID and reported as false.
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Abfragen des Anlegen des Belegs. (ShopConnectorOrderID:'" + lConnectorOrderID.ToString() + "'", e, iShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }

            // Reaching this point returns true. The IDs returned by the save calls are not
            // checked.
            return true;
        }
        
        /// <summary>
        /// Compares a stored tdAddresses row with a mapped shop address on Name1, Name2, Street,
        /// PostalCode and City, stopping at the first difference. String.Equals is ordinal and
        /// case-sensitive, so "Main St" and "main st" count as different. No matching row also
        /// gives false.
        /// </summary>
        public bool mbMatchAddress(ClientInfo oClientInfo, int lAddressID, int lShopID, DynamicObject oAddress)
        {
            // Loads all columns of the address row. Only five of them are compared.
            Recordset oAddrRS = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
            if (!oAddrRS.EOF)
            {
                if (!oAddrRS["Name1"].sValue.Equals(oAddress.get_sProp("Name1", ""))) return false;
                if (!oAddrRS["Name2"].sValue.Equals(oAddress.get_sProp("Name2", ""))) return false;
                if (!oAddrRS["Street"].sValue.Equals(oAddress.get_sProp("Street", ""))) return false;
                if (!oAddrRS["PostalCode"].sValue.Equals(oAddress.get_sProp("PostalCode", ""))) return false;
                if (!oAddrRS["City"].sValue.Equals(oAddress.get_sProp("City", ""))) return false;
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true as soon as one of the same five fields differs between the delivery and
        /// payment address. Identical values in all five mean no separate delivery address is
        /// needed. oClientInfo is not used in the comparison.
        /// </summary>
        private bool bDifferentShippingAddress(ClientInfo oClientInfo, DynamicObject oDeliveryAddress, DynamicObject oPaymentAddress)
        {
            if (!oDeliveryAddress.get_sProp("Name1", "").Equals(oPaymentAddress.get_sProp("Name1", ""))) return true;
            if (!oDeliveryAddress.get_sProp("Name2", "").Equals(oPaymentAddress.get_sProp("Name2", ""))) return true;
            if (!oDeliveryAddress.get_sProp("Street", "").Equals(oPaymentAddress.get_sProp("Street", ""))) return true;
            if (!oDeliveryAddress.get_sProp("PostalCode", "").Equals(oPaymentAddress.get_sProp("PostalCode", ""))) return true;
            if (!oDeliveryAddress.get_sProp("City", "").Equals(oPaymentAddress.get_sProp("City", ""))) return true;
            return false;
        }

        #endregion Auftrag
        #region Sonstige Funktionen

        /// <summary>
        /// Setzt einen Auftragsstatus im jeweiligen Shopsystem (nicht im wF)
        /// </summary>
        /// <param name="oParams"></param>
        /// <returns></returns>
        public bool gbSetOrderStateOrder(ClientInfo oClientInfo, DynamicObject oParams)
        {
            // oParams must carry ShopID, ShopOrderID and OrderStateID. The whole object is also
            // passed unchanged to OrderAdapter.SetOrderState.
            int iShopID = oParams.get_lProp("ShopID", 0);
            string sShopOrderID = oParams.get_sProp("ShopOrderID", "");
            int iOrderStateID = oParams.get_lProp("OrderStateID", 0);
            ShopConnectorConfig oShopConnectorConfig = new ShopConnectorConfig();
            oShopConnectorConfig.bLoad(oClientInfo, iShopID);
            ShopConnectorConfigProperties oShopConfigProps = new ShopConnectorConfigProperties();
            oShopConfigProps.bLoad(oClientInfo, iShopID);

            // Both lookups find the local connector order by shop order ID, escaped with gs2Sql,
            // and shop ID. The order number is used only in log messages.
            int lConnectorOrderID = DataMethods.glGetDBValue(oClientInfo, "ConnectorOrderID", "tdSCOrders", "ShopOrderID = " + sShopOrderID.gs2Sql() + " AND ShopID = " + iShopID, 0, wfEnumDataSources.wfDataSourceClient);
            string sOrderNumber = DataMethods.gsGetDBValue(oClientInfo, "ShopOrderNumber", "tdSCOrders", "ShopOrderID = " + sShopOrderID.gs2Sql() + " AND ShopID = " + iShopID, "", wfEnumDataSources.wfDataSourceClient);

            try
            {
                OrderAdapter oOrderAdapter = new OrderAdapter(GetRestService(oClientInfo, iShopID));

                DynamicObject oParameters = new DynamicObject();
                oParameters.set_Prop("ShopID", iShopID.ToString());
                oParameters.set_Prop("ShopOrderID", sShopOrderID);

                // The shop is updated first and the local row second. If the shop update fails,
                // the stored OrderState stays untouched and the two sides remain consistent.
                if (!oOrderAdapter.SetOrderState(oClientInfo, oParams))
                {
                    return false;
                }

                ShopConnectorOrder oConnectorOrder = new ShopConnectorOrder();
                if (!oConnectorOrder.bLoad(oClientInfo, lConnectorOrderID))
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Setzen des Bestellstatus ({sOrderNumber}). Connector-Order konnte nicht aus der Datenbank geladen werden.", null, iShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    return false;
                }

                // The local connector order takes the same state ID that was sent to the shop.
                // gbCreateSalesOrder later compares it against the imported state.
                oConnectorOrder.oMember.set_Prop("OrderState", iOrderStateID);

                // A failed save after a successful shop update leaves the shop ahead of the local
                // state. It is logged as an error.
                if (!oConnectorOrder.bSave(oClientInfo))
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Speichern des Bestellstatus ({sOrderNumber}) in die Datenbank.", null, iShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    return false;
                }
            }
            catch (Exception ex)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Setzen des Auftragsstatus der Rechnung im Shopsystem ({sOrderNumber}). ", ex, iShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }

            return true;
        }

        #endregion Sonstige Funktionen

        #region Rechnung

        /// <summary>
        /// Reports success without contacting the shop, so invoicing needs no action for this shop
        /// type.
        /// </summary>
        public bool gbInvoiceOrder(ClientInfo oClientInfo, DynamicObject oParams)
        {
            return true;
        }

        /// <summary>
        /// Reports success without contacting the shop, so shipping needs no action for this shop
        /// type.
        /// </summary>
        public bool gbShipOrder(ClientInfo oClientInfo, DynamicObject oParams)
        {
            return true;
        }

        #endregion Rechnung
        #region Katalog
        /// <summary>
        /// Katalog im Shopsystem löschen
        /// </summary>
        /// <returns></returns>
        public bool gbDeleteCatalog(ClientInfo oClientInfo, DynamicObject oParams)
        {
            // ShopCatalogID is the shop-side category ID stored by glExportCatalog, not the local
            // CatalogID.
            int iShopID = oParams.get_lProp("ShopID", 0);
            string sShopProductCatalogID = oParams.get_sProp("ShopCatalogID", "");

            RestService rest = GetRestService(oClientInfo, iShopID);
            CategoryResource oCategoryRes = new CategoryResource(rest);
            // The result of the category delete decides the outcome. Exceptions from Delete are
            // not caught here.
            if (!oCategoryRes.Delete(oClientInfo, iShopID, sShopProductCatalogID))
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Löschen des Katalogs ({sShopProductCatalogID})", null, iShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }

            return true;
        }

        /// <summary>
        /// konvertiert TreeCatalogs von der DB in den Shop
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oParams"></param>
        /// <returns></returns>
        public int glExportCatalog(ClientInfo oClientInfo, DynamicObject oParams)
        {
            #region Daten aus DB holen
            Recordset rsCatalogInfo;
            string sMatchingAttributeValue = string.Empty;
            string sCatalogName = string.Empty;
            string sCatalogDesc = string.Empty;
            int lShopID = oParams.get_lProp("ShopID", 0);
            int lCatalogID = oParams.get_lProp("CatalogID", 0);
            // Picks the local language ID of the shop's default language, the row with
            // ShopDefaultLanguage = -1. The catalog description join below uses it.
            string sLanguage = DataMethods.gsGetDBValue(oClientInfo, "LanguageID", "tdSCShopLanguages", "ShopID=" + lShopID.ToString() + " AND ShopDefaultLanguage = -1", "", wfEnumDataSources.wfDataSourceClient);
            // An explicit RootCatalogID from the caller takes precedence over the parent worked
            // out from the catalog tree.
            string sCatalogParentID = oParams.get_sProp("RootCatalogID", "");
            string sDefaultCatalogLayout = "";
            string sShopCatalogParentID = string.Empty;
            // Always true here, so an existing linked category is always updated with the current
            // name, description and parent.
            bool bOverwrite = true;

            bool bCatalogDescIsName = false;

            ShopConnectorConfigProperties oShopConfigProps = new ShopConnectorConfigProperties();
            if (oShopConfigProps.bLoad(oClientInfo, lShopID))
            {
                // CatalogDescIsName changes which columns supply the texts. When set, CatalogDesc
                // becomes the name and the joined DescriptionText becomes the description.
                // Otherwise CatalogName and CatalogDesc are used.
                bCatalogDescIsName = oShopConfigProps.oMember.get_bProp("CatalogDescIsName", false);
                sDefaultCatalogLayout = oShopConfigProps.oMember.get_sProp("DefaultCatalogLayout", "");
            }
            #endregion Daten aus DB holen
            try
            {
                // Shopconfiguration lesen
                ShopConnectorConfig oShopConfiguration = new ShopConnectorConfig();
                if (!oShopConfiguration.bLoad(oClientInfo, lShopID))
                {
                    throw new Exception(" Fehler beim Laden der ShopConfiguration");
                }

                // Katalogdaten laden
                rsCatalogInfo = DataMethods.grsGetDBRecordset(oClientInfo, "tdProductCatalogs.CatalogName, tdProductCatalogs.CatalogDesc, tdProductCatalogs.CatalogTree, tdProductCatalogDesc.DescriptionText",
                          "tdProductCatalogs LEFT JOIN tdProductCatalogDesc ON tdProductCatalogs.CatalogID = tdProductCatalogDesc.CatalogID AND tdProductCatalogDesc.Language = " + sLanguage.gs2Sql(),
                          "tdProductCatalogs.CatalogID=" + lCatalogID,
                          "", "", wfEnumDataSources.wfDataSourceClient);
                if (rsCatalogInfo.EOF) throw new Exception("Fehler beim Lesen der Katalogdaten aus der Datenbank.");

                string sCatalogTree;
                if (bCatalogDescIsName)
                {
                    sCatalogTree = rsCatalogInfo["CatalogTree"].sValue;
                    sCatalogName = rsCatalogInfo["CatalogDesc"].sValue;
                    sCatalogDesc = rsCatalogInfo["DescriptionText"].sValue;
                }
                else
                {
                    sCatalogTree = rsCatalogInfo["CatalogTree"].sValue;
                    sCatalogName = rsCatalogInfo["CatalogName"].sValue;
                    sCatalogDesc = rsCatalogInfo["CatalogDesc"].sValue;
                }

                if (!string.IsNullOrEmpty(sCatalogParentID))
                    sShopCatalogParentID = sCatalogParentID;
                else
                    sShopCatalogParentID = ShopConnectorCatalogFunctions.gsGetShopCatalogParentID(oClientInfo, lShopID, sCatalogTree, lCatalogID);
                // Without a shop parent ID the category cannot be placed, so the export stops with
                // 0 before any shop call and without a log entry.
                if (string.IsNullOrEmpty(sShopCatalogParentID))
                    return 0;

                // The position within the parent level is derived from the tree string and stored
                // with the link row for later runs.
                int iCatalogLevelPosition = ShopConnectorCatalogFunctions.glGetCatalogLevelPosition(sCatalogTree);

                // catalog at shop?
                ShopConnectorCatalog oShopCatalog = new ShopConnectorCatalog();

                // No link row for this shop and catalog means the category is new to the
                // connector. It may still exist in the shop, which the attribute lookup below
                // checks.
                if (!oShopCatalog.bLoad(oClientInfo, lShopID, lCatalogID.ToString()))
                {
                    // A shop catalog id lookup by the matching attribute is required
                    string sCatalogAssignmentField = oShopConfiguration.oMember.get_sProp("CatalogAssignmentField", "");
                    // With assignment by attribute, the catalog's attribute value names an
                    // existing shop category. That category's ID, parent and CMS page then replace
                    // the computed values.
                    if (sCatalogAssignmentField.Equals("Attribute"))
                    {
                        string sMatchingAttribute = oShopConfiguration.oMember.get_sProp("CatalogAssignmentAttribute", "");
                        if (string.IsNullOrEmpty(sMatchingAttribute))
                        {
                            // A missing attribute name is logged, but the export continues and
                            // creates a new category below.
                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim der Katalogübertragung. Kennzeichen für das Matching nicht gefüllt.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                        }
                        else
                        {
                            // The attribute column name is built from the configured attribute
                            // name with the "ATTR_" prefix and read for this catalog's record.
                            sMatchingAttributeValue = DataMethods.gsGetDBValue(oClientInfo, "ATTR_" + sMatchingAttribute, "tdAttributeValues", "RecordID=" + lCatalogID + " AND EntityID=2100", "", wfEnumDataSources.wfDataSourceClient);
                            if (!string.IsNullOrEmpty(sMatchingAttributeValue))
                            {
                                RestService restService = GetRestService(oClientInfo, lShopID);
                                CategoryResource oCatResource = new CategoryResource(GetRestService(oClientInfo, lShopID));
                                CategoryEntity oCatEntity = oCatResource.Get(oClientInfo, lShopID, sMatchingAttributeValue);
                                if (oCatEntity != null) {
                                    sMatchingAttributeValue = oCatEntity.Id;
                                    sShopCatalogParentID = oCatEntity.ParentId;
                                    sDefaultCatalogLayout = oCatEntity.CmsPageId;
                                }
                                    
                            }
                        }
                    }

                    // no shop catalog id defined -  create it
                    if (sMatchingAttributeValue.bIsNullOrEmpty())
                    {
                        sMatchingAttributeValue = msCreateCatalogEntry(oClientInfo, lShopID, lCatalogID, sCatalogName, sCatalogDesc, sShopCatalogParentID, sDefaultCatalogLayout);
                    }

                    // Creation returning null or empty (configuration load failure or no ID back)
                    // aborts through the catch and returns 0.
                    if (sMatchingAttributeValue.bIsNullOrEmpty()) throw new Exception("Fehler beim Anlegen des Katalogs im Shop.");

                    oShopCatalog.oMember.set_Prop("CatalogID", lCatalogID);
                    oShopCatalog.oMember.set_Prop("ShopID", lShopID);
                    oShopCatalog.oMember.set_Prop("ShopCatalogID", sMatchingAttributeValue);
                    oShopCatalog.oMember.set_Prop("ShopLevelParentID", sShopCatalogParentID);
                    oShopCatalog.oMember.set_Prop("ShopLevelParentPosition", iCatalogLevelPosition);
                    oShopCatalog.oMember.set_Prop("SyncDate", DateTime.Now);

                    // The link row ties the local CatalogID to the shop category ID. A later run
                    // for the same catalog then takes the update branch instead of creating a
                    // duplicate category.
                    if (!oShopCatalog.bInsert(oClientInfo)) throw new Exception("Fehler beim Anlegen des Katalogs in der Datenbank.");
                }
                else
                {
                    // update existing catalog
                    if (bOverwrite)
                    {
                        // The update sends the stored shop category ID with the current parent. An
                        // empty ID in the response counts as failure and aborts.
                        if (msUpdateCatalogEntry(oClientInfo, lShopID, sCatalogName, sCatalogDesc, lCatalogID, oShopCatalog.oMember.get_sProp("ShopCatalogID", ""), sShopCatalogParentID).bIsNullOrEmpty()) throw new Exception("Fehler bei der Aktualisierung der Katalogdaten im Shop.");

                        oShopCatalog.oMember.set_Prop("ShopLevelParentID", sShopCatalogParentID);
                        oShopCatalog.oMember.set_Prop("ShopLevelParentPosition", iCatalogLevelPosition);
                        oShopCatalog.oMember.set_Prop("SyncDate", DateTime.Now);

                        if (!oShopCatalog.bSave(oClientInfo)) throw new Exception("Fehler bei der Aktualisierung der Katalogdaten in der Datenbank.");
                    }

                    // Holds the linked shop ID on both branches, though the method returns only 1
                    // or 0.
                    sMatchingAttributeValue = oShopCatalog.oMember.get_sProp("ShopCatalogID", "");
                }
            }
            catch (Exception e)
            {
                // sCatalogName may still be empty if the failure happened before the catalog row
                // was read.
                string sLogMessage = "Fehler beim Export des Katalogs. Katalogname=" + sCatalogName + " CatalogID=" + lCatalogID.ToString();
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, sLogMessage, e, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Convenience overload with no CMS layout, so CmsPageId stays unset on the new category.
        /// </summary>
        protected string msCreateCatalogEntry(ClientInfo oClientInfo, int lShopID, int lCatalogID, string sCatalogName, string sCatalogDesc, string sShopCatalogParentID)
        {
            return msCreateCatalogEntry(oClientInfo, lShopID, lCatalogID, sCatalogName, sCatalogDesc, sShopCatalogParentID, "");
        }

        /// <summary>
        /// Builds a new shop category with a client-generated ID and translations, creates it
        /// through CategoryResource, and returns the ID from the response. Returns null if the shop
        /// configuration cannot be loaded, which glExportCatalog turns into an error.
        /// </summary>
        protected string msCreateCatalogEntry(ClientInfo oClientInfo, int lShopID, int lCatalogID, string sCatalogName, string sCatalogDesc, string sShopCatalogParentID, string sDefaultCatalogLayout)
        {
            ShopConnectorConfig oShopConfiguration = new ShopConnectorConfig();
            if (!oShopConfiguration.bLoad(oClientInfo, lShopID))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden der ShopConfiguration"));
                return null;
            }

            Dictionary<string, TranslationEntity> dTranslations = moGetCatalogTranslations(oClientInfo, lCatalogID, lShopID, sCatalogName);
            // Unlike glExportCatalog, this reads ShopValue, the shop-side language key. That is
            // the key of the translation dictionary.
            string sLanguage = DataMethods.gsGetDBValue(oClientInfo, "ShopValue", "tdSCShopLanguages", "ShopID=" + lShopID.ToString() + " AND ShopDefaultLanguage = -1", "", wfEnumDataSources.wfDataSourceClient);
            // A non-empty translation for the default shop language overrides the passed name or
            // description. Name and description are checked separately, so one can come from the
            // translation and the other from the caller.
            sCatalogName = dTranslations.ContainsKey(sLanguage) && !string.IsNullOrEmpty(dTranslations[sLanguage].Name) ? dTranslations[sLanguage].Name : sCatalogName;
            sCatalogDesc = dTranslations.ContainsKey(sLanguage) && !string.IsNullOrEmpty(dTranslations[sLanguage].Description) ? dTranslations[sLanguage].Description : sCatalogDesc;
            // Guid "N" format gives 32 hex digits without hyphens. The ID is set before the create
            // call so the category has a known ID up front.
            CategoryEntity oShopCategory = new CategoryEntity()
            {
                Id = Guid.NewGuid().ToString("N"),
                ParentId = sShopCatalogParentID,
                Name = sCatalogName,
                Active = true,
                Description = sCatalogDesc
            };
            if (sDefaultCatalogLayout.bIsNotNullOrEmpty())
            {
                oShopCategory.CmsPageId = sDefaultCatalogLayout;
            }

            // Every language found for the catalog is sent with the category, the default language
            // included.
            oShopCategory.Translations = dTranslations;
            CategoryResource oCatRes = new CategoryResource(GetRestService(oClientInfo, lShopID));

            oShopCategory = oCatRes.Create(oClientInfo, lShopID, oShopCategory);

            return oShopCategory.Id;
        }
        /// <summary>
        /// Same text resolution as msCreateCatalogEntry, but targets the existing shop category ID.
        /// Returns the ID from the update response, which glExportCatalog checks for emptiness.
        /// </summary>
        private string msUpdateCatalogEntry(ClientInfo oClientInfo, int lShopID, string sCatalogName, string sCatalogDesc, int lCatalogID, string sShopCatalogID, string sShopCatalogParentID)
        {
            Dictionary<string, TranslationEntity> dTranslations = moGetCatalogTranslations(oClientInfo, lCatalogID, lShopID, sCatalogName); 
            string sLanguage = DataMethods.gsGetDBValue(oClientInfo, "ShopValue", "tdSCShopLanguages", "ShopID=" + lShopID.ToString() + " AND ShopDefaultLanguage = -1", "", wfEnumDataSources.wfDataSourceClient);
            sCatalogName = dTranslations.ContainsKey(sLanguage) && !string.IsNullOrEmpty(dTranslations[sLanguage].Name) ? dTranslations[sLanguage].Name : sCatalogName;
            sCatalogDesc = dTranslations.ContainsKey(sLanguage) && !string.IsNullOrEmpty(dTranslations[sLanguage].Description) ? dTranslations[sLanguage].Description : sCatalogDesc;

            CategoryEntity oShopCategory = new CategoryEntity()
            {
                Id = sShopCatalogID,
                ParentId = sShopCatalogParentID,
                Name = sCatalogName,
                Active = true,
                Description = sCatalogDesc
            };

            // Translations are loaded again with the original catalog name. Rows for language "D"
            // therefore carry the name passed in, not the resolved one.
            oShopCategory.Translations = moGetCatalogTranslations(oClientInfo, lCatalogID, lShopID, sCatalogName);
            CategoryResource oCatRes = new CategoryResource(GetRestService(oClientInfo, lShopID));
            oShopCategory = oCatRes.Update(oClientInfo, lShopID, oShopCategory);
            return oShopCategory.Id;
        }
    
        /// <summary>
        /// Turns the catalog's description rows into translations keyed by the shop language value.
        /// An empty result leaves callers with their passed name and description. If two rows share
        /// a ShopValue, the later row overwrites the earlier one.
        /// </summary>
        protected Dictionary<string, dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.TranslationEntity> moGetCatalogTranslations(ClientInfo oClientInfo, int lCatalogID, int lShopID, string sDefaultLangDesc)
        {
            Recordset rs = mrsGetCatalogTranslations(oClientInfo, lCatalogID, lShopID);
            Dictionary<string, dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.TranslationEntity> dTranslations =
                new Dictionary<string, dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.TranslationEntity>();
            while (!rs.EOF)
            {
                TranslationEntity trans = new TranslationEntity() { 
                    MetaDescription = rs["MetaDescription"].sValue, 
                    Name = rs["Language"].sValue.Equals("D")? sDefaultLangDesc : rs["CatalogDesc"].sValue, 
                    Keywords= rs["MetaKeywords"].sValue, 
                    MetaTitle = rs["CatalogTitle"].sValue,
                    Description = rs["DescriptionText"].sValue
                };

                dTranslations[rs["ShopValue"].sValue] = trans;
                rs.MoveNext();
            }

            // The recordset is closed after it has been read to the end.
            rs.Close();
            return dTranslations;
        }

        protected Recordset mrsGetCatalogTranslations(ClientInfo oClientInfo, int lCatalogID, int lShopID)
        {
            // The inner join keeps only languages configured for the shop that also have a
            // description row for the catalog, so languages without a description are left out.
            string sJoinfromTables = " [tdSCShopLanguages] scsl inner join tdProductCatalogDesc pcd on scsl.LanguageID = pcd.Language ";
            string sSelectedAttributes = " LanguageID, ShopValue, CatalogDesc, DescriptionText, DescriptionTextLong, MetaDescription, MetaKeywords, CatalogTitle, Language";
            string sWhereCondition = DataTools.gsClauseAnd(string.Empty, "pcd.CatalogID=" + lCatalogID.ToString() + " and ShopID=" + lShopID.ToString());
            Recordset rsCatalogTranslations = DataMethods.grsGetDBRecordset(oClientInfo, sSelectedAttributes, sJoinfromTables, sWhereCondition, "", "", wfEnumDataSources.wfDataSourceClient);

            return rsCatalogTranslations;
        }
        #endregion Katalog

        #region Artikel

        /// <summary>
		/// Produkt im Shop löschen
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="oParams"></param>
		/// <returns></returns>
		public bool gbDeleteProduct(ClientInfo oClientInfo, DynamicObject oParams)
        {
            // ShopProductID is the shop-side product ID, not the local ProductID.
            int iShopID = oParams.get_lProp("ShopID", 0);
            string sShopProductID = oParams.get_sProp("ShopProductID", "");
            ProductResource oProductRes = new ProductResource(GetRestService(oClientInfo, iShopID));
            try
            {
                // Only an exception from Delete makes this return false. Reaching the next line
                // counts as a successful delete.
                oProductRes.Delete(oClientInfo, iShopID, sShopProductID);
                return true;
            }
            catch (Exception e)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Löschen des Produkts ({sShopProductID})", e, iShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }

        }

        /// <summary>
        /// Artikelverknüpfungen exportieren
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sParams"></param>
        /// <returns></returns>
        public bool gbExportProductLinks(ClientInfo oClientInfo, string sParams)
        {
            XmlDocument oxmlDoc = new XmlDocument();
            // sParams is an XML form document. The fields are located by element name anywhere
            // below the root, and a missing element makes .text throw before the try block.
            oxmlDoc.loadXML(sParams);
            int iProductProfileID = DataTypeFunctions.glCInt(oxmlDoc.selectSingleNode("//*/txtProductProfileID").text);
            // The shop is not passed in; it is resolved from the product profile.
            int iShopID = DataMethods.glGetDBValue(oClientInfo, "ShopID", "tdSCProductProfiles", "ProductProfileID=" + iProductProfileID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);

            int iFilterProductCatalogID = DataTypeFunctions.glCInt(oxmlDoc.selectSingleNode("//*/txtFilterProductCatalogID").text);
            string strFilterProductCatalogStructure = DataMethods.gsGetDBValue(oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + iFilterProductCatalogID.ToString(), "", wfEnumDataSources.wfDataSourceClient);
            // gbCBool turns the checkbox text into the flag that also includes products of
            // sub-catalogs.
            bool bIncludeChildCatalogsProducts = DataTypeFunctions.gbCBool(oxmlDoc.selectSingleNode("//*/chkExportSubCatalogProducts").text);

            try
            {
                ProductAdapter prodAdapt = new ProductAdapter(GetRestService(oClientInfo, iShopID));
                return prodAdapt.ExportProductLinks(oClientInfo, iShopID, iProductProfileID, iFilterProductCatalogID, bIncludeChildCatalogsProducts);
            }
            catch (Exception ex)
            {
                // Failures here are logged as warnings, not errors, and the method returns false.
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Artikelverbindung konnte nicht übermittelt werden: " + ex.Message, ex, iShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning);
            }
            return false;
        }

        #region Artikelexport

        /// <summary>
        /// Artikel aus dem wF an den Shop senden
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sParams"></param>
        /// <param name="lProductID"></param>
        /// <returns></returns>
        public int glExportProduct(ClientInfo oClientInfo, string sParams, int lProductID)
        {
            XmlDocument oxmlDoc = new XmlDocument();
            oxmlDoc.loadXML(sParams);
            int iProductProfileID = DataTypeFunctions.glCInt(oxmlDoc.selectSingleNode("//*/txtProductProfileID").text);
            int iShopID = DataMethods.glGetDBValue(oClientInfo, "ShopID", "tdSCProductProfiles", "ProductProfileID=" + iProductProfileID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
            string sShopProductID = null;

            // The product number is read only so the log message can name the product.
            string sProductNumber = DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + lProductID.ToString(), "", wfEnumDataSources.wfDataSourceClient);

            try
            {
                ProductEntity oShopProduct = null;

                RestService restService = GetRestService(oClientInfo, iShopID);
                ProductAdapter oProdAdapt = new ProductAdapter(restService);
                // Export receives null as the starting product, along with the profile and product
                // IDs.
                oShopProduct = oProdAdapt.Export(oClientInfo, oShopProduct, iProductProfileID, lProductID);
                if (oShopProduct != null)
                {
                    sShopProductID = oShopProduct.Id;
                }
            }
            catch (Exception e)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler Artikelexport ({sProductNumber}) - ", e, iShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return 0;
            }
            return 1;
        }

        #endregion Artikelexport

        #endregion Artikel

        #region Stock

        /// <summary>
        /// Artikel-Lagerbestand im Shop setzen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oParams"></param>
        /// <returns></returns>
        public bool mbUpdateStock(ClientInfo oClientInfo, DynamicObject oParams)
        {
            int iShopID = oParams.get_lProp("ShopID", 0);
            int iVariantID = oParams.get_lProp("VariantID", 0);
            int iProductID = oParams.get_lProp("ProductID", 0);
            string sStockWarehouses = oParams.get_sProp("ProductStockWarehouseID", "");
            int iProductStockCalc = oParams.get_lProp("ProductStockCalc", 0);

            ShopConnectorConfigProperties oShopConnectorConfigProperties = new ShopConnectorConfigProperties();
            // A failed configuration load is reported and logged but does not stop the update. The
            // override flag below then falls back to its default of false.
            if (!oShopConnectorConfigProperties.bLoad(oClientInfo, iShopID))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "UpdateStock - Fehler beim Laden der shopspezifischen Configuration"));
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Laden der shopspezifischen Configuration", null, iShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            bool bOverrideStockBackorderOnLowStock = oShopConnectorConfigProperties.oMember.get_bProp("OverrideStockBackorderOnLowStock", false);

            try
            {
                var prodAdapter = new ProductAdapter(GetRestService(oClientInfo, iShopID));
                
                var result = prodAdapter.UpdateStock(
                    oClientInfo, 
                    iProductID, 
                    iVariantID, 
                    iShopID, 
                    sStockWarehouses, 
                    iProductStockCalc, 
                    oParams.get_lProp("NegativeProductStockConfig", (int)wfEnumNegativeProductStockConfig.None),
                    oParams.get_sProp("NegativeProductStockAttribute", ""), 
                    oParams.get_lProp("NullProductStockConfig", 0), 
                    oParams.get_sProp("NullProductStockAttribute", ""), 
                    bOverrideStockBackorderOnLowStock
                );
            }
            catch (Exception e)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Artikel-Lagerbestand konnte nicht übermittelt werden: " + e.Message, e, iShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }
            return true;
        }
        
        #endregion Stock
    

        /// <summary>
        /// Shared handler for operations this connector does not offer. It logs which function was
        /// called for the shop and returns false.
        /// </summary>
        private static bool mbNotSupported(ClientInfo oClientInfo, DynamicObject oParams, string sFunction)
        {
            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Shopware 6: " + sFunction + " wird nicht unterstützt.", null, oParams.get_lProp("ShopID", 0));
            return false;
        }

        /// <summary>
        /// Always false after logging, so callers see the catalog product list as unavailable.
        /// </summary>
        public bool gbGetCatalogProductList(ClientInfo oClientInfo, DynamicObject oParams) => mbNotSupported(oClientInfo, oParams, "gbGetCatalogProductList");

        /// <summary>
        /// Always false after logging, so catalogs cannot be imported from the shop.
        /// </summary>
        public bool gbImportCatalog(ClientInfo oClientInfo, DynamicObject oParams) => mbNotSupported(oClientInfo, oParams, "gbImportCatalog");

        public string gsExecuteRequest(ClientInfo oClientInfo, DynamicObject oParams)
        {
            mbNotSupported(oClientInfo, oParams, "gsExecuteRequest");
            // Logs that the call is unsupported and returns an empty string instead of a response.
            return "";
        }
    }
}
