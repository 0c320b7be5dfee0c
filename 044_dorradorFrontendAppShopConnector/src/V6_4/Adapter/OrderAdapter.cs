/*
 * Imports shop orders into the local connector tables and reports their state back to the shop.
 * GetList builds one search request, combining sales-channel, state and start-date filters under
 * an AND, and returns the matching shop order ids joined by semicolons. Import takes one of those
 * ids and fetches the order with its associations. It finds or creates the customer and addresses,
 * writes the connector order and its positions, and then calls SetOrderState to push the mapped
 * state to the shop. The address helpers all start from moMapAddress, which turns a shop address
 * into the property bag that the create, update, format and match steps use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using dorrador.FrontendApp.ShopConnector;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Order;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using dorrador.FrontendApp.ShopConnectorShopware.V6_4.Resource;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

using Newtonsoft.Json;

using static dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Customer.Address;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search.Filter;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6_4.Adapter
{
    /// <summary>
    /// Works through one OrderResource for search, single-order fetch and status change, and
    /// through the connector tables for everything local.
    /// </summary>
    public class OrderAdapter
    {
        /// <summary>
        /// REST wrapper for the order endpoints. It is built once in the constructor, and all
        /// search, get and status calls in this class go through it.
        /// </summary>
        protected OrderResource orderResource;
        protected V6.Resource.ShopwareResource<V6.Entities.Order.StateMachineState> transitionResource;

        /// <summary>
        /// Read-only access to the same resource; SetOrderState calls ChangeStatus through this
        /// property.
        /// </summary>
        public OrderResource OrderResource { get => orderResource; }

        /// <summary>
        /// Every request made by this adapter uses the given REST client.
        /// </summary>
        public OrderAdapter(RestService restClient)
        {
            this.orderResource = new OrderResource(restClient);
        }

        /// <summary>
        /// Returns the ids of matching shop orders joined by ';', newest first, or an empty string
        /// when nothing matches. For example, found ids a, b, c give "a;b;c". sValidOrderStates is
        /// a comma-separated list of shop state ids. fromDate, when given, is an inclusive lower
        /// bound on the order date.
        /// </summary>
        public string GetList(ClientInfo oClientInfo, int lShopID, string sValidOrderStates, DateTime? fromDate = null)
        {
            var orderRequest = new SearchRequestBody();
            orderRequest.Sort = new List<SearchRequestBody.SortField>();
            // Newest orders come first, so the id string starts with the most recent order.
            orderRequest.Sort.Add(new SearchRequestBody.SortField() { Field = "orderDateTime", Order = "DESC", NaturalSorting = true });
            var filter = new List<Filter>();

            var oConfigProperties = new ShopConnectorConfigProperties();
            // If the shop configuration cannot be loaded, no sales-channel filter is added, and
            // orders from every channel are searched.
            if (oConfigProperties.bLoad(oClientInfo, lShopID))
            {

                // StoreviewID holds comma-separated sales-channel ids. String.Split always returns
                // at least one element, so the check below is true even for an empty property; the
                // filter then carries a single empty string.
                var storeviewIDs = oConfigProperties.oMember.get_sProp("StoreviewID", "").Split(',');

                if (storeviewIDs.Length > 0)
                {
                    EqualsAny<string> equalsAny1 = new EqualsAny<string>();
                    equalsAny1.field = "salesChannelId";
                    equalsAny1.value = new List<string>(storeviewIDs);
                    filter.Add(equalsAny1);
                }
            }

            // An empty or null state list adds no state filter, so orders in any state are
            // returned.
            if (!String.IsNullOrEmpty(sValidOrderStates))
            {
                var sshopOrderStates = sValidOrderStates.Split(',');
                if (sshopOrderStates.Count() > 0)
                {
                    // An order matches if its own state, a transaction state or a delivery state
                    // is in the list. For example, "open,paid" also matches an order whose order
                    // state is neither, as long as one transaction is paid.
                    var stateFilters = new List<Filter>();

                    EqualsAny<string> equalsAny = new EqualsAny<string>();
                    equalsAny.field = "stateId";
                    equalsAny.value = new List<string>(sshopOrderStates);

                    EqualsAny<string> equalsAny2 = new EqualsAny<string>();
                    equalsAny2.field = "transactions.stateId";
                    equalsAny2.value = new List<string>(sshopOrderStates);

                    EqualsAny<string> equalsAny3 = new EqualsAny<string>();
                    equalsAny3.field = "deliveries.stateId";
                    equalsAny3.value = new List<string>(sshopOrderStates);

                    stateFilters.Add(equalsAny);
                    stateFilters.Add(equalsAny2);
                    stateFilters.Add(equalsAny3);

                    // The three state conditions are grouped with OR, and the group then becomes
                    // one member of the outer AND.
                    var nestedFilter = new MutliFilter("OR", stateFilters);

                    filter.Add(nestedFilter);
                }

            }

            // HasValue alone decides this; the null check tests the same thing.
            if (fromDate != null && fromDate.HasValue)
            {
                RangeFilter rangeFilter = new RangeFilter();
                rangeFilter.field = "order.orderDateTime";
                // The "s" format writes the date as yyyy-MM-ddTHH:mm:ss with the invariant culture
                // and no time zone, so the shop reads it in its own time basis. "gte" makes the
                // bound inclusive.
                rangeFilter.Parameters["gte"] = fromDate.Value.ToString("s", CultureInfo.InvariantCulture);
                filter.Add(rangeFilter);
            }

            // Filters are attached only when at least one was built. Otherwise the search runs
            // without a filter and returns orders from all channels and states.
            if (filter.Count() > 0)
            {
                var filterNestedRequest = new MutliFilter("AND", filter);
                orderRequest.Filter = new List<Filter>();
                orderRequest.Filter.Add(filterNestedRequest);
            }

            // Asks the shop for only the id field of each order, the only value read from the
            // results below.
            orderRequest.Includes = new ConcurrentDictionary<string, string[]>();
            orderRequest.Includes["order"] = new string[] { "id" };


            var orderList = orderResource.Search(oClientInfo, lShopID, orderRequest);
            var returnString = "";
            // Joins the ids with ';'. A null id on the first order leaves the string empty, so the
            // next id is treated as the first one. For example, ids null and "b" give "b".
            foreach (var ord in orderList)
            {
                if (String.IsNullOrEmpty(returnString))
                {
                    returnString = ord.Id ?? "";
                }
                else
                {
                    returnString += ";" + ord.Id;
                }
            }
            return returnString;
        }

        /// <summary>
        /// Imports one shop order and returns its ConnectorOrderID. If the order was already
        /// imported, the existing id comes back untouched. It returns 0 when the order cannot be
        /// fetched, the currency is not mapped or a save fails. customerDiffConfig 1 treats an
        /// address with a company as B2B, 2 one with a VAT id; any other value never does.
        /// guestCustomerUsage 0 creates a customer for a guest, 1 uses guestCustomerID, and 2 looks
        /// one up and creates one if none is found.
        /// </summary>
        public int Import(ClientInfo oClientInfo, int lShopID, string orderID, int customerDiffConfig, int guestCustomerUsage, bool updateAdresses, int? guestCustomerID = null, string sAssignmentField = null, string sAttribute = null)
        {
            int retVal = 0;
            // Holds the ConnectorOrderID found in tdSCOrders for this shop order, or 0 when it has
            // not been imported yet.
            int lMagentoID = 0;
            string sData = null;

            // These query parameters make the shop embed the customer, address countries, shipping
            // and payment methods and line-item products. Later steps read all of these nested
            // objects, for example customer.guest, country.Iso and product.ProductNumber.
            List<RestSharp.Parameter> associationParameters = new List<RestSharp.Parameter>();
            associationParameters.Add(new RestSharp.Parameter("associations[orderCustomer][associations][customer][]", null, RestSharp.ParameterType.QueryString));
            associationParameters.Add(new RestSharp.Parameter("associations[addresses][associations][country][]", null, RestSharp.ParameterType.QueryString));
            associationParameters.Add(new RestSharp.Parameter("associations[deliveries][associations][shippingMethod][]", null, RestSharp.ParameterType.QueryString));
            associationParameters.Add(new RestSharp.Parameter("associations[transactions][associations][paymentMethod][]", null, RestSharp.ParameterType.QueryString));
            associationParameters.Add(new RestSharp.Parameter("associations[lineItems][associations][product][]", null, RestSharp.ParameterType.QueryString));

            // sData receives the raw response text. It is stored in the order's Data property and
            // written to the log further down.
            var order = orderResource.Get(oClientInfo, lShopID, orderID, ref sData, associationParameters);
            // An empty Id means no order came back; the method then skips all work and returns 0.
            if (!String.IsNullOrEmpty(order.Id))
            {
                var configProperties = new ShopConnectorConfigProperties();
                if (configProperties.bLoad(oClientInfo, lShopID))
                {
                    // With RequestLogging on, the parsed order is serialized again and logged
                    // before any local change is made.
                    var requestLogging = configProperties.oMember.get_bProp("RequestLogging", false);
                    if (requestLogging)
                    {
                        ShopConnectorTools.bLogRequest(oClientInfo, lShopID, "", "", JsonConvert.SerializeObject(order));
                    }
                }

                bool bIsB2BOrderBillingAddress = false;
                bool bIsB2BOrderShippingAddress = false;
                bool isNew = false;

                //Vorhandenen Auftrag anhand des Shop-Auftragscodes suchen und bearbeiten
                string query = "ShopID=" + lShopID.ToString() + " and ShopOrderID=" + order.Id.gs2Sql();
                // Looks up an earlier import of the same shop order. The default 0 makes the bLoad
                // below fail, which leads to a fresh import.
                lMagentoID = DataMethods.glGetDBValue(oClientInfo, "ConnectorOrderID", "tdSCOrders", query, 0);

                var sccOrder = new ShopConnectorOrder();
                // An order that was imported before is returned as is, so repeated calls with the
                // same id do not duplicate orders.
                if (sccOrder.bLoad(oClientInfo, lMagentoID))
                {
                    retVal = lMagentoID;
                }
                else
                {
                    // Only this branch runs the import, so everything below treats the order as
                    // new.
                    isNew = true;
                    // The billing address is the entry whose id equals BillingAddressId. The
                    // shipping address comes from the first delivery. First() throws on an empty
                    // Deliveries list, so at least one delivery is expected.
                    var billingAddress = order.Addresses.Find(a => a.id == order.BillingAddressId);
                    var shippingAddress = order.Addresses.Find(a => a.id == order.Deliveries.First()?.shippingOrderAddressId);

                    // The B2B flags chosen here decide how addresses are mapped, formatted and
                    // created for billing and shipping separately.
                    switch (customerDiffConfig)
                    {
                        case 1:
                            if (!string.IsNullOrEmpty(billingAddress.company)) bIsB2BOrderBillingAddress = true;
                            if (!string.IsNullOrEmpty(shippingAddress.company)) bIsB2BOrderShippingAddress = true;
                            break;
                        case 2:
                            if (!String.IsNullOrEmpty(billingAddress.vatId)) bIsB2BOrderBillingAddress = true;
                            if (!String.IsNullOrEmpty(shippingAddress.vatId)) bIsB2BOrderShippingAddress = true;
                            break;

                    }

                    //read shop customer id
                    int lCustomerID = 0;

                    //find customerID
                    int lCustomerAddressID = 0;
                    int lShippingAddressID = 0;
                    bool bCreateCustomer = false;
                    bool bShippingAddressAssign = false;
                    bool bCreateShippingAddressRelation = false;
                    bool isB2BUpdate = false;

                    // When the order has a shipping address, its local address id is looked up and
                    // the shop address id is kept on the order. When Equals reports it differs
                    // from the billing address, a separate delivery relation is needed, and
                    // SAState is set to 1.
                    if (shippingAddress != null)
                    {
                        if (!String.IsNullOrEmpty(shippingAddress.id))
                        {
                            lShippingAddressID = ShopConnectorAddress.glGetAddressID(oClientInfo, lShopID, shippingAddress.id);
                            sccOrder.oMember.set_Prop("ShopShippingAddress", shippingAddress.id);
                            if (!billingAddress.Equals(shippingAddress))
                            {
                                bCreateShippingAddressRelation = true;
                                sccOrder.oMember.set_Prop("SAState", "1");
                            }
                        }
                    }

                    // A missing OrderCustomer counts as a guest. A present OrderCustomer whose
                    // customer is null throws here.
                    if (order.OrderCustomer?.customer.guest ?? true)
                    {
                        // isB2BUpdate is passed as the bIsGuest argument of mlCreateCustomer, so
                        // here it only marks the guest path.
                        isB2BUpdate = true;
                        // CustomerAccountMode is 2 for guest orders and 1 for registered customers
                        // (below).
                        sccOrder.oMember.set_Prop("CustomerAccountMode", 2);
                        switch (guestCustomerUsage)
                        {
                            case 0:
                                bCreateCustomer = true;
                                break;
                            case 1:
                                // Mode 1 assigns every guest order to one fixed customer.
                                // guestCustomerID must then be set, because .Value throws on null.
                                lCustomerID = guestCustomerID.Value;
                                break;
                            case 2:
                                // Mode 2 first tries the existing customer for the shop customer
                                // id or e-mail. bCreateCustomer only takes effect later if this
                                // lookup returns 0.
                                lCustomerID = ShopConnectorTools.glCustomer(oClientInfo, lShopID, order.OrderCustomer.id, null, order.OrderCustomer.email);
                                bCreateCustomer = true;
                                break;
                        }
                    }
                    else
                    {
                        sccOrder.oMember.set_Prop("CustomerAccountMode", 1);
                        bCreateCustomer = true;
                        lCustomerID = ShopConnectorTools.glCustomer(oClientInfo, lShopID, order.OrderCustomer.id, null, order.OrderCustomer.email);
                    }

                    // Runs for an already known customer that is not the shared guest customer. A
                    // null guestCustomerID makes the != comparison true, so any positive id
                    // qualifies.
                    if (lCustomerID > 0 && lCustomerID != guestCustomerID)
                    {
                        // Looks for the billing address by its shop address id first. If it is
                        // unknown, the customer's main address from tdCustomers is used.
                        lCustomerAddressID = ShopConnectorAddress.glGetAddressID(oClientInfo, lShopID, billingAddress.id ?? "");

                        if (lCustomerAddressID == 0)
                        {
                            lCustomerAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), 0);
                        }

                        // Master data is overwritten with the order's addresses only when
                        // updateAdresses is set and a local address exists.
                        if (updateAdresses && lCustomerAddressID > 0)
                        {
                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Auftragsimport - Kundenadresse in Stammdaten aktualisiert. (Auftrag" + order.OrderNumber + ")", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                            mbUpdateAddress(oClientInfo, lShopID, lCustomerAddressID, billingAddress, order.OrderCustomer.email, bIsB2BOrderBillingAddress, AddressType.Billing);
                        }

                        if (updateAdresses && lShippingAddressID > 0)
                        {
                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Auftragsimport - Lieferadresse in Stammdaten aktualisiert. (Auftrag" + order.OrderNumber + ")", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                            mbUpdateAddress(oClientInfo, lShopID, lShippingAddressID, shippingAddress, order.OrderCustomer.email, bIsB2BOrderShippingAddress, AddressType.Shipping);
                        }

                        // The billing address is mapped and formatted the same way as stored
                        // addresses and then compared with the customer's main address. Any
                        // difference sets CustomerState to 2, so the order is flagged for a
                        // customer check.
                        DynamicObject customerAddressMapping = moMapAddress(oClientInfo, lShopID, billingAddress, "", bIsB2BOrderBillingAddress, AddressType.Billing);
                        customerAddressMapping = ShopConnectorTools.goFormatAddress(oClientInfo, lShopID, customerAddressMapping, bIsB2BOrderBillingAddress);
                        if (!bMatchAddressByCustomer(oClientInfo, lCustomerID, customerAddressMapping))
                        {
                            sccOrder.oMember.set_Prop("CustomerState", "2");
                        }

                        //Delivery
                        if (bCreateShippingAddressRelation)
                        {
                            // A separate shipping address is compared with all delivery addresses
                            // linked to the customer's main address; no match also sets
                            // CustomerState 2.
                            DynamicObject orderDeliveryAddressMapping = moMapAddress(oClientInfo, lShopID, shippingAddress, "", bIsB2BOrderShippingAddress, AddressType.Shipping);
                            orderDeliveryAddressMapping = ShopConnectorTools.goFormatAddress(oClientInfo, lShopID, orderDeliveryAddressMapping, bIsB2BOrderShippingAddress);
                            if (!bMatchAddressDeliveryByCustomer(oClientInfo, lCustomerID, orderDeliveryAddressMapping))
                            {
                                sccOrder.oMember.set_Prop("CustomerState", "2");
                            }
                        }
                    }

                    // Creates a new customer when no customer was found and creation is wanted.
                    // The billing address is created first because mlCreateCustomer needs its id.
                    // CustomerState 1 marks the customer as new.
                    if (lCustomerID == 0 & bCreateCustomer)
                    {
                        sccOrder.oMember.set_Prop("CustomerState", "1");

                        lCustomerAddressID = mlCreateAddress(oClientInfo, lShopID, billingAddress, order.OrderCustomer.email, bIsB2BOrderBillingAddress, AddressType.Billing, billingAddress.id);

                        lCustomerID = mlCreateCustomer(oClientInfo, lShopID, billingAddress, order.OrderCustomer, bIsB2BOrderBillingAddress, lCustomerAddressID, isB2BUpdate);

                    }

                    // Without a customer the import is only logged and continues, so the order is
                    // stored with CustomerID 0.
                    if (lCustomerID == 0)
                    {
                        ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport - Es konnte kein Kunde angelegt oder zugeordnet werden.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    }

                    // A new shipping address is created only for a real customer (not the guest
                    // account) when addresses may be changed. bShippingAddressAssign makes the
                    // code after the positions link it to the customer's main address.
                    if (bCreateShippingAddressRelation && lShippingAddressID == 0 && lCustomerID > 0 && lCustomerID != guestCustomerID && updateAdresses)
                    {
                        lShippingAddressID = mlCreateAddress(oClientInfo, lShopID, shippingAddress, order.OrderCustomer.email, bIsB2BOrderShippingAddress, AddressType.Shipping, shippingAddress.id);
                        bShippingAddressAssign = true;
                    }

                    // The contact is resolved by the order e-mail alone and stored on the order.
                    var lContactID = ShopConnectorTools.glContact(oClientInfo, lShopID, order.OrderCustomer.email);

                    var orderCurrency = order.CurrencyId;
                    // The shop currency id must map to a local currency code. Otherwise nothing is
                    // written and the method returns 0.
                    var orderCurrencyCode = ShopConnectorTools.gsGetCurrency(oClientInfo, lShopID, orderCurrency);
                    if (orderCurrencyCode.bIsNullOrEmpty())
                    {
                        ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport - Währung nicht gemappt. (" + orderCurrency + ")", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                        lMagentoID = 0;
                    }
                    else
                    {
                        sccOrder.oMember.set_Prop("ShopID", lShopID);
                        sccOrder.oMember.set_Prop("CustomerID", lCustomerID);

                        // Both dates take the order date, written with the current culture's
                        // default DateTime format.
                        sccOrder.oMember.set_Prop("CreationDate", order.OrderDateTime.ToString());
                        sccOrder.oMember.set_Prop("UpdateDate", order.OrderDateTime.ToString());

                        sccOrder.oMember.set_Prop("ShopOrderID", order.Id);
                        sccOrder.oMember.set_Prop("ShopOrderNumber", order.OrderNumber);
                        sccOrder.oMember.set_Prop("ShopCustomerID", order.OrderCustomer.id);
                        sccOrder.oMember.set_Prop("ShopState", order.StateId);
                        sccOrder.oMember.set_Prop("CurrCode", orderCurrencyCode);
                        sccOrder.oMember.set_Prop("GrandTotal", order.AmountTotal);
                        // Payment data comes from the first transaction and shipping data from the
                        // first delivery. Like the lookups above, these need non-empty lists.
                        sccOrder.oMember.set_Prop("ShopPaymentMethod", order.Transactions.First()?.paymentMethod?.name);
                        sccOrder.oMember.set_Prop("PaymentRefInfo", order.Transactions.First()?.id);
                        sccOrder.oMember.set_Prop("ShopShippingMethod", order.Deliveries.First()?.shippingMethod?.name);
                        sccOrder.oMember.set_Prop("ShopPaymentAddress", order.BillingAddressId);
                        sccOrder.oMember.set_Prop("ShipmentCost", order.ShippingCosts?.totalPrice);
                        sccOrder.oMember.set_Prop("Data", sData);
                        sccOrder.oMember.set_Prop("ContactID", lContactID);

                        // The raw order response is logged on every import, whatever the
                        // RequestLogging setting.
                        ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Order Source ({order.Id}): {sData}", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);

                        // Writing the customer comment is wrapped on its own so that a failure is
                        // only logged and the import goes on.
                        try
                        {
                            sccOrder.oMember.set_Prop("ShopCustomerComment", order.CustomerComment);
                        }
                        catch (Exception ex)
                        {
                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport Zusatzdaten (OrderID: " + order.Id + ") - ", ex, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                        }

                        // A new order is inserted with state New. A saved existing order gets
                        // state Updated, and a failed save ends the import with 0.
                        if (isNew)
                        {
                            sccOrder.oMember.set_Prop("OrderState", wfEnumOrderState.wfOrderStateNew);
                            sccOrder.bInsert(oClientInfo);
                        }
                        else
                        {
                            sccOrder.oMember.set_Prop("OrderState", wfEnumOrderState.wfOrderStateUpdated);
                            if (!sccOrder.bSave(oClientInfo))
                            {
                                return 0;
                            }
                        }

                        // Loads the shop configuration again for the price-field setting below. A
                        // failed load only records an error; ProductPriceField then reads its
                        // default 0.
                        var oPropMRS = new ShopConnectorConfigProperties();
                        if (!oPropMRS.bLoad(oClientInfo, lShopID))
                        {
                            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden der shopspezifischen Configuration"));
                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Laden der shopspezifischen Configuration", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                        }

                        // Clears any positions of this order first, so the positions inserted
                        // below are the only ones.
                        sccOrder.bDeleteOrderPositions(oClientInfo);

                        // i takes the shop's position number for each item, or 0 if none is given.
                        // iMatchType is set only on a successful assignment below and is not reset
                        // per item, so later items keep the last value set.
                        int i = 0;
                        int iMatchType = 0;

                        foreach (LineItem item in order.LineItems)
                        {
                            // Items of type configurable are skipped and produce no position.
                            if (item.type == "configurable")
                            {
                                //do nothing
                            }
                            else
                            {
                                string sCoupon = "";
                                string sProductNumber = "";
                                int lProductID = 0;
                                int lVariantID = 0;

                                i = item.position ?? 0;
                                // Promotion items become positions of the voucher product set in
                                // ProductIDVoucher, with the promotion's referencedId as coupon
                                // number. If no voucher product is configured, the item is logged
                                // and skipped.
                                if (item.type == "promotion")
                                {
                                    sCoupon = item.referencedId;

                                    var lProductIDVoucher = configProperties.oMember.get_lProp("ProductIDVoucher", 0);
                                    // The existing mapping row for shop product "voucher", or 0 if
                                    // there is none.
                                    var lProductIDVoucherTemp = ShopConnectorProduct.glGetProductID(oClientInfo, lShopID, "voucher");

                                    lProductID = lProductIDVoucher;

                                    if (lProductIDVoucher == 0)
                                    {
                                        ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Bestellimport - Kein Artikel für Gutscheine hinterlegt.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                                        continue;
                                    }
                                    else if (lProductIDVoucher > 0 && lProductIDVoucherTemp == 0)
                                    {
                                        var oProduct = new ShopConnectorProduct();
                                        oProduct.oMember.set_Prop("ProductID", lProductIDVoucher);
                                        oProduct.oMember.set_Prop("ShopID", lShopID);
                                        oProduct.oMember.set_Prop("ShopProductID", "voucher");
                                        oProduct.oMember.set_Prop("SyncDate", DateTime.Now);
                                        if (!oProduct.bInsert(oClientInfo))
                                        {
                                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Verknüpfen des Gutschein-Produktes.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                                        }
                                    }
                                    else if (lProductIDVoucher > 0 && lProductIDVoucherTemp > 0 && lProductIDVoucher != lProductIDVoucherTemp)
                                    {
                                        var oProduct = new ShopConnectorProduct();
                                        oProduct.bLoad(oClientInfo, lShopID, "voucher");
                                        oProduct.bDelete(oClientInfo);

                                        oProduct = new ShopConnectorProduct();
                                        oProduct.oMember.set_Prop("ProductID", lProductIDVoucher);
                                        oProduct.oMember.set_Prop("ShopID", lShopID);
                                        oProduct.oMember.set_Prop("ShopProductID", "voucher");
                                        oProduct.oMember.set_Prop("SyncDate", DateTime.Now);
                                        if (!oProduct.bInsert(oClientInfo))
                                        {
                                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Verknüpfen des Gutschein-Produktes.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                                        }
                                    }

                                    // Overwrites the item's product id so that the position below
                                    // stores "voucher" as its shop product id.
                                    item.productId = "voucher";
                                    sProductNumber = "voucher";
                                }
                                else
                                {
                                    // For normal items the local product is looked up by shop
                                    // product id. If that fails, the id is tried as a shop variant
                                    // id, which yields both product and variant.
                                    sProductNumber = item.product.ProductNumber;

                                    lProductID = ShopConnectorProduct.glGetProductID(oClientInfo, lShopID, item.productId.ToString());
                                    if (lProductID == 0)
                                    {
                                        lProductID = ShopConnectorProduct.glGetProductID(oClientInfo, lShopID, "", item.productId.ToString());
                                        lVariantID = ShopConnectorProduct.glGetVariantID(oClientInfo, lShopID, "", item.productId.ToString());
                                    }
                                }

                                // Still unmatched items can be assigned by sAssignmentField. If no
                                // rule matches, the position is still written with no local
                                // product.
                                if (lProductID == 0)
                                {
                                    var oProduct = new ShopConnectorProduct();
                                    if (sAssignmentField == "ProductNumber")
                                    {
                                        // Matches on the local product number. On success a
                                        // mapping row is inserted so later imports find the
                                        // product directly. A failed insert throws out of Import
                                        // after the order header has already been stored.
                                        lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber = " + item.product.ProductNumber.gs2Sql(), 0);
                                        if (lProductID != 0)
                                        {
                                            oProduct.oMember.set_Prop("ProductID", lProductID);
                                            oProduct.oMember.set_Prop("ShopID", lShopID);
                                            oProduct.oMember.set_Prop("ShopProductID", item.productId.ToString());
                                            oProduct.oMember.set_Prop("SyncDate", DateTime.Now);
                                            iMatchType = 1;
                                            //Anlegen des Products in der Mapping Tabelle
                                            if (!oProduct.bInsert(oClientInfo))
                                                throw new Exception("Fehler beim Anlegen des Produkts in der Datenbank. SKU(" + item.product.ProductNumber + ")");
                                        }
                                        else
                                        {
                                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Bestellimport (" + item.product.ProductNumber + ")" + " - Matching über ProductNumber nicht möglich.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                                        }
                                    }
                                    else if (sAssignmentField == "Attribute")
                                    {
                                        //Abgleich über Attribut aus Auftrag mit dem angegebenen Attribut
                                        if (String.IsNullOrEmpty(sAttribute))
                                        {
                                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Bestellimport (" + item.product.ProductNumber + ")" + " - Matching über Attribut nicht möglich, da kein Attribut anegegben ist.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                                        }
                                        else
                                        {
                                            // Matches the shop product id against the attribute
                                            // column named ATTR_ followed by sAttribute, limited
                                            // to EntityID 2000. A hit is stored as a mapping with
                                            // match type 2.
                                            lProductID = DataMethods.glGetDBValue(oClientInfo, "RecordID", "tdAttributeValues", "ATTR_" + sAttribute + " = " + item.productId.gs2Sql() + " AND EntityID=2000", 0);
                                            if (lProductID != 0)
                                            {
                                                oProduct.oMember.set_Prop("ProductID", lProductID);
                                                oProduct.oMember.set_Prop("VariantID", lVariantID);
                                                oProduct.oMember.set_Prop("ShopID", lShopID);
                                                oProduct.oMember.set_Prop("ShopProductID", item.productId.ToString());
                                                oProduct.oMember.set_Prop("SyncDate", DateTime.Now);
                                                iMatchType = 2;
                                                //Anlegen des Products in der Mapping Tabelle
                                                if (!oProduct.bInsert(oClientInfo))
                                                    throw new Exception("Fehler beim Anlegen des Produkts in der Datenbank. SKU (" + item.product.ProductNumber + ")");
                                            }
                                        }
                                    }
                                }

                                // ConnectorOrderID is read back from sccOrder after the insert or
                                // save above and ties each position to its order.
                                var oOrderPosition = new ShopConnectorOrderPosition();
                                oOrderPosition.oMember.set_Prop("ShopID", lShopID);
                                oOrderPosition.oMember.set_Prop("ConnectorOrderID", sccOrder.oMember.get_lProp("ConnectorOrderID", 0));
                                oOrderPosition.oMember.set_Prop("PositionNumber", i);

                                // For a variant, the position stores the parent's shop product id
                                // from tdSCProducts and the item's own id as ShopVariantID.
                                if (lVariantID > 0)
                                {
                                    oOrderPosition.oMember.set_Prop("ShopProductID", DataMethods.gsGetDBValue(oClientInfo, "ShopProductID", "tdSCProducts", "ShopVariantID=" + item.productId.gs2Sql(), ""));
                                    oOrderPosition.oMember.set_Prop("ShopVariantID", item.productId);
                                }
                                else
                                {
                                    oOrderPosition.oMember.set_Prop("ShopProductID", item.productId);
                                }

                                // The position text combines description and product number. For
                                // example, description "Shirt" and number "SW1001" give "Shirt
                                // (SW1001)".
                                oOrderPosition.oMember.set_Prop("ShopPosText", item.description + " (" + sProductNumber + ")");
                                oOrderPosition.oMember.set_Prop("CouponNumber", sCoupon);
                                // Never assigned below, so every position gets a null discount.
                                decimal? positionDiscount = null;

                                oOrderPosition.oMember.set_Prop("PositionQuantity", item.quantity);

                                // Only product items choose a price by ProductPriceField: 1 uses
                                // the gross value and 2 the net value of the first PriceNet entry.
                                // 3 and any other value use price.unitPrice. Each choice falls
                                // back to item.unitPrice when its value is null. All other item
                                // types always use item.unitPrice.
                                if (item.type == "product")
                                {
                                    if (oPropMRS.oMember.get_lProp("ProductPriceField", 0) == 1)
                                    {
                                        if (item.product.PriceNet[0] != null)
                                        {
                                            oOrderPosition.oMember.set_Prop("PositionUnitPrice", item.product.PriceNet[0].gross);
                                        }
                                        else
                                        {
                                            oOrderPosition.oMember.set_Prop("PositionUnitPrice", item.unitPrice);
                                        }

                                    }
                                    else if (configProperties.oMember.get_lProp("ProductPriceField", 0) == 2)
                                    {
                                        if (item.product.PriceNet[0] != null)
                                        {
                                            oOrderPosition.oMember.set_Prop("PositionUnitPrice", item.product.PriceNet[0].net);
                                        }
                                        else
                                        {
                                            oOrderPosition.oMember.set_Prop("PositionUnitPrice", item.unitPrice);
                                        }
                                    }
                                    else if (oPropMRS.oMember.get_lProp("ProductPriceField", 0) == 3)
                                    {
                                        if (item.price.unitPrice != null)
                                        {
                                            oOrderPosition.oMember.set_Prop("PositionUnitPrice", item.price.unitPrice);
                                        }
                                        else
                                        {
                                            oOrderPosition.oMember.set_Prop("PositionUnitPrice", item.unitPrice);
                                        }
                                    }
                                    else
                                    {
                                        if (item.price.unitPrice != null)
                                        {
                                            oOrderPosition.oMember.set_Prop("PositionUnitPrice", item.price.unitPrice);
                                        }
                                        else
                                        {
                                            oOrderPosition.oMember.set_Prop("PositionUnitPrice", item.unitPrice);
                                        }
                                    }
                                }
                                else
                                {
                                    oOrderPosition.oMember.set_Prop("PositionUnitPrice", item.unitPrice);
                                }

                                oOrderPosition.oMember.set_Prop("PositionDiscount", positionDiscount);
                                oOrderPosition.oMember.set_Prop("PosMatchType", iMatchType);

                                // A failed position insert is logged, and the remaining items are
                                // still processed.
                                if (!oOrderPosition.bInsert(oClientInfo))
                                {
                                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport - Position konnte nicht eingefügt werden. (" + item.productId + ")", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                                }
                            }
                        }

                        // Links the newly created shipping address as a delivery address (LinkType
                        // 0) of the customer's main address. Without a main address only an error
                        // is logged.
                        if (bShippingAddressAssign && lShippingAddressID != 0)
                        {
                            lCustomerAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + sccOrder.oMember.get_lProp("CustomerID", 0).ToString(), 0);

                            if (lCustomerAddressID > 0)
                            {
                                var insertQuery = "INSERT INTO tdDeliveryAddresses (AddressID, DeliveryAddressID, LinkType) VALUES (" + lCustomerAddressID.ToString() + "," + lShippingAddressID.ToString() + ",0)";
                                DataMethods2.glDBExecute(oClientInfo, insertQuery);
                            }
                            else
                            {
                                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport - Verknüpfung Lieferadresse. Keine Stammadresse für Kunde gefunden (" + sccOrder.oMember.get_lProp("CustomerID", 0).ToString() + ")", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                            }
                        }

                        // Passes the local order state just set (New or Updated) as OrderStateID,
                        // so the shop receives the mapped status right after import.
                        var statusChangeParams = new DynamicObject();
                        statusChangeParams.set_Prop("ShopID", sccOrder.oMember.get_lProp("ShopID", 0));
                        statusChangeParams.set_Prop("ShopOrderID", sccOrder.oMember.get_sProp("ShopOrderID", ""));
                        statusChangeParams.set_Prop("OrderStateID", sccOrder.oMember.get_sProp("OrderState", ""));

                        SetOrderState(oClientInfo, statusChangeParams);

                        // The id is read back from the order object after insert or save and is
                        // the method's result.
                        retVal = sccOrder.oMember.get_lProp("ConnectorOrderID", 0);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Maps the local OrderStateID to a shop status through ShopConnectorOrderState and sends
        /// it with ChangeStatus. It returns false and logs when there is no mapping or ChangeStatus
        /// returns null.
        /// </summary>
        public Boolean SetOrderState(ClientInfo oClientInfo, DynamicObject oParams)
        {
            int lShopID = oParams.get_lProp("ShopID", 0);
            string sShopOrderID = oParams.get_sProp("ShopOrderID", "");
            int lOrderStateID = oParams.get_lProp("OrderStateID", 0);

            string orderStatus = ShopConnectorOrderState.sGetOrderState(oClientInfo, lShopID, lOrderStateID);

            if (orderStatus.bIsNullOrEmpty())
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Bestellstatus wird nicht aktualisiert - Verknüpfung Bestellstatus nicht gefunden (OrderStateID: " + lOrderStateID + ")", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }

            if (OrderResource.ChangeStatus(oClientInfo, lShopID, sShopOrderID, orderStatus) == null)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Setzen des Bestellstatus (" + sShopOrderID + "). Unbekannter Fehler beim Setzen des Bestellstatus im Shop.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the local customer from the mapped billing address and returns its id.
        /// Registered customers are created with their shop customer id, guests with an empty one.
        /// After creation the CreateCustomer event is raised with the mapped values, the shop
        /// customer, shop id, B2B flag and billing address.
        /// </summary>
        public int mlCreateCustomer(ClientInfo oClientInfo, int lShopID, Address customerAddress, OrderCustomer customer, bool bIsB2B, int lCustomerAddressID, bool bIsGuest)
        {
            var sCustomerID = customer.customer.Id;
            // The country passed on is the shop ISO code, not the mapped CountryID that
            // moMapAddress stores in customerData.
            var sCountryCode = customerAddress.country.Iso;

            DynamicObject customerData = moMapAddress(oClientInfo, lShopID, customerAddress, customer.email, bIsB2B, AddressType.Billing);

            int lCustomerID = 0;
            if (bIsGuest)
            {
                lCustomerID = ShopConnectorTools.glCreateCustomer(oClientInfo, lShopID, "", sCountryCode, customerData, bIsB2B, lCustomerAddressID);
            }
            else
            {
                lCustomerID = ShopConnectorTools.glCreateCustomer(oClientInfo, lShopID, sCustomerID ?? "", sCountryCode, customerData, bIsB2B, lCustomerAddressID);
            }

            var eventData = new DynamicObject();
            eventData.set_Prop("Values", customerData);
            eventData.set_Prop("Customer", customer);
            eventData.set_Prop("ShopID", lShopID);
            eventData.set_Prop("IsB2B", bIsB2B);
            eventData.set_Prop("BillingAddress", customerAddress);

            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ShopwareConnector", "CreateCustomer", "", eventData);

            return lCustomerID;
        }

        /// <summary>
        /// Maps the address and creates it locally with the shop address id, returning the new
        /// address id. Billing and shipping use the same call; any other type returns 0.
        /// </summary>
        public int mlCreateAddress(ClientInfo oClientInfo, int lShopID, Address address, string customerEmail, bool bIsB2B, AddressType enumAddressType, string sMagentoAddressID)
        {
            DynamicObject stdAddress = moMapAddress(oClientInfo, lShopID, address, customerEmail, bIsB2B, enumAddressType);
            int lStdAddressID = 0;

            if (enumAddressType == AddressType.Billing)
            {
                lStdAddressID = ShopConnectorTools.glCreateAddress(oClientInfo, lShopID, sMagentoAddressID, stdAddress, bIsB2B, 0);
            }
            else if (enumAddressType == AddressType.Shipping)
            {
                lStdAddressID = ShopConnectorTools.glCreateAddress(oClientInfo, lShopID, sMagentoAddressID, stdAddress, bIsB2B, 0);
            }

            return lStdAddressID;
        }

        /// <summary>
        /// Overwrites the local address lAddressID with the mapped shop address and returns the
        /// result of the update.
        /// </summary>
        public Boolean mbUpdateAddress(ClientInfo oClientInfo, int lShopID, int lAddressID, Address address, string customerEmail, bool bIsB2B, AddressType enumAddresType)
        {
            var stdAddress = moMapAddress(oClientInfo, lShopID, address, customerEmail, bIsB2B, enumAddresType);

            return ShopConnectorTools.gbUpdateAddress(oClientInfo, lShopID, lAddressID, stdAddress, bIsB2B);
        }

        /// <summary>
        /// Builds the property bag used to create, update and compare addresses. Billing and
        /// shipping fill the same fields, except that the shipping department is cut to 10
        /// characters. Any other address type leaves all address fields empty and keeps only the
        /// e-mail and salutation data.
        /// </summary>
        public DynamicObject moMapAddress(ClientInfo oClientInfo, int lShopID, Address address, string customerEmail, bool bIsB2B, AddressType enumAddressType)
        {
            var email = customerEmail;
            string sFirstName = "";
            string sLastName = "";
            string sCompany = "";
            string sDepartment = "";
            string sCountry = "";
            string sZIP = "";
            string sStreet = "";
            string sStreet2 = "";
            string sCity = "";
            string sAddrTitle = "";
            string sTitle = "";
            string sFormOfAddress = "";
            string sContactName = "";
            string sPhone = "";

            string addressID = "";

            if (enumAddressType == AddressType.Billing)
            {
                sCompany = address.company;
                sDepartment = address.department;
                sFirstName = address.firstName;
                sLastName = address.lastName;
                sStreet = address.street;
                sStreet2 = address.additionalAddressLine1;

                // Looks up the local country for this shop whose ShopValue equals either the shop
                // country id or its ISO code.
                var countryID = DataMethods.gsGetDBValue(oClientInfo, "CountryID", "tdSCShopCountries", $"ShopID={lShopID} AND (ShopValue={DataTools.gsStr2Sql(address.country.Id)} OR ShopValue={DataTools.gsStr2Sql(address.country.Iso)})", "");

                // Without a mapping the raw ISO code is stored as Country.
                if (countryID.Length > 0)
                    sCountry = countryID;
                else
                    sCountry = address.country.Iso;

                sZIP = address.zipcode;
                sCity = address.city;
                sTitle = address.title;
                sPhone = address.phoneNumber;

                addressID = address.id;

            }
            else if (enumAddressType == AddressType.Shipping)
            {
                var orderAddress = address;
                sCompany = orderAddress.company;
                // gsLeft(10) keeps at most the first 10 characters. For example, "Accounting Dept"
                // becomes "Accounting".
                sDepartment = address.department.gsLeft(10);
                sFirstName = orderAddress.firstName;
                sLastName = orderAddress.lastName;
                sStreet = orderAddress.street;
                sStreet2 = orderAddress.additionalAddressLine1;

                var countryID = DataMethods.gsGetDBValue(oClientInfo, "CountryID", "tdSCShopCountries", $"ShopID={lShopID} AND (ShopValue={DataTools.gsStr2Sql(address.country.Id)} OR ShopValue={DataTools.gsStr2Sql(address.country.Iso)})", "");

                if (countryID.Length > 0)
                    sCountry = countryID;
                else
                    sCountry = orderAddress.country.Iso;

                sZIP = orderAddress.zipcode;
                sCity = orderAddress.city;
                sTitle = orderAddress.title;
                sPhone = orderAddress.phoneNumber;


                addressID = orderAddress.id.ToString();
            }

            // When the address has a salutation, the mapped local address title supplies
            // AddrTitle, FormOfAddress and ContactName. The lookup uses parameters for ShopID and
            // ShopValue.
            if (address.salutationId.bIsNotNullOrEmpty())
            {
                var paramsFormOfAddress = new QueryParams();
                paramsFormOfAddress.AddParam<int>("ShopID", lShopID);
                paramsFormOfAddress.AddParam("ShopValue", address.salutationId);

                var rstFormOfAddress = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "AddrTitle.TitleID,AddrTitle.StdFormOfAddress,AddrTitle.StdContactName", "tdSCAddressTitles as SCAddrTitle INNER JOIN tdAddressTitles as AddrTitle ON AddrTitle.TitleID=SCAddrTitle.AddressTitleID", "ShopID=@ShopID AND ShopValue=@ShopValue", paramsFormOfAddress, "", "");

                // Only the first matching row is used; with no row the three values stay empty.
                if (!rstFormOfAddress.EOF)
                {
                    sAddrTitle = rstFormOfAddress.get_Fields(0).sValue;
                    sFormOfAddress = rstFormOfAddress.get_Fields(1).sValue;
                    sContactName = rstFormOfAddress.get_Fields(2).sValue;
                }
            }

            var customerAddressMapping = new DynamicObject();
            customerAddressMapping.set_Prop("FirstName", sFirstName);
            customerAddressMapping.set_Prop("LastName", sLastName);
            customerAddressMapping.set_Prop("EMail", email);

            customerAddressMapping.set_Prop("Street", sStreet);
            // Street2 is set only when there is a second address line, so the bag has no Street2
            // property otherwise.
            if (sStreet2?.Length > 0)
            {
                customerAddressMapping.set_Prop("Street2", sStreet2);
            }
            customerAddressMapping.set_Prop("Country", sCountry);
            customerAddressMapping.set_Prop("PostalCode", sZIP);
            customerAddressMapping.set_Prop("City", sCity);
            customerAddressMapping.set_Prop("PhoneNr", sPhone);
            customerAddressMapping.set_Prop("Title", sTitle);
            customerAddressMapping.set_Prop("Company", sCompany);
            customerAddressMapping.set_Prop("Department", sDepartment);

            customerAddressMapping.set_Prop("AddrTitle", sAddrTitle);
            customerAddressMapping.set_Prop("FormOfAddress", sFormOfAddress);
            customerAddressMapping.set_Prop("ContactName", sContactName);

            // Keeps the shop address id on the bag, alongside the local fields.
            customerAddressMapping.set_Prop("ShopAddressID", addressID);

            return customerAddressMapping;
        }

        /// <summary>
        /// Compares oAddress with the customer's main address. A customer without one gets address
        /// id 0, and bMatchAddress then finds no record and returns false.
        /// </summary>
        public Boolean bMatchAddressByCustomer(ClientInfo oClientInfo, int lCustomerID, DynamicObject oAddress)
        {
            int lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), 0);

            return bMatchAddress(oClientInfo, lAddressID, oAddress);

        }

        /// <summary>
        /// Returns true as soon as one delivery address linked to the customer's main address
        /// matches, and false when none do or none are linked.
        /// </summary>
        public Boolean bMatchAddressDeliveryByCustomer(ClientInfo oClientInfo, int lCustomerID, DynamicObject oAddress)
        {
            int lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), 0);

            var query = "AddressID=" + lAddressID.ToString();
            var rstDeliveryAddress = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDeliveryAddresses", query);
            while (!rstDeliveryAddress.EOF)
            {
                if (bMatchAddress(oClientInfo, rstDeliveryAddress.get_Item("deliveryaddressid").lValue, oAddress)) return true;
                rstDeliveryAddress.MoveNext();
            }

            return false;

        }

        /// <summary>
        /// Returns true only if the address exists and Name1, Matchcode, Street, PostalCode and
        /// City equal the values in oAddress, compared by ordinal case-sensitive string Equals.
        /// Keys missing from oAddress read as empty strings, so the stored field must then be empty
        /// to match.
        /// </summary>
        public Boolean bMatchAddress(ClientInfo oClientInfo, int lAddressID, DynamicObject oAddress)
        {
            var rstAddress = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lAddressID.ToString());
            if (!rstAddress.EOF)
            {
                if (!rstAddress.get_Item("Name1").sValue.Equals(oAddress.get_sProp("Name1", ""))) { return false; }
                if (!rstAddress.get_Item("Matchcode").sValue.Equals(oAddress.get_sProp("Matchcode", ""))) { return false; }
                if (!rstAddress.get_Item("Street").sValue.Equals(oAddress.get_sProp("Street", ""))) { return false; }
                if (!rstAddress.get_Item("PostalCode").sValue.Equals(oAddress.get_sProp("PostalCode", ""))) { return false; }
                if (!rstAddress.get_Item("City").sValue.Equals(oAddress.get_sProp("city", ""))) { return false; }
            }
            else
            {
                return false;
            }

            return true;
        }
    }
}
