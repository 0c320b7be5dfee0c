/*
 * Imports orders from a Shopware 6 shop into the connector database and writes order states back
 * to the shop. GetList searches the shop for matching order ids. Import takes one of those ids and
 * loads the order with its associations. It then resolves or creates the customer and addresses,
 * writes a connector order record with its line positions, and finally pushes the mapped order
 * state back through SetOrderState. The address helpers all go through moMapAddress, so billing
 * and shipping data reach the customer and address tools as the same property set.
 */
using dorrador.FrontendApp.ShopConnector;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Service;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Globalization;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Order;
using RestSharp;
using System.Linq;
using System.Collections.Generic;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Search.Filter;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Resource;
using AddressType = dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Customer.Address.AddressType;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Adapter
{
    public class OrderAdapter
    {
        /// <summary>
        /// Created in the constructor and used for every shop call: search, get and status change.
        /// </summary>
        protected OrderResource orderResource;
        protected ShopwareResource<StateMachineState> transitionResource;
        public OrderResource OrderResource { get => this.orderResource; }

        /// <summary>
        /// Only the order resource is built here. The client info and shop id passed later to each
        /// method are the ones sent with the actual requests.
        /// </summary>
        public OrderAdapter(ClientInfo oClientInfo, int lShopID, RestService restClient)
        {
            orderResource = new OrderResource(oClientInfo, lShopID, restClient);
        }

        /// <summary>
        /// Returns the ids of matching shop orders as one semicolon-separated string, newest first,
        /// or an empty string when nothing matches. For example, orders with ids a, b and c found
        /// in that order give "a;b;c".
        /// </summary>
        public string GetList(ClientInfo oClientInfo, int lShopID, string sValidOrderStates, DateTime? fromDate = null)
        {
            var body = new SearchRequestBody();
            body.Sort = new List<SearchRequestBody.SortField>();
            // Sorting by orderDateTime descending puts the newest orders first in the returned id
            // list.
            body.Sort.Add(new SearchRequestBody.SortField { Field = "orderDateTime", Order = "DESC", NaturalSorting = true });
            
            List<Entities.Search.Filter.Filter> filters = new List<Entities.Search.Filter.Filter>();

            if (!string.IsNullOrEmpty(sValidOrderStates)) {
                // The states are a comma-separated list of state ids, for example "s1,s2", which
                // becomes an EqualsAny filter on stateId matching either one.
                var aValidOrderStates = sValidOrderStates.Split(',');
                if (aValidOrderStates.Count() > 0)
                {
                    filters.Add(new EqualsAny<string> {
                        field = "stateId",
                        value = new List<string>(aValidOrderStates),
                    });
                }
            }

            if (fromDate.HasValue)
            {
                // Orders are only taken from fromDate onwards (inclusive). The date is sent in the
                // invariant sortable "s" pattern, with no time zone part.
                filters.Add(new RangeFilter
                {
                    field = "order.orderDateTime",
                    Parameters = { ["gte"] = fromDate.Value.ToString("s", CultureInfo.InvariantCulture) }
                });
            }

            // All collected conditions are wrapped in one AND multi-filter, so an order must match
            // both the state list and the date range when both are given. With no conditions the
            // body carries no filter at all.
            if (filters.Count() > 0)
            {
                MutliFilter mutliFilter = new MutliFilter("AND", filters);
                body.Filter = new List<Entities.Search.Filter.Filter> { mutliFilter };
            }

            body.Includes = new System.Collections.Concurrent.ConcurrentDictionary<string, string[]>();
            // Only the id field of each order is requested, which keeps the search response small,
            // since GetList needs nothing else.
            body.Includes["order"] = new string[] { "id" };

            var orders = this.orderResource.Search(oClientInfo, lShopID, body);
            string blankSrtingValue = "";
            foreach (OrderEntity order in orders)
            {
                // The separator is only added once the string is non-empty. A first order with a
                // null or empty Id therefore leaves the string empty, and the next id starts the
                // list.
                if (string.IsNullOrEmpty(blankSrtingValue))
                {
                    blankSrtingValue = order.Id ?? ""; 
                } else
                {
                    blankSrtingValue = blankSrtingValue + ";" + order.Id;
                }
            }

            return blankSrtingValue;
            
        }

        /// <summary>
        /// Imports one shop order. It returns 0 when the shop returns no order id or the currency
        /// is not mapped. It returns the existing ConnectorOrderID when the order was already
        /// imported, and 1 after a new import. Customer and address handling depends on
        /// customerDiffConfig, guestCustomerUsage and updateAdresses, and product matching falls
        /// back to sAssignmentField and sAttribute.
        /// </summary>
        public int Import(
            ClientInfo oClientInfo,
            int lShopID,
            string orderID,
            int customerDiffConfig,
            int guestCustomerUsage,
            bool updateAdresses,
            int? guestCustomerID = null,
            string sAssignmentField = null,
            string sAttribute = null
        )
        {
            int lCustomerID = 0;
            int lReturn = 0;
            int lConnectorOrderID = 0;
            bool isBusiness = false;
            bool isNewOrder = false;
            string sDataResponse = null;

            // Parameter start

            var parameters = new List<RestSharp.Parameter>();
            // Each association is sent as a query-string key with a null value. This makes the
            // single Get call return the customer, address countries, shipping and payment methods
            // and line-item products that the rest of Import reads.
            parameters.Add(new RestSharp.Parameter("associations[orderCustomer][associations][customer][]", null, ParameterType.QueryString));
            parameters.Add(new RestSharp.Parameter("associations[addresses][associations][country][]", null, ParameterType.QueryString));
            parameters.Add(new RestSharp.Parameter("associations[deliveries][associations][shippingMethod][]", null, ParameterType.QueryString));
            parameters.Add(new RestSharp.Parameter("associations[transactions][associations][paymentMethod][]", null, ParameterType.QueryString));
            parameters.Add(new RestSharp.Parameter("associations[lineItems][associations][product][]", null, ParameterType.QueryString));


            // Load order with all necessary associations

            var order = orderResource.Get(oClientInfo, lShopID, orderID, ref sDataResponse, parameters);
            // An empty Id means the shop returned no usable order, so nothing is written and 0 is
            // returned.
            if (string.IsNullOrEmpty(order.Id))
            {
                return 0;
            }

            // lade die Bestellung aus der Connector Datenbank

            string sFilter = "ShopID=" + lShopID + " and ShopOrderID=" + order.Id.gs2Sql();
            // Looks up an existing connector row for this shop and shop order id, defaulting to 0.
            // A successful bLoad on that id ends the import early and returns the existing id, so
            // re-running the import for the same order never creates a second row.
            lConnectorOrderID = DataMethods.glGetDBValue(oClientInfo, "ConnectorOrderID", "tdSCOrders", sFilter, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            ShopConnectorOrder connectorOrder = new ShopConnectorOrder();

            // wennd die Bestellung schon importiert wurde

            if (connectorOrder.bLoad(oClientInfo, lConnectorOrderID))
            {
                return lConnectorOrderID;
            }

            // neue Bestellung

            isNewOrder = true;

            // bestimme ob der Kunde ein Geschäftskunde ist

            var customerAddress = order.Addresses.Find(a => a.id == order.BillingAddressId);
            // customerDiffConfig 1 treats a billing address with a company as business, and 2
            // treats one with a VAT id as business. Any other value leaves every customer
            // non-business.
            switch (customerDiffConfig)
            {
                case 1:
                    if (!string.IsNullOrEmpty(customerAddress.company))
                    {
                        isBusiness = true;
                    }
                    break;
                case 2:
                    if (!string.IsNullOrEmpty(customerAddress.vatId))
                    {
                        isBusiness = true;
                    }
                    break;
            }

            // Prüfen ob Adresse nur angefragt, und im Nachgang nicht bestätigt oder unvollständig ist

            int lBillingAddressID = 0;
            int lShippingAddressID = 0;
            bool bAddCustomer = false;
            bool bShippingAddressCreated = false;
            bool bAddShippingAddress = false;
            bool isGuest = false;

            // The shipping address is the order address whose id matches the first delivery's
            // shippingOrderAddressId. It is null when no address matches.
            var orderShippingAddress = order.Addresses.Find(a => a.id == order.Deliveries.First()?.shippingOrderAddressId);

            if (orderShippingAddress != null)
            {
                if (!string.IsNullOrEmpty(orderShippingAddress.id))
                {
                    lShippingAddressID = ShopConnectorAddress.glGetAddressID(oClientInfo, lShopID, orderShippingAddress.id);
                    connectorOrder.oMember.set_Prop("ShopShippingAddress", orderShippingAddress.id);
                    // SAState "1" and bAddShippingAddress are only set when the shipping address
                    // does not Equal the billing address. When the two are the same, no separate
                    // shipping address is created later.
                    if (!customerAddress.Equals(orderShippingAddress))
                    {
                        bAddShippingAddress = true;
                        connectorOrder.oMember.set_Prop("SAState", "1");
                    }
                }
            }

            // bis Shopversion 5.4.5.0 Wurde nicht Zwischen Gast und registriertem Kunde unterschieden,
            // Prüfung auf nicht sesetztes Feld CustomerID gibt nicht den gewünschten Erfolg, daher Änderung.
            bool isConnectedUser = (order.OrderCustomer != null ? order.OrderCustomer.customer.guest ?? true : true);
            if (isConnectedUser)
            {
                isGuest = true;
                connectorOrder.oMember.set_Prop("CustomerAccountMode", 2);
                // With usage 1 every guest order is booked on the fixed guestCustomerID. With
                // usage 2 the guest is looked up by shop customer id and email, and may be created
                // later. Any other value leaves lCustomerID at 0 and bAddCustomer false.
                switch (guestCustomerUsage)
                {
                    case 1:
                        lCustomerID = guestCustomerID.Value;
                        break;
                    case 2:
                        lCustomerID = ShopConnectorTools.glCustomer(oClientInfo, lShopID, order.OrderCustomer.id, null, order.OrderCustomer.email);
                        bAddCustomer = true;
                        break;
                }
            }
            else
            {
                connectorOrder.oMember.set_Prop("CustomerAccountMode", 1);
                bAddCustomer = true;
                lCustomerID = ShopConnectorTools.glCustomer(oClientInfo, lShopID, order.OrderCustomer.id, null, order.OrderCustomer.email);
            }

            // bei registriertem Kunde die Adresse verwenden, ansonsten die Rechnungsadresse anlegen

            if (lCustomerID > 0 && lCustomerID != guestCustomerID.Value)
            {
                lBillingAddressID = ShopConnectorAddress.glGetAddressID(oClientInfo, lShopID, customerAddress.id ?? "");
                if (lBillingAddressID == 0)
                {
                    lBillingAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lCustomerID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                // The master data addresses are only overwritten when updateAdresses is set and an
                // address id was found. Each overwrite is logged as an information entry.
                if (updateAdresses && lBillingAddressID > 0)
                {
                        ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Auftragsimport - Kundenadresse in Stammdaten aktualisiert. (Auftrag" + order.OrderNumber + ")", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                        mbUpdateAddress(oClientInfo, lShopID, lBillingAddressID, customerAddress, order.OrderCustomer.email, isBusiness, dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Customer.Address.AddressType.Billing);
                }
                if (updateAdresses && lShippingAddressID > 0)
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Auftragsimport - Lieferadresse in Stammdaten aktualisiert. (Auftrag" + order.OrderNumber + ")", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                    mbUpdateAddress(oClientInfo, lShopID, lShippingAddressID, orderShippingAddress, order.OrderCustomer.email, isBusiness, dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Customer.Address.AddressType.Shipping);
                }
                
            }
            else if (lCustomerID == 0 && bAddCustomer)
            {
                connectorOrder.oMember.set_Prop("CustomerState", "1");
                lBillingAddressID = mlCreateAddress(oClientInfo, lShopID, customerAddress, order.OrderCustomer.email, isBusiness, dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Customer.Address.AddressType.Billing, customerAddress.id);
                lCustomerID = mlCreateCustomer(oClientInfo, lShopID, customerAddress, order.OrderCustomer, isBusiness, lBillingAddressID, isGuest);
            }

            // wenn kein Kunde gefunden wird, abbruch

            if (lCustomerID == 0)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport - Es konnte kein Kunde angelegt oder zugeordnet werden.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            // reine Gastkunden haben keine Stammadresse, hier bestimmte Liefer bzw. Rechnungsadresse anlegen

            if (bAddShippingAddress && lShippingAddressID == 0 && lCustomerID > 0 && lCustomerID != guestCustomerID.Value && updateAdresses)
            {
                lShippingAddressID = mlCreateAddress(oClientInfo, lShopID, orderShippingAddress, order.OrderCustomer.email, isBusiness, dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Customer.Address.AddressType.Shipping, orderShippingAddress.id);
                bShippingAddressCreated = true;
            }

            var orderCurrencyId = order.CurrencyId;
            // The shop currency id must map to a currency code. If it does not, the import ends
            // with 0 before the connector order is inserted, so a later run can retry once the
            // mapping exists.
            var orderCurrencyCode = ShopConnectorTools.gsGetCurrency(oClientInfo, lShopID, orderCurrencyId);

            if (orderCurrencyCode.bIsNullOrEmpty())
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport - Währung nicht gemappt. (" + orderCurrencyId + ")", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return 0;
            }

            connectorOrder.oMember.set_Prop("ShopID", lShopID);
            connectorOrder.oMember.set_Prop("CustomerID", lCustomerID);
            connectorOrder.oMember.set_Prop("CreationDate", order.OrderDateTime.ToString());
            connectorOrder.oMember.set_Prop("UpdateDate", order.OrderDateTime.ToString());
            connectorOrder.oMember.set_Prop("ShopOrderID", order.Id);
            connectorOrder.oMember.set_Prop("ShopOrderNumber", order.OrderNumber);
            connectorOrder.oMember.set_Prop("ShopCustomerID", order.OrderCustomer.id);
            connectorOrder.oMember.set_Prop("ShopState", order.StateId);
            connectorOrder.oMember.set_Prop("CurrCode", orderCurrencyCode);
            connectorOrder.oMember.set_Prop("GrandTotal", order.AmountTotal);
            // Payment and shipping details come from the first transaction and first delivery
            // only.
            connectorOrder.oMember.set_Prop("ShopPaymentMethod", order.Transactions.First()?.paymentMethod?.name);
            connectorOrder.oMember.set_Prop("PaymentRefInfo", order.Transactions.First()?.id);
            connectorOrder.oMember.set_Prop("ShopShippingMethod", order.Deliveries.First()?.shippingMethod?.name);
            connectorOrder.oMember.set_Prop("ShopPaymentAddress", order.BillingAddressId);
            connectorOrder.oMember.set_Prop("ShipmentCost", order.ShippingCosts?.totalPrice);
            // The raw JSON of the Get call is kept on the record as Data.
            connectorOrder.oMember.set_Prop("Data", sDataResponse);
            // A failure while setting the comment is logged and skipped, so the order is still
            // saved without it.
            try
            {
                connectorOrder.oMember.set_Prop("ShopCustomerComment", order.CustomerComment);
            }
            catch (Exception ex)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport Zusatzdaten (OrderID: " + order.Id + ") - ", ex, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            // isNewOrder is set to true before this point whenever execution reaches here. The
            // order is therefore inserted with state New.
            if (isNewOrder)
            {
                connectorOrder.oMember.set_Prop("OrderState", wfEnumOrderState.wfOrderStateNew);
                connectorOrder.bInsert(oClientInfo);
            }
            else
            {
                connectorOrder.oMember.set_Prop("OrderState", wfEnumOrderState.wfOrderStateUpdated);
                if (!connectorOrder.bSave(oClientInfo))
                {
                    return 0;
                }
            }

            // auf einem vorhandenen Auftrag neu aufsetzen

            connectorOrder.bDeleteOrderPositions(oClientInfo);

            // Positionen einfügen

            int nPositionNumber = 0;
            // Declared outside the loop, so a match type set for one line item stays in place for
            // the following positions.
            int posMatchType = 0;
            foreach (var product in order.LineItems)
            {
                // Configurable line items get no position of their own.
                if (product.type == "configurable")
                {
                    continue;
                }

                // The shop's position number is used as is, and a missing one becomes 0.
                nPositionNumber = product.position.GetValueOrDefault();

                int lProductID = ShopConnectorProduct.glGetProductID(oClientInfo, lShopID, product.productId.ToString());

                // When the shop product is not yet mapped, it is matched either by ProductNumber
                // against tdProducts or by the given attribute column in tdAttributeValues. A
                // match inserts the product mapping and records the match type: 1 for product
                // number, 2 for attribute. A failed mapping insert throws and stops the import.
                if (lProductID == 0)
                {
                    // add new product to database (product should've been synced before, this is just backup)
                    var connectorProduct = new ShopConnectorProduct();
                    if (sAssignmentField == "ProductNumber")
                    {
                        lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber = " + product.product.ProductNumber.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (lProductID != 0)
                        {
                            connectorProduct.oMember.set_Prop("ProductID", lProductID);
                            connectorProduct.oMember.set_Prop("ShopID", lShopID);
                            connectorProduct.oMember.set_Prop("ShopProductID", product.productId.ToString());
                            connectorProduct.oMember.set_Prop("SyncDate", DateTime.Now);
                            posMatchType = 1;
                            if (!connectorProduct.bInsert(oClientInfo)) throw new Exception("Fehler beim Anlegen des Produkts in der Datenbank. SKU(" + product.product.ProductNumber + ")");

                        }
                        else
                        {
                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Bestellimport (" + product.product.ProductNumber + ") - Matching über ProductNumber nicht möglich.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                        }
                    }
                    else if (sAssignmentField == "Attribute")
                    {
                        if (string.IsNullOrEmpty(sAttribute))
                        {
                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Bestellimport (" + product.product.ProductNumber + ") - Matching über Attribut nicht möglich, da kein Attribut anegegben ist.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                        }
                        else
                        {
                            // The attribute column name is built from sAttribute, so "X" queries
                            // ATTR_X. Only records with EntityID 2000 are considered.
                            lProductID = DataMethods.glGetDBValue(oClientInfo, "RecordID", "tdAttributeValues", "ATTR_" + sAttribute + " = " + product.productId.gs2Sql() + " AND EntityID=2000", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            if (lProductID != 0)
                            {
                                connectorProduct.oMember.set_Prop("ProductID", lProductID);
                                connectorProduct.oMember.set_Prop("ShopID", lShopID);
                                connectorProduct.oMember.set_Prop("ShopProductID", product.productId.ToString());
                                connectorProduct.oMember.set_Prop("SyncDate", DateTime.Now);
                                posMatchType = 2;
                                if (!connectorProduct.bInsert(oClientInfo)) throw new Exception("Fehler beim Anlegen des Produkts in der Datenbank. SKU (" + product.product.ProductNumber + ")");
                            }
                        }
                    }
                }

                // The shop configuration is loaded again for every line item. A load failure adds
                // a translated error to the client and a log entry, but the position is still
                // written.
                ShopConnectorConfigProperties oMagentoConfig = new ShopConnectorConfigProperties();
                if (!oMagentoConfig.bLoad(oClientInfo, lShopID))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden der shopspezifischen Configuration"));
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Laden der shopspezifischen Configuration", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                }
                var oPosition = new ShopConnectorOrderPosition();
                oPosition.oMember.set_Prop("ShopID", lShopID);
                // ConnectorOrderID is read back from the connector order member after the insert
                // above.
                oPosition.oMember.set_Prop("ConnectorOrderID", connectorOrder.oMember.get_lProp("ConnectorOrderID"));
                oPosition.oMember.set_Prop("PositionNumber", nPositionNumber);
                oPosition.oMember.set_Prop("ShopProductID", product.productId);
                // The position text combines the line description with the product number in
                // brackets, for example "Shirt (SW100)".
                oPosition.oMember.set_Prop("ShopPosText", product.description + " (" + product.product.ProductNumber + ")");

                decimal? discount = null;

                oPosition.oMember.set_Prop("PositionQuantity", product.quantity);
                oPosition.oMember.set_Prop("PositionUnitPrice", product.unitPrice);
                // The discount is always written as null for every position.
                oPosition.oMember.set_Prop("PositionDiscount", discount);
                
                oPosition.oMember.set_Prop("PosMatchType", posMatchType);
                // A position that fails to insert is logged, and the loop moves on to the next
                // line item.
                if (!oPosition.bInsert(oClientInfo))
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport - Position konnte nicht eingefügt werden. (" + product.productId + ")", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                }
            }

            // Zuordnung der Lieferadresse speichern

            string cmd;
            // Links the newly created shipping address to the customer's master address as a
            // delivery address with LinkType 0. lBillingAddressID is re-read here from tdCustomers
            // for the stored CustomerID.
            if (bShippingAddressCreated && lShippingAddressID != 0)
            {
                lBillingAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + connectorOrder.oMember.get_lProp("CustomerID", 0), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (lBillingAddressID > 0)
                {
                    cmd = "INSERT INTO tdDeliveryAddresses (AddressID, DeliveryAddressID, LinkType) VALUES (" +
                        lBillingAddressID.ToString() + "," + lShippingAddressID.ToString() + ",0)";
                    DataMethods2.glDBExecute(oClientInfo, cmd);
                }
                else
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport - Verknüpfung Lieferadresse. Keine Stammadresse für Kunde gefunden (" + connectorOrder.oMember.get_lProp("CustomerID", 0).ToString() + ")", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                }
            }
            // The connector's OrderState value is handed to SetOrderState so the shop gets the
            // mapped state. The bool result is not checked, and Import still returns 1.
            DynamicObject oParams = new DynamicObject();
            oParams.set_Prop("ShopID", connectorOrder.oMember.get_lProp("ShopID", 0));
            oParams.set_Prop("ShopOrderID", connectorOrder.oMember.get_sProp("ShopOrderID", ""));
            oParams.set_Prop("OrderStateID", connectorOrder.oMember.get_sProp("OrderState", ""));
            SetOrderState(oClientInfo, oParams);


            lReturn = 1;

            return lReturn;
        }
        /// <summary>
        /// Translates the connector OrderStateID into the shop's state through
        /// ShopConnectorOrderState and sends it with OrderResource.ChangeStatus. It returns false
        /// and logs an error when no mapping exists or the call returns null, and true otherwise.
        /// </summary>
        public bool SetOrderState(ClientInfo oClientInfo, DynamicObject oParams)
        {
            int lShopID = oParams.get_lProp("ShopID");
            string lShopOrderID = oParams.get_sProp("ShopOrderID");
            int lOrderStateID = oParams.get_lProp("OrderStateID");
            string sOrderState = ShopConnectorOrderState.sGetOrderState(oClientInfo, lShopID, lOrderStateID);

            if (sOrderState.bIsNullOrEmpty())
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Bestellstatus wird nicht aktualisiert - Verknüpfung Bestellstatus nicht gefunden (OrderStateID: " + lOrderStateID.ToString() + ")", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }

            var result = OrderResource.ChangeStatus(oClientInfo, lShopID, lShopOrderID, sOrderState);
            if (result == null)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Setzen des Bestellstatus (" + lShopOrderID + "). Unbekannter Fehler beim Setzen des Bestellstatus im Shop.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Creates a database customer from the order's billing address, using lCustomerAddressID
        /// as its address. Guests are created with an empty shop customer id, so they are not tied
        /// to a shop account. Registered customers use the shop customer's Id, or an empty string
        /// when it is null.
        /// </summary>
        public int mlCreateCustomer(
            ClientInfo oClientInfo,
            int lShopID,
            Address customerAddress,
            OrderCustomer customer,
            bool bIsB2B,
            int lCustomerAddressID,
            bool bIsGuest
        )
        {
            string sMagentoCustomerID = customer.customer.Id;
            // The country passed to glCreateCustomer is the raw ISO code from the shop, while
            // mapAddresValues carries the country as mapped by moMapAddress.
            string sCountryCode = customerAddress.country.Iso;
            DynamicObject mapAddresValues = moMapAddress(oClientInfo, lShopID, customerAddress, customer.email, bIsB2B, dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Customer.Address.AddressType.Billing);
            int lCustomerID = 0;
            if (bIsGuest)
            {
                lCustomerID = ShopConnectorTools.glCreateCustomer(oClientInfo, lShopID, "", sCountryCode, mapAddresValues, bIsB2B, lCustomerAddressID);
            }
            else
            {
                lCustomerID = ShopConnectorTools.glCreateCustomer(oClientInfo, lShopID, sMagentoCustomerID ?? "", sCountryCode, mapAddresValues, bIsB2B, lCustomerAddressID);
            }

            DynamicObject oParams = new DynamicObject();
            oParams.set_Prop("Values", mapAddresValues);
            oParams.set_Prop("Customer", customer);
            oParams.set_Prop("ShopID", lShopID);
            oParams.set_Prop("IsB2B", bIsB2B);
            oParams.set_Prop("BillingAddress", customerAddress);

            // After the customer is created, an event is raised with the mapped values, the shop
            // customer, the shop id, the B2B flag and the billing address, so handlers can act on
            // the new customer.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ShopwareConnector", "CreateCustomer", "", oParams);

            return lCustomerID;
        }

        /// <summary>
        /// Creates a database address from a shop address and returns its id. Billing and shipping
        /// use the same call, and any other address type returns 0 without creating anything.
        /// </summary>
        public int mlCreateAddress(
            ClientInfo oClientInfo,
            int lShopID,
            Address address,
            string customerEmail,
            bool bIsB2B,
            AddressType enumAddressType,
            string sMagentoAddressID
        )
        {
            var jAddress = moMapAddress(oClientInfo, lShopID, address, customerEmail, bIsB2B, enumAddressType);
            int lAddressId = 0;
            if (enumAddressType == AddressType.Billing)
            {
                lAddressId = ShopConnectorTools.glCreateAddress(oClientInfo, lShopID, sMagentoAddressID, jAddress, bIsB2B, 0);

            } else if (enumAddressType == AddressType.Shipping)
            {
                lAddressId = ShopConnectorTools.glCreateAddress(oClientInfo, lShopID, sMagentoAddressID, jAddress, bIsB2B, 0);
            }
            return lAddressId;
        }

        /// <summary>
        /// Overwrites the existing address lAddressID with the mapped shop address, and returns the
        /// tool's success flag.
        /// </summary>
        public bool mbUpdateAddress(
            ClientInfo oClientInfo,
            int lShopID,
            int lAddressID,
            Address address,
            string customerEmail,
            bool bIsB2B,
            AddressType enumAddresType
        )
        {
            var mapAddressValues = moMapAddress(oClientInfo, lShopID, address, customerEmail, bIsB2B, enumAddresType);
            return ShopConnectorTools.gbUpdateAddress(oClientInfo, lShopID, lAddressID, mapAddressValues, bIsB2B);
        }

        /// <summary>
        /// Builds the property set used for address creation and updates. Billing and shipping read
        /// the same fields. Any other address type yields empty strings for everything except
        /// EMail.
        /// </summary>
        public DynamicObject moMapAddress(
            ClientInfo oClientInfo,
            int lShopID,
            Address address,
            string customerEmail,
            bool bIsB2B,
            AddressType enumAddressType
        )
        {
            string sEmail = customerEmail;
            string sFirstName = "";
            string sLastName = "";
            string sCompany = "";
            string sStreet = "";
            string sStreet2 = "";
            string sCountryID = "";
            string sZip = "";
            string sCity = "";
            string sAddressTitle = "";
            string sPhoneNr = "";
            string sAddressID = "";

            if (enumAddressType == AddressType.Billing)
            {
                sCompany = address.company;
                sFirstName = address.firstName;
                sLastName = address.lastName;
                sStreet = address.street;
                sStreet2 = address.additionalAddressLine1;
                // The ISO code is looked up in tdSCShopCountries for this shop. The mapped
                // CountryID is used when found, and otherwise the ISO code itself, so "DE" with no
                // mapping row gives Country "DE".
                string sCountryCode = DataMethods.gsGetDBValue(oClientInfo, "CountryID", "tdSCShopCountries", "ShopID=" + lShopID + " AND ShopValue=" + DataTools.gsStr2Sql(address.country.Iso), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (sCountryCode.Length > 0)
                {
                    sCountryID = sCountryCode;
                }
                else
                {
                    sCountryID = address.country.Iso;
                }
                sZip = address.zipcode;
                sCity = address.city;
                sAddressTitle = address.title;
                sPhoneNr = address.phoneNumber;
                sAddressID = address.id;
            }
            else if (enumAddressType == AddressType.Shipping)
            {

                var shippingAddress = address;

                sCompany = shippingAddress.company;
                sFirstName = shippingAddress.firstName;
                sLastName = shippingAddress.lastName;
                sStreet = shippingAddress.street;
                sStreet2 = shippingAddress.additionalAddressLine1;
                string sCountryCode = DataMethods.gsGetDBValue(oClientInfo, "CountryID", "tdSCShopCountries", "ShopID=" + lShopID + " AND ShopValue=" + DataTools.gsStr2Sql(shippingAddress.country.Iso), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (sCountryCode.Length > 0)
                {
                    sCountryID = sCountryCode;
                }
                else
                {
                    sCountryID = shippingAddress.country.Iso;
                }
                sZip = shippingAddress.zipcode;
                sCity = shippingAddress.city;
                sAddressTitle = shippingAddress.title;
                sPhoneNr = shippingAddress.phoneNumber;
                sAddressID = shippingAddress.id.ToString();

            }

            DynamicObject dmList = new DynamicObject();
            dmList.set_Prop("FirstName", sFirstName);
            dmList.set_Prop("LastName", sLastName);
            dmList.set_Prop("EMail", sEmail);
            dmList.set_Prop("Street", sStreet);
            // Street2 is only set when the additional address line is non-empty. An empty or null
            // line leaves the property out rather than storing it.
            if (sStreet2?.Length > 0)
            {
                dmList.set_Prop("Street2", sStreet2);
            }
            dmList.set_Prop("Country", sCountryID);
            dmList.set_Prop("PostalCode", sZip);
            dmList.set_Prop("City", sCity);
            dmList.set_Prop("PhoneNr", sPhoneNr);
            dmList.set_Prop("Company", sCompany);
            // The shop address id is kept as ShopAddressID so the created address can be matched
            // back to the shop address.
            dmList.set_Prop("ShopAddressID", sAddressID);

            return dmList;

        }
    }
}
