/*
 * Supports a SOAP web service: it builds the client context for each call, checks that the caller
 * may use the requested method, and keeps one log row per call in tsSoapAPILog. The log row's ID
 * is shared through the session cache under SoapAPI/Log/LogID, where 0 means no entry has been
 * started. The expected order is goClientInfo (creates the row and stores the caller IP), then
 * gbCheckPermissions (records the method ID or an error), then gbCompleteLogEntry (writes end time
 * and elapsed milliseconds). The remaining helpers build SQL update expressions by comparing a
 * dynamic object with a recordset, look up IDs by customer or supplier number, read SoapAPI
 * settings, add an optional delay and register serial numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using static dorrador.Sys.Data.DataTools;
using static dorrador.Sys.Main.GeneralProperties;
using static dorrador.Sys.Tools.BasicFunctions;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Tools.StringFunctions;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    public class SoapAPITools
    {
        /// <summary>
        /// The integer values are the MethodID numbers that gbCheckPermissions matches against
        /// tsSecSoapAPIPermissionUsers and writes to tsSoapAPILog. Renumbering a member would
        /// therefore point it at other stored rows. Empty (0) is what
        /// gbCheckPermissionsPartnerMethod passes when the real ID comes from a separate partner
        /// method number.
        /// </summary>
        public enum SoapAPIMethods : int
        {
            Empty = 0,
            GetProductStockInfos = 1,
            SetProductReservation = 2,
            DeleteProductReservation = 3,
            CreateSalesOrder = 4,
            GetProductCatalogs = 5,
            GetProductDimensions = 6,
            GetProductDimensionValues = 7,
            GetCountries = 8,
            GetShippingConditions = 9,
            GetMainSuppliers = 10,
            GetTaxBusinessPartners = 11,
            GetCustomers = 12,
            GetTaxations = 13,
            CreateCustomer = 14,
            UpdateCustomer = 15,
            UpdateAddress = 16,
            CreateAddress = 17,
            GetPriceLists = 18,
            GetSalesOrders = 19,
            GetPaymentConditions = 20,
            GetProductsIndividual = 21,
            SendEmail = 22,
            GetCoupons = 23,
            PutComponent = 24,
            GetComponentStateByProductID = 25,
            GetComponentStateByComponentID = 26,
            SetComponentStateByProductID = 27,
            setComponentStateByComponentID = 28,
            PutProduct = 29,
            GetProductSuppliers = 30,
            GetDiscountLists = 31,
            GetProductTypes = 32,
            GetProductGroups = 33,
            GetUnits = 34,
            GetAttributeListItems = 35,
            PutFastComponentPos = 36,
            RemoveFastComponentPos = 37,
            RemoveComponentPos = 38,
            Different = 39,
            DeleteSalesOrder = 40,
            GetSalesOrder = 41,
            GetReferenceSalesOrders = 42,
            GetProductDeliveryInformations = 43,
            GetCustomer = 44,
            GetCustomersByCondition = 45,
            GetCentralTransactors = 46,
            GetDiscountMatrices = 47,
            GetProductCustomerInformations = 48,
            GetDevices = 49,
            GetDevicesByDeviceFilter = 50,
            GetDeviceStates = 51,
            UpdateSalesOrder = 52,
            PutDevice = 53,
            GetProductStates = 54,
            GetProductSupplierInformations = 55,
            PutProductSupplierInformation = 56,
            UpdateProduct = 57,
            GetProductGroupCustomerInformations = 58,
            GetSalesOrdersByCondition = 59,
            GetOpenItemsDebtMain = 60,
            CreatePurchaseOrder = 61,
            UpdatePurchaseOrder = 62,
            GetPurchaseOrder = 63,
            GetPurchaseOrders = 64,
            GetPurchaseOrdersByCondition = 65,
            GetPurchaseOrderReferences = 66,
            DeletePurchaseOrder = 67,
            AddStockSessionPosition = 68,
            AddStockSessionPositions = 69,
            AddInventoryPositions = 70,
            GetSuppliers = 71,
            GetStockMovementTypes = 72,
            ProcessSalesOrder = 73,
            ProcessPurchaseOrder = 74,
            GetOrderTexts = 75,
            GetUsers = 76,
            GetProjectStates = 77,
            GetProjects = 78,
            PutProject = 79,
            GetProjectBudgets = 80,
            GetProjectBudgetsUsages = 81,
            PutProjectBudgetsUsage = 82,
            DeleteProjectBudgetsUsage = 83,
            GetProjectOrderPositions = 84,
            PutProjectOrderPosition = 85,
            DeleteProjectOrderPosition = 86,
            GetProjectActivities = 87,
            GetResources = 88,
            GetResourceTypes = 89,
            GetHiringTimeTypes = 90,
            GetHiringTimes = 91,
            PutHiringTime = 92,
            DeleteHiringTime = 93,
            DeleteProject = 94,
            GetProductStockValues = 95,
            PutProductStockValue = 96,
            AddSalesOrderLock = 97,
            GetProjectGroups = 98,
            AddPurchaseOrderLock = 99,
            GetAddresses = 100,
            GetAddressGroups = 101,
            GetMarketingGroups = 102,
            GetMarketingGroupMembers = 103,
            GetProducts = 104,
            GetAddressIDs = 105,
            GetCustomerIDs = 106,
            GetProductsByCondition = 107,
            GetContacts = 108,
            PutContact = 109,
            GetSalesContacts = 110,
            PutSalesContact = 111,
            GetSalesContactTopics = 112,
            GetSalesContactTypes = 113,
            GetSalesContactResults = 114,
            GetMarketingAttributes = 115,
            GetContactTitles = 116,
            GetCharges = 117,
            GetChargesByCondition = 118,
            GetWarehouses = 119,
            GetWarehousesByCondition = 120,
            CreateSupplier = 121,
            UpdateSupplier = 122,
            GetSuppliersByCondition = 123,
            GetInventoriesByCondition = 124,
            GetInventories = 125,
            GetSalesOrderPDF = 126,
            GetPurchaseOrderPDF = 127,
            CreatePriceList = 128,
            UpdatePriceList = 129,
            DeletePriceList = 130,
            CreatePriceListProduct = 131,
            UpdatePriceListProduct = 132,
            DeletePriceListProduct = 133,
            GetPriceListPriceTypes = 134,
            GetSalesOpportunity = 135,
            GetSalesOpportunities = 136,
            PutSalesOpportunity = 137,
            DeleteSalesOpportunity = 138,
            GetPriceListProducts = 139,
        }

        /// <summary>
        /// Each member's name, not its number, is used. gsGetSettingValue and gbGetSettingValue
        /// prefix the name with "SoapAPI_" to build a general property ID, so renaming a member
        /// changes which property is read.
        /// </summary>
        public enum SoapAPISettings : int
        {
            TemplateAddressID = 0,
            SalesOrderType = 1,
            OrderMailTemplate = 2,
            OrderMailActive = 3,
            DocumentBinaryDataActive = 4,
            ReservationDivisionNr = 5,
            IgnoreInActiveProducts = 6,
            CreateSalesOrderDivisionNr = 7,
            ShowAllProducts = 8,
            ProductStockDispoOnlySalesOrders = 9,
            PurchaseOrderType = 10,
            CreatePurchaseOrderDivisionNr = 11,
            RefreshOrderTextsOnLanguageChange = 12,
            CompDeleteOnlyInterfacePos = 13,
            RefreshOrderTextsOnContactChange = 14,
            MultipleOrderPosVarOnSamePosActive = 15,
        }

        /// <summary>
        /// Passes no request, so the SSL check in the full overload is skipped and no caller IP is
        /// stored on the log entry.
        /// </summary>
        public static ClientInfo goClientInfo(string sClientID, System.Web.HttpApplicationState oApplication)
        {
            return SoapAPITools.goClientInfo(sClientID, oApplication, null);
        }

        /// <summary>
        /// Passes no response object, so an SSL refusal is only logged and the caller sees nothing
        /// but a null return.
        /// </summary>
        public static ClientInfo goClientInfo(string sClientID, System.Web.HttpApplicationState oApplication, System.Web.HttpRequest oRequest)
        {
            return SoapAPITools.goClientInfo(sClientID, oApplication, oRequest, null);
        }

        /// <summary>
        /// Returns null both when SSL is required but missing and when no client info exists for
        /// sClientID. Only the SSL case writes a log entry and, when oRes is given, error 10001. On
        /// success a new log entry is always started and becomes the session's current entry,
        /// replacing any earlier one.
        /// </summary>
        public static ClientInfo goClientInfo(string sClientID, System.Web.HttpApplicationState oApplication, System.Web.HttpRequest oRequest, SoapAPIResponse oRes)
        {
            ClientInfo oClientInfo;
            // check is call over SSL
            if (oRequest != null && oRequest.IsSecureConnection == false && dorrador.Sys.Data.SysOptions.get_sOption("IgnoreUseSSLOnService", String.Empty) != "-1"
                    && (dorrador.Sys.Data.SysOptions.get_sOption("UseSSL", String.Empty) == "-1" || dorrador.Sys.Data.SysOptions.get_sOption("UseSSL", oApplication["AppName"].ToString()) == "-1"))
            {
                // SSL is demanded only when a request is present, the connection is not secure,
                // IgnoreUseSSLOnService is not "-1", and one of the two UseSSL lookups returns
                // "-1".
                var sError = "SOAP-API: SSL Call required " + sClientID;

                // we need the database for the log
                oClientInfo = dorrador.Sys.Data.ClientLogin.goGetClientInfo(sClientID, DataTypeFunctions.gsCStr(oApplication["AppName"]));
                // Without client info there is no database to log into, so the refusal goes to the
                // system event log instead.
                if (oClientInfo == null)
                {
                    BasicFunctions.LogSysEvent(sError, "dorrador", dorrador.Sys.Tools.wfEnumEventLogEntryTypes.wfEventLogEntryTypeError, 0);
                    return null;
                }

                // The application paths are copied even on this refusal path, so the log helpers
                // below see the same context as on a normal call.
                oClientInfo.sWebPageRoot = DataTypeFunctions.gsCStr(oApplication["WebPageRoot"]);
                oClientInfo.sAppName = DataTypeFunctions.gsCStr(oApplication["AppName"]);
                oClientInfo.sAppPath = DataTypeFunctions.gsCStr(oApplication["AppPath"]);
                oClientInfo.sDocPath = DataTypeFunctions.gsCStr(oApplication["DocPath"]);

                // The order matters here. The entry must exist and be stored in the session cache
                // before the IP and error helpers run, because both return false when the current
                // log ID is 0.
                SoapAPITools.glStartLogEntry(oClientInfo);
                SoapAPITools.gbSetLogEntryCallIP(oClientInfo, oRequest);
                SoapAPITools.gbSetLogEntryErrMsg(oClientInfo, sError);

                if (oRes != null) oRes.SetError("10001", sError);
                return null;
            }
            // get client info
            oClientInfo = dorrador.Sys.Data.ClientLogin.goGetClientInfo(sClientID, DataTypeFunctions.gsCStr(oApplication["AppName"]));
            // An unknown client returns null without a log entry and without setting any error on
            // the response.
            if (oClientInfo == null)
                return null;

            oClientInfo.sWebPageRoot = DataTypeFunctions.gsCStr(oApplication["WebPageRoot"]);
            oClientInfo.sAppName = DataTypeFunctions.gsCStr(oApplication["AppName"]);
            oClientInfo.sAppPath = DataTypeFunctions.gsCStr(oApplication["AppPath"]);
            oClientInfo.sDocPath = DataTypeFunctions.gsCStr(oApplication["DocPath"]);

            // The new row starts with MethodID 0; gbCheckPermissions writes the real method ID
            // only after a successful check.
            SoapAPITools.glStartLogEntry(oClientInfo);
            SoapAPITools.gbSetLogEntryCallIP(oClientInfo, oRequest);

            return oClientInfo;
        }

        /// <summary>
        /// Returns true only if some row in tsSecSoapAPIPermissionUsers matches this method ID and
        /// user name and also has UserType 0 and UserRightCall -1. Both values are sent as query
        /// parameters, not pasted into the condition.
        /// </summary>
        public static bool gbCheckMethodPermission(ClientInfo oClientInfo, int lMethodID, string sUserName)
        {
            string sCondition = "MethodID=@MethodID AND UserName=@UserName AND UserType=0 AND UserRightCall=-1";
            QueryParams oParams = new QueryParams();
            oParams.AddParam("MethodID", lMethodID);
            oParams.AddParam("UserName", sUserName);

            // check if username is allowed to call webservice
            return DataMethods.gbDBExistsPQ(oClientInfo, "*", "tsSecSoapAPIPermissionUsers", sCondition, oParams, PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        public static bool gbCheckPermissions(ClientInfo oClientInfo, SoapAPIMethods lMethod, dorrador.Sys.Main.Tools.wfEnumServiceTypes lServiceType )
        {
            return SoapAPITools.gbCheckPermissions(oClientInfo, lMethod, lServiceType, null);
        }

        public static bool gbCheckPermissions(ClientInfo oClientInfo, SoapAPIMethods lMethod, dorrador.Sys.Main.Tools.wfEnumServiceTypes lServiceType, SoapAPIResponse oRes)
        {
            return SoapAPITools.gbCheckPermissions(oClientInfo, lMethod, lServiceType, oRes, 0);
        }

        /// <summary>
        /// Passes Empty (0) as the enum so that the full overload checks and logs lMethod as given.
        /// </summary>
        public static bool gbCheckPermissionsPartnerMethod(ClientInfo oClientInfo, int lMethod, dorrador.Sys.Main.Tools.wfEnumServiceTypes lServiceType, SoapAPIResponse oRes)
        {
            return SoapAPITools.gbCheckPermissions(oClientInfo, SoapAPIMethods.Empty, lServiceType, oRes, lMethod);
        }

        /// <summary>
        /// The method ID used is lPartnerMethodID when it is non-zero, otherwise the enum's value.
        /// For example, partner 0 with GetCustomers gives 12, and partner 500 with Empty gives 500.
        /// On success it returns true and writes that ID to the log row. A failed check leaves
        /// MethodID at 0 and stores the error text instead.
        /// </summary>
        public static bool gbCheckPermissions(ClientInfo oClientInfo, SoapAPIMethods lMethod, dorrador.Sys.Main.Tools.wfEnumServiceTypes lServiceType, SoapAPIResponse oRes, int lPartnerMethodID)
        {
            var iMethod = lPartnerMethodID;
            if (iMethod == 0)
                iMethod = (int)lMethod;

            // This covers sessions where goClientInfo did not start an entry, so that later error
            // or method writes have a row to update.
            int lLogEntry = SoapAPITools.glGetCurrentLogEntry(oClientInfo);
            if (lLogEntry == 0)
                lLogEntry = SoapAPITools.glStartLogEntry(oClientInfo);

            // check if service is allowed
            if (!dorrador.Sys.Main.Tools.gbCheckServiceAllowed(oClientInfo)
                || !dorrador.Sys.Main.Tools.gbCheckServiceUser(oClientInfo, lServiceType))
            {
                // Error 12001 is raised when the service itself is not allowed or the current user
                // is not a service user of the requested type; the method permission table is not
                // consulted then.
                var sErr = "Service User is not allowed for this method " + oClientInfo.oClientProperties.sCurrentUser + " " + lServiceType.ToString();
                SoapAPITools.gbSetLogEntryErrMsg(oClientInfo, sErr);
                if (oRes != null) oRes.SetError("12001", sErr);
                return false;
            }
            // check if current service user has permission to use webservice method
            else if (!SoapAPITools.gbCheckMethodPermission(oClientInfo, iMethod, oClientInfo.oClientProperties.sCurrentUser))
            {
                // Error 12002: the message names the partner ID when it is above 0, otherwise the
                // enum member's name.
                var sErr = "Permission required " + oClientInfo.oClientProperties.sCurrentUser;

                if (lPartnerMethodID > 0)
                {
                    sErr += " " + lPartnerMethodID.ToString();
                }
                else
                {
                    sErr += " " + lMethod.ToString();
                }
    
                SoapAPITools.gbSetLogEntryErrMsg(oClientInfo, sErr);
                if (oRes != null) oRes.SetError("12002", sErr);
                return false;
            }

            // Reached only when both checks passed, so a MethodID in the log marks an authorized
            // call.
            SoapAPITools.gbSetLogEntryMethod(oClientInfo, iMethod);
            return true;
        }

        /// <summary>
        /// Takes the next LogID from the system data source and inserts a row holding the current
        /// database name, the user, the start time and MethodID 0. It then makes that ID the
        /// session's current entry, which every other log helper reads.
        /// </summary>
        public static int glStartLogEntry(ClientInfo oClientInfo)
        {
            // Protokolierung starten
            int lLogID = RecordID.glGetNextRecordID(oClientInfo, "tsSoapAPILog", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            string sSQL = "INSERT INTO tsSoapAPILog(LogID, DatabaseName, MethodID, UserName, CallStart) VALUES(@LogID, @DatabaseName, @MethodID, @UserName, @CallStart)";
            QueryParams oParams = new QueryParams();
            oParams.AddParamInt("LogID", lLogID);
            oParams.AddParamString("DatabaseName", oClientInfo.oClientProperties.get_sCurrentDatabase(false));
            oParams.AddParamInt("MethodID", 0);
            oParams.AddParamString("UserName", oClientInfo.oClientProperties.sCurrentUser);
            oParams.AddParamDateTime("CallStart", DateTime.Now);
            DataMethods2.glDBExecutePQ(oClientInfo, sSQL, oParams, PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            gSetCurrentLogEntry(oClientInfo, lLogID);
            return lLogID;
        }

        /// <summary>
        /// Overwrites whatever entry was current, so only the most recently started log row in a
        /// session receives later updates.
        /// </summary>
        public static void gSetCurrentLogEntry(ClientInfo oClientInfo, int lLogID)
        {
            oClientInfo.oSessionCache.gbSetValue("SoapAPI", "Log", "LogID", lLogID);
        }

        /// <summary>
        /// Returns 0 when no entry has been started in this session; every log helper treats 0 as
        /// "do nothing and return false".
        /// </summary>
        public static int glGetCurrentLogEntry(ClientInfo oClientInfo)
        {
            return oClientInfo.oSessionCache.glGetValue("SoapAPI", "Log", "LogID", 0);
        }

        /// <summary>
        /// Returns false and writes nothing when there is no request or no current log entry.
        /// </summary>
        public static bool gbSetLogEntryCallIP(ClientInfo oClientInfo, System.Web.HttpRequest oRequest)
        {
            if (oRequest == null)
                return false;

            int lLogID = SoapAPITools.glGetCurrentLogEntry(oClientInfo);
            if (lLogID == 0)
                return false;

            string sCondition = "LogID=@LogID";
            QueryParams oParams = new QueryParams("LogID", lLogID);

            // save call IP
            string svalue = oRequest.ServerVariables["REMOTE_ADDR"];

            // The REMOTE_ADDR value is embedded in the update text as an SQL literal via gs2Sql,
            // while LogID goes in as a parameter.
            DataMethods2.glDBUpdatePQ(oClientInfo, "tsSoapAPILog", "CallIP=" + svalue.gs2Sql(), sCondition, oParams, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            return true;
        }

        /// <summary>
        /// Writes the message into the ErrMsg memo column of the current log row; returns false
        /// without writing when no entry is current.
        /// </summary>
        public static bool gbSetLogEntryErrMsg(ClientInfo oClientInfo, string sErrMsg)
        {
            int lLogID = SoapAPITools.glGetCurrentLogEntry(oClientInfo);
            if (lLogID == 0)
                return false;

            string sCondition = "LogID=@LogID";
            QueryParams oParams = new QueryParams("LogID", lLogID);

            return DataMethods2.gbUpdateMemoPQ(oClientInfo, "tsSoapAPILog", "ErrMsg", sErrMsg, sCondition, oParams, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
        }

        /// <summary>
        /// The method ID is formatted as plain integer text into the SET clause.
        /// </summary>
        public static bool gbSetLogEntryMethod(ClientInfo oClientInfo, int lMethodID)
        {
            int lLogID = SoapAPITools.glGetCurrentLogEntry(oClientInfo);
            if (lLogID == 0)
                return false;

            string sCondition = "LogID=@LogID";
            QueryParams oParams = new QueryParams("LogID", lLogID);

            // save method
            DataMethods2.glDBUpdatePQ(oClientInfo, "tsSoapAPILog", "MethodID=" + lMethodID.ToString(), sCondition, oParams, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            return true;
        }

        /// <summary>
        /// Reads CallStart back from the log row and stores CallEnd plus the elapsed time in
        /// milliseconds. If CallStart cannot be read, the default is the end time itself, so
        /// TimeElapsed becomes 0. For example, a start at 10:00:00.000 and an end at 10:00:01.250
        /// give 1250.
        /// </summary>
        public static bool gbCompleteLogEntry(ClientInfo oClientInfo)
        {
            int lLogID = SoapAPITools.glGetCurrentLogEntry(oClientInfo);
            if (lLogID == 0)
                return false;

            string sCondition = "LogID=@LogID";
            QueryParams oParams = new QueryParams("LogID", lLogID);

            // calculate elapsed time
            DateTime dCallEnd = DateTime.Now;
            DateTime dCallStart = DataMethods.gdtGetDBValuePQ(oClientInfo, "CallStart", "tsSoapAPILog", sCondition, oParams, dCallEnd, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            int lTime = (int)(dCallEnd - dCallStart).TotalMilliseconds;

            // save end time
            string sUpdate = "CallEnd=@CallEnd, TimeElapsed=@TimeElapsed";
            // The same parameter set, already holding LogID for the condition, receives the two
            // new values used by the SET clause.
            oParams.AddParamDateTime("CallEnd", dCallEnd);
            oParams.AddParamInt("TimeElapsed", lTime);

            DataMethods2.glDBUpdatePQ(oClientInfo, "tsSoapAPILog", sUpdate, sCondition, oParams, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            return true;
        }

        /// <summary>
        /// Creates the list the first time a key is seen. Appending 1 and then 2 under key "A" to
        /// an empty dictionary yields {"A": [1, 2]}.
        /// </summary>
        public static void gAppendListValue<K, T>(Dictionary<K, List<T>> lstList, K lKey, T oValue)
        {
            if (lstList.ContainsKey(lKey))
            {
                lstList[lKey].Add(oValue);
            }
            else
            {
                List<T> lstNewList = new List<T>();
                lstNewList.Add(oValue);
                lstList.Add(lKey, lstNewList);
            }
        }

        /// <summary>
        /// A present key returns the stored list itself, so adding to it changes the dictionary. A
        /// missing key returns a new empty list that is not stored, so items added to it are lost.
        /// </summary>
        public static List<TValue> glstDictionaryList<TKey, TValue>(Dictionary<TKey, List<TValue>> lstDictionary, TKey oKey)
        {
            if (lstDictionary.ContainsKey(oKey))
            {
                return lstDictionary[oKey];
            }
            else
            {
                return new List<TValue>();
            }
        }

        /// <summary>
        /// Returns 0 when no tdCustomers row has this customer number; the number is quoted into
        /// the condition with gsStr2Sql.
        /// </summary>
        public static int glGetAddressIDFromCustomerNumber(ClientInfo oClientInfo, string sCustomerNumber)
        {
            int lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerNumber=" + sCustomerNumber.gsStr2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            return lAddressID;
        }

        /// <summary>
        /// Same lookup as the address variant but reads CustomerID; 0 means not found.
        /// </summary>
        public static int glGetCustomerIDFromCustomerNumber(ClientInfo oClientInfo, string sCustomerNumber)
        {
            int lCustomerID = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers", "CustomerNumber=" + sCustomerNumber.gsStr2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            return lCustomerID;
        }

        /// <summary>
        /// Reads SupplierID from tdSuppliers by supplier number; 0 means not found.
        /// </summary>
        public static int glGetSupplierIDFromSupplierNumber(ClientInfo oClientInfo, string sSupplierNumber)
        {
            int lSupplierID = DataMethods.glGetDBValue(oClientInfo, "SupplierID", "tdSuppliers", "SupplierNumber=" + sSupplierNumber.gsStr2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            return lSupplierID;
        }

        /// <summary>
        /// True when tdAttributes has a row with exactly this attribute name.
        /// </summary>
        public static bool gbAttributeExists(ClientInfo oClientInfo, string sAttributeName)
        {
            return DataMethods.gbDBExists(oClientInfo, "AttributeName", "tdAttributes", "AttributeName=" + sAttributeName.gsStr2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        /// <summary>
        /// Every "Attr_" in the name is removed, not only the leading one, but only when the name
        /// starts with it; for example "Attr_Color" becomes "Color". For attribute types 0, 5 and 6
        /// the value is cut to the field length: with FieldLength 3, "ABCDE" becomes "ABC". An
        /// unknown attribute or any other type returns the value unchanged.
        /// </summary>
        public static string gsCheckAttributeValue2(ClientInfo oClientInfo, string sAttributeName, string sAttributeValue)
        {
            if (Left(sAttributeName, 5) == "Attr_")
            {
                sAttributeName = sAttributeName.Replace("Attr_", "");
            }
            // get attribute info
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "AttributeType,FieldLength", "tdAttributes", "AttributeName=" + sAttributeName.gsStr2Sql(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!rs.EOF)
            {
                // cut value if necessary
                int iType = rs[0].lValue; int iFieldLength = rs[1].lValue;
                rs.Close();

                if (iType == 0 | iType == 5 | iType == 6)
                {
                    sAttributeValue = StringFunctions.Left(sAttributeValue, iFieldLength);
                }
            }
            return sAttributeValue;
        }

        /// <summary>
        /// For example, OrderMailActive reads the general property "SoapAPI_OrderMailActive" as
        /// text.
        /// </summary>
        public static string gsGetSettingValue(ClientInfo oClientInfo, SoapAPISettings oPropertyName)
        {
            string propertyID = "SoapAPI_" + oPropertyName.ToString();
            return gsGetGeneralProperty(oClientInfo, propertyID);
        }

        /// <summary>
        /// Same property ID scheme as the string variant, read as a boolean.
        /// </summary>
        public static bool gbGetSettingValue(ClientInfo oClientInfo, SoapAPISettings oPropertyName)
        {
            string propertyID = "SoapAPI_" + oPropertyName.ToString();
            return gbGetGeneralProperty(oClientInfo, propertyID);
        }

        /// <summary>
        /// Blocks the calling thread for the SoapAPI_ProcessDelay client value in milliseconds when
        /// it is above 0. From 7:00 to 19:59 the full delay applies; at other hours it is a tenth,
        /// rounded. For example, 1500 becomes 150, and 4 becomes 0.
        /// </summary>
        public static void gProcessDelay(ClientInfo oClientInfo)
        {
            //Möglichkeit in der Interface eine Verzögerung bzw. Denkpause einbauen zu lassen.
            var lDelay = ClientValues.glGetClientValue(oClientInfo, "SoapAPI_ProcessDelay", 0);

            if (lDelay > 0)
            {
                if (7 <= System.DateTime.Now.Hour & System.DateTime.Now.Hour <= 19)
                {
                    //nichts ändern
                }
                else
                {
                    lDelay = (int)Math.Round(lDelay / 10.0);
                }

                System.Threading.Thread.Sleep(lDelay);
            }
        }

        /// <summary>
        /// Uses no allow-empty list, keeps memo fields in the expression and discards the collected
        /// memo field names.
        /// </summary>
        public static bool gbBuildUpdateExpression(ClientInfo oClientInfo, DynamicObject oDynObj, Recordset rs, string sExcludeFields, ref string sUpdateExpression)
        {
            return SoapAPITools.gbBuildUpdateExpression(oClientInfo, oDynObj, rs, sExcludeFields, ref sUpdateExpression, null);
        }

        /// <summary>
        /// Starts with an empty memo field list, so the names collected by the full overload are
        /// not returned to the caller.
        /// </summary>
        public static bool gbBuildUpdateExpression(ClientInfo oClientInfo, DynamicObject oDynObj, Recordset rs, string sExcludeFields, ref string sUpdateExpression, List<DataTypes.Field> lstAllowEmptyOrZeroAsFieldValue)
        {
            var sMemoFields = "";
            return SoapAPITools.gbBuildUpdateExpression(oClientInfo, oDynObj, rs, sExcludeFields, ref sUpdateExpression, lstAllowEmptyOrZeroAsFieldValue, false, ref sMemoFields);
        }

        /// <summary>
        /// Walks the recordset's fields and adds "Name = value" fragments for those that also exist
        /// as properties on oDynObj and are not in sExcludeFields. If rs has a current row it is an
        /// edit and only changed fields are written; at EOF it is an insert and every eligible
        /// field is written. A zero, empty or minimum-date value is dropped unless the field is in
        /// the allow list or a true "&lt;Name&gt;Specified" property exists. The method always
        /// returns true.
        /// </summary>
        public static bool gbBuildUpdateExpression(ClientInfo oClientInfo, DynamicObject oDynObj, Recordset rs, string sExcludeFields, ref string sUpdateExpression, List<DataTypes.Field> lstAllowEmptyOrZeroAsFieldValue, bool bExcludeMemoFields, ref string sMemoFields)
        {
            bool bSuccess = false;
            FastString sbUpdate; string sExpression; bool bChanged, bExcluded; bool bEditRecord = false;

            sbUpdate = new FastString();
            FastString sbMemoFields = new FastString();

            // Wrapping the list in commas lets the lookup below match whole names only, and
            // rowguid is always excluded.
            sExcludeFields = "," + sExcludeFields + ",rowguid,";

            if (!rs.EOF)
                bEditRecord = true;

            bool bDelete = false;

            // A null allow list is treated as empty, so the Any checks below need no null test.
            if (lstAllowEmptyOrZeroAsFieldValue == null)
            {
                lstAllowEmptyOrZeroAsFieldValue = new List<DataTypes.Field>();
            }

            foreach (dorrador.Sys.Data.Field oFld in rs.Fields)
            {
                if (oDynObj.bPropExists(oFld.Name))
                {
                    if ((InStr(1, sExcludeFields, "," + oFld.Name + ",", true) == 0))
                    {
                        bChanged = false; bExcluded = false;
                        bDelete = false;
                        // bChanged, bExcluded and bDelete are reset for every field, so one
                        // field's decision never carries over to the next.
                        switch (oFld.Type)
                        {
                            // double
                            case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                                // A stored NULL always counts as a change for doubles. Otherwise
                                // both sides are compared as currency values.
                                if (bEditRecord)
                                {
                                    if (IsDBNull(oFld.Value))
                                    {
                                        bChanged = true;
                                    }
                                    else if ((gcCCur(oFld.Value) != oDynObj.get_cProp(oFld.Name, 0)))
                                        bChanged = true;
                                }

                                // A double value of 0 with no allow-list entry and no true
                                // Specified flag drops the fragment, leaving the column untouched.
                                if ((double)oDynObj.get_cProp(oFld.Name, 0) == 0
                                    && lstAllowEmptyOrZeroAsFieldValue.Any(oFieldAllowEmptyOrZero => oFieldAllowEmptyOrZero.FieldName == oFld.Name) == false
                                    && (oDynObj.bPropExists(oFld.Name + "Specified") == false || oDynObj.get_bProp(oFld.Name + "Specified", false) == false))
                                {
                                    bDelete = true;
                                }

                                // The value is formatted with Str and is not quoted.
                                sExpression = oFld.Name + " = " + Str(oDynObj.get_cProp(oFld.Name, 0));
                                break;

                            // integer
                            case DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger:
                                // Unlike doubles, a stored NULL counts as a change only when the
                                // incoming value's text is not empty.
                                if (bEditRecord)
                                {
                                    if (IsDBNull(oFld.Value))
                                    {
                                        if (!string.IsNullOrEmpty(oDynObj.get_sProp(oFld.Name, "")))
                                            bChanged = true;
                                    }
                                    else if ((glCInt(oFld.Value) != oDynObj.get_lProp(oFld.Name, 0)))
                                        bChanged = true;
                                }

                                if (oDynObj.get_lProp(oFld.Name, 0) == 0
                                    && lstAllowEmptyOrZeroAsFieldValue.Any(oFieldAllowEmptyOrZero => oFieldAllowEmptyOrZero.FieldName == oFld.Name) == false
                                    && (oDynObj.bPropExists(oFld.Name + "Specified") == false || oDynObj.get_bProp(oFld.Name + "Specified", false) == false))
                                {
                                    bDelete = true;
                                }

                                // An empty incoming value on a nullable column yields "= NULL".
                                // That fragment survives only when the field is allowed empty or
                                // Specified, because otherwise the zero check above has already
                                // set bDelete.
                                if (string.IsNullOrEmpty(oDynObj.get_sProp(oFld.Name, "")) & oFld.IsNullable == true)
                                {
                                    sExpression = oFld.Name + " = NULL";
                                }
                                else
                                {
                                    sExpression = oFld.Name + " = " + oDynObj.get_lProp(oFld.Name, 0).ToString();
                                }

                                break;

                            // timestamp
                            case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime:
                                // A stored NULL is changed only by a non-empty incoming value;
                                // otherwise the dates are compared, with 0001-01-01 used as the
                                // default.
                                if (bEditRecord)
                                {
                                    if (IsDBNull(oFld.Value))
                                    {
                                        if (!string.IsNullOrEmpty(oDynObj.get_sProp(oFld.Name, "")))
                                            bChanged = true;
                                    }
                                    else if ((gdtCDate(oFld.Value) != oDynObj.get_dtProp(oFld.Name, DateTime.Parse("0001-01-01"))))
                                        bChanged = true;
                                }

                                // 0001-01-01 equals DateTime.MinValue, so a missing date counts as
                                // "empty" here.
                                if (oDynObj.get_dtProp(oFld.Name, DateTime.Parse("0001-01-01")) == DateTime.MinValue
                                    && lstAllowEmptyOrZeroAsFieldValue.Any(oFieldAllowEmptyOrZero => oFieldAllowEmptyOrZero.FieldName == oFld.Name) == false
                                    && (oDynObj.bPropExists(oFld.Name + "Specified") == false || oDynObj.get_bProp(oFld.Name + "Specified", false) == false))
                                {
                                    bDelete = true;
                                }

                                sExpression = oFld.Name + " = " + oDynObj.get_dtProp(oFld.Name, DateTime.Parse("0001-01-01")).gsDateTime2Sql();
                                break;

                            // Binary columns get an empty expression, which the final check never
                            // appends.
                            case DataTypeFunctions.wfEnumDataTypes.wfDataTypeBinary:
                                sExpression = "";
                                break;

                            // string
                            default:
                                // Memo field names are collected whether or not the value changed
                                // or is written.
                                if (oFld.IsMemo)
                                {
                                    sbMemoFields.bAppend("," + oFld.Name);
                                }

                                if (bEditRecord)
                                {
                                    if (IsDBNull(oFld.Value))
                                    {
                                        if (!string.IsNullOrEmpty(oDynObj.get_sProp(oFld.Name, "")))
                                            bChanged = true;
                                    }
                                    else if ((gsCStr(oFld.Value) ?? "") != (oDynObj.get_sProp(oFld.Name, "") ?? ""))
                                        bChanged = true;
                                }

                                // bChanged can only be true in edit mode, so with
                                // bExcludeMemoFields set a memo field is kept out only on edits.
                                // On an insert it is still written.
                                if (bChanged == true & bExcludeMemoFields == true && oFld.IsMemo == true)
                                {
                                    bChanged = false;
                                    bExcluded = true;
                                }

                                // An empty string, or a missing property read as "", drops the
                                // fragment unless it is allowed empty or explicitly Specified.
                                if (string.IsNullOrEmpty(oDynObj.get_sProp(oFld.Name, "")))
                                {
                                    if (lstAllowEmptyOrZeroAsFieldValue.Any(oFieldAllowEmptyOrZero => oFieldAllowEmptyOrZero.FieldName == oFld.Name) == false
                                        && (oDynObj.bPropExists(oFld.Name + "Specified") == false || oDynObj.get_bProp(oFld.Name + "Specified", false) == false))
                                    {
                                        bDelete = true;
                                    }
                                }

                                sExpression = oFld.Name + " = " + DataTools.gsStr2Sql(oDynObj.get_sProp(oFld.Name, ""));
                                break;
                        }

                        // A fragment is written when the field is not excluded, not dropped as
                        // empty, has a non-empty expression, and either changed or the record is
                        // new. For example, editing Name from "A" to "B" with Qty unchanged at 5
                        // yields only "Name = " followed by gsStr2Sql("B").
                        if (bExcluded == false & (bChanged == true | bEditRecord == false) & !string.IsNullOrEmpty(sExpression) & bDelete == false)
                            sbUpdate.bAppend("," + sExpression);
                    }
                }
            }

            // A caller-supplied expression keeps its text, and the new fragments are appended with
            // their leading commas. Otherwise Mid(…, 2) strips the first comma.
            if (!string.IsNullOrEmpty(sUpdateExpression))
            {
                sUpdateExpression += sbUpdate.sString;
            }
            else
            {
                sUpdateExpression = StringFunctions.Mid(sbUpdate.sString, 2);
            }

            // The memo name list is merged the same way as the update expression.
            if (!string.IsNullOrEmpty(sMemoFields))
            {
                sMemoFields += sbMemoFields.sString;
            }
            else
            {
                sMemoFields = StringFunctions.Mid(sbMemoFields.sString, 2);
            }

            bSuccess = true;
            return bSuccess;
        }

        /// <summary>
        /// Returns the ident group IDs of the newly inserted serial numbers. The list is empty when
        /// sSerialNumbers is "", when the product has no dimension of DimensionType 2, or when
        /// every insert returns 0. sSerialNumbers must not be null, because its Length is read
        /// first.
        /// </summary>
        public static List<int> glstGetIdentGroupsFromSerialNumbers(ClientInfo oClientInfo, int lProductID, int lVariantID, string sSerialNumbers)
        {
            List<int> lstIdentGroups = new List<int>();

            if (sSerialNumbers.Length > 0)
            {
                int lDimensionID = 0;

                // When several type-2 dimensions are linked to the product, the one with the
                // lowest OrderIndex is used.
                var rsDims = DataMethods.grsGetDBRecordset(
                    oClientInfo,
                    "TOP 1 DimensionID",
                    "tdProductDimensions",
                    "DimensionID IN (SELECT DimensionID FROM tdDimensions WHERE DimensionType=2) AND ProductID=" + lProductID.ToString(),
                    "",
                    "OrderIndex",
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (!rsDims.EOF)
                {
                    lDimensionID = rsDims["DimensionID"].lValue;
                }

                if (lDimensionID > 0)
                {
                    // Serial numbers are split on commas, so "A,B" leads to two inserts for the
                    // same product, variant and dimension.
                    string[] sSerialNumberArray = StringFunctions.Split(sSerialNumbers, ",");

                    for (int i = 0; i <= UBound(sSerialNumberArray); i++)
                    {
                        var oSerialNumber = new Stock.StockSerialNumbers.SerialNumber();
                        oSerialNumber.lProductID = lProductID;
                        oSerialNumber.lVariantID = lVariantID;
                        oSerialNumber.mbSetSerialNumber(lDimensionID, sSerialNumberArray[i]);

                        // An insert that returns 0 is skipped, so the result can be shorter than
                        // the number of serial numbers given.
                        var lIdentGroupID = oSerialNumber.mlInsertSerialNumber(oClientInfo);
                        if (lIdentGroupID != 0)
                            lstIdentGroups.Add(lIdentGroupID);
                    }
                }
            }

            return lstIdentGroups;
        }

        /// <summary>
        /// Clears all existing properties and then copies every field of the recordset's current
        /// row into oDyn under the field's name. It always returns true.
        /// </summary>
        public static bool gbInit(DynamicObject oDyn, Recordset rs)
        {
            bool bSuccess = false;
            oDyn.gbClear();

            foreach (dorrador.Sys.Data.Field oFld in rs.Fields)
            {
                oDyn.set_Prop(oFld.Name, oFld.Value);
            }

            bSuccess = true;
            return bSuccess;
        }

        /// <summary>
        /// Reads the supplier's AddressID from tdSuppliers by supplier number; 0 means not found.
        /// </summary>
        public static int glGetAddressIDFromSupplierNumber(ClientInfo oClientInfo, string sSupplierNumber)
        {
            int lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSuppliers", "SupplierNumber=" + sSupplierNumber.gsStr2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            return lAddressID;
        }
    }
}
