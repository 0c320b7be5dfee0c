/*
 * Exposes the ERP data and business functions as ASMX SOAP web methods, and each method is a
 * one-line delegation through one of two goCall overloads. goCall resolves the session from the
 * ClientID and the current request. It then checks permission for the method's enum value, with a
 * service type derived from that value's name, and runs the data-layer lambda only when both steps
 * succeed. Once a session exists, it completes the log entry. Methods that return a response
 * object report session problems inside that object, while list and single-object methods get null
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Web.Services;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using M = dorrador.TalsaLor.Base.SoapAPI.Service.SoapAPITools.SoapAPIMethods;
using ST = dorrador.Sys.Main.Tools.wfEnumServiceTypes;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    /// <summary>SOAP-API (SoapAPI.asmx): jede Methode stellt die Sitzung her, prueft die Berechtigung, ruft die Datenmethode und schliesst den Protokolleintrag.</summary>
    [WebService(Namespace = "http://www.dorrador.de/SoapAPI/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class SoapAPI : WebService
    {
        /// <summary>Die Anfrage, in der der Dienst erzeugt wurde (der Handler erzeugt ihn je Aufruf).</summary>
        private readonly System.Web.HttpContext moContext = System.Web.HttpContext.Current;

        /// <summary>Lesende Methoden (Get…) gehoeren zum Datendienst, alle anderen zum Geschaeftsprozessdienst.</summary>
        private static ST mnServiceType(M lMethod) => lMethod.ToString().StartsWith("Get") ? ST.Data : ST.Business;

        /// <summary>Aufruf einer Methode mit Antwortobjekt: Fehler der Sitzung/Berechtigung stehen in ErrCode/ErrMsg.</summary>
        private T goCall<T>(string sClientID, M lMethod, Func<ClientInfo, T, T> fCall) where T : SoapAPIResponse, new()
        {
            // Created before the session lookup so that goClientInfo has an object to write its
            // own error into. When no session is found, this is the object the SOAP caller
            // receives.
            T oRes = new T();
            // This four-argument goClientInfo receives oRes as well as the Application state and
            // Request of the context captured when the service instance was created.
            ClientInfo oClientInfo = SoapAPITools.goClientInfo(sClientID, moContext.Application, moContext.Request, oRes);
            if (oClientInfo == null)
            {
                // Keeps any error goClientInfo already set and adds code 10000 only when it set
                // none. For example, an unknown ClientID "abc" with no error recorded yields code
                // 10000 and the message "Invalid ClientID abc".
                if (oRes.ResponseCode != "ERROR") oRes.SetError("10000", "Invalid ClientID " + sClientID);
                // Returns without calling gbCompleteLogEntry, because there is no ClientInfo whose
                // log entry could be completed.
                return oRes;
            }
            // The service type comes from mnServiceType. M.GetProducts starts with "Get" and is
            // checked as ST.Data, while M.PutProduct is checked as ST.Business. The check also
            // receives oRes. If it fails, the lambda is skipped and oRes goes back as the check
            // left it.
            if (SoapAPITools.gbCheckPermissions(oClientInfo, lMethod, mnServiceType(lMethod), oRes))
                oRes = fCall(oClientInfo, oRes);
            // Runs whether the permission check passed or failed, so the entry is completed for
            // refused calls too. An exception thrown by the lambda leaves goCall before this line
            // is reached.
            SoapAPITools.gbCompleteLogEntry(oClientInfo);
            return oRes;
        }

        /// <summary>Aufruf einer Methode ohne Antwortobjekt (Listen): ohne Sitzung oder Berechtigung null.</summary>
        private T goCall<T>(string sClientID, M lMethod, Func<ClientInfo, T> fCall) where T : class
        {
            // This three-argument goClientInfo gets no response object, so this overload has no
            // way to report a session error to the caller.
            ClientInfo oClientInfo = SoapAPITools.goClientInfo(sClientID, moContext.Application, moContext.Request);
            // Null for an unknown ClientID, which the caller cannot tell apart from a refused
            // permission. No log entry is completed here because no ClientInfo exists.
            if (oClientInfo == null) return null;
            // Stays null unless the permission check passes, so a refused call also returns null,
            // with no error text.
            T oResult = null;
            // Uses the same "Get" prefix rule for the service type as the response overload, but
            // there is no object to receive a refusal message.
            if (SoapAPITools.gbCheckPermissions(oClientInfo, lMethod, mnServiceType(lMethod)))
                oResult = fCall(oClientInfo);
            // Reached after both refused and successful calls, as long as a session was found.
            SoapAPITools.gbCompleteLogEntry(oClientInfo);
            return oResult;
        }

        /// <summary>
        /// Reads the current user name from the session's client properties. Only the two stock
        /// session methods pass it on to their data layer.
        /// </summary>
        private static string msUser(ClientInfo o) => o.oClientProperties.sCurrentUser;

        // Artikel, Lager, Reservierungen
        [WebMethod] public List<ProductStockInfo> GetProductStockInfos(string sClientID, List<Product> lstProducts, int lWarehouseID) => goCall(sClientID, M.GetProductStockInfos, o => ProductData.glstListProductStockInfo(o, lstProducts, lWarehouseID));
        /// <summary>
        /// The explicit type argument and two-parameter lambda select the response overload.
        /// Because r is passed to ProductData, the routine fills the response created in goCall.
        /// The name does not start with "Get", so this is checked as a business call.
        /// </summary>
        [WebMethod] public ResponseSetProductReservation SetProductReservation(string sClientID, List<ProductStockReservation> lstReservations) => goCall<ResponseSetProductReservation>(sClientID, M.SetProductReservation, (o, r) => ProductData.goSetProductReservation(o, lstReservations, r));
        /// <summary>
        /// Same pattern as SetProductReservation: the shared response r goes to the delete routine,
        /// so session errors and data errors arrive in the same ResponseDeleteProductReservation.
        /// </summary>
        [WebMethod] public ResponseDeleteProductReservation DeleteProductReservation(string sClientID, List<ProductStockReservation> lstReservations) => goCall<ResponseDeleteProductReservation>(sClientID, M.DeleteProductReservation, (o, r) => ProductData.goDeleteProductReservation(o, lstReservations, r));
        /// <summary>
        /// Selects products by a list of product numbers plus a change date. GetProductsIndividual
        /// below reaches a glstListProducts overload keyed by Product objects instead.
        /// </summary>
        [WebMethod] public List<Product> GetProducts(string sClientID, List<string> lstProductNumbers, DateTime dtChangeDate, GetProductSettings oGetProductSettings) => goCall(sClientID, M.GetProducts, o => ProductData.glstListProducts(o, lstProductNumbers, dtChangeDate, oGetProductSettings));
        /// <summary>
        /// Uses the same settings type and routine name as GetProducts, but takes Product objects,
        /// and it is checked under its own enum value, M.GetProductsIndividual.
        /// </summary>
        [WebMethod] public List<Product> GetProductsIndividual(string sClientID, List<Product> lstProducts, DateTime dtChangeDate, GetProductSettings oGetProductSettings) => goCall(sClientID, M.GetProductsIndividual, o => ProductData.glstListProducts(o, lstProducts, dtChangeDate, oGetProductSettings));
        /// <summary>
        /// The ProductCondition carries the whole filter. Null also comes back when the session or
        /// permission check fails.
        /// </summary>
        [WebMethod] public List<Product> GetProductsByCondition(string sClientID, ProductCondition oProductCondition) => goCall(sClientID, M.GetProductsByCondition, o => ProductData.glstGetProductsByCondition(o, oProductCondition));
        /// <summary>
        /// PutProduct and UpdateProduct both call goPutProduct and differ only in the last
        /// argument: false here, true in UpdateProduct. r is not passed, so the response is
        /// whatever goPutProduct returns, and lstAllowEmptyOrZeroAsFieldValue goes through
        /// unchanged.
        /// </summary>
        [WebMethod] public ResponseProduct PutProduct(string sClientID, Product oProduct, List<DataTypes.Field> lstAllowEmptyOrZeroAsFieldValue) => goCall<ResponseProduct>(sClientID, M.PutProduct, (o, r) => ProductData.goPutProduct(o, oProduct, lstAllowEmptyOrZeroAsFieldValue, false));
        /// <summary>
        /// The true flag is the only difference from PutProduct. This method is checked as a
        /// business call under M.UpdateProduct.
        /// </summary>
        [WebMethod] public ResponseProduct UpdateProduct(string sClientID, Product oProduct, List<DataTypes.Field> lstAllowEmptyOrZeroAsFieldValue) => goCall<ResponseProduct>(sClientID, M.UpdateProduct, (o, r) => ProductData.goPutProduct(o, oProduct, lstAllowEmptyOrZeroAsFieldValue, true));
        /// <summary>
        /// The parameterless lookup lists in this block need only the ClientID. They return null
        /// rather than an empty list when the session or permission check fails.
        /// </summary>
        [WebMethod] public List<ProductCatalog> GetProductCatalogs(string sClientID) => goCall(sClientID, M.GetProductCatalogs, o => ProductData.glstListProductCatalogs(o));
        [WebMethod] public List<Dimension> GetProductDimensions(string sClientID) => goCall(sClientID, M.GetProductDimensions, o => ProductData.glstListDimensions(o));
        [WebMethod] public List<DimensionValue> GetProductDimensionValues(string sClientID) => goCall(sClientID, M.GetProductDimensionValues, o => ProductData.glstListDimensionValues(o));
        /// <summary>
        /// Takes a single Product and returns its suppliers as a list. M.GetProductSuppliers starts
        /// with "Get", so it counts as a data-service call.
        /// </summary>
        [WebMethod] public List<Supplier> GetProductSuppliers(string sClientID, Product oProduct) => goCall(sClientID, M.GetProductSuppliers, o => ProductData.glstGetProductSuppliers(o, oProduct));
        [WebMethod] public List<PriceList> GetPriceLists(string sClientID) => goCall(sClientID, M.GetPriceLists, o => ProductData.glstGetPriceLists(o));
        [WebMethod] public List<DiscountList> GetDiscountLists(string sClientID) => goCall(sClientID, M.GetDiscountLists, o => ProductData.glstGetDiscountLists(o));
        [WebMethod] public List<ProductType> GetProductTypes(string sClientID) => goCall(sClientID, M.GetProductTypes, o => ProductData.glstListProductTypes(o));
        [WebMethod] public List<ProductGroup> GetProductGroups(string sClientID) => goCall(sClientID, M.GetProductGroups, o => ProductData.glstListProductGroups(o));
        /// <summary>
        /// Delivery information for one product uses the response overload and passes r, so
        /// data-layer results and session errors share one ResponseProductDeliveryInformations.
        /// </summary>
        [WebMethod] public ResponseProductDeliveryInformations GetProductDeliveryInformations(string sClientID, Product oProduct) => goCall<ResponseProductDeliveryInformations>(sClientID, M.GetProductDeliveryInformations, (o, r) => ProductData.goGetProductDeliveryInformations(o, oProduct, r));
        [WebMethod] public List<DiscountMatrix> GetDiscountMatrices(string sClientID) => goCall(sClientID, M.GetDiscountMatrices, o => ProductData.glstGetDiscountMatrices(o));
        /// <summary>
        /// Takes a list of products but a single customer ID, and both go to the data routine
        /// unchanged.
        /// </summary>
        [WebMethod] public List<ProductCustomerInformation> GetProductCustomerInformations(string sClientID, List<Product> lstProducts, int lCustomerID) => goCall(sClientID, M.GetProductCustomerInformations, o => ProductData.glstGetProductCustomerInformations(o, lstProducts, lCustomerID));
        /// <summary>
        /// Unlike the per-product variant above, both product groups and customers are passed as
        /// lists.
        /// </summary>
        [WebMethod] public List<ProductGroupCustomerInformation> GetProductGroupCustomerInformations(string sClientID, List<ProductGroup> lstProductGroups, List<Customer> lstCustomers) => goCall(sClientID, M.GetProductGroupCustomerInformations, o => ProductData.glstGetProductGroupCustomerInformations(o, lstProductGroups, lstCustomers));
        [WebMethod] public List<ProductState> GetProductStates(string sClientID) => goCall(sClientID, M.GetProductStates, o => ProductData.glstGetProductStates(o));
        /// <summary>
        /// Counterpart of GetProductCustomerInformations that takes a single supplier ID instead of
        /// a customer ID.
        /// </summary>
        [WebMethod] public List<ProductSupplierInformation> GetProductSupplierInformations(string sClientID, List<Product> lstProducts, int lSupplierID) => goCall(sClientID, M.GetProductSupplierInformations, o => ProductData.glstGetProductSupplierInformations(o, lstProducts, lSupplierID));
        /// <summary>
        /// r is ignored, so the object returned by goPutProductSupplierInformation replaces the
        /// response created in goCall.
        /// </summary>
        [WebMethod] public ResponseProductSupplierInformation PutProductSupplierInformation(string sClientID, ProductSupplierInformation oProductSupplierInformation) => goCall<ResponseProductSupplierInformation>(sClientID, M.PutProductSupplierInformation, (o, r) => ProductData.goPutProductSupplierInformation(o, oProductSupplierInformation));
        /// <summary>
        /// Lists the stock values for a single product ID through the list overload.
        /// </summary>
        [WebMethod] public List<ProductStockValue> GetProductStockValues(string sClientID, int lProductID) => goCall(sClientID, M.GetProductStockValues, o => ProductData.glstGetProductStockValues(o, lProductID));
        /// <summary>
        /// A business call whose returned ResponseProductStockValue replaces the pre-created
        /// response.
        /// </summary>
        [WebMethod] public ResponseProductStockValue PutProductStockValue(string sClientID, ProductStockValue oProductStockValue) => goCall<ResponseProductStockValue>(sClientID, M.PutProductStockValue, (o, r) => ProductData.goPutProductStockValue(o, oProductStockValue));
        /// <summary>
        /// Passes the session's current user from msUser along with the position. The single and
        /// batch forms call different StockSessionData routines.
        /// </summary>
        [WebMethod] public ResponseStockSessionPos AddStockSessionPosition(string sClientID, StockSessionPos oStockSessionPos) => goCall<ResponseStockSessionPos>(sClientID, M.AddStockSessionPosition, (o, r) => StockSessionData.goAddStockSessionPosition(o, msUser(o), oStockSessionPos));
        /// <summary>
        /// Batch form of AddStockSessionPosition, checked under its own enum value,
        /// M.AddStockSessionPositions, and also given the current user.
        /// </summary>
        [WebMethod] public ResponseStockSessionPositions AddStockSessionPositions(string sClientID, List<StockSessionPos> lstStockSessionPos) => goCall<ResponseStockSessionPositions>(sClientID, M.AddStockSessionPositions, (o, r) => StockSessionData.goAddStockSessionPositions(o, msUser(o), lstStockSessionPos));
        /// <summary>
        /// Inventory positions go to InventoryData rather than StockSessionData, and no user name
        /// is passed.
        /// </summary>
        [WebMethod] public ResponseInventory AddInventoryPositions(string sClientID, Inventory oInventory) => goCall<ResponseInventory>(sClientID, M.AddInventoryPositions, (o, r) => InventoryData.goAddInventoryPositions(o, oInventory));
        /// <summary>
        /// The list of movement types comes from StockSessionData, not ProductData, and a failed
        /// check yields null.
        /// </summary>
        [WebMethod] public List<StockMovementType> GetStockMovementTypes(string sClientID) => goCall(sClientID, M.GetStockMovementTypes, o => StockSessionData.glstGetStockMovementTypes(o));
        /// <summary>
        /// glstGetCharges returns a ResponseCharges, so unlike the plain list methods this call
        /// uses the response overload, and a refused call still yields a response object.
        /// </summary>
        [WebMethod] public ResponseCharges GetCharges(string sClientID) => goCall<ResponseCharges>(sClientID, M.GetCharges, (o, r) => ChargeData.glstGetCharges(o));
        /// <summary>
        /// Filtered variant of GetCharges. r is not passed, so a refusal returns the pre-created
        /// response with whatever gbCheckPermissions wrote into it.
        /// </summary>
        [WebMethod] public ResponseCharges GetChargesByCondition(string sClientID, ChargeCondition oChargeCondition) => goCall<ResponseCharges>(sClientID, M.GetChargesByCondition, (o, r) => ChargeData.glstGetChargesByCondition(o, oChargeCondition));

        // Stuecklisten
        [WebMethod] public ResponseComponent PutComponent(string sClientID, Component oComponent) => goCall<ResponseComponent>(sClientID, M.PutComponent, (o, r) => ComponentData.goPutComponent(o, oComponent));
        /// <summary>
        /// The component-state reads start with "Get" and are checked as data-service calls. The
        /// two Set variants below are checked as business calls.
        /// </summary>
        [WebMethod] public ResponseComponentState GetComponentStateByProductID(string sClientID, int lProductID) => goCall<ResponseComponentState>(sClientID, M.GetComponentStateByProductID, (o, r) => ComponentData.goGetComponentStateByProductID(o, lProductID));
        /// <summary>
        /// Looks up component state by component ID together with a version ID, unlike the
        /// product-ID variant above.
        /// </summary>
        [WebMethod] public ResponseComponentState GetComponentStateByComponentID(string sClientID, int lComponentID, int lVersionID) => goCall<ResponseComponentState>(sClientID, M.GetComponentStateByComponentID, (o, r) => ComponentData.goGetComponentStateByComponenttID(o, lComponentID, lVersionID));
        /// <summary>
        /// Passes the nComponentState value unchanged to ComponentData, keyed by product ID.
        /// </summary>
        [WebMethod] public ResponseComponentState SetComponentStateByProductID(string sClientID, int lProductID, Component.wfEnumComponentState nComponentState) => goCall<ResponseComponentState>(sClientID, M.SetComponentStateByProductID, (o, r) => ComponentData.goSetComponentStateByProductID(o, lProductID, nComponentState));
        /// <summary>
        /// Checked under M.setComponentStateByComponentID, whose name begins with lowercase "set".
        /// mnServiceType classifies it as ST.Business because it does not start with "Get".
        /// </summary>
        [WebMethod] public ResponseComponentState SetComponentStateByComponentID(string sClientID, int lComponentID, int lVersionID, Component.wfEnumComponentState nComponentState) => goCall<ResponseComponentState>(sClientID, M.setComponentStateByComponentID, (o, r) => ComponentData.goSetComponentStateByComponenttID(o, lComponentID, lVersionID, nComponentState));
        /// <summary>
        /// Adding and removing fast component positions use the same FastComponentPos argument and
        /// the same response type.
        /// </summary>
        [WebMethod] public ResponseFastComponentPos PutFastComponentPos(string sClientID, FastComponentPos oFastComponentPos) => goCall<ResponseFastComponentPos>(sClientID, M.PutFastComponentPos, (o, r) => ComponentData.goPutFastComponentPos(o, oFastComponentPos));
        [WebMethod] public ResponseFastComponentPos RemoveFastComponentPos(string sClientID, FastComponentPos oFastComponentPos) => goCall<ResponseFastComponentPos>(sClientID, M.RemoveFastComponentPos, (o, r) => ComponentData.goRemoveFastComponentPos(o, oFastComponentPos));
        /// <summary>
        /// lRemoveType is passed through unchanged together with the product and version ID;
        /// ComponentData decides what its values mean.
        /// </summary>
        [WebMethod] public ResponseComponent RemoveComponentPos(string sClientID, Product oProduct, int lVersionID, int lRemoveType) => goCall<ResponseComponent>(sClientID, M.RemoveComponentPos, (o, r) => ComponentData.goRemoveComponentPos(o, oProduct, lVersionID, lRemoveType));

        // Verkaufsbelege
        [WebMethod] public ResponseSalesOrder CreateSalesOrder(string sClientID, Order oOrder) => goCall<ResponseSalesOrder>(sClientID, M.CreateSalesOrder, (o, r) => OrderData.goCreateSalesOrder(o, oOrder, r));
        /// <summary>
        /// The sales-order update, process, get, delete and lock calls all pass r, so the OrderData
        /// routines fill the response created in goCall.
        /// </summary>
        [WebMethod] public ResponseSalesOrder UpdateSalesOrder(string sClientID, Order oOrder) => goCall<ResponseSalesOrder>(sClientID, M.UpdateSalesOrder, (o, r) => OrderData.goUpdateSalesOrder(o, oOrder, r));
        /// <summary>
        /// Hands both the source order ID and the Order data to goProcessSalesOrder, together with
        /// the shared response.
        /// </summary>
        [WebMethod] public ResponseSalesOrder ProcessSalesOrder(string sClientID, int lSourceOrderID, Order oOrder) => goCall<ResponseSalesOrder>(sClientID, M.ProcessSalesOrder, (o, r) => OrderData.goProcessSalesOrder(o, lSourceOrderID, oOrder, r));
        /// <summary>
        /// A single order by ID comes back in a response object, while the two list queries below
        /// return null on a failed check.
        /// </summary>
        [WebMethod] public ResponseSalesOrder GetSalesOrder(string sClientID, int lOrderID) => goCall<ResponseSalesOrder>(sClientID, M.GetSalesOrder, (o, r) => OrderData.goGetSalesOrder(o, lOrderID, r));
        /// <summary>
        /// GetSalesOrders and GetSalesOrdersByCondition call overloads of glstGetSalesOrders. This
        /// one filters by customer and order date, and the next by a SalesOrderCondition.
        /// </summary>
        [WebMethod] public List<Order> GetSalesOrders(string sClientID, Customer oCustomer, DateTime dtOrderDate) => goCall(sClientID, M.GetSalesOrders, o => OrderData.glstGetSalesOrders(o, oCustomer, dtOrderDate));
        [WebMethod] public List<Order> GetSalesOrdersByCondition(string sClientID, SalesOrderCondition oSalesOrderCondition) => goCall(sClientID, M.GetSalesOrdersByCondition, o => OrderData.glstGetSalesOrders(o, oSalesOrderCondition));
        /// <summary>
        /// Reference orders for one order ID come as ResponseSalesOrders rather than as a plain
        /// list, so errors are reported inside the response.
        /// </summary>
        [WebMethod] public ResponseSalesOrders GetReferenceSalesOrders(string sClientID, int lOrderID) => goCall<ResponseSalesOrders>(sClientID, M.GetReferenceSalesOrders, (o, r) => OrderData.glstGetReferenceSalesOrders(o, lOrderID, r));
        [WebMethod] public ResponseDeleteSalesOrder DeleteSalesOrder(string sClientID, int lOrderID) => goCall<ResponseDeleteSalesOrder>(sClientID, M.DeleteSalesOrder, (o, r) => OrderData.goDeleteSalesOrder(o, lOrderID, r));
        /// <summary>
        /// lLockTypeID is passed unchanged along with the order ID and the shared response.
        /// </summary>
        [WebMethod] public ResponseAddSalesOrderLock AddSalesOrderLock(string sClientID, int lOrderID, int lLockTypeID) => goCall<ResponseAddSalesOrderLock>(sClientID, M.AddSalesOrderLock, (o, r) => OrderData.goAddSalesOrderLock(o, lOrderID, lLockTypeID, r));
        /// <summary>
        /// Starts with "Get" and so is checked as a data-service call. r is not used, and
        /// gabGetOrderPDF supplies the entire response; lFormID and lSmartReportID go through
        /// unchanged.
        /// </summary>
        [WebMethod] public ResponseSalesOrderPDF GetSalesOrderPDF(string sClientID, int lOrderID, int lFormID, int lSmartReportID) => goCall<ResponseSalesOrderPDF>(sClientID, M.GetSalesOrderPDF, (o, r) => OrderData.gabGetOrderPDF(o, lOrderID, lFormID, lSmartReportID));
        /// <summary>
        /// Passes both a coupon ID and a coupon number to glstGetCoupons, which receives both
        /// together.
        /// </summary>
        [WebMethod] public List<Coupon> GetCoupons(string sClientID, int lCouponID, string sCouponNumber) => goCall(sClientID, M.GetCoupons, o => OrderData.glstGetCoupons(o, lCouponID, sCouponNumber));
        [WebMethod] public List<CentralTransactor> GetCentralTransactors(string sClientID) => goCall(sClientID, M.GetCentralTransactors, o => OrderData.glstGetCentralTransactors(o));
        [WebMethod] public List<OrderText> GetOrderTexts(string sClientID) => goCall(sClientID, M.GetOrderTexts, o => OrderData.glstGetOrderTexts(o));
        /// <summary>
        /// Mail sending is handled by MailMethods with the shared response r, and it is checked as
        /// a business call.
        /// </summary>
        [WebMethod] public ResponseSendEmail SendEmail(string sClientID, Email oEmail) => goCall<ResponseSendEmail>(sClientID, M.SendEmail, (o, r) => MailMethods.goSendEmail(o, oEmail, r));

        // Einkauf
        [WebMethod] public ResponsePurchaseOrder CreatePurchaseOrder(string sClientID, PurchaseOrder oOrder) => goCall<ResponsePurchaseOrder>(sClientID, M.CreatePurchaseOrder, (o, r) => PurchaseOrderData.goCreatePurchaseOrder(o, oOrder, r));
        /// <summary>
        /// The purchase-order methods mirror the sales-order ones and call PurchaseOrderData with
        /// the same argument and r patterns.
        /// </summary>
        [WebMethod] public ResponsePurchaseOrder UpdatePurchaseOrder(string sClientID, PurchaseOrder oOrder) => goCall<ResponsePurchaseOrder>(sClientID, M.UpdatePurchaseOrder, (o, r) => PurchaseOrderData.goUpdatePurchaseOrder(o, oOrder, r));
        /// <summary>
        /// Like ProcessSalesOrder, this takes a source order ID plus the PurchaseOrder data and the
        /// shared response.
        /// </summary>
        [WebMethod] public ResponsePurchaseOrder ProcessPurchaseOrder(string sClientID, int lSourceOrderID, PurchaseOrder oOrder) => goCall<ResponsePurchaseOrder>(sClientID, M.ProcessPurchaseOrder, (o, r) => PurchaseOrderData.goProcessPurchaseOrder(o, lSourceOrderID, oOrder, r));
        [WebMethod] public ResponsePurchaseOrder GetPurchaseOrder(string sClientID, int lOrderID) => goCall<ResponsePurchaseOrder>(sClientID, M.GetPurchaseOrder, (o, r) => PurchaseOrderData.goGetPurchaseOrder(o, lOrderID, r));
        /// <summary>
        /// Filters by supplier and order date; the condition-based variant below calls another
        /// glstGetPurchaseOrders overload.
        /// </summary>
        [WebMethod] public List<PurchaseOrder> GetPurchaseOrders(string sClientID, Supplier oSupplier, DateTime dtOrderDate) => goCall(sClientID, M.GetPurchaseOrders, o => PurchaseOrderData.glstGetPurchaseOrders(o, oSupplier, dtOrderDate));
        [WebMethod] public List<PurchaseOrder> GetPurchaseOrdersByCondition(string sClientID, PurchaseOrderCondition oPurchaseOrderCondition) => goCall(sClientID, M.GetPurchaseOrdersByCondition, o => PurchaseOrderData.glstGetPurchaseOrders(o, oPurchaseOrderCondition));
        /// <summary>
        /// Checked under M.GetPurchaseOrderReferences even though the routine is named
        /// glstGetReferencePurchaseOrders. The permission check sees only the enum value.
        /// </summary>
        [WebMethod] public ResponsePurchaseOrders GetPurchaseOrderReferences(string sClientID, int lOrderID) => goCall<ResponsePurchaseOrders>(sClientID, M.GetPurchaseOrderReferences, (o, r) => PurchaseOrderData.glstGetReferencePurchaseOrders(o, lOrderID, r));
        [WebMethod] public ResponseDeletePurchaseOrder DeletePurchaseOrder(string sClientID, int lOrderID) => goCall<ResponseDeletePurchaseOrder>(sClientID, M.DeletePurchaseOrder, (o, r) => PurchaseOrderData.goDeletePurchaseOrder(o, lOrderID, r));
        [WebMethod] public ResponseAddPurchaseOrderLock AddPurchaseOrderLock(string sClientID, int lOrderID, int lLockTypeID) => goCall<ResponseAddPurchaseOrderLock>(sClientID, M.AddPurchaseOrderLock, (o, r) => PurchaseOrderData.goAddPurchaseOrderLock(o, lOrderID, lLockTypeID, r));
        /// <summary>
        /// Like GetSalesOrderPDF, this is a data-service call whose response comes entirely from
        /// gabGetOrderPDF.
        /// </summary>
        [WebMethod] public ResponsePurchaseOrderPDF GetPurchaseOrderPDF(string sClientID, int lOrderID, int lFormID, int lSmartReportID) => goCall<ResponsePurchaseOrderPDF>(sClientID, M.GetPurchaseOrderPDF, (o, r) => PurchaseOrderData.gabGetOrderPDF(o, lOrderID, lFormID, lSmartReportID));

        // Adressen, Kunden, Lieferanten, Kontakte
        [WebMethod] public List<Customer> GetCustomers(string sClientID) => goCall(sClientID, M.GetCustomers, o => AddressSupplierCustomerData.glstGetCustomers(o));
        /// <summary>
        /// A single customer is returned in a ResponseCustomer, with r passed to the data routine.
        /// </summary>
        [WebMethod] public ResponseCustomer GetCustomer(string sClientID, int lCustomerID) => goCall<ResponseCustomer>(sClientID, M.GetCustomer, (o, r) => AddressSupplierCustomerData.goGetCustomer(o, lCustomerID, r));
        [WebMethod] public List<Customer> GetCustomersByCondition(string sClientID, CustomerCondition oCustomerCondition) => goCall(sClientID, M.GetCustomersByCondition, o => AddressSupplierCustomerData.glstGetCustomersByCondition(o, oCustomerCondition));
        /// <summary>
        /// Returns only IDs for the same CustomerCondition that GetCustomersByCondition takes.
        /// List&lt;int&gt; is a class, so the list overload applies and a failed check yields null.
        /// </summary>
        [WebMethod] public List<int> GetCustomerIDs(string sClientID, CustomerCondition oCustomerCondition) => goCall(sClientID, M.GetCustomerIDs, o => AddressSupplierCustomerData.glstGetCustomerIDs(o, oCustomerCondition));
        /// <summary>
        /// bIgnoreDoubleCheck is passed unchanged to goCreateCustomer; UpdateCustomer below takes
        /// no such flag.
        /// </summary>
        [WebMethod] public ResponseCustomer CreateCustomer(string sClientID, Customer oCustomer, bool bIgnoreDoubleCheck) => goCall<ResponseCustomer>(sClientID, M.CreateCustomer, (o, r) => AddressSupplierCustomerData.goCreateCustomer(o, oCustomer, bIgnoreDoubleCheck, r));
        [WebMethod] public ResponseCustomer UpdateCustomer(string sClientID, Customer oCustomer) => goCall<ResponseCustomer>(sClientID, M.UpdateCustomer, (o, r) => AddressSupplierCustomerData.goUpdateCustomer(o, oCustomer, r));
        /// <summary>
        /// A new address is created with the Customer as an extra argument, whereas UpdateAddress
        /// takes only the address.
        /// </summary>
        [WebMethod] public ResponseAddress CreateAddress(string sClientID, Customer oCustomer, Address oAddress) => goCall<ResponseAddress>(sClientID, M.CreateAddress, (o, r) => AddressSupplierCustomerData.goCreateAddress(o, oCustomer, oAddress, r));
        [WebMethod] public ResponseAddress UpdateAddress(string sClientID, Address oAddress) => goCall<ResponseAddress>(sClientID, M.UpdateAddress, (o, r) => AddressSupplierCustomerData.goUpdateAddress(o, oAddress, r));
        [WebMethod] public List<Address> GetAddresses(string sClientID, AddressCondition oAddressCondition) => goCall(sClientID, M.GetAddresses, o => AddressSupplierCustomerData.glstGetAddresses(o, oAddressCondition));
        /// <summary>
        /// Uses the same AddressCondition as GetAddresses but returns only IDs.
        /// </summary>
        [WebMethod] public List<int> GetAddressIDs(string sClientID, AddressCondition oAddressCondition) => goCall(sClientID, M.GetAddressIDs, o => AddressSupplierCustomerData.glstGetAddressIDs(o, oAddressCondition));
        [WebMethod] public List<AddressGroup> GetAddressGroups(string sClientID) => goCall(sClientID, M.GetAddressGroups, o => AddressSupplierCustomerData.glstGetAddressGroups(o));
        [WebMethod] public List<MarketingGroup> GetMarketingGroups(string sClientID) => goCall(sClientID, M.GetMarketingGroups, o => AddressSupplierCustomerData.glstGetMarketingGroups(o));
        /// <summary>
        /// Members are selected by a MarketingGroupMemberCondition and returned through the list
        /// overload.
        /// </summary>
        [WebMethod] public List<MarketingGroupMember> GetMarketingGroupMembers(string sClientID, MarketingGroupMemberCondition oCondition) => goCall(sClientID, M.GetMarketingGroupMembers, o => AddressSupplierCustomerData.glstGetMarketingGroupMembers(o, oCondition));
        [WebMethod] public List<MarketingAttribute> GetMarketingAttributes(string sClientID) => goCall(sClientID, M.GetMarketingAttributes, o => AddressSupplierCustomerData.glstGetMarketingAttributes(o));
        [WebMethod] public List<Contact> GetContacts(string sClientID, ContactCondition oContactCondition) => goCall(sClientID, M.GetContacts, o => AddressSupplierCustomerData.glstGetContacts(o, oContactCondition));
        /// <summary>
        /// PutContact passes r, so the response created in goCall is filled by goPutContact.
        /// </summary>
        [WebMethod] public ResponseContact PutContact(string sClientID, Contact oContact) => goCall<ResponseContact>(sClientID, M.PutContact, (o, r) => AddressSupplierCustomerData.goPutContact(o, oContact, r));
        [WebMethod] public List<ContactTitle> GetContactTitles(string sClientID) => goCall(sClientID, M.GetContactTitles, o => AddressSupplierCustomerData.glstGetContactTitles(o));
        /// <summary>
        /// Main suppliers and all suppliers are fetched under separate enum values and by separate
        /// routines.
        /// </summary>
        [WebMethod] public List<Supplier> GetMainSuppliers(string sClientID) => goCall(sClientID, M.GetMainSuppliers, o => AddressSupplierCustomerData.glstGetMainSuppliers(o));
        [WebMethod] public List<Supplier> GetSuppliers(string sClientID) => goCall(sClientID, M.GetSuppliers, o => AddressSupplierCustomerData.glstGetSuppliers(o));
        [WebMethod] public List<Supplier> GetSuppliersByCondition(string sClientID, SupplierCondition oSupplierCondition) => goCall(sClientID, M.GetSuppliersByCondition, o => AddressSupplierCustomerData.glstGetSuppliersByCondition(o, oSupplierCondition));
        /// <summary>
        /// Mirrors CreateCustomer, including the bIgnoreDoubleCheck flag passed through to the data
        /// layer.
        /// </summary>
        [WebMethod] public ResponseSupplier CreateSupplier(string sClientID, Supplier oSupplier, bool bIgnoreDoubleCheck) => goCall<ResponseSupplier>(sClientID, M.CreateSupplier, (o, r) => AddressSupplierCustomerData.goCreateSupplier(o, oSupplier, bIgnoreDoubleCheck, r));
        [WebMethod] public ResponseSupplier UpdateSupplier(string sClientID, Supplier oSupplier) => goCall<ResponseSupplier>(sClientID, M.UpdateSupplier, (o, r) => AddressSupplierCustomerData.goUpdateSupplier(o, oSupplier, r));
        /// <summary>
        /// Open items come from OpenItemData and are filtered by an OpenItemDebtMainCondition.
        /// </summary>
        [WebMethod] public List<OpenItemDebtMain> GetOpenItemsDebtMain(string sClientID, OpenItemDebtMainCondition oCondition) => goCall(sClientID, M.GetOpenItemsDebtMain, o => OpenItemData.glstGetOpenItemsDebtMain(o, oCondition));

        // Vertrieb (Kontakte, Verkaufschancen)
        [WebMethod] public List<SalesContact> GetSalesContacts(string sClientID, SalesContactCondition oSalesContactCondition) => goCall(sClientID, M.GetSalesContacts, o => SalesContactData.glstGetSalesContacts(o, oSalesContactCondition));
        /// <summary>
        /// PutSalesContact passes r; PutSalesOpportunity and DeleteSalesOpportunity below do not,
        /// and instead return their own response objects.
        /// </summary>
        [WebMethod] public ResponseSalesContact PutSalesContact(string sClientID, SalesContact oSalesContact) => goCall<ResponseSalesContact>(sClientID, M.PutSalesContact, (o, r) => SalesContactData.goPutSalesContact(o, oSalesContact, r));
        [WebMethod] public List<SalesContactTopic> GetSalesContactTopics(string sClientID) => goCall(sClientID, M.GetSalesContactTopics, o => SalesContactData.glstGetSalesContactTopics(o));
        [WebMethod] public List<SalesContactType> GetSalesContactTypes(string sClientID) => goCall(sClientID, M.GetSalesContactTypes, o => SalesContactData.glstGetSalesContactTypes(o));
        [WebMethod] public List<SalesContactResult> GetSalesContactResults(string sClientID) => goCall(sClientID, M.GetSalesContactResults, o => SalesContactData.glstGetSalesContactResults(o));
        /// <summary>
        /// Returns a single SalesOpportunity, not a list, but the one-parameter lambda still
        /// selects the list overload, so callers get null when the session or permission check
        /// fails.
        /// </summary>
        [WebMethod] public SalesOpportunity GetSalesOpportunity(string sClientID, int lOpportunityID) => goCall(sClientID, M.GetSalesOpportunity, o => SalesContactData.goGetSalesOpportunity(o, lOpportunityID));
        [WebMethod] public List<SalesOpportunity> GetSalesOpportunities(string sClientID) => goCall(sClientID, M.GetSalesOpportunities, o => SalesContactData.glstGetSalesOpportunities(o));
        /// <summary>
        /// r is ignored, so the value returned by goPutSalesOpportunity is the whole response.
        /// </summary>
        [WebMethod] public ResponseSalesOpportunity PutSalesOpportunity(string sClientID, SalesOpportunity oSalesOpportunity) => goCall<ResponseSalesOpportunity>(sClientID, M.PutSalesOpportunity, (o, r) => SalesContactData.goPutSalesOpportunity(o, oSalesOpportunity));
        /// <summary>
        /// Checked under M.DeleteSalesOpportunity and answered with a ResponseDeleteOpportunity.
        /// </summary>
        [WebMethod] public ResponseDeleteOpportunity DeleteSalesOpportunity(string sClientID, int lSalesOpportunityID) => goCall<ResponseDeleteOpportunity>(sClientID, M.DeleteSalesOpportunity, (o, r) => SalesContactData.goDeleteSalesOpportunity(o, lSalesOpportunityID));

        // Projekte, Zeiten, Geraete
        [WebMethod] public List<ProjectState> GetProjectStates(string sClientID) => goCall(sClientID, M.GetProjectStates, o => ProjectData.glstGetProjectStates(o));
        [WebMethod] public List<ProjectGroup> GetProjectGroups(string sClientID) => goCall(sClientID, M.GetProjectGroups, o => ProjectData.glstGetProjectGroups(o));
        /// <summary>
        /// Projects are filtered by a ProjectCondition and come back as a list, or null after a
        /// failed check.
        /// </summary>
        [WebMethod] public List<Project> GetProjects(string sClientID, ProjectCondition oProjectCondition) => goCall(sClientID, M.GetProjects, o => ProjectData.glstGetProjects(o, oProjectCondition));
        /// <summary>
        /// The project writes and deletes in this block take no r. Each ProjectData routine returns
        /// the response that is sent back.
        /// </summary>
        [WebMethod] public ResponseProject PutProject(string sClientID, Project oProject) => goCall<ResponseProject>(sClientID, M.PutProject, (o, r) => ProjectData.goPutProject(o, oProject));
        [WebMethod] public ResponseDeleteProject DeleteProject(string sClientID, int lProjectID) => goCall<ResponseDeleteProject>(sClientID, M.DeleteProject, (o, r) => ProjectData.goDeleteProject(o, lProjectID));
        [WebMethod] public List<ProjectBudget> GetProjectBudgets(string sClientID) => goCall(sClientID, M.GetProjectBudgets, o => ProjectData.glstGetProjectBudgets(o));
        /// <summary>
        /// Budget usages are listed for a single project ID.
        /// </summary>
        [WebMethod] public List<ProjectBudgetsUsage> GetProjectBudgetsUsages(string sClientID, int lProjectID) => goCall(sClientID, M.GetProjectBudgetsUsages, o => ProjectData.glstGetProjectBudgetsUsages(o, lProjectID));
        [WebMethod] public ResponseProjectBudgetsUsage PutProjectBudgetsUsage(string sClientID, ProjectBudgetsUsage oProjectBudgetsUsage) => goCall<ResponseProjectBudgetsUsage>(sClientID, M.PutProjectBudgetsUsage, (o, r) => ProjectData.goPutProjectBudgetsUsage(o, oProjectBudgetsUsage));
        [WebMethod] public ResponseDeleteProjectBudgetsUsage DeleteProjectBudgetsUsage(string sClientID, int lProjectBudgetsUsageID) => goCall<ResponseDeleteProjectBudgetsUsage>(sClientID, M.DeleteProjectBudgetsUsage, (o, r) => ProjectData.goDeleteProjectBudgetsUsage(o, lProjectBudgetsUsageID));
        /// <summary>
        /// Order positions are listed for one project ID; the Put and Delete calls below return
        /// their own response objects.
        /// </summary>
        [WebMethod] public List<ProjectOrderPosition> GetProjectOrderPositions(string sClientID, int lProjectID) => goCall(sClientID, M.GetProjectOrderPositions, o => ProjectData.glstGetProjectOrderPositions(o, lProjectID));
        [WebMethod] public ResponseProjectOrderPosition PutProjectOrderPosition(string sClientID, ProjectOrderPosition oProjectOrderPosition) => goCall<ResponseProjectOrderPosition>(sClientID, M.PutProjectOrderPosition, (o, r) => ProjectData.goPutProjectOrderPosition(o, oProjectOrderPosition));
        [WebMethod] public ResponseDeleteProjectOrderPosition DeleteProjectOrderPosition(string sClientID, int lProjectOrderPosID) => goCall<ResponseDeleteProjectOrderPosition>(sClientID, M.DeleteProjectOrderPosition, (o, r) => ProjectData.goDeleteProjectOrderPosition(o, lProjectOrderPosID));
        /// <summary>
        /// Activities, resources, resource types and hiring time types come from HiringTimeData,
        /// not ProjectData.
        /// </summary>
        [WebMethod] public List<ProjectActivity> GetProjectActivities(string sClientID) => goCall(sClientID, M.GetProjectActivities, o => HiringTimeData.glstGetProjectActivities(o));
        [WebMethod] public List<Resource> GetResources(string sClientID) => goCall(sClientID, M.GetResources, o => HiringTimeData.glstGetResources(o));
        [WebMethod] public List<ResourceType> GetResourceTypes(string sClientID) => goCall(sClientID, M.GetResourceTypes, o => HiringTimeData.glstGetResourceTypes(o));
        [WebMethod] public List<HiringTimeType> GetHiringTimeTypes(string sClientID) => goCall(sClientID, M.GetHiringTimeTypes, o => HiringTimeData.glstGetHiringTimeTypes(o));
        /// <summary>
        /// Hiring times are filtered by a HiringTimeCondition through the list overload.
        /// </summary>
        [WebMethod] public List<HiringTime> GetHiringTimes(string sClientID, HiringTimeCondition oHiringTimeCondition) => goCall(sClientID, M.GetHiringTimes, o => HiringTimeData.glstGetHiringTimes(o, oHiringTimeCondition));
        [WebMethod] public ResponseHiringTime PutHiringTime(string sClientID, HiringTime oHiringTime) => goCall<ResponseHiringTime>(sClientID, M.PutHiringTime, (o, r) => HiringTimeData.goPutHiringTime(o, oHiringTime));
        /// <summary>
        /// Deletes by lEntryID, and the response comes from goDeleteHiringTime.
        /// </summary>
        [WebMethod] public ResponseDeleteHiringTime DeleteHiringTime(string sClientID, int lEntryID) => goCall<ResponseDeleteHiringTime>(sClientID, M.DeleteHiringTime, (o, r) => HiringTimeData.goDeleteHiringTime(o, lEntryID));
        /// <summary>
        /// GetDevices takes a device list plus a change date, while GetDevicesByDeviceFilter takes
        /// one Device as a filter; both pass their arguments to DeviceData unchanged.
        /// </summary>
        [WebMethod] public List<Device> GetDevices(string sClientID, List<Device> lstDevices, DateTime dtChangeDate) => goCall(sClientID, M.GetDevices, o => DeviceData.glstGetDevices(o, lstDevices, dtChangeDate));
        [WebMethod] public List<Device> GetDevicesByDeviceFilter(string sClientID, Device oDeviceFilter) => goCall(sClientID, M.GetDevicesByDeviceFilter, o => DeviceData.glstGetDevicesByDeviceFilter(o, oDeviceFilter));
        [WebMethod] public List<DeviceState> GetDeviceStates(string sClientID) => goCall(sClientID, M.GetDeviceStates, o => DeviceData.glstGetDeviceStates(o));
        /// <summary>
        /// PutDevice ignores r, so goPutDevice supplies the response.
        /// </summary>
        [WebMethod] public ResponseDevice PutDevice(string sClientID, Device oDevice) => goCall<ResponseDevice>(sClientID, M.PutDevice, (o, r) => DeviceData.goPutDevice(o, oDevice));

        // Preislisten
        [WebMethod] public ResponsePriceList CreatePriceList(string sClientID, PriceList oPriceList) => goCall<ResponsePriceList>(sClientID, M.CreatePriceList, (o, r) => PriceListData.goCreatePriceList(o, oPriceList));
        /// <summary>
        /// The price list writes take no r, so each PriceListData routine returns the response that
        /// is sent.
        /// </summary>
        [WebMethod] public ResponsePriceList UpdatePriceList(string sClientID, PriceList oPriceList) => goCall<ResponsePriceList>(sClientID, M.UpdatePriceList, (o, r) => PriceListData.goUpdatePriceList(o, oPriceList));
        [WebMethod] public ResponseDeletePriceList DeletePriceList(string sClientID, int lPriceListID) => goCall<ResponseDeletePriceList>(sClientID, M.DeletePriceList, (o, r) => PriceListData.goDeletePriceList(o, lPriceListID));
        /// <summary>
        /// Checked as M.GetPriceListPriceTypes while calling goGetPriceListTypes. The result
        /// travels in a response object, not a list.
        /// </summary>
        [WebMethod] public ResponsePriceListPriceTypes GetPriceListPriceTypes(string sClientID) => goCall<ResponsePriceListPriceTypes>(sClientID, M.GetPriceListPriceTypes, (o, r) => PriceListData.goGetPriceListTypes(o));
        [WebMethod] public ResponsePriceListProduct CreatePriceListProduct(string sClientID, PriceListProduct oPriceListProduct) => goCall<ResponsePriceListProduct>(sClientID, M.CreatePriceListProduct, (o, r) => PriceListData.goCreatePriceListProduct(o, oPriceListProduct));
        [WebMethod] public ResponsePriceListProduct UpdatePriceListProduct(string sClientID, PriceListProduct oPriceListProduct) => goCall<ResponsePriceListProduct>(sClientID, M.UpdatePriceListProduct, (o, r) => PriceListData.goUpdatePriceListProduct(o, oPriceListProduct));
        /// <summary>
        /// Deletes by price ID, and the result of gbDeletePriceListProduct is returned as the
        /// ResponseDeletePriceListProduct.
        /// </summary>
        [WebMethod] public ResponseDeletePriceListProduct DeletePriceListProduct(string sClientID, int lPriceID) => goCall<ResponseDeletePriceListProduct>(sClientID, M.DeletePriceListProduct, (o, r) => PriceListData.gbDeletePriceListProduct(o, lPriceID));
        /// <summary>
        /// The products of one price list come in a response object rather than a plain list, so a
        /// refused call still yields an object.
        /// </summary>
        [WebMethod] public ResponsePriceListProducts GetPriceListProducts(string sClientID, int lPriceListID) => goCall<ResponsePriceListProducts>(sClientID, M.GetPriceListProducts, (o, r) => PriceListData.glstGetPriceListProducts(o, lPriceListID));

        // Stammdaten
        [WebMethod] public List<Country> GetCountries(string sClientID) => goCall(sClientID, M.GetCountries, o => GeneralData.glstListCountries(o));
        /// <summary>
        /// Checked under M.GetShippingConditions while calling glstListShipmentConditions.
        /// </summary>
        [WebMethod] public List<ShipmentCondition> GetShippingConditions(string sClientID) => goCall(sClientID, M.GetShippingConditions, o => GeneralData.glstListShipmentConditions(o));
        [WebMethod] public List<PaymentCondition> GetPaymentConditions(string sClientID) => goCall(sClientID, M.GetPaymentConditions, o => GeneralData.glstListPaymentConditions(o));
        [WebMethod] public List<Unit> GetUnits(string sClientID) => goCall(sClientID, M.GetUnits, o => GeneralData.glstListUnits(o));
        /// <summary>
        /// Attribute list items are selected by attribute name and returned as
        /// ResponseAttributeItems through the response overload.
        /// </summary>
        [WebMethod] public ResponseAttributeItems GetAttributeListItems(string sClientID, string sAttributeName) => goCall<ResponseAttributeItems>(sClientID, M.GetAttributeListItems, (o, r) => GeneralData.glstListAttributeItems(o, sAttributeName));
        /// <summary>
        /// Tax business partners and taxations come from GeneralData through the list overload.
        /// </summary>
        [WebMethod] public List<TaxBusinessPartner> GetTaxBusinessPartners(string sClientID) => goCall(sClientID, M.GetTaxBusinessPartners, o => GeneralData.glstGetTaxBusinessPartner(o));
        [WebMethod] public List<Taxation> GetTaxations(string sClientID) => goCall(sClientID, M.GetTaxations, o => GeneralData.glstGetTaxation(o));
        /// <summary>
        /// Users also come from GeneralData, so an invalid ClientID yields null here.
        /// </summary>
        [WebMethod] public List<User> GetUsers(string sClientID) => goCall(sClientID, M.GetUsers, o => GeneralData.glstGetUsers(o));
    }
}
